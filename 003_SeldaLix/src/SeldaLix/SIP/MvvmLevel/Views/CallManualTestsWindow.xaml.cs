/*
 * Window for manually driving one SIP call: sending DTMF digits, routing its audio to the sound
 * card and aborting it. Work on the call is queued to StaticObjects.Processor, and results come
 * back to the GUI through TryBeginInvokeInGuiThread. The constructor reads the call's current
 * audio routing into the two checkboxes and only then sets _loaded, so the checkbox handler acts
 * on user changes alone. A 100 ms dispatcher timer, stopped when the window closes, keeps the
 * shown session state current.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using SeldaLix.Softswitch;

namespace SeldaLix.SIP.MvvmLevel.Views
{
	[ComVisible(false)]
	public partial class CallManualTestsWindow
	{
		private bool _loaded;
		/// <summary>
		/// May be null; every use below checks for null and IsDisposed first.
		/// </summary>
		private readonly SipCall _sipCall;
		private System.Windows.Threading.DispatcherTimer _timer;

		public CallManualTestsWindow(CallViewModel call)
		{
			InitializeComponent();
			_timer = new System.Windows.Threading.DispatcherTimer(TimeSpan.FromMilliseconds(100),
				System.Windows.Threading.DispatcherPriority.Normal, Timer_OnTick, Dispatcher);
			_timer.Start();
			// Stopping the timer here means its ticks stop queuing work once the window is gone.
			Closed += (sender, args) => { _timer.Stop(); };
			Title = string.Format("Manual tests for Call-ID {0}", call.CallId);
			_sipCall = call.SipCall;

			StaticObjects.Processor.Enqueue(() =>
			{
				if (_sipCall != null && !_sipCall.IsDisposed)
				{
					_sipCall.BeginGetProxyInprocessPoint(
						ar =>
						{
							var src = _sipCall.EndGetProxyInprocessPoint(ar);
							var connectionToAudioDevice = src.ConnectionToAudioDevice;
							MainViewModel.Instance.TryBeginInvokeInGuiThread(() =>
							{
								// The same mapping is used in both directions: the SendOnly bit
								// means listen to the call, and the ReceiveOnly bit means speak to
								// it.
								if ((connectionToAudioDevice & MediaDirection.SendOnly) != MediaDirection.None)
									listenToCallCheckbox.IsChecked = true;
								if ((connectionToAudioDevice & MediaDirection.ReceiveOnly) != MediaDirection.None)
									speakToCallCheckbox.IsChecked = true;
								_loaded = true;
							}, true);
						});
				}
				else
				{
					// With no live call, the controls are hidden and a disabled indicator is shown
					// instead.
					MainViewModel.Instance.TryBeginInvokeInGuiThread(() =>
					{
						disabledIndicatorUI.Visibility = Visibility.Visible;
						mainUI.Visibility = Visibility.Hidden;
					}, true);
				}
			});
		}

		private void Timer_OnTick(object sender, EventArgs eventArgs)
		{
			StaticObjects.Processor.Enqueue(() =>
			{
				// The state is read on the processor queue and then handed to the GUI thread; a
				// null or disposed call shows as Disposed.
				var state = _sipCall != null && !_sipCall.IsDisposed
					? _sipCall.InviteSessionState
					: SessionState.Disposed;
				MainViewModel.Instance.TryBeginInvokeInGuiThread(() => { statusTextBlock.Text = state.ToString(); }, true);
			});
		}

		private void Digit7Button_OnClick(object sender, RoutedEventArgs e)
		{
			// The digit handlers check the call on the GUI thread and queue the tone through
			// EnqueueSendDtmf.
			if (_sipCall != null && !_sipCall.IsDisposed)
				_sipCall.EnqueueSendDtmf("7");
		}

		private void Digit8Button_OnClick(object sender, RoutedEventArgs e)
		{
			if (_sipCall != null && !_sipCall.IsDisposed)
				_sipCall.EnqueueSendDtmf("8");
		}

		private void Digit9Button_OnClick(object sender, RoutedEventArgs e)
		{
			if (_sipCall != null && !_sipCall.IsDisposed)
				_sipCall.EnqueueSendDtmf("9");
		}

		private void Digit4Button_OnClick(object sender, RoutedEventArgs e)
		{
			if (_sipCall != null && !_sipCall.IsDisposed)
				_sipCall.EnqueueSendDtmf("4");
		}

		private void Digit5Button_OnClick(object sender, RoutedEventArgs e)
		{
			if (_sipCall != null && !_sipCall.IsDisposed)
				_sipCall.EnqueueSendDtmf("5");
		}

		private void Digit6Button_OnClick(object sender, RoutedEventArgs e)
		{
			if (_sipCall != null && !_sipCall.IsDisposed)
				_sipCall.EnqueueSendDtmf("6");
		}

		private void Digit1Button_OnClick(object sender, RoutedEventArgs e)
		{
			if (_sipCall != null && !_sipCall.IsDisposed)
				_sipCall.EnqueueSendDtmf("1");
		}

		private void Digit2Button_OnClick(object sender, RoutedEventArgs e)
		{
			if (_sipCall != null && !_sipCall.IsDisposed)
				_sipCall.EnqueueSendDtmf("2");
		}

		private void Digit3Button_OnClick(object sender, RoutedEventArgs e)
		{
			if (_sipCall != null && !_sipCall.IsDisposed)
				_sipCall.EnqueueSendDtmf("3");
		}

		private void DigitAstButton_OnClick(object sender, RoutedEventArgs e)
		{
			if (_sipCall != null && !_sipCall.IsDisposed)
				_sipCall.EnqueueSendDtmf("*");
		}

		private void Digit0Button_OnClick(object sender, RoutedEventArgs e)
		{
			if (_sipCall != null && !_sipCall.IsDisposed)
				_sipCall.EnqueueSendDtmf("0");
		}

		private void DigitPoundButton_OnClick(object sender, RoutedEventArgs e)
		{
			if (_sipCall != null && !_sipCall.IsDisposed)
				_sipCall.EnqueueSendDtmf("#");
		}

		private void ConnectionToAudioDeviceCheckBoxesChanged(object sender, RoutedEventArgs e)
		{
			if (!_loaded)
				return;
			// Turning audio on needs the sound card module. If it is off, the user may enable it
			// and restart; either way both boxes are cleared and nothing is sent to the call.
			if (listenToCallCheckbox.IsChecked == true || speakToCallCheckbox.IsChecked == true)
				if (!MainViewModel.Instance.EnableSoundCardModule)
				{
					if (MessageBox.Show(
						    "Sound card module is disabled. Do you want to enable the sound module and restart the software? Later you can disable it in 'Manual tests' tab",
						    "Question", MessageBoxButton.YesNo, MessageBoxImage.Question,
						    MessageBoxResult.Yes) == MessageBoxResult.Yes)
					{
						StaticObjects.SetSettingsValueAndSaveAndAply(SettingsNames.EnableSoundCardModule, "1");
						System.Threading.Thread.Sleep(200);
						MainViewModel.Instance.RestartProgram.Execute(null);
					}
					listenToCallCheckbox.IsChecked = false;
					speakToCallCheckbox.IsChecked = false;
					return;
				}
			// For example, both boxes checked gives SendOnly | ReceiveOnly, and both cleared gives
			// None.
			var newD = MediaDirection.None;
			if (listenToCallCheckbox.IsChecked == true)
				newD |= MediaDirection.SendOnly;
			if (speakToCallCheckbox.IsChecked == true)
				newD |= MediaDirection.ReceiveOnly;
			// The new routing is set on the call's in-process point, which is fetched
			// asynchronously, and only if the call is still live.
			StaticObjects.Processor.Enqueue(() =>
			{
				if (_sipCall != null && !_sipCall.IsDisposed)
					_sipCall.BeginGetProxyInprocessPoint(
						ar => { _sipCall.EndGetProxyInprocessPoint(ar).ConnectionToAudioDevice = newD; });
			});
		}

		private void AbortCallButton_OnClick(object sender, RoutedEventArgs e)
		{
			// Ends the call on the processor queue with status OK, if it still exists.
			StaticObjects.Processor.Enqueue(() =>
			{
				if (_sipCall != null && !_sipCall.IsDisposed)
					_sipCall.DisposeOnInternalCause(StatusCode.OK, null);
			});
		}
	}
}
