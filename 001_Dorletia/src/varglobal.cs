using Dorletia.OnedriveModule;
using Dorletia.OnedriveModule.Managers;
using Dorletia.OnedriveModule.Registers;
using System.Collections.Generic;
using System.IO;

namespace Dorletia
{
    /// <summary>
    /// The program's globals.
    /// </summary>
    public static class varglobal
    {
        // Run mode and flags
        public static bool DEBUG_MODE;
        public static bool USE_EWS;
        public static bool USE_INTERACTIVE_AUTHENTICATION;
        public static bool ABORT;
        public static bool INSUFFICIENT_SPACE;
        public static bool collectErrors;
        public static bool useTracing;

        // Identity, command and authentication
        public static string program_version;
        public static Command365 command;
        public static PlatformType platformType;
        public static LoginManager loginManager;
        public static MicrosoftAuthentication microsoftAuth;
        public static Dictionary<string, string> args = new Dictionary<string, string>();
        /// <summary>The nsoftware runtime licence: this build holds no key.</summary>
        public static string nsoftware_CloudStorage_runtimeLicence_2024_updated09072026 = "";

        // Files and paths
        public static string default_log_filename = Path.Combine(Path.GetTempPath(), "Dorletia.log");
        public static string default_status_filename = Path.Combine(Path.GetTempPath(), "Dorletia_status.ini");
        public static string winTempFolder = Path.GetTempPath().TrimEnd(Path.DirectorySeparatorChar);
        public static string tempFolder = winTempFolder;
        public static string tracingLogPath;
        public static string M365HelperDBPath = Path.Combine(Path.GetTempPath(), "Dorletia_M365Helper.db");
        public static string M365HelperPath = Path.Combine(Path.GetTempPath(), "Dorletia_M365Helper.ini");

        // Error reporting
        public static string Error;
        public static string ErrorID;
        public static bool IfErr;
        public static string Risultato;
        public static bool Sflag;

        // Tunables
        public static int maxAttempts = 3;
        /// <summary>Lock wait in ms.</summary>
        public static int timeForLock = 2000;

        // Shared objects
        private static IniFile _ini;
        /// <summary>The status file: the same object as StatusIniFile.status once that is open.</summary>
        public static IniFile ini { get => StatusIniFile.status ?? _ini; set => _ini = value; }
        public static OD_SP_MT_DBManager dbManager;
        public static Exchange365DBManager exchange365DBManager;
        public static M365HelperDB m365HelperDB;
        public static IniFile M365Helper;

        // Localised names of the well-known mailbox folders
        public static List<string> inbox_folderNames = new List<string> { "Inbox", "Posta in arrivo" };
        public static List<string> sentItems_folderNames = new List<string> { "Sent Items", "Posta inviata" };
        public static List<string> outbox_folderNames = new List<string> { "Outbox", "Posta in uscita" };
        public static List<string> drafts_folderNames = new List<string> { "Drafts", "Bozze" };
        public static List<string> deleteItems_folderNames = new List<string> { "Deleted Items", "Posta eliminata" };
        public static List<string> junkEmails_folderNames = new List<string> { "Junk Email", "Junk E-mail", "Posta indesiderata" };
        public static List<string> archive_folderNames = new List<string> { "Archive", "Archivio" };
        public static List<string> calendar_folderNames = new List<string> { "Calendar", "Calendario" };
        public static List<string> contacts_folderNames = new List<string> { "Contacts", "Contatti" };
        public static List<string> tasks_folderNames = new List<string> { "Tasks", "Attività" };

        /// <summary>Subjects of the holidays that Exchange adds to calendars.</summary>
        public static List<string> holidays = new List<string> { "New Year's Day", "Christmas Day", "Capodanno", "Natale" };

        public static IEnumerable<string> GetHolidaysFromCulture()
        {
            return holidays;
        }
    }
}
