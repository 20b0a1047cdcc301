/*
 * Keeps per-tenant e-mail notification settings, keyed by tenant id and then event id, fills in
 * missing defaults on demand, stores them in an XML settings document, and mails alerts when
 * monitored values cross thresholds. Callers report events such as timer ticks, ASR/ACD updates,
 * tenant expiry and originator balance. Each handler looks up the enabled setting for its tenant
 * and event, takes the threshold from it or from a built-in default, and may flip an alert flag
 * stored on the tenant, originator or terminator. For the paired alert and back-to-normal events
 * these flags give hysteresis, so a mail goes out only when the flag changes. Mails are sent
 * asynchronously, one per address, with placeholders in the subject and body replaced; edits,
 * default creation and tenant removal trigger the registered save hook.
 */
using SeldaLix.SIP.MvvmLevel;
using System;
using System.Collections.Generic;
using System.Xml.Linq;

namespace SeldaLix.Softswitch
{
    public class NotificationSettingsViewModel : ISettingsModule
    {
        /// <summary>
        /// The outer key is the tenant id ("" is the default tenant used by the timer and
        /// tenant-expiry handlers) and the inner key is the event id. Within this class every
        /// access except RemoveNotifications locks on this dictionary itself.
        /// </summary>
        public readonly Dictionary<string, Dictionary<string, NotificationSettingViewModel>> NotificationsSettingsForAllTenants = new Dictionary<string, Dictionary<string, NotificationSettingViewModel>>();

        public NotificationSettingsViewModel()
        {
            // Registers the instance with StaticObjects as a settings module, the interface whose
            // Load and Save are implemented below.
            StaticObjects.RegisterSettingsModule(this);
        }


        /// <summary>
        /// Returns null when either the tenant or the event has no entry, so callers treat an
        /// unknown tenant and a missing event the same way.
        /// </summary>
        private NotificationSettingViewModel GetNotificationSetting(string tenantId, string eventId)
        {
            lock (NotificationsSettingsForAllTenants)
            {
                if (!NotificationsSettingsForAllTenants.TryGetValue(tenantId, out var nsForATenant))
                    return null;
                if (!nsForATenant.TryGetValue(eventId, out var ns))
                    return null;
                return ns;
            }
        }

        /// <summary>
        /// A disabled setting is reported as null, like a missing one. Handlers then fall back to
        /// their built-in thresholds and skip the mail.
        /// </summary>
        private NotificationSettingViewModel GetEnabledNotificationSetting(string tenantId, string eventId)
        {
            var ns = GetNotificationSetting(tenantId, eventId);
            if (ns == null)
                return null;
            if (!ns.Enabled)
                return null;
            return ns;
        }

        public IEnumerable<NotificationSettingViewModel> NotificationSettings
        {
            get
            {
                // The empty id is the admin view, which is the only tenant whose list includes the
                // system-wide events.
                var tenantId = WebThreadContext.CurrentTenantIdOrEmptyStringForAdmin;

                // Makes sure each known event has an entry for this tenant before the dictionary
                // is indexed below.
                CreateDefaultNotificationsForAllEventIdsIfNotExist(tenantId);

                lock (NotificationsSettingsForAllTenants)
                    return NotificationsSettingsForAllTenants[tenantId].Values;
            }
        }

