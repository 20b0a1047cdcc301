namespace CYNOVIA.SIPTester
{
	partial class TesterForm
	{
		private System.ComponentModel.IContainer components = null;

		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		#region Windows Form Designer generated code

		private void InitializeComponent()
		{
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(TesterForm));
			this.listBox1 = new System.Windows.Forms.ListBox();
			this.tabControl = new System.Windows.Forms.TabControl();
			this.tabPageIncoming = new System.Windows.Forms.TabPage();
			this.incomingCallsCount = new System.Windows.Forms.Label();
			this.showCallXmlTags = new System.Windows.Forms.LinkLabel();
			this.incomingCallXml = new System.Windows.Forms.RichTextBox();
			this.linkLabelSaveIncomingCallXmlAs = new System.Windows.Forms.LinkLabel();
			this.linkLabelSaveIncomingCallXml = new System.Windows.Forms.LinkLabel();
			this.linkLabelLoadIncomingCallXML = new System.Windows.Forms.LinkLabel();
			this.label1 = new System.Windows.Forms.Label();
			this.tabPageOutgoing = new System.Windows.Forms.TabPage();
			this.feedbackLinkLabel = new System.Windows.Forms.LinkLabel();
			this.outgoingCallsCount = new System.Windows.Forms.Label();
			this.textBoxCallsPerOnce = new System.Windows.Forms.TextBox();
			this.label4 = new System.Windows.Forms.Label();
			this.showCallXmlTags2 = new System.Windows.Forms.LinkLabel();
			this.outgoingCallXml = new System.Windows.Forms.RichTextBox();
			this.linkLabelSaveOutgoingCallXmlAs = new System.Windows.Forms.LinkLabel();
			this.linkLabelSaveOutgoingCallXml = new System.Windows.Forms.LinkLabel();
			this.linkLabelLoadOutgoingCallXml = new System.Windows.Forms.LinkLabel();
			this.label2 = new System.Windows.Forms.Label();
			this.textBoxMaxNumberOfOutgoingCalls = new System.Windows.Forms.TextBox();
			this.label13 = new System.Windows.Forms.Label();
			this.textBoxOutgoingCallsAveragePeriod = new System.Windows.Forms.TextBox();
			this.label6 = new System.Windows.Forms.Label();
			this.checkBoxCreateCallsOnTimer = new System.Windows.Forms.CheckBox();
			this.buttonCreateCall = new System.Windows.Forms.Button();
			this.tabPageActionOnGUI = new System.Windows.Forms.TabPage();
			this.textBoxRtpPacketLossPercentage = new System.Windows.Forms.TextBox();
			this.label3 = new System.Windows.Forms.Label();
			this.buttonSimulateRtpPacketLoss = new System.Windows.Forms.Button();
			this.buttonSendBye = new System.Windows.Forms.Button();
			this.textBoxPacketLossPercentage = new System.Windows.Forms.TextBox();
			this.label27 = new System.Windows.Forms.Label();
			this.checkBoxSimulatePacketLoss = new System.Windows.Forms.CheckBox();
			this.linkLabelApplyExpandRatio = new System.Windows.Forms.LinkLabel();
			this.textBoxExpandRatio = new System.Windows.Forms.TextBox();
			this.label33 = new System.Windows.Forms.Label();
			this.checkBoxEnableVoiceProcessor = new System.Windows.Forms.CheckBox();
			this.textBoxB = new System.Windows.Forms.TextBox();
			this.label32 = new System.Windows.Forms.Label();
			this.textBoxA = new System.Windows.Forms.TextBox();
			this.label31 = new System.Windows.Forms.Label();
			this.buttonConnectAB = new System.Windows.Forms.Button();
			this.label26 = new System.Windows.Forms.Label();
			this.textBoxHeadsetAnnouncementDescriptor = new System.Windows.Forms.TextBox();
			this.buttonStartAnnouncementHeadset = new System.Windows.Forms.Button();
			this.textBoxHeadsetAddress = new System.Windows.Forms.TextBox();
			this.label25 = new System.Windows.Forms.Label();
			this.buttonCreateHeadset = new System.Windows.Forms.Button();
			this.buttonRedirectAllOutgoingCalls = new System.Windows.Forms.Button();
			this.textBoxRedirectionNumber = new System.Windows.Forms.TextBox();
			this.label18 = new System.Windows.Forms.Label();
			this.buttonRedirectAllIncomingCalls = new System.Windows.Forms.Button();
			this.buttonTerminateProcess = new System.Windows.Forms.Button();
			this.buttonSendFaxToAllCalls = new System.Windows.Forms.Button();
			this.textBoxDTMF = new System.Windows.Forms.TextBox();
			this.buttonReceiveFaxFromAllCalls = new System.Windows.Forms.Button();
			this.buttonAbortAllCalls = new System.Windows.Forms.Button();
			this.buttonSendDTMFToAllCalls = new System.Windows.Forms.Button();
			this.label16 = new System.Windows.Forms.Label();
			this.tabPageSettings = new System.Windows.Forms.TabPage();
			this.showSettingsDescription = new System.Windows.Forms.LinkLabel();
			this.linkLabelSaveAndApplySettings = new System.Windows.Forms.LinkLabel();
			this.textBoxSettings = new System.Windows.Forms.TextBox();
			this.labelStatus = new System.Windows.Forms.Label();
			this.labelSystemStatus = new System.Windows.Forms.Label();
			this.linkLabelReset = new System.Windows.Forms.LinkLabel();
			this.tabControl.SuspendLayout();
			this.tabPageIncoming.SuspendLayout();
			this.tabPageOutgoing.SuspendLayout();
			this.tabPageActionOnGUI.SuspendLayout();
			this.tabPageSettings.SuspendLayout();
			this.SuspendLayout();
			// 
			// listBox1
			// 
			this.listBox1.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)
			| System.Windows.Forms.AnchorStyles.Right)));
			this.listBox1.FormattingEnabled = true;
			this.listBox1.Location = new System.Drawing.Point(0, 417);
			this.listBox1.Name = "listBox1";
			this.listBox1.Size = new System.Drawing.Size(750, 134);
			this.listBox1.TabIndex = 0;
			this.listBox1.TabStop = false;
			// 
			// tabControl
			// 
			this.tabControl.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
			| System.Windows.Forms.AnchorStyles.Left)
			| System.Windows.Forms.AnchorStyles.Right)));
			this.tabControl.Controls.Add(this.tabPageIncoming);
			this.tabControl.Controls.Add(this.tabPageOutgoing);
			this.tabControl.Controls.Add(this.tabPageActionOnGUI);
			this.tabControl.Controls.Add(this.tabPageSettings);
			this.tabControl.Location = new System.Drawing.Point(0, 7);
			this.tabControl.Multiline = true;
			this.tabControl.Name = "tabControl";
			this.tabControl.SelectedIndex = 0;
			this.tabControl.Size = new System.Drawing.Size(750, 386);
			this.tabControl.TabIndex = 1;
			// 
			// tabPageIncoming
			// 
			this.tabPageIncoming.Controls.Add(this.incomingCallsCount);
			this.tabPageIncoming.Controls.Add(this.showCallXmlTags);
			this.tabPageIncoming.Controls.Add(this.incomingCallXml);
			this.tabPageIncoming.Controls.Add(this.linkLabelSaveIncomingCallXmlAs);
			this.tabPageIncoming.Controls.Add(this.linkLabelSaveIncomingCallXml);
			this.tabPageIncoming.Controls.Add(this.linkLabelLoadIncomingCallXML);
			this.tabPageIncoming.Controls.Add(this.label1);
			this.tabPageIncoming.Location = new System.Drawing.Point(4, 22);
			this.tabPageIncoming.Name = "tabPageIncoming";
			this.tabPageIncoming.Padding = new System.Windows.Forms.Padding(3);
			this.tabPageIncoming.Size = new System.Drawing.Size(742, 360);
			this.tabPageIncoming.TabIndex = 0;
			this.tabPageIncoming.Text = "Incoming calls";
			this.tabPageIncoming.UseVisualStyleBackColor = true;
			// 
			// incomingCallsCount
			// 
			this.incomingCallsCount.AutoSize = true;
			this.incomingCallsCount.Location = new System.Drawing.Point(276, 5);
			this.incomingCallsCount.Name = "incomingCallsCount";
			this.incomingCallsCount.Size = new System.Drawing.Size(103, 13);
			this.incomingCallsCount.TabIndex = 17;
			this.incomingCallsCount.Text = "incoming calls count";
			// 
			// showCallXmlTags
			// 
			this.showCallXmlTags.AutoSize = true;
			this.showCallXmlTags.Location = new System.Drawing.Point(198, 5);
			this.showCallXmlTags.Name = "showCallXmlTags";
			this.showCallXmlTags.Size = new System.Drawing.Size(69, 13);
			this.showCallXmlTags.TabIndex = 16;
			this.showCallXmlTags.TabStop = true;
			this.showCallXmlTags.Text = "CallXML tags";
			this.showCallXmlTags.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.showCallXmlTags_LinkClicked);
			// 
			// incomingCallXml
			// 
			this.incomingCallXml.AcceptsTab = true;
			this.incomingCallXml.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
			| System.Windows.Forms.AnchorStyles.Left)
			| System.Windows.Forms.AnchorStyles.Right)));
			this.incomingCallXml.Font = new System.Drawing.Font("Courier New", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
			this.incomingCallXml.Location = new System.Drawing.Point(0, 28);
			this.incomingCallXml.Name = "incomingCallXml";
			this.incomingCallXml.Size = new System.Drawing.Size(695, 329);
			this.incomingCallXml.TabIndex = 15;
			this.incomingCallXml.Text = resources.GetString("incomingCallXml.Text");
			this.incomingCallXml.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.callXml_KeyPress);
			// 
			// linkLabelSaveIncomingCallXmlAs
			// 
			this.linkLabelSaveIncomingCallXmlAs.AutoSize = true;
			this.linkLabelSaveIncomingCallXmlAs.Location = new System.Drawing.Point(138, 5);
			this.linkLabelSaveIncomingCallXmlAs.Name = "linkLabelSaveIncomingCallXmlAs";
			this.linkLabelSaveIncomingCallXmlAs.Size = new System.Drawing.Size(59, 13);
			this.linkLabelSaveIncomingCallXmlAs.TabIndex = 14;
			this.linkLabelSaveIncomingCallXmlAs.TabStop = true;
			this.linkLabelSaveIncomingCallXmlAs.Text = " Save As...";
			this.linkLabelSaveIncomingCallXmlAs.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.linkLabelSaveIncomingCallXmlAs_LinkClicked);
			// 
			// linkLabelSaveIncomingCallXml
			// 
			this.linkLabelSaveIncomingCallXml.AutoSize = true;
			this.linkLabelSaveIncomingCallXml.Location = new System.Drawing.Point(104, 5);
			this.linkLabelSaveIncomingCallXml.Name = "linkLabelSaveIncomingCallXml";
			this.linkLabelSaveIncomingCallXml.Size = new System.Drawing.Size(32, 13);
			this.linkLabelSaveIncomingCallXml.TabIndex = 13;
			this.linkLabelSaveIncomingCallXml.TabStop = true;
			this.linkLabelSaveIncomingCallXml.Text = "Save";
			this.linkLabelSaveIncomingCallXml.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.linkLabelSaveIncomingCallXml_LinkClicked);
			// 
			// linkLabelLoadIncomingCallXML
			// 
			this.linkLabelLoadIncomingCallXML.AutoSize = true;
			this.linkLabelLoadIncomingCallXML.Location = new System.Drawing.Point(61, 5);
			this.linkLabelLoadIncomingCallXML.Name = "linkLabelLoadIncomingCallXML";
			this.linkLabelLoadIncomingCallXML.Size = new System.Drawing.Size(40, 13);
			this.linkLabelLoadIncomingCallXML.TabIndex = 12;
			this.linkLabelLoadIncomingCallXML.TabStop = true;
			this.linkLabelLoadIncomingCallXML.Text = "Load...";
			this.linkLabelLoadIncomingCallXML.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.linkLabelLoadIncomingCallXML_LinkClicked);
			// 
			// label1
			// 
			this.label1.AutoSize = true;
			this.label1.Location = new System.Drawing.Point(3, 5);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(49, 13);
			this.label1.TabIndex = 11;
			this.label1.Text = "CallXML:";
			// 
			// tabPageOutgoing
			// 
			this.tabPageOutgoing.Controls.Add(this.feedbackLinkLabel);
			this.tabPageOutgoing.Controls.Add(this.outgoingCallsCount);
			this.tabPageOutgoing.Controls.Add(this.textBoxCallsPerOnce);
			this.tabPageOutgoing.Controls.Add(this.label4);
			this.tabPageOutgoing.Controls.Add(this.showCallXmlTags2);
			this.tabPageOutgoing.Controls.Add(this.outgoingCallXml);
			this.tabPageOutgoing.Controls.Add(this.linkLabelSaveOutgoingCallXmlAs);
			this.tabPageOutgoing.Controls.Add(this.linkLabelSaveOutgoingCallXml);
			this.tabPageOutgoing.Controls.Add(this.linkLabelLoadOutgoingCallXml);
			this.tabPageOutgoing.Controls.Add(this.label2);
			this.tabPageOutgoing.Controls.Add(this.textBoxMaxNumberOfOutgoingCalls);
			this.tabPageOutgoing.Controls.Add(this.label13);
			this.tabPageOutgoing.Controls.Add(this.textBoxOutgoingCallsAveragePeriod);
			this.tabPageOutgoing.Controls.Add(this.label6);
			this.tabPageOutgoing.Controls.Add(this.checkBoxCreateCallsOnTimer);
			this.tabPageOutgoing.Controls.Add(this.buttonCreateCall);
			this.tabPageOutgoing.Location = new System.Drawing.Point(4, 22);
			this.tabPageOutgoing.Name = "tabPageOutgoing";
			this.tabPageOutgoing.Padding = new System.Windows.Forms.Padding(3);
			this.tabPageOutgoing.Size = new System.Drawing.Size(742, 360);
			this.tabPageOutgoing.TabIndex = 1;
			this.tabPageOutgoing.Text = "Outgoing calls";
			this.tabPageOutgoing.UseVisualStyleBackColor = true;
			// 
			// feedbackLinkLabel
			// 
			this.feedbackLinkLabel.AutoSize = true;
			this.feedbackLinkLabel.Location = new System.Drawing.Point(525, 38);
			this.feedbackLinkLabel.Name = "feedbackLinkLabel";
			this.feedbackLinkLabel.Size = new System.Drawing.Size(127, 13);
			this.feedbackLinkLabel.TabIndex = 36;
			this.feedbackLinkLabel.TabStop = true;
			this.feedbackLinkLabel.Text = "contact technical support";
			this.feedbackLinkLabel.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.feedbackLinkLabel_LinkClicked);
			// 
			// outgoingCallsCount
			// 
			this.outgoingCallsCount.AutoSize = true;
			this.outgoingCallsCount.Location = new System.Drawing.Point(273, 41);
			this.outgoingCallsCount.Name = "outgoingCallsCount";
			this.outgoingCallsCount.Size = new System.Drawing.Size(102, 13);
			this.outgoingCallsCount.TabIndex = 6;
			this.outgoingCallsCount.Text = "outgoing calls count";
			// 
			// textBoxCallsPerOnce
			// 
			this.textBoxCallsPerOnce.Location = new System.Drawing.Point(611, 13);
			this.textBoxCallsPerOnce.Name = "textBoxCallsPerOnce";
			this.textBoxCallsPerOnce.Size = new System.Drawing.Size(43, 20);
			this.textBoxCallsPerOnce.TabIndex = 35;
			this.textBoxCallsPerOnce.Text = "1";
			// 
			// label4
			// 
			this.label4.AutoSize = true;
			this.label4.Location = new System.Drawing.Point(489, 16);
			this.label4.Name = "label4";
			this.label4.Size = new System.Drawing.Size(117, 13);
			this.label4.TabIndex = 34;
			this.label4.Text = "new calls per timer tick:";
			// 
			// showCallXmlTags2
			// 
			this.showCallXmlTags2.AutoSize = true;
			this.showCallXmlTags2.Location = new System.Drawing.Point(198, 41);
			this.showCallXmlTags2.Name = "showCallXmlTags2";
			this.showCallXmlTags2.Size = new System.Drawing.Size(69, 13);
			this.showCallXmlTags2.TabIndex = 33;
			this.showCallXmlTags2.TabStop = true;
			this.showCallXmlTags2.Text = "CallXML tags";
			this.showCallXmlTags2.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.showCallXmlTags_LinkClicked);
			// 
			// outgoingCallXml
			// 
			this.outgoingCallXml.AcceptsTab = true;
			this.outgoingCallXml.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
			| System.Windows.Forms.AnchorStyles.Left)
			| System.Windows.Forms.AnchorStyles.Right)));
			this.outgoingCallXml.Font = new System.Drawing.Font("Courier New", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
			this.outgoingCallXml.Location = new System.Drawing.Point(0, 57);
			this.outgoingCallXml.Name = "outgoingCallXml";
			this.outgoingCallXml.Size = new System.Drawing.Size(742, 303);
			this.outgoingCallXml.TabIndex = 32;
			this.outgoingCallXml.Text = resources.GetString("outgoingCallXml.Text");
			this.outgoingCallXml.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.callXml_KeyPress);
			// 
			// linkLabelSaveOutgoingCallXmlAs
			// 
			this.linkLabelSaveOutgoingCallXmlAs.AutoSize = true;
			this.linkLabelSaveOutgoingCallXmlAs.Location = new System.Drawing.Point(136, 41);
			this.linkLabelSaveOutgoingCallXmlAs.Name = "linkLabelSaveOutgoingCallXmlAs";
			this.linkLabelSaveOutgoingCallXmlAs.Size = new System.Drawing.Size(59, 13);
			this.linkLabelSaveOutgoingCallXmlAs.TabIndex = 31;
			this.linkLabelSaveOutgoingCallXmlAs.TabStop = true;
			this.linkLabelSaveOutgoingCallXmlAs.Text = " Save As...";
			this.linkLabelSaveOutgoingCallXmlAs.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.linkLabelSaveOutgoingCallXmlAs_LinkClicked);
			// 
			// linkLabelSaveOutgoingCallXml
			// 
			this.linkLabelSaveOutgoingCallXml.AutoSize = true;
			this.linkLabelSaveOutgoingCallXml.Location = new System.Drawing.Point(103, 41);
			this.linkLabelSaveOutgoingCallXml.Name = "linkLabelSaveOutgoingCallXml";
			this.linkLabelSaveOutgoingCallXml.Size = new System.Drawing.Size(32, 13);
			this.linkLabelSaveOutgoingCallXml.TabIndex = 30;
			this.linkLabelSaveOutgoingCallXml.TabStop = true;
			this.linkLabelSaveOutgoingCallXml.Text = "Save";
			this.linkLabelSaveOutgoingCallXml.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.linkLabelSaveOutgoingCallXml_LinkClicked);
			// 
			// linkLabelLoadOutgoingCallXml
			// 
			this.linkLabelLoadOutgoingCallXml.AutoSize = true;
			this.linkLabelLoadOutgoingCallXml.Location = new System.Drawing.Point(64, 41);
			this.linkLabelLoadOutgoingCallXml.Name = "linkLabelLoadOutgoingCallXml";
			this.linkLabelLoadOutgoingCallXml.Size = new System.Drawing.Size(40, 13);
			this.linkLabelLoadOutgoingCallXml.TabIndex = 29;
			this.linkLabelLoadOutgoingCallXml.TabStop = true;
			this.linkLabelLoadOutgoingCallXml.Text = "Load...";
			this.linkLabelLoadOutgoingCallXml.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.linkLabelLoadOutgoingCallXml_LinkClicked);
			// 
			// label2
			// 
			this.label2.AutoSize = true;
			this.label2.Location = new System.Drawing.Point(13, 41);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(49, 13);
			this.label2.TabIndex = 28;
			this.label2.Text = "CallXML:";
			// 
			// textBoxMaxNumberOfOutgoingCalls
			// 
			this.textBoxMaxNumberOfOutgoingCalls.Location = new System.Drawing.Point(437, 13);
			this.textBoxMaxNumberOfOutgoingCalls.Name = "textBoxMaxNumberOfOutgoingCalls";
			this.textBoxMaxNumberOfOutgoingCalls.Size = new System.Drawing.Size(43, 20);
			this.textBoxMaxNumberOfOutgoingCalls.TabIndex = 23;
			this.textBoxMaxNumberOfOutgoingCalls.Text = "10";
			this.textBoxMaxNumberOfOutgoingCalls.TextChanged += new System.EventHandler(this.textBoxMaxNumberOfOutgoingCalls_TextChanged);
			// 
			// label13
			// 
			this.label13.AutoSize = true;
			this.label13.Location = new System.Drawing.Point(325, 16);
			this.label13.Name = "label13";
			this.label13.Size = new System.Drawing.Size(106, 13);
			this.label13.TabIndex = 22;
			this.label13.Text = "max. number of calls:";
			// 
			// textBoxOutgoingCallsAveragePeriod
			// 
			this.textBoxOutgoingCallsAveragePeriod.Location = new System.Drawing.Point(241, 13);
			this.textBoxOutgoingCallsAveragePeriod.Name = "textBoxOutgoingCallsAveragePeriod";
			this.textBoxOutgoingCallsAveragePeriod.Size = new System.Drawing.Size(63, 20);
			this.textBoxOutgoingCallsAveragePeriod.TabIndex = 9;
			this.textBoxOutgoingCallsAveragePeriod.Text = "100";
			// 
			// label6
			// 
			this.label6.AutoSize = true;
			this.label6.Location = new System.Drawing.Point(153, 17);
			this.label6.Name = "label6";
			this.label6.Size = new System.Drawing.Size(82, 13);
			this.label6.TabIndex = 8;
			this.label6.Text = "avg. period, ms:";
			// 
			// checkBoxCreateCallsOnTimer
			// 
			this.checkBoxCreateCallsOnTimer.AutoSize = true;
			this.checkBoxCreateCallsOnTimer.Location = new System.Drawing.Point(17, 16);
			this.checkBoxCreateCallsOnTimer.Name = "checkBoxCreateCallsOnTimer";
			this.checkBoxCreateCallsOnTimer.Size = new System.Drawing.Size(120, 17);
			this.checkBoxCreateCallsOnTimer.TabIndex = 7;
			this.checkBoxCreateCallsOnTimer.Text = "create calls on timer";
			this.checkBoxCreateCallsOnTimer.UseVisualStyleBackColor = true;
			this.checkBoxCreateCallsOnTimer.CheckedChanged += new System.EventHandler(this.checkBoxCreateCallsOnTimer_CheckedChanged);
			// 
			// buttonCreateCall
			// 
			this.buttonCreateCall.Location = new System.Drawing.Point(661, 6);
			this.buttonCreateCall.Name = "buttonCreateCall";
			this.buttonCreateCall.Size = new System.Drawing.Size(75, 45);
			this.buttonCreateCall.TabIndex = 0;
			this.buttonCreateCall.Text = "Create single call";
			this.buttonCreateCall.UseVisualStyleBackColor = true;
			this.buttonCreateCall.Click += new System.EventHandler(this.buttonCreateCall_Click);
			// 
			// tabPageActionOnGUI
			// 
			this.tabPageActionOnGUI.Controls.Add(this.textBoxRtpPacketLossPercentage);
			this.tabPageActionOnGUI.Controls.Add(this.label3);
			this.tabPageActionOnGUI.Controls.Add(this.buttonSimulateRtpPacketLoss);
			this.tabPageActionOnGUI.Controls.Add(this.buttonSendBye);
			this.tabPageActionOnGUI.Controls.Add(this.textBoxPacketLossPercentage);
			this.tabPageActionOnGUI.Controls.Add(this.label27);
			this.tabPageActionOnGUI.Controls.Add(this.checkBoxSimulatePacketLoss);
			this.tabPageActionOnGUI.Controls.Add(this.linkLabelApplyExpandRatio);
			this.tabPageActionOnGUI.Controls.Add(this.textBoxExpandRatio);
			this.tabPageActionOnGUI.Controls.Add(this.label33);
			this.tabPageActionOnGUI.Controls.Add(this.checkBoxEnableVoiceProcessor);
			this.tabPageActionOnGUI.Controls.Add(this.textBoxB);
			this.tabPageActionOnGUI.Controls.Add(this.label32);
			this.tabPageActionOnGUI.Controls.Add(this.textBoxA);
			this.tabPageActionOnGUI.Controls.Add(this.label31);
			this.tabPageActionOnGUI.Controls.Add(this.buttonConnectAB);
			this.tabPageActionOnGUI.Controls.Add(this.label26);
			this.tabPageActionOnGUI.Controls.Add(this.textBoxHeadsetAnnouncementDescriptor);
			this.tabPageActionOnGUI.Controls.Add(this.buttonStartAnnouncementHeadset);
			this.tabPageActionOnGUI.Controls.Add(this.textBoxHeadsetAddress);
			this.tabPageActionOnGUI.Controls.Add(this.label25);
			this.tabPageActionOnGUI.Controls.Add(this.buttonCreateHeadset);
			this.tabPageActionOnGUI.Controls.Add(this.buttonRedirectAllOutgoingCalls);
			this.tabPageActionOnGUI.Controls.Add(this.textBoxRedirectionNumber);
			this.tabPageActionOnGUI.Controls.Add(this.label18);
			this.tabPageActionOnGUI.Controls.Add(this.buttonRedirectAllIncomingCalls);
			this.tabPageActionOnGUI.Controls.Add(this.buttonTerminateProcess);
			this.tabPageActionOnGUI.Controls.Add(this.buttonSendFaxToAllCalls);
			this.tabPageActionOnGUI.Controls.Add(this.textBoxDTMF);
			this.tabPageActionOnGUI.Controls.Add(this.buttonReceiveFaxFromAllCalls);
			this.tabPageActionOnGUI.Controls.Add(this.buttonAbortAllCalls);
			this.tabPageActionOnGUI.Controls.Add(this.buttonSendDTMFToAllCalls);
			this.tabPageActionOnGUI.Controls.Add(this.label16);
			this.tabPageActionOnGUI.Location = new System.Drawing.Point(4, 22);
			this.tabPageActionOnGUI.Name = "tabPageActionOnGUI";
			this.tabPageActionOnGUI.Size = new System.Drawing.Size(742, 360);
			this.tabPageActionOnGUI.TabIndex = 4;
			this.tabPageActionOnGUI.Text = "Action on GUI request";
			this.tabPageActionOnGUI.UseVisualStyleBackColor = true;
			// 
			// textBoxRtpPacketLossPercentage
			// 
			this.textBoxRtpPacketLossPercentage.Location = new System.Drawing.Point(254, 177);
			this.textBoxRtpPacketLossPercentage.Name = "textBoxRtpPacketLossPercentage";
			this.textBoxRtpPacketLossPercentage.Size = new System.Drawing.Size(36, 20);
			this.textBoxRtpPacketLossPercentage.TabIndex = 44;
			this.textBoxRtpPacketLossPercentage.Text = "3";
			// 
			// label3
			// 
			this.label3.AutoSize = true;
			this.label3.Location = new System.Drawing.Point(184, 181);
			this.label3.Name = "label3";
			this.label3.Size = new System.Drawing.Size(64, 13);
			this.label3.TabIndex = 43;
			this.label3.Text = "percentage:";
			// 
			// buttonSimulateRtpPacketLoss
			// 
			this.buttonSimulateRtpPacketLoss.Location = new System.Drawing.Point(17, 175);
			this.buttonSimulateRtpPacketLoss.Name = "buttonSimulateRtpPacketLoss";
			this.buttonSimulateRtpPacketLoss.Size = new System.Drawing.Size(144, 24);
			this.buttonSimulateRtpPacketLoss.TabIndex = 42;
			this.buttonSimulateRtpPacketLoss.Text = "Simulate RTP packets loss";
			this.buttonSimulateRtpPacketLoss.UseVisualStyleBackColor = true;
			this.buttonSimulateRtpPacketLoss.Click += new System.EventHandler(this.buttonSimulateRtpPacketLoss_Click);
			// 
			// buttonSendBye
			// 
			this.buttonSendBye.Location = new System.Drawing.Point(189, 44);
			this.buttonSendBye.Name = "buttonSendBye";
			this.buttonSendBye.Size = new System.Drawing.Size(166, 23);
			this.buttonSendBye.TabIndex = 41;
			this.buttonSendBye.Text = "Send BYE to all calls";
			this.buttonSendBye.UseVisualStyleBackColor = true;
			this.buttonSendBye.Click += new System.EventHandler(this.buttonSendBye_Click);
			// 
			// textBoxPacketLossPercentage
			// 
			this.textBoxPacketLossPercentage.Location = new System.Drawing.Point(254, 149);
			this.textBoxPacketLossPercentage.Name = "textBoxPacketLossPercentage";
			this.textBoxPacketLossPercentage.Size = new System.Drawing.Size(36, 20);
			this.textBoxPacketLossPercentage.TabIndex = 40;
			this.textBoxPacketLossPercentage.Text = "70";
			// 
			// label27
			// 
			this.label27.AutoSize = true;
			this.label27.Location = new System.Drawing.Point(184, 153);
			this.label27.Name = "label27";
			this.label27.Size = new System.Drawing.Size(64, 13);
			this.label27.TabIndex = 39;
			this.label27.Text = "percentage:";
			// 
			// checkBoxSimulatePacketLoss
			// 
			this.checkBoxSimulatePacketLoss.AutoSize = true;
			this.checkBoxSimulatePacketLoss.Location = new System.Drawing.Point(17, 152);
			this.checkBoxSimulatePacketLoss.Name = "checkBoxSimulatePacketLoss";
			this.checkBoxSimulatePacketLoss.Size = new System.Drawing.Size(141, 17);
			this.checkBoxSimulatePacketLoss.TabIndex = 38;
			this.checkBoxSimulatePacketLoss.Text = "simulate SIP packet loss";
			this.checkBoxSimulatePacketLoss.UseVisualStyleBackColor = true;
			this.checkBoxSimulatePacketLoss.CheckedChanged += new System.EventHandler(this.checkBoxSimulateSipPacketLoss_CheckedChanged);
			// 
			// linkLabelApplyExpandRatio
			// 
			this.linkLabelApplyExpandRatio.AutoSize = true;
			this.linkLabelApplyExpandRatio.Location = new System.Drawing.Point(435, 314);
			this.linkLabelApplyExpandRatio.Name = "linkLabelApplyExpandRatio";
			this.linkLabelApplyExpandRatio.Size = new System.Drawing.Size(32, 13);
			this.linkLabelApplyExpandRatio.TabIndex = 37;
			this.linkLabelApplyExpandRatio.TabStop = true;
			this.linkLabelApplyExpandRatio.Text = "apply";
			// 
			// textBoxExpandRatio
			// 
			this.textBoxExpandRatio.Location = new System.Drawing.Point(353, 311);
			this.textBoxExpandRatio.Name = "textBoxExpandRatio";
			this.textBoxExpandRatio.Size = new System.Drawing.Size(77, 20);
			this.textBoxExpandRatio.TabIndex = 36;
			this.textBoxExpandRatio.Text = "0.8";
			// 
			// label33
			// 
			this.label33.AutoSize = true;
			this.label33.Location = new System.Drawing.Point(279, 316);
			this.label33.Name = "label33";
			this.label33.Size = new System.Drawing.Size(68, 13);
			this.label33.TabIndex = 35;
			this.label33.Text = "expand ratio:";
			// 
			// checkBoxEnableVoiceProcessor
			// 
			this.checkBoxEnableVoiceProcessor.AutoSize = true;
			this.checkBoxEnableVoiceProcessor.Checked = true;
			this.checkBoxEnableVoiceProcessor.CheckState = System.Windows.Forms.CheckState.Checked;
			this.checkBoxEnableVoiceProcessor.Location = new System.Drawing.Point(124, 315);
			this.checkBoxEnableVoiceProcessor.Name = "checkBoxEnableVoiceProcessor";
			this.checkBoxEnableVoiceProcessor.Size = new System.Drawing.Size(141, 17);
			this.checkBoxEnableVoiceProcessor.TabIndex = 34;
			this.checkBoxEnableVoiceProcessor.Text = "enable voice processing";
			this.checkBoxEnableVoiceProcessor.UseVisualStyleBackColor = true;
			// 
			// textBoxB
			// 
			this.textBoxB.Location = new System.Drawing.Point(338, 284);
			this.textBoxB.Name = "textBoxB";
			this.textBoxB.Size = new System.Drawing.Size(184, 20);
			this.textBoxB.TabIndex = 33;
			this.textBoxB.Text = "101@192.168.0.55";
			// 
			// label32
			// 
			this.label32.AutoSize = true;
			this.label32.Location = new System.Drawing.Point(315, 287);
			this.label32.Name = "label32";
			this.label32.Size = new System.Drawing.Size(17, 13);
			this.label32.TabIndex = 32;
			this.label32.Text = "B:";
			// 
			// textBoxA
			// 
			this.textBoxA.Location = new System.Drawing.Point(134, 284);
			this.textBoxA.Name = "textBoxA";
			this.textBoxA.Size = new System.Drawing.Size(166, 20);
			this.textBoxA.TabIndex = 31;
			this.textBoxA.Text = "152@192.168.0.56";
			// 
			// label31
			// 
			this.label31.AutoSize = true;
			this.label31.Location = new System.Drawing.Point(114, 287);
			this.label31.Name = "label31";
			this.label31.Size = new System.Drawing.Size(17, 13);
			this.label31.TabIndex = 30;
			this.label31.Text = "A:";
			// 
			// buttonConnectAB
			// 
			this.buttonConnectAB.Location = new System.Drawing.Point(17, 282);
			this.buttonConnectAB.Name = "buttonConnectAB";
			this.buttonConnectAB.Size = new System.Drawing.Size(82, 24);
			this.buttonConnectAB.TabIndex = 29;
			this.buttonConnectAB.Text = "Connect AB";
			this.buttonConnectAB.UseVisualStyleBackColor = true;
			// 
			// label26
			// 
			this.label26.AutoSize = true;
			this.label26.Location = new System.Drawing.Point(195, 247);
			this.label26.Name = "label26";
			this.label26.Size = new System.Drawing.Size(53, 13);
			this.label26.TabIndex = 20;
			this.label26.Text = "descriptor";
			// 
			// textBoxHeadsetAnnouncementDescriptor
			// 
			this.textBoxHeadsetAnnouncementDescriptor.Location = new System.Drawing.Point(254, 243);
			this.textBoxHeadsetAnnouncementDescriptor.Name = "textBoxHeadsetAnnouncementDescriptor";
			this.textBoxHeadsetAnnouncementDescriptor.Size = new System.Drawing.Size(93, 20);
			this.textBoxHeadsetAnnouncementDescriptor.TabIndex = 19;
			this.textBoxHeadsetAnnouncementDescriptor.Text = "music";
			// 
			// buttonStartAnnouncementHeadset
			// 
			this.buttonStartAnnouncementHeadset.Location = new System.Drawing.Point(17, 240);
			this.buttonStartAnnouncementHeadset.Name = "buttonStartAnnouncementHeadset";
			this.buttonStartAnnouncementHeadset.Size = new System.Drawing.Size(166, 24);
			this.buttonStartAnnouncementHeadset.TabIndex = 18;
			this.buttonStartAnnouncementHeadset.Text = "IHeadset.StartAnnouncement";
			this.buttonStartAnnouncementHeadset.UseVisualStyleBackColor = true;
			this.buttonStartAnnouncementHeadset.Click += new System.EventHandler(this.buttonStartAnnouncementHeadset_Click);
			// 
			// textBoxHeadsetAddress
			// 
			this.textBoxHeadsetAddress.Location = new System.Drawing.Point(225, 213);
			this.textBoxHeadsetAddress.Name = "textBoxHeadsetAddress";
			this.textBoxHeadsetAddress.Size = new System.Drawing.Size(122, 20);
			this.textBoxHeadsetAddress.TabIndex = 17;
			this.textBoxHeadsetAddress.Text = "rtp:192.168.0.17:5070";
			// 
			// label25
			// 
			this.label25.AutoSize = true;
			this.label25.Location = new System.Drawing.Point(131, 216);
			this.label25.Name = "label25";
			this.label25.Size = new System.Drawing.Size(88, 13);
			this.label25.TabIndex = 16;
			this.label25.Text = "headset address:";
			// 
			// buttonCreateHeadset
			// 
			this.buttonCreateHeadset.Location = new System.Drawing.Point(17, 211);
			this.buttonCreateHeadset.Name = "buttonCreateHeadset";
			this.buttonCreateHeadset.Size = new System.Drawing.Size(101, 23);
			this.buttonCreateHeadset.TabIndex = 15;
			this.buttonCreateHeadset.Text = "Create headset";
			this.buttonCreateHeadset.UseVisualStyleBackColor = true;
			this.buttonCreateHeadset.Click += new System.EventHandler(this.buttonCreateHeadset_Click);
			// 
			// buttonRedirectAllOutgoingCalls
			// 
			this.buttonRedirectAllOutgoingCalls.Location = new System.Drawing.Point(189, 102);
			this.buttonRedirectAllOutgoingCalls.Name = "buttonRedirectAllOutgoingCalls";
			this.buttonRedirectAllOutgoingCalls.Size = new System.Drawing.Size(166, 21);
			this.buttonRedirectAllOutgoingCalls.TabIndex = 13;
			this.buttonRedirectAllOutgoingCalls.Text = "redirect all outgoing calls";
			this.buttonRedirectAllOutgoingCalls.UseVisualStyleBackColor = true;
			this.buttonRedirectAllOutgoingCalls.Click += new System.EventHandler(this.buttonRedirectAllOutgoingCalls_Click);
			// 
			// textBoxRedirectionNumber
			// 
			this.textBoxRedirectionNumber.Location = new System.Drawing.Point(63, 126);
			this.textBoxRedirectionNumber.Name = "textBoxRedirectionNumber";
			this.textBoxRedirectionNumber.Size = new System.Drawing.Size(266, 20);
			this.textBoxRedirectionNumber.TabIndex = 12;
			// 
			// label18
			// 
			this.label18.AutoSize = true;
			this.label18.Location = new System.Drawing.Point(14, 129);
			this.label18.Name = "label18";
			this.label18.Size = new System.Drawing.Size(43, 13);
			this.label18.TabIndex = 11;
			this.label18.Text = "refer to:";
			// 
			// buttonRedirectAllIncomingCalls
			// 
			this.buttonRedirectAllIncomingCalls.Location = new System.Drawing.Point(17, 102);
			this.buttonRedirectAllIncomingCalls.Name = "buttonRedirectAllIncomingCalls";
			this.buttonRedirectAllIncomingCalls.Size = new System.Drawing.Size(166, 21);
			this.buttonRedirectAllIncomingCalls.TabIndex = 10;
			this.buttonRedirectAllIncomingCalls.Text = "redirect all incoming calls";
			this.buttonRedirectAllIncomingCalls.UseVisualStyleBackColor = true;
			this.buttonRedirectAllIncomingCalls.Click += new System.EventHandler(this.buttonRedirectAllIncomingCalls_Click);
			// 
			// buttonTerminateProcess
			// 
			this.buttonTerminateProcess.Location = new System.Drawing.Point(542, 12);
			this.buttonTerminateProcess.Name = "buttonTerminateProcess";
			this.buttonTerminateProcess.Size = new System.Drawing.Size(150, 23);
			this.buttonTerminateProcess.TabIndex = 3;
			this.buttonTerminateProcess.Text = "Terminate process";
			this.buttonTerminateProcess.UseVisualStyleBackColor = true;
			this.buttonTerminateProcess.Click += new System.EventHandler(this.buttonTerminateProcess_Click);
			// 
			// buttonSendFaxToAllCalls
			// 
			this.buttonSendFaxToAllCalls.Location = new System.Drawing.Point(189, 73);
			this.buttonSendFaxToAllCalls.Name = "buttonSendFaxToAllCalls";
			this.buttonSendFaxToAllCalls.Size = new System.Drawing.Size(166, 23);
			this.buttonSendFaxToAllCalls.TabIndex = 7;
			this.buttonSendFaxToAllCalls.Text = "send fax to all calls";
			this.buttonSendFaxToAllCalls.UseVisualStyleBackColor = true;
			this.buttonSendFaxToAllCalls.Click += new System.EventHandler(this.buttonSendFaxToAllCalls_Click);
			// 
			// textBoxDTMF
			// 
			this.textBoxDTMF.Location = new System.Drawing.Point(273, 15);
			this.textBoxDTMF.Name = "textBoxDTMF";
			this.textBoxDTMF.Size = new System.Drawing.Size(51, 20);
			this.textBoxDTMF.TabIndex = 6;
			this.textBoxDTMF.Text = "1";
			// 
			// buttonReceiveFaxFromAllCalls
			// 
			this.buttonReceiveFaxFromAllCalls.Location = new System.Drawing.Point(17, 73);
			this.buttonReceiveFaxFromAllCalls.Name = "buttonReceiveFaxFromAllCalls";
			this.buttonReceiveFaxFromAllCalls.Size = new System.Drawing.Size(166, 23);
			this.buttonReceiveFaxFromAllCalls.TabIndex = 8;
			this.buttonReceiveFaxFromAllCalls.Text = "receive fax from all calls";
			this.buttonReceiveFaxFromAllCalls.UseVisualStyleBackColor = true;
			this.buttonReceiveFaxFromAllCalls.Click += new System.EventHandler(this.buttonReceiveFaxFromAllCalls_Click);
			// 
			// buttonAbortAllCalls
			// 
			this.buttonAbortAllCalls.Location = new System.Drawing.Point(17, 44);
			this.buttonAbortAllCalls.Name = "buttonAbortAllCalls";
			this.buttonAbortAllCalls.Size = new System.Drawing.Size(166, 23);
			this.buttonAbortAllCalls.TabIndex = 2;
			this.buttonAbortAllCalls.Text = "Abort all calls";
			this.buttonAbortAllCalls.UseVisualStyleBackColor = true;
			this.buttonAbortAllCalls.Click += new System.EventHandler(this.buttonAbortAllCalls_Click);
			// 
			// buttonSendDTMFToAllCalls
			// 
			this.buttonSendDTMFToAllCalls.Location = new System.Drawing.Point(17, 15);
			this.buttonSendDTMFToAllCalls.Name = "buttonSendDTMFToAllCalls";
			this.buttonSendDTMFToAllCalls.Size = new System.Drawing.Size(202, 23);
			this.buttonSendDTMFToAllCalls.TabIndex = 4;
			this.buttonSendDTMFToAllCalls.Text = "Send DTMF to all calls";
			this.buttonSendDTMFToAllCalls.UseVisualStyleBackColor = true;
			this.buttonSendDTMFToAllCalls.Click += new System.EventHandler(this.buttonSendDTMFToAllCalls_Click);
			// 
			// label16
			// 
			this.label16.AutoSize = true;
			this.label16.Location = new System.Drawing.Point(227, 19);
			this.label16.Name = "label16";
			this.label16.Size = new System.Drawing.Size(40, 13);
			this.label16.TabIndex = 5;
			this.label16.Text = "DTMF:";
			// 
			// tabPageSettings
			// 
			this.tabPageSettings.Controls.Add(this.showSettingsDescription);
			this.tabPageSettings.Controls.Add(this.linkLabelSaveAndApplySettings);
			this.tabPageSettings.Controls.Add(this.textBoxSettings);
			this.tabPageSettings.Location = new System.Drawing.Point(4, 22);
			this.tabPageSettings.Name = "tabPageSettings";
			this.tabPageSettings.Padding = new System.Windows.Forms.Padding(3);
			this.tabPageSettings.Size = new System.Drawing.Size(742, 360);
			this.tabPageSettings.TabIndex = 5;
			this.tabPageSettings.Text = "Settings";
			this.tabPageSettings.UseVisualStyleBackColor = true;
			// 
			// showSettingsDescription
			// 
			this.showSettingsDescription.AutoSize = true;
			this.showSettingsDescription.Location = new System.Drawing.Point(90, 4);
			this.showSettingsDescription.Name = "showSettingsDescription";
			this.showSettingsDescription.Size = new System.Drawing.Size(99, 13);
			this.showSettingsDescription.TabIndex = 2;
			this.showSettingsDescription.TabStop = true;
			this.showSettingsDescription.Text = "Settings description";
			this.showSettingsDescription.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.showSettingsDescription_LinkClicked);
			// 
			// linkLabelSaveAndApplySettings
			// 
			this.linkLabelSaveAndApplySettings.AutoSize = true;
			this.linkLabelSaveAndApplySettings.Location = new System.Drawing.Point(3, 4);
			this.linkLabelSaveAndApplySettings.Name = "linkLabelSaveAndApplySettings";
			this.linkLabelSaveAndApplySettings.Size = new System.Drawing.Size(81, 13);
			this.linkLabelSaveAndApplySettings.TabIndex = 1;
			this.linkLabelSaveAndApplySettings.TabStop = true;
			this.linkLabelSaveAndApplySettings.Text = "Save and apply";
			this.linkLabelSaveAndApplySettings.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.linkLabelSaveAndApplySettings_LinkClicked);
			// 
			// textBoxSettings
			// 
			this.textBoxSettings.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
			| System.Windows.Forms.AnchorStyles.Left)
			| System.Windows.Forms.AnchorStyles.Right)));
			this.textBoxSettings.Location = new System.Drawing.Point(3, 20);
			this.textBoxSettings.Multiline = true;
			this.textBoxSettings.Name = "textBoxSettings";
			this.textBoxSettings.ScrollBars = System.Windows.Forms.ScrollBars.Both;
			this.textBoxSettings.Size = new System.Drawing.Size(686, 324);
			this.textBoxSettings.TabIndex = 0;
			// 
			// labelStatus
			// 
			this.labelStatus.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			this.labelStatus.AutoSize = true;
			this.labelStatus.Location = new System.Drawing.Point(1, 396);
			this.labelStatus.Name = "labelStatus";
			this.labelStatus.Size = new System.Drawing.Size(97, 13);
			this.labelStatus.TabIndex = 3;
			this.labelStatus.Text = "current calls count:";
			// 
			// labelSystemStatus
			// 
			this.labelSystemStatus.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			this.labelSystemStatus.AutoSize = true;
			this.labelSystemStatus.Location = new System.Drawing.Point(585, 396);
			this.labelSystemStatus.Name = "labelSystemStatus";
			this.labelSystemStatus.Size = new System.Drawing.Size(70, 13);
			this.labelSystemStatus.TabIndex = 4;
			this.labelSystemStatus.Text = "system status";
			// 
			// linkLabelReset
			// 
			this.linkLabelReset.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			this.linkLabelReset.AutoSize = true;
			this.linkLabelReset.Location = new System.Drawing.Point(287, 396);
			this.linkLabelReset.Name = "linkLabelReset";
			this.linkLabelReset.Size = new System.Drawing.Size(35, 13);
			this.linkLabelReset.TabIndex = 5;
			this.linkLabelReset.TabStop = true;
			this.linkLabelReset.Text = "Reset";
			this.linkLabelReset.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.linkLabelReset_LinkClicked);
			// 
			// TesterForm
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(752, 551);
			this.Controls.Add(this.linkLabelReset);
			this.Controls.Add(this.labelSystemStatus);
			this.Controls.Add(this.tabControl);
			this.Controls.Add(this.listBox1);
			this.Controls.Add(this.labelStatus);
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.MinimumSize = new System.Drawing.Size(768, 589);
			this.Name = "TesterForm";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "SeldaLix SIP tester";
			this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.Form1_FormClosed);
			this.tabControl.ResumeLayout(false);
			this.tabPageIncoming.ResumeLayout(false);
			this.tabPageIncoming.PerformLayout();
			this.tabPageOutgoing.ResumeLayout(false);
			this.tabPageOutgoing.PerformLayout();
			this.tabPageActionOnGUI.ResumeLayout(false);
			this.tabPageActionOnGUI.PerformLayout();
			this.tabPageSettings.ResumeLayout(false);
			this.tabPageSettings.PerformLayout();
			this.ResumeLayout(false);
			this.PerformLayout();

		}

		#endregion

		private System.Windows.Forms.ListBox listBox1;
		private System.Windows.Forms.TabControl tabControl;
		private System.Windows.Forms.TabPage tabPageIncoming;
		private System.Windows.Forms.Label labelStatus;
		private System.Windows.Forms.TabPage tabPageOutgoing;
		private System.Windows.Forms.Button buttonCreateCall;
		private System.Windows.Forms.CheckBox checkBoxCreateCallsOnTimer;
		private System.Windows.Forms.TextBox textBoxOutgoingCallsAveragePeriod;
		private System.Windows.Forms.Label label6;
		private System.Windows.Forms.TextBox textBoxMaxNumberOfOutgoingCalls;
		private System.Windows.Forms.Label label13;
		private System.Windows.Forms.Button buttonSendFaxToAllCalls;
		private System.Windows.Forms.Button buttonReceiveFaxFromAllCalls;
		private System.Windows.Forms.Button buttonAbortAllCalls;
		private System.Windows.Forms.Button buttonTerminateProcess;
		private System.Windows.Forms.Button buttonSendDTMFToAllCalls;
		private System.Windows.Forms.Label label16;
		private System.Windows.Forms.TextBox textBoxDTMF;
		private System.Windows.Forms.TabPage tabPageActionOnGUI;
		private System.Windows.Forms.TextBox textBoxRedirectionNumber;
		private System.Windows.Forms.Label label18;
		private System.Windows.Forms.Button buttonRedirectAllIncomingCalls;
		private System.Windows.Forms.Button buttonRedirectAllOutgoingCalls;
		private System.Windows.Forms.TextBox textBoxHeadsetAddress;
		private System.Windows.Forms.Label label25;
		private System.Windows.Forms.Button buttonCreateHeadset;
		private System.Windows.Forms.Button buttonStartAnnouncementHeadset;
		private System.Windows.Forms.Label label26;
		private System.Windows.Forms.TextBox textBoxHeadsetAnnouncementDescriptor;
		private System.Windows.Forms.LinkLabel linkLabelApplyExpandRatio;
		private System.Windows.Forms.TextBox textBoxExpandRatio;
		private System.Windows.Forms.Label label33;
		private System.Windows.Forms.CheckBox checkBoxEnableVoiceProcessor;
		private System.Windows.Forms.TextBox textBoxB;
		private System.Windows.Forms.Label label32;
		private System.Windows.Forms.TextBox textBoxA;
		private System.Windows.Forms.Label label31;
		private System.Windows.Forms.Button buttonConnectAB;
		private System.Windows.Forms.CheckBox checkBoxSimulatePacketLoss;
		private System.Windows.Forms.TextBox textBoxPacketLossPercentage;
		private System.Windows.Forms.Label label27;
		private System.Windows.Forms.LinkLabel linkLabelLoadIncomingCallXML;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.LinkLabel linkLabelSaveIncomingCallXmlAs;
		private System.Windows.Forms.LinkLabel linkLabelSaveIncomingCallXml;
		private System.Windows.Forms.LinkLabel linkLabelSaveOutgoingCallXmlAs;
		private System.Windows.Forms.LinkLabel linkLabelSaveOutgoingCallXml;
		private System.Windows.Forms.LinkLabel linkLabelLoadOutgoingCallXml;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.RichTextBox incomingCallXml;
		private System.Windows.Forms.RichTextBox outgoingCallXml;
		private System.Windows.Forms.Label labelSystemStatus;
		private System.Windows.Forms.LinkLabel linkLabelReset;
		private System.Windows.Forms.TabPage tabPageSettings;
		private System.Windows.Forms.TextBox textBoxSettings;
		private System.Windows.Forms.LinkLabel linkLabelSaveAndApplySettings;
		private System.Windows.Forms.Button buttonSendBye;
		private System.Windows.Forms.Button buttonSimulateRtpPacketLoss;
		private System.Windows.Forms.TextBox textBoxRtpPacketLossPercentage;
		private System.Windows.Forms.Label label3;
		private System.Windows.Forms.LinkLabel showSettingsDescription;
		private System.Windows.Forms.LinkLabel showCallXmlTags;
		private System.Windows.Forms.LinkLabel showCallXmlTags2;
		private System.Windows.Forms.TextBox textBoxCallsPerOnce;
		private System.Windows.Forms.Label label4;
		private System.Windows.Forms.Label outgoingCallsCount;
		private System.Windows.Forms.Label incomingCallsCount;
		private System.Windows.Forms.LinkLabel feedbackLinkLabel;
	}
}
