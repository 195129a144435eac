/*
 * Runs listing, backup and restore of Microsoft Teams accounts, teams and channels. ListTeams
 * fills StatusIniFile with the Teams accounts and, for each one, the teams and channels it can
 * see, then writes that file. Backup and Restore work in two phases: first one job per account
 * named on the command line, then one job per requested channel that can be matched to a
 * SharePoint triplet. Each job's ResultValue goes into a list that is averaged into
 * settings.HEADER_iterationResult. The methods share graph, graphToken, settings and the static
 * StatusIniFile lists and progress fields, so _SetTeamsAndChannel must fill LIST_teams before the
 * channel loops read it.
 */
using Dorletia.OnedriveModule.Managers;
using Dorletia.OnedriveModule.Managers.JobManagers;
using Dorletia.OnedriveModule.Model;
using Dorletia.OnedriveModule.Registers;
using Microsoft.Graph.Models;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Directory = System.IO.Directory;

namespace Dorletia.OnedriveModule
{
    internal class MicrosoftTeamsFunctions : Functions
    {
        /// <summary>
        /// Uses the certificate-based graph. The team dictionary is not cleared here, so teams
        /// already in LIST_teams before the call are kept and skipped.
        /// </summary>
        public ResultValue ListTeams()
        {
            (graphToken, graph) = _GetGraph(withCertificate: true);
            if (graph == null || graphToken == null)
            {
                return ResultValue.Error;
            }

            List<User> teamsAccounts = _GetUsers(PlatformType.MicrosoftTeams);
            // A null user list means the lookup failed; an empty list is not an error and just
            // writes a file with no teams.
            if (teamsAccounts == null)
            {
                return ResultValue.Error;
            }

            StatusIniFile.LIST_accounts = teamsAccounts;

            foreach (User account in teamsAccounts)
            {
                List<Team> userTeams = graph.GetTeamsByUserID(account.Id);

                // Accounts without teams are skipped before the progress fields are touched, so
                // progress only ever names an account that has teams.
                if (userTeams == null)
                { //no teams in the user account
                    continue;
                }

                StatusIniFile.PROGRESS_CurrentAccount = account;
                StatusIniFile.PROGRESS_CurrentDrive = account.Drive;

                foreach (Team team in userTeams)
                {
                    // A team shared by several accounts is returned once for each of them.
                    // Matching on Id keeps only the first occurrence, so its channels are fetched
                    // only once.
                    if (StatusIniFile.LIST_teams.Keys.Any(t => t.Id == team.Id))
                    { //if the team already exists, don't need to check its channels again
                        continue;
                    }

                    var teamChannels = graph.GetChannelsByTeamID(team.Id);
                    // Teams with no channels are left out of LIST_teams, so later channel loops
                    // never see them.
                    if (teamChannels.Any())
                    {
                        StatusIniFile.LIST_teams[team] = teamChannels;
                    }
                }
            }
            // Persists the accounts and teams collected above in one write, after every account
            // has been processed.
            StatusIniFile.WriteFile();
            return ResultValue.OK;
        }

