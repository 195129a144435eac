/*
 * Backs up one SharePoint site: its document libraries as files, and its lists and pages as JSON.
 * FillQueueTask creates the site's local folder, asks the SharePoint client for the site's
 * libraries and explores them through the base class. It then writes each list that has items and
 * each page that has web parts to Lists\<id>.json or Pages\<id>.json, and records each successful
 * write in the database. The returned result averages only those JSON writes and is OK when none
 * was attempted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Graph.Models;
using Microsoft.VisualBasic.CompilerServices;
using Newtonsoft.Json;

namespace Dorletia.OnedriveModule.Managers.JobManagers
{
	public class SharePointBackupManager : BackupManager
	{
		/// <summary>
		/// The SharePoint client passed in is renamed to this manager's client name, "&lt;site&gt;
		/// client".
		/// </summary>
		public SharePointBackupManager(Microsoft.Graph.Models.Site site, JobIbiFile settings, SharePointManager sharepoint, ref GraphManager graph) : base(settings, site.DisplayName + " client")
		{
			this.site = site;
			this.sharepoint = sharepoint;
			this.sharepoint.clientName = this.clientName;
			this.graph = graph;
		}

		protected override ResultValue FillQueueTask()
		{
			List<ResultValue> results = new List<ResultValue>();
			string currentSiteLocalPath = Path.Combine(new string[]
			{
				this.settings.ITERATION_iterationFolderPath,
				StatusIniFile.PROGRESS_CurrentSite.DisplayName
			});
			if (!System.IO.Directory.Exists(PathManager.Check(currentSiteLocalPath)))
			{
				System.IO.Directory.CreateDirectory(PathManager.Check(currentSiteLocalPath));
			}
			FileFolderEntity currentSite = FileFolderEntity.GetSite(StatusIniFile.PROGRESS_CurrentSite.Id, StatusIniFile.PROGRESS_CurrentSite.DisplayName);
			Utils.Add(currentSite);
			List<FileFolderEntity> oneDriveSPFolders = this.sharepoint.GetChildren(currentSite, false, null);
			// Each child of the site is treated as a library, and their count is logged.
			SingleTaskManager.WriteLog(this.site.DisplayName + " client", LogType.INFO, string.Format("Il sito {0} ha {1} librerie", StatusIniFile.PROGRESS_CurrentSite.Name, oneDriveSPFolders.Count));
			// Library contents go through the base ExploreList, and their outcome is not added to
			// results.
			base.ExploreList(this.sharepoint, oneDriveSPFolders);

			// The lists and pages of the site, as the restore reads them (SP_List / SP_Page rows)
			JsonSerializerSettings jsonSerializer = new JsonSerializerSettings
			{
				Formatting = Formatting.Indented,
				ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
				NullValueHandling = NullValueHandling.Ignore
			};
			// Lists and then pages each add one result for every JSON file they try to write.
			this.ProcessSiteLists(currentSiteLocalPath, jsonSerializer, ref results);
			this.ProcessSitePages(currentSiteLocalPath, jsonSerializer, ref results);
			return results.Any() ? Utils.GetAverageResult(results.ToArray()) : ResultValue.OK;
		}

		protected override string _GetCurrentItemPath()
		{
			return PathManager.Combine(new string[]
			{
				this.settings.ITERATION_iterationFolderPath,
				StatusIniFile.PROGRESS_CurrentSite.DisplayName
			});
		}

		protected override string _GetFolderNameAfterIterationPath()
		{
			return StatusIniFile.PROGRESS_CurrentSite.DisplayName;
		}

		protected override FileFolderPair _GetPair(FileFolderEntity sourceRes)
		{
			if (Utils.CheckAbort(this.settings, this, null, null))
			{
				return null;
			}
			// sourceRes.path is appended directly to the iteration folder; no site-name segment is
			// added here.
			string resPath = PathManager.Combine(this.settings.ITERATION_iterationFolderPath, sourceRes.path);
			FileFolderEntity local;
			if (!sourceRes.IsAFile())
			{
				local = FileFolderEntity.GetLocalFolder(resPath, sourceRes.date);
			}
			else
			{
				local = FileFolderEntity.GetLocalFile(resPath, sourceRes.size, sourceRes.date);
			}
			return new FileFolderPair(sourceRes, local);
		}

		/// <summary>
		/// Writes each list that has items as indented JSON, dated by its most recently modified
		/// item. It writes when the run is full or when IsToLoad reports the list as changed.
		/// list.Items must be loaded, because Count is read.
		/// </summary>
		protected void ProcessSiteLists(string currentSiteLocalPath, JsonSerializerSettings jsonSerializer, ref List<ResultValue> results)
		{
			List<Microsoft.Graph.Models.List> siteLists = this.graph.GetSiteLists(this.site.Id);
			foreach (Microsoft.Graph.Models.List list in siteLists)
			{
				if (list.Items.Count != 0)
				{
					// The newest item's LastModifiedDateTime becomes the list's date and is what
					// IsToLoad compares.
					DateTime date = list.Items.OrderByDescending((ListItem item) => item.LastModifiedDateTime).First<ListItem>().LastModifiedDateTime.Value.DateTime;
					FileFolderEntity currentSPList = FileFolderEntity.GetSPList(this.site.Id, list.Id, StatusIniFile.PROGRESS_CurrentSite.DisplayName, list.DisplayName ?? list.Name, date);
					string destinationFilePath = PathManager.Combine(new string[]
					{
						currentSiteLocalPath,
						"Lists",
						list.Id + ".json"
					});
					FileFolderEntity destinationFile = FileFolderEntity.GetLocalFile(destinationFilePath, 0L, date);
					// A default dateToCompare means a full backup, so every list is written
					// without asking IsToLoad.
					if (this.settings.dateToCompare == default(DateTime) || this.IsToLoad(new FileFolderPair(currentSPList, destinationFile)))
					{
						string json = JsonConvert.SerializeObject(list, jsonSerializer);
						// A failed write adds Error and skips the database row, so the list is not
						// recorded for this iteration.
						bool success = this.destination.CreateFile(destinationFilePath, FileFolderEntityType.SP_List, Encoding.UTF8.GetBytes(json), null);
						results.Add(success ? ResultValue.OK : ResultValue.Error);
						if (success)
						{
							// Recorded under the current iteration index.
							varglobal.dbManager.Insert(currentSPList, destinationFilePath, this.settings.ITERATION_currentIndex);
						}
					}
				}
			}
		}

		/// <summary>
		/// Follows the same flow as ProcessSiteLists, for pages: pages without web parts are
		/// skipped, the page's own LastModifiedDateTime is its date, and the file goes to
		/// Pages\&lt;id&gt;.json.
		/// </summary>
		protected void ProcessSitePages(string currentSiteLocalPath, JsonSerializerSettings jsonSerializer, ref List<ResultValue> results)
		{
			// The listing goes through Utils.CreateWaitingTimer and blocks on the async
			// GetSitePages with .Result.
			foreach (SitePage page in Utils.CreateWaitingTimer<List<SitePage>>(() => this.graph.GetSitePages(this.site.Id).Result, Utils.GetOrigin(), "Listing site pages " + this.site.Id, this.clientName, true))
			{
				if (page.WebParts.Count != 0)
				{
					DateTime date = page.LastModifiedDateTime.Value.DateTime;
					FileFolderEntity currentSPPage = FileFolderEntity.GetSPPage(this.site.Id, page.Id, StatusIniFile.PROGRESS_CurrentSite.DisplayName, page.Name, date);
					string destinationFilePath = PathManager.Combine(new string[]
					{
						currentSiteLocalPath,
						"Pages",
						page.Id + ".json"
					});
					FileFolderEntity destinationFile = FileFolderEntity.GetLocalFile(destinationFilePath, 0L, date);
					if (this.settings.dateToCompare == default(DateTime) || this.IsToLoad(new FileFolderPair(currentSPPage, destinationFile)))
					{
						string json = JsonConvert.SerializeObject(page, jsonSerializer);
						bool success = this.destination.CreateFile(destinationFilePath, FileFolderEntityType.SP_Page, Encoding.UTF8.GetBytes(json), null);
						results.Add(success ? ResultValue.OK : ResultValue.Error);
						if (success)
						{
							varglobal.dbManager.Insert(currentSPPage, destinationFilePath, this.settings.ITERATION_currentIndex);
						}
					}
				}
			}
		}

		private Microsoft.Graph.Models.Site site;

		private SharePointManager sharepoint;

		private GraphManager graph;
	}
}
