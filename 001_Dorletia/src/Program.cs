/*
 * Runs one list, backup, restore or test command against Exchange, OneDrive, SharePoint or Teams,
 * chosen from the command line. Main sets HTTPS defaults, reads the command, fills global state
 * through VarglobalBuilder.From, and only then writes to the log and the status INI file, because
 * the status file and log path are set up there. It then dispatches to a function class and turns
 * the returned ResultValue into the Result and error keys of the status file. An exception that
 * escapes is recorded there with status F. A closing block runs on both paths: it waits on
 * SingleTaskManager tasks and then writes the final status keys before Flush.
 */
using Dorletia.OnedriveModule;
using Dorletia.OnedriveModule.Model;
using System;
using System.Threading.Tasks;

using System.Diagnostics;
using System.Net;
using System.IO;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using System.Text.RegularExpressions;
using Microsoft.Graph.Models;
using System.Collections.Generic;

namespace Dorletia
{
    class Program
    {
        /// <summary>
        /// Steps must keep this order: the command comes from CommandLine before
        /// VarglobalBuilder.From, and the status file is only used after From has created it.
        /// </summary>
        static void Main(string[] args)
        {
            varglobal.DEBUG_MODE = false;
            varglobal.USE_EWS = true;
            try
            {
                // Runs before any HTTP work so the protocol and certificate settings apply to
                // every later connection.
                configureServicePointManager();

                var assembly = Assembly.GetExecutingAssembly();
                var fileInfo = FileVersionInfo.GetVersionInfo(assembly.Location);
                varglobal.program_version = fileInfo.FileVersion;

                varglobal.loginManager = new LoginManager();

                KeyValuePair<Command365, string> commandType = new KeyValuePair<Command365, string>(Command365.NOT_VALID, null);
                if (!varglobal.DEBUG_MODE)
                    commandType = CommandLine.CheckParameters();


                // Replaces the limit of 25 set by configureServicePointManager with one more than
                // the download threads, e.g. DownloadThreads 4 gives 5 connections.
                ServicePointManager.DefaultConnectionLimit = CommandLine.Parameters.DownloadThreads + 1;


                ResultValue result;
                // An invalid command writes one line straight to the log file, replacing its
                // contents, and Environment.Exit ends the process at once. Neither the catch block
                // nor the closing status writes at the end of Main run on this path.
                if (commandType.Key == Command365.NOT_VALID)
                {
                    string logfilename = CommandLine.Parameters.Logfilename != "" ? CommandLine.Parameters.Logfilename : varglobal.default_log_filename;
                    File.WriteAllText(logfilename, $"{DateTime.Now.ToString("dd-MM-yyyy H:mm:ss")}\t{LogType.ERROR}\t{Utils.GetOrigin()}\tCommand '{commandType.Value}' is not valid.");
                    Environment.Exit(0);
                }

                VarglobalBuilder.From(commandType.Key);

                SingleTaskManager.WriteLog(nameof(Program), LogType.IMPORTANT, "START #######################################################################");

                string commandLineToLog = Environment.CommandLine;
                // Each non-empty password, certificate, NET and IMP secret is replaced wherever it
                // appears in the raw command line before anything is logged, e.g. "-p abc" becomes
                // "-p ****". Empty values are skipped because Replace cannot take an empty search
                // string.
                foreach (string secret in new[] { CommandLine.Parameters.Password, CommandLine.Parameters.CertPassword, CommandLine.Parameters.NETpassword, CommandLine.Parameters.IMPpassword })
                    if (!string.IsNullOrEmpty(secret))
                        commandLineToLog = commandLineToLog.Replace(secret, "****");
#pragma warning disable CS4014 // Poiché questa chiamata non viene attesa, l'esecuzione del metodo corrente continua prima che la chiamata sia stata completata
                // Runs on a separate task without being awaited, so this line can reach the log
                // after later log lines; the masked text is encrypted before it is written.
                Task.Run(() => SingleTaskManager.WriteLog(nameof(Program), LogType.IMPORTANT, EncryptHashClass.AES128_Encrypt(commandLineToLog, "<log-encryption-key>")));
#pragma warning restore CS4014 // Poiché questa chiamata non viene attesa, l'esecuzione del metodo corrente continua prima che la chiamata sia stata completata

                StatusIniFile.STATUS_Command = commandType.Key;
                // Chained assignment: both status properties get the file version read from the
                // executing assembly.
                StatusIniFile.PROGRAM_Version = StatusIniFile.STATUS_ApplicationVersion = varglobal.program_version;
                StatusIniFile.STATUS_StartApplication = DateTime.Now;
                StatusIniFile.STATUS_Release = !varglobal.DEBUG_MODE;

                SingleTaskManager.WriteLog(nameof(Program), LogType.INFO, "PROGRAM VERSION : " + varglobal.program_version);

                // The arguments are read as section, key, value triples, so their count must stay
                // a multiple of three.
                StatusIniFile.WriteStatus("PROGRAM", "Version", varglobal.program_version,
                    "STATUS", "ApplicationVersion", varglobal.program_version,
                    "STATUS", "Start application", StatusIniFile.STATUS_StartApplication.ToString("dd-MM-yyyy HH:mm:sss.ffff"),
                    "STATUS", "Command", StatusIniFile.STATUS_Command.ToString(),
                    "STATUS", "Release", varglobal.DEBUG_MODE ? "NO" : "SI"
                );

                // Starts as Error, so a command with no case below, and TEST, which never assigns
                // result, are reported as Error.
                result = ResultValue.Error;
                switch (commandType.Key)
                {
                    case Command365.TEST:
                        SharePointFunctions f = new SharePointFunctions();
                        f.ListSites();


                        string token = varglobal.loginManager.GetTokenWithCertificate(true);
                        StatusIniFile.WriteStatus("STATUS", "Status", "P");
                        GraphManager graph = GraphManager.GetInstance(token);

                        // The smoke test runs only on the first site in LIST_tripletes and is
                        // skipped when that list is empty.
                        var smokeSite = StatusIniFile.LIST_tripletes.Count > 0 ? StatusIniFile.LIST_tripletes[0] : null;
                        if (smokeSite != null)
                        {
                            new SharePointSmokeTestStep().Run(graph, smokeSite.site.Id);
                        }

                        string targetfolder = Path.Combine(varglobal.tempFolder, "SharePoint Test 2026");
                        // For each site, lists and pages are saved as JSON named by their Id under
                        // tempFolder/SharePoint Test 2026/<site name>/Lists or /Pages.
                        foreach (var triplet in StatusIniFile.LIST_tripletes)
                        {
                            targetfolder = Path.Combine(varglobal.tempFolder, "SharePoint Test 2026", triplet.site.Name);
                            var sitePermissions = graph.GetSitePermissions(triplet.site.Id);

                            var lists = graph.GetSiteLists(triplet.site.Id);
                            foreach (var l in lists)
                            {
                                graph.Save(Path.Combine(targetfolder, "Lists", $"{l.Id}.json"), l);
                            }

                            // .Result blocks this thread until the page request completes, and
                            // rethrows its failure inside an AggregateException that the catch
                            // below handles.
                            var page_s = graph.GetSitePages(triplet.site.Id).Result;
                            foreach (var page in page_s)
                            {
                                graph.Save(Path.Combine(targetfolder, "Pages", $"{page.Id}.json"), null, null, null, page);
                            }
                        }

                        break;

                    case Command365.LIST:
                        // On-premises Exchange gets its user, password, server and domain passed
                        // in directly; the 365 branch passes nothing.
                        if (!CommandLine.Parameters.IsExchange365)
                        {
                            result = new ExchangeOnPremisesFunctions().List(CommandLine.Parameters.User, CommandLine.Parameters.Password, CommandLine.Parameters.ServerName, CommandLine.Parameters.Domain);
                        }
                        else
                        {
                            result = new ExchangeFunctions().List();
                        }
                        break;

                    case Command365.BACKUP:
                        // IsExchange365 maps to ExchangeCloud, otherwise to ExchangeOnline; the
                        // platform type is set before the function class is built.
                        varglobal.platformType = CommandLine.Parameters.IsExchange365 ? PlatformType.ExchangeCloud : PlatformType.ExchangeOnline;
                        result = new ExchangeFunctions().Backup();
                        break;

                    case Command365.RESTOREEXCHANGE:
                        varglobal.platformType = CommandLine.Parameters.IsExchange365 ? PlatformType.ExchangeCloud : PlatformType.ExchangeOnline;
                        result = new ExchangeFunctions().RestoreExchange_new();
                        break;

                    case Command365.BACKUPONEDRIVE:
                        result = new OneDriveFunctions().Backup();
                        break;

                    case Command365.RESTOREONEDRIVE:
                        result = new OneDriveFunctions().Restore();
                        break;

                    case Command365.LISTUSERS:
                        result = new OneDriveFunctions().ListUsers();
                        break;

                    case Command365.LISTSITESSHAREPOINT:
                        result = new SharePointFunctions().ListSites();
                        break;

                    case Command365.BACKUPSHAREPOINT:
                        result = new SharePointFunctions().Backup();
                        break;

                    case Command365.RESTORESHAREPOINT:
                        result = new SharePointFunctions().Restore();
                        break;

                    case Command365.LISTTEAMS:
                        result = new MicrosoftTeamsFunctions().ListTeams();
                        break;

                    case Command365.BACKUPTEAMS:
                        result = new MicrosoftTeamsFunctions().Backup();
                        break;

                    case Command365.RESTORETEAMS:
                        result = new MicrosoftTeamsFunctions().Restore();
                        break;
                }

                // Only OK, Error and SomeWarnings change the status file here; any other
                // ResultValue leaves Result as it was.
                switch (result)
                {
                    case ResultValue.OK:
                        // A success clears every error key that an earlier run may have left.
                        StatusIniFile.WriteStatus("STATUS", "Result", "O",
                                                  "STATUS", "ErrorID", "",
                                                  "STATUS", "Error", "",
                                                  "LAST_ERROR", "HRESULT", "",
                                                  "LAST_ERROR", "DATE", "",
                                                  "LAST_ERROR", "MESSAGE", ""
                                                  );
                        break;
                    case ResultValue.Error:
                    case ResultValue.SomeWarnings:
                        StatusIniFile.WriteStatus("STATUS", "Result", "E",
                                                  "STATUS", "ErrorID", varglobal.ErrorID ?? ""
                                                  );
                        // Line breaks in the error text become single spaces so the value stays on
                        // one INI line, e.g. "a\r\nb" becomes "a b".
                        if (!varglobal.Error.IsNullOrEmpty())
                        {
                            StatusIniFile.WriteStatus("STATUS", "Error", Regex.Replace(varglobal.Error, @"\r\n?|\n", " "));
                        }
                        else
                        {
                            // With no error text, Result is written back to O and the error keys
                            // are cleared, so a run with no message is recorded as a success.
                            StatusIniFile.WriteStatus("STATUS", "Result", "O",
                                                      "STATUS", "ErrorID", "",
                                                      "STATUS", "Error", "",
                                                      "LAST_ERROR", "HRESULT", "",
                                                      "LAST_ERROR", "DATE", "",
                                                      "LAST_ERROR", "MESSAGE", ""
                                                      );
                        }
                        break;
                }
            }
            catch (Exception exc)
            {
                SingleTaskManager.WriteLog(nameof(Program), LogType.ERROR, "Error occurred inside main: " + exc.Message);
                // The detailed message is built inside its own try so that a failure while
                // formatting it cannot stop the status write below.
                try
                {
                    SingleTaskManager.WriteLog(nameof(Program), LogType.ERROR, exc.logMessage(errorDepth: 0));


                }
                catch (Exception) { }
                // HRESULT is left empty when it is 0, and DATE is in UTC as yyyyMMddHHmmss, unlike
                // the local times used elsewhere in Main.
                StatusIniFile.WriteStatus("STATUS", "Status", "F",
                    "STATUS", "Result", "E",
                    "STATUS", "ErrorID", varglobal.ErrorID
                    , "STATUS", "Error", exc.singleLineMessage(errorDepth: 0)
                    , "LAST_ERROR", "HRESULT", exc.HResult == 0 ? "" : exc.HResult.ToString()
                    , "LAST_ERROR", "DATE", DateTime.UtcNow.ToString("yyyyMMddHHmmss")
                    , "LAST_ERROR", "MESSAGE", exc.singleLineMessage(errorDepth: 0)
                    , "LAST_ERROR", "STACKTRACE", exc.logMessage(errorDepth: 0)
                    );
            }

            // Runs after both the normal path and the catch.
            SingleTaskManager.WriteLog(nameof(Program), LogType.IMPORTANT, "END #######################################################################");
            // WaitAllTasks is called before the final status writes.
            SingleTaskManager.WaitAllTasks();
            StatusIniFile.status.IniWriteValue("STATUS", "CurrentOperation", "");
            StatusIniFile.status.IniWriteValue("STATUS", "IsRunning", "no");
            StatusIniFile.status.IniWriteValue("STATUS", "Status", "F");
            StatusIniFile.status.IniWriteValue("STATUS", "Stop application", DateTime.Now.ToString("dd-MM-yyyy HH:mm:sss.ffff"));
            StatusIniFile.status.IniWriteValue("LoginManager", null, null);
            StatusIniFile.status.IniWriteValue("Exchange365DBManager", null, null);
            StatusIniFile.status.IniWriteValue("Program", null, null);
            // Flush comes after every status write above.
            StatusIniFile.status.Flush();
        }


        /// <summary>
        /// The OR adds TLS 1.2 to the protocols already enabled instead of replacing them. The
        /// callback accepts a server certificate only when SslPolicyErrors is None.
        /// </summary>
        private static void configureServicePointManager()
        {
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            ServicePointManager.ServerCertificateValidationCallback = delegate (object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
            {
                return sslPolicyErrors == SslPolicyErrors.None;
            };
            ServicePointManager.DefaultConnectionLimit = 25;
        }

    }
}
