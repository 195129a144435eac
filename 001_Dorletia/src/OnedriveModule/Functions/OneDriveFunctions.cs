/*
 * Runs OneDrive user listing, backup and restore. Each entry point obtains a Graph client and the
 * user list, starts one backup or restore job manager per user, and passes all per-user results to
 * EndBackupOrRestore. Restore first checks network and impersonation credentials for the origin
 * path, then loads the restore settings and the global database manager from that path.
 */
using Dorletia.OnedriveModule;
using Dorletia.OnedriveModule.Managers.JobManagers;
using Microsoft.Graph.Models;
using System.Collections.Generic;

namespace Dorletia.OnedriveModule
{
    internal class OneDriveFunctions : Functions
    {
        public ResultValue ListUsers() // USER
        {
            (graphToken, graph) = _GetGraph(true);
            // Succeeds once a token and client were obtained and the user lookup returned a list,
            // even an empty one.
            if (graph == null || graphToken == null) return ResultValue.Error;

            List<User> users = _GetUsers(PlatformType.Onedrive, null);
            if (users == null) return ResultValue.Error;
            return ResultValue.OK;
        }

        public ResultValue Backup()
        {
            isBackup = true;

            List<ResultValue> results = new List<ResultValue>();
            results.Add(_InitBackup());
            if (results[0] != ResultValue.OK) // check login
            {
                return EndBackupOrRestore(results);
            }
            // The login result is removed so the list passed to EndBackupOrRestore holds only
            // per-user job results; it was OK to reach this point.
            results.RemoveAt(0); // remove user check to not mess up the process

            List<string> usersFromCommandLine = _GetAccountsFromCommandline();
            List<User> users = _GetUsers(PlatformType.Onedrive, usersFromCommandLine);
            if (users == null) { results.Add(ResultValue.Error); return EndBackupOrRestore(results); }

            foreach (User user in users)
            {
                // Progress status is set to the current user and drive before each job starts.
                StatusIniFile.PROGRESS_CurrentAccount = user;
                StatusIniFile.PROGRESS_CurrentDrive = user.Drive;

                OneDriveBackupManager jobManager = new OneDriveBackupManager(user, settings);
                results.Add(jobManager.StartJob());
            }
            return EndBackupOrRestore(results);
        }

        public ResultValue Restore() // run
        {
            List<ResultValue> results = new List<ResultValue>();

            bool bool_credentials = varglobal.loginManager.CheckNetworkAndImpersonateCredentials(CommandLine.Parameters.OrgPath);
            if (!bool_credentials)
            {
                results.Add(ResultValue.Error);
                return EndBackupOrRestore(results);
            }

            (graphToken, graph) = _GetGraph(true);
            // This failure returns Error directly instead of going through EndBackupOrRestore,
            // unlike the other failures in this method.
            if (graph == null || graphToken == null) return ResultValue.Error;


            List<string> usersFromCommandLine = _GetAccountsFromCommandline();
            List<User> users = _GetUsers(PlatformType.Onedrive, usersFromCommandLine);
            if (users == null) { results.Add(ResultValue.Error); return EndBackupOrRestore(results); }

            // Special characters in the destination path are replaced with underscores before it
            // is given to each restore job.
            string valid_destinationPath = Utility.RemoveSpecialCharacters(CommandLine.Parameters.DestinationPath, "_", true);
            string iterationPath = CommandLine.Parameters.OrgPath;

            // A local settings variable, filled from the origin path, separate from the settings
            // used by Backup.
            JobIbiFile settings;
            (settings, varglobal.dbManager) = _GetRestoreSettings(iterationPath);
            if (varglobal.dbManager == null) { results.Add(ResultValue.Error); return EndBackupOrRestore(results); }

            foreach (User user in users)
            {
                StatusIniFile.PROGRESS_CurrentAccount = user;
                StatusIniFile.PROGRESS_CurrentDrive = user.Drive;

                OneDriveRestoreManager jobManager = new OneDriveRestoreManager(graph, user, settings, valid_destinationPath);
                results.Add(jobManager.StartJob());
            }

            return EndBackupOrRestore(results);
        }
    }
}