        /// <summary>
        /// Sets isBackup before _InitBackup, which presumably prepares graph, graphToken and
        /// settings for the rest of this method.
        /// </summary>
        public ResultValue Backup()
        {
            isBackup = true;
            List<ResultValue> allResults = new List<ResultValue>();

            ResultValue resultInitBackup = _InitBackup();
            allResults.Add(resultInitBackup);
            if (resultInitBackup != ResultValue.OK)
            { //initialize backup failed
                return EndBackupOrRestore(allResults);
            }
            // The init result is always OK at this point, so it is removed to keep it from
            // weighing in the average computed at the end.
            allResults.RemoveAt(0); //no need to track the backup initialization result

            List<string> accountsCommandLine = _GetAccountsFromCommandline();
            if (accountsCommandLine.Any())
            {
                List<User> userAccounts = _GetUsers(PlatformType.MicrosoftTeams, accountsCommandLine);
                // Stops the whole run, including the team phase, when the named accounts cannot be
                // resolved. It still writes the IBI and waits for pending tasks so the error
                // status is recorded.
                if (userAccounts == null)
                {
                    settings.HEADER_iterationResult = ResultValue.Error;
                    SingleTaskManager.WriteIbi(settings);
                    SingleTaskManager.WaitAllTasks();
                    return settings.HEADER_iterationResult;
                }
                // Only the account list is written here; the team list is written later, once
                // _SetTeamsAndChannel has resolved it.
                SingleTaskManager.Write_Lists(null, userAccounts, null);

                //Start the thread "backup" for each account
                foreach (User account in userAccounts)
                {
                    StatusIniFile.PROGRESS_CurrentAccount = account;
                    StatusIniFile.PROGRESS_CurrentDrive = account.Drive;
                    // Team and channel progress are cleared so the status reflects an account job,
                    // not a leftover channel.
                    StatusIniFile.PROGRESS_CurrentTeam = null;
                    StatusIniFile.PROGRESS_CurrentChannel = null;
                    var manager = Managers.JobManagers.MicrosoftTeamsBackupManager.GetInstanceForUserBackup(graph, account, account.Drive, settings);
                    allResults.Add(manager.StartJob());
                }
            }

            // With no teams requested the run ends after the account phase. It writes the same
            // statistics as the full path, because StartJob results are already in allResults.
            if (CommandLine.Parameters.Teams.IsNullOrEmpty())
            { //Before termination, write the success result of the program to IBI
                // Waiting first lets the counts below include the rows of the last items. Without
                // it, the totals could come up short.
                varglobal.dbManager.Wait(); // the rows of the last items are still being written
                // The four values are written under the section named by the iteration index. The
                // "Last" pair counts rows since HEADER_lastStart, while the other pair uses
                // DateTime.MinValue to count every row of the iteration.
                SingleTaskManager.WriteIbi(
                    "" + settings.ITERATION_currentIndex, "LastBackupItems", varglobal.dbManager.GetNFiles(settings.ITERATION_currentIndex, settings.HEADER_lastStart).ToString(),
                    "" + settings.ITERATION_currentIndex, "LastBackupSize", varglobal.dbManager.GetNBytes(settings.ITERATION_currentIndex, settings.HEADER_lastStart).ToString(),
                    "" + settings.ITERATION_currentIndex, "BackupItems", varglobal.dbManager.GetNFiles(settings.ITERATION_currentIndex, DateTime.MinValue).ToString(),
                    "" + settings.ITERATION_currentIndex, "BackupSize", varglobal.dbManager.GetNBytes(settings.ITERATION_currentIndex, DateTime.MinValue).ToString());

                settings.HEADER_iterationResult = Utils.GetAverageResult(allResults.ToArray());

                SingleTaskManager.WriteIbi(settings);
                SingleTaskManager.WaitAllTasks();

                return settings.HEADER_iterationResult;
            }

            // Rebuilds LIST_teams from the command-line ids. No delegate graph is passed, and the
            // default createIfNotExists is false, so missing teams are never created during
            // backup.
            _SetTeamsAndChannel(graph, null, CommandLine.Parameters.Teams);
            SingleTaskManager.Write_Lists(null, null, StatusIniFile.LIST_teams);

            //Get all sharePoint sites recognized by application graphApi GUIDS
            SharePointManager spManager = varglobal.loginManager.GetSharePointManager(0, "SharePoint - Main client", null, graphToken);
            // Unlike Restore, a missing SharePoint manager only adds SomeWarnings here. Account
            // results already gathered still count toward the average.
            if (spManager == null)
            { //can't find any sharePoint site
                allResults.Add(ResultValue.SomeWarnings);
                varglobal.dbManager.Wait(); // the rows of the last items are still being written
                SingleTaskManager.WriteIbi(
                    "" + settings.ITERATION_currentIndex, "LastBackupItems", varglobal.dbManager.GetNFiles(settings.ITERATION_currentIndex, settings.HEADER_lastStart).ToString(),
                    "" + settings.ITERATION_currentIndex, "LastBackupSize", varglobal.dbManager.GetNBytes(settings.ITERATION_currentIndex, settings.HEADER_lastStart).ToString(),
                    "" + settings.ITERATION_currentIndex, "BackupItems", varglobal.dbManager.GetNFiles(settings.ITERATION_currentIndex, DateTime.MinValue).ToString(),
                    "" + settings.ITERATION_currentIndex, "BackupSize", varglobal.dbManager.GetNBytes(settings.ITERATION_currentIndex, DateTime.MinValue).ToString());

                settings.HEADER_iterationResult = Utils.GetAverageResult(allResults.ToArray());
                SingleTaskManager.WriteIbi(settings);
                SingleTaskManager.WaitAllTasks();
                return settings.HEADER_iterationResult;
            }
            // Fetches the triplet list once and reuses it for every channel lookup below.
            List<SharePointTriplet> siteList = graph.GetSharePointTripletes(spManager);

            //Start the thread "backup" for each channel
            foreach (var teamEntry in StatusIniFile.LIST_teams)
            {
                Team team = teamEntry.Key;
                foreach (Channel channel in teamEntry.Value)
                {
                    SharePointTriplet triplet = graph.GetSharePointTriplet(team.Id, channel.Id, siteList);
                    // A channel with no matching site is logged and skipped. It adds nothing to
                    // allResults, so it does not lower the averaged result.
                    if (triplet == null)
                    {
                        SingleTaskManager.WriteLog(clientName, LogType.WARNING, "The site of the '" + channel.DisplayName + "' channel (of team '" + team.DisplayName + "') could not be found.");
                        continue;
                    }

                    var manager = Managers.JobManagers.MicrosoftTeamsBackupManager.GetInstanceForTeamAndChannelBackup(graph, team, channel, triplet, settings);
                    // Account and drive progress are cleared because channel jobs are not tied to
                    // a user drive.
                    StatusIniFile.PROGRESS_CurrentAccount = null;
                    StatusIniFile.PROGRESS_CurrentDrive = null;
                    StatusIniFile.PROGRESS_CurrentTeam = team;
                    StatusIniFile.PROGRESS_CurrentChannel = channel; 
                    allResults.Add(manager.StartJob());
                }
            }

            //Before termination, write the success result of the program to IBI
            varglobal.dbManager.Wait(); // the rows of the last items are still being written
            SingleTaskManager.WriteIbi(
                "" + settings.ITERATION_currentIndex, "LastBackupItems", varglobal.dbManager.GetNFiles(settings.ITERATION_currentIndex, settings.HEADER_lastStart).ToString(),
                "" + settings.ITERATION_currentIndex, "LastBackupSize", varglobal.dbManager.GetNBytes(settings.ITERATION_currentIndex, settings.HEADER_lastStart).ToString(),
                "" + settings.ITERATION_currentIndex, "BackupItems", varglobal.dbManager.GetNFiles(settings.ITERATION_currentIndex, DateTime.MinValue).ToString(),
                "" + settings.ITERATION_currentIndex, "BackupSize", varglobal.dbManager.GetNBytes(settings.ITERATION_currentIndex, DateTime.MinValue).ToString());

            settings.HEADER_iterationResult = Utils.GetAverageResult(allResults.ToArray());

            SingleTaskManager.WriteIbi(settings);
            SingleTaskManager.WaitAllTasks();

            return settings.HEADER_iterationResult;
        }

