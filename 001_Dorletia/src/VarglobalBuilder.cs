/*
 * Fills the shared varglobal and StatusIniFile state from the parsed command and
 * CommandLine.Parameters. From calls its four steps in an order the later steps depend on: the
 * command is stored first because the authentication and thread steps read varglobal.command.
 * Folders and files come next because they create the status file and log path that the other
 * steps write to.
 */
using Dorletia.OnedriveModule;
using Dorletia.OnedriveModule.Managers;
using System;
using System.Collections.Generic;


namespace Dorletia
{
    internal class VarglobalBuilder
    {
        public static void From(Command365 command)
        {
            varglobal.command = command;
            _FoldersNFiles();
            StatusIniFile.STATUS_Command = command;
            _MicrosoftAuthentication();
            _Multithread();
        }

        static void _MicrosoftAuthentication()
        {
            varglobal.microsoftAuth = MicrosoftAuthentication.CreateFromCommandline();

            if (varglobal.microsoftAuth.useModernAuth)
                SingleTaskManager.WriteLog("Program", LogType.INFO, "Using modern authentication.");

            Command365 command = varglobal.command;
            // Runs only for commands whose underlying enum values lie between 2 and 5 inclusive.
            // IsOutlook365 is always written as "Yes" for them.
            if (command >= (Command365)2 && command <= (Command365)5)
            {
                StatusIniFile.WriteStatus(new string[] { "PROGRAM", "UseModernAuth", varglobal.microsoftAuth.useModernAuth ? "Yes" : "No", "SERVER", "IsOutlook365", "Yes", "SERVER", "Region", varglobal.microsoftAuth.region });
            }
        }

        static void _Multithread()
        {
            Command365 command = varglobal.command;
            // Only BACKUP logs buffer size and download threads and writes them to the status
            // file; every other command logs just the number of main threads.
            if (command == Command365.BACKUP)
            {
                SingleTaskManager.WriteLog("Program", LogType.IMPORTANT, $"Buffer size: {CommandLine.Parameters.Buffer}");
                SingleTaskManager.WriteLog("Program", LogType.IMPORTANT, $"Number of parallel main threads is: {CommandLine.Parameters.NumThreads}");
                SingleTaskManager.WriteLog("Program", LogType.IMPORTANT, $"Number of download threads is: {CommandLine.Parameters.DownloadThreads}");
                StatusIniFile.WriteMultithreadInfo(CommandLine.Parameters.Buffer, CommandLine.Parameters.NumThreads, CommandLine.Parameters.DownloadThreads);
            }
            else
            {
                SingleTaskManager.WriteLog("Program", LogType.IMPORTANT, $"Number of parallel main threads is: {CommandLine.Parameters.NumThreads}");
            }
        }


        static void _FoldersNFiles()
        {
            // Trailing backslashes are removed, e.g. "C:\Temp\" becomes "C:\Temp"; an empty or
            // missing value falls back to winTempFolder.
            varglobal.tempFolder = ((!string.IsNullOrEmpty(CommandLine.Parameters.TempFolder)) ? CommandLine.Parameters.TempFolder.TrimEnd('\\') : varglobal.winTempFolder);

            Dictionary<string, List<string>> status_map = new Dictionary<string, List<string>>
            {
                {
                    "STATUS",
                    new List<string>
                    {
                        "action"
                    }
                }
            };

            // The status file is created only once, so a status object that already exists is
            // kept.
            if (StatusIniFile.status == null)
            {
                StatusIniFile.status = ((!CommandLine.Parameters.Statusfilename.IsNullOrEmpty()) ? new IniFile_wMap(CommandLine.Parameters.Statusfilename, 5, status_map) : new IniFile_wMap(varglobal.default_status_filename, 5, status_map));
            }

            // Logging turns on only when the parameter equals "YES" in any letter case. Tracing is
            // enabled only inside this branch.
            if (!CommandLine.Parameters.Logging.IsNullOrEmpty() && CommandLine.Parameters.Logging.ToUpper() == "YES")
            {
                SingleTaskManager.logFilePath = (CommandLine.Parameters.Logfilename.IsNullOrEmpty() ? varglobal.default_log_filename : CommandLine.Parameters.Logfilename);

                if (CommandLine.Parameters.UseTracing)
                {
                    varglobal.useTracing = true;
                    // Every ".log" in the path is removed, e.g. "run.log" becomes "run".
                    varglobal.tracingLogPath = SingleTaskManager.logFilePath.Replace(".log", "");
                    SingleTaskManager.WriteLog("Program", LogType.IMPORTANT, "Using TraceListener as debug - LogFileBasePath: " + varglobal.tracingLogPath);
                }
            }
        }
    }
}
