/*
 * Exchange 365 variant of the EWS restore, where every Exchange client is created for a
 * destination mailbox through an impersonating user, and that user is named in the job
 * description.
 */
using Aspose.Email.Clients.Exchange;
using Dorletia.OnedriveModule.Managers.PlatformManagers;
using Dorletia.OnedriveModule.Model;
using Dorletia.OnedriveModule.Registers;

namespace Dorletia.OnedriveModule.Managers.JobManagers
{
    public class Exchange365RestoreManager_EWS : ExchangeRestoreManager_EWS
    {
        /// <summary>
        /// Account passed to the client factory as the impersonating user.
        /// </summary>
        private string destination_impersonation;

        public Exchange365RestoreManager_EWS(string source_email, string destination_email,
            string destination_impersonation, ExchangeAccountType destination_accountType,
            string destinationPath, JobIbiFile settings) : base(source_email, destination_email,
                destination_accountType, destinationPath, settings,
                nameof(Exchange365RestoreManager_EWS))
        {
            this.destination_impersonation = destination_impersonation;
        }

        protected override PlatformManagers.ExchangeManager _CreateClient(string clientName)
        {
            // Both the folder-lookup client and every upload client are created here with the same
            // impersonation user and mailbox.
            return Exchange365Manager_EWS.GetInstance(destination_impersonation, destination_email, clientName);
        }
        protected override string _JobDescription()
        {
            return source_email + " into " + destination_email + " with user " + destination_impersonation;
        }
    }
}
