/*
 * Restores Exchange items into an on-premises Exchange mailbox over EWS. The login address,
 * password, domain and server URL given at construction are handed, together with the destination
 * mailbox and the client name, to ExchangeOnPremisesManager.GetInstance each time a client is
 * created.
 */
using Aspose.Email.Clients.Exchange;
using Aspose.Email.Mapi;
using Dorletia.OnedriveModule.Managers.PlatformManagers;
using Dorletia.OnedriveModule.Model;
using Dorletia.OnedriveModule.Registers;

namespace Dorletia.OnedriveModule.Managers.JobManagers
{
    public class ExchangeOnPremisesRestoreManager_EWS : ExchangeRestoreManager_EWS
    {
        private readonly string email;
        private readonly string password;
        private readonly string domain;
        private readonly string url;

        public ExchangeOnPremisesRestoreManager_EWS(string source_email, string destination_email, ExchangeAccountType destination_accountType, string destinationPath, JobIbiFile settings, string email, string password, string domain, string url)
            : base(source_email, destination_email, destination_accountType, destinationPath, settings, "ExchangeOnPremisesRestoreManager_EWS")
        {
            this.email = email;
            this.password = password;
            this.domain = domain;
            this.url = url;
        }

        protected override ExchangeManager _CreateClient(string clientName)
        {
            return ExchangeOnPremisesManager.GetInstance(email, password, domain, url, destination_email, clientName);
        }

        protected override string _JobDescription()
        {
            // Names both mailboxes plus the login account and server, e.g. "a into b (svc on
            // srv)"; the password is left out.
            return $"{source_email} into {destination_email} ({email} on {url})";
        }
    }
}
