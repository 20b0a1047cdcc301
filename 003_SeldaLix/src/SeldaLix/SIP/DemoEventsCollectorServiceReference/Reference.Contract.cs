namespace SeldaLix.SIP.DemoEventsCollectorServiceReference {
    // The service contract and data types of the telemetry web service whose client is in
    // Reference.cs (nothing constructs the client; StaticObjects.SendDemoEvent posts events).

    [System.ServiceModel.ServiceContractAttribute(Namespace="http://demoevents.example/webservices/", ConfigurationName="DemoEventsCollectorServiceReference.DemoEventsCollectorSoap")]
    public interface DemoEventsCollectorSoap {

        [System.ServiceModel.OperationContractAttribute(Action="http://demoevents.example/webservices/InsertEvent")]
        [System.ServiceModel.XmlSerializerFormatAttribute()]
        void InsertEvent(DemoEvent @event, bool eventDataIsEncrypted);

        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="http://demoevents.example/webservices/InsertEvent")]
        System.IAsyncResult BeginInsertEvent(DemoEvent @event, bool eventDataIsEncrypted, System.AsyncCallback callback, object asyncState);

        void EndInsertEvent(System.IAsyncResult result);

        [System.ServiceModel.OperationContractAttribute(Action="http://demoevents.example/webservices/InsertHelpEvent")]
        [System.ServiceModel.XmlSerializerFormatAttribute()]
        void InsertHelpEvent(HelpEvent @event);

        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="http://demoevents.example/webservices/InsertHelpEvent")]
        System.IAsyncResult BeginInsertHelpEvent(HelpEvent @event, System.AsyncCallback callback, object asyncState);

        void EndInsertHelpEvent(System.IAsyncResult result);

        [System.ServiceModel.OperationContractAttribute(Action="http://demoevents.example/webservices/InsertFeedbackMessage")]
        [System.ServiceModel.XmlSerializerFormatAttribute()]
        void InsertFeedbackMessage(FeedbackMessage feedbackMessage);

        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="http://demoevents.example/webservices/InsertFeedbackMessage")]
        System.IAsyncResult BeginInsertFeedbackMessage(FeedbackMessage feedbackMessage, System.AsyncCallback callback, object asyncState);

        void EndInsertFeedbackMessage(System.IAsyncResult result);

        [System.ServiceModel.OperationContractAttribute(Action="http://demoevents.example/webservices/InsertEncryptedEventWithLog")]
        [System.ServiceModel.XmlSerializerFormatAttribute()]
        InsertEncryptedEventWithLogResponse InsertEncryptedEventWithLog(InsertEncryptedEventWithLogRequest request);

        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="http://demoevents.example/webservices/InsertEncryptedEventWithLog")]
        System.IAsyncResult BeginInsertEncryptedEventWithLog(InsertEncryptedEventWithLogRequest request, System.AsyncCallback callback, object asyncState);

        InsertEncryptedEventWithLogResponse EndInsertEncryptedEventWithLog(System.IAsyncResult result);

        [System.ServiceModel.OperationContractAttribute(Action="http://demoevents.example/webservices/GetLatestVersion")]
        [System.ServiceModel.XmlSerializerFormatAttribute()]
        LatestVerionOfFile[] GetLatestVersion(string assemblyFullName, string demoType);

        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="http://demoevents.example/webservices/GetLatestVersion")]
        System.IAsyncResult BeginGetLatestVersion(string assemblyFullName, string demoType, System.AsyncCallback callback, object asyncState);

        LatestVerionOfFile[] EndGetLatestVersion(System.IAsyncResult result);
    }

    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://demoevents.example/webservices/")]
    public partial class DemoEvent {
    }

    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://demoevents.example/webservices/")]
    public partial class HelpEvent {
    }

    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://demoevents.example/webservices/")]
    public partial class FeedbackMessage {
    }

    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://demoevents.example/webservices/")]
    public partial class LatestVerionOfFile {
    }

    public partial class GetLatestVersionCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {

        private object[] results;

        public GetLatestVersionCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) :
                base(exception, cancelled, userState) {
            this.results = results;
        }

        public LatestVerionOfFile[] Result {
            get {
                base.RaiseExceptionIfNecessary();
                return ((LatestVerionOfFile[])(this.results[0]));
            }
        }
    }
}
