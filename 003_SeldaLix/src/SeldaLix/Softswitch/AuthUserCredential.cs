/*
 * Holds one SIP authentication user for an originator: its user name, password and custom caller
 * ID, plus the contact and expiry recorded when that user registers. Each setter checks web write
 * access and returns early when the value is unchanged. Otherwise it stores the value and notifies
 * the owning originator through OnAuthUserCredentialEdited. OnRegistered stamps an absolute expiry
 * from MainViewModel's non-interrupted clock, and RegistrationIsNotExpired and
 * RegistrationStatusHtml compare against that same clock. The explicit IDataElementForHtmlTable
 * members render the credential as an editable table row with a delete button bound to Remove.
 */
namespace SeldaLix.Softswitch
{
    using System;
    using System.Linq;
    using System.Windows.Input;
    using SeldaLix.SIP;
    using SeldaLix.SIP.MvvmLevel;
    using SeldaLix.WebServer;

    public class AuthUserCredential : IDataElementForHtmlTable
    {
        /// <summary>
        /// Shared by all instances and post-incremented, so the first credential gets id 0, the
        /// next 1, and so on; the value becomes the table row Id.
        /// </summary>
        private static long _idCounter;

        private readonly long _id;

        /// <summary>
        /// Null when the parameterless constructor is used, in which case the setters skip the edit
        /// notification.
        /// </summary>
        public readonly OriginatorViewModel Originator;

        private string _password;

        public string _user;

        public string _customCallerId;

        private string _registeredFromContact;

        /// <summary>
        /// Null until the first OnRegistered call, which RegistrationIsNotExpired treats as not
        /// registered.
        /// </summary>
        private DateTime? _registrationExpires;

        public AuthUserCredential()
        {
            this._id = _idCounter++;
        }

        public AuthUserCredential(OriginatorViewModel originator, string user, string password, string customCallerId)
        {
            this._id = _idCounter++;
            this.Originator = originator;
            this._user = user;
            this._password = password;
            this._customCallerId = customCallerId;
        }

        public string Password
        {
            get => this._password;
            set
            {
                WebThreadContext.AssertWriteAccessForWebAPI();
                // Unchanged values return before validation and notification, so assigning the
                // same short password again does not throw.
                if (this._password == value)
                {
                    return;
                }
                // Null or empty clears the password and is accepted; any other value needs at
                // least 4 characters, so "abc" throws while "abcd" passes.
                if (!string.IsNullOrEmpty(value) && value.Length < 4)
                {
                    throw new ArgumentException("Password is too short");
                }
                this._password = value;
                this.Originator?.OnAuthUserCredentialEdited(this);
            }
        }

        public string User
        {
            get => this._user;
            set
            {
                WebThreadContext.AssertWriteAccessForWebAPI();
                if (this._user == value)
                {
                    return;
                }
                // Uniqueness is checked only when the value actually changes, so assigning the
                // same name again never fails against itself.
                MainViewModel.Instance.AssertUniqueSipAuthUser(value);
                this._user = value;
                this.Originator?.OnAuthUserCredentialEdited(this);
            }
        }

        public string CustomCallerID
        {
            get => this._customCallerId;
            set
            {
                WebThreadContext.AssertWriteAccessForWebAPI();
                if (this._customCallerId == value)
                {
                    return;
                }
                this._customCallerId = value;
                this.Originator?.OnAuthUserCredentialEdited(this);
            }
        }

        public string RegistrationStatusHtml
        {
            get
            {
                // Missing credentials are reported first, so a registration that has not expired
                // is not shown once the user or password has been cleared.
                if (string.IsNullOrEmpty(this._user) || string.IsNullOrEmpty(this._password))
                {
                    return "<span>no auth. user name and password</span>";
                }
                if (!this.RegistrationIsNotExpired)
                {
                    return "<span>not registered. configure SIP phone to send REGISTER to " + MainViewModel.Instance.LocalIpAddress + ":" + MainViewModel.Instance.LocalSipPortsStr + ".</span>";
                }
                // The contact string is HTML-encoded before it is placed inside the span.
                return "<span style='color: green'>registered from " + System.Web.HttpUtility.HtmlEncode(this._registeredFromContact) + "</span>";
            }
        }

        public string RegisteredFromContactUri => this._registeredFromContact;

        public bool RegistrationIsNotExpired
        {
            get
            {
                if (!this._registrationExpires.HasValue)
                {
                    return false;
                }
                // The registration counts as live only strictly before the stored expiry instant.
                return MainViewModel.Instance.DateTimeNowNonInterrupted < this._registrationExpires;
            }
        }

        public void OnRegistered(string contact, int expires)
        {
            if (Logs.LogLevel_flag_debug)
            {
                Logs.WriteToLog(LogModule.ssk, this.User, LogLevel.Debug, ">> AuthUserCredential.OnRegistered({0})", contact);
            }
            this._registeredFromContact = contact;
            // Expiry is absolute: registering at time T with expires 3600 gives T plus 3600
            // seconds, and expires 0 makes the registration count as expired on the next check.
            this._registrationExpires = MainViewModel.Instance.DateTimeNowNonInterrupted.AddSeconds(expires);
        }

        /// <summary>
        /// A new command object is built on each read; executing it removes this credential from
        /// the originator's list and then notifies the originator with the removed item.
        /// </summary>
        public ICommand Remove => new DelegateCommand(delegate
        {
            WebThreadContext.AssertWriteAccessForWebAPI();
            this.Originator.AuthUsers.Remove(this);
            this.Originator.OnAuthUserCredentialEdited(this);
        });

        string IDataElementForHtmlTable.HtmlTableHeader => "<tr><th>User</th><th>Password</th><th>Custom CLI</th><th>Status</th><th></th></tr>";

        /// <summary>
        /// The s3EditText value attributes name the User, Password and CustomCallerID properties
        /// above, and the status cell is computed afresh each time the row is rendered.
        /// </summary>
        string IDataElementForHtmlTable.HtmlTableRow => $"<tr><td><s3EditText value='User' width='100px' /></td><td><s3EditText value='Password' width='100px' /></td><td><s3EditText value='CustomCallerID' width='100px' /></td><td>{this.RegistrationStatusHtml}</td><td><s3Button text='delete' command='Remove' refreshTable='true' confirmation='Do you really want to delete the item?' /></td></tr>";

        /// <summary>
        /// Uses the instance counter rather than the user name, so a row keeps its id while its
        /// user name is edited.
        /// </summary>
        string IDataElementForHtmlTable.Id => this._id.ToString();
    }
}