        private void CreateDefaultNotificationsForAllEventIdsIfNotExist(string tenantId)
        {
            bool changed = false;
            lock (NotificationsSettingsForAllTenants)
            {
                // Monitor locks are reentrant, so the nested lock in GetNotificationSetting does
                // not block while this lock is held.
                foreach (var evAlertId in NotificationSettingViewModel.EventIds)
                {
                    // For tenant, don't create by default them:
                    if (tenantId != "" && (evAlertId == "tenant - registration expired" || evAlertId == "tenant - registration expiry soon" || evAlertId == "low disk space" || evAlertId == "low disk space - back to normal" || evAlertId == "RAM overflow" || evAlertId == "RAM overflow - back to normal"))
                        continue;

                    // Entries that already exist, including those loaded from settings, are left
                    // as they are; only missing events are filled in.
                    if (GetNotificationSetting(tenantId, evAlertId) == null)
                    {
                        var newNs = new NotificationSettingViewModel { EventId = evAlertId, TenantId = tenantId };
                        // An entry is added only when ResetToDefault2 returns true; otherwise that
                        // event gets no entry for this tenant on this pass.
                        if (newNs.ResetToDefault2())
                        {
                            Dictionary<string, NotificationSettingViewModel> nsPerTenant;
                            // The tenant's inner dictionary is created on the first event added
                            // for it.
                            if (!NotificationsSettingsForAllTenants.TryGetValue(tenantId, out nsPerTenant))
                            {
                                nsPerTenant = new Dictionary<string, NotificationSettingViewModel>();
                                NotificationsSettingsForAllTenants.Add(tenantId, nsPerTenant);
                            }

                            nsPerTenant.Add(newNs.EventId, newNs);
                            changed = true;
                        }
                    }
                }
            }

            // The save runs after the lock is released, and only when at least one default was
            // added, so repeated reads of NotificationSettings do not rewrite settings.
            if (changed)
                StaticObjects.InvokeSaveSettingsModule(this);
        }

        /// <summary>
        /// Memory and disk checks for the default tenant. The alert flags live on that tenant
        /// object, so state carries from one tick to the next.
        /// </summary>
        public void OnTimer1S_sskthread()
        {
            try
            {
                // Tenant default emails:
                var tenantDefault = MainViewModel.Instance.Tenants.GetTenantById("", false);
                // These mails go to the default tenant's addresses. A null or empty list still
                // lets the flags change and skips only the send.
                var tenantEmailsCsv = tenantDefault.EmailsCsv;

                var m = MainViewModel.Instance.MeasuredEffect;
                // Without measurements no check runs and no flag changes.
                if (m == null)
                    return;

                // The flag decides which rule is watched: while it is clear only the overflow rule
                // applies, and once it is set only the back-to-normal rule applies. With the
                // defaults 3000 and 2000, a reading of 3100 sets it, readings between 2000 and
                // 3000 change nothing, and 1900 clears it.
                if (!tenantDefault.RamOverflowNotificationAlerted)
                {
                    var n = GetEnabledNotificationSetting("", "RAM overflow");

                    // Fallback used when the setting is missing, disabled or has no threshold of
                    // its own.
                    double t = 3000;
                    if (n != null)
                        if (n.Threshold.HasValue)
                            t = n.Threshold.Value;

                    // A disabled alert leaves the flag alone, so enabling it later still mails.
                    // With no addresses the flag flips and only the mail is skipped.
                    if (n != null && m.SipTesterMemoryMb > t)
                    {
                        // The flag is set before the send, so an exception while sending cannot
                        // make this alert fire again on the next tick.
                        tenantDefault.RamOverflowNotificationAlerted = true;

                        if (n != null && !string.IsNullOrEmpty(tenantEmailsCsv))
                            OnXXX_SendEmail(tenantEmailsCsv, n, t);
                    }
                }
                else
                {
                    var n = GetEnabledNotificationSetting("", "RAM overflow - back to normal");

                    double t = 2000;
                    if (n != null)
                        if (n.Threshold.HasValue)
                            t = n.Threshold.Value;

                    // Unlike the overflow branch, this test does not need the back-to-normal
                    // setting to be enabled. The flag clears on the reading alone, and only the
                    // mail depends on the setting.
                    if (m.SipTesterMemoryMb < t)
                    {
                        tenantDefault.RamOverflowNotificationAlerted = false;

                        if (n != null && !string.IsNullOrEmpty(tenantEmailsCsv))
                            OnXXX_SendEmail(tenantEmailsCsv, n, t);
                    }
                }


                // Same hysteresis as for RAM: the alert fires below 100000 and clears only above
                // 200000 by default (the settings' defaults).
                if (!tenantDefault.LowDiskSpaceNotificationAlerted)
                {
                    var n = GetEnabledNotificationSetting("", "low disk space");

                    double t = 100 * 1000;
                    if (n != null)
                        if (n.Threshold.HasValue)
                            t = n.Threshold.Value;

                    // Like the RAM rule, this needs an enabled setting. A reading of 80000 sets
                    // the flag, a later 150000 does nothing, and 250000 clears it.
                    if (n != null && m.FreeDiskSpace_min < t)
                    {
                        tenantDefault.LowDiskSpaceNotificationAlerted = true;

                        if (n != null && !string.IsNullOrEmpty(tenantEmailsCsv))
                            OnXXX_SendEmail(tenantEmailsCsv, n, t);
                    }
                }
                else
                {
                    var n = GetEnabledNotificationSetting("", "low disk space - back to normal");

                    double t = 200 * 1000;
                    if (n != null)
                        if (n.Threshold.HasValue)
                            t = n.Threshold.Value;

                    // The flag clears whether or not the back-to-normal setting is enabled, as in
                    // the RAM branch.
                    if (m.FreeDiskSpace_min > t)
                    {
                        tenantDefault.LowDiskSpaceNotificationAlerted = false;

                        if (n != null && !string.IsNullOrEmpty(tenantEmailsCsv))
                            OnXXX_SendEmail(tenantEmailsCsv, n, t);
                    }
                }
            }
            catch (Exception exc)
            {
                // An exception from any step is logged and the remaining checks of this tick are
                // skipped; the next tick starts again from the top.
                Logs.OnException(exc);
            }
        }

