/*
 * Abstract base for Exchange 365 managers that only forwards the mailbox address and task name to
 * ExchangeManager.
 */
using System.Data.SQLite;
using Dorletia.OnedriveModule.Managers.PlatformManagers;


namespace Dorletia.OnedriveModule.Model
{
    // ########### EXCHANGE SPEFICIC #############

    public abstract class Exchange365Manager : ExchangeManager
    {
        protected Exchange365Manager( string emailToBackup, string taskName) : base(emailToBackup, taskName)
        {
        }
    }

}
