/*
 * Runs a Windows Forms test bench for SIP calls on top of a call engine that is built in the
 * constructor and reached through applicationServer. A 10 ms UI timer drives it: each tick drains
 * the engine's GUI actions, refreshes the status labels and runs delegates that other threads have
 * queued for the UI thread. Buttons and links read their parameters from the form's controls and
 * hand most call work to StaticObjects.Processor. The incoming-call script provider blocks the
 * engine's thread until the UI queue returns the parsed incoming CallXML. Outgoing calls can also
 * be created in timed batches spaced by exponentially distributed gaps.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Diagnostics;
using System.Windows.Forms;

using System.Xml;
using System.Xml.Linq;
using System.IO;

using SeldaLix;
using SeldaLix.CallXml;
using SeldaLix.Softswitch;
using SeldaLix.SIP.MvvmLevel;

namespace CYNOVIA.SIPTester
{
	public partial class TesterForm : Form, IScriptProviderForIncomingCalls, IMainViewModelLauncher
	{
		#region Fields

		/// <summary>
		/// Names of the settings elements that store the paths of the incoming and outgoing CallXML
		/// files.
		/// </summary>
		private const string settingName_IncomingCallXMLFileName = "incomingCallXMLFileName";
		private const string settingName_OutgoingCallXMLFileName = "outgoingCallXMLFileName";
		/// <summary>
		/// Tick period in ms of both the status timer and the outgoing-calls timer; the outgoing
		/// timer also subtracts it from the time owed before the next batch.
		/// </summary>
		private const int outgoingCallsCreationTimerInterval = 10;
		private const string callXmlFileFilter = "CallXML files|*.xml";

		readonly Random random = new Random();
		/// <summary>
		/// Calls counted by this form only; linkLabelReset_LinkClicked zeroes them without touching
		/// the engine's own counters.
		/// </summary>
		private int totalIncomingCallsCount;
		private int totalOutgoingCallsCount;

		private readonly CallXmlEngine applicationServer;
		private bool closing;

		/// <summary>
		/// The constructor creates the cleaner and one service from it; Form1_FormClosed disposes
		/// the cleaner.
		/// </summary>
		FolderCleaner folderCleaner;
		FolderCleaner.IServiceObject recordFolderService;

		/// <summary>
		/// Delegates that must run on the UI thread; any thread adds to it through Enqueue, and
		/// PollQueue runs them on each status tick.
		/// </summary>
		readonly Queue<QueueDelegate> queue = new Queue<QueueDelegate>();

		/// <summary>
		/// Settings elements holding the script file paths; writing their Value changes the stored
		/// setting, which is persisted by InvokeDirectSettingsModificationAndSave.
		/// </summary>
		private XElement incomingFileNameAttribute, outgoingFileNameAttribute;

		private Timer outgoingCallsCreationTimer;
		/// <summary>
		/// Milliseconds left before the next outgoing batch; it goes negative when a batch is due.
		/// </summary>
		private double timeTillNextOutgoingCall;

		private IHeadsetTerm headsetTerm;
		private bool sipPacketLossSimulatorEnabled;

		/// <summary>
		/// States of the SIP packet-loss simulator, stepped once a second by
		/// packetLossSimulator_OnTimer.
		/// </summary>
		enum PacketLossSimulatorState
		{
			normal,
			randomLoss,
			totalLoss
		}

		delegate void QueueDelegate();

		/// <summary>
		/// Calls joined by Connect AB; the expand-ratio link applies a new ratio to each of them,
		/// and a hang-up on either side removes the pair's entry.
		/// </summary>
		readonly List<SipCall> voiceProcessingCalls = new List<SipCall>();

		/// <summary>
		/// Becomes true once loss has been applied, so the normal state knows it has to switch loss
		/// back off.
		/// </summary>
		bool packetLossSimulatorOn;
		PacketLossSimulatorState packetLossSimulatorState;

		#endregion

		#region Constructor

		public TesterForm()
		{
			Debug("ctor0");

			// The designer controls must exist before the lines below write to the text boxes.
			InitializeComponent();
			Debug("ctor");

			// timer for status bar and refresher of message queue
			var timer = new Timer();
			// This timer only refreshes status and drains the UI queue; it reuses the 10 ms
			// constant of the outgoing-calls timer.
			timer.Interval = outgoingCallsCreationTimerInterval;
			timer.Tick += new EventHandler(OnTimer);
			timer.Start();

			// folder cleaner
			folderCleaner = new FolderCleaner();
			recordFolderService = folderCleaner.CreateService();

			this.Text = string.Format("SeldaLix SIP tester v.{0} (port = {1})", StaticObjects.AssemblyVersion, StaticObjects.GetSettingsIntValue(SettingsNames.LocalSIPPort, 5060));

			// Points every top-level call element of the outgoing script at this instance's own
			// SIP port, for example port 5060 gives sip:test@localhost:5060; this edits the
			// designer's default script, which the saved script loaded at the end replaces if its
			// file exists.
			OutgoingCallXmlCallValue = string.Format("sip:test@localhost:{0}", StaticObjects.GetSettingsIntValue(SettingsNames.LocalSIPPort, 5060));
			textBoxRedirectionNumber.Text = string.Format("sip:redirected@localhost:{0}", StaticObjects.GetSettingsIntValue(SettingsNames.LocalSIPPort, 5060));

			// create application server
			try
			{
				Debug("creating");
				// The engine's constructor gets the form as its launcher and incoming-script
				// provider; the instance name carries the port, so testers on different ports get
				// different names.
				applicationServer = new MainViewModel(this, null, false, string.Format("SipTester{0}", StaticObjects.GetSettingsIntValue(SettingsNames.LocalSIPPort, 5060)), Program.SettingsFileNames).CallxmlEngine;
				// The form shows no CDR grid: the CDR files get their columns as in the CLI.
				applicationServer.MainViewModel.CdrDataGridColumnVisibilityManager.BeginInitializeColumnsFromXamlResourcesForNonGui();
				textBoxSettings.Text = StaticObjects.XmlSettingsDocument_readonly.ToString();
				Debug("created");
				// The simulator is stepped from the processor's one-second timer, so the period
				// passed is always 1000 ms.
				StaticObjects.Processor.TimerOn1s += () => packetLossSimulator_OnTimer(1000);
			}
			catch (Exception e)
			{
				// A failure here is only shown in a message box; the form still opens.
				MessageBox.Show(e.Message);
			}

			// incoming com xml folder setting
			incomingFileNameAttribute = StaticObjects.GetSettingsElement(StaticObjects.XmlSettingsDocument_readonly, settingName_IncomingCallXMLFileName, true);
			// An empty path setting gets a default file in the base directory; the no-op
			// modification is passed so the changed element is saved.
			if (string.IsNullOrEmpty(incomingFileNameAttribute.Value))
			{
				incomingFileNameAttribute.Value = Path.Combine(StaticObjects.BaseDirectory, "mc.siptester.incoming.xml");
				StaticObjects.InvokeDirectSettingsModificationAndSave(d => { });
			}

			// outgoing com xml folder setting
			outgoingFileNameAttribute = StaticObjects.GetSettingsElement(StaticObjects.XmlSettingsDocument_readonly, settingName_OutgoingCallXMLFileName, true);
			if (string.IsNullOrEmpty(outgoingFileNameAttribute.Value))
			{
				outgoingFileNameAttribute.Value = Path.Combine(StaticObjects.BaseDirectory, "mc.siptester.outgoing.xml");
				StaticObjects.InvokeDirectSettingsModificationAndSave(d => { });
			}

			// load callxml
			if (File.Exists(incomingFileNameAttribute.Value))
				incomingCallXml.Text = File.ReadAllText(incomingFileNameAttribute.Value);
			// A missing script file leaves the designer's default text in place.
			if (File.Exists(outgoingFileNameAttribute.Value))
				outgoingCallXml.Text = File.ReadAllText(outgoingFileNameAttribute.Value);
		}

		#endregion

		#region OnTimer

		private void OnTimer(object sender, EventArgs e)
		{
			// After closing starts, ticks that are already queued do nothing.
			if (Disposing || closing) return;
			try
			{
				// Engine actions meant for the GUI thread run here, before the kernel check, so
				// they still run while the kernel is starting.
				applicationServer.MainViewModel.ExecuteQueuedActionsInGuiThread();
				// The engine starts its kernel asynchronously (MainViewModel.InitializingCompleted).
				if (applicationServer.SSK == null) return;
				labelSystemStatus.Text = string.Format("memory: {0}MB", Process.GetCurrentProcess().PagedMemorySize64 / 1024 / 1024);

				// The call count is read on the processor thread; the finished text comes back to
				// the UI thread through Enqueue and is shown when a later PollQueue runs.
				StaticObjects.Processor.Enqueue(() =>
				{
					string info = string.Format("current: {0} call(s);   total: {1} incoming, {2} outgoing calls",
							applicationServer.SSK.Calls.Count,
							totalIncomingCallsCount,
							totalOutgoingCallsCount);
					var r = Enqueue(() => labelStatus.Text = info);
				});

				incomingCallsCount.Text = applicationServer.SSK.SipModule._incomingCallsCounter.Report;
				outgoingCallsCount.Text = applicationServer.SSK.SipModule._outgoingCallsCounter.Report;
				// Runs last, so the delegates queued during this tick are among those drained.
				PollQueue();
			}
			catch (Exception exc)
			{
				OnException(exc);
			}
		}

		public static void Debug(string msg)
		{
		}
		#endregion

		#region Close

		/// <summary>
		/// The closing flag is set first so that timer ticks still queued stop touching the engine
		/// while it is disposed.
		/// </summary>
		private void Form1_FormClosed(object sender, FormClosedEventArgs e)
		{
			closing = true;
			StopOutgoingCallsCreationTimer();
			applicationServer.MainViewModel.Dispose(false);
			folderCleaner.Dispose();
		}

		#endregion

		#region buttonTerminateProcess_Click

		private void buttonTerminateProcess_Click(object sender, EventArgs e)
		{
			// Kills the process at once; Form1_FormClosed and every other cleanup step are
			// skipped.
			Process.GetCurrentProcess().Kill();
		}

		#endregion

		#region Exception handler

		/// <summary>
		/// Sends the exception to the shared log and shows its message in the list box at the
		/// bottom of the form.
		/// </summary>
		private void OnException(Exception exc)
		{
			Logs.OnException(exc, this, null, false);
			WriteToLog("exception: {0}", exc.Message);
		}

		#endregion

		#region WriteToLog

		/// <summary>
		/// The list box is touched only from the UI thread, so the line is added through the queue;
		/// when Enqueue refuses because the queue is full, the line is dropped.
		/// </summary>
		private void WriteToLog(string format, params object[] args)
		{
			try
			{
				var r = Enqueue(() =>
				{
					listBox1.SelectedIndex = listBox1.Items.Add(string.Format(format, args));
					// The list is emptied when an added item lands at index 101, i.e. once 101
					// lines are already shown.
					if (listBox1.SelectedIndex > 100) listBox1.Items.Clear();
				});
			}
			catch (Exception)
			{
			}
		}

		#endregion

		#region properties

		/// <summary>
		/// Throws unless exactly one call is active, so callers can act on "the" call without
		/// choosing.
		/// </summary>
		SipCall CurrentCall
		{
			get
			{
				var calls = applicationServer.SSK.Calls;
				if (calls.Count != 1)
					throw new Exception(string.Format("you have {0} active calls. this action requires 1 active call", calls.Count));
				return calls[0];
			}
		}

		/// <summary>
		/// Inverse-transform sampling: -ln(U) times the scale has mean equal to the scale; for
		/// example scale 100 and U = 0.5 give about 69.3 ms. A scale of 0 or a draw of exactly 0
		/// gives 0.
		/// </summary>
		private double GenerateExponentiallyDistributedRandomValue(double scaleParameter)
		{
			if (scaleParameter == 0) return 0;
			// exponentially distributed

			var n = random.NextDouble();

			if (n == 0) return 0;
			n = -Math.Log(n) * scaleParameter;

			return n;
		}
		XElement IncomingCallXmlRootNode
		{
			get
			{
				// Parsed again on every read, so edits in the text box take effect on the next
				// call without saving; malformed XML throws here.
				XDocument xmldocument = XDocument.Parse(incomingCallXml.Text);
				return xmldocument.Root;
			}
		}
		XElement OutgoingCallXmlRootNode
		{
			get
			{
				XDocument xml = XDocument.Parse(outgoingCallXml.Text);
				return xml.Root;
			}
		}
		Uri OutgoingCallXmlLocation
		{
			get
			{
				// Only the directory of the outgoing script file is used; CreateSingleCall passes
				// its LocalPath to the engine as the script location.
				return new Uri("file://" + Path.GetDirectoryName(outgoingFileNameAttribute.Value));
			}
		}

		string OutgoingCallXmlCallValue
		{
			set
			{
				var xmldoc = new XmlDocument();
				xmldoc.LoadXml(outgoingCallXml.Text);
				// Only direct children of the root named call with a value attribute are
				// rewritten; nested call elements keep their value.
				foreach (XmlNode servicenode in xmldoc.DocumentElement.ChildNodes)
				{
					if (servicenode.Name == "call" && servicenode.Attributes["value"] != null)
					{
						servicenode.Attributes["value"].Value = value;
					}
				}
				var sw = new StringWriter();
				// Re-serialized with indentation, so the text box's original layout is replaced.
				xmldoc.WriteTo(new XmlTextWriter(sw) { Formatting = Formatting.Indented });
				outgoingCallXml.Text = sw.ToString();
			}
		}
		private double OutgoingCallsAverageCreationPeriod
		{
			get
			{
				// Parsed with the current culture on each read; the timer tick reads it every 10
				// ms.
				return double.Parse(textBoxOutgoingCallsAveragePeriod.Text);
			}
		}
		private int MaxNumberOfOutgoingCalls
		{
			get
			{
				return Int32.Parse(textBoxMaxNumberOfOutgoingCalls.Text);
			}
		}
		void LogEventHandler(CallXmlSession s, string msg)
		{
			WriteToLog("[{0}] {1}", s, msg);
		}
		#endregion

		#region IScriptProviderForIncomingCalls Members

		/// <summary>
		/// The route is built on the UI thread through the form queue, because it reads the
		/// incoming XML text box. The incoming counter is bumped only after the callback completes.
		/// The engine asks synchronously, so this waits for the form queue to build it.
		/// </summary>
		void IScriptProviderForIncomingCalls.GetCallXmlRootElementForIncomingCall(string callerId, SipCallUri calledId, out XElement callXmlRootElement, out string callXmlRootElementLocalPath, out Dictionary<string, string> optionalVariables)
		{
			// The Operation carries the result from the UI thread back to this thread, which waits
			// on its handle.
			var op = new Operation(null);
			var enqueueResult = Enqueue(() =>
			{
				// A script that does not parse fails the call instead of leaving the engine waiting.
				try
				{
					op.DoCallback(Tuple.Create(IncomingCallXmlRootNode, Path.GetDirectoryName(incomingFileNameAttribute.Value)));
				}
				catch (Exception exc)
				{
					op.DoCallbackWithException(exc);
					// After the failure has reached the waiting caller, the rethrow goes up
					// through PollQueue to OnTimer's catch, which logs it; the incoming counter is
					// not incremented.
					throw;
				}
				totalIncomingCallsCount++;

			});
			// Blocks the engine's thread until OnTimer's PollQueue runs the delegate, which is up
			// to one 10 ms tick or longer while the UI thread is busy.
			op.AsyncWaitHandle.WaitOne();
			var data = (Tuple<XElement, string>)Operation.End(op);
			callXmlRootElement = data.Item1;
			callXmlRootElementLocalPath = data.Item2;
			optionalVariables = null;
		}

		#endregion

		#region working with queue
		private bool Enqueue(QueueDelegate d)
		{
			lock (queue)
			{
				// Beyond 1000 pending delegates new ones are refused and false is returned; the
				// callers shown here discard that result.
				if (queue.Count > 1000) return false;
				queue.Enqueue(d);
				return true;
			}
		}
		private void PollQueue()
		{
			List<QueueDelegate> l;
			lock (queue)
			{
				// A snapshot is taken under the lock and the delegates run outside it, so a
				// delegate may enqueue again without deadlock; those new entries run on the next
				// poll.
				l = new List<QueueDelegate>(queue);
				queue.Clear();
			}
			foreach (var d in l) d();
		}
		private double RandomOutgoingCallsPeriod
		{
			get
			{
				return GenerateExponentiallyDistributedRandomValue(OutgoingCallsAverageCreationPeriod);
			}
		}
		#endregion

		#region checkBoxCreateCallsOnTimer

		private void checkBoxCreateCallsOnTimer_CheckedChanged(object sender, EventArgs e)
		{
			try
			{
				// Any earlier timer is removed first, so toggling the box never leaves two timers
				// running.
				StopOutgoingCallsCreationTimer();
				if (checkBoxCreateCallsOnTimer.Checked)
				{
					// Starting at 0 makes the first tick go negative and create a batch at once.
					timeTillNextOutgoingCall = 0;
					outgoingCallsCreationTimer = new Timer();
					outgoingCallsCreationTimer.Interval = outgoingCallsCreationTimerInterval;
					outgoingCallsCreationTimer.Tick += new EventHandler(outgoingCallsCreationTimer_Tick);
					outgoingCallsCreationTimer.Start();
				}
			}
			catch (Exception exc)
			{
				OnException(exc);
			}
		}

		void outgoingCallsCreationTimer_Tick(object sender, EventArgs args)
		{
			try
			{
				// With an average of 100 ms: the first tick gives -10, a batch is queued and a gap
				// of, say, 69.3 is added, giving 59.3; six more ticks bring it to -0.7 and the
				// next batch follows.
				timeTillNextOutgoingCall -= outgoingCallsCreationTimerInterval;

				// An average of 0 or less would never draw a positive gap: timed creation stops.
				if (OutgoingCallsAverageCreationPeriod <= 0)
				{
					// Unchecking the box runs CheckedChanged, which disposes this timer before the
					// exception below is logged.
					checkBoxCreateCallsOnTimer.Checked = false;
					throw new ArgumentException("the average period of outgoing calls must be positive");
				}

				// A drawn gap of 0 (a zero from the generator) leaves the debt negative, so the loop
				// keeps scheduling batches within the same tick until a positive gap is drawn.
				while (timeTillNextOutgoingCall < 0)
				{
					// The script is parsed here on the UI thread, once for every batch, before the
					// batch moves to the processor thread.
					var outgoingCallXmlRootNode = OutgoingCallXmlRootNode;
					StaticObjects.Processor.Enqueue(() =>
					{
						int callsPerOnce = int.Parse(textBoxCallsPerOnce.Text);
						// The limit is checked once per batch, not per call, so a batch can go
						// past it: max 10 with 9 active calls and 3 calls per tick gives 12.
						if (applicationServer.SSK.Calls.Count < MaxNumberOfOutgoingCalls)
						{
							try
							{
								for (int i = 0; i < callsPerOnce; i++)
								{
									CreateSingleCall(outgoingCallXmlRootNode, OutgoingCallXmlLocation);
								}
							}
							catch (Exception exc)
							{
								OnException(exc);
							}
						}
					});
					// Each batch adds a fresh exponential gap; several batches are due in one tick
					// only when the drawn gaps leave the total below zero.
					timeTillNextOutgoingCall += RandomOutgoingCallsPeriod;
				}
			}
			catch (InsufficientResourcesException)
			{
			}
			catch (Exception exc)
			{
				OnException(exc);
			}
		}
		/// <summary>
		/// Safe to call with no timer running; the field is nulled so the next start creates a new
		/// timer.
		/// </summary>
		void StopOutgoingCallsCreationTimer()
		{
			if (outgoingCallsCreationTimer != null)
			{
				outgoingCallsCreationTimer.Stop();
				outgoingCallsCreationTimer.Dispose();
				outgoingCallsCreationTimer = null;
			}
		}
		#endregion

		#region buttonCreateCall_Click

		private void buttonCreateCall_Click(object sender, EventArgs e)
		{
			try
			{
				// Unlike timed creation, a single call skips the maximum-calls check and runs on
				// the UI thread.
				CreateSingleCall(OutgoingCallXmlRootNode, OutgoingCallXmlLocation);
			}
			catch (Exception exc)
			{
				OnException(exc);
			}
		}
		/// <summary>
		/// Only calls passed to the engine without an exception are added to the form's outgoing
		/// total.
		/// </summary>
		void CreateSingleCall(XElement callXmlRootNode, Uri callXmlLocation)
		{
			applicationServer.MainViewModel.CreateSingleCall(callXmlRootNode, callXmlLocation.LocalPath, true);
			totalOutgoingCallsCount++;
		}
		#endregion

		#region buttonAbortAllCalls_Click, buttonSendDTMFToAllCalls_Click, buttonRedirectAllCalls_Click, buttonSendBye_Click

		/// <summary>
		/// Each call is terminated inside its own try, so one failing call does not stop the rest.
		/// </summary>
		private void buttonAbortAllCalls_Click(object sender, EventArgs e)
		{
			StaticObjects.Processor.Enqueue(() =>
			{
				foreach (var call in applicationServer.SSK.Calls)
				{
					try
					{
						call.TerminateSipSessionAndDispose(StatusCode.OK);
					}
					catch (Exception exc)
					{
						OnException(exc);
					}
				}
			});
		}

		private void buttonSendDTMFToAllCalls_Click(object sender, EventArgs e)
		{
			StaticObjects.Processor.Enqueue(() =>
			{
				foreach (var call in applicationServer.SSK.Calls)
				{
					try
					{
						// The DTMF text is read when the processor runs this, not when the button
						// is clicked.
						call.EnqueueSendDtmf(textBoxDTMF.Text);
					}
					catch (Exception exc)
					{
						OnException(exc);
					}
				}
			});
		}

		private void buttonRedirectAllIncomingCalls_Click(object sender, EventArgs e)
		{
			StaticObjects.Processor.Enqueue(() =>
			{
				foreach (var call in applicationServer.SSK.Calls)
				{
					// Calls whose OutgoingOrIncoming flag is false are redirected here; the
					// outgoing button below takes those where it is true.
					if (!call.OutgoingOrIncoming)
					{
						RedirectCall(call);
					}
				}
			});
		}

		private void buttonRedirectAllOutgoingCalls_Click(object sender, EventArgs e)
		{
			StaticObjects.Processor.Enqueue(() =>
			{
				foreach (var call in applicationServer.SSK.Calls)
				{
					if (call.OutgoingOrIncoming)
					{
						RedirectCall(call);
					}
				}
			});
		}

		private void RedirectCall(SipCall call)
		{
			try
			{
				// The target is parsed again for each call, so a bad URI is logged once per
				// matching call.
				var uri = SipCallUri.ParseUri(textBoxRedirectionNumber.Text);
				call.SendRefer(uri, null, null);
			}
			catch (Exception exc)
			{
				OnException(exc);
			}
		}

		private void buttonSendBye_Click(object sender, EventArgs e)
		{
			StaticObjects.Processor.Enqueue(() =>
			{
				foreach (var call in applicationServer.SSK.Calls)
				{
					try
					{
						call.SendByeRequest();
					}
					catch (Exception exc)
					{
						OnException(exc);
					}
				}
			});
		}


		#endregion

		#region buttonSendFaxToAllCalls_Click, buttonReceiveFaxFromAllCalls_Click

		#region buttonSendFaxToAllCalls_Click

		private void buttonSendFaxToAllCalls_Click(object sender, EventArgs e)
		{
			var dlg = new OpenFileDialog();
			dlg.Filter = "TIFF files|*.tiff";
			// Cancelling the dialog sends nothing; the file chosen is shared by all calls.
			if (dlg.ShowDialog(this) != DialogResult.OK) return;

			StaticObjects.Processor.Enqueue(() =>
			{
				foreach (var call in applicationServer.SSK.Calls)
				{
					// Faxing starts for every call; each completion callback ends its own
					// operation and logs a failure for that call only.
					call.BeginFaxOperation(dlg.FileName, true, ar =>
					{
						try
						{
							call.EndFaxOperation(ar);
						}
						catch (Exception exc)
						{
							OnException(exc);
						}
					});
				}
			});
		}

		#endregion

		#region buttonReceiveFaxFromAllCalls_Click

		private void buttonReceiveFaxFromAllCalls_Click(object sender, EventArgs e)
		{
			var dlg = new SaveFileDialog();
			dlg.Filter = "TIFF files|*.tiff";
			if (dlg.ShowDialog(this) != DialogResult.OK) return;

			StaticObjects.Processor.Enqueue(() =>
			{
				// Each call after the first gets its own file: name_2.tiff, name_3.tiff, ...
				int callNumber = 0;
				foreach (var call in applicationServer.SSK.Calls)
				{
					// For a chosen file out.tiff, the first call writes out.tiff, the second
					// out_2.tiff, the third out_3.tiff, in the same folder.
					var fileName = ++callNumber == 1 ? dlg.FileName : Path.Combine(Path.GetDirectoryName(dlg.FileName), Path.GetFileNameWithoutExtension(dlg.FileName) + "_" + callNumber + Path.GetExtension(dlg.FileName));
					call.BeginFaxOperation(fileName, false, ar =>
					{
						try
						{
							call.EndFaxOperation(ar);
						}
						catch (Exception exc)
						{
							OnException(exc);
						}
					});
				}
			});
		}

		#endregion

		#endregion

		#region buttonConnectAB_Click, linkLabelApplyExpandRatio_LinkClicked, OnConnectedAB

		private double ExpandRatio
		{
			get
			{
				// Fixed to en-US so that 0.8 parses as 0.8 whatever the system's decimal separator
				// is.
				return double.Parse(textBoxExpandRatio.Text, new System.Globalization.CultureInfo("en-US"));
			}
		}

		private void buttonConnectAB_Click(object sender, EventArgs e)
		{
			// get isUseVP and expendRatio from GUI
			bool enableVoiceProcessing = checkBoxEnableVoiceProcessor.Checked;
			double expandRatio = ExpandRatio;
			// Declared before the call so that the callback can refer to the call it belongs to.
			SipCall callA = null;
			callA = SipCall.TryBeginCreateOutgoingCall(applicationServer.SSK, new SipCallCreationParametersCs { Called = SipCallUri.ParseUri(textBoxA.Text) }, exc =>
			{
				if (exc != null)
				{
					OnException(exc);
					return;
				}
				if (enableVoiceProcessing) callA.CreateVoiceProcessor(true, expandRatio);

				var context = applicationServer.SSK.CreateContextInternal();
				// A joins the shared context as soon as it is set up; B is created only after A
				// has succeeded.
				callA.BeginAddToContext(context, MediaDirection.None);

				SipCall callB = null;
				callB = SipCall.TryBeginCreateOutgoingCall(applicationServer.SSK, new SipCallCreationParametersCs { Called = SipCallUri.ParseUri(textBoxB.Text) }, exc2 =>
				{
					if (exc2 == null)
						OnConnectedAB(context, callA, callB);
					else
					{
						// When B fails, A and the context set up for the pair are released, so
						// nothing is left half-connected.
						callA.ReleaseAndDispose();
						context.Dispose();
						OnException(exc2);
					}
				});
				// B is added to the context right after its creation starts, without waiting for
				// its callback.
				callB.BeginAddToContext(context, MediaDirection.None);
			});
		}

		private void OnConnectedAB(Context context, SipCall callA, SipCall callB)
		{
			// Only A is tracked, since A is the side that may carry the voice processor.
			voiceProcessingCalls.Add(callA);
			// Whichever side the remote party drops first disposes the context and releases the
			// other side if it still exists; List.Remove does nothing when the entry is already
			// gone.
			callA.DisposedByRemoteSide += () =>
			{
				try
				{
					voiceProcessingCalls.Remove(callA);
					context.Dispose();
					if (!callB.IsDisposed) callB.ReleaseAndDispose();
				}
				catch (Exception exc)
				{
					OnException(exc);
				}
			};

			callB.DisposedByRemoteSide += () =>
			{
				try
				{
					voiceProcessingCalls.Remove(callA);
					context.Dispose();
					if (!callA.IsDisposed) callA.ReleaseAndDispose();
				}
				catch (Exception exc)
				{
					OnException(exc);
				}
			};
		}

		private void linkLabelApplyExpandRatio_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
		{
			foreach (var call in voiceProcessingCalls)
			{
				try
				{
					// The ratio is parsed again for each call, so a malformed value is logged once
					// per tracked call.
					call.CreateVoiceProcessor(true, ExpandRatio);
				}
				catch (Exception exc)
				{
					OnException(exc);
				}
			}
		}

		#endregion

		#region buttonCreateHeadset_Click, buttonStartAnnouncementHeadset_Click

		private void buttonCreateHeadset_Click(object sender, EventArgs e)
		{
			try
			{
				// A later click replaces the stored headset; the earlier one is no longer
				// referenced by the form.
				headsetTerm = applicationServer.SSK.SipModule.MG.CreateHeadset(textBoxHeadsetAddress.Text);
			}
			catch (Exception exc)
			{
				OnException(exc);
			}
		}

		private void buttonStartAnnouncementHeadset_Click(object sender, EventArgs e)
		{
			try
			{
				// Before a headset has been created the field is null, and the resulting exception
				// is logged by the catch.
				headsetTerm.StartAnnouncement(textBoxHeadsetAnnouncementDescriptor.Text, 1);
			}
			catch (Exception exc)
			{
				OnException(exc);
			}
		}

		#endregion

		#region packetLossSimulator_OnTimer, checkBoxSimulateSipPacketLoss_CheckedChanged, buttonSimulateRtpPacketLoss_Click

		/// <summary>
		/// Runs once a second: the first switch applies the loss of the current state, and the
		/// second picks the state for the next tick, so a change of state or of the check box takes
		/// effect one tick later.
		/// </summary>
		private void packetLossSimulator_OnTimer(double periodMs)
		{
			try
			{
				switch (packetLossSimulatorState)
				{
					case PacketLossSimulatorState.normal:
						if (packetLossSimulatorOn)
						{
							// Loss is cleared on every tick spent in normal once the simulator has
							// been used, not only on the first tick after leaving a loss state.
							applicationServer.SSK.SipModule.MG.SimulateSipPacketsLoss(0);
							applicationServer.SSK.SipModule.MG.SimulateSipPacketsLoss(false);
						}
						break;
					case PacketLossSimulatorState.randomLoss:
						// The percentage box is read as an integer and turned into a fraction: 70
						// gives 0.7.
						applicationServer.SSK.SipModule.MG.SimulateSipPacketsLoss(int.Parse(textBoxPacketLossPercentage.Text) / 100.0);
						applicationServer.SSK.SipModule.MG.SimulateSipPacketsLoss(false);
						packetLossSimulatorOn = true;
						break;
					case PacketLossSimulatorState.totalLoss:
						applicationServer.SSK.SipModule.MG.SimulateSipPacketsLoss(true);
						packetLossSimulatorOn = true;
						break;
				}

				// Unchecking the box only returns to normal; the loss itself is cleared on the
				// next tick.
				if (!checkBoxSimulatePacketLoss.Checked)
					packetLossSimulatorState = PacketLossSimulatorState.normal;
				else
					switch (packetLossSimulatorState)
					{
						case PacketLossSimulatorState.normal:
							// With a period of 1000 ms the chance is 1000/60000, about 1.7% a
							// tick, so random loss starts after about a minute on average.
							if (random.NextDouble() < periodMs / 60000) // after 1min
							{
								packetLossSimulatorState = PacketLossSimulatorState.randomLoss;
								Logs.WriteToLog(LogModule.mvvm, this, LogLevel.Info, "packet loss simulator state is '{0}'", packetLossSimulatorState);
							}
							break;
						case PacketLossSimulatorState.randomLoss:
							// 5% a tick back to normal, otherwise 2.5% a tick into total loss,
							// giving mean stays of about 20 s and 40 s.
							if (random.NextDouble() < periodMs / 20000) // after 20sec
							{
								packetLossSimulatorState = PacketLossSimulatorState.normal;
								Logs.WriteToLog(LogModule.mvvm, this, LogLevel.Info, "packet loss simulator state is '{0}'", packetLossSimulatorState);
							}
							else if (random.NextDouble() < periodMs / 40000) // after 40sec
							{
								packetLossSimulatorState = PacketLossSimulatorState.totalLoss;
								Logs.WriteToLog(LogModule.mvvm, this, LogLevel.Info, "packet loss simulator state is '{0}'", packetLossSimulatorState);
							}
							break;
						case PacketLossSimulatorState.totalLoss:
							// From total loss the simulator only returns to random loss, never
							// straight to normal.
							if (random.NextDouble() < periodMs / 20000) // after 20sec
							{
								packetLossSimulatorState = PacketLossSimulatorState.randomLoss;
								Logs.WriteToLog(LogModule.mvvm, this, LogLevel.Info, "packet loss simulator state is '{0}'", packetLossSimulatorState);
							}
							break;
					}
			}
			catch (Exception exc)
			{
				Logs.OnException(exc, this, "simulating SIP packet loss", true);
			}
		}

		private void checkBoxSimulateSipPacketLoss_CheckedChanged(object sender, EventArgs e)
		{
			sipPacketLossSimulatorEnabled = checkBoxSimulatePacketLoss.Checked;
		}

		private void buttonSimulateRtpPacketLoss_Click(object sender, EventArgs e)
		{
			try
			{
				// The box holds a percentage: 3 becomes 0.03.
				applicationServer.SSK.SipModule.MG.SimulateRtpPacketsLoss(double.Parse(textBoxRtpPacketLossPercentage.Text) * 0.01);
			}
			catch (Exception exc)
			{
				OnException(exc);
			}
		}

		#endregion

		#region linkLabelLoadIncomingCallXML_LinkClicked, linkLabelSaveIncomingCallXml_LinkClicked, linkLabelSaveIncomingCallXmlAs_LinkClicked, linkLabelLoadOutgoingCallXml_LinkClicked, linkLabelSaveOutgoingCallXml_LinkClicked, linkLabelSaveOutgoingCallXmlAs_LinkClicked

		private void linkLabelLoadIncomingCallXML_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
		{
			var dlg = new OpenFileDialog();
			dlg.Filter = callXmlFileFilter;
			if (dlg.ShowDialog(this) == DialogResult.OK)
			{
				incomingCallXml.Text = File.ReadAllText(dlg.FileName);
				// The path is stored and saved only after the file has been read successfully.
				incomingFileNameAttribute.Value = dlg.FileName;
				StaticObjects.InvokeDirectSettingsModificationAndSave(d => { });
			}
		}
		private void linkLabelSaveIncomingCallXml_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
		{
			// Writes to the stored path, which Save As updates before calling this.
			File.WriteAllText(incomingFileNameAttribute.Value, incomingCallXml.Text);
		}
		private void linkLabelSaveIncomingCallXmlAs_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
		{
			var dlg = new SaveFileDialog();
			dlg.Filter = callXmlFileFilter;
			if (dlg.ShowDialog(this) == DialogResult.OK)
			{
				incomingFileNameAttribute.Value = dlg.FileName;
				// The new path is stored first, so the save below writes the script to the chosen
				// file.
				linkLabelSaveIncomingCallXml_LinkClicked(sender, e);
				StaticObjects.InvokeDirectSettingsModificationAndSave(d => { });
			}
		}
		private void linkLabelLoadOutgoingCallXml_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
		{
			var dlg = new OpenFileDialog();
			dlg.Filter = callXmlFileFilter;
			if (dlg.ShowDialog(this) == DialogResult.OK)
			{
				outgoingCallXml.Text = File.ReadAllText(dlg.FileName);
				outgoingFileNameAttribute.Value = dlg.FileName;
				StaticObjects.InvokeDirectSettingsModificationAndSave(d => { });
			}
		}
		private void linkLabelSaveOutgoingCallXml_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
		{
			File.WriteAllText(outgoingFileNameAttribute.Value, outgoingCallXml.Text);
		}
		private void linkLabelSaveOutgoingCallXmlAs_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
		{
			var dlg = new SaveFileDialog();
			dlg.Filter = callXmlFileFilter;
			if (dlg.ShowDialog(this) == DialogResult.OK)
			{
				outgoingFileNameAttribute.Value = dlg.FileName;
				linkLabelSaveOutgoingCallXml_LinkClicked(sender, e);
				StaticObjects.InvokeDirectSettingsModificationAndSave(d => { });
			}
		}

		#endregion

		#region inserting XML tab after Enter button in CallXML window

		/// <summary>
		/// Replaces the plain Enter with the leading whitespace of the line before the caret's
		/// line, inserted at the caret, so that XML indentation carries on.
		/// </summary>
		private void callXml_KeyPress(object sender, KeyPressEventArgs e)
		{
			if (e.KeyChar == '\r')
			{
				e.Handled = true;
				var richtextbox = ((RichTextBox)sender);
				int pos = richtextbox.SelectionStart;
				int previouslinenumber = richtextbox.GetLineFromCharIndex(pos) - 1;
				string beforelinetext = richtextbox.Lines[previouslinenumber];
				int i = 0;
				// Counts the leading whitespace characters; a line of only whitespace is copied
				// whole.
				for (; i != beforelinetext.Length; i++)
					if (!char.IsWhiteSpace(beforelinetext[i])) break;
				string tabstring = beforelinetext.Substring(0, i);
				richtextbox.SelectedText = tabstring;
			}
		}

		#endregion

		#region linkLabelReset_LinkClicked

		private void linkLabelReset_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
		{
			// Only the totals shown in the status line are reset; the per-direction reports read
			// from the SIP module are not.
			totalIncomingCallsCount = 0;
			totalOutgoingCallsCount = 0;
		}

		#endregion

		#region linkLabelSaveAndApplySettings_LinkClicked, showSettingsDescription_LinkClicked, showCallXmlTags_LinkClicked

		private void linkLabelSaveAndApplySettings_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
		{
			StaticObjects.Processor.Enqueue(() =>
			{
				try
				{
					// Parsed on the processor thread; invalid XML is logged and the saved settings
					// stay unchanged.
					var doc = XDocument.Parse(textBoxSettings.Text);
					// The whole settings root is swapped for the edited one before the SIP module
					// reapplies its settings.
					StaticObjects.InvokeDirectSettingsModificationAndSave(d => d.Root.ReplaceWith(doc.Root));
					applicationServer.SSK.SipModule.ApplySettings();
				}
				catch (Exception exc)
				{
					OnException(exc);
				}
			});
		}

		private void showSettingsDescription_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
		{
			TextDisplay.Show("Settings", XmlDocumentationRetriever.GetEnumSummaryDescriptions(typeof(SettingsNames)));
		}

		private void showCallXmlTags_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
		{
			var actionsDisplay = new CallXmlActionsDisplay();
			actionsDisplay.ShowDialog(this);
		}

		#endregion

		#region textBoxMaxNumberOfOutgoingCalls_TextChanged

		private void textBoxMaxNumberOfOutgoingCalls_TextChanged(object sender, EventArgs e)
		{
			int maxNumberOfCalls;
			// Checked only once the engine kernel and its media gateway exist; before that any
			// number is accepted.
			if (Int32.TryParse(textBoxMaxNumberOfOutgoingCalls.Text, out maxNumberOfCalls) &&
				applicationServer != null && applicationServer.SSK != null && applicationServer.SSK.SipModule.MgIsCreated)
			{
				var maxCallsCountAllowed = applicationServer.SSK.SipModule.MG.GetMaxParallelCallsCount();
				if (maxNumberOfCalls > maxCallsCountAllowed)
				{
					MessageBox.Show(string.Format("Maximum number of calls is limited to {0}. Please contact tech support if you want to get version with more calls.", maxCallsCountAllowed));
					// Writing the clamped value raises TextChanged again, and that second pass
					// finds the value within the limit.
					textBoxMaxNumberOfOutgoingCalls.Text = maxCallsCountAllowed.ToString();
				}
			}
		}

		#endregion

		#region feedbackLinkLabel_LinkClicked

		private void feedbackLinkLabel_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
		{
			Process.Start("http://support.example/Feedback.aspx?from=SipTester");
		}

		#endregion


	}
}
