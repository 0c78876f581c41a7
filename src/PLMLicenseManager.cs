/*
 * Answers license questions for the application server by calling a licensing service over a WCF
 * net.tcp channel, and turns the number of days left on that license into expiry notices. The
 * constructor opens a channel factory and creates one channel that every query method shares, and
 * Dispose closes the factory. CheckLicenseExpiration sorts the days into Warning, Critical or
 * Expired using two site settings. It then either writes event-log entries or, when notification
 * email is enabled, passes the level to SendExpirationNotificationEmail. That method records the
 * last emailed level in GenericCache and in SiteState, and skips the email when the current level
 * is already recorded.
 */
using System;
using System.Linq;
using Lanrator.Security.LM.Interfaces;
using System.ServiceModel;
using Microsoft.Practices.EnterpriseLibrary.Caching;
using Lanrator.Data;
using System.Data;

namespace Lanrator.Security.RBAC.Services
{
    public class PLMLicenseManager : ILicenseManager, IDisposable
    {
        #region Private Members and Enumerations

        /// <summary>
        /// Levels of expiry notice, ordered by urgency. Their implicit values 0 to 3 are what
        /// SetExpirationNotificationEmailStatus writes to SiteState.LicExpNotificationState and
        /// what SendExpirationNotificationEmail converts back, so reordering or inserting members
        /// changes the meaning of values already stored.
        /// </summary>
        private enum ExpirationNotificationType
        {
            None,
            Warning,
            Critical,
            Expired
        }

        /// <summary>
        /// Outcome of ValidateExpirationNotificationEmailConfiguration; only the first failing
        /// check is reported, and each value other than None selects a detail message for the event
        /// log.
        /// </summary>
        private enum EmailConfigurationErrorType
        {
            None,
            SiteMissing,
            TransportMissing,
            InvalidConfig
        }

        /// <summary>
        /// Feature names passed to the licensing service: kAppServerName for the server license and
        /// its expiry days, kConcurrentUsersName for the user count.
        /// </summary>
        const string kAppServerName = "application_server";
        const string kAppServerVersion = "7.0";
        const string kConcurrentUsersName = "concurrentusers";
        const string kLMSvcAddress = "net.tcp://localhost:2889/LMInitializerSvc";

        /// <summary>
        /// mLMInitializerSvc is created from this factory in the constructor and is the channel
        /// every query uses; Dispose closes only the factory and leaves that field set.
        /// </summary>
        ChannelFactory<ILMInitializerService> mLMServiceProxy = null;
        ILMInitializerService mLMInitializerSvc = null;

        #endregion

        #region Constructors

  
        /// <summary>
        /// Builds the factory with a default NetTcpBinding for kLMSvcAddress, opens it and creates
        /// the single proxy channel; an exception from Open or CreateChannel escapes to the caller
        /// and no instance is returned.
        /// </summary>
        public PLMLicenseManager()
        {
            NetTcpBinding binding = new NetTcpBinding();
            EndpointAddress address = new EndpointAddress(kLMSvcAddress);
 
            mLMServiceProxy = new ChannelFactory<ILMInitializerService>(binding, address);
            mLMServiceProxy.Open();
            mLMInitializerSvc = mLMServiceProxy.CreateChannel();
        }

        #endregion

        #region IDisposable Members

        /// <summary>
        /// Closes the factory once and clears the field, so a later call, such as the finalizer
        /// running after an explicit Dispose, finds null and does nothing; any error from Close is
        /// swallowed.
        /// </summary>
        public void Dispose()
        {
            try
            {
                if (mLMServiceProxy != null)
                {
                    mLMServiceProxy.Close();
                    mLMServiceProxy = null;
                }
            }
            catch (Exception)
            {
            }            
        }


        ~PLMLicenseManager()
        {
            Dispose();
        }

        #endregion

        #region ILicenseManager Members

        public bool RequestServerLicense()
        {
            // RequestServerLicense and RefreshServerLicense make the same call and return the same
            // answer: whether the application server feature is licensed.
            return mLMInitializerSvc.IsFeatureLicensed(kAppServerName);
        }

        public bool RefreshServerLicense()
        {
            return mLMInitializerSvc.IsFeatureLicensed(kAppServerName);

        }

        public bool ReleaseServerLicense()
        {
            // No service call is made and success is always reported, so ReleaseLicense in
            // SecurityServiceRunner can only fail here through an exception.
            return (true);
        }