        /// <summary>
        /// Splits on both commas and semicolons, so "a@x;b@x,c@x" yields three separate mails. Each
        /// piece is used as a recipient exactly as written.
        /// </summary>
        private void OnXXX_SendEmail(string emails, NotificationSettingViewModel n, double threshold)
        {
            if (string.IsNullOrEmpty(emails))
                return;

            var emailsArray = emails.Split(new[] { ',', ';' });

            foreach (var email in emailsArray)
            {
                var del = MailSender.GetSendDelegate();
                // BeginInvoke starts the send asynchronously with EndInvoke as its completion
                // callback, so this loop does not wait. Send failures reach
                // MainViewModel.OnException through the lambda rather than this method's caller.
                del.BeginInvoke(null, false, new MailSender.Parameters(
                    email,
                    ProcessTemplateString(n.SubjectTemplateString, threshold),
                    ProcessTemplateString(n.TemplateString, threshold),
                    (exc) =>
                    {
                        if (exc != null)
                            MainViewModel.Instance.OnException(exc);
                    }
                )
                { IsBodyHtml = false, CC = n.OptionalCcEmail }, del.EndInvoke, null);
            }
        }

        /// <summary>
        /// The parameter is not read here. The save serialises the whole dictionary, which includes
        /// the edited setting if it is one of its entries.
        /// </summary>
        public void OnNotificationSettingEdited(NotificationSettingViewModel n)
        {
            WebThreadContext.AssertWriteAccessForWebAPI();

            StaticObjects.InvokeSaveSettingsModule(this);
        }

        /// <summary>
        /// Merges into the existing dictionary instead of replacing it.
        /// </summary>
        void ISettingsModule.Load(XDocument settings)
        {
            // When there is no notifications element, nothing changes and defaults are created
            // later by NotificationSettings.
            var notificationsE = settings.Root.Element("notifications");
            if (notificationsE != null)
            {
                lock (NotificationsSettingsForAllTenants)
                {
                    foreach (var notificationE in notificationsE.Elements("notification"))
                    {
                        // The TenantId and EventId read from the element choose the slot the
                        // setting goes into.
                        var ns = NotificationSettingViewModel.FromXml(notificationE);

                        Dictionary<string, NotificationSettingViewModel> nsPerTenant;
                        if (!NotificationsSettingsForAllTenants.TryGetValue(ns.TenantId, out nsPerTenant))
                        {
                            nsPerTenant = new Dictionary<string, NotificationSettingViewModel>();
                            NotificationsSettingsForAllTenants.Add(ns.TenantId, nsPerTenant);
                        }

                        if (!nsPerTenant.ContainsKey(ns.EventId)) // Default or invalid EventIds won't override EventIds which are in settings
                            nsPerTenant.Add(ns.EventId, ns);
                    }
                }
            }
        }

