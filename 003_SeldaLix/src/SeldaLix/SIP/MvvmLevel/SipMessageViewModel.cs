/*
 * Wraps one SIP message for display in a WPF list. The message comes either from a message model
 * or from a raw packet string with its source and target addresses. Nearly every getter picks its
 * source by whether the packet string is set. Times are shown as offsets from the first message's
 * time. The background colour is chosen by direction, or by whether the sender matches the first
 * message's sender. Besides WPF brushes and visibilities, it produces CSS and JSON-style strings
 * for export.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace SeldaLix.SIP.MvvmLevel {
    [ComVisible(false)]
    public class SipMessageViewModel : BaseNotify {

        /// <summary>
        /// Reference point for both delta properties: a message at 10:00:00.150 with a first
        /// message at 10:00:00.000 gives 150 ms.
        /// </summary>
        private readonly DateTime _firstMessageTime;
        private readonly DateTime _messageTime;
        private readonly string _packetDataString;

        private readonly string _fromIpAddress;
        private readonly string _toIpAddress;

        /// <summary>
        /// Used only in packet mode, where it is compared with _fromIpAddress to choose the row
        /// colour.
        /// </summary>
        private readonly string _firstMessageFromIpAddress;

        public Softswitch.SipModule.Message Model { get; private set; }

        #region mng model

        /// <summary>
        /// Model-based construction leaves the packet string and addresses null, so the getters
        /// take their Model branches.
        /// </summary>
        public SipMessageViewModel(Softswitch.SipModule.Message model, DateTime firstMessageTime) {
            _firstMessageTime = firstMessageTime;
            _messageTime = model.time;

            Model = model;
        }

        /// <summary>
        /// Packet-based construction; Model is not assigned here.
        /// </summary>
        public SipMessageViewModel(string packetDataString, string fromIpAddress, string toIpAddress, DateTime messageTime, DateTime firstMessageTime, string firstMessageFromIpAddress) {

            _firstMessageFromIpAddress = firstMessageFromIpAddress;

            _fromIpAddress = fromIpAddress;

            _toIpAddress = toIpAddress;

            _firstMessageTime = firstMessageTime;
            _messageTime = messageTime;
            _packetDataString = packetDataString;
        }

        #endregion mng model

        public string Message {
            get {
                // A non-null packet string marks the second constructor, where Model is left empty (default).
                // Every getter checks it before touching Model.
                if (_packetDataString != null) {
                    return _packetDataString;
                } else {
                    return Model.message;
                }
            }
        }

        private bool _isExpanded = false;

        /// <summary>
        /// The two visibility properties are derived from _isExpanded, so they are raised here too;
        /// otherwise bound views would keep showing the old state.
        /// </summary>
        public bool IsExpanded {
            get { return _isExpanded; }
            set {
                _isExpanded = value;

                RaisePropertyChanged(() => IsExpanded);
                RaisePropertyChanged(() => ExpandedVisibility);
                RaisePropertyChanged(() => UnExpandedVisibility);
            }
        }

        public Visibility ExpandedVisibility {
            get {
                return _isExpanded ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        public Visibility UnExpandedVisibility {
            get {
                return _isExpanded ? Visibility.Collapsed : Visibility.Visible;
            }
        }

        #region header and cssStyle

        public string Header {
            get {
                if (Model.lineStr != null) {
                    return $"{Model.lineStr} {(Model.rxOrTx ? "from" : "to")} {Model.remoteHost}:{Model.remotePort}";
                } else if (_packetDataString != null) {

                    // Splitting on CR or LF with StringSplitOptions.None keeps empty entries, so
                    // index 0 is the text before the first line break, or the whole string if
                    // there is none.
                    string firstLine = _packetDataString.Split(new char[] { '\r', '\n' }, StringSplitOptions.None)[0];

                    return $"{_fromIpAddress}->{_toIpAddress}: {firstLine}";
                } else {
                    return "[unknown]";
                }
            }
        }

        /// <summary>
        /// In packet mode no direction is known, so both the Rx and Tx markers are collapsed;
        /// otherwise rxOrTx true shows Rx and hides Tx.
        /// </summary>
        public Visibility RxVisibility {
            get {
                if (_packetDataString != null) {
                    return Visibility.Collapsed;
                }

                return Model.rxOrTx ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        public string RxTxJSON {
            get {
                if (_packetDataString != null) {
                    return "";
                }

                return Model.rxOrTx ? "rx" : "tx";
            }
        }

        public Visibility TxVisibility {
            get {
                if (_packetDataString != null) {
                    return Visibility.Collapsed;
                }

                return Model.rxOrTx ? Visibility.Collapsed : Visibility.Visible;
            }
        }

        public string TimeString {
            get {
                // Local time on a 24-hour clock with milliseconds.
                return _messageTime.ToString("HH:mm:ss.fff");
            }
        }

        public string TimeJSON {
            // Converted to UTC before formatting so the literal Z suffix is accurate.
            get {
                return _messageTime.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffZ");
            }
        }

        public string DeltaString {
            get {
                // Uses the current culture with group separators, so 1234.5 gives "+1,234.50ms"
                // under en-US; DeltaMsJSON pins en-US so exported text does not change with the
                // user's culture.
                return string.Format("+{0:N2}ms", (_messageTime - _firstMessageTime).TotalMilliseconds);
            }
        }

        public string DeltaMsJSON {
            get {
                return string.Format(StaticObjects.CultureInfoEnUs, "{0:N2}ms", (_messageTime - _firstMessageTime).TotalMilliseconds);
            }
        }

        /// <summary>
        /// True selects the cyan shade and false the yellow one in both ColorCssStyle and
        /// ColorBrush, keeping HTML and WPF colours paired.
        /// </summary>
        private bool Color1or2 {
            get {
                if (_packetDataString != null) {
                    return _fromIpAddress == this._firstMessageFromIpAddress;
                } else {
                    return Model.rxOrTx;
                }
            }
        }

        public string ColorCssStyle {
            get {
                return $"background-color: { (Color1or2 ? "#CFF" : "#FFA")}";
            }
        }

        public Brush ColorBrush {
            get {
                // A new brush is created on every read.
                return new SolidColorBrush(Color1or2
                    ? Color.FromRgb(192, 240, 240)
                    : Color.FromRgb(240, 240, 160)
                );
            }
        }
        #endregion header and cssStyle
        
        public ICommand CollapseOrExpand {
            get {
                // Each read of the property returns a new command object; executing it toggles
                // IsExpanded and so fires its notifications.
                return new DelegateCommand(() => {
                    this.IsExpanded = !this.IsExpanded;
                });
            }
        }
    }
}