        public int GetConcurrentUsersCount()
        {
            return mLMInitializerSvc.GetLicenseCount(kConcurrentUsersName);
        }

        public long GetServerExpirationDays()
        {
            return mLMInitializerSvc.GetLicenseExpirationDays(kAppServerName);
        }

       
        #endregion

        #region Expiry Notification

        /// <summary>
        /// A negative count is Expired. Otherwise LicExpCriticalWarningDays and
        /// LicExpEarlyWarningDays (both default 0) are read and Critical is tested first: with
        /// early 30 and critical 7, 5 days gives Critical, 20 gives Warning and 45 gives None. With
        /// both defaults only 0 days yields a notice, Critical. An Expired result throws only after
        /// the notification step, so the log entry or email happens before the caller sees the
        /// exception.
        /// </summary>
        public void CheckLicenseExpiration(long expiryDays)
        {
            string errorMsg = string.Empty;
            PLMLicenseManager.ExpirationNotificationType notificationType = ExpirationNotificationType.None;
            if (expiryDays < 0)
            {
                notificationType = PLMLicenseManager.ExpirationNotificationType.Expired;
                errorMsg = "License for application_server is expired, contact your licensing administrator";
            }

            if (notificationType == PLMLicenseManager.ExpirationNotificationType.None)
            {
                // Int32.Parse throws FormatException for a non-numeric setting and
                // OverflowException for one outside int range, and either propagates out of this
                // method.
                int expEarlyWarningDaysCount = Int32.Parse(Lanrator.Data.SiteConfig.GetValue("LicExpEarlyWarningDays", "0"));
                int expCriticalWarningDaysCount = Int32.Parse(Lanrator.Data.SiteConfig.GetValue("LicExpCriticalWarningDays", "0"));

                if (expiryDays <= expCriticalWarningDaysCount)
                {
                    notificationType = PLMLicenseManager.ExpirationNotificationType.Critical;
                }
                else if (expiryDays <= expEarlyWarningDaysCount)
                {
                    notificationType = PLMLicenseManager.ExpirationNotificationType.Warning;
                }
            }

            if (notificationType != PLMLicenseManager.ExpirationNotificationType.None)
            {
                // Without email, event-log entries depend only on the exact day count, not on the
                // configured thresholds: 1 or 5 days writes with the third argument true, 10 or 30
                // days writes with it false, and any other count, including every negative one,
                // writes nothing. A Warning at 12 days, for example, is silent.
                bool bEmailEnabled = this.IsExpirationNotificationEmailEnabled();
                if (!bEmailEnabled)
                {

                    bool bLogEvent = false, bCreateEvent = false;
                    if (expiryDays <= 5)
                    {
                        if (expiryDays == 1 || expiryDays == 5)
                        {
                            bLogEvent = bCreateEvent = true;
                        }

                    }
                    else
                    {
                        if (expiryDays == 10 || expiryDays == 30)
                        {
                            bCreateEvent = true;
                        }
                    }

                    if (bCreateEvent)
                    {
                        Util.WriteEventLog("Lanrator Security Server", string.Format("License for the Lanrator Enterprise Platform Application Server expires in {0} days.", expiryDays), bLogEvent);
                    }

                }
                else
                {
                    this.SendExpirationNotificationEmail(expiryDays, notificationType);
                }
            }
            else
            {
                // With no notice due, SiteState is reset to None (0), so the stored level no
                // longer matches any later Warning, Critical or Expired level.
                this.SetExpirationNotificationEmailStatus(PLMLicenseManager.ExpirationNotificationType.None);
            }

            if (notificationType == PLMLicenseManager.ExpirationNotificationType.Expired)
            {
                throw new System.Exception(errorMsg);
            }
        }