        /// <summary>
        /// Every failure inside the try, including exceptions from null lists, is logged and turned
        /// into Error. The early returns, however, give Error without setting
        /// HEADER_iterationResult.
        /// </summary>
        internal ResultValue Restore()
        {
            try
            {
                bool success;
                // The backup location in OrgPath must be reachable under the impersonated
                // credentials before any graph or settings are loaded.
                success = varglobal.loginManager.CheckNetworkAndImpersonateCredentials(CommandLine.Parameters.OrgPath);
                if (!success)
                {
                    return ResultValue.Error;
                }

                (graphToken, graph) = _GetGraph(withCertificate: true);
                if (graph == null || graphToken == null)
                {
                    return ResultValue.Error;
                }

                (string delegateGraphToken, GraphManager delegateGraph) = _GetGraph(withCertificate: false);
                if (delegateGraphToken == null || delegateGraph == null)
                {
                    return ResultValue.Error;
                }

                (settings, varglobal.dbManager) = _GetRestoreSettings(CommandLine.Parameters.OrgPath);
                // Only the database manager is checked; settings is used as returned.
                if (varglobal.dbManager == null)
                {
                    return ResultValue.Error;
                }

                List<string> accountsCommandLine = _GetAccountsFromCommandline();
                // One timestamp is shared by every restore job of this run.
                DateTime timeStamp = DateTime.Now;
                List<ResultValue> allResults = new List<ResultValue>();
                if (accountsCommandLine.Any())
                {
                    // Replaces LIST_accounts with the named accounts. If this lookup returns null,
                    // the foreach throws and the catch reports Error.
                    StatusIniFile.LIST_accounts = _GetUsers(PlatformType.MicrosoftTeams, accountsCommandLine);
                    foreach (var account in StatusIniFile.LIST_accounts)
                    {
                        StatusIniFile.PROGRESS_CurrentAccount = account;
                        StatusIniFile.PROGRESS_CurrentDrive = account.Drive;

                        //Shortcut that allows you to quickly skip the restore of the account that doesn't exist at the starting backup path
                        string accountPath = PathManager.Combine(settings.RESTORE_iterationPath, "Users", StatusIniFile.PROGRESS_CurrentAccount.Mail);
                        // When RESTORE_rebuildFullCopy is set, the folder check is bypassed and
                        // the job runs even without a folder for this account.
                        if (!settings.RESTORE_rebuildFullCopy && !Directory.Exists(accountPath))
                        {
                            SingleTaskManager.WriteLog(clientName, LogType.WARNING, "Path \"" + accountPath + "\" not found.");
                            continue;
                        }

                        var manager = new Managers.JobManagers.MicrosoftTeamsRestoreManager(graph, null, null, StatusIniFile.PROGRESS_CurrentAccount, null, null, timeStamp, settings);
                        allResults.Add(manager.StartJob());
                    }
                }

                // With no teams requested, the result is the average of the account jobs only.
                if (CommandLine.Parameters.Teams.IsNullOrEmpty())//no teams selected
                {
                    settings.HEADER_iterationResult = Utils.GetAverageResult(allResults.ToArray());
                    return settings.HEADER_iterationResult;
                }
                // createIfNotExists makes _SetTeamsAndChannel recreate, through the delegate
                // graph, teams and channels found only in the backup.
                _SetTeamsAndChannel(graph, delegateGraph, CommandLine.Parameters.Teams, createIfNotExists: true);

                SharePointManager spManager = varglobal.loginManager.GetSharePointManager(0, "SharePoint client", null, graphToken);
                if (spManager == null)
                {
                    // Here a missing SharePoint manager aborts with Error, discarding the account
                    // results gathered so far.
                    return ResultValue.Error;
                }
                // Kept in StatusIniFile so the triplet list is available beyond this method.
                StatusIniFile.LIST_tripletes = graph.GetSharePointTripletes(spManager);

                foreach (var teamObjectInList in StatusIniFile.LIST_teams)
                {
                    //restore a single team
                    Team team = teamObjectInList.Key;

                    // Team folders are matched by display name, so a renamed team is skipped
                    // unless a full copy is being rebuilt.
                    string teamPath = PathManager.Combine(settings.RESTORE_iterationPath, "Teams", team.DisplayName);
                    if (!settings.RESTORE_rebuildFullCopy && !Directory.Exists(teamPath))
                    {
                        SingleTaskManager.WriteLog(clientName, LogType.WARNING, "Path \"" + teamPath + "\" not found.");
                        continue;
                    }

                    //restore all channels of team
                    foreach (Channel channel in teamObjectInList.Value)
                    {
                        SharePointTriplet triplet = graph.GetSharePointTriplet(team.Id, channel.Id, StatusIniFile.LIST_tripletes);
                        if (triplet == null)
                        {
                            SingleTaskManager.WriteLog(clientName, LogType.WARNING, "The site of the '" + channel.DisplayName + "' channel (of team '" + team.DisplayName + "') could not be found.");
                            continue;
                        }

                        StatusIniFile.PROGRESS_CurrentTeam = team;
                        StatusIniFile.PROGRESS_CurrentChannel = channel;
                        // The triplet supplies the user, site and section file path for the
                        // channel's files.
                        var manager = new Managers.JobManagers.MicrosoftTeamsRestoreManager(graph, team, channel, triplet.user, triplet.site, triplet.sectionFilePath, timeStamp, settings);
                        allResults.Add(manager.StartJob());
                    }
                }
                settings.HEADER_iterationResult = Utils.GetAverageResult(allResults.ToArray());             
            }
            catch (Exception e)
            {
                SingleTaskManager.WriteLog(clientName, e);
                settings.HEADER_iterationResult = ResultValue.Error;
            }
            return settings.HEADER_iterationResult;
        }

