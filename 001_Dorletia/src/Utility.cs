/*
 * Static helpers that clean file and folder names, hash strings to uppercase hex, build Exchange
 * Web Services and PowerShell endpoint URLs, map well-known Exchange folders to names, split lists
 * into chunks or partitions, append timestamped log entries and parse command names. Most methods
 * stand alone. RemoveSpecialCharactersFromPath calls RemoveSpecialCharacters on each segment, and
 * that method reads SPECIAL_CHARS. log forwards to CustomLog, which serializes file appends
 * through the shared _locker object. GetServiceUrlFromMicrosoftAuthentication reads global
 * authentication settings, while GetServiceUrl takes the same inputs as arguments.
 */
using Dorletia.OnedriveModule;
using Dorletia.OnedriveModule.Model;
using Microsoft.Graph;
using Microsoft.Graph.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.IO;

namespace Dorletia
{
    class Utility
    {
        /// <summary>
        /// Held around the file append in CustomLog so threads writing to the same file do not
        /// interleave entries.
        /// </summary>
        static readonly object _locker = new object();
        static Mutex logMut = new Mutex();

        /* 
         * \ 	Backslash 
         * / 	Forward slash 
         * : 	Colon 
         * * 	Asterisk 
         * ? 	Question mark 
         * < 	Less than 
         * > 	Greater than 
         * | 	Vertical bar or pipe  
         */
        internal static string RemoveSpecialCharacters(string filename, string replacementChar = "_", bool isFolderName = false)
        {
            // Empty input returns an empty string before any regex work is done.
            if (filename.IsNullOrEmpty()) return "";
            IEnumerable<char> invalidPathChars = System.IO.Path.GetInvalidPathChars();
            invalidPathChars = invalidPathChars.Concat(SPECIAL_CHARS);
            // Each character is regex-escaped so that characters such as backslash, asterisk or
            // question mark are treated literally inside the character class built below.
            var specialchars = string.Join("", invalidPathChars.Select(c => Regex.Escape(c.ToString())));
            // Each matching character is replaced on its own. Then only spaces, not tabs, are
            // trimmed from both ends, and one pass turns each double space into a single space.
            // For example, 'a:b  c ' becomes 'a_b c'. Three spaces become two, because Replace
            // does not rescan its output.
            var result = Regex.Replace(filename, $"[{specialchars}]", replacementChar.ToString()).TrimStart(' ').TrimEnd(' ').Replace("  ", " ");
            // Folder names also lose leading and trailing dots, so '..name.' becomes 'name'.
            if (isFolderName)
                result = result.Trim('.');
            return result;
        }
        /// <summary>
        /// Splits on separator, cleans each segment as a folder name, then rejoins with the same
        /// separator. With '/', 'a:b/c.' gives 'a_b/c'. The separator survives even though it may
        /// be a special character, because it is removed by the split before cleaning. Empty
        /// segments stay empty.
        /// </summary>
        internal static string RemoveSpecialCharactersFromPath(string path, string separator, string replacementChar = "_")
        {
            var pathParts = path.Split(separator);
            return string.Join(separator, pathParts.Select(p => RemoveSpecialCharacters(p, replacementChar, true)));
        }