        private void SendExpirationNotificationEmail(long numberOfDaysRemaining, PLMLicenseManager.ExpirationNotificationType notificationType)
        {
            if (this.IsExpirationNotificationEmailEnabled())
            {
                CacheManager oGenericCache = CacheFactory.GetCacheManager("GenericCache");
                string strNotificationStateKey = null;
                string messageSubject = "License Expiration Warning";
                string messageBody = string.Format("License for the Lanrator Enterprise Platform Application Server expires in {0} days!", numberOfDaysRemaining);
                // Each level selects its own cache key and subject, and only Expired replaces the
                // body. A None level would leave the key null, but CheckLicenseExpiration never
                // passes None.
                switch (notificationType)
                {
                    case PLMLicenseManager.ExpirationNotificationType.Warning:
                        strNotificationStateKey = "LicExpWarningEmailSent";
                        messageSubject = "License Expiration - Early Warning";
                        break;
                    case PLMLicenseManager.ExpirationNotificationType.Critical:
                        strNotificationStateKey = "LicExpCriticalEmailSent";
                        messageSubject = "License Expiration - Critical Warning";
                        break;
                    case PLMLicenseManager.ExpirationNotificationType.Expired:
                        strNotificationStateKey = "LicExpirationEmailSent";
                        messageSubject = "License Expiration";
                        messageBody = "License for the Lanrator Enterprise Platform Application Server has expired, please contact your licensing administrator!";
                        break;
                }
                bool bEmailAlreadySent = false;
                // A cached flag takes precedence over the database. Otherwise SiteState is read;
                // if its first row holds the same level as notificationType, the email counts as
                // sent and the flag is cached so later calls skip the query. Only the last emailed
                // level is stored, so moving from Warning (1 in the database) to Critical (2) does
                // not match and queues a new email.
                if (oGenericCache.Contains(strNotificationStateKey))
                    bEmailAlreadySent = (bool)oGenericCache.GetData(strNotificationStateKey);
                else
                {
                    try
                    {
                        System.Data.DataTable dt = DataAccessComponentBase.DBSelectAdhoc("Select LicExpNotificationState from SiteState");
                        // On an empty SiteState table Rows[0] throws; that and any other read
                        // error is rethrown as a plain Exception carrying only the original
                        // message.
                        object notificationStateVal = dt.Rows[0][0];
                        if (notificationStateVal != null && !(notificationStateVal is DBNull))
                        {
                            PLMLicenseManager.ExpirationNotificationType notificationStateFromDB = (PLMLicenseManager.ExpirationNotificationType)System.Convert.ToInt32(notificationStateVal);
                            if (notificationType == notificationStateFromDB)
                            {
                                bEmailAlreadySent = true;
                                oGenericCache.Add(strNotificationStateKey, true);
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        throw new System.Exception("Error while reading the License Expiration Notification Status from the database, Message: " + e.Message);
                    }
                }

                if (!bEmailAlreadySent)
                {
                    // Validation also stores the recipients, transport and sender in GenericCache,
                    // which is where the lines below read them from, so it must run first.
                    PLMLicenseManager.EmailConfigurationErrorType errorType = this.ValidateExpirationNotificationEmailConfiguration();

                    if (errorType == PLMLicenseManager.EmailConfigurationErrorType.None)
                    {
                        string strSMTPTransport = oGenericCache.GetData("DefaultSMTPTransport").ToString();
                        string strSender = oGenericCache.GetData("LicExpEmailSender").ToString();
                        string strRecipients = oGenericCache.GetData("LicExpEmailRecipients").ToString();
                        if (strSMTPTransport != null && strSMTPTransport.Length > 0)
                        {
                            (new EmailQueue() { SMTPTransportId = strSMTPTransport, Sender = strSender, Recipients = strRecipients, Subject = messageSubject, MessageBody = messageBody, MessageFormat = Lanrator.Data.EmailQueue.EMailFormatEnum.Text }).DBInsert();
                        }
                        // The level is marked as sent in the cache and in SiteState as soon as the
                        // queue row is inserted.
                        oGenericCache.Add(strNotificationStateKey, true);
                        this.SetExpirationNotificationEmailStatus(notificationType);
                    }
                    else
                    {
                        // With a bad configuration nothing is marked as sent, so every later check
                        // at this level logs the notice again; the third argument is true only for
                        // Expired, while the detail entry below always passes true.
                        bool bCreateError = notificationType == PLMLicenseManager.ExpirationNotificationType.Expired;
                        Util.WriteEventLog("Lanrator Security Server", messageBody, bCreateError);

                        string strDetails = null;
                        switch (errorType)
                        {
                            case PLMLicenseManager.EmailConfigurationErrorType.SiteMissing:
                                strDetails = string.Format("License Expiration Notification Configuration Error - Site instance is missing");

                                break;
                            case PLMLicenseManager.EmailConfigurationErrorType.TransportMissing:
                                strDetails = string.Format("License Expiration Notification Configuration Error - EmailTransport is missing in the Site configuration");
                                break;
                            case PLMLicenseManager.EmailConfigurationErrorType.InvalidConfig:
                                strDetails = string.Format("License Expiration Notification Configuration Error - Invalid Configuration");
                                break;
                        }

                        if (strDetails != null)
                        {
                            Util.WriteEventLog("Lanrator Security Server", strDetails, true);
                        }
                    }
                }
            }
        }

        private void SetExpirationNotificationEmailStatus(PLMLicenseManager.ExpirationNotificationType notificationType)
        {
            try
            {
                // There is no WHERE clause, so every SiteState row gets the same level; the read
                // side looks only at the first row.
                string strCommand = string.Format("UPDATE SiteState SET LicExpNotificationState = {0}", ((int)notificationType).ToString());
                DataAccessComponentBase.DBExecAdhoc(null, strCommand);
            }
            catch (Exception e)
            {
                throw new System.Exception("Error while writing the License Expiration Notification Status to the database, Message: " + e.Message);
            }
        }

        private bool IsExpirationNotificationEmailEnabled()
        {
            bool bRetVal = false;
            // Only an exact, case-sensitive "Y" enables email; a missing setting defaults to "N".
            if (Lanrator.Data.SiteConfig.GetValue("LicExpNotificationsEnabled", "N") == "Y")
                bRetVal = true;
            return bRetVal;
        }

        /// <summary>
        /// Checks the settings in a fixed order, recipients, then transport, then sender, stops at
        /// the first failure and caches each value found. Recipients are read from site
        /// configuration on every call, while transport and sender come from GenericCache when
        /// already present.
        /// </summary>
        private PLMLicenseManager.EmailConfigurationErrorType ValidateExpirationNotificationEmailConfiguration()
        {
            PLMLicenseManager.EmailConfigurationErrorType retVal = PLMLicenseManager.EmailConfigurationErrorType.None;

            CacheManager gCache = CacheFactory.GetCacheManager("GenericCache");
            string strRecipients = Lanrator.Data.SiteConfig.GetValue("LicExpEmailRecipients", "");
            if (strRecipients == null || strRecipients.Length == 0)
            {
                retVal = PLMLicenseManager.EmailConfigurationErrorType.InvalidConfig;
            }

            if (retVal == PLMLicenseManager.EmailConfigurationErrorType.None)
            {
                gCache.Add("LicExpEmailRecipients", strRecipients);
                string strSMTPTransport = null;
                if (gCache.Contains("DefaultSMTPTransport"))
                    strSMTPTransport = gCache.GetData("DefaultSMTPTransport").ToString();
                else
                {
                    // The transport comes from the Site row whose SiteName matches, with LIKE, the
                    // SiteId value in InsiteSiteInfo; no row means SiteMissing.
                    System.Data.DataTable dtTransports = DataAccessComponentBase.DBSelectAdhoc("Select EMailTransportId from Site Where SiteName LIKE (Select TValue From InsiteSiteInfo Where TName = 'SiteId')");
                    if (dtTransports.Rows.Count > 0)
                    {
                        object oSiteSMTPTransport = dtTransports.Rows[0][0];
                        // A NULL column arrives as DBNull rather than null, so this test passes
                        // and ToString yields an empty string. That empty string is cached, and
                        // the transport check below reports TransportMissing, also on later calls
                        // served from the cache.
                        if (oSiteSMTPTransport != null)
                        {
                            strSMTPTransport = oSiteSMTPTransport.ToString();
                            gCache.Add("DefaultSMTPTransport", strSMTPTransport);
                        }
                    }
                    else
                    {
                        retVal = PLMLicenseManager.EmailConfigurationErrorType.SiteMissing;
                    }
                }

                if (retVal == PLMLicenseManager.EmailConfigurationErrorType.None)
                {
                    if (strSMTPTransport == null || strSMTPTransport.Length == 0)
                    {
                        retVal = PLMLicenseManager.EmailConfigurationErrorType.TransportMissing;
                    }
                    else
                    {
                        string strSender = null;
                        if (gCache.Contains("LicExpEmailSender"))
                            strSender = gCache.GetData("LicExpEmailSender").ToString();
                        else
                        {
                            strSender = Lanrator.Data.SiteConfig.GetValue("LicExpEmailSender", "");
                            if (strSender == null || strSender.Length == 0)
                            {
                                retVal = PLMLicenseManager.EmailConfigurationErrorType.InvalidConfig;
                            }
                            else
                            {
                                gCache.Add("LicExpEmailSender", strSender);
                            }
                        }
                    }
                }
            }

            return retVal;
        }
        #endregion
    }
}
