using iMspModule;
using Dorletia.OnedriveModule.Registers;
using System.Collections.Generic;

namespace Dorletia.OnedriveModule.TEST
{
    public class TEST_ONEDRIVE
    {
        /// <summary>
        /// Changes the shared CommandLine.Parameters and leaves the last type and path set when it
        /// returns.
        /// </summary>
        public static void TestAllBackupTypes()
        {
            // commandline preset
            TEST_COMMANDLINE.SetCommandLine(Command365.BACKUPONEDRIVE);
            VarglobalBuilder.From(Command365.BACKUPONEDRIVE);

            //iteration types
            List<string> types = new List<string>
            {
                "F",
                "U",
                "D",
                "I"
            };

            //for each type of iteration, run nn copies * 2 backups
            foreach (string t in types)
            {
                CommandLine.Parameters.BackupType = t;
                // Each type writes to its own folder, named with a space and the letter, e.g.
                // "DestinationPath F".
                CommandLine.Parameters.DestinationPath = @"G:\OneDrive_Test_Tester\DestinationPath " + t;
                //for i is 0 to nn*2 do iteration
                for (int i = 0; i < (int.Parse(CommandLine.Parameters.NCopies) * 2); i++)
                {
                    //do iteration
                    OneDriveFunctions b = new OneDriveFunctions();

                    // NCopies is parsed again on every loop test. "3" runs 6 backups per type,
                    // zero runs none, and a non-numeric value throws FormatException.
                    b.Backup();
                }
            }
        }
    }
    public class TEST_SHAREPOINT
    {
        /// <summary>
        /// Unlike the OneDrive run, this covers only F, U and D.
        /// </summary>
        public static void TestAllBackupTypes()
        {
            // commandline preset
            TEST_COMMANDLINE.SetCommandLine(Command365.BACKUPSHAREPOINT);
            VarglobalBuilder.From(Command365.BACKUPSHAREPOINT);

            //iteration types
            List<string> types = new List<string>
            {
                "F",
                "U",
                "D"
            };

            //for each type of iteration, run nn copies * 2 backups
            foreach (string t in types)
            {
                CommandLine.Parameters.BackupType = t;
                CommandLine.Parameters.DestinationPath = @"G:\SharePoint_Test_Tester\DestinationPath " + t;
                //for i is 0 to nn*2 do iteration
                for (int i = 0; i < (int.Parse(CommandLine.Parameters.NCopies) * 2); i++)
                {
                    //do iteration
                    SharePointFunctions b = new SharePointFunctions();

                    b.Backup();
                }
            }
        }
    }
}
