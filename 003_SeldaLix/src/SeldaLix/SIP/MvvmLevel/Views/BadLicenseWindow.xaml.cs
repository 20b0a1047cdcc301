/*
 * Dialog showing the current machine ID; each button stores a license key setting, asks the user
 * to restart and closes with a true result.
 */
using System.Runtime.InteropServices;
using System.Windows;

namespace SeldaLix.SIP.MvvmLevel.Views
{
	[ComVisible(false)]
	public partial class BadLicenseWindow
	{
		public BadLicenseWindow(string currentMID)
		{
			InitializeComponent();
			currentmachineId.Text = currentMID;
		}

		private void ApplyNewKey_OnClick(object sender, RoutedEventArgs e)
		{
			// Spaces and line breaks are removed so a key pasted across several lines is stored as
			// one string.
			StaticObjects.SetSettingsValueAndSaveAndAply(SettingsNames.LicenseKey, newKey.Text.Replace(" ", "").Replace("\r", "").Replace("\n", ""));
			MessageBox.Show("New license key is applied. Please start the program again to use the new key.");
			DialogResult = true;
		}

		private void UseFreeware_OnClick(object sender, RoutedEventArgs e)
		{
			StaticObjects.SetSettingsValueAndSaveAndAply(SettingsNames.LicenseKey, "");
			MessageBox.Show("Freeware license is applied. Please start the program again to use the new key.");
			DialogResult = true;
		}
	}
}
