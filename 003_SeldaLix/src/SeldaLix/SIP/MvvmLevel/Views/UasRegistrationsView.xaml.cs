/*
 * Code-behind for the UAS registrations view; it only builds its XAML content.
 */
using System.Windows.Controls;

namespace SeldaLix.SIP.MvvmLevel.Views
{
	public partial class UasRegistrationsView
	{
		public UasRegistrationsView()
		{
			InitializeComponent();
		}
	}
}