        void ISettingsModule.Save(XDocument settings, bool invokedOnTimer)
        {
            // When called from the timer, nothing is written and any existing notifications
            // element stays as it is.
            if (invokedOnTimer) // Kill-switch.
                return;

            var notificationsE = new XElement("notifications");

            lock (NotificationsSettingsForAllTenants)
            {
                // Written tenant by tenant, then event by event, in the order the dictionaries
                // enumerate.
                foreach (var nsPerTenant in NotificationsSettingsForAllTenants.Values)
                    foreach (var ns in nsPerTenant.Values)
                        notificationsE.Add(ns.ToXml());
            }

            // The old element is removed together with the whitespace after it, then the freshly
            // built one is appended at the end of the root, taking its place.
            var removeNotificationsE = settings.Root.Element("notifications");
            if (removeNotificationsE != null)
                SeldaLix.XmlHelper.RemoveWithNextWhitespace(removeNotificationsE);

            settings.Root.Add(notificationsE);
        }


        /// <summary>
        /// Uses the default tenant's ("") template with the expiring tenant's own addresses, split
        /// on commas only. No flag is kept, so each call sends again.
        /// </summary>
        public void OnTenantAccountExpired(TenantViewModel tenant)
        {
            if (string.IsNullOrEmpty(tenant.EmailsCsv))
                return;

            try
            {
                var n = GetEnabledNotificationSetting("", "tenant - registration expired");
                if (n != null)
                {
                    var emailsArray = tenant.EmailsCsv.Split(new[] { ',' });

                    foreach (var email in emailsArray)
                    {
                        var del = MailSender.GetSendDelegate();
                        del.BeginInvoke(null, false, new MailSender.Parameters(
                            email,
                            OnTenantAccountExpired_ProcessTemplateString(n.SubjectTemplateString, tenant),
                            OnTenantAccountExpired_ProcessTemplateString(n.TemplateString, tenant),
                            (exc) =>
                            {
                                if (exc != null)
                                    MainViewModel.Instance.OnException(exc);
                            }
                        )
                        { IsBodyHtml = false, CC = n.OptionalCcEmail }, del.EndInvoke, null);
                    }
                }
            }
            catch (Exception exc)
            {
                Logs.OnException(exc);
            }
        }

