/*
 * Creates EWS clients signed in with an OAuth token for an impersonating account, retrying on
 * transient errors, and wraps them in a manager that works on one mailbox. GetInstance builds the
 * client first and returns a manager only if that succeeds. The _CreateEWSClient override reuses
 * the stored impersonation address so the base class can build the client again with the same
 * login. The number of tries comes from varglobal.maxAttempts, and each try fetches a fresh token
 * and service URL.
 */
using Aspose.Email.Clients.Exchange.WebService;
using Aspose.Email.Clients.Exchange;
using Dorletia.OnedriveModule.Managers.PlatformManagers;
using System;
using System.Linq;
using System.IO;
using System.Threading;
using Aspose.Email.Clients;


namespace Dorletia.OnedriveModule.Model
{
    public class Exchange365Manager_EWS : ExchangeEWSManager
    {
        /// <summary>
        /// Account whose token is used to sign in, kept so a rebuilt client uses the same login as
        /// the first one.
        /// </summary>
        protected string emailForImpersonate;

        #region Get Instance and Client
        /// <summary>
        /// Callers must check for null, which is returned instead of a manager when no client could
        /// be created.
        /// </summary>
        public static Exchange365Manager_EWS GetInstance(string emailForImpersonate, string emailToBackup, string taskName)
        {
            var ews = _GetEWSClient(emailForImpersonate, emailToBackup, taskName);
            if (ews == null) return null;
            else return new Exchange365Manager_EWS(ews, emailForImpersonate, emailToBackup, taskName);
        }
        private Exchange365Manager_EWS(IEWSClient ews, string emailForImpersonate, string emailToBackup, string taskName) : base(ews, emailToBackup, taskName)
        {
            this.emailForImpersonate = emailForImpersonate;
        }
        protected override IEWSClient _CreateEWSClient() {
            return _GetEWSClient(emailForImpersonate, emailToBackup, this.clientName);
        }

        private static IEWSClient _GetEWSClient(string emailForImpersonate, string emailToBackup, string taskName) {
            IEWSClient result;

            // Each attempt gets a new token, so a retry after a throttling wait does not reuse the
            // token from the failed attempt.
            for (var attempt = 1; attempt <= varglobal.maxAttempts; attempt++)
            {
                string accessToken = varglobal.loginManager.GetTokenWithCertificate(false);
                // A missing token ends all attempts at once rather than retrying.
                if (accessToken.IsNullOrEmpty()) return null;
                var tokenCredential = new Aspose.Email.Clients.OAuthNetworkCredential(emailForImpersonate, accessToken);
                string urlImpersonate = Utility.GetServiceUrlFromMicrosoftAuthentication();

                try
                {
                    result = Utils.CreateWaitingTimer(() => EWSClient.GetEWSClient(urlImpersonate, tokenCredential), nameof(_GetEWSClient),
                        "Creating client for " + emailToBackup + " with impersonation " + emailForImpersonate, taskName);

                    // Impersonation is set only when the two addresses differ, and it is set to
                    // emailForImpersonate, the same account that signed in.
                    if (emailForImpersonate != emailToBackup)
                        result.ImpersonateUser(ItemChoice.PrimarySmtpAddress, emailForImpersonate);

                    result.Timeout = 300000;

                    return result;       
                }
                catch (Exception x)
                {
                    var errorString = x.logMessage();
                    SingleTaskManager.WriteLog(taskName, LogType.ERROR, string.Format("Attempt : {0}\n{1}", attempt, errorString));
                    // Throttling and connection errors wait before the next attempt; exceptions
                    // matching no branch retry immediately.
                    if (ExceptionMessages.CheckMessage(errorString, ExceptionMessages.concurrentOperation))
                    {
                        //thrlotted by Microsoft

                        SingleTaskManager.WriteLog(taskName, LogType.WARNING, "Thrlottling. I wait 15 s ...");
                        Utils.Wait(15 * 1000);
                    }
                    else if (ExceptionMessages.CheckMessage(errorString, ExceptionMessages.noConnection)) {
                        SingleTaskManager.WriteLog(taskName, LogType.WARNING, "No internet connection. I wait 10 s ...");
                        Utils.Wait(10 * 1000);
                    }
                    else if (x.Message.Contains("SMTP"))
                    {
                        result = null;
                        break;
                    }
                    else if (x.HResult == -2147024864)
                    {
                        //Some process is using this file ....
                        Utils.Wait(1 * 1000);
                    }
                    else if (x.Message.Contains("The primary SMTP address must be specified when referencing a mailbox.")){
                        result = null;
                        break;
                    }
                }
            }           
            // Reached when every attempt failed or a permanent error broke out of the loop.
            return null;
        }

        #endregion


    }
}
