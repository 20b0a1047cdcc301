/*
 * Call record grid that keeps its custom-field registration and CallsGuiUpdated subscription only
 * while loaded, and can follow the newest record.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;

namespace SeldaLix.SIP.MvvmLevel.Views
{
	[ComVisible(false)]
	public partial class CdrView
	{
		/// <summary>
		/// True while registered. The constructor registers, so the first Loaded skips registration
		/// and later ones re-register after an Unload.
		/// </summary>
		private bool registered = true;

		public CdrView()
		{
			InitializeComponent();
			MainViewModel.Instance.RegisterDataGridToUpdateCustomCdrFields(cdrDataGrid);
			MainViewModel.Instance.Cdr.CallsGuiUpdated += cdr_CallsGuiUpdated;
			Unloaded += (sender, args) =>
			{
				MainViewModel.Instance.UnregisterDataGridToUpdateCustomCdrFields(cdrDataGrid);
				MainViewModel.Instance.Cdr.CallsGuiUpdated -= cdr_CallsGuiUpdated;
				registered = false;
			};
			Loaded += (sender, args) =>
			{
				if (registered)
					return;
				MainViewModel.Instance.RegisterDataGridToUpdateCustomCdrFields(cdrDataGrid);
				MainViewModel.Instance.Cdr.CallsGuiUpdated += cdr_CallsGuiUpdated;
				registered = true;
			};
		}

		private void cdr_CallsGuiUpdated()
		{
			// When auto-scroll is checked, this scrolls to the last displayed call on the GUI
			// thread; an empty list is skipped.
			if (autoScrollToEndCheckBox.IsChecked == true)
				MainViewModel.Instance.TryBeginInvokeInGuiThread(() =>
				{
					var calls = MainViewModel.Instance.Cdr.DisplayedCalls;
					if (calls.Count > 0)
						cdrDataGrid.ScrollIntoView(calls[calls.Count - 1]);
				}, false);
		}
	}
}
