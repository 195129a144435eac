/*
 * Connects the process to Windows network shares and sets up user impersonation, so that later
 * file access can run under the supplied credentials. Both connection paths fill a
 * sequential-layout NETRESOURCE and pass it to WNetAddConnection2 from Mpr.dll. On platforms other
 * than Windows that call is skipped and counts as a success. getNetworkImpersonationRights does
 * impersonation first and network authentication second, each only when its user and password are
 * both non-empty. GetImpersonationRights retries impersonation on ever shorter parent paths, and
 * results are written through SingleTaskManager.WriteLog under the shared clientName tag.
 */
using Dorletia.OnedriveModule;
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace Dorletia {
    /// <summary>
    /// Class per la gestione della connessione in rete
    /// </summary>
    class MyNetworkUtility {
        /// <summary>
        /// Source tag passed to every WriteLog call in this class.
        /// </summary>
        static string clientName = "MyNetworkUtility";
        /// <summary>
        /// Native call that registers a connection to lpRemoteName with the given credentials and
        /// returns 0 on success; the password comes before the user name in this signature, and
        /// every caller here passes 0 as dwFlags.
        /// </summary>
        [DllImport("Mpr.dll")]
        private static extern int WNetAddConnection2(
        NETRESOURCE lpNetResource,
        string lpPassword,
        string lpUsername,
        uint dwFlags);

        /// <summary>
        /// Ottiene i permessi impersonation ad una risorsa
        /// </summary>
        public static Impersonation getNetworkImpersonationRights(string userPath, string impUserName, string impPassword, string networkUserName, string networkPassword, out string error) {
            // This out value stays empty in every branch; a failure of the network step is written
            // to varglobal.Error and the log instead.
            error = "";

            //Impostazioni per l'impersonation
            Impersonation impersonation = null;
            // Stays empty when the user name has no domain prefix, so Impersonation then gets an
            // empty domain.
            string impDomain = "";

            // With an empty user or password no impersonation is made and null is returned, but
            // the network step below still runs on its own credentials.
            if (impUserName != "" && impPassword != "") {
                SingleTaskManager.WriteLog(clientName, LogType.STEP, "Performing impersonation of user: " + impUserName);

                //Check if the userName is composed by domain
                try {
                    // A name like CORP\jdoe is split at the backslash into domain CORP and user
                    // jdoe; only the first two segments are used, so in A\B\C the C part is
                    // dropped.
                    if (impUserName.IndexOf("\\") != -1) {
                        //The username contains the domain
                        impDomain = impUserName.Split('\\')[0];

                        impUserName = impUserName.Split('\\')[1];
                    }
                } catch {

                }

                //Impersonate connection
                impersonation = new Impersonation(impDomain, impUserName, impPassword);
            }

            //Autenticazione in rete
            //Connessione di rete per susseguenti richieste di impersonation
            if (networkUserName != "" && networkPassword != "") {
                SingleTaskManager.WriteLog(clientName, LogType.STEP, "Network authentication ...");

                NETRESOURCE nr = new NETRESOURCE();
                nr.dwType = ResourceType.RESOURCETYPE_ANY;
                nr.lpLocalName = null;
                // Trailing backslashes are trimmed, so \\srv\share\ is connected as \\srv\share.
                nr.lpRemoteName = userPath.TrimEnd('\\');
                nr.lpProvider = null;

                // Off Windows the native call is skipped and result is 0, so the success message
                // is logged.
                int result = OperatingSystem.IsWindows() ? WNetAddConnection2(nr, networkPassword, networkUserName, 0) : 0;
                if (result != 0) {
                    // A failure does not throw: the code is stored in the shared varglobal.Error
                    // and logged, and the impersonation made above is still returned.
                    varglobal.Error = "Error in network authentication to " + nr.lpRemoteName + ": " + result;

                    SingleTaskManager.WriteLog(clientName, LogType.ERROR, "Error in network authentication to " + nr.lpRemoteName + ": " + result);
                } else {
                    SingleTaskManager.WriteLog(clientName, LogType.INFO, "Network authentication done correctly");
                }
            }

            return impersonation;
        }

        /// <summary>
        /// Ottiene i permessi di rete ad una risorsa
        /// </summary>
        public static bool GetNetworkRights(string username, string password, string path) {
            int resultado = -1;

            //Elimino tutte le cartelle finali partendo da destra verso sinistra per arrivare all'utente
            string resourcePath = @"\\" + string.Join(@"\", PathManager.GetFoldersNames(path).Take(2));

            // resourcePath keeps only the first two names from PathManager.GetFoldersNames, so if
            // they are srv, share, user, docs the connection is made to \\srv\share rather than
            // the full path.
            SingleTaskManager.WriteLog(clientName, LogType.STEP, "Try to get network right for path " + resourcePath);

            NETRESOURCE nr = new NETRESOURCE();
            nr.dwType = ResourceType.RESOURCETYPE_ANY;
            nr.lpLocalName = null;
            nr.lpRemoteName = resourcePath;
            nr.lpProvider = null;

            //Stabilisco la connessione con le risorse di rete
            resultado = OperatingSystem.IsWindows() ? WNetAddConnection2(nr, password, username, 0) : 0;

            //Tutto OK:
            if (resultado == 0 || resultado == 1219) {
                // Code 1219 is accepted together with 0, so that result also counts as having
                // network rights.
                return true;
            }

            // Win32Exception turns the numeric code into the system message text for the log
            // entry.
            SingleTaskManager.WriteLog(clientName, LogType.ERROR, string.Format("Impossible to get network rights for path {0}. Error {1} : {2}", resourcePath, resultado, new System.ComponentModel.Win32Exception(resultado).Message));

            return false;
        }

        /// <summary>
        /// Ottiene i permessi di impersonation per una risorsa
        /// </summary>
        public static bool GetImpersonationRights(string username, string password, string path) {
            // Becomes true only when an Impersonation is constructed without throwing.
            bool result = false;

            // The domain starts as the path itself and, after a failure, becomes the parent path,
            // unless the user name carries a DOMAIN\ prefix, which overrides it.
            string impDomain = path;
            // Retries until impersonation succeeds, the path becomes null, or its last backslash
            // sits at index 2, as in C:\ or C:\data.
            do {
                try {
                    // The user name is cut to its bare part on the first pass, so on later passes
                    // this check fails and the domain used is the parent path set in the catch.
                    if (username.IndexOf("\\") != -1) {
                        //The username contains the domain
                        impDomain = username.Split('\\')[0];

                        username = username.Split('\\')[1];
                    }
                    // A constructor that returns without throwing counts as success and ends the
                    // loop.
                    new Impersonation(impDomain, username, password);
                    result = true;
                    break;
                } catch (Exception ex) {
                    SingleTaskManager.WriteLog(clientName, LogType.ERROR, ex.logMessage());

                    // Each failure moves one level up, for example \\srv\share\a becomes
                    // \\srv\share; GetDirectoryName gives null at a root, which ends the loop.
                    path = Path.GetDirectoryName(path);
                    impDomain = path;
                }
            } while (path != null && path.LastIndexOf(@"\") != 2);

            return result;
        }

        #region Enum and enum include

        // private NETRESOURCE structure
        [StructLayout(LayoutKind.Sequential)]
        private class NETRESOURCE
        {
            /// <summary>
            /// Field order must match the native structure because the class uses sequential
            /// layout; this class assigns only dwType, lpLocalName, lpRemoteName and lpProvider,
            /// and the rest keep their zero or null defaults.
            /// </summary>
            public ResourceScope dwScope;
            public ResourceType dwType;
            public ResourceDisplayType dwDisplayType;
            public ResourceUsage dwUsage;
            public string lpLocalName;
            public string lpRemoteName;
            public string lpComment;
            public string lpProvider;
        }

        //These are the carriers for resource information
        public enum ResourceScope : int {
            RESOURCE_CONNECTED = 1,
            RESOURCE_GLOBALNET = 2,
            RESOURCE_REMEMBERED = 3,
            RESOURCE_RECENT = 4,
            RESOURCE_CONTEXT = 5
        }

        public enum ResourceType : int {
            /// <summary>
            /// RESOURCETYPE_ANY, value 0, is the type both connection paths send.
            /// </summary>
            RESOURCETYPE_ANY = 0,
            RESOURCETYPE_DISK = 1,
            RESOURCETYPE_PRINT = 2,
            RESOURCETYPE_RESERVED = 3
        }

        public enum ResourceDisplayType : int {
            RESOURCEDISPLAYTYPE_GENERIC = 0,
            RESOURCEDISPLAYTYPE_DOMAIN = 1,
            RESOURCEDISPLAYTYPE_SERVER = 2,
            RESOURCEDISPLAYTYPE_SHARE = 3,
            RESOURCEDISPLAYTYPE_FILE = 4,
            RESOURCEDISPLAYTYPE_GROUP = 5,
            RESOURCEDISPLAYTYPE_NETWORK = 6,
            RESOURCEDISPLAYTYPE_ROOT = 7,
            RESOURCEDISPLAYTYPE_SHAREADMIN = 8,
            RESOURCEDISPLAYTYPE_DIRECTORY = 9,
            RESOURCEDISPLAYTYPE_TREE = 10,
            RESOURCEDISPLAYTYPE_NDSCONTAINER = 11
        }

        public enum ResourceUsage : int {
            RESOURCEUSAGE_CONNECTABLE = 1,
            RESOURCEUSAGE_CONTAINER = 2,
            RESOURCEUSAGE_NOLOCALDEVICE = 4,
            RESOURCEUSAGE_SIBLING = 8,
            RESOURCEUSAGE_ATTACHED = 16,
            /// <summary>
            /// Combines 1, 2 and 16 into 19, leaving out NOLOCALDEVICE and SIBLING.
            /// </summary>
            RESOURCEUSAGE_ALL = (RESOURCEUSAGE_CONNECTABLE | RESOURCEUSAGE_CONTAINER | RESOURCEUSAGE_ATTACHED)
        }

        #endregion
    }

}