        /// <summary>
        /// Hashes the ASCII bytes of input and writes each byte as two uppercase hex digits, giving
        /// 32 characters.
        /// </summary>
        internal static string HashMD5(string input)
        {
            MD5 md5 = MD5.Create();
            byte[] inputBytes = Encoding.ASCII.GetBytes(input);
            byte[] hashBytes = md5.ComputeHash(inputBytes);
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < hashBytes.Length; i++)
            {
                sb.Append(hashBytes[i].ToString("X2"));
            }
            return sb.ToString();
        }
        /// <summary>
        /// Same steps as HashMD5, but the 32-byte digest yields 64 hex characters.
        /// </summary>
        internal static string HashSha256(string input)
        {
            SHA256 sha256 = SHA256.Create();
            byte[] inputBytes = Encoding.ASCII.GetBytes(input);
            byte[] hashBytes = sha256.ComputeHash(inputBytes);
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < hashBytes.Length; i++)
            {
                sb.Append(hashBytes[i].ToString("X2"));
            }
            return sb.ToString();
        }

        /// <summary>
        /// On-premises servers get an https URL built from serverName and domain. Cloud tenants get
        /// a host chosen by region, compared case-insensitively through ToUpper. Any unrecognised
        /// region falls back to the worldwide host.
        /// </summary>
        internal static string GetServiceUrlFromMicrosoftAuthentication()
        {
            if (!varglobal.microsoftAuth.isExchange365)
            {
                return "https://" + varglobal.microsoftAuth.serverName + "." + varglobal.microsoftAuth.domain + "/EWS/Exchange.asmx";
            }
            else
            {
                var result = "https://outlook.office365.com/EWS/Exchange.asmx";
                switch (varglobal.microsoftAuth.region.ToUpper())
                {
                    case "GERMANY":
                        result = "https://outlook.office.de/EWS/Exchange.asmx";
                        break;
                    case "CHINA":
                        result = "https://partner.outlook.cn/EWS/Exchange.asmx";
                        break;
                    default:
                        result = "https://outlook.office365.com/EWS/Exchange.asmx";
                        break;
                }
                return result;
            }
        }

        /// <summary>
        /// Same selection as GetServiceUrlFromMicrosoftAuthentication, but taken from arguments.
        /// The empty default region lands in the worldwide case.
        /// </summary>
        internal static string GetServiceUrl(bool isExchange365, string serverName, string domain, string region = "")
        {
            if (!isExchange365)
            {
                return "https://" + serverName + "." + domain + "/EWS/Exchange.asmx";
            }
            else
            {
                string result = "";
                switch (region.ToUpper())
                {
                    case "GERMANY":
                        result = "https://outlook.office.de/EWS/Exchange.asmx";
                        break;
                    case "CHINA":
                        result = "https://partner.outlook.cn/EWS/Exchange.asmx";
                        break;
                    default:
                        result = "https://outlook.office365.com/EWS/Exchange.asmx";
                        break;
                }
                return result;
            }
        }
        /// <summary>
        /// On-premises endpoints use http and a /powershell/ path built from serverName and domain.
        /// Cloud endpoints choose a regional host the same way GetServiceUrl does.
        /// </summary>
        internal static string GetPowershellUrl(bool isExchange365, string serverName, string domain, string region)
        {
            if (!isExchange365)
            {
                return $"http://{serverName}.{domain}/powershell/";
            }
            else
            {
                var result = "";
                switch (region.ToUpper())
                {
                    case "GERMANY":
                        result = "https://outlook.office.de/PowerShell-LiveID";
                        break;
                    case "CHINA":
                        result = "https://partner.outlook.cn/PowerShell-LiveID";
                        break;
                    default:
                        result = "https://outlook.office365.com/powershell-liveid/";
                        break;
                }
                return result;
            }
        }

        /// <summary>
        /// Maps seven well-known folders to names. Any other folder value returns an empty string,
        /// which callers need to handle.
        /// </summary>
        internal static string GetExchangeFolderName(Microsoft.Exchange.WebServices.Data.WellKnownFolderName _wellknownfoldername)
        {
            string resvalue = "";
            switch (_wellknownfoldername)
            {
                case Microsoft.Exchange.WebServices.Data.WellKnownFolderName.Calendar:
                    resvalue = "Calendar";
                    break;
                case Microsoft.Exchange.WebServices.Data.WellKnownFolderName.Contacts:
                    resvalue = "Contacts";
                    break;
                case Microsoft.Exchange.WebServices.Data.WellKnownFolderName.Inbox:
                    resvalue = "Inbox";
                    break;
                case Microsoft.Exchange.WebServices.Data.WellKnownFolderName.Drafts:
                    resvalue = "Drafts";
                    break;
                case Microsoft.Exchange.WebServices.Data.WellKnownFolderName.SentItems:
                    resvalue = "SentItems";
                    break;
                case Microsoft.Exchange.WebServices.Data.WellKnownFolderName.DeletedItems:
                    resvalue = "DeletedItems";
                    break;
                case Microsoft.Exchange.WebServices.Data.WellKnownFolderName.Notes:
                    resvalue = "Notes";
                    break;
            }
            return resvalue;
        }

        /// <summary>
        /// Lazily yields consecutive chunks of at most nSize items, with the last chunk holding the
        /// remainder. For example, 65 items with nSize 30 give chunks of 30, 30 and 5. Each chunk
        /// is a GetRange copy, but locations is read during enumeration, not when this is called.
        /// </summary>
        internal static IEnumerable<List<T>> splitList<T>(List<T> locations, int nSize = 30)
        {
            for (int i = 0; i < locations.Count; i += nSize)
            {
                yield return locations.GetRange(i, Math.Min(nSize, locations.Count - i));
            }
        }

        internal static List<T>[] Partition<T>(List<T> list, int totalPartitions)
        {
            if (list == null)
                throw new ArgumentNullException("list");
            if (totalPartitions < 1)
                throw new ArgumentOutOfRangeException("totalPartitions");

            // An empty list gives an empty array, not totalPartitions empty lists.
            if (list.Count == 0)
                return Array.Empty<List<T>>();

            // Rounding the size up can produce fewer partitions than requested. Ten items into 4
            // gives size 3 and partitions of 3, 3, 3 and 1. Nine items into 4 also gives size 3,
            // but only three partitions.
            int partitionSize = (int)Math.Ceiling((double)list.Count / totalPartitions);
            var partitionList = new List<List<T>>(Math.Min(totalPartitions, list.Count));

            for (int i = 0; i < list.Count; i += partitionSize)
            {
                int count = Math.Min(partitionSize, list.Count - i);
                partitionList.Add(list.GetRange(i, count));
            }

            return partitionList.ToArray();
        }

        /// <summary>
        /// Writes only when SingleTaskManager.logFilePath is set. Otherwise the message is dropped
        /// without notice.
        /// </summary>
        internal static void log(string msg)
        {
            if (!SingleTaskManager.logFilePath.IsNullOrEmpty())
                CustomLog(msg, SingleTaskManager.logFilePath);
        }

        /// <summary>
        /// Each call appends a header with the long date and time, then the message, then a dashed
        /// separator line. The lock orders writers within this process only.
        /// </summary>
        internal static void CustomLog(string msg, string logfilename)
        {
            lock (_locker)
                File.AppendAllText(logfilename, string.Format("Logged on: {1} at: {2}{0}Message: {3}{0}--------------------{0}",
                             Environment.NewLine, DateTime.Now.ToLongDateString(), DateTime.Now.ToLongTimeString(), msg));
        }

        /// <summary>
        /// Parses the name case-insensitively. Any parse failure, such as an unknown name, returns
        /// NOT_VALID.
        /// </summary>
        public static Command365 GetCommand365FromCommand(string command)
        {
            try
            {
                Command365 com = (Command365)Enum.Parse(typeof(Command365), command, true);
                return com;
            }
            catch
            {
                return Command365.NOT_VALID;
            }
        }

        /// <summary>
        /// Removed in addition to Path.GetInvalidPathChars. Covers the characters listed above
        /// RemoveSpecialCharacters plus the double quote, tab, newline and carriage return.
        /// </summary>
        private static readonly List<char> SPECIAL_CHARS = new List<char> { '\\', '/', ':', '*', '?', '<', '>', '|', '"', '\t', '\n', '\r' };
    }
}
