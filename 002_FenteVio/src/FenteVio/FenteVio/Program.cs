namespace FenteVio
{
    using System;
    using System.IO;

    /// <summary>
    /// Start of FenteVio: reads the /name:value arguments, backs up one VM with Backup.RCTBackup (/command:RCTBACKUP)
    /// or replicates it to another host with Backup.Replica (/command:REPLICA), and writes the final status.
    /// </summary>
    internal class Program
    {
        static int Main(string[] args)
        {
            string command = CommandLine.FindParameter("command").ToUpper();
            string statusFilename = CommandLine.FindParameter("statusfilename");
            string tempFolder = CommandLine.FindParameter("tempfolder");

            varglobal.ini = new IniFile(statusFilename != "" ? statusFilename : Path.Combine(Path.GetTempPath(), "FenteVio_status.ini"), true);
            SingleTaskManager.logFilePath = CommandLine.FindParameter("logfilename");
            varglobal.tempFolder = tempFolder != "" ? tempFolder : Path.GetTempPath();
            varglobal.DiffCopyBufferSize = 1024 * 1024;
            varglobal.useBackupSets = int.TryParse(CommandLine.FindParameter("nsets"), out varglobal.nOfBackupSets) && varglobal.nOfBackupSets > 0;
            varglobal.defaultPublicDocumentsFolder = Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments);

            string server = CommandLine.FindParameter("servername") != "" ? CommandLine.FindParameter("servername") : ".";
            try
            {
                if (command == "RCTBACKUP")
                {
                    Backup.RCTBackup(CommandLine.FindParameter("user"), CommandLine.FindParameter("password"), server, CommandLine.FindParameter("domain"),
                        CommandLine.FindParameter("vmid"), CommandLine.FindParameter("vmname"), CommandLine.FindParameter("vmsection"), CommandLine.FindParameter("destpath"),
                        CommandLine.FindParameter("ncopies") != "" ? CommandLine.FindParameter("ncopies") : "1",
                        CommandLine.FindParameter("bkptype") != "" ? CommandLine.FindParameter("bkptype").ToUpper() : "F",
                        CommandLine.FindParameter("netusername"), CommandLine.FindParameter("netpassword"), CommandLine.FindParameter("impusername"), CommandLine.FindParameter("imppassword"),
                        CommandLine.FindParameter("listfile"));
                }
                else if (command == "REPLICA")
                {
                    Backup.Replica(CommandLine.FindParameter("user"), CommandLine.FindParameter("password"), server,
                        CommandLine.FindParameter("remoteuser"), CommandLine.FindParameter("remotepassword"), CommandLine.FindParameter("remoteserver"), CommandLine.FindParameter("domain"),
                        CommandLine.FindParameter("vmid"), CommandLine.FindParameter("vmname"), CommandLine.FindParameter("vmsection"), CommandLine.FindParameter("maxinc"), CommandLine.FindParameter("replicaname"),
                        CommandLine.FindParameter("netusername"), CommandLine.FindParameter("netpassword"), CommandLine.FindParameter("impusername"), CommandLine.FindParameter("imppassword"),
                        CommandLine.FindParameter("listfile"));
                }
                else
                {
                    throw new ArgumentException("Command '" + command + "' is not valid.");
                }
            }
            catch (Exception ex)
            {
                varglobal.status = "F";
                varglobal.Risultato = "E";
                varglobal.ErrorID = "HvpError";
                varglobal.Error = ex.Message;
                Utility.log(varglobal.ErrorID + ": " + ex.Message);
            }

            // A job stopped by abort.txt ends with an error: report it as aborted
            if (varglobal.Risultato != "O")
            {
                Backup.CheckForAbort(null);
            }

            varglobal.ini.IniWriteValue("STATUS", "Status", varglobal.status);
            varglobal.ini.IniWriteValue("STATUS", "Result", varglobal.Risultato);
            varglobal.ini.IniWriteValue("STATUS", "ErrorID", varglobal.ErrorID);
            varglobal.ini.IniWriteValue("STATUS", "Error", varglobal.Error);
            varglobal.ini.Dispose();

            return varglobal.Risultato == "O" ? 0 : 1;
        }
    }
}
