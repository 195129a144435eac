/*
 * Maps backed-up local OneDrive items back to OneDrive paths for the restore base class,
 * optionally placing them under a destination folder.
 */
using System;
using Dorletia.OnedriveModule.Managers.JobManagers;
using Microsoft.Graph.Models;
using Newtonsoft.Json;

namespace Dorletia.OnedriveModule.Managers.JobManagers
{
	internal class OneDriveRestoreManager : RestoreManager
	{
		public OneDriveRestoreManager(GraphManager graph, Microsoft.Graph.Models.User user, JobIbiFile settings, string destinationPath) : base(graph, settings, user.Mail + " - Main task")
		{
			this.user = user;
			this.destinationPath = destinationPath;
		}

		/// <summary>
		/// Returns null on abort. Otherwise the OneDrive path is extracted from the local path for
		/// the tenant domain and prefixed with destinationPath when that is not empty. For example,
		/// destinationPath "Restored" and an extracted "Docs\a.txt" give Restored/Docs/a.txt once
		/// backslashes become slashes.
		/// </summary>
		protected override FileFolderPair _GetPair(FileFolderEntity sourceRes)
		{
			if (Utils.CheckAbort(this.settings, this, null, null))
			{
				return null;
			}
			string tenant = varglobal.microsoftAuth.domain;
			string odPath = PathManager.ExtractOneDrivePathFromLocalPath(sourceRes.path, tenant);
			if (this.destinationPath != "")
			{
				odPath = this.destinationPath + "/" + odPath;
			}
			FileFolderEntity online;
			if (!sourceRes.IsAFile())
			{
				online = FileFolderEntity.GetOneDriveFolder(null, odPath.Replace("\\", "/"), "", sourceRes.date);
			}
			else
			{
				online = FileFolderEntity.GetOneDriveFile(null, odPath.Replace("\\", "/"), "", sourceRes.size, sourceRes.date);
			}
			return new FileFolderPair(sourceRes, online);
		}

		protected override string _GetFolderNameAfterIterationPath()
		{
			return this.user.Mail;
		}

		protected override string _GetCurrentItemPath()
		{
			return PathManager.Combine(this.settings.ITERATION_iterationFolderPath, this.user.Mail);
		}

		private Microsoft.Graph.Models.User user;

		/// <summary>
		/// An empty string restores items to their original location.
		/// </summary>
		protected string destinationPath;
	}
}
