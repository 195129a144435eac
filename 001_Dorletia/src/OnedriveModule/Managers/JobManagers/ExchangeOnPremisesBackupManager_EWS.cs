/*
 * Ties the shared EWS folder walk to an Exchange server reached through an explicit login. The
 * constructor stores the login, password, domain and server URL. _CreateClient passes them with
 * the mailbox address to ExchangeOnPremisesManager.GetInstance, and _Description shows the
 * mailbox, the login and the URL.
 */
using Aspose.Email.Storage.Pst;
using Dorletia.OnedriveModule.Managers.PlatformManagers;

namespace Dorletia.OnedriveModule.Managers.JobManagers
{
    public class ExchangeOnPremisesBackupManager_EWS:ExchangeBackupManager_EWS
    {
        readonly string email, password, domain, url;
        public ExchangeOnPremisesBackupManager_EWS(Exchange365Pair exchangePair, JobIbiFile settings, string email, string password, string domain, string url):base(exchangePair, settings)
        {
            this.email = email;
            this.password = password;
            this.domain = domain;
            this.url = url;
        }
        protected override ExchangeManager _CreateClient(string clientName) { return ExchangeOnPremisesManager.GetInstance(email, password, domain, url, emailToBackup, clientName); }
        protected override string _Description() { return emailToBackup + " (" + email + " on " + url + ")"; }
    }
}
