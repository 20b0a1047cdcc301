namespace SeldaLix.SIP.DemoEventsCollectorServiceReference {
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlRootAttribute(Namespace="http://demoevents.example/webservices/", IsNullable=false)]
    [System.ServiceModel.MessageContractAttribute(WrapperName="InsertEncryptedEventWithLog", WrapperNamespace="http://demoevents.example/webservices/", IsWrapped=true)]
    public partial class InsertEncryptedEventWithLogRequest {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://demoevents.example/webservices/", Order=0)]
        public DemoEvent @event;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://demoevents.example/webservices/", Order=1)]
        [System.Xml.Serialization.XmlElementAttribute(DataType="base64Binary")]
        public byte[] compressedEncryptedLogFile;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://demoevents.example/webservices/", Order=2)]
        public string logFileType;
        
        public InsertEncryptedEventWithLogRequest() {
        }
        
        public InsertEncryptedEventWithLogRequest(DemoEvent @event, byte[] compressedEncryptedLogFile, string logFileType) {
            this.@event = @event;
            this.compressedEncryptedLogFile = compressedEncryptedLogFile;
            this.logFileType = logFileType;
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlRootAttribute(Namespace="http://demoevents.example/webservices/", IsNullable=false)]
    [System.ServiceModel.MessageContractAttribute(WrapperName="InsertEncryptedEventWithLogResponse", WrapperNamespace="http://demoevents.example/webservices/", IsWrapped=true)]
    public partial class InsertEncryptedEventWithLogResponse {
        
        public InsertEncryptedEventWithLogResponse() {
        }
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    public class DemoEventsCollectorSoapClient : System.ServiceModel.ClientBase<DemoEventsCollectorSoap>, DemoEventsCollectorSoap {
        
        private BeginOperationDelegate onBeginInsertEventDelegate;
        
        private EndOperationDelegate onEndInsertEventDelegate;

        private System.Threading.SendOrPostCallback onInsertEventCompletedDelegate;

        private BeginOperationDelegate onBeginInsertHelpEventDelegate;
        
        private EndOperationDelegate onEndInsertHelpEventDelegate;

        private System.Threading.SendOrPostCallback onInsertHelpEventCompletedDelegate;

        private BeginOperationDelegate onBeginInsertFeedbackMessageDelegate;
        
        private EndOperationDelegate onEndInsertFeedbackMessageDelegate;

        private System.Threading.SendOrPostCallback onInsertFeedbackMessageCompletedDelegate;

        private BeginOperationDelegate onBeginInsertEncryptedEventWithLogDelegate;
        
        private EndOperationDelegate onEndInsertEncryptedEventWithLogDelegate;

        private System.Threading.SendOrPostCallback onInsertEncryptedEventWithLogCompletedDelegate;
        
        private BeginOperationDelegate onBeginGetLatestVersionDelegate;
        
        private EndOperationDelegate onEndGetLatestVersionDelegate;

        private System.Threading.SendOrPostCallback onGetLatestVersionCompletedDelegate;

        public DemoEventsCollectorSoapClient() {
        }
        
        public DemoEventsCollectorSoapClient(string endpointConfigurationName) : 
                base(endpointConfigurationName) {
        }
        
        public DemoEventsCollectorSoapClient(string endpointConfigurationName, string remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public DemoEventsCollectorSoapClient(string endpointConfigurationName, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public DemoEventsCollectorSoapClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(binding, remoteAddress) {
        }
        
        public event System.EventHandler<System.ComponentModel.AsyncCompletedEventArgs> InsertEventCompleted;

        public event System.EventHandler<System.ComponentModel.AsyncCompletedEventArgs> InsertHelpEventCompleted;

        public event System.EventHandler<System.ComponentModel.AsyncCompletedEventArgs> InsertFeedbackMessageCompleted;

        public event System.EventHandler<System.ComponentModel.AsyncCompletedEventArgs> InsertEncryptedEventWithLogCompleted;

        public event System.EventHandler<GetLatestVersionCompletedEventArgs> GetLatestVersionCompleted;

        public void InsertEvent(DemoEvent @event, bool eventDataIsEncrypted) {
            base.Channel.InsertEvent(@event, eventDataIsEncrypted);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public System.IAsyncResult BeginInsertEvent(DemoEvent @event, bool eventDataIsEncrypted, System.AsyncCallback callback, object asyncState) {
            return base.Channel.BeginInsertEvent(@event, eventDataIsEncrypted, callback, asyncState);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public void EndInsertEvent(System.IAsyncResult result) {
            base.Channel.EndInsertEvent(result);
        }
        
        private System.IAsyncResult OnBeginInsertEvent(object[] inValues, System.AsyncCallback callback, object asyncState) {
            DemoEvent @event = ((DemoEvent)(inValues[0]));
            bool eventDataIsEncrypted = ((bool)(inValues[1]));
            return this.BeginInsertEvent(@event, eventDataIsEncrypted, callback, asyncState);
        }
        
        private object[] OnEndInsertEvent(System.IAsyncResult result) {
            this.EndInsertEvent(result);
            return null;
        }
        
        private void OnInsertEventCompleted(object state) {
            if ((this.InsertEventCompleted != null)) {
                InvokeAsyncCompletedEventArgs e = ((InvokeAsyncCompletedEventArgs)(state));
                this.InsertEventCompleted(this, new System.ComponentModel.AsyncCompletedEventArgs(e.Error, e.Cancelled, e.UserState));
            }
        }
        
        public void InsertEventAsync(DemoEvent @event, bool eventDataIsEncrypted) {
            this.InsertEventAsync(@event, eventDataIsEncrypted, null);
        }
        
        public void InsertEventAsync(DemoEvent @event, bool eventDataIsEncrypted, object userState) {
            if ((this.onBeginInsertEventDelegate == null)) {
                this.onBeginInsertEventDelegate = new BeginOperationDelegate(this.OnBeginInsertEvent);
            }
            if ((this.onEndInsertEventDelegate == null)) {
                this.onEndInsertEventDelegate = new EndOperationDelegate(this.OnEndInsertEvent);
            }
            if ((this.onInsertEventCompletedDelegate == null)) {
                this.onInsertEventCompletedDelegate = new System.Threading.SendOrPostCallback(this.OnInsertEventCompleted);
            }
            base.InvokeAsync(this.onBeginInsertEventDelegate, new object[] {
                        @event,
                        eventDataIsEncrypted}, this.onEndInsertEventDelegate, this.onInsertEventCompletedDelegate, userState);
        }
        
        public void InsertHelpEvent(HelpEvent @event) {
            base.Channel.InsertHelpEvent(@event);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public System.IAsyncResult BeginInsertHelpEvent(HelpEvent @event, System.AsyncCallback callback, object asyncState) {
            return base.Channel.BeginInsertHelpEvent(@event, callback, asyncState);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public void EndInsertHelpEvent(System.IAsyncResult result) {
            base.Channel.EndInsertHelpEvent(result);
        }
        
        private System.IAsyncResult OnBeginInsertHelpEvent(object[] inValues, System.AsyncCallback callback, object asyncState) {
            HelpEvent @event = ((HelpEvent)(inValues[0]));
            return this.BeginInsertHelpEvent(@event, callback, asyncState);
        }
        
        private object[] OnEndInsertHelpEvent(System.IAsyncResult result) {
            this.EndInsertHelpEvent(result);
            return null;
        }
        
        private void OnInsertHelpEventCompleted(object state) {
            if ((this.InsertHelpEventCompleted != null)) {
                InvokeAsyncCompletedEventArgs e = ((InvokeAsyncCompletedEventArgs)(state));
                this.InsertHelpEventCompleted(this, new System.ComponentModel.AsyncCompletedEventArgs(e.Error, e.Cancelled, e.UserState));
            }
        }
        
        public void InsertHelpEventAsync(HelpEvent @event) {
            this.InsertHelpEventAsync(@event, null);
        }
        
        public void InsertHelpEventAsync(HelpEvent @event, object userState) {
            if ((this.onBeginInsertHelpEventDelegate == null)) {
                this.onBeginInsertHelpEventDelegate = new BeginOperationDelegate(this.OnBeginInsertHelpEvent);
            }
            if ((this.onEndInsertHelpEventDelegate == null)) {
                this.onEndInsertHelpEventDelegate = new EndOperationDelegate(this.OnEndInsertHelpEvent);
            }
            if ((this.onInsertHelpEventCompletedDelegate == null)) {
                this.onInsertHelpEventCompletedDelegate = new System.Threading.SendOrPostCallback(this.OnInsertHelpEventCompleted);
            }
            base.InvokeAsync(this.onBeginInsertHelpEventDelegate, new object[] {
                        @event}, this.onEndInsertHelpEventDelegate, this.onInsertHelpEventCompletedDelegate, userState);
        }
        
        public void InsertFeedbackMessage(FeedbackMessage feedbackMessage) {
            base.Channel.InsertFeedbackMessage(feedbackMessage);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public System.IAsyncResult BeginInsertFeedbackMessage(FeedbackMessage feedbackMessage, System.AsyncCallback callback, object asyncState) {
            return base.Channel.BeginInsertFeedbackMessage(feedbackMessage, callback, asyncState);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public void EndInsertFeedbackMessage(System.IAsyncResult result) {
            base.Channel.EndInsertFeedbackMessage(result);
        }
        
        private System.IAsyncResult OnBeginInsertFeedbackMessage(object[] inValues, System.AsyncCallback callback, object asyncState) {
            FeedbackMessage feedbackMessage = ((FeedbackMessage)(inValues[0]));
            return this.BeginInsertFeedbackMessage(feedbackMessage, callback, asyncState);
        }
        
        private object[] OnEndInsertFeedbackMessage(System.IAsyncResult result) {
            this.EndInsertFeedbackMessage(result);
            return null;
        }
        
        private void OnInsertFeedbackMessageCompleted(object state) {
            if ((this.InsertFeedbackMessageCompleted != null)) {
                InvokeAsyncCompletedEventArgs e = ((InvokeAsyncCompletedEventArgs)(state));
                this.InsertFeedbackMessageCompleted(this, new System.ComponentModel.AsyncCompletedEventArgs(e.Error, e.Cancelled, e.UserState));
            }
        }
        
        public void InsertFeedbackMessageAsync(FeedbackMessage feedbackMessage) {
            this.InsertFeedbackMessageAsync(feedbackMessage, null);
        }
        
        public void InsertFeedbackMessageAsync(FeedbackMessage feedbackMessage, object userState) {
            if ((this.onBeginInsertFeedbackMessageDelegate == null)) {
                this.onBeginInsertFeedbackMessageDelegate = new BeginOperationDelegate(this.OnBeginInsertFeedbackMessage);
            }
            if ((this.onEndInsertFeedbackMessageDelegate == null)) {
                this.onEndInsertFeedbackMessageDelegate = new EndOperationDelegate(this.OnEndInsertFeedbackMessage);
            }
            if ((this.onInsertFeedbackMessageCompletedDelegate == null)) {
                this.onInsertFeedbackMessageCompletedDelegate = new System.Threading.SendOrPostCallback(this.OnInsertFeedbackMessageCompleted);
            }
            base.InvokeAsync(this.onBeginInsertFeedbackMessageDelegate, new object[] {
                        feedbackMessage}, this.onEndInsertFeedbackMessageDelegate, this.onInsertFeedbackMessageCompletedDelegate, userState);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        InsertEncryptedEventWithLogResponse DemoEventsCollectorSoap.InsertEncryptedEventWithLog(InsertEncryptedEventWithLogRequest request) {
            return base.Channel.InsertEncryptedEventWithLog(request);
        }
        
        public void InsertEncryptedEventWithLog(DemoEvent @event, byte[] compressedEncryptedLogFile, string logFileType) {
            InsertEncryptedEventWithLogRequest inValue = new InsertEncryptedEventWithLogRequest();
            inValue.@event = @event;
            inValue.compressedEncryptedLogFile = compressedEncryptedLogFile;
            inValue.logFileType = logFileType;
            InsertEncryptedEventWithLogResponse retVal = ((DemoEventsCollectorSoap)(this)).InsertEncryptedEventWithLog(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.IAsyncResult DemoEventsCollectorSoap.BeginInsertEncryptedEventWithLog(InsertEncryptedEventWithLogRequest request, System.AsyncCallback callback, object asyncState) {
            return base.Channel.BeginInsertEncryptedEventWithLog(request, callback, asyncState);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public System.IAsyncResult BeginInsertEncryptedEventWithLog(DemoEvent @event, byte[] compressedEncryptedLogFile, string logFileType, System.AsyncCallback callback, object asyncState) {
            InsertEncryptedEventWithLogRequest inValue = new InsertEncryptedEventWithLogRequest();
            inValue.@event = @event;
            inValue.compressedEncryptedLogFile = compressedEncryptedLogFile;
            inValue.logFileType = logFileType;
            return ((DemoEventsCollectorSoap)(this)).BeginInsertEncryptedEventWithLog(inValue, callback, asyncState);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        InsertEncryptedEventWithLogResponse DemoEventsCollectorSoap.EndInsertEncryptedEventWithLog(System.IAsyncResult result) {
            return base.Channel.EndInsertEncryptedEventWithLog(result);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public void EndInsertEncryptedEventWithLog(System.IAsyncResult result) {
            ((DemoEventsCollectorSoap)(this)).EndInsertEncryptedEventWithLog(result);
        }
        
        private System.IAsyncResult OnBeginInsertEncryptedEventWithLog(object[] inValues, System.AsyncCallback callback, object asyncState) {
            DemoEvent @event = ((DemoEvent)(inValues[0]));
            byte[] compressedEncryptedLogFile = ((byte[])(inValues[1]));
            string logFileType = ((string)(inValues[2]));
            return this.BeginInsertEncryptedEventWithLog(@event, compressedEncryptedLogFile, logFileType, callback, asyncState);
        }
        
        private object[] OnEndInsertEncryptedEventWithLog(System.IAsyncResult result) {
            this.EndInsertEncryptedEventWithLog(result);
            return null;
        }
        
        private void OnInsertEncryptedEventWithLogCompleted(object state) {
            if ((this.InsertEncryptedEventWithLogCompleted != null)) {
                InvokeAsyncCompletedEventArgs e = ((InvokeAsyncCompletedEventArgs)(state));
                this.InsertEncryptedEventWithLogCompleted(this, new System.ComponentModel.AsyncCompletedEventArgs(e.Error, e.Cancelled, e.UserState));
            }
        }
        
        public void InsertEncryptedEventWithLogAsync(DemoEvent @event, byte[] compressedEncryptedLogFile, string logFileType) {
            this.InsertEncryptedEventWithLogAsync(@event, compressedEncryptedLogFile, logFileType, null);
        }
        
        public void InsertEncryptedEventWithLogAsync(DemoEvent @event, byte[] compressedEncryptedLogFile, string logFileType, object userState) {
            if ((this.onBeginInsertEncryptedEventWithLogDelegate == null)) {
                this.onBeginInsertEncryptedEventWithLogDelegate = new BeginOperationDelegate(this.OnBeginInsertEncryptedEventWithLog);
            }
            if ((this.onEndInsertEncryptedEventWithLogDelegate == null)) {
                this.onEndInsertEncryptedEventWithLogDelegate = new EndOperationDelegate(this.OnEndInsertEncryptedEventWithLog);
            }
            if ((this.onInsertEncryptedEventWithLogCompletedDelegate == null)) {
                this.onInsertEncryptedEventWithLogCompletedDelegate = new System.Threading.SendOrPostCallback(this.OnInsertEncryptedEventWithLogCompleted);
            }
            base.InvokeAsync(this.onBeginInsertEncryptedEventWithLogDelegate, new object[] {
                        @event,
                        compressedEncryptedLogFile,
                        logFileType}, this.onEndInsertEncryptedEventWithLogDelegate, this.onInsertEncryptedEventWithLogCompletedDelegate, userState);
        }
        
        public LatestVerionOfFile[] GetLatestVersion(string assemblyFullName, string demoType) {
            return base.Channel.GetLatestVersion(assemblyFullName, demoType);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public System.IAsyncResult BeginGetLatestVersion(string assemblyFullName, string demoType, System.AsyncCallback callback, object asyncState) {
            return base.Channel.BeginGetLatestVersion(assemblyFullName, demoType, callback, asyncState);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public LatestVerionOfFile[] EndGetLatestVersion(System.IAsyncResult result) {
            return base.Channel.EndGetLatestVersion(result);
        }
        
        private System.IAsyncResult OnBeginGetLatestVersion(object[] inValues, System.AsyncCallback callback, object asyncState) {
            string assemblyFullName = ((string)(inValues[0]));
            string demoType = ((string)(inValues[1]));
            return this.BeginGetLatestVersion(assemblyFullName, demoType, callback, asyncState);
        }
        
        private object[] OnEndGetLatestVersion(System.IAsyncResult result) {
            LatestVerionOfFile[] retVal = this.EndGetLatestVersion(result);
            return new object[] {
                    retVal};
        }
        
        private void OnGetLatestVersionCompleted(object state) {
            if ((this.GetLatestVersionCompleted != null)) {
                InvokeAsyncCompletedEventArgs e = ((InvokeAsyncCompletedEventArgs)(state));
                this.GetLatestVersionCompleted(this, new GetLatestVersionCompletedEventArgs(e.Results, e.Error, e.Cancelled, e.UserState));
            }
        }
        
        public void GetLatestVersionAsync(string assemblyFullName, string demoType) {
            this.GetLatestVersionAsync(assemblyFullName, demoType, null);
        }
        
        public void GetLatestVersionAsync(string assemblyFullName, string demoType, object userState) {
            if ((this.onBeginGetLatestVersionDelegate == null)) {
                this.onBeginGetLatestVersionDelegate = new BeginOperationDelegate(this.OnBeginGetLatestVersion);
            }
            if ((this.onEndGetLatestVersionDelegate == null)) {
                this.onEndGetLatestVersionDelegate = new EndOperationDelegate(this.OnEndGetLatestVersion);
            }
            if ((this.onGetLatestVersionCompletedDelegate == null)) {
                this.onGetLatestVersionCompletedDelegate = new System.Threading.SendOrPostCallback(this.OnGetLatestVersionCompleted);
            }
            base.InvokeAsync(this.onBeginGetLatestVersionDelegate, new object[] {
                        assemblyFullName,
                        demoType}, this.onEndGetLatestVersionDelegate, this.onGetLatestVersionCompletedDelegate, userState);
        }
    }
}
