/*
 * Holds one web user's login record for a tenant. The record has a password, one string access
 * level per section of the web interface, and comma- or semicolon-separated lists of allowed
 * gateway, terminator and originator IDs. The password, access-level and ID-list setters call
 * WebThreadContext.AssertWriteAccessForWebAPI, store the value, then report the change through
 * MainViewModel.Instance.Employees.OnEmployeeEdited, so edits flow through one shared employees
 * collection. ToXml and FromXml save and load the record as one employee element with one
 * attribute per field. The IDataElementForHtmlTable members render it as a web table row whose
 * controls name this class's WebPassword and Remove members.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Net.Mail;
using System.Windows.Interop;
using System.Collections;
using System.Windows.Controls.Primitives;
using SeldaLix;
using SeldaLix.SIP.MvvmLevel;
using System.CodeDom.Compiler;
using SeldaLix.WebServer;
using System.Linq.Expressions;

using SeldaLix.SIP;

namespace SeldaLix.Softswitch
	{
	/// <summary>
	/// The IDataElementForHtmlTable members at the end are explicit implementations, so
	/// HtmlTableHeader, HtmlTableRow and Id can only be reached through an interface reference.
	/// </summary>
	public class EmployeeViewModel: IDataElementForHtmlTable
		{
		#region		Class EmployeeViewModel		// Source = Employees.cs
		/// <summary>
		/// Stays null when the constructor gets false, and WebUserCommonFields then returns null.
		/// </summary>
		readonly WebUserCommonFields _webuserCommonFields;
		/// <summary>
		/// The default of true creates a fresh WebUserCommonFields. FromXml passes true as well, so
		/// every loaded employee has one.
		/// </summary>
		public EmployeeViewModel(bool createWebUserCommonFields=true)
			{
			if (createWebUserCommonFields)
				_webuserCommonFields = new WebUserCommonFields();
			}
		/// <summary>
		/// Plain auto-property. Unlike the access fields, setting it runs no write check and sends
		/// no edit notification. ToXml writes it as the tenantId attribute.
		/// </summary>
		public string TenantId { get; set; }
		public TenantViewModel Tenant
			{
			// Resolved from the shared tenant list on every read and never cached, so it follows
			// any later change to TenantId. The lookup passes returnNullIfNotFound: false.
			get { return MainViewModel.Instance.Tenants.GetTenantById(TenantId, returnNullIfNotFound: false); }
			}
		/// <summary>
		/// Serves as the row key: IDataElementForHtmlTable.Id returns it, and the details link
		/// passes it as the id query value. Like TenantId, it is set without a write check or
		/// notification.
		/// </summary>
		public string WebUserId { get; set; }
		/// <summary>
		/// These three strings are the values AccessLevels offers, and "none" is the starting value
		/// of every access field and FromXml's fallback. The setters store whatever string they get
		/// without checking it against these.
		/// </summary>
		public const string AccessLevel_none = "none";
		public const string AccessLevel_readonly = "readonly";
		public const string Accesslevel_readwrite = "readwrite";
		/// <summary>web password</summary>
		public string _webPassword;
		/// <summary>
		/// Holds whatever FromXml got back from StaticObjects.DecryptDemoEventMessage. ToXml passes
		/// this value through EncryptDemoEventMessage before writing it.
		/// </summary>
		public string WebPassword
			{
			get { return _webPassword; }
			set
				{
				// The check runs before the assignment and the notification, so whatever it does
				// on refusal happens before any state changes.
				WebThreadContext.AssertWriteAccessForWebAPI();
				_webPassword = value;
				// Called after the field is set, so listeners that read this employee already see
				// the new password.
				MainViewModel.Instance.Employees.OnEmployeeEdited(this);
				}
			}
		/// <summary>This property allows changes of the password without sending OnEmployeeEdited() notification to all front-end clients.</summary>
		public string WebPasswordForNewItem
			{
			get { return _webPassword; }
			set
				{
				// Runs the same write check as WebPassword. Both properties share _webPassword, so
				// a value set here is what WebPassword returns and what ToXml saves.
				WebThreadContext.AssertWriteAccessForWebAPI();
				_webPassword = value;
				}
			}
		/// <summary>
		/// Created once per employee and never replaced. OnTimer_10min is the only place in this
		/// class that drives it.
		/// </summary>
		readonly CdrStatisticsViewModel _cdrStatistics = new CdrStatisticsViewModel();
		public CdrStatisticsViewModel CdrStatistics { get { return _cdrStatistics; } }
		public WebUserCommonFields WebUserCommonFields { get { return _webuserCommonFields; } }
		/// <summary>
		/// Passes the ten-minute tick to this employee's CdrStatistics. It touches no access field
		/// and sends no notification.
		/// </summary>
		public void OnTimer_10min()
			{
			_cdrStatistics.OnTimer_10min();
			}
		/// <summary>
		/// Builds a new array on each read, in the order none, readonly, readwrite.
		/// </summary>
		public System.Collections.Generic.IEnumerable<string> AccessLevels
			{
			get { return new string[] { AccessLevel_none, AccessLevel_readonly, Accesslevel_readwrite }; }
			}
				#region		AccessLevel_Status = "none";
				/// <summary>
				/// Every access-level field starts as "none". Each setter checks web write access,
				/// stores the string it is given, and calls OnEmployeeEdited with this instance.
				/// All the sections below repeat the same three steps.
				/// </summary>
				string _accessLevel_Status = "none";
				public string AccessLevel_Status
					{
					get { return _accessLevel_Status; }
					set
						{
						WebThreadContext.AssertWriteAccessForWebAPI();
						_accessLevel_Status = value;
						MainViewModel.Instance.Employees.OnEmployeeEdited(this);
						}
					}
				#endregion
				#region		AccessLevel_CurrentCalls = "none";
				string _accessLevel_CurrentCalls = "none";
				public string AccessLevel_CurrentCalls
					{
					get { return _accessLevel_CurrentCalls; }
					set
						{
						WebThreadContext.AssertWriteAccessForWebAPI();
						_accessLevel_CurrentCalls = value;
						MainViewModel.Instance.Employees.OnEmployeeEdited(this);
						}
					}
				#endregion
				#region		AccessLevel_CDR = "none";
				string _accessLevel_CDR = "none";
				public string AccessLevel_CDR
					{
					get { return _accessLevel_CDR; }
					set
						{
						WebThreadContext.AssertWriteAccessForWebAPI();
						_accessLevel_CDR = value;
						MainViewModel.Instance.Employees.OnEmployeeEdited(this);
						}
					}
				#endregion
				#region		AccessLevel_CdrStatistics = "none";
				string _accessLevel_CdrStatistics = "none";
				public string AccessLevel_CdrStatistics
					{
					get { return _accessLevel_CdrStatistics; }
					set
						{
						WebThreadContext.AssertWriteAccessForWebAPI();
						_accessLevel_CdrStatistics = value;
						MainViewModel.Instance.Employees.OnEmployeeEdited(this);
						}
					}
				#endregion
				#region		AccessLevel_Cdr2nl = "none";
				string _accessLevel_Cdr2nl = "none";
				public string AccessLevel_Cdr2nl
					{
					get { return _accessLevel_Cdr2nl; }
					set
						{
						WebThreadContext.AssertWriteAccessForWebAPI();
						_accessLevel_Cdr2nl = value;
						MainViewModel.Instance.Employees.OnEmployeeEdited(this);
						}
					}
				#endregion
				#region		AccessLevel_SystemSettings = "none";
				string _accessLevel_SystemSettings = "none";
				public string AccessLevel_SystemSettings
					{
					get { return _accessLevel_SystemSettings; }
					set
						{
						WebThreadContext.AssertWriteAccessForWebAPI();
						_accessLevel_SystemSettings = value;
						MainViewModel.Instance.Employees.OnEmployeeEdited(this);
						}
					}
				#endregion
				#region		AccessLevel_Originators = "none";
				string _accessLevel_Originators = "none";
				public string AccessLevel_Originators
					{
					get { return _accessLevel_Originators; }
					set
						{
						WebThreadContext.AssertWriteAccessForWebAPI();
						_accessLevel_Originators = value;
						MainViewModel.Instance.Employees.OnEmployeeEdited(this);
						}
					}
				#endregion
				#region		AccessLevel_OriginatorDetails = "none";
				/// <summary>
				/// ToXml saves this like the other fields. When FromXml finds no
				/// accessLevel_OriginatorDetails attribute, it copies the loaded Originators level
				/// here instead of "none".
				/// </summary>
				string _accessLevel_OriginatorDetails = "none";
				public string AccessLevel_OriginatorDetails
					{
					get { return _accessLevel_OriginatorDetails; }
					set
						{
						WebThreadContext.AssertWriteAccessForWebAPI();
						_accessLevel_OriginatorDetails = value;
						MainViewModel.Instance.Employees.OnEmployeeEdited(this);
						}
					}
				#endregion
				#region		AccessLevel_DIDs = "none";
				string _accessLevel_DIDs = "none";
				public string AccessLevel_DIDs
					{
					get { return _accessLevel_DIDs; }
					set
						{
						WebThreadContext.AssertWriteAccessForWebAPI();
						_accessLevel_DIDs = value;
						MainViewModel.Instance.Employees.OnEmployeeEdited(this);
						}
					}
				#endregion
				#region		AccessLevel_Companies = "none";
				string _accessLevel_Companies = "none";
				public string AccessLevel_Companies
					{
					get { return _accessLevel_Companies; }
					set
						{
						WebThreadContext.AssertWriteAccessForWebAPI();
						_accessLevel_Companies = value;
						MainViewModel.Instance.Employees.OnEmployeeEdited(this);
						}
					}
				#endregion
				#region		AccessLevel_Terminators = "none";
				string _accessLevel_Terminators = "none";
				public string AccessLevel_Terminators
					{
					get { return _accessLevel_Terminators; }
					set
						{
						WebThreadContext.AssertWriteAccessForWebAPI();
						_accessLevel_Terminators = value;
						MainViewModel.Instance.Employees.OnEmployeeEdited(this);
						}
					}
				#endregion
				#region		AccessLevel_TerminatorDetails = "none";
				/// <summary>
				/// Like OriginatorDetails: when accessLevel_TerminatorDetails is missing from the
				/// XML, FromXml copies the loaded Terminators level here.
				/// </summary>
				string _accessLevel_TerminatorDetails = "none";
				public string AccessLevel_TerminatorDetails
					{
					get { return _accessLevel_TerminatorDetails; }
					set
						{
						WebThreadContext.AssertWriteAccessForWebAPI();
						_accessLevel_TerminatorDetails = value;
						MainViewModel.Instance.Employees.OnEmployeeEdited(this);
						}
					}
				#endregion
				#region		AccessLevel_DialerCampaigns = "none";
				string _accessLevel_DialerCampaigns = "none";
				public string AccessLevel_DialerCampaigns
					{
					get { return _accessLevel_DialerCampaigns; }
					set
						{
						WebThreadContext.AssertWriteAccessForWebAPI();
						_accessLevel_DialerCampaigns = value;
						MainViewModel.Instance.Employees.OnEmployeeEdited(this);
						}
					}
				#endregion
				#region		AccessLevel_ImportedCdrSets = "none";
				string _accessLevel_ImportedCdrSets = "none";
				public string AccessLevel_ImportedCdrSets
					{
					get { return _accessLevel_ImportedCdrSets; }
					set
						{
						WebThreadContext.AssertWriteAccessForWebAPI();
						_accessLevel_ImportedCdrSets = value;
						MainViewModel.Instance.Employees.OnEmployeeEdited(this);
						}
					}
				#endregion
				#region		AccessLevel_Suppliers = "none";
				string _accessLevel_Suppliers = "none";
				public string AccessLevel_Suppliers
					{
					get { return _accessLevel_Suppliers; }
					set
						{
						WebThreadContext.AssertWriteAccessForWebAPI();
						_accessLevel_Suppliers = value;
						MainViewModel.Instance.Employees.OnEmployeeEdited(this);
						}
					}
				#endregion
				#region		AccessLevel_RoutingGroups = "none";
				string _accessLevel_RoutingGroups = "none";
				public string AccessLevel_RoutingGroups
					{
					get { return _accessLevel_RoutingGroups; }
					set
						{
						WebThreadContext.AssertWriteAccessForWebAPI();
						_accessLevel_RoutingGroups = value;
						MainViewModel.Instance.Employees.OnEmployeeEdited(this);
						}
					}
				#endregion
				#region		AccessLevel_ServicePlans = "none";
				string _accessLevel_ServicePlans = "none";
				public string AccessLevel_ServicePlans
					{
					get { return _accessLevel_ServicePlans; }
					set
						{
						WebThreadContext.AssertWriteAccessForWebAPI();
						_accessLevel_ServicePlans = value;
						MainViewModel.Instance.Employees.OnEmployeeEdited(this);
						}
					}
				#endregion
				#region		AccessLevel_Tariffs = "none";
				string _accessLevel_Tariffs = "none";
				public string AccessLevel_Tariffs
					{
					get { return _accessLevel_Tariffs; }
					set
						{
						WebThreadContext.AssertWriteAccessForWebAPI();
						_accessLevel_Tariffs = value;
						MainViewModel.Instance.Employees.OnEmployeeEdited(this);
						}
					}
				#endregion
				#region		AccessLevel_DestinationSets = "none";
				string _accessLevel_DestinationSets = "none";
				public string AccessLevel_DestinationSets
					{
					get { return _accessLevel_DestinationSets; }
					set
						{
						WebThreadContext.AssertWriteAccessForWebAPI();
						_accessLevel_DestinationSets = value;
						MainViewModel.Instance.Employees.OnEmployeeEdited(this);
						}
					}
				#endregion
				#region		AccessLevel_NumberLists = "none";
				string _accessLevel_NumberLists = "none";
				public string AccessLevel_NumberLists
					{
					get { return _accessLevel_NumberLists; }
					set
						{
						WebThreadContext.AssertWriteAccessForWebAPI();
						_accessLevel_NumberLists = value;
						MainViewModel.Instance.Employees.OnEmployeeEdited(this);
						}
					}
				#endregion
				#region		AccessLevel_Gateways = "none";
				string _accessLevel_Gateways = "none";
				public string AccessLevel_Gateways
					{
					get { return _accessLevel_Gateways; }
					set
						{
						WebThreadContext.AssertWriteAccessForWebAPI();
						_accessLevel_Gateways = value;
						MainViewModel.Instance.Employees.OnEmployeeEdited(this);
						}
					}
				#endregion
				#region		AccessLevel_Sims = "none";
				string _accessLevel_Sims = "none";
				public string AccessLevel_Sims
					{
					get { return _accessLevel_Sims; }
					set
						{
						WebThreadContext.AssertWriteAccessForWebAPI();
						_accessLevel_Sims = value;
						MainViewModel.Instance.Employees.OnEmployeeEdited(this);
						}
					}
				#endregion
				#region		AccessLevel_SimEventsLog = "none";
				string _accessLevel_SimEventsLog = "none";
				public string AccessLevel_SimEventsLog
					{
					get { return _accessLevel_SimEventsLog; }
					set
						{
						WebThreadContext.AssertWriteAccessForWebAPI();
						_accessLevel_SimEventsLog = value;
						MainViewModel.Instance.Employees.OnEmployeeEdited(this);
						}
					}
				#endregion
				#region		AccessLevel_SimOperators = "none";
				string _accessLevel_SimOperators = "none";
				public string AccessLevel_SimOperators
					{
					get { return _accessLevel_SimOperators; }
					set
						{
						WebThreadContext.AssertWriteAccessForWebAPI();
						_accessLevel_SimOperators = value;
						MainViewModel.Instance.Employees.OnEmployeeEdited(this);
						}
					}
				#endregion
				#region		AccessLevel_SimRechargeCodes = "none";
				string _accessLevel_SimRechargeCodes = "none";
				public string AccessLevel_SimRechargeCodes
					{
					get { return _accessLevel_SimRechargeCodes; }
					set
						{
						WebThreadContext.AssertWriteAccessForWebAPI();
						_accessLevel_SimRechargeCodes = value;
						MainViewModel.Instance.Employees.OnEmployeeEdited(this);
						}
					}
				#endregion

			#region		AllowedGatewayIds;
			/// <summary>
			/// Raw text as entered; ToXml writes it unchanged as allowedGatewayIds.
			/// AllowedGatewayIdsHS parses it each time it is read.
			/// </summary>
			public string _allowedGatewayIds = "";

			/// <summary>
			/// Follows the same check, store, notify order as the access-level setters. Any string
			/// is accepted, and parsing waits until AllowedGatewayIdsHS is read.
			/// </summary>
			public string AllowedGatewayIds {
				get { return _allowedGatewayIds; } 
				set {
					WebThreadContext.AssertWriteAccessForWebAPI();
					_allowedGatewayIds = value;
					MainViewModel.Instance.Employees.OnEmployeeEdited(this);
					}
                }

			/// <summary>
			/// Returns null, not an empty set, when the text is null or empty, so callers must
			/// handle null. Otherwise it splits on ',' and ';' and trims each piece: "gw1, gw2;gw1"
			/// gives {"gw1", "gw2"}, with the duplicate merged. Empty pieces survive as "", so
			/// "gw1,,gw2" also adds "". The set uses the default case-sensitive comparer and is
			/// rebuilt on every read.
			/// </summary>
			public HashSet<string> AllowedGatewayIdsHS {
				get {
					if (string.IsNullOrEmpty(_allowedGatewayIds)) {
						return null;
						}
					return new HashSet<string>(
						_allowedGatewayIds.Split(new char[] { ',', ';' })
							.Select( x => x.Trim() )
						);
					}
				}
			#endregion
			#region		AllowedTerminatorIds;
			/// <summary>
			/// Raw terminator ID list, saved unchanged as allowedTerminatorIds and parsed by
			/// AllowedTerminatorIdsHS.
			/// </summary>
			public string _allowedTerminatorIds = "";

			public string AllowedTerminatorIds {
				get { return _allowedTerminatorIds; } 
				set {
					WebThreadContext.AssertWriteAccessForWebAPI();
					_allowedTerminatorIds = value;
					MainViewModel.Instance.Employees.OnEmployeeEdited(this);
					}
                }

			/// <summary>
			/// Parses exactly like AllowedGatewayIdsHS: null for null or empty text, otherwise
			/// trimmed pieces split on ',' and ';', with duplicates merged and empty pieces kept as
			/// "".
			/// </summary>
			public HashSet<string> AllowedTerminatorIdsHS {
				get {
					if (string.IsNullOrEmpty(_allowedTerminatorIds)) {
						return null;
						}
					return new HashSet<string>(
						_allowedTerminatorIds.Split(new char[] { ',', ';' })
							.Select( x => x.Trim() )
						);
					}
				}
			#endregion
			#region		AllowedOriginatorIds;
			/// <summary>
			/// Raw originator ID list, saved unchanged as allowedOriginatorIds and parsed by
			/// AllowedOriginatorIdsHS.
			/// </summary>
			public string _allowedOriginatorIds = "";

			public string AllowedOriginatorIds {
				get { return _allowedOriginatorIds; } 
				set {
					WebThreadContext.AssertWriteAccessForWebAPI();
					_allowedOriginatorIds = value;
					MainViewModel.Instance.Employees.OnEmployeeEdited(this);
					}
                }

			/// <summary>
			/// Same parsing rules as the other two ID sets. A null result means the text was empty,
			/// not that it held no valid IDs.
			/// </summary>
			public HashSet<string> AllowedOriginatorIdsHS {
				get {
					if (string.IsNullOrEmpty(_allowedOriginatorIds)) {
						return null;
						}
					return new HashSet<string>(
						_allowedOriginatorIds.Split(new char[] {',', ';'})
							.Select( x => x.Trim() )
						);
					}
				}
			#endregion
		/// <summary>
		/// Returns a new DelegateCommand on every read; the HTML row refers to it as
		/// command='Remove'. Executing it removes this instance from EmployeesForAllTenants first,
		/// then calls OnEmployeeEdited with the removed instance.
		/// </summary>
		public ICommand Remove 
			{
			get 
				{ 
				return new DelegateCommand(
					() => 
						{
						MainViewModel.Instance.Employees.EmployeesForAllTenants.Remove(this); 
						MainViewModel.Instance.Employees.OnEmployeeEdited(this);
						}
					); 
				} 
			}
		#region		Read/write XML
		/// <summary>
		/// Writes one employee element. XAttribute rejects a null value, so TenantId, WebUserId,
		/// every access field and every ID list must be non-null before saving. The password alone
		/// falls back to "" when encryption returns null. The ID lists are written raw, not parsed.
		/// </summary>
		public XElement ToXml()
			{
			return new XElement("employee"
				, new XAttribute("tenantId", TenantId)
				, new XAttribute("webUserId", WebUserId)
				, new XAttribute("webPassword", StaticObjects.EncryptDemoEventMessage( WebPassword) ?? "")
					#region		AccessLevel_Status = "none";
					, new XAttribute("accessLevel_Status", _accessLevel_Status)
					#endregion
					#region		AccessLevel_CurrentCalls = "none";
					, new XAttribute("accessLevel_CurrentCalls", _accessLevel_CurrentCalls)
					#endregion
					#region		AccessLevel_CDR = "none";
					, new XAttribute("accessLevel_CDR", _accessLevel_CDR)
					#endregion
					#region		AccessLevel_CdrStatistics = "none";
					, new XAttribute("accessLevel_CdrStatistics", _accessLevel_CdrStatistics)
					#endregion
					#region		AccessLevel_Cdr2nl = "none";
					, new XAttribute("accessLevel_Cdr2nl", _accessLevel_Cdr2nl)
					#endregion
					#region		AccessLevel_SystemSettings = "none";
					, new XAttribute("accessLevel_SystemSettings", _accessLevel_SystemSettings)
					#endregion
					#region		AccessLevel_Originators = "none";
					, new XAttribute("accessLevel_Originators", _accessLevel_Originators)
					#endregion
					#region		AccessLevel_OriginatorDetails = "none";
					, new XAttribute("accessLevel_OriginatorDetails", _accessLevel_OriginatorDetails)
					#endregion
					#region		AccessLevel_DIDs = "none";
					, new XAttribute("accessLevel_DIDs", _accessLevel_DIDs)
					#endregion
					#region		AccessLevel_Companies = "none";
					, new XAttribute("accessLevel_Companies", _accessLevel_Companies)
					#endregion
					#region		AccessLevel_Terminators = "none";
					, new XAttribute("accessLevel_Terminators", _accessLevel_Terminators)
					#endregion
					#region		AccessLevel_TerminatorDetails = "none";
					, new XAttribute("accessLevel_TerminatorDetails", _accessLevel_TerminatorDetails)
					#endregion
					#region		AccessLevel_DialerCampaigns = "none";
					, new XAttribute("accessLevel_DialerCampaigns", _accessLevel_DialerCampaigns)
					#endregion
					#region		AccessLevel_ImportedCdrSets = "none";
					, new XAttribute("accessLevel_ImportedCdrSets", _accessLevel_ImportedCdrSets)
					#endregion
					#region		AccessLevel_Suppliers = "none";
					, new XAttribute("accessLevel_Suppliers", _accessLevel_Suppliers)
					#endregion
					#region		AccessLevel_RoutingGroups = "none";
					, new XAttribute("accessLevel_RoutingGroups", _accessLevel_RoutingGroups)
					#endregion
					#region		AccessLevel_ServicePlans = "none";
					, new XAttribute("accessLevel_ServicePlans", _accessLevel_ServicePlans)
					#endregion
					#region		AccessLevel_Tariffs = "none";
					, new XAttribute("accessLevel_Tariffs", _accessLevel_Tariffs)
					#endregion
					#region		AccessLevel_DestinationSets = "none";
					, new XAttribute("accessLevel_DestinationSets", _accessLevel_DestinationSets)
					#endregion
					#region		AccessLevel_NumberLists = "none";
					, new XAttribute("accessLevel_NumberLists", _accessLevel_NumberLists)
					#endregion
					#region		AccessLevel_Gateways = "none";
					, new XAttribute("accessLevel_Gateways", _accessLevel_Gateways)
					#endregion
					#region		AccessLevel_Sims = "none";
					, new XAttribute("accessLevel_Sims", _accessLevel_Sims)
					#endregion
					#region		AccessLevel_SimEventsLog = "none";
					, new XAttribute("accessLevel_SimEventsLog", _accessLevel_SimEventsLog)
					#endregion
					#region		AccessLevel_SimOperators = "none";
					, new XAttribute("accessLevel_SimOperators", _accessLevel_SimOperators)
					#endregion
					#region		AccessLevel_SimRechargeCodes = "none";
					, new XAttribute("accessLevel_SimRechargeCodes", _accessLevel_SimRechargeCodes)
					#endregion
			
				#region		AllowedGatewayIds;
				, new XAttribute("allowedGatewayIds", _allowedGatewayIds)
				#endregion
				#region		AllowedTerminatorIds;
				, new XAttribute("allowedTerminatorIds", _allowedTerminatorIds)
				#endregion
				#region		AllowedOriginatorIds;
				, new XAttribute("allowedOriginatorIds", _allowedOriginatorIds)
				#endregion
				);
			}
		/// <summary>
		/// Fills the backing fields through an object initializer, so loading runs no write check
		/// and sends no OnEmployeeEdited notification. Casting a missing attribute to string gives
		/// null. That null becomes "none" for the access levels and "" for the ID lists, while a
		/// missing tenantId or webUserId stays null.
		/// </summary>
		public static EmployeeViewModel FromXml(XElement e)
			{
			EmployeeViewModel r = new EmployeeViewModel(createWebUserCommonFields:true)
				{
				TenantId = (string)e.Attribute("tenantId")
				, WebUserId = (string)e.Attribute("webUserId")
				, _webPassword = StaticObjects.DecryptDemoEventMessage((string)e.Attribute("webPassword"))
						#region		AccessLevel_Status = "none";
						, _accessLevel_Status = (string)e.Attribute("accessLevel_Status") ?? AccessLevel_none
						#endregion
						#region		AccessLevel_CurrentCalls = "none";
						, _accessLevel_CurrentCalls = (string)e.Attribute("accessLevel_CurrentCalls") ?? AccessLevel_none
						#endregion
						#region		AccessLevel_CDR = "none";
						, _accessLevel_CDR = (string)e.Attribute("accessLevel_CDR") ?? AccessLevel_none
						#endregion
						#region		AccessLevel_CdrStatistics = "none";
						, _accessLevel_CdrStatistics = (string)e.Attribute("accessLevel_CdrStatistics") ?? AccessLevel_none
						#endregion
						#region		AccessLevel_Cdr2nl = "none";
						, _accessLevel_Cdr2nl = (string)e.Attribute("accessLevel_Cdr2nl") ?? AccessLevel_none
						#endregion
						#region		AccessLevel_SystemSettings = "none";
						, _accessLevel_SystemSettings = (string)e.Attribute("accessLevel_SystemSettings") ?? AccessLevel_none
						#endregion
						#region		AccessLevel_Originators = "none";
						, _accessLevel_Originators = (string)e.Attribute("accessLevel_Originators") ?? AccessLevel_none
						#endregion
						#region		AccessLevel_DIDs = "none";
						, _accessLevel_DIDs = (string)e.Attribute("accessLevel_DIDs") ?? AccessLevel_none
						#endregion
						#region		AccessLevel_Companies = "none";
						, _accessLevel_Companies = (string)e.Attribute("accessLevel_Companies") ?? AccessLevel_none
						#endregion
						#region		AccessLevel_Terminators = "none";
						, _accessLevel_Terminators = (string)e.Attribute("accessLevel_Terminators") ?? AccessLevel_none
						#endregion
						#region		AccessLevel_DialerCampaigns = "none";
						, _accessLevel_DialerCampaigns = (string)e.Attribute("accessLevel_DialerCampaigns") ?? AccessLevel_none
						#endregion
						#region		AccessLevel_ImportedCdrSets = "none";
						, _accessLevel_ImportedCdrSets = (string)e.Attribute("accessLevel_ImportedCdrSets") ?? AccessLevel_none
						#endregion
						#region		AccessLevel_Suppliers = "none";
						, _accessLevel_Suppliers = (string)e.Attribute("accessLevel_Suppliers") ?? AccessLevel_none
						#endregion
						#region		AccessLevel_RoutingGroups = "none";
						, _accessLevel_RoutingGroups = (string)e.Attribute("accessLevel_RoutingGroups") ?? AccessLevel_none
						#endregion
						#region		AccessLevel_ServicePlans = "none";
						, _accessLevel_ServicePlans = (string)e.Attribute("accessLevel_ServicePlans") ?? AccessLevel_none
						#endregion
						#region		AccessLevel_Tariffs = "none";
						, _accessLevel_Tariffs = (string)e.Attribute("accessLevel_Tariffs") ?? AccessLevel_none
						#endregion
						#region		AccessLevel_DestinationSets = "none";
						, _accessLevel_DestinationSets = (string)e.Attribute("accessLevel_DestinationSets") ?? AccessLevel_none
						#endregion
						#region		AccessLevel_NumberLists = "none";
						, _accessLevel_NumberLists = (string)e.Attribute("accessLevel_NumberLists") ?? AccessLevel_none
						#endregion
						#region		AccessLevel_Gateways = "none";
						, _accessLevel_Gateways = (string)e.Attribute("accessLevel_Gateways") ?? AccessLevel_none
						#endregion
						#region		AccessLevel_Sims = "none";
						, _accessLevel_Sims = (string)e.Attribute("accessLevel_Sims") ?? AccessLevel_none
						#endregion
						#region		AccessLevel_SimEventsLog = "none";
						, _accessLevel_SimEventsLog = (string)e.Attribute("accessLevel_SimEventsLog") ?? AccessLevel_none
						#endregion
						#region		AccessLevel_SimOperators = "none";
						, _accessLevel_SimOperators = (string)e.Attribute("accessLevel_SimOperators") ?? AccessLevel_none
						#endregion
						#region		AccessLevel_SimRechargeCodes = "none";
						, _accessLevel_SimRechargeCodes = (string)e.Attribute("accessLevel_SimRechargeCodes") ?? AccessLevel_none
						#endregion
				
					#region		AllowedGatewayIds;
					, _allowedGatewayIds = (string)e.Attribute("allowedGatewayIds") ?? ""
					#endregion
					#region		AllowedTerminatorIds;
					, _allowedTerminatorIds = (string)e.Attribute("allowedTerminatorIds") ?? ""
					#endregion
					#region		AllowedOriginatorIds;
					, _allowedOriginatorIds = (string)e.Attribute("allowedOriginatorIds") ?? ""
					#endregion
					}
				;
			// Must run after the initializer because it reads r._accessLevel_Originators, which
			// has to be loaded first. For example, with accessLevel_Originators="readonly" and no
			// details attribute, OriginatorDetails becomes "readonly".
			r._accessLevel_OriginatorDetails = (string)e.Attribute("accessLevel_OriginatorDetails") ?? r._accessLevel_Originators;
			// Same rule for terminators: a missing accessLevel_TerminatorDetails takes the loaded
			// Terminators level, which is itself "none" when that attribute is missing too.
			r._accessLevel_TerminatorDetails = (string)e.Attribute("accessLevel_TerminatorDetails") ?? r._accessLevel_Terminators;

			return r;
			}
		#endregion
		#region		IDataElementForHtmlTable
		/// <summary>
		/// Three header cells, matching the three cells HtmlTableRow produces.
		/// </summary>
		string IDataElementForHtmlTable.HtmlTableHeader
			{
			get { return "<tr><th>Web user ID</th><th>Password</th><th></th></tr>"; }
			}
		string IDataElementForHtmlTable.HtmlTableRow
			{
			// WebUserId is HTML-encoded for the cell text and URL-encoded for the details link, so
			// IDs containing markup or query characters still show and link correctly. The
			// s3EditText and s3Button tags name the WebPassword and Remove members of this class;
			// the button also carries refreshTable='true' and a confirmation text.
			get { return $"<tr><td>{System.Web.HttpUtility.HtmlEncode(WebUserId)}</td><td><s3EditText value='WebPassword' width='100px' /></td><td><a href='/EmployeeDetails.html?id={System.Web.HttpUtility.UrlEncode(WebUserId)}'>details</a> <s3Button text='delete' command='Remove' refreshTable='true' confirmation='Do you really want to delete the employee?' /></td></tr>"; }
			}
		string IDataElementForHtmlTable.Id
			{
			// Row identity is WebUserId, so two employees with the same web user ID produce the
			// same Id.
			get { return this.WebUserId; }
			}	
		#endregion
		#endregion
		} // class
	} // namespace
