/*
 * Backs up one OneDrive account into a folder named after the account's mail under the iteration
 * folder, which can be local or on the network. FillQueueTask makes sure that folder exists, gets
 * a OneDrive client, lists the root with ProcessFile as the callback and hands the items to the
 * base ExploreList. _GetPair maps each online item to its local counterpart.
 */
using System;
using System.Collections.Generic;
using Microsoft.Graph.Models;
using Newtonsoft.Json;

namespace Dorletia.OnedriveModule.Managers.JobManagers
{
	public class OneDriveBackupManager : BackupManager
	{
		public OneDriveBackupManager(Microsoft.Graph.Models.User user, JobIbiFile settings) : base(settings, user.Mail + " - Main task")
		{
			this.user = user;
		}

		protected override ResultValue FillQueueTask()
		{
			// The account comes from StatusIniFile.PROGRESS_CurrentAccount, which must be set
			// before this runs.
			string path = System.IO.Path.Combine(new string[]
			{
				this.settings.ITERATION_iterationFolderPath,
				StatusIniFile.PROGRESS_CurrentAccount.Mail
			});
			if (!System.IO.Directory.Exists(PathManager.Check(path)))
			{
				// Network destinations are created through NetworkManager; local ones through
				// System.IO.
				if (PathManager.IsNetworkPath(path))
				{
					new NetworkManager("Network - Destination client").CreateFolder(path, FileFolderEntityType.FN_Folder, null);
				}
				else
				{
					System.IO.Directory.CreateDirectory(PathManager.Check(path));
				}
			}
			OneDriveManager oneDrive = varglobal.loginManager.GetOneDriveManager(-1, StatusIniFile.PROGRESS_CurrentAccount.Mail + " client", StatusIniFile.PROGRESS_CurrentAccount, StatusIniFile.PROGRESS_CurrentDrive.Id, null);
			if (oneDrive == null)
			{
				// Without a OneDrive client the task ends with Error before anything is listed.
				return ResultValue.Error;
			}
			FileFolderEntity odroot = FileFolderEntity.GetOneDriveRoot();
			List<FileFolderEntity> onedriveRootItems = oneDrive.GetChildren(odroot, false, new Action<FileFolderEntity>(this.ProcessFile));
			base.ExploreList(oneDrive, onedriveRootItems);
			return ResultValue.OK;
		}

		protected override string _GetCurrentItemPath()
		{
			return PathManager.Combine(this.settings.ITERATION_iterationFolderPath, StatusIniFile.PROGRESS_CurrentAccount.Mail);
		}

		protected override string _GetFolderNameAfterIterationPath()
		{
			return StatusIniFile.PROGRESS_CurrentAccount.Mail;
		}

		protected override FileFolderPair _GetPair(FileFolderEntity sourceRes)
		{
			// On abort, null is returned, so no pair is made for this item.
			if (Utils.CheckAbort(this.settings, this, null, null))
			{
				return null;
			}
			// The item's OneDrive path is placed under the iteration folder and the account's mail
			// folder, so the backup mirrors the drive's tree.
			string resPath = PathManager.Combine(this.settings.ITERATION_iterationFolderPath, this._GetFolderNameAfterIterationPath(), sourceRes.path);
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

		private Microsoft.Graph.Models.User user;
	}
}
