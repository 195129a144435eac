/*
 * Backs up one mailbox through the EWS folder walk of its base class while acting as a second
 * account: the constructor keeps the pair's impersonation address, _CreateClient passes it with
 * the mailbox address to Exchange365Manager_EWS.GetInstance, and _Description shows both.
 */
using Aspose.Email.Clients.Exchange;
using Dorletia.OnedriveModule.Managers.PlatformManagers;
using Dorletia.OnedriveModule.Model;

namespace Dorletia.OnedriveModule.Managers.JobManagers
{
    public class Exchange365BackupManager_EWS:ExchangeBackupManager_EWS
    {
        public string emailForImpersonate;
        public Exchange365BackupManager_EWS(Exchange365Pair exchangePair, JobIbiFile settings) : base(exchangePair, settings) { emailForImpersonate = exchangePair.emailToImpersonate; }
        protected override ExchangeManager _CreateClient(string clientName) { return Exchange365Manager_EWS.GetInstance(emailForImpersonate, emailToBackup, clientName); }
        protected override string _Description() { return emailToBackup + " (" + emailForImpersonate + ")"; }
    }
}
