/*
 * Registers the current SIP calls grid for custom CDR field updates on construction and
 * unregisters it when the view unloads.
 */
using System.Windows;
using System.Windows.Controls;

namespace SeldaLix.SIP.MvvmLevel.Views
{
	public partial class CurrentSipCallsView
	{
		public CurrentSipCallsView()
		{
			InitializeComponent();
			MainViewModel.Instance.RegisterDataGridToUpdateCustomCdrFields(currentSipCallsDataGrid);
			Unloaded += (sender, args) =>
			{
				MainViewModel.Instance.UnregisterDataGridToUpdateCustomCdrFields(currentSipCallsDataGrid);
			};
		}
	}
}
