/*
 * Saves a backup job's state into an INI-style job file and exports lookup lists of SharePoint
 * sites, users and Teams channels. Write_OneDrive_Backup_Settings writes its sections in a fixed
 * order: HEADER, BACKUP, SETTINGS, ITERATION, then one section for each recorded iteration. The
 * BACKUP step reads the global command to pick a product letter, and it repeats its write until
 * the backup id can be read back from the file. Write_Lists exports only sites when a site list is
 * given, and otherwise exports users and teams. Every value goes through the IniFile's
 * IniWriteValue and IniReadValue.
 */
using Dorletia.OnedriveModule.Model;
using Microsoft.Graph.Models;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Dorletia.OnedriveModule.Registers
{
    internal class JobIbiFileWriter
    {
        /// <summary>
        /// Iteration sections are named by their zero-based position in settings.iterations, not by
        /// any stored index, so three iterations produce sections "0", "1" and "2".
        /// </summary>
        public static void Write_OneDrive_Backup_Settings(JobIbiFile settings)
        {
            _WriteHeader(settings);
            _WriteBackup(settings);
            _WriteSettings(settings);
            _WriteIteration(settings);

            //write n iteration
            int index = 0;
            foreach (var iteration in settings.iterations)
            {
                _WriteNIteration(settings, iteration, index);
                index++;
            }
        }

        private static void _WriteHeader(JobIbiFile settings)
        {
            // LastResult is stored as the enum's integer value. Timestamps are 14-digit
            // year-to-second stamps with no separators, so they sort as text.
            settings.ibiFile.IniWriteValue("HEADER", "LastResult", ((int)settings.HEADER_iterationResult).ToString());
            settings.ibiFile.IniWriteValue("HEADER", "LastStart", settings.HEADER_lastStart.ToString("yyyyMMddHHmmss"));
            settings.ibiFile.IniWriteValue("HEADER", "LastEnd", settings.HEADER_lastEnd.ToString("yyyyMMddHHmmss"));
            settings.ibiFile.IniWriteValue("HEADER", "IsRunning", settings.HEADER_isRunning ? "yes" : "no");
        }

        private static void _WriteBackup(JobIbiFile settings)
        {
            // Writes the product letter and BackupId, waits 500 ms, then reads BackupId back; it
            // leaves the loop only once that read returns a non-empty value.
            do
            {
                // A command other than these three leaves the Product key as it already was.
                switch (varglobal.command)
                {
                    case Command365.BACKUPONEDRIVE:
                        //save control strings
                        settings.ibiFile.IniWriteValue("BACKUP", "Product", "O");
                        break;
                    case Command365.BACKUPSHAREPOINT:
                        //save control strings
                        settings.ibiFile.IniWriteValue("BACKUP", "Product", "S");
                        break;
                    case Command365.BACKUPTEAMS:
                        //save control strings
                        settings.ibiFile.IniWriteValue("BACKUP", "Product", "T");
                        break;
                }
                settings.ibiFile.IniWriteValue("BACKUP", "BackupId", settings.BACKUP_idBackup);
                Thread.Sleep(500);
            } while (settings.ibiFile.IniReadValue("BACKUP", "BackupId", "").Equals(""));
            settings.ibiFile.IniWriteValue("BACKUP", "BackupId", settings.BACKUP_idBackup);
            // After the id is confirmed, the organisation name comes from the command-line domain.
            // FirstExecution is written only when it reads empty, so the first run's start time is
            // kept across later runs.
            settings.ibiFile.IniWriteValue("BACKUP", "OrgName", CommandLine.Parameters.Domain);

            //write default values for new jobs registers or if it is backup( not restore)
            if (settings.ibiFile.IniReadValue("BACKUP", "FirstExecution").Equals(""))
                settings.ibiFile.IniWriteValue("BACKUP", "FirstExecution", settings.HEADER_lastStart.ToString("yyyyMMddHHmmss"));
            // CycleNumber and LastCopy both take ITERATION_currentIndex.
            settings.ibiFile.IniWriteValue("BACKUP", "CycleNumber", settings.ITERATION_currentIndex.ToString());
            settings.ibiFile.IniWriteValue("BACKUP", "NumOfCopies", settings.BACKUP_nCopies.ToString());
            settings.ibiFile.IniWriteValue("BACKUP", "LastCopy", settings.ITERATION_currentIndex.ToString());
            settings.ibiFile.IniWriteValue("BACKUP", "BackupType", settings.BACKUP_backupType.ToString());
        }

        private static void _WriteSettings(JobIbiFile settings)
        {
            // List values are joined with "|", so an empty list writes an empty value. Filter
            // actions and comparisons are stored as integers.
            settings.ibiFile.IniWriteValue("SETTINGS", "SpecifiedExtensions", string.Join("|", settings.SETTINGS_extensions));
            settings.ibiFile.IniWriteValue("SETTINGS", "ExtensionsFilterAction", ((int)settings.SETTINGS_extensionsFilterAction).ToString());
            settings.ibiFile.IniWriteValue("SETTINGS", "UseFileSizeFilter", settings.SETTINGS_useFileSizeFilter.ToString());
            settings.ibiFile.IniWriteValue("SETTINGS", "FileSizeFilterAction", ((int)settings.SETTINGS_fileSizeFilterAction).ToString());
            settings.ibiFile.IniWriteValue("SETTINGS", "FileSizeFilterCompare", ((int)settings.SETTINGS_fileSizeFilterCompare).ToString());
            settings.ibiFile.IniWriteValue("SETTINGS", "FileSize", settings.SETTINGS_fileSize.ToString());
            settings.ibiFile.IniWriteValue("SETTINGS", "ExcludedPaths", string.Join("|", settings.SETTINGS_excludedPaths.Select(r => r.ToString()))); 
        }

        private static void _WriteIteration(JobIbiFile settings)
        {
            // Records which iteration is current and the folder it writes into.
            settings.ibiFile.IniWriteValue("ITERATION", "CurrentIndex", settings.ITERATION_currentIndex.ToString());
            settings.ibiFile.IniWriteValue("ITERATION", "BackupFolderPath", settings.ITERATION_iterationFolderPath);
        }

        private static void _WriteNIteration(JobIbiFile settings, IterationJobIbiFile iteration, int currentIndex)
        {
            // The section name is the iteration's position, matching the index counted by the
            // caller.
            settings.ibiFile.IniWriteValue(currentIndex.ToString(), "Path", iteration.path);
            settings.ibiFile.IniWriteValue(currentIndex.ToString(), "DateTime", iteration.dateTime.ToString("yyyyMMddHHmmss"));
            // Position 0 is always written as "F", whatever its stored type. LastBackup* keys hold
            // what this iteration transferred, while BackupItems and BackupSize hold the totals of
            // its folder.
            settings.ibiFile.IniWriteValue(currentIndex.ToString(), "BackupType", currentIndex == 0 ? "F" : iteration.backupType.ToString());
            settings.ibiFile.IniWriteValue(currentIndex.ToString(), "LastBackupItems", iteration.nFiles_Done_iteration.ToString());
            settings.ibiFile.IniWriteValue(currentIndex.ToString(), "LastBackupSize", iteration.nBytes_Done_iteration.ToString());
            settings.ibiFile.IniWriteValue(currentIndex.ToString(), "BackupItems", iteration.nFiles_Tot_iterationFolder.ToString());
            settings.ibiFile.IniWriteValue(currentIndex.ToString(), "BackupSize", iteration.nBytes_Tot_iterationFolder.ToString());
        }

        /// <summary>
        /// When sites_users is non-null, only sites are exported and the method returns early, so
        /// users and teams passed in the same call are not written.
        /// </summary>
        public static void Write_Lists(IniFile ibiFile, List<SharePointTriplet> sites_users, List<User> users, Dictionary<Team, List<Channel>> teams_channels)
        {
            //export sites and users
            if (sites_users != null)
            {
                foreach (SharePointTriplet site_user in sites_users)
                {
                    // Stores two SITES keys for each site, name to id and id to "name|id", so a
                    // site can be looked up either way.
                    ibiFile.IniWriteValue("SITES", site_user.site.Name, site_user.site.Id);
                    ibiFile.IniWriteValue("SITES", site_user.site.Id, site_user.site.Name + "|" + site_user.site.Id);
                    // A GraphManager is fetched for each site, and every Graph call blocks on its
                    // task through .Result.
                    GraphManager graphManager = GraphManager.GetInstance(varglobal.loginManager.GetTokenWithCertificate());
                    Site site = graphManager.graph.Sites[site_user.site.Id].GetAsync().Result;
                    // Pages through the tenant's groups, following OdataNextLink, until a group's
                    // DisplayName equals the site name; the first match wins.
                    var groupsPage = graphManager.graph.Groups.GetAsync().Result;
                    Group siteGroup =(groupsPage.Value.FirstOrDefault(g => g.DisplayName == site_user.site.Name));
                    while (siteGroup == null && groupsPage.OdataNextLink != null)
                    {
                        groupsPage = graphManager.graph.Groups.WithUrl(groupsPage.OdataNextLink).GetAsync().Result;
                        siteGroup = groupsPage.Value.FirstOrDefault(g => g.DisplayName == site_user.site.Name);
                    }
                    // A site with no matching group gets only its SITES entries and no per-site
                    // section.
                    if(siteGroup != null){
                        // Collects every page of the group's members into one list before anything
                        // is written.
                        var membersPage = graphManager.graph.Groups[siteGroup.Id].Members.GetAsync().Result;
                        List<DirectoryObject> members = membersPage.Value;
                        while (membersPage.OdataNextLink != null)
                        {
                            membersPage = graphManager.graph.Groups[siteGroup.Id].Members.WithUrl(membersPage.OdataNextLink).GetAsync().Result;
                            members.AddRange(membersPage.Value);
                        }
                           
                // The per-site section is named by the site Id and holds the site's id, its name,
                // the group's description and the member ids joined with "|".
                ibiFile.IniWriteValue(site_user.site.Id, "ID", site_user.site.Id);
                ibiFile.IniWriteValue(site_user.site.Id, "Name", site_user.site.Name);
                ibiFile.IniWriteValue(site_user.site.Id, "Description", siteGroup.Description);
                ibiFile.IniWriteValue(site_user.site.Id, "MembersIDs", string.Join("|", members.Select(m => m.Id)));
                    }
             
                }
                return;
            }

            //export users
            if (users != null)
                foreach (User user in users)
                {
                    // USERS maps mail to id and id to mail, for lookup in both directions.
                    ibiFile.IniWriteValue("USERS", user.Mail, user.Id);
                    ibiFile.IniWriteValue("USERS", user.Id, user.Mail);
                }

            //export teams and channels
            if (teams_channels != null)
                foreach (KeyValuePair<Team, List<Channel>> t in teams_channels)
                {
                    // A section named by the team id holds its name. A section named by the team's
                    // display name holds its id and each channel both ways, name to id and id to
                    // name.
                    ibiFile.IniWriteValue(t.Key.Id, "Name", t.Key.DisplayName);
                    ibiFile.IniWriteValue(t.Key.DisplayName, "ID", t.Key.Id);
                    foreach (Channel c in t.Value)
                    {
                        ibiFile.IniWriteValue(t.Key.DisplayName, c.DisplayName, c.Id);
                        ibiFile.IniWriteValue(t.Key.DisplayName, c.Id, c.DisplayName);
                    }
                }
        }
    }
}
