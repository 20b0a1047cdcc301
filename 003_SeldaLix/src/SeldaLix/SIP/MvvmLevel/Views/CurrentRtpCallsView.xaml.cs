/*
 * Code-behind for the RTP calls view; it only builds the XAML-defined content.
 */
using System.Runtime.InteropServices;
using System.Windows.Controls;

namespace SeldaLix.SIP.MvvmLevel.Views
{
	[ComVisible(false)]
	public partial class CurrentRtpCallsView
	{
		public CurrentRtpCallsView()
		{
			InitializeComponent();
		}
	}
}