        /// <summary>
        /// Each entry has the form "team?channel?channel...", for example "Sales?General?Design":
        /// part 0 is resolved as a team and each later part as a channel of it. An entry of just
        /// "Sales" adds the team with an empty channel list, so the Backup and Restore channel
        /// loops run no jobs for it. LIST_teams is always replaced, discarding earlier contents.
        /// </summary>
        private void _SetTeamsAndChannel(GraphManager applicationGraph, GraphManager delegateGraph, IEnumerable<string> questionMarkedIDs, bool createIfNotExists = false)
        {
            StatusIniFile.LIST_teams = new Dictionary<Team, List<Channel>>();
            foreach (string questionMarkedID in questionMarkedIDs)
            {
                string[] splittedTeamAndChannel = questionMarkedID.Split('?');
                Team team = null;
                Channel channel;
                for (int i = 0; i < splittedTeamAndChannel.Length; i++)
                {
                    if (i == 0)
                    {//always a team here
                        team = applicationGraph.GetTeamByIDorName(splittedTeamAndChannel[0]);
                        if (team != null)
                        {
                            StatusIniFile.LIST_teams[team] = new List<Channel>();
                            continue;
                        }
                        // Without OrgPath there is no IBI to translate an unknown id into a name,
                        // so the entry is dropped.
                        if (CommandLine.Parameters.OrgPath.IsNullOrEmpty())
                        {
                            break;
                        }
                        // An id that is no longer live may still be recorded in the IBI with its
                        // team name, and a team under that name may now exist.
                        string teamName = new JobIbiFileReader().GetTeamNameFromTeamID(SingleTaskManager.ibi, splittedTeamAndChannel[0]);
                        if (teamName.IsNullOrEmpty())
                        {
                            break;
                        }
                        team = applicationGraph.GetTeamByIDorName(teamName);
                        if (team != null)
                        {
                            StatusIniFile.LIST_teams[team] = new List<Channel>();
                            continue;
                        }
                        // Only in restore mode is a missing team rebuilt from its backup; in
                        // backup mode team stays null and the entry ends at the break below.
                        if (createIfNotExists)
                        {
                            team = _CreateDeletedTeam(delegateGraph, teamName);
                        }
                        if (team != null && createIfNotExists)
                        {
                            StatusIniFile.LIST_teams[team] = new List<Channel>();
                            continue;
                        }
                        // break skips all channel parts of this entry, because they cannot be
                        // resolved without a team.
                        if (team == null)
                        {
                            break;
                        }
                    }
                    else
                    {//from now, always a channel here
                        channel = applicationGraph.GetChannelByIDorName(team.Id, splittedTeamAndChannel[i]);
                        if (channel != null)
                        {
                            StatusIniFile.LIST_teams[team].Add(channel);
                            continue;
                        }
                        // The IBI lookup is keyed by the team's display name, so it must match the
                        // name under which the channel was backed up.
                        string channelName = new JobIbiFileReader().GetChannelNameFromChannelID(SingleTaskManager.ibi, team.DisplayName, splittedTeamAndChannel[i]);
                        if (channelName.IsNullOrEmpty())
                        {
                            // An unresolvable channel only skips that part; the remaining channels
                            // of the entry are still tried.
                            continue;
                        }
                        channel = applicationGraph.GetChannelByIDorName(team.Id, channelName);
                        if (channel != null)
                        {
                            StatusIniFile.LIST_teams[team].Add(channel);
                            continue;
                        }
                        if (!createIfNotExists)
                        {
                            continue;
                        }
                        channel = _CreateDeletedChannel(delegateGraph, team, channelName);
                        if (channel != null)
                        {
                            StatusIniFile.LIST_teams[team].Add(channel);
                        }
                    }
                }
                // The warning quotes the text as given, which may be an id or a name.
                if (team == null)
                {
                    SingleTaskManager.WriteLog(clientName, LogType.WARNING, "The team '" + splittedTeamAndChannel[0] + "' was not found.");
                }
            }
        }

