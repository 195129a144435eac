/*
 * Gives each subclass a log name, collapsing "client client" to "client", and writes an empty log
 * entry under that name when finalized.
 */
#pragma warning disable

namespace Dorletia.OnedriveModule
{
    public abstract class NamedClass
    {
        public string clientName;

        public NamedClass(string clientName)
        {
            this.clientName = clientName.Replace("client client", "client");
        }

        ~NamedClass()
        {
            SingleTaskManager.WriteLog(clientName, LogType.INFO, (string)null);
        }
    }
}
