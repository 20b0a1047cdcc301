/*
 * Keeps the identity of the web caller handled by the current thread in ThreadStatic fields
 * (tenant, originator, supplier, employee, admin flag, demo flag, request and response). From them
 * it derives tenant ids, the base currency, CDR filter values and allow-or-throw decisions for API
 * paths and HTML pages. The request thread has to set these fields before the derived members are
 * read, because any other thread sees only null and false. Each member uses its own precedence
 * among the identity fields, so a thread with several of them set can get different answers from
 * different members. A process-wide monitor with a per-thread Locker, random string helpers and an
 * ID validator complete the class.
 */
using SeldaLix.Softswitch;
using SeldaLix.WebServer;
using SeldaLix.SIP.MvvmLevel;
using System;
using System.Linq;
using System.Threading;
using WebServerLib;

namespace SeldaLix
{
    /// <summary>
    /// Has no instance state. The shared statics (_rnd, _lockObject, _webuserCommonFields,
    /// _enableMultitenancy) are seen by every thread. Each ThreadStatic field holds a separate
    /// value per thread and starts as null or false on every thread.
    /// </summary>
    public static class WebThreadContext
    {
        /// <summary>
        /// One Random instance shared by all threads. System.Random is not thread-safe, so both
        /// helpers below take a lock on this same object before drawing from it.
        /// </summary>
        private static System.Random _rnd = new System.Random();

        /// <summary>
        /// Builds a string of the requested length in which every position is drawn independently
        /// from 26 uppercase ASCII letters and 10 digits. A length of 0 gives an empty string. A
        /// negative length makes Enumerable.Repeat throw ArgumentOutOfRangeException. For example,
        /// length 4 might yield "K7Q2".
        /// </summary>
        public static string RandomString(int length)
        {
            // The LINQ query is lazy, so the random draws happen inside ToArray. Because ToArray
            // runs inside the lock, every call to _rnd.Next is made while the lock is held.
            lock (_rnd)
            {
                const string chars = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";
                // Repeat yields the same 36-character string length times, and Select replaces
                // each copy with one character at a random index from 0 to 35. Each position
                // therefore gets its own independent draw.
                return new string(Enumerable.Repeat(chars, length)
                    .Select(s => s[_rnd.Next(s.Length)]).ToArray());
            }
        }

        /// <summary>
        /// Same scheme as RandomString, limited to the 10 decimal digits. Leading zeros can occur,
        /// such as "0042" for length 4, which is why the result stays a string and is not a number.
        /// </summary>
        public static string RandomDigits(int length)
        {
            // Shares the lock with RandomString because both draw from the single _rnd instance.
            lock (_rnd)
            {
                const string chars = "0123456789";
                return new string(Enumerable.Repeat(chars, length)
                    .Select(s => s[_rnd.Next(s.Length)]).ToArray());
            }
        }

