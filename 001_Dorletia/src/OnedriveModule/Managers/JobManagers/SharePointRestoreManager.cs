/*
 * Maps backed-up SharePoint files and folders back to SharePoint paths for the restore base class.
 * When a destination is given, its folders are inserted after the first two segments of each
 * online path.
 */
using System.Collections.Generic;
using System.Linq;
using Dorletia.OnedriveModule.Model;
using Newtonsoft.Json;

namespace Dorletia.OnedriveModule.Managers.JobManagers
{
	internal class SharePointRestoreManager : RestoreManager
	{
		public SharePointRestoreManager(GraphManager graph, SharePointTriplet sharePointTriplet, JobIbiFile settings, string destinationPath) : base(graph, settings, sharePointTriplet.site.DisplayName + " - Main task")
		{
			this.sharePointTriplet = sharePointTriplet;
			this.destinationPath = destinationPath;
		}

		/// <summary>
		/// Returns null on abort. Otherwise the online path is extracted from the local one using
		/// the tenant domain and the triplet's site name, and the item ids are left null.
		/// </summary>
		protected override FileFolderPair _GetPair(FileFolderEntity sourceRes)
		{
			if (Utils.CheckAbort(this.settings, this, null, null))
			{
				return null;
			}
			string tenant = varglobal.microsoftAuth.domain;
			string onlineSPPath = PathManager.ExtractSharePointPathFromLocalPath(sourceRes.path, tenant, this.sharePointTriplet.spSite().Name);
			if (!ClassExtender.IsNullOrEmpty(this.destinationPath))
			{
				List<string> foldersNames = PathManager.GetFoldersNames(onlineSPPath);
				List<string> destinationFoldersNames = PathManager.GetFoldersNames(this.destinationPath);
				// Keeps the first two segments, inserts the destination's segments, then appends
				// the rest, all joined with "/". For example, A/B/C/d.txt with destination X/Y
				// gives A/B/X/Y/C/d.txt.
				onlineSPPath = string.Join<string>("/", foldersNames.Take(2).Concat(destinationFoldersNames).Concat(foldersNames.Skip(2)));
			}
			FileFolderEntity online;
			if (!sourceRes.IsAFile())
			{
				online = FileFolderEntity.GetSharePointFolder(null, null, null, onlineSPPath, "", sourceRes.date);
			}
			else
			{
				online = FileFolderEntity.GetSharePointFile(null, null, null, onlineSPPath, "", sourceRes.size, sourceRes.date);
			}
			return new FileFolderPair(sourceRes, online);
		}

		protected override string _GetFolderNameAfterIterationPath()
		{
			return StatusIniFile.PROGRESS_CurrentSite.DisplayName;
		}

		protected override string _GetCurrentItemPath()
		{
			return PathManager.Combine(new string[]
			{
				this.settings.ITERATION_iterationFolderPath,
				StatusIniFile.PROGRESS_CurrentSite.DisplayName
			});
		}

		private SharePointTriplet sharePointTriplet;

		/// <summary>
		/// A null or empty value keeps the original path.
		/// </summary>
		protected string destinationPath;
	}
}
