/*
 * Code-behind for the updater window; it only builds its XAML content.
 */
using System.Runtime.InteropServices;
using System.Windows;

namespace SeldaLix.SIP.MvvmLevel.Views
{
	[ComVisible(false)]
	public partial class UpdaterWindow
	{
		public UpdaterWindow()
		{
			InitializeComponent();
		}
	}
}