        private string OnTenantAccountExpired_ProcessTemplateString(string str, TenantViewModel tenant)
        {
            // Only the [tenantId] placeholder is replaced.
            return str.Replace("[tenantId]", tenant.TenantId);
        }
        /// <summary>
        /// Limits this notice to one sending day per tenant through
        /// Notification_TenantExpirySoon_SentDate.
        /// </summary>
        public void OnTenantAccountIsAboutToExpire(TenantViewModel tenant, int daysRemaining)
        {
            if (string.IsNullOrEmpty(tenant.EmailsCsv))
                return;

            try
            {
                var n = GetEnabledNotificationSetting("", "tenant - registration expiry soon");
                if (n != null)
                {
                    var emailsArray = tenant.EmailsCsv.Split(new[] { ',' });

                    // Computed once before the loop, so within one call every address gets the
                    // mail, while a later call on the same day sends nothing.
                    var sentToday = tenant.Notification_TenantExpirySoon_SentDate != null && tenant.Notification_TenantExpirySoon_SentDate.Value == MainViewModel.Instance.DateTimeNowNonInterrupted.Date;

                    foreach (var email in emailsArray)
                    {
                        if (sentToday)
                            continue;

                        // The default threshold is 3 days: daysRemaining 2 sends, while 5 sends
                        // nothing and leaves the sent date unchanged.
                        if (daysRemaining <= n.Threshold.GetValueOrDefault(3))
                        {
                            tenant.Notification_TenantExpirySoon_SentDate = MainViewModel.Instance.DateTimeNowNonInterrupted.Date;
                            // The sent date is recorded and reported through OnTenantEdited before
                            // mailing, once for each address.
                            MainViewModel.Instance.Tenants.OnTenantEdited(tenant, false);

                            var del = MailSender.GetSendDelegate();
                            del.BeginInvoke(null, false, new MailSender.Parameters(
                                email,
                                OnTenantAccountIsAboutToExpire_ProcessTemplateString(n.SubjectTemplateString, tenant, daysRemaining),
                                OnTenantAccountIsAboutToExpire_ProcessTemplateString(n.TemplateString, tenant, daysRemaining),
                                (exc) =>
                                {
                                    if (exc != null)
                                        MainViewModel.Instance.OnException(exc);
                                }
                            )
                            { IsBodyHtml = false, CC = n.OptionalCcEmail }, del.EndInvoke, null);
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                Logs.OnException(exc);
            }
        }

        private string OnTenantAccountIsAboutToExpire_ProcessTemplateString(string str, TenantViewModel tenant, int daysRemaining)
        {
            // Replaces [tenantId] first and then [daysRemaining], the latter formatted with
            // int.ToString.
            return str.Replace("[tenantId]", tenant.TenantId).Replace("[daysRemaining]", daysRemaining.ToString());
        }

        /// <summary>
        /// ASR arrives as a fraction and is scaled by 100 before it is compared with percentage
        /// thresholds. With the defaults, 0.08 gives 8, which is below 10 and sets the flag; while
        /// the flag is set, 0.15 changes nothing and 0.25 (25 &gt; 20) clears it.
        /// </summary>
        public void OnOriginatorAsrUpdated(OriginatorViewModel originator, double asr)
        {
            // Mails go to the owning tenant's addresses, and the setting is looked up under that
            // tenant's id.
            var tenantEmailsCsv = originator.Tenant.EmailsCsv;

            if (!originator.LowAsrNotificationAlerted)
            {
                var n = GetEnabledNotificationSetting(originator.TenantId, "originator - low ASR");

                double t = 10;
                if (n != null)
                    if (n.Threshold.HasValue)
                        t = n.Threshold.Value;

                // Unlike the timer rules, the flag is set even when the setting is disabled or
                // missing, using the default 10; only the mail depends on the setting.
                if (asr * 100 < t)
                {
                    originator.LowAsrNotificationAlerted = true;

                    if (n != null && !string.IsNullOrEmpty(tenantEmailsCsv))
                        OnOriginatorTerminator_AsrAcdXxx_SendEmail(tenantEmailsCsv, n, t, originator.OriginatorId, null);
                }
            }
            else
            {
                var n = GetEnabledNotificationSetting(originator.TenantId, "originator - low ASR - back to normal");

                double t = 20;
                if (n != null)
                    if (n.Threshold.HasValue)
                        t = n.Threshold.Value;

                if (asr * 100 > t)
                {
                    originator.LowAsrNotificationAlerted = false;

                    if (n != null && !string.IsNullOrEmpty(tenantEmailsCsv))
                        OnOriginatorTerminator_AsrAcdXxx_SendEmail(tenantEmailsCsv, n, t, originator.OriginatorId, null);
                }
            }
        }

        /// <summary>
        /// ACD is compared without scaling, with defaults of 1 and 1.5: 0.8 sets the flag, 1.2 then
        /// leaves it set, and 1.6 clears it. As with ASR, the flag changes whether or not the
        /// setting is enabled.
        /// </summary>
        public void OnOriginatorAcdUpdated(OriginatorViewModel originator, double acd)
        {
            var tenantEmailsCsv = originator.Tenant.EmailsCsv;

            if (!originator.LowAcdNotificationAlerted)
            {
                var n = GetEnabledNotificationSetting(originator.TenantId, "originator - low ACD");

                double t = 1;
                if (n != null)
                    if (n.Threshold.HasValue)
                        t = n.Threshold.Value;

                if (acd < t)
                {
                    originator.LowAcdNotificationAlerted = true;

                    if (n != null && !string.IsNullOrEmpty(tenantEmailsCsv))
                        OnOriginatorTerminator_AsrAcdXxx_SendEmail(tenantEmailsCsv, n, t, originator.OriginatorId, null);
                }
            }
            else
            {
                var n = GetEnabledNotificationSetting(originator.TenantId, "originator - low ACD - back to normal");

                double t = 1.5;
                if (n != null)
                    if (n.Threshold.HasValue)
                        t = n.Threshold.Value;

                if (acd > t)
                {
                    originator.LowAcdNotificationAlerted = false;

                    if (n != null && !string.IsNullOrEmpty(tenantEmailsCsv))
                        OnOriginatorTerminator_AsrAcdXxx_SendEmail(tenantEmailsCsv, n, t, originator.OriginatorId, null);
                }
            }
        }

        /// <summary>
        /// Same rule as originator ASR, with the state kept on the terminator. The terminator id
        /// fills its placeholder and [originatorId] is removed.
        /// </summary>
        public void OnTerminatorAsrUpdated(TerminatorViewModel terminator, double asr)
        {
            var tenantEmailsCsv = terminator.Tenant.EmailsCsv;

            if (!terminator.LowAsrNotificationAlerted)
            {
                var n = GetEnabledNotificationSetting(terminator.TenantId, "terminator - low ASR");

                double t = 10;
                if (n != null)
                    if (n.Threshold.HasValue)
                        t = n.Threshold.Value;

                if (asr * 100 < t)
                {
                    terminator.LowAsrNotificationAlerted = true;

                    if (n != null && !string.IsNullOrEmpty(tenantEmailsCsv))
                        OnOriginatorTerminator_AsrAcdXxx_SendEmail(tenantEmailsCsv, n, t, null, terminator.TerminatorId);
                }
            }
            else
            {
                var n = GetEnabledNotificationSetting(terminator.TenantId, "terminator - low ASR - back to normal");

                double t = 20;
                if (n != null)
                    if (n.Threshold.HasValue)
                        t = n.Threshold.Value;

                if (asr * 100 > t)
                {
                    terminator.LowAsrNotificationAlerted = false;

                    if (n != null && !string.IsNullOrEmpty(tenantEmailsCsv))
                        OnOriginatorTerminator_AsrAcdXxx_SendEmail(tenantEmailsCsv, n, t, null, terminator.TerminatorId);
                }
            }
        }

        /// <summary>
        /// Same rule as originator ACD, with the state kept on the terminator, whose id goes into
        /// the template.
        /// </summary>
        public void OnTerminatorAcdUpdated(TerminatorViewModel terminator, double acd)
        {
            var tenantEmailsCsv = terminator.Tenant.EmailsCsv;

            if (!terminator.LowAcdNotificationAlerted)
            {
                var n = GetEnabledNotificationSetting(terminator.TenantId, "terminator - low ACD");

                double t = 1;
                if (n != null)
                    if (n.Threshold.HasValue)
                        t = n.Threshold.Value;

                if (acd < t)
                {
                    terminator.LowAcdNotificationAlerted = true;

                    if (n != null && !string.IsNullOrEmpty(tenantEmailsCsv))
                        OnOriginatorTerminator_AsrAcdXxx_SendEmail(tenantEmailsCsv, n, t, null, terminator.TerminatorId);
                }
            }
            else
            {
                var n = GetEnabledNotificationSetting(terminator.TenantId, "terminator - low ACD - back to normal");

                double t = 1.5;
                if (n != null)
                    if (n.Threshold.HasValue)
                        t = n.Threshold.Value;

                if (acd > t)
                {
                    terminator.LowAcdNotificationAlerted = false;

                    if (n != null && !string.IsNullOrEmpty(tenantEmailsCsv))
                        OnOriginatorTerminator_AsrAcdXxx_SendEmail(tenantEmailsCsv, n, t, null, terminator.TerminatorId);
                }
            }
        }

        /// <summary>
        /// A one-off notice with no flag: each call sends to the originator's own Email, which is
        /// split on commas. Because no threshold is passed, [threshold] becomes empty.
        /// </summary>
        public void OnOriginatorDisabledOnTimeout(OriginatorViewModel originator)
        {
            var email = originator.Email;

            if (!string.IsNullOrEmpty(email))
            {
                var n = GetEnabledNotificationSetting(originator.TenantId, "originator - disabled on timeout");
                if (n != null)
                {
                    OnOriginatorTerminator_AsrAcdXxx_SendEmail(email, n, null, originator.OriginatorId, null);
                }
            }
        }

        /// <summary>
        /// Same pattern as the timeout notice, for the out-of-credit event.
        /// </summary>
        public void OnOriginatorOutOfBalance(OriginatorViewModel originator)
        {
            var email = originator.Email;

            if (!string.IsNullOrEmpty(email))
            {
                var n = GetEnabledNotificationSetting(originator.TenantId, "originator - balance out of credit");
                if (n != null)
                {
                    OnOriginatorTerminator_AsrAcdXxx_SendEmail(email, n, null, originator.OriginatorId, null);
                }
            }
        }

        /// <summary>
        /// Same pattern again, for the low-balance event.
        /// </summary>
        public void OnOriginatorLowBalance(OriginatorViewModel originator)
        {
            var email = originator.Email;

            if (!string.IsNullOrEmpty(email))
            {
                var n = GetEnabledNotificationSetting(originator.TenantId, "originator - balance is low");
                if (n != null)
                {
                    OnOriginatorTerminator_AsrAcdXxx_SendEmail(email, n, null, originator.OriginatorId, null);
                }
            }
        }

        /// <summary>
        /// Splits on commas only, unlike OnXXX_SendEmail, which also splits on semicolons. Each
        /// address gets its own asynchronous send.
        /// </summary>
        private void OnOriginatorTerminator_AsrAcdXxx_SendEmail(string tenantEmailsCsv, NotificationSettingViewModel n, double? threshold, string originatorId, string terminatorId)
        {
            if (string.IsNullOrEmpty(tenantEmailsCsv))
                return;

            var emailsArray = tenantEmailsCsv.Split(new[] { ',' });

            foreach (var email in emailsArray)
            {
                var del = MailSender.GetSendDelegate();
                del.BeginInvoke(null, false, new MailSender.Parameters(
                    email,
                    OnOriginatorTerminator_AsrAcd_ProcessTemplateString(n.SubjectTemplateString, threshold, originatorId, terminatorId),
                    OnOriginatorTerminator_AsrAcd_ProcessTemplateString(n.TemplateString, threshold, originatorId, terminatorId),
                    (exc) =>
                    {
                        if (exc != null)
                            MainViewModel.Instance.OnException(exc);
                    }
                )
                { IsBodyHtml = false, CC = n.OptionalCcEmail }, del.EndInvoke, null);
            }
        }

        private string OnOriginatorTerminator_AsrAcd_ProcessTemplateString(string str, double? threshold, string originatorId, string terminatorId)
        {
            // A null threshold becomes an empty string, and a null id removes its placeholder,
            // because string.Replace with a null new value deletes the match. For example,
            // "[originatorId] ASR below [threshold] [terminatorId]" with 10 and "o1" gives "o1 ASR
            // below 10 " for an originator.
            return str.Replace("[threshold]", threshold.HasValue ? threshold.ToString() : "").Replace("[originatorId]", originatorId).Replace("[terminatorId]", terminatorId);
        }

        private string ProcessTemplateString(string str, double threshold)
        {
            // Only [threshold] is replaced, using double.ToString.
            return str.Replace("[threshold]", threshold.ToString());
        }

        /// <summary>
        /// Drops every setting for the tenant and saves only when the tenant had an entry.
        /// </summary>
        internal void RemoveNotifications(string tenantId)
        {
            WebThreadContext.AssertWriteAccessForWebAPI();

            if (NotificationsSettingsForAllTenants.Remove(tenantId))
                StaticObjects.InvokeSaveSettingsModule(this);
        }
    }
}
