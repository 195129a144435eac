/*
 * Runs the SharePoint commands ListSites, Backup and Restore, each returning a ResultValue.
 * ListSites and Restore get a Graph token and manager through _GetGraph and store them on the
 * instance. Backup doesn't call _GetGraph and uses the stored graph and graphToken after
 * _InitBackup. Backup and Restore both build a main SharePointManager, resolve the requested site
 * IDs to triplets, record them in StatusIniFile and run one job per site. Backup collects the job
 * results for EndBackupOrRestore, while Restore folds them into the job's iteration result.
 */
namespace Dorletia.OnedriveModule
{
    using Dorletia.OnedriveModule.Managers;
    using Dorletia.OnedriveModule.Managers.JobManagers;
    using Dorletia.OnedriveModule.Model;
    using System;
    using System.Collections.Generic;
    using System.Data.SQLite;
    using System.Linq;

    public class SharePointFunctions : Functions
    {
        /// <summary>
        /// List SharePoint Sites.
        /// </summary>
        public ResultValue ListSites()
        {
            // Both values must be present; if either is null, the method returns Error before any
            // listing.
            var (graph_token, graph) = _GetGraph(true);
            graphToken = graph_token;
            this.graph = graph;
            if (this.graph == null || graphToken == null)
            {
                return ResultValue.Error;
            }

            // Replaces the stored triplet list with every site Graph returns, then writes the
            // status file.
            StatusIniFile.LIST_tripletes = graph.GetSharePointTripletes(null);
            StatusIniFile.WriteFile();
            return ResultValue.OK;
        }

        /// <summary>
        /// Backup all SharePoint Sites.
        /// </summary>
        public ResultValue Backup()
        {
            isBackup = true;
            var results = new List<ResultValue>();
            // The init result sits alone at index 0. On failure it is the only result passed to
            // EndBackupOrRestore; on success it is removed, so the list holds only per-site
            // results.
            results.Add(_InitBackup());
            if (results[0] != ResultValue.OK)
            {
                return EndBackupOrRestore(results);
            }
            results.RemoveAt(0);

            SharePointManager sp_client = varglobal.loginManager.GetSharePointManager(0, "SharePoint - Main client", null, graphToken);
            if (sp_client == null)
            {
                results.Add(ResultValue.Error);
                return EndBackupOrRestore(results);
            }

            // Start SharePoint Backup Jobs and populate Status.ini
            var sites = new Queue<string>(CommandLine.Parameters.Sites);
            while (sites.Any())
            {
                // Site IDs that resolve to null are skipped and add no result. Resolved sites are
                // appended to the existing triplet list and shown as current progress before their
                // job runs.
                var site_triplet = graph.GetSharePointTripletBySiteID(sites.Dequeue(), sp_client, false);
                if (site_triplet != null)
                {
                    StatusIniFile.LIST_tripletes.Add(site_triplet);
                    StatusIniFile.PROGRESS_CurrentAccount = site_triplet.user;
                    StatusIniFile.PROGRESS_CurrentSite = site_triplet.site;

                    var job = new SharePointBackupManager(site_triplet.site, settings, site_triplet.sp, ref graph);
                    var result = job.StartJob();
                    results.Add(result);
                }
            }
            // Writes the collected triplets once, after every job has run.
            SingleTaskManager.Write_Lists(StatusIniFile.LIST_tripletes, null, null, graph);

            return EndBackupOrRestore(results);
        }

        /// <summary>
        /// Restore specified SharePoint Sites.
        /// </summary>
        public ResultValue Restore()
        {
            try
            {
                // Impersonificare utenza del network, se è definito un network path
                bool isEsit = varglobal.loginManager.CheckNetworkAndImpersonateCredentials(CommandLine.Parameters.OrgPath);
                // A failed credential check ends the restore before Graph is contacted.
                if (!isEsit) return ResultValue.Error;

                (string graph_token, GraphManager graph) = _GetGraph(true);
                graphToken = graph_token;
                this.graph = graph;

                if (this.graph == null || graphToken == null)
                {
                    return ResultValue.Error;
                }

                // Initialize Graph Manager
                SharePointManager sp_client = varglobal.loginManager.GetSharePointManager(0, "SharePoint - Main client", null, graph_token);
                if (sp_client == null)
                {
                    return ResultValue.Error;
                }

                #region Get sites
                if (CommandLine.Parameters.Sites.IsNullOrEmpty())
                {
                    varglobal.Error = "No site specified.";
                    SingleTaskManager.WriteLog(nameof(SharePointFunctions), LogType.ERROR, varglobal.Error);
                    return ResultValue.Error;
                }

                // Get sites
                var sites = _GetSites(graph, CommandLine.Parameters.Sites, sp_client, true).ToList();

                StatusIniFile.LIST_tripletes = sites;

                if (!sites.Any())
                {
                    return ResultValue.Error;
                }
                #endregion

                // Initialize Restore Manager
                var destinationPath = CommandLine.Parameters.DestinationPath.TrimEnd('/');
                destinationPath = Utility.RemoveSpecialCharacters(destinationPath, "_", true);

                var orgPath = CommandLine.Parameters.OrgPath.TrimEnd('\\');

                (JobIbiFile jobIbiFile, OD_SP_MT_DBManager dBManager) = _GetRestoreSettings(orgPath);
                varglobal.dbManager = dBManager;
                if (varglobal.dbManager == null)
                {
                    return ResultValue.Error;
                }

                foreach (var site_triplet in sites)
                {
                    StatusIniFile.PROGRESS_CurrentSite = site_triplet.site;
                    var job = new SharePointRestoreManager(graph, site_triplet, jobIbiFile, destinationPath);
                    var site_result = job.StartJob();
                    // Each site result is combined with the running value through
                    // GetAverageResult, starting from the value loaded with the settings, so the
                    // return reflects every site.
                    jobIbiFile.HEADER_iterationResult = Utils.GetAverageResult(new[] { jobIbiFile.HEADER_iterationResult, site_result });
                }
                return jobIbiFile.HEADER_iterationResult;
            }
            catch (Exception ex)
            {
                // Any exception is logged and reported as Error.
                SingleTaskManager.WriteLog(nameof(SharePointFunctions), ex);
                return ResultValue.Error;
            }
        }

    }

}
