/*
 * Builds an EWS client for an on-premises Exchange server by trying several credential forms in
 * turn, and wraps the first client that connects in a manager. GetInstance creates that client
 * before construction and returns null when none works. The stored credentials let
 * _CreateEWSClient rebuild a client by repeating the same attempts. When the mailbox to back up
 * differs from the login email, the client impersonates that mailbox by primary SMTP address.
 */
using Aspose.Email.Clients.Exchange.WebService;
using Dorletia.OnedriveModule;
using Dorletia.OnedriveModule.Managers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace Dorletia.OnedriveModule.Managers.PlatformManagers
{
    public class ExchangeOnPremisesManager : ExchangeEWSManager
    {
        /// <summary>
        /// These four values are kept only so _CreateEWSClient can repeat the same connection
        /// attempts later.
        /// </summary>
        protected string email;
        protected string password;
        protected string domain;
        protected string url;
        public static ExchangeOnPremisesManager GetInstance(string email, string password, string domain, string url,string emailToBackup, string taskName)
        {
            IEWSClient client = _GetEWSClient(email, password, domain, url, emailToBackup, taskName);
            // Null means every credential form failed, so callers get null rather than an
            // exception.
            if (client == null) return null;
            return new ExchangeOnPremisesManager(email, password, domain, url, client,emailToBackup, taskName);
        }
        private ExchangeOnPremisesManager(string email, string password, string domain, string url, IEWSClient ews, string emailToBackup, string taskName) : base (ews, emailToBackup,taskName)
        {
            this.email = email;
            this.password = password;
            this.domain = domain;
            this.url = url;
        }
        protected override IEWSClient _CreateEWSClient()
        {
            return _GetEWSClient(email, password, domain, url,emailToBackup,clientName);
        }
        private static IEWSClient _GetEWSClient(string email, string password, string domain, string url, string emailToBackup, string taskName)
        {
            try
            {
                // The first form that succeeds wins; for "user@host" the last two forms log in as
                // "user", with and without the domain.
                List<NetworkCredential> networkCredentials = new List<NetworkCredential>()
                {
                    new NetworkCredential(email, password),
                    new NetworkCredential(email, password, domain),
                    new NetworkCredential(email.GetBefore("@"), password),
                    new NetworkCredential(email.GetBefore("@"), password, domain)
                };
                foreach (NetworkCredential credential in networkCredentials)
                {
                    try
                    {
                        // The Exchange version is fixed here for every attempt.
                        IEWSClient client = EWSClient.GetEWSClient(ExchangeVersion.Exchange2013_SP1, url, credential, null);
                        // Se emailToBackup == email, stiamo leggendo la mailbox dell'utente stesso: niente impersonation.
                        bool isOwnMailbox = !emailToBackup.IsNullOrEmpty()
                            && string.Equals(emailToBackup.Trim(), email.Trim(), StringComparison.OrdinalIgnoreCase);
                        SingleTaskManager.WriteLog(taskName, LogType.INFO, $"[EWS on-premise] auth account='{credential.UserName}' domain='{credential.Domain}' | email='{email}' emailToBackup='{emailToBackup}' | impersonation {(isOwnMailbox ? "SKIPPED (own mailbox)" : "REQUIRED")}");
                        if (!isOwnMailbox)
                        {
                            // If impersonation throws, the catch below moves on to the next
                            // credential form.
                            client.ImpersonateUser(ItemChoice.PrimarySmtpAddress, emailToBackup);
                        }
                        return client;
                    }
                    catch (Exception ex)
                    {
                        SingleTaskManager.WriteLog(taskName, LogType.ERROR, ex.logMessage());
                        // The WWW-Authenticate header lists the authentication schemes the server
                        // accepts, which helps diagnose why a form was refused.
                        if (ex is WebException && ((WebException)ex).Response != null && ((WebException)ex).Response.Headers.AllKeys.Contains("WWW-Authenticate"))
                        {
                            Console.WriteLine(((WebException)ex).Response.Headers["WWW-Authenticate"]);
                        }
                    }
                }
                // Reached only after all four forms have failed.
                return null;
            }
            catch (Exception ex)
            {
                // Catches anything thrown outside the per-attempt try, so this method returns null
                // instead of throwing.
                SingleTaskManager.WriteLog(taskName, LogType.ERROR, ex.logMessage());
                return null;
            }
        }
    }
}
