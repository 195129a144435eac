/*
 * Restores one backed-up Teams channel from the backup database to Microsoft 365, or one user's
 * chats when no team is given. FillQueueTask loads the target's rows, groups them by source path
 * and turns each group into a pair with the local copy as source and the online item as
 * destination. File and folder pairs are filtered by ApplySettings, then queued and consumed while
 * the groups are still being built. Post sections and user chats are merged into HTML pairs, which
 * are queued only after the file queue has been consumed. SharePoint targets are found by cutting
 * local paths at the current team and channel held in StatusIniFile, so that progress state has to
 * match the channel being restored.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dorletia.OnedriveModule.Registers;
using Microsoft.Graph.Models;
using Newtonsoft.Json;

namespace Dorletia.OnedriveModule.Managers.JobManagers
{
	/// <summary>
	/// A null team selects user mode: the client name, the database query and the item path then
	/// use user.Mail instead of team and channel.
	/// </summary>
	internal class MicrosoftTeamsRestoreManager : RestoreManager
	{
		/// <summary>
		/// The client name becomes "Team/Channel - Main client" or "mail - Main client". When a
		/// team is given, channel must also be non-null; when it is not, user must be non-null.
		/// </summary>
		public MicrosoftTeamsRestoreManager(GraphManager applicationGraph, Team team, Channel channel, Microsoft.Graph.Models.User user, Microsoft.Graph.Models.Site teamSharePointSite, string channelSharePointFolder, DateTime date, JobIbiFile settings) : base(applicationGraph, settings, (team != null) ? (team.DisplayName + "/" + channel.DisplayName + " - Main client") : (user.Mail + " - Main client"))
		{
			this.team = team;
			this.channel = channel;
			this.user = user;
			this.teamSharePointSite = teamSharePointSite;
			this.channelSharePointFolder = channelSharePointFolder;
			this.date = date;
		}

		protected override ResultValue FillQueueTask()
		{
			// The separator of the restore iteration path joins the segments of the full-copy
			// database key below.
			string s = PathManager.GetSeparator(settings.RESTORE_iterationPath);
			// Full-copy mode reads rows by a key built from the backup id, such as
			// "_<id>\Teams\Sales\General\" when the separator is "\". The other branch asks for
			// the rows of the chosen iteration folder for this channel or user.
			List<DBItem> items = settings.RESTORE_rebuildFullCopy ? varglobal.dbManager.GetAll((team != null) ? (string.Concat(new string[]
			{
				"_",
				settings.BACKUP_idBackup,
				s + "Teams" + s,
				team.DisplayName,
				s,
				channel.DisplayName,
				s
			})) : ("_" + settings.BACKUP_idBackup + s + "Users" + s + user.Mail + s)) : varglobal.dbManager.GetAllFromIteration((team != null) ? PathManager.Combine(settings.RESTORE_iterationPath, "Teams", team.DisplayName, channel.DisplayName) : PathManager.Combine(settings.RESTORE_iterationPath, "Users", user.Mail));
			// An empty backup for this target counts as success, not as an error.
			if (!items.Any<DBItem>())
			{
				return ResultValue.OK;
			}
			// Keeps only rows whose date is not after the date of the first row returned.
			DateTime maxDate = items.First<DBItem>().sourceRes.date;
			items = items.Where(delegate(DBItem item)
			{
				return item.sourceRes.date <= maxDate;
			}).ToList<DBItem>();
			if (!items.Any<DBItem>())
			{
				return ResultValue.OK;
			}
			// Each group holds every row sharing one item path. Chats and post sections merge the
			// ini files of all rows in their group, while files and folders use a single row.
			List<IGrouping<string, DBItem>> cache = (from i in items
			group i by i.sourceRes.path).ToList<IGrouping<string, DBItem>>();
			// Holds the posts pair of the last post-section group met. Chat pairs are collected
			// one per group.
			FileFolderPair channelPostsPair = null;
			List<FileFolderPair> chatMessagesToRestorePairs = new List<FileFolderPair>();
			// Every path through the body removes the head group (RemoveAt in each branch, Remove
			// in the catch), and that is what ends the loop.
			while (cache.Any<IGrouping<string, DBItem>>())
			{
				// Kept so that the catch can still remove this group when the failure happened
				// before RemoveAt(0).
				IGrouping<string, DBItem> currentGroup = cache.First<IGrouping<string, DBItem>>();
				try
				{
					FileFolderEntity local = null;
					FileFolderEntity online = null;
					// Full-copy mode restores the group's newest row by sourceRes.date; otherwise
					// the group's first row is used.
					DBItem dbItem = settings.RESTORE_rebuildFullCopy ? cache.First<IGrouping<string, DBItem>>().OrderByDescending((DBItem item) => item.sourceRes.date).First<DBItem>() : cache.First<IGrouping<string, DBItem>>().First<DBItem>();
					switch (dbItem.sourceRes.type)
					{
					case FileFolderEntityType.MT_UserChat:
					{
						// The ini files of all rows for this chat are merged into one pair, which
						// is queued after the file pass.
						IEnumerable<string> iniPaths = from item in cache.First<IGrouping<string, DBItem>>()
						select item.destinationPath;
						chatMessagesToRestorePairs.Add(this._CompareChatMessagesAndGetPair(iniPaths));
						cache.RemoveAt(0);
						continue;
					}
					case FileFolderEntityType.OD_Folder:
						// The local side is the backed-up copy. The OneDrive side is addressed by
						// the stored item id and the original path.
						local = FileFolderEntity.GetLocalFolder(dbItem.destinationPath, dbItem.sourceRes.date);
						online = FileFolderEntity.GetOneDriveFolder(dbItem.sourceRes.ids[0], dbItem.sourceRes.path, "", dbItem.sourceRes.date);
						break;
					case FileFolderEntityType.OD_File:
						local = FileFolderEntity.GetLocalFile(dbItem.destinationPath, dbItem.sourceRes.size, dbItem.sourceRes.date);
						online = FileFolderEntity.GetOneDriveFile(dbItem.sourceRes.ids[0], dbItem.sourceRes.path, "", dbItem.sourceRes.size, dbItem.sourceRes.date);
						break;
					case FileFolderEntityType.MT_PostSection:
					{
						IEnumerable<string> postIniPaths = from item in cache.First<IGrouping<string, DBItem>>()
						select item.destinationPath;
						// Post-section rows are merged into one HTML pair, which is queued after
						// the file pass.
						channelPostsPair = this._ComparePostsAndGetPair(postIniPaths);
						cache.RemoveAt(0);
						continue;
					}
					case FileFolderEntityType.SP_Folder:
						local = FileFolderEntity.GetLocalFolder(dbItem.destinationPath, dbItem.sourceRes.date);
						// SharePoint resources use ids[0], ids[1] and the last id, so ids needs at
						// least two entries. The target path is recomputed under the channel's
						// SharePoint folder.
						online = FileFolderEntity.GetSharePointFolder(dbItem.sourceRes.ids[0], dbItem.sourceRes.ids[1], dbItem.sourceRes.ids.Last<string>(), this._GetDestinationPathForSPResource(dbItem.destinationPath), "", dbItem.sourceRes.date);
						break;
					case FileFolderEntityType.SP_File:
						local = FileFolderEntity.GetLocalFile(dbItem.destinationPath, dbItem.sourceRes.size, dbItem.sourceRes.date);
						online = FileFolderEntity.GetSharePointFile(dbItem.sourceRes.ids[0], dbItem.sourceRes.ids[1], dbItem.sourceRes.ids.Last<string>(), this._GetDestinationPathForSPResource(dbItem.destinationPath), "", dbItem.sourceRes.size, dbItem.sourceRes.date);
						break;
					default:
						// Any other type is dropped without building a pair.
						cache.RemoveAt(0);
						continue;
					}
					// The group is removed before ApplySettings, so if a later step throws, the
					// catch's Remove finds nothing and has no effect.
					cache.RemoveAt(0);
					FileFolderPair pair = new FileFolderPair(local, online);
					// Pairs rejected by the job settings are neither queued nor counted in
					// progress.
					if (this.ApplySettings(pair))
					{
						this.queue.Enqueue(pair);
						if (pair.source.IsAFile())
						{
							// Only files add their size to the progress total; folders add
							// nothing.
							StatusIniFile.WriteProgress(true, false, false, pair.source.size);
						}
						// Each enqueue is followed by a false/false call. The call after the loop
						// is the only one with the first flag set.
						this.ConsumeQueue(false, false);
					}
				}
				catch (Exception x)
				{
					// A failing group is logged and dropped. The remaining groups still run, and
					// the method still returns OK.
					SingleTaskManager.WriteLog("", x);
					cache.Remove(currentGroup);
				}
			}
			StatusIniFile.StartProgress();
			this.ConsumeQueue(true, false);
			// Posts and chats are queued only after the file-queue call, and each adds 0 to the
			// progress size.
			if (channelPostsPair != null)
			{
				this.queue.Enqueue(channelPostsPair);
				StatusIniFile.WriteProgress(true, false, false, 0L);
			}
			foreach (FileFolderPair chatMessagesToRestorePair in chatMessagesToRestorePairs)
			{
				this.queue.Enqueue(chatMessagesToRestorePair);
				StatusIniFile.WriteProgress(true, false, false, 0L);
			}
			return ResultValue.OK;
		}

		/// <summary>
		/// Maps a local backup path under
		/// "&lt;team&gt;&lt;s&gt;&lt;channel&gt;&lt;s&gt;Files&lt;s&gt;" to the same relative path
		/// under channelSharePointFolder. For example, ...\Sales\General\Files\Docs\a.txt becomes
		/// channelSharePointFolder combined with Docs\a.txt. If the marker is missing, [1] throws
		/// IndexOutOfRangeException, and FillQueueTask's catch turns that into a skipped group.
		/// </summary>
		private string _GetDestinationPathForSPResource(string localPath)
		{
			string s = PathManager.GetSeparator(localPath);
			// The marker uses StatusIniFile's current team and channel, not this.team and
			// this.channel. Only the text between the first occurrence of the marker and any
			// second occurrence is kept.
			string relativeSPpath = localPath.Split(new string[]
			{
				StatusIniFile.PROGRESS_CurrentTeam.DisplayName + s + StatusIniFile.PROGRESS_CurrentChannel.DisplayName + s + "Files" + s
			}, StringSplitOptions.None)[1];
			return PathManager.Combine(new string[]
			{
				this.channelSharePointFolder,
				relativeSPpath
			});
		}

		/// <summary>
		/// Builds a single HTML posts pair for the channel from every post-section ini file.
		/// Messages are merged, deduplicated by Id and regrouped into roots and their replies.
		/// </summary>
		private FileFolderPair _ComparePostsAndGetPair(IEnumerable<string> iniPaths)
		{
			List<ChatMessage> allMessages = new List<ChatMessage>();
			foreach (string iniPath in iniPaths)
			{
				Dictionary<ChatMessage, List<ChatMessage>> iniFileData = DataConverter.IniFile_To_ChannelMessages(iniPath);
				foreach (KeyValuePair<ChatMessage, List<ChatMessage>> pair in iniFileData)
				{
					// Roots and replies are flattened into one list so that copies of the same
					// message from different ini files can be deduplicated together.
					allMessages.AddRange(pair.Value);
					allMessages.Add(pair.Key);
				}
			}
			Dictionary<ChatMessage, List<ChatMessage>> hierarchy = new Dictionary<ChatMessage, List<ChatMessage>>();
			// Messages are ordered newest-first before Utils.DistinctBy by Id, so the latest
			// modified copy survives if DistinctBy keeps the first occurrence. The result is then
			// sorted by Id, which puts a root ahead of every reply whose Id starts with it.
			List<ChatMessage> cache = new List<ChatMessage>(Utils.DistinctBy<ChatMessage, string>(allMessages.OrderByDescending((ChatMessage m) => m.LastModifiedDateTime), (ChatMessage m) => m.Id, new StringIEqualityComparer()).OrderBy((ChatMessage m) => m.Id));
			// Each pass takes the smallest remaining Id as a root and claims every message whose
			// Id starts with that root's Id plus "?". For example, 100, 100?101, 100?102 and 205
			// give root 100 with two replies and root 205 with none. A reply whose root is absent
			// becomes a root itself.
			while (cache.Any<ChatMessage>())
			{
				ChatMessage message = cache.First<ChatMessage>();
				hierarchy.Add(message, (from m in cache
				where m.Id.StartsWith(message.Id + "?")
				select m).ToList<ChatMessage>());
				cache.Remove(message);
				cache.RemoveAll((ChatMessage m) => m.Id.StartsWith(message.Id + "?"));
			}
			// The local side is a placeholder file with an empty path and size 0; the messages
			// travel in the online entity.
			FileFolderEntity local = FileFolderEntity.GetLocalFile("", 0L, DateTime.Now);
			// The characters "/", space and ":" in the restore date's default text become "_" so
			// they cannot act as separators in the file name. The exact text depends on the
			// current culture.
			string localDate = this.date.ToString().Replace("/", "_").Replace(" ", "_").Replace(":", "_");
			string fileName = "RESTORE Posts " + this.team.DisplayName + " - " + this.channel.DisplayName + " " + localDate + ".html";
			string fullDestinationPath = this.channelSharePointFolder + "/" + fileName;
			FileFolderEntity online = FileFolderEntity.GetPostsSection(this.team, this.channel, hierarchy, this.date);
			// The path set by GetPostsSection is replaced, which places the HTML file directly in
			// the channel's SharePoint folder.
			online.path = fullDestinationPath;
			return new FileFolderPair(local, online);
		}

		/// <summary>
		/// Builds a single HTML chat pair from all ini files of one chat. iniPaths must not be
		/// empty, because the topic is read from the first file with First().
		/// </summary>
		private FileFolderPair _CompareChatMessagesAndGetPair(IEnumerable<string> iniPaths)
		{
			List<ChatMessage> allMessagesInChat = new List<ChatMessage>();
			string userId = null;
			foreach (string iniPath in iniPaths)
			{
				// userId is reassigned for every file, so the value from the last file read
				// decides the folder.
				List<ChatMessage> data = DataConverter.IniFile_To_ChatMessages(iniPath, out userId);
				allMessagesInChat.AddRange(data);
			}
			// Deduplicated by Id in the same way as the posts, then ordered oldest to newest by
			// LastModifiedDateTime.
			List<ChatMessage> cache = new List<ChatMessage>(Utils.DistinctBy<ChatMessage, string>(allMessagesInChat.OrderByDescending((ChatMessage m) => m.LastModifiedDateTime), (ChatMessage m) => m.Id, new StringIEqualityComparer()).OrderBy((ChatMessage m) => m.LastModifiedDateTime));
			FileFolderEntity local = FileFolderEntity.GetLocalFile("", 0L, DateTime.Now);
			IniFile iniFile = new IniFile(iniPaths.First<string>(), true);
			string chatTopic = iniFile.IniReadValue("Chat", "Name", "");
			string localDate = this.date.ToString().Replace("/", "_").Replace(" ", "_").Replace(":", "_");
			string fileName = "RESTORE Chat " + this.user.DisplayName + " - " + chatTopic + " " + localDate + ".html";
			string fullDestinationPath;
			// Without a user id the file name is used alone; otherwise the file sits in a folder
			// named after the id.
			if (userId == null)
			{
				fullDestinationPath = fileName;
			}
			else
			{
				fullDestinationPath = userId + "/" + fileName;
			}
			// Only the topic is set on the Chat object; the messages are passed in separately as
			// cache.
			FileFolderEntity online = FileFolderEntity.GetUserChat(this.user.Id, this.user.DisplayName, new Chat
			{
				Topic = chatTopic
			}, cache, null, DateTime.Now);
			online.path = fullDestinationPath;
			return new FileFolderPair(local, online);
		}

		/// <summary>
		/// Turns a backed-up entity into a pair whose online target path is cut out of the local
		/// path. The source's type is changed in place to FN_File or FN_Folder. Any type other than
		/// these four returns null.
		/// </summary>
		protected override FileFolderPair _GetPair(FileFolderEntity sourceRes)
		{
			switch (sourceRes.type)
			{
			case FileFolderEntityType.SP_File:
			{
				// The split marker uses backslashes only, so the local path must use "\", and the
				// remainder keeps its backslashes. A missing marker throws.
				string spPath2 = sourceRes.path.Split(new string[]
				{
					StatusIniFile.PROGRESS_CurrentTeam.DisplayName + "\\" + StatusIniFile.PROGRESS_CurrentChannel.DisplayName + "\\Files\\"
				}, StringSplitOptions.None)[1];
				sourceRes.type = FileFolderEntityType.FN_File;
				return new FileFolderPair(sourceRes, FileFolderEntity.GetSharePointFile(null, null, null, spPath2, "", sourceRes.size, sourceRes.date));
			}
			case FileFolderEntityType.SP_Folder:
			{
				string spPath3 = sourceRes.path.Split(new string[]
				{
					StatusIniFile.PROGRESS_CurrentTeam.DisplayName + "\\" + StatusIniFile.PROGRESS_CurrentChannel.DisplayName + "\\Files\\"
				}, StringSplitOptions.None)[1];
				sourceRes.type = FileFolderEntityType.FN_Folder;
				return new FileFolderPair(sourceRes, FileFolderEntity.GetSharePointFolder(null, null, null, spPath3, "", sourceRes.date));
			}
			case FileFolderEntityType.OD_File:
			{
				// OneDrive paths are taken from after "<mail>\Attachments\" of the current account
				// and switched to forward slashes. For example, ...\<mail>\Attachments\Docs\x.pdf
				// gives Docs/x.pdf.
				string odPath = sourceRes.path.Split(new string[]
				{
					StatusIniFile.PROGRESS_CurrentAccount.Mail + "\\Attachments\\"
				}, StringSplitOptions.None)[1].Replace("\\", "/");
				sourceRes.type = FileFolderEntityType.FN_File;
				return new FileFolderPair(sourceRes, FileFolderEntity.GetOneDriveFile(null, odPath, "", sourceRes.size, sourceRes.date));
			}
			case FileFolderEntityType.OD_Folder:
			{
				string odPath2 = sourceRes.path.Split(new string[]
				{
					StatusIniFile.PROGRESS_CurrentAccount.Mail + "\\Attachments\\"
				}, StringSplitOptions.None)[1].Replace("\\", "/");
				sourceRes.type = FileFolderEntityType.FN_Folder;
				return new FileFolderPair(sourceRes, FileFolderEntity.GetOneDriveFolder(null, odPath2, "", sourceRes.date));
			}
			default:
				return null;
			}
		}

		/// <summary>
		/// Built from ITERATION_iterationFolderPath, not from the RESTORE_iterationPath that
		/// FillQueueTask reads from.
		/// </summary>
		protected override string _GetCurrentItemPath()
		{
			if (this.team != null)
			{
				return PathManager.Combine(this.settings.ITERATION_iterationFolderPath, "Teams", this.team.DisplayName, this.channel.DisplayName);
			}
			return PathManager.Combine(this.settings.ITERATION_iterationFolderPath, "Users", this.user.Mail);
		}

		/// <summary>
		/// Null switches the constructor, FillQueueTask and _GetCurrentItemPath to user mode.
		/// </summary>
		private Team team;

		private Channel channel;

		private Microsoft.Graph.Models.User user;

		private Microsoft.Graph.Models.Site teamSharePointSite;

		/// <summary>
		/// Root folder both for restored SharePoint files and for the posts HTML file.
		/// </summary>
		private string channelSharePointFolder;

		/// <summary>
		/// Used for the date text in restored HTML file names and passed to GetPostsSection.
		/// </summary>
		private DateTime date;
	}
}