        /// <summary>
        /// Looks recursively under OrgPath for Posts.ini files inside a Teams/&lt;teamName&gt;/
        /// folder and uses the most recently written one. The filter writes each path and both test
        /// results to the console. A channel's Posts.ini under that folder also matches, so the
        /// newest of all of them wins. Returns null if no file matches, or if creation or member
        /// assignment fails.
        /// </summary>
        private static Team _CreateDeletedTeam(GraphManager delegateGraph, string teamName)
        {
            string[] filePaths = Directory.GetFiles(CommandLine.Parameters.OrgPath, "*.ini", SearchOption.AllDirectories);
            string s = PathManager.GetSeparator(CommandLine.Parameters.OrgPath);
            filePaths = filePaths.Where(p => { Console.WriteLine(p); Console.WriteLine(p.Contains(s + "Teams" + s + teamName + s)); Console.WriteLine(p.Contains(s + "Posts.ini")); return p.Contains(s + "Teams" + s + teamName + s) && p.Contains(s + "Posts.ini"); }).ToArray();
            string lastWrittenPath = filePaths.OrderByDescending(path => new FileInfo(path).LastWriteTime).FirstOrDefault();
            if (lastWrittenPath == null)
            {
                return null;
            }
            IniFile iniFile = new IniFile(lastWrittenPath, loadFromPath: true);

            Team warehouseTeam = DataConverter.PostsIniFileSection_To_Team(iniFile);
            // Keeps a reference to the full member list before Members is narrowed.
            List<ConversationMember> ownerMembers = warehouseTeam.Members;
            // The team is created with only members whose single role is "owner". The complete
            // list saved above is then applied by SetMembersToTeam.
            warehouseTeam.Members = warehouseTeam.Members.Where(m => m.Roles.Count == 1 && m.Roles[0] == "owner").ToList();
            var createdTeam = delegateGraph.CreateTeam(warehouseTeam);
            if (createdTeam == null)
            {
                return null;
            }

            bool success = delegateGraph.SetMembersToTeam(createdTeam.Id, ownerMembers);
            if (!success)
            {
                return null;
            }
            return createdTeam;
        }