        /// <summary>
        /// Returns normally for a valid id and throws ArgumentException at the first rule broken.
        /// The rules, in order: not null or empty, at most 256 characters, only ASCII letters,
        /// digits, space, hyphen and underscore, and no space at either end. For example, "my id-1"
        /// passes, "a.b" fails on the character check and " x" fails on the leading-whitespace
        /// check.
        /// </summary>
        public static void AssertValidId(string id)
        {
            if (string.IsNullOrEmpty(id))
                throw new System.ArgumentException("ID must not be empty");

            // The bound is inclusive: a 256-character id passes and a 257-character id throws.
            if (id.Length > 256)
                throw new System.ArgumentException("ID is too long");

            // Checks every character before any start or end check. For an id such as " a.b", the
            // invalid '.' is reported before the leading space.
            foreach (char c in id)
            {
                // ASCII letters and digits pass here without reaching the switch. Every other
                // character, including non-ASCII letters, goes to the switch.
                if (!((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9')))
                {
                    switch (c)
                    {
                        case ' ':
                        case '-':
                        case '_':
                            break;
                        default:
                            // The message shows the character's numeric code. For example, '.' is
                            // reported as ASCII code 46 and '@' as 64.
                            throw new System.ArgumentException("ID contains invalid character: ASCII code " + (int)c);
                    }
                }
            }

            // Spaces are allowed inside the id by the switch above, so only the edges are checked
            // here. "a b" passes, while " ab" and "ab " throw.
            if (id.StartsWith(" ") || id.StartsWith("\t"))
                throw new System.ArgumentException("ID must not start with whitespace characters");

            if (id.EndsWith(" ") || id.EndsWith("\t"))
                throw new System.ArgumentException("ID must not end with whitespace characters");
        }

        /// <summary>
        /// Per-thread flag that the request thread sets. It is false on any thread that never
        /// assigned it.
        /// </summary>
        [ThreadStatic]
        public static bool WebAuthenticationSetup;

        /// <summary>
        /// The tenant logged in on this thread. Tenant lookups check it before the employee,
        /// supplier and originator, but WebUserCommonFields checks it last.
        /// </summary>
        [ThreadStatic]
        public static TenantViewModel CurrentTenant;

        /// <summary>
        /// The originator logged in on this thread. Its Tenant and TenantId are used when no tenant
        /// is set directly. The access asserts check it before every other role.
        /// </summary>
        [ThreadStatic]
        public static OriginatorViewModel CurrentOriginator;

        /// <summary>
        /// The supplier logged in on this thread. It is handled much like the originator, with a
        /// shorter list of allowed API paths and pages.
        /// </summary>
        [ThreadStatic]
        public static SupplierViewModel CurrentSupplier;

        /// <summary>
        /// The employee logged in on this thread. Its AccessLevel_* strings decide, path by path,
        /// whether a read or write is allowed.
        /// </summary>
        [ThreadStatic]
        public static EmployeeViewModel CurrentEmployee;
        /// <summary>
        /// Not ThreadStatic, so this one instance is shared by every thread and request that has no
        /// user identity set. It is created lazily by the WebUserCommonFields getter, and changes
        /// made to it stay visible to all later requests without a user.
        /// </summary>
        private static WebUserCommonFields _webuserCommonFields;

        /// <summary>
        /// When true, the access asserts return at once, ReadAccessToWebPage returns true and the
        /// tenant id lookup returns "". Most checks are bypassed this way.
        /// </summary>
        [ThreadStatic]
        public static bool CurrentUserIsAdmin;

        /// <summary>
        /// The access asserts read Uri.LocalPath from this request. It has to be set whenever
        /// ProcessingRequestNow is true and the user is not the admin, or those asserts dereference
        /// null.
        /// </summary>
        [ThreadStatic]
        public static IHttpRequest CurrentRequest;
        [ThreadStatic]
        public static IHttpResponse CurrentResponse;

        /// <summary>
        /// Gates the access asserts, TenantIdForCdrFilter and BaseCurrency. While it is false, as
        /// on threads that are not serving a request, the asserts do nothing, the CDR tenant filter
        /// is null and the currency is "USD".
        /// </summary>
        [ThreadStatic]
        public static bool ProcessingRequestNow;

        /// <summary>
        /// While true, AssertWriteAccessForWebAPI rejects every write by a non-admin. For a tenant,
        /// ReadAccessToWebPage then skips its HTML page list and allows any page.
        /// </summary>
        [ThreadStatic]
        public static bool DemoMode;

        /// <summary>
        /// Process-wide monitor shared by all threads, so at most one thread holds it at a time.
        /// The same thread may enter it again, because Monitor is reentrant.
        /// </summary>
        private static readonly object _lockObject = new object();

        /// <summary>
        /// Example:
        /// using (var locker = WebThreadContext.TryEnterLock())
        /// {
        ///     if (locker == null)
        ///         throw new ServiceUnavailableException();
        /// }
        /// 
        /// exitLock must always be called from the same thread
        /// exitLock will be called also by Request thread at request end automatically to handle leaving lock only in case if using was skipped 
        /// </summary>
        public static Locker TryEnterLock()
        {
            // Waits up to 30 seconds for the shared monitor. On success it returns a Locker that
            // the caller must exit on this same thread. On timeout it returns null without holding
            // the lock, and the caller decides what to do, for example throw as in the doc
            // comment. When calls are nested on one thread, only the newest Locker is recorded for
            // ExitLockIfEntered, so the caller has to exit the outer one itself.
            if (Monitor.TryEnter(_lockObject, TimeSpan.FromSeconds(30)))
            {
                // The constructor records this instance as the thread's current locker, which is
                // how ExitLockIfEntered finds it later.
                return new Locker();
            }
            return null;
        }

        /// <summary>
        /// Per-thread reference to the Locker of the latest successful TryEnterLock. It is null
        /// when this thread has nothing to release. The null initializer matches the default, which
        /// every thread gets anyway.
        /// </summary>
        [ThreadStatic]
        private static Locker _currentLocker = null;

        /// <summary>
        /// Releases the monitor through this thread's recorded Locker and does nothing when none is
        /// recorded. Because ExitIfEntered clears the record, calling this again, or after the
        /// caller already exited, does not call Monitor.Exit a second time.
        /// </summary>
        public static void ExitLockIfEntered()
        {
            if (_currentLocker != null)
                _currentLocker.ExitIfEntered();
        }

        /// <summary>
        /// Tracks one successful entry into the shared monitor. Being a reference type, the same
        /// instance is seen by the caller's variable and by _currentLocker, so its _exited flag is
        /// shared between both exit paths.
        /// </summary>
        public class Locker //should be class instead of struct to get by pointer and work through unlocking on exception
        {
            /// <summary>
            /// Guards against a second Monitor.Exit for the same entry. Exiting a monitor the
            /// thread no longer holds throws SynchronizationLockException.
            /// </summary>
            private bool _exited = false;

            public Locker()
            {
                // Overwrites any earlier Locker recorded on this thread. A Locker is only created
                // after the monitor has been entered.
                WebThreadContext._currentLocker = this;
            }

            public void ExitIfEntered()
            {
                // Clears the record before exiting, so a later ExitLockIfEntered on this thread
                // finds nothing to release. Because the field is ThreadStatic, this clears the
                // calling thread's record.
                WebThreadContext._currentLocker = null;
                if (!_exited)
                {
                    _exited = true;
                    // Monitor.Exit has to run on the thread that entered the monitor. On any other
                    // thread it throws SynchronizationLockException.
                    Monitor.Exit(_lockObject);
                }
            }
        }

        /// <summary>
        /// Reads the ShowSMD setting on every access, with no caching. Any nonzero value gives
        /// true, and a missing setting falls back to 0, which gives false.
        /// </summary>
        public static bool ShowSMD
        {
            get
            {
                return (0!=StaticObjects.GetSettingsIntValue(SettingsNames.ShowSMD, 0));
            }
        }

        /// <summary>
        /// Cache of the multitenancy setting shared by all threads. Once it has been filled, later
        /// changes to the setting are not seen for the rest of the process.
        /// </summary>
        private static bool? _enableMultitenancy = null;

        public static bool EnableMultitenancy
        {
            get
            {
                // Loads the setting only on the first read. A value of 1 or 2 gives true, and a
                // missing setting uses the default 0, which gives false.
                if (!_enableMultitenancy.HasValue)
                    _enableMultitenancy = (0 != StaticObjects.GetSettingsIntValue(SettingsNames.EnableMultiTenancy, 0));
                return _enableMultitenancy.Value;
            }
        }

        /// <summary>
        /// True only when the product check, the admin flag and multitenancy all hold. Because
        /// &amp;&amp; short-circuits, the multitenancy setting is only loaded when the first two
        /// are true.
        /// </summary>
        public static bool DisplayTenantIdHeader
        {
            get
            {
                return ProductInfo.ProductIsSeldalixSoftswitch && CurrentUserIsAdmin && EnableMultitenancy;
            }
        }

        /// <summary>
        /// Uses the nullable lookup first. It passes false so the id lookup returns null instead of
        /// throwing UnauthorizedException, which leaves the final InvalidOperationException as the
        /// only error this getter raises.
        /// </summary>
        public static TenantViewModel CurrentTenantCL
        {
            get
            {
                // Callers that cannot work without a tenant use this getter and get an
                // InvalidOperationException instead of a null. The admin (and everyone when no
                // admin password is set) works in the admin tenant "".
                var tenant = CurrentTenantCLnullable;
                // The fallback applies whenever the id lookup yields "". That covers the admin, a
                // caller with no identity when no admin password is set, or a user whose TenantId
                // is "". It never applies when the lookup yields null. GetTenantById("", true) may
                // itself return null, in which case the next check throws.
                if (tenant == null && GetCurrentTenantIdOrEmptyStringForAdmin(false) == "")
                    tenant = MainViewModel.Instance.Tenants.GetTenantById("", true);
                if (tenant == null)
                    throw new System.InvalidOperationException("tenant is null in CurrentTenantCL");
                return tenant;
            }
        }

        /// <summary>
        /// Resolves the tenant in the order tenant, employee, supplier, originator, taking the
        /// Tenant property of the first role that is set. It returns null when none is set,
        /// including for an admin with no tenant assigned.
        /// </summary>
        public static TenantViewModel CurrentTenantCLnullable
        {
            get
            {
                if (CurrentTenant != null)
                    return CurrentTenant;
                if (CurrentEmployee != null)
                    return CurrentEmployee.Tenant;
                if (CurrentSupplier != null)
                    return CurrentSupplier.Tenant;
                if (CurrentOriginator != null)
                    return CurrentOriginator.Tenant;

                return null;
            }
        }

        /// <summary>
        /// Throwing variant of the lookup below. It returns "" or a tenant id, and throws
        /// UnauthorizedException when nothing can be resolved, so it never returns null.
        /// </summary>
        public static string CurrentTenantIdOrEmptyStringForAdmin
        {
            get
            {
                return GetCurrentTenantIdOrEmptyStringForAdmin(true);
            }
        }

        /// <summary>
        /// Checks the admin flag first, so the admin gets "" even when a tenant or other role is
        /// also set on the thread. Next comes the TenantId of the first role set, in the order
        /// tenant, employee, supplier, originator. Otherwise the result depends on the admin
        /// password and the flag. For example, with no user and a password set, passing false
        /// returns null and passing true throws.
        /// </summary>
        public static string GetCurrentTenantIdOrEmptyStringForAdmin(bool throwException)
        {
            if (CurrentUserIsAdmin)
                return "";
            if (CurrentTenant != null)
                return CurrentTenant.TenantId;
            if (CurrentEmployee != null)
                return CurrentEmployee.TenantId;
            if (CurrentSupplier != null)
                return CurrentSupplier.TenantId;
            if (CurrentOriginator != null)
                return CurrentOriginator.TenantId;

            // With no admin password configured, a caller with no identity is treated like the
            // admin and gets "".
            if (string.IsNullOrEmpty(WebServer.WebServer.AdminPassword))
                return "";

            if(throwException)
                throw new WebServerLib.Exceptions.UnauthorizedException();
            else
                return null;
        }

        /// <summary>
        /// Gives the tenant id for CDR queries. It returns null outside a request and for an admin
        /// who has no non-empty tenant. The roles are tried in the order tenant, originator,
        /// supplier, employee, which differs from the lookups above. Any other caller gets
        /// UnauthorizedException. For example, a non-admin thread whose only identity is a tenant
        /// with id "" throws.
        /// </summary>
        public static string TenantIdForCdrFilter
        {
            get
            {
                if (!ProcessingRequestNow)
                    return null;
                // A CurrentTenant whose TenantId is "" does not produce a filter value here, so
                // evaluation falls through to the other roles and the admin check.
                if (CurrentTenant != null && CurrentTenant.TenantId != "")
                    return CurrentTenant.TenantId;
                if (CurrentOriginator != null)
                    return CurrentOriginator.TenantId;
                if (CurrentSupplier != null)
                    return CurrentSupplier.TenantId;
                if (CurrentEmployee != null)
                    return CurrentEmployee.TenantId;
                if (CurrentUserIsAdmin)
                    return null;

                throw new WebServerLib.Exceptions.UnauthorizedException();
            }
        }

        /// <summary>
        /// Non-null only for an originator, using its OriginatorId, and it does not look at
        /// ProcessingRequestNow. Every other role and the admin get null.
        /// </summary>
        public static string OriginatorIdForCdrFilter
        {
            get
            {
                if (CurrentOriginator != null)
                    return CurrentOriginator.OriginatorId;
                return null;
            }
        }

        /// <summary>
        /// Returns "USD" outside a request, for the admin with no tenant and for a caller with no
        /// identity. Otherwise it returns the tenant's own currency or the owning tenant's
        /// currency, trying roles in the order tenant, originator, supplier, employee.
        /// </summary>
        public static string BaseCurrency
        {
            get
            {
                if (!ProcessingRequestNow)
                    return "USD";
                if (CurrentTenant != null)
                    return CurrentTenant.BaseCurrency;
                else if (CurrentOriginator != null)
                {
                    // These role branches read Tenant.BaseCurrency, so they expect the role's
                    // Tenant to be set. A null Tenant throws NullReferenceException here.
                    return CurrentOriginator.Tenant.BaseCurrency;
                }
                else if (CurrentSupplier != null)
                {
                    return CurrentSupplier.Tenant.BaseCurrency;
                }
                else if (CurrentEmployee != null)
                {
                    return CurrentEmployee.Tenant.BaseCurrency;
                }

                return "USD";
            }
        }

        /// <summary>
        /// True if an originator, supplier or employee is set. A tenant alone or the admin alone
        /// gives false.
        /// </summary>
        public static bool LoggedInAsOriginatorSupplierEmployee
        {
            get
            {
                return CurrentOriginator != null || CurrentSupplier != null || CurrentEmployee != null;
            }
        }

        /// <summary>
        /// Returns the settings object of the first role set, in the order employee, originator,
        /// supplier, tenant. When none is set it returns the lazily created instance shared by
        /// every thread, so this getter never returns null from the shared path.
        /// </summary>
        public static WebUserCommonFields WebUserCommonFields
        {
            get
            {
                if (CurrentEmployee != null)
                    return CurrentEmployee.WebUserCommonFields;
                if (CurrentOriginator != null)
                    return CurrentOriginator.WebUserCommonFields;
                if (CurrentSupplier != null)
                    return CurrentSupplier.WebUserCommonFields;
                if (CurrentTenant != null)
                    return CurrentTenant.WebUserCommonFields;
                if (_webuserCommonFields == null)
                    _webuserCommonFields = new WebUserCommonFields();
                return _webuserCommonFields;
            }
        }

        /// <summary>
        /// Reads the cached multitenancy setting only when the admin flag is true, because
        /// &amp;&amp; short-circuits.
        /// </summary>
        public static bool CurrentUserIsMultitenantAdmin
        {
            get
            {
                return CurrentUserIsAdmin && EnableMultitenancy;
            }
        }

        /// <summary>
        /// Throws UnauthorizedAccessException unless at least one of the given rights grants
        /// reading. Passing several rights works as OR: for example ("none", "readonly") passes.
        /// </summary>
        private static void AssertReadAccessForEmployee(params string[] rights)
        {
            if (!ReadAccessForEmployee(rights))
                throw new System.UnauthorizedAccessException();
        }

        /// <summary>
        /// Grants writing only when some right equals "readwrite" exactly. The comparison is
        /// ordinal and case-sensitive, so "ReadWrite" fails. An empty array or all-null entries
        /// give false.
        /// </summary>
        private static bool WriteAccessForEmployee(params string[] rights)
        {
            foreach (string right in rights)
            {
                if (right == "readwrite")
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Throws UnauthorizedAccessException unless one of the rights is exactly "readwrite".
        /// Passing two rights means either one is enough.
        /// </summary>
        private static void AssertWriteAccessForEmployee(params string[] rights)
        {
            if (!WriteAccessForEmployee(rights))
                throw new System.UnauthorizedAccessException();
        }

        /// <summary>
        /// Reads only this thread's DemoMode flag. In the code here it is called by
        /// AssertWriteAccessForWebAPI for non-admin callers during a request.
        /// </summary>
        public static void AssertNotDemoMode()
        {
            if (DemoMode)
                throw new System.UnauthorizedAccessException("operation is not allowed in demo mode");
        }

        /// <summary>
        /// Does nothing outside a request or for the admin, so the admin also bypasses the demo
        /// check. Otherwise it checks demo mode, then allows the shared encrypted-lists prefix,
        /// then picks the first role set in the order originator, supplier, employee, tenant, with
        /// no identity last. Inside a role the first matching prefix wins. An empty block or return
        /// means allowed, and an unmatched path throws UnauthorizedAccessException naming the path.
        /// </summary>
        public static void AssertWriteAccessForWebAPI()
        {
            if (ProcessingRequestNow && !CurrentUserIsAdmin)
            {
                // Runs before any path is compared, so in demo mode every non-admin write throws,
                // even on paths that are listed below.
                AssertNotDemoMode();
                // LocalPath excludes the query string. StartsWith here is case-sensitive, so
                // "/api/MainViewModel/..." matches none of the prefixes and ends in the role's
                // exception.
                var API_path = CurrentRequest.Uri.LocalPath;
                // Allowed before the role is examined, so this prefix is writable by any non-admin
                // caller that is not in demo mode, including one with no identity.
                if (API_path.StartsWith("/API/MainViewModel/NumberListsManager/ListsEncr/"))
                {
                    //for all: array encrpytion/decryption
                }
                else if (CurrentOriginator != null)
                {
                    // Prefixes without a trailing slash match any continuation. For example,
                    // "/API/MainViewModel/Cdr/MaxDisplayedCallsCount/5" matches the
                    // MaxDisplayedCallsCount entry. The marketplace branch adds the originator and
                    // terminator lists only when that product flag is on.
                    if (API_path.StartsWith("/API/MainViewModel/CurrentOriginator"))
                    {
                        //for all
                    }
                    else if (SeldaLix.ProductInfo.EnableVoipMarketplaceFeatures && (API_path.StartsWith("/API/MainViewModel/Originators/Originators/") || API_path.StartsWith("/API/MainViewModel/Terminators/Terminators/")))
                    {
                        //can be enabled to allow automatic originators & terminators synchronization
                    }
                    else if (API_path.StartsWith("/API/MainViewModel/Cdr/WebUserCommonFields/"))
                    {
                        //for all users
                    }
                    else if (API_path.StartsWith("/API/MainViewModel/Cdr/MaxDisplayedCallsCount"))
                    {
                        //for all users
                    }
                    else if (API_path.StartsWith("/API/MainViewModel/CdrStatistics/"))
                    {
                        //for all users
                    }
                    else if (API_path.StartsWith("/OriginatorPaypalConfirmation.html"))
                    {
                        //for all users
                    }
                    else if (API_path.StartsWith("/API/MainViewModel/DisplayedCurrentCallsForWebUI"))
                    {
                        //for all users
                    }
                    else
                        throw new System.UnauthorizedAccessException("Web API write access is not authorized: " + API_path);
                }
                else if (CurrentSupplier != null)
                {
                    // A supplier may write only under these four prefixes. Everything else,
                    // including the entries allowed for originators, throws.
                    if (API_path.StartsWith("/API/MainViewModel/Cdr/WebUserCommonFields/"))
                    {
                        //for all users
                    }
                    else if (API_path.StartsWith("/API/MainViewModel/Cdr/MaxDisplayedCallsCount"))
                    {
                        //for all users
                    }
                    else if (API_path.StartsWith("/API/MainViewModel/CdrStatistics/"))
                    {
                        //for all users
                    }
                    else if (API_path.StartsWith("/API/MainViewModel/DisplayedCurrentCallsForWebUI"))
                    {
                        //for all users
                    }
                    else
                        throw new System.UnauthorizedAccessException("Web API write access is not authorized: " + API_path);
                }
                else if (CurrentEmployee != null)
                {
                    // Order matters inside this chain. "CurrentTenant/SimRechargeCodes/" is tested
                    // before "CurrentTenant/", so a recharge-code path needs
                    // AccessLevel_SimRechargeCodes and not AccessLevel_SystemSettings. Where two
                    // rights are passed, either one at "readwrite" allows the write.
                    // MoneyMovements uses the Originators right. Paths with no prefix in this
                    // list, such as DialerCampaigns, throw for employees.
                    if (API_path.StartsWith("/API/MainViewModel/WebUserCommonFields/"))
                    {
                        //for all users
                    }
                    else if (API_path.StartsWith("/API/MainViewModel/CurrentTenant/SimRechargeCodes/"))
                        AssertWriteAccessForEmployee(CurrentEmployee.AccessLevel_SimRechargeCodes);
                    else if (API_path.StartsWith("/API/MainViewModel/CurrentTenant/"))
                        AssertWriteAccessForEmployee(CurrentEmployee.AccessLevel_SystemSettings);
                    else if (API_path.StartsWith("/API/MainViewModel/Terminators/"))
                        AssertWriteAccessForEmployee(CurrentEmployee.AccessLevel_Terminators, CurrentEmployee.AccessLevel_TerminatorDetails);
                    else if (API_path.StartsWith("/API/MainViewModel/Originators/"))
                        AssertWriteAccessForEmployee(CurrentEmployee.AccessLevel_Originators, CurrentEmployee.AccessLevel_OriginatorDetails);
                    else if (API_path.StartsWith("/API/MainViewModel/Companies/"))
                        AssertWriteAccessForEmployee(CurrentEmployee.AccessLevel_Companies);
                    else if (API_path.StartsWith("/API/MainViewModel/DIDs/"))
                        AssertWriteAccessForEmployee(CurrentEmployee.AccessLevel_DIDs);
                    else if (API_path.StartsWith("/API/MainViewModel/MoneyMovements/"))
                        AssertWriteAccessForEmployee(CurrentEmployee.AccessLevel_Originators);
                    else if (API_path.StartsWith("/API/MainViewModel/Suppliers/"))
                        AssertWriteAccessForEmployee(CurrentEmployee.AccessLevel_Suppliers);
                    else if (API_path.StartsWith("/API/MainViewModel/RoutingGroups/"))
                        AssertWriteAccessForEmployee(CurrentEmployee.AccessLevel_RoutingGroups);
                    else if (API_path.StartsWith("/API/MainViewModel/ServicePlans/"))
                        AssertWriteAccessForEmployee(CurrentEmployee.AccessLevel_ServicePlans);
                    else if (API_path.StartsWith("/API/MainViewModel/Pricelists/"))
                        AssertWriteAccessForEmployee(CurrentEmployee.AccessLevel_Tariffs, CurrentEmployee.AccessLevel_DestinationSets);
                    else if (API_path.StartsWith("/API/MainViewModel/NumberListsManager/"))
                        AssertWriteAccessForEmployee(CurrentEmployee.AccessLevel_NumberLists);
                    else if (API_path.StartsWith("/API/MainViewModel/Gateways/"))
                        AssertWriteAccessForEmployee(CurrentEmployee.AccessLevel_Gateways);
                    else if (API_path.StartsWith("/API/MainViewModel/GatewayLocations/"))
                        AssertWriteAccessForEmployee(CurrentEmployee.AccessLevel_Gateways);
                    else if (API_path.StartsWith("/API/MainViewModel/Sims/"))
                        AssertWriteAccessForEmployee(CurrentEmployee.AccessLevel_Sims);
                    else if (API_path.StartsWith("/API/MainViewModel/SimOperators/"))
                        AssertWriteAccessForEmployee(CurrentEmployee.AccessLevel_SimOperators);
                    else if (API_path.StartsWith("/API/MainViewModel/MaxDisplayedCurrentCallsForWebUI"))
                        AssertWriteAccessForEmployee(CurrentEmployee.AccessLevel_CurrentCalls);
                    else if (API_path.StartsWith("/API/MainViewModel/DisplayedCurrentCallsForWebUI/"))
                        AssertWriteAccessForEmployee(CurrentEmployee.AccessLevel_CurrentCalls);
                    else if (API_path.StartsWith("/API/MainViewModel/Cdr/"))
                        AssertWriteAccessForEmployee(CurrentEmployee.AccessLevel_CDR);
                    else if (API_path.StartsWith("/API/MainViewModel/CdrStatistics/"))
                        AssertWriteAccessForEmployee(CurrentEmployee.AccessLevel_CdrStatistics);
                    else if (API_path.StartsWith("/API/MainViewModel/CDR2NL/"))
                        AssertWriteAccessForEmployee(CurrentEmployee.AccessLevel_Cdr2nl);
                    else if (API_path.StartsWith("/API/MainViewModel/ImportedCdrSets/"))
                        AssertWriteAccessForEmployee(CurrentEmployee.AccessLevel_ImportedCdrSets);
                    else
                        throw new System.UnauthorizedAccessException("Web API write access is not authorized: " + API_path);
                }
                else if (CurrentTenant != null)
                {
                    // A tenant is allowed any path starting with one of these prefixes, and each
                    // match returns at once. Entries without a trailing slash, such as
                    // SmsCampaigns and SmsCdr, also match longer names that start with the same
                    // text.
                    if (API_path.StartsWith("/API/MainViewModel/CreateCall_Post"))
                        return;
                    else if (API_path.StartsWith("/API/MainViewModel/MoneyMovements/"))
                        return;
                    else if (API_path.StartsWith("/API/MainViewModel/WebUserCommonFields/"))
                        return;
                    else if (API_path.StartsWith("/API/MainViewModel/DisplayedCurrentCallsForWebUI/"))
                    {
                        return;
                    }
                    else if (API_path.StartsWith("/API/MainViewModel/CurrentTenant/"))
                        return;
                    else if (API_path.StartsWith("/API/MainViewModel/Originators/"))
                        return;
                    else if (API_path.StartsWith("/API/MainViewModel/Companies/"))
                        return;
                    else if (API_path.StartsWith("/API/MainViewModel/DIDs/"))
                        return;
                    else if (API_path.StartsWith("/API/MainViewModel/DialerCampaigns/"))
                        return;
                    else if (API_path.StartsWith("/API/MainViewModel/Terminators/"))
                        return;
                    else if (API_path.StartsWith("/API/MainViewModel/Suppliers/"))
                        return;
                    else if (API_path.StartsWith("/API/MainViewModel/RoutingGroups/"))
                        return;
                    else if (API_path.StartsWith("/API/MainViewModel/ServicePlans/"))
                        return;
                    else if (API_path.StartsWith("/API/MainViewModel/Pricelists/"))
                        return;
                    else if (API_path.StartsWith("/API/MainViewModel/NumberListsManager/"))
                        return;
                    else if (API_path.StartsWith("/API/MainViewModel/Employees/"))
                        return;
                    else if (API_path.StartsWith("/Incoming.html"))
                        return;
                    else if (API_path.StartsWith("/WebAuthenticationSetup.html"))
                        return;
                    else if (API_path.StartsWith("/API/MainViewModel/IncomingCallXmlForVisualWebUI"))
                        return;
                    else if (API_path.StartsWith("/API/MainViewModel/IvrAudioFilesManager/"))
                        return;
                    else if (API_path.StartsWith("/API/MainViewModel/Gateways/"))
                        return;
                    else if (API_path.StartsWith("/API/MainViewModel/GatewayLocations/"))
                        return;
                    else if (API_path.StartsWith("/API/MainViewModel/Sims/"))
                        return;
                    else if (API_path.StartsWith("/API/MainViewModel/SimOperators/"))
                        return;
                    else if (API_path.StartsWith("/API/MainViewModel/MaxDisplayedCurrentCallsForWebUI"))
                        return;
                    else if (API_path.StartsWith("/API/MainViewModel/Cdr/"))
                        return;
                    else if (API_path.StartsWith("/API/MainViewModel/CdrStatistics/"))
                        return;
                    else if (API_path.StartsWith("/API/MainViewModel/CDR2NL/"))
                        return;
                    else if (API_path.StartsWith("/API/MainViewModel/ImportedCdrSets/"))
                        return;
                    else if (API_path.StartsWith("/API/MainViewModel/CdrDataGridColumnVisibilityManager/BooleanExpressionSymbolColumns/"))
                        return;
                    else if (API_path.StartsWith("/API/MainViewModel/NotificationSettings/"))
                        return;
                    else if (API_path.StartsWith("/API/MainViewModel/Esmes/"))
                        return;
                    else if (API_path.StartsWith("/API/MainViewModel/Mcs/"))
                        return;
                    else if (API_path.StartsWith("/API/MainViewModel/SmsCampaigns"))
                        return;
                    else if (API_path.StartsWith("/API/MainViewModel/SmsCdr"))
                        return;
                    else if (API_path.StartsWith("/API/MainViewModel/DynamicBlacklists/"))
                        return;
                    else
                        throw new System.UnauthorizedAccessException("Web API write access is not authorized: " + API_path);
                }
                else
                {
                    // A caller with no identity may write only to the exact path "/Signup.html".
                    // This is an equality test, not a prefix test, so "/signup.html" is rejected.
                    if (API_path == "/Signup.html")
                        return;
                    throw new System.UnauthorizedAccessException("Web API write access is not authorized: " + API_path);
                }
            }
        }

        /// <summary>
        /// Has the same shape as the write check, minus the demo-mode check, so demo mode does not
        /// block reads. It does nothing outside a request or for the admin. Any path ending in
        /// ".html" passes here for every non-admin caller, including one with no identity.
        /// Page-level rules are in ReadAccessToWebPage.
        /// </summary>
        public static void AssertReadAccessForWebAPI()
        {
            if (ProcessingRequestNow && !CurrentUserIsAdmin)
            {
                // The same case-sensitive prefix matching on LocalPath as in the write check
                // applies here.
                var API_path = CurrentRequest.Uri.LocalPath;
                // Tested before the role branches, so no role list below ever sees a path that
                // ends in ".html".
                if (API_path.EndsWith(".html"))
                {
                }
                else if (API_path.StartsWith("/API/MainViewModel/NumberListsManager/ListsEncr/"))
                {
                    //for all: array encrpytion/decryption
                }
                else if (CurrentOriginator != null)
                {
                    // Prefixes allowed for an originator to read. The marketplace branch is
                    // evaluated first and only when that product flag is on. Anything unmatched
                    // throws with a read-access message.
                    if (ProductInfo.EnableVoipMarketplaceFeatures && (API_path.StartsWith("/API/MainViewModel/Originators/Originators/") || API_path.StartsWith("/API/MainViewModel/Terminators/Terminators/")))
                    {
                        //can be enabled to allow automatic originators & terminators synchronization
                    }
                    else if (API_path.StartsWith("/API/MainViewModel/CurrentOriginator/"))
                    {
                        //for all users
                    }
                    else if (API_path.StartsWith("/API/MainViewModel/Cdr/WebUserCommonFields/"))
                    {
                        //for all users
                    }
                    else if (API_path.StartsWith("/API/MainViewModel/Cdr/MaxDisplayedCallsCount"))
                    {
                        //for all users
                    }
                    else if (API_path.StartsWith("/API/MainViewModel/CdrStatistics/"))
                    {
                        //for all users
                    }
                    else if (API_path.StartsWith("/API/MainViewModel/CurrentCallsStatisticsForWebUI"))
                    {
                        //for all users
                    }
                    else if (API_path.StartsWith("/API/MainViewModel/DisplayedCurrentCallsForWebUI"))
                    {
                        //for all users
                    }
                    else if (API_path.StartsWith("/API/MainViewModel/MaxDisplayedCurrentCallsForWebUI"))
                    {
                        //for all users
                    }
                    else
                        throw new System.UnauthorizedAccessException("Web API read access is not authorized: " + API_path);
                }
                else if (CurrentSupplier != null)
                {
                    // A supplier may read only these five prefixes. Everything else throws.
                    if (API_path.StartsWith("/API/MainViewModel/Cdr/WebUserCommonFields/"))
                    {
                        //for all users
                    }
                    else if (API_path.StartsWith("/API/MainViewModel/Cdr/MaxDisplayedCallsCount"))
                    {
                        //for all users
                    }
                    else if (API_path.StartsWith("/API/MainViewModel/CdrStatistics/"))
                    {
                        //for all users
                    }
                    else if (API_path.StartsWith("/API/MainViewModel/MaxDisplayedCurrentCallsForWebUI"))
                    {
                        //for all users
                    }
                    else if (API_path.StartsWith("/API/MainViewModel/DisplayedCurrentCallsForWebUI"))
                    {
                        //for all users
                    }
                    else
                        throw new System.UnauthorizedAccessException("Web API read access is not authorized: " + API_path);
                }
                else if (CurrentEmployee != null)
                {
                    // The Status-related entries come before the broader "/Terminators/" and
                    // "/Originators/" prefixes. So ".../Terminators/TerminatorsForStatus" needs
                    // AccessLevel_Status, while ".../Terminators/List" needs
                    // AccessLevel_Terminators. A right of "readonly" or "readwrite" is enough for
                    // reading. For Pricelists, either the Tariffs or the DestinationSets right
                    // suffices. Unmatched paths throw.
                    if (API_path.StartsWith("/API/MainViewModel/WebUserCommonFields/"))
                    {
                        //for all users
                    }
                    else if (API_path.StartsWith("/API/MainViewModel/Terminators/TerminatorsForStatus"))
                        AssertReadAccessForEmployee(CurrentEmployee.AccessLevel_Status);
                    else if (API_path.StartsWith("/API/MainViewModel/Originators/OriginatorsForStatus"))
                        AssertReadAccessForEmployee(CurrentEmployee.AccessLevel_Status);
                    else if (API_path.StartsWith("/API/MainViewModel/CurrentTenant/SimRechargeCodes/"))
                        AssertReadAccessForEmployee(CurrentEmployee.AccessLevel_SimRechargeCodes);
                    else if (API_path.StartsWith("/API/MainViewModel/CurrentTenant/"))
                        AssertReadAccessForEmployee(CurrentEmployee.AccessLevel_SystemSettings);
                    else if (API_path.StartsWith("/API/MainViewModel/Terminators/"))
                        AssertReadAccessForEmployee(CurrentEmployee.AccessLevel_Terminators);
                    else if (API_path.StartsWith("/API/MainViewModel/Originators/"))
                        AssertReadAccessForEmployee(CurrentEmployee.AccessLevel_Originators);
                    else if (API_path.StartsWith("/API/MainViewModel/Companies/"))
                        AssertReadAccessForEmployee(CurrentEmployee.AccessLevel_Companies);
                    else if (API_path.StartsWith("/API/MainViewModel/DIDs/"))
                        AssertReadAccessForEmployee(CurrentEmployee.AccessLevel_DIDs);
                    else if (API_path.StartsWith("/API/MainViewModel/DialerCampaigns/"))
                        AssertReadAccessForEmployee(CurrentEmployee.AccessLevel_DialerCampaigns);
                    else if (API_path.StartsWith("/API/MainViewModel/MoneyMovements/"))
                        AssertReadAccessForEmployee(CurrentEmployee.AccessLevel_Originators);
                    else if (API_path.StartsWith("/API/MainViewModel/Suppliers/"))
                        AssertReadAccessForEmployee(CurrentEmployee.AccessLevel_Suppliers);
                    else if (API_path.StartsWith("/API/MainViewModel/RoutingGroups/"))
                        AssertReadAccessForEmployee(CurrentEmployee.AccessLevel_RoutingGroups);
                    else if (API_path.StartsWith("/API/MainViewModel/ServicePlans/"))
                        AssertReadAccessForEmployee(CurrentEmployee.AccessLevel_ServicePlans);
                    else if (API_path.StartsWith("/API/MainViewModel/Pricelists/"))
                        AssertReadAccessForEmployee(CurrentEmployee.AccessLevel_Tariffs, CurrentEmployee.AccessLevel_DestinationSets);
                    else if (API_path.StartsWith("/API/MainViewModel/NumberListsManager/"))
                        AssertReadAccessForEmployee(CurrentEmployee.AccessLevel_NumberLists);
                    else if (API_path.StartsWith("/API/MainViewModel/Gateways/"))
                        AssertReadAccessForEmployee(CurrentEmployee.AccessLevel_Gateways);
                    else if (API_path.StartsWith("/API/MainViewModel/GatewayLocations/"))
                        AssertReadAccessForEmployee(CurrentEmployee.AccessLevel_Gateways);
                    else if (API_path.StartsWith("/API/MainViewModel/Sims/"))
                        AssertReadAccessForEmployee(CurrentEmployee.AccessLevel_Sims);
                    else if (API_path.StartsWith("/API/MainViewModel/SimOperators/"))
                        AssertReadAccessForEmployee(CurrentEmployee.AccessLevel_SimOperators);
                    else if (API_path.StartsWith("/API/MainViewModel/MaxDisplayedCurrentCallsForWebUI"))
                        AssertReadAccessForEmployee(CurrentEmployee.AccessLevel_CurrentCalls);
                    else if (API_path.StartsWith("/API/MainViewModel/Cdr/"))
                        AssertReadAccessForEmployee(CurrentEmployee.AccessLevel_CDR);
                    else if (API_path.StartsWith("/API/MainViewModel/CdrStatistics/"))
                        AssertReadAccessForEmployee(CurrentEmployee.AccessLevel_CdrStatistics);
                    else if (API_path.StartsWith("/API/MainViewModel/CDR2NL/"))
                        AssertReadAccessForEmployee(CurrentEmployee.AccessLevel_Cdr2nl);
                    else if (API_path.StartsWith("/API/MainViewModel/ImportedCdrSets/"))
                        AssertReadAccessForEmployee(CurrentEmployee.AccessLevel_ImportedCdrSets);
                    else if (API_path.StartsWith("/API/MainViewModel/DisplayedCurrentCallsForStatusWebUI"))
                        AssertReadAccessForEmployee(CurrentEmployee.AccessLevel_Status);
                    else if (API_path.StartsWith("/API/MainViewModel/DisplayedCurrentCallsForWebUI"))
                        AssertReadAccessForEmployee(CurrentEmployee.AccessLevel_CurrentCalls);
                    else if (API_path.StartsWith("/API/MainViewModel/CurrentCallsStatisticsForWebUI"))
                        AssertReadAccessForEmployee(CurrentEmployee.AccessLevel_CurrentCalls);
                    else
                        throw new System.UnauthorizedAccessException("Web API write access is not authorized: " + API_path);
                }
                else if (CurrentTenant != null)
                {
                    // A tenant may read any path under these prefixes. This list also includes
                    // entries absent from the tenant's write list, such as CallcenterAgents,
                    // CallXml documentation and Firewall. Each match returns immediately, and
                    // anything else throws.
                    if (API_path.StartsWith("/API/MainViewModel/CreateCall_Post"))
                        return;
                    else if (API_path.StartsWith("/API/MainViewModel/WebUserCommonFields/"))
                        return;
                    else if (API_path.StartsWith("/API/MainViewModel/MoneyMovements/"))
                        return;
                    else if (API_path.StartsWith("/API/MainViewModel/DisplayedCurrentCallsForStatusWebUI"))
                        return;
                    else if (API_path.StartsWith("/API/MainViewModel/DisplayedCurrentCallsForWebUI"))
                        return;
                    else if (API_path.StartsWith("/API/MainViewModel/CurrentCallsStatisticsForWebUI"))
                        return;
                    else if (API_path.StartsWith("/API/MainViewModel/Terminators/"))
                        return;
                    else if (API_path.StartsWith("/API/MainViewModel/Originators/"))
                        return;
                    else if (API_path.StartsWith("/API/MainViewModel/Companies/"))
                        return;
                    else if (API_path.StartsWith("/API/MainViewModel/DIDs/"))
                        return;
                    else if (API_path.StartsWith("/API/MainViewModel/DialerCampaigns/"))
                        return;
                    else if (API_path.StartsWith("/API/MainViewModel/CurrentTenant/"))
                        return;
                    else if (API_path.StartsWith("/API/MainViewModel/Suppliers/"))
                        return;
                    else if (API_path.StartsWith("/API/MainViewModel/RoutingGroups/"))
                        return;
                    else if (API_path.StartsWith("/API/MainViewModel/ServicePlans/"))
                        return;
                    else if (API_path.StartsWith("/API/MainViewModel/Pricelists/"))
                        return;
                    else if (API_path.StartsWith("/API/MainViewModel/NumberListsManager/"))
                        return;
                    else if (API_path.StartsWith("/API/MainViewModel/CallcenterAgents/"))
                        return;
                    else if (API_path.StartsWith("/API/MainViewModel/Employees/"))
                        return;
                    else if (API_path.StartsWith("/API/MainViewModel/IncomingCallXmlForVisualWebUI"))
                        return;
                    else if (API_path.StartsWith("/API/MainViewModel/CallXmlActionsInfoXml"))
                        return;
                    else if (API_path.StartsWith("/API/MainViewModel/CallXmlActionDocs/"))
                        return;
                    else if (API_path.StartsWith("/API/MainViewModel/IvrAudioFilesManager/"))
                        return;
                    else if (API_path.StartsWith("/API/MainViewModel/Gateways/"))
                        return;
                    else if (API_path.StartsWith("/API/MainViewModel/GatewayLocations/"))
                        return;
                    else if (API_path.StartsWith("/API/MainViewModel/Sims/"))
                        return;
                    else if (API_path.StartsWith("/API/MainViewModel/SimOperators/"))
                        return;
                    else if (API_path.StartsWith("/API/MainViewModel/MaxDisplayedCurrentCallsForWebUI"))
                        return;
                    else if (API_path.StartsWith("/API/MainViewModel/Cdr/"))
                        return;
                    else if (API_path.StartsWith("/API/MainViewModel/CdrStatistics/"))
                        return;
                    else if (API_path.StartsWith("/API/MainViewModel/CDR2NL/"))
                        return;
                    else if (API_path.StartsWith("/API/MainViewModel/ImportedCdrSets/"))
                        return;
                    else if (API_path.StartsWith("/API/MainViewModel/CdrDataGridColumnVisibilityManager/BooleanExpressionSymbolColumns/"))
                        return;
                    else if (API_path.StartsWith("/API/MainViewModel/NotificationSettings/"))
                        return;
                    else if (API_path.StartsWith("/API/MainViewModel/Esmes"))
                        return;
                    else if (API_path.StartsWith("/API/MainViewModel/Mcs"))
                        return;
                    else if (API_path.StartsWith("/API/MainViewModel/SmsCampaigns"))
                        return;
                    else if (API_path.StartsWith("/API/MainViewModel/SmsCdr"))
                        return;
                    else if (API_path.StartsWith("/API/MainViewModel/Firewall"))
                        return;
                    else if (API_path.StartsWith("/API/MainViewModel/DynamicBlacklists/"))
                        return;
                    else
                        throw new System.UnauthorizedAccessException("Web API read access is not authorized: " + API_path);
                }
                else
                    throw new System.UnauthorizedAccessException("Web API read access is not authorized: " + API_path);
            }
        }

        /// <summary>
        /// Returns a boolean instead of throwing, and unlike the API asserts it does not look at
        /// ProcessingRequestNow. "/SharedLink.html" is open to anyone and the admin gets
        /// everything. After that, roles are tried in the order tenant, employee, originator,
        /// supplier, which differs from the API asserts. Paths not ending in ".html" are allowed
        /// for every logged-in role but denied to a caller with no identity.
        /// </summary>
        public static bool ReadAccessToWebPage(string requestUrlLocalPath)
        {
            // This is an exact match checked before any identity, so even a caller with no
            // identity gets true for this page.
            if (requestUrlLocalPath == "/SharedLink.html")
                return true;

            if (CurrentUserIsAdmin)
                return true;

            // A tenant takes this branch even when an employee or another role is also set on the
            // thread.
            if (CurrentTenant != null)
            {
                // The page list is consulted only outside demo mode and only for ".html" paths. In
                // demo mode, or for other paths, the tenant falls through to return true.
                if (!DemoMode && requestUrlLocalPath.EndsWith(".html"))
                {
                    switch (requestUrlLocalPath)
                    {
                        case "/WebAuthenticationSetup.html":
                        case "/Status.html":
                        case "/CDR2NL.html":
                        case "/SmsCdr.html":
                        case "/FirewallManagement.html":
                        case "/SimOperatorDetails.html":
                        case "/ServicePlanDetails.html":
                        case "/SmsCampaignDetails.html":
                        case "/Settings.html":
                        case "/Gateways.html":
                        case "/Invoices.html":
                        case "/AudioFilesManager.html":
                        case "/TerminatorDetails.html":
                        case "/OriginatorDetails.html":
                        case "/DynamicBlackLists.html":
                        case "/NumberListDetails.html":
                        case "/CDR.html":
                        case "/Mcs.html":
                        case "/CDRColumns.html":
                        case "/DidDetails.html":
                        case "/SimDetails.html":
                        case "/RatesAnalyser.html":
                        case "/CDRStatistics.html":
                        case "/TariffDetails.html":
                        case "/RoutingGroups.html":
                        case "/ImportedCdrSets.html":
                        case "/DialerCampaigns.html":
                        case "/DownloadRecordedFile":
                        case "/DestinationSets.html":
                        case "/RatesStatistics.html":
                        case "/EmployeeDetails.html":
                        case "/ImportedCdrSetDetails.html":
                        case "/DialerCampaignDetails.html":
                        case "/DestinationSetDetails.html":
                        case "/Terminators.html":
                        case "/Originators.html":
                        case "/SetupWizard.html":
                        case "/CallDetails.html":
                        case "/NumberLists.html":
                        case "/EsmeDetails.html":
                        case "/Suppliers.html":
                        case "/Companies.html":
                        case "/SimEvents.html":
                        case "/Employees.html":
                        case "/McDetails.html":
                        case "/OriginatorAuthUsers.html":
                        case "/RoutingGroupDetails.html":
                        case "/CompanyDetails.html":
                        case "/GatewayDetails.html":
                        case "/DIDs.html":
                        case "/Sims.html":
                        case "/DynamicBlacklistDetails.html":
                        case "/GatewayLocations.html":
                        case "/SimRechargeCodes.html":
                        case "/SimOperators.html":
                        case "/CurrentCalls.html":
                        case "/ServicePlans.html":
                        case "/SmsCampaigns.html":
                        case "/Tariffs.html":
                        case "/CallXmlDocumentation.html":
                        case "/NotificationSettings.html":
                        case "/Esmes.html":
                            break;
                        // These two pages are allowed only while the incoming call script view
                        // model reports that its run-tenant-script element exists, and they are
                        // denied otherwise.
                        case "/Incoming.html":
                        case "/IncomingVisual.html":
                            if (!MainViewModel.Instance.IncomingCallScriptViewModel.RunTenantScriptElementExists)
                                return false;
                            break;
                        // Any ".html" page not listed above is denied to a tenant.
                        default:
                            return false;
                    }
                }
                // Reached for a listed page, for a non-".html" path or in demo mode.
                return true;
            }
            else if (CurrentEmployee != null)
            {
                //CDR page is on Employee home page

                if (requestUrlLocalPath.EndsWith(".html"))
                {
                    // The employee's page access comes from their AccessLevel_* strings through
                    // ReadAccessForEmployee, so "readonly" or "readwrite" opens the page.
                    // CallDetails is open to every employee. Invoices needs either the Originators
                    // or the OriginatorDetails right, and unlisted ".html" pages are denied.
                    switch (requestUrlLocalPath)
                    {
                        case "/CallDetails.html":
                        case "/DownloadRecordedFile":
                            return true;
                        case "/Status.html":
                            return ReadAccessForEmployee(CurrentEmployee.AccessLevel_Status);
                        case "/Settings.html":
                            return ReadAccessForEmployee(CurrentEmployee.AccessLevel_SystemSettings);
                        case "/CDR2NL.html":
                            return ReadAccessForEmployee(CurrentEmployee.AccessLevel_Cdr2nl);
                        case "/ImportedCdrSets.html":
                        case "/ImportedCdrSetDetails.html":
                            return ReadAccessForEmployee(CurrentEmployee.AccessLevel_ImportedCdrSets);
                        case "/CDRStatistics.html":
                            return ReadAccessForEmployee(CurrentEmployee.AccessLevel_CdrStatistics);
                        case "/Suppliers.html":
                            return ReadAccessForEmployee(CurrentEmployee.AccessLevel_Suppliers);
                        case "/Terminators.html":
                            return ReadAccessForEmployee(CurrentEmployee.AccessLevel_Terminators);
                        case "/TerminatorDetails.html":
                            return ReadAccessForEmployee(CurrentEmployee.AccessLevel_TerminatorDetails);
                        case "/DialerCampaigns.html":
                        case "/DialerCampaignDetails.html":
                            return ReadAccessForEmployee(CurrentEmployee.AccessLevel_DialerCampaigns);
                        case "/Gateways.html":
                        case "/GatewayLocations.html":
                        case "/GatewayDetails.html":
                            return ReadAccessForEmployee(CurrentEmployee.AccessLevel_Gateways);
                        case "/Sims.html":
                        case "/SimDetails.html":
                            return ReadAccessForEmployee(CurrentEmployee.AccessLevel_Sims);
                        case "/SimEvents.html":
                            return ReadAccessForEmployee(CurrentEmployee.AccessLevel_SimEventsLog);
                        case "/SimOperators.html":
                        case "/SimOperatorDetails.html":
                            return ReadAccessForEmployee(CurrentEmployee.AccessLevel_SimOperators);
                        case "/CurrentCalls.html":
                            return ReadAccessForEmployee(CurrentEmployee.AccessLevel_CurrentCalls);
                        case "/CDRColumns.html":
                        case "/CDR.html":
                            return ReadAccessForEmployee(CurrentEmployee.AccessLevel_CDR);
                        case "/OriginatorDetails.html":
                        case "/OriginatorAuthUsers.html":
                            return ReadAccessForEmployee(CurrentEmployee.AccessLevel_OriginatorDetails);
                        case "/Originators.html":
                            return ReadAccessForEmployee(CurrentEmployee.AccessLevel_Originators);
                        case "/Companies.html":
                        case "/CompanyDetails.html":
                            return ReadAccessForEmployee(CurrentEmployee.AccessLevel_Companies);
                        case "/DIDs.html":
                        case "/DidDetails.html":
                            return ReadAccessForEmployee(CurrentEmployee.AccessLevel_DIDs);
                        case "/Invoices.html":
                            return ReadAccessForEmployee(CurrentEmployee.AccessLevel_Originators, CurrentEmployee.AccessLevel_OriginatorDetails);
                        case "/SimRechargeCodes.html":
                            return ReadAccessForEmployee(CurrentEmployee.AccessLevel_SimRechargeCodes);
                        case "/DestinationSets.html":
                        case "/DestinationSetDetails.html":
                            return ReadAccessForEmployee(CurrentEmployee.AccessLevel_DestinationSets);
                        case "/TariffDetails.html":
                        case "/Tariffs.html":
                            return ReadAccessForEmployee(CurrentEmployee.AccessLevel_Tariffs);
                        case "/NumberLists.html":
                        case "/NumberListDetails.html":
                            return ReadAccessForEmployee(CurrentEmployee.AccessLevel_NumberLists);
                        case "/RoutingGroups.html":
                        case "/RoutingGroupDetails.html":
                            return ReadAccessForEmployee(CurrentEmployee.AccessLevel_RoutingGroups);
                        case "/ServicePlans.html":
                        case "/ServicePlanDetails.html":
                            return ReadAccessForEmployee(CurrentEmployee.AccessLevel_ServicePlans);
                        default:
                            return false;
                    }
                }
                // Non-".html" paths are allowed for every employee, whatever their rights.
                return true;
            }
            else if (CurrentOriginator != null)
            {
                //CDR page is on Originator home page

                if (requestUrlLocalPath.EndsWith(".html"))
                {
                    // An originator may open only these pages. Every other ".html" page returns
                    // false.
                    switch (requestUrlLocalPath)
                    {
                        case "/OriginatorHome.html":
                        case "/OriginatorDetails.html":
                        case "/OriginatorAuthUsers.html":
                        case "/CDR.html":
                        case "/CurrentCalls.html":
                        case "/CDRStatistics.html":
                        case "/TariffDetails.html":
                        case "/CallDetails.html":
                        case "/OriginatorPaypalConfirmation.html":
                        case "/OriginatorCreditCardToPaypal.html":
                            return true;
                        default:
                            return false;
                    }
                }
                // Non-".html" paths are allowed for an originator.
                return true;
            }
            else if (CurrentSupplier != null)
            {
                //CDR page is on Supplier home page

                if (requestUrlLocalPath.EndsWith(".html"))
                {
                    // A supplier may open only these four pages. The break leads to the true
                    // result below, while the default denies.
                    switch (requestUrlLocalPath)
                    {
                        case "/CurrentCalls.html":
                        case "/CDR.html":
                        case "/CDRStatistics.html":
                        case "/CallDetails.html":
                            break;
                        default:
                            return false;
                    }
                }
                // Reached for a listed page or a non-".html" path.
                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// Grants reading when any right equals "readonly" or "readwrite", so a write right also
        /// implies read. The comparison is ordinal and case-sensitive, and an empty array gives
        /// false. For example, ("none", "readwrite") gives true and ("ReadOnly") gives false.
        /// </summary>
        public static bool ReadAccessForEmployee(params string[] rights)
        {
            foreach (string right in rights)
            {
                if (right == "readonly" || right == "readwrite")
                    return true;
            }

            return false;
        }
    }
}