        private static Channel _CreateDeletedChannel(GraphManager delegateGraph, Team team, string channelName)
        {
            string[] filePaths = Directory.GetFiles(CommandLine.Parameters.OrgPath, "*.ini", SearchOption.AllDirectories);
            string s = PathManager.GetSeparator(CommandLine.Parameters.OrgPath);
            // Requires the exact segment Teams/<team display name>/<channel name>/Posts.ini. The
            // display name is that of the live team, so it must equal the backed-up folder name.
            filePaths = filePaths.Where(path => path.Contains(s + "Teams" + s + team.DisplayName + s + channelName + s + "Posts.ini")).ToArray();
            string lastWrittenPath = filePaths.OrderByDescending(path => new FileInfo(path).LastWriteTime).FirstOrDefault();
            if (lastWrittenPath == null)
            {
                return null;
            }
            IniFile iniFile = new IniFile(lastWrittenPath, loadFromPath: true);

            Channel warehouseChannel = DataConverter.PostsIniFileSection_To_Channel(iniFile);
            // The result of CreateChannel is returned as is, so a failed creation presumably
            // yields null, which the caller treats as "not added".
            var createdChannel = delegateGraph.CreateChannel(team.Id, warehouseChannel);
            return createdChannel;
        }

        /// <summary>
        /// Builds the SharePoint documents path of a channel. A non-empty siteName replaces the
        /// team-based prefix. For example, team "Sales" with channel "Q1 Plans" gives
        /// "Sales/Documents/Q1 Plans" when the channel is standard, "Sales-Q1Plans/Documents" when
        /// it is shared, and "Sales-Q1Plans/Documents/Q1 Plans" for any other membership type.
        /// </summary>
        private static string _GetChannelSharePointFolder(Channel channel, string teamName, string siteName)
        {
            switch (channel.MembershipType)
            {
                case ChannelMembershipType.Standard:
                    return siteName.IsNullOrEmpty() ? teamName + "/Documents/" + channel.DisplayName : siteName + "/Documents/" + channel.DisplayName;
                case ChannelMembershipType.Shared:
                    // Spaces are removed only inside the site-name part; the channel folder name
                    // keeps its spaces.
                    return siteName.IsNullOrEmpty() ? teamName + "-" + channel.DisplayName.Replace(" ", "") + "/Documents" : siteName + "/Documents";
                default:
                    return siteName.IsNullOrEmpty() ? teamName + "-" + channel.DisplayName.Replace(" ", "") + "/Documents/" + channel.DisplayName : siteName + "/Documents/" + channel.DisplayName;
            }
        }
    }
}
