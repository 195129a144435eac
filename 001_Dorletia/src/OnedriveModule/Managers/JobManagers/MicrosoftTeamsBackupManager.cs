/*
 * Backs up Microsoft Teams content into a local or network folder tree for the current iteration,
 * in a mode fixed by the factory used. Team mode copies the channel's SharePoint file section
 * under Teams/<team>/<channel>/Files and writes channel posts with replies into Posts.ini there,
 * retrying the whole pass on exceptions. User mode writes one .ini per chat under Users/<mail> and
 * copies message attachments found by name in the user's OneDrive into Attachments. Each item
 * becomes a source/destination pair via _GetPair, is queued and drained by ConsumeQueue; in
 * incremental runs, dateToCompare and earlier iterations decide which posts and chats are written.
 */
using Dorletia.OnedriveModule.Managers.PlatformManagers;
using Dorletia.OnedriveModule.Model;
using Dorletia.OnedriveModule.Registers;
using Microsoft.Graph.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Dorletia.OnedriveModule.Managers.JobManagers
{
    public class MicrosoftTeamsBackupManager : BackupManager
    {
        /// <summary>
        /// Set together with channel for team backups and null for user backups; FillQueueTask and
        /// _GetCurrentItemPath pick the mode from it.
        /// </summary>
        private Team team;
        private Channel channel;
        private User user;
        private Drive drive;

        /// <summary>
        /// graph reads teams, channels, chats and messages; sp serves the channel's file section in
        /// team mode; od is only set in user mode, inside FillQueueTask_User, before attachments
        /// are looked up.
        /// </summary>
        private GraphManager graph;
        private SharePointManager sp;
        private OneDriveManager od;

        private Site site;
        /// <summary>
        /// SharePoint path of the channel's file section; _GetPair strips this prefix from each
        /// file path.
        /// </summary>
        private string sectionFilePath;
        private string teamPath;
        private string channelPath;

        /// <summary>
        /// Root of a user backup, holding the chat .ini files and the Attachments folder; null in
        /// team mode, just as teamPath and channelPath are null in user mode.
        /// </summary>
        private string userChatPath;

        /// <summary>
        /// Team mode: user, SharePoint manager, site and section path all come from the triplet,
        /// and no drive is set.
        /// </summary>
        public static MicrosoftTeamsBackupManager GetInstanceForTeamAndChannelBackup(GraphManager graph, Team team, Channel channel, SharePointTriplet sharePointTriplet, JobIbiFile settings)
        {
            return new MicrosoftTeamsBackupManager(graph, team, channel, sharePointTriplet.user, sharePointTriplet.sp, sharePointTriplet.site, sharePointTriplet.sectionFilePath, null, settings, $"{team.DisplayName}/{channel.DisplayName} - Main task");
        }

        /// <summary>
        /// User mode: no team, channel or SharePoint objects are set, so only the user paths and
        /// the drive are used.
        /// </summary>
        public static MicrosoftTeamsBackupManager GetInstanceForUserBackup(GraphManager graph, User user, Drive drive, JobIbiFile settings)
        {
            return new MicrosoftTeamsBackupManager(graph, null, null, user, null, null, null, drive, settings, $"{user.Mail} - Main task");
        }

        private MicrosoftTeamsBackupManager(GraphManager graph, Team team, Channel channel, User user, SharePointManager sp, Site site, string sectionFilePath, Drive drive, JobIbiFile settings, string clientName) : base(settings, clientName)
        {
            this.graph = graph;
            this.team = team;
            this.channel = channel;
            this.user = user;
            this.site = site;
            this.sp = sp;
            this.sectionFilePath = sectionFilePath;
            this.drive = drive;
            if (team == null)
            {
                this.userChatPath = PathManager.Combine(settings.ITERATION_iterationFolderPath, "Users", user.Mail);
            }
            else
            {
                this.teamPath = PathManager.Combine(settings.ITERATION_iterationFolderPath, "Teams", team.DisplayName);
                this.channelPath = PathManager.Combine(teamPath, channel.DisplayName);
            }
        }

        protected override ResultValue FillQueueTask()
        {
            // Team mode needs both team and channel; any other combination runs the user path.
            if (team != null && channel != null)
                return FillQueueTask_Team();
            else
                return FillQueueTask_User();
        }

        protected ResultValue FillQueueTask_User()
        {
            APlatformManager destination;
            // Network and local paths get different platform managers for the same folder
            // creation.
            if (PathManager.IsNetworkPath(userChatPath))
                destination = new NetworkManager("Destination - Main client");
            else
                destination = new LocalDeviceManager("Destination - Main client");
            (bool flag, _) = destination.CreateFolder(userChatPath, FileFolderEntityType.FN_Folder, null);
            if (!flag)
                return ResultValue.Error;
            StatusIniFile.InitProgress(userChatPath);

            List<FileFolderEntity> res_chat = _CollectChats();
            // Having no chats is not an error: the run ends OK after logging, without opening a
            // OneDrive client.
            if (res_chat == null || !res_chat.Any())
            {
                SingleTaskManager.WriteLog(clientName, LogType.INFO, "No chat found.");
                return ResultValue.OK;
            }

            // The OneDrive client on the user's drive must exist before _CollectChatsAttachments,
            // which resolves attachments through od; without it the run returns SomeWarnings and
            // no chat is written.
            od = varglobal.loginManager.GetOneDriveManager(-1, user.Mail + " client", user, drive.Id);
            if (od == null)
                return ResultValue.SomeWarnings;

            foreach (FileFolderEntity res in res_chat)
            {
                // For each chat the attachments are queued and consumed before the chat's own .ini
                // pair, and ConsumeQueue runs after every chat, so items are processed chat by
                // chat.
                _CollectChatsAttachments(res.message_replies.Keys.ToList());
                FileFolderPair pair = _GetPair(res);
                pair.parent = _GetOrCreateParent(destination, pair.destination.path, pair.destination.date);
                queue.Enqueue(pair);
                ConsumeQueue();
            }
            return ResultValue.OK;
        }

        protected ResultValue FillQueueTask_Team()
        {
            // Up to varglobal.maxAttempts passes: an exception in any step is logged and the pass
            // restarts from Clear(), and Error is returned only after every attempt threw. Abort
            // and a failed folder creation return at once without retrying.
            for (int attempt = 1; attempt <= varglobal.maxAttempts; attempt++)
                try
                {
                    Clear();
                    if (Utils.CheckAbort(settings, this))
                        return ResultValue.Aborted;

                    // Records the team, channel and account being processed in the status file
                    // before any content is read.
                    StatusIniFile.PROGRESS_CurrentTeam = team;
                    StatusIniFile.PROGRESS_CurrentChannel = channel;
                    StatusIniFile.PROGRESS_CurrentAccount = user;
                    StatusIniFile.WriteFile();
                    StatusIniFile.InitProgress(channelPath);

                    APlatformManager destination;
                    if (PathManager.IsNetworkPath(this.channelPath))
                        destination = new NetworkManager("Destination - Main client");
                    else
                        destination = new LocalDeviceManager("Destination - Main client");
                    (bool flag, _) = destination.CreateFolder(this.channelPath, FileFolderEntityType.FN_Folder, null);
                    if (!flag)
                        return ResultValue.Error;

                    // Files are collected and drained, and abort is checked again, before posts
                    // are read, so an abort between the two phases leaves the posts unwritten.
                    _CollectChannelFiles();
                    ConsumeQueue(true);
                    if (Utils.CheckAbort(settings, this))
                        return ResultValue.Aborted;

                    _CollectChannelPosts();

                    return ResultValue.OK;
                }
                catch (Exception e)
                {
                    SingleTaskManager.WriteLog(clientName, e);
                }
            return ResultValue.Error;
        }

        /// <summary>
        /// Builds one posts section of the chosen top-level messages with their replies and queues
        /// it against Posts.ini. A section is queued in every case: with no messages, or no message
        /// passing the incremental filter, it is empty and dated now.
        /// </summary>
        private void _CollectChannelPosts()
        {
            List<ChatMessage> channelMessages = graph.GetChannelMessages(team.Id, channel.Id);
            if (!channelMessages.Any())
            {
                SingleTaskManager.WriteLog(clientName, LogType.INFO, "No post found");
                FileFolderEntity postsSection_empty = FileFolderEntity.GetPostsSection(team, channel, new Dictionary<ChatMessage, List<ChatMessage>>(), DateTime.Now);
                FileFolderPair res_pair_empty = _GetPair(postsSection_empty);
                res_pair_empty.parent = _GetOrCreateParent(destination, res_pair_empty.destination.path, res_pair_empty.destination.date);
                queue.Enqueue(res_pair_empty);
                ConsumeQueue(true);
                return;
            }

            // A MinValue dateToCompare means a full backup: every message is kept and its replies
            // are fetched.
            if (settings.dateToCompare == DateTime.MinValue)
            {
                Dictionary<ChatMessage, List<ChatMessage>> messageReplies_noDate = channelMessages.ToDictionary(m => m, m => graph.GetMessageReplies(team.Id, channel.Id, m.Id));
                // The section date is the newest LastModifiedDateTime among the kept messages,
                // e.g. posts changed at 10:00 and 14:00 give 14:00.
                FileFolderEntity postsSection_noDate = FileFolderEntity.GetPostsSection(team, channel, messageReplies_noDate, channelMessages.OrderByDescending(m => m.LastModifiedDateTime.Value.DateTime).First().LastModifiedDateTime.Value.DateTime);
                FileFolderPair res_pair_noDate = _GetPair(postsSection_noDate);
                res_pair_noDate.parent = _GetOrCreateParent(destination, res_pair_noDate.destination.path, res_pair_noDate.destination.date);
                queue.Enqueue(res_pair_noDate);
                ConsumeQueue(true);
                return;
            }

            // Incremental run: _IsToLoad_Message drops messages that neither changed since
            // dateToCompare nor are missing from earlier iterations.
            channelMessages.RemoveAll(m => !_IsToLoad_Message(m));
            if (channelMessages == null || !channelMessages.Any())
            {
                SingleTaskManager.WriteLog(clientName, LogType.INFO, "No changes found among the posts");
                FileFolderEntity postsSection_empty = FileFolderEntity.GetPostsSection(team, channel, new Dictionary<ChatMessage, List<ChatMessage>>(), DateTime.Now);
                FileFolderPair toDownload_pair_empty = _GetPair(postsSection_empty);
                toDownload_pair_empty.parent = _GetOrCreateParent(destination, toDownload_pair_empty.destination.path, toDownload_pair_empty.destination.date);
                queue.Enqueue(toDownload_pair_empty);
                ConsumeQueue(true);
                return;
            }

            // Replies are fetched only for the messages that remain, one Graph call per message.
            Dictionary<ChatMessage, List<ChatMessage>> messageReplies = channelMessages.ToDictionary(m => m, m => graph.GetMessageReplies(team.Id, channel.Id, m.Id));
            FileFolderEntity postsSection = FileFolderEntity.GetPostsSection(team, channel, messageReplies, channelMessages.OrderByDescending(m => m.LastModifiedDateTime.Value.DateTime).First().LastModifiedDateTime.Value.DateTime);
            FileFolderPair toDownload_pair = _GetPair(postsSection);
            toDownload_pair.parent = _GetOrCreateParent(destination, toDownload_pair.destination.path, toDownload_pair.destination.date);
            queue.Enqueue(toDownload_pair);
            ConsumeQueue(true);
        }

        /// <summary>
        /// The section path's segment count sets its kind: "Site/Documents" splits into two parts
        /// and is a library, "Site/Documents/General" into three and is a folder.
        /// </summary>
        private void _CollectChannelFiles()
        {
            FileFolderEntityType type = (sectionFilePath.Split('/').Count() == 2) ? FileFolderEntityType.SP_Library : FileFolderEntityType.SP_Folder;
            // The site entry is registered through Utils.Add before its section is looked up.
            Utils.Add(FileFolderEntity.GetSite(site.Id, site.Name));
            FileFolderEntity res_sp_section = sp.GetResource(sectionFilePath, type);
            // A section that cannot be found is skipped without logging, so the channel gets no
            // file content.
            if (res_sp_section == null)
                return;
            // Children are listed with ProcessFile as the callback, and ExploreList walks the rest
            // of the tree.
            List<FileFolderEntity> res_sp_section_children = sp.GetChildren(res_sp_section, false, ProcessFile);
            ExploreList(sp, res_sp_section_children);
        }

        /// <summary>
        /// Returns one chat entity per chat to write. A full backup takes every chat with all its
        /// messages. Otherwise a chat for which _JustDownloaded returns false on its .ini is taken
        /// whole, while a chat already stored keeps only the messages modified at or after
        /// dateToCompare in UTC and is dropped when none remain.
        /// </summary>
        private List<FileFolderEntity> _CollectChats()
        {
            Dictionary<Chat, List<ConversationMember>> chats_and_members = graph.GetUserChats(user.Id);
            if (!chats_and_members.Any())
                return new List<FileFolderEntity>();
            List<FileFolderEntity> res = new List<FileFolderEntity>();
            foreach (KeyValuePair<Chat, List<ConversationMember>> chat_and_members in chats_and_members)
            {
                List<ChatMessage> messages = graph.GetChatMessages(chat_and_members.Key.Id);
                if (settings.dateToCompare == DateTime.MinValue)
                {
                    FileFolderEntity res2 = FileFolderEntity.GetUserChat(user.Id, user.DisplayName, chat_and_members.Key, messages, chat_and_members.Value, chat_and_members.Key.LastUpdatedDateTime.Value.DateTime);
                    res.Add(res2);
                    continue;
                }
                else
                {
                    bool found = !_JustDownloaded(FileFolderEntity.GetLocalFile(PathManager.Combine(userChatPath, _GetChatFileName(chat_and_members.Key) + ".ini"), 0, DateTime.Now));
                    if (found)
                    {
                        FileFolderEntity res2 = FileFolderEntity.GetUserChat(user.Id, user.DisplayName, chat_and_members.Key, messages, chat_and_members.Value, chat_and_members.Key.LastUpdatedDateTime.Value.DateTime);
                        res.Add(res2);
                        continue;
                    }
                    else
                    {
                        messages.RemoveAll(m => m.LastModifiedDateTime.Value.DateTime < settings.dateToCompare.ToUniversalTime());
                        if (messages.Any())
                        {
                            FileFolderEntity res2 = FileFolderEntity.GetUserChat(user.Id, user.DisplayName, chat_and_members.Key, messages, chat_and_members.Value, chat_and_members.Key.LastUpdatedDateTime.Value.DateTime);
                            res.Add(res2);
                        }
                    }
                }
            }
            return res;
        }

        /// <summary>
        /// Each attachment is looked up as a OneDrive file by its name alone; names not found are
        /// skipped, and found files are queued only when ApplySettings accepts the pair, with their
        /// size written to progress.
        /// </summary>
        private void _CollectChatsAttachments(List<ChatMessage> messages)
        {
            foreach (ChatMessage message in messages)
            {
                foreach (ChatMessageAttachment attachment in message.Attachments)
                {
                    FileFolderEntity res = od.GetResource(attachment.Name, FileFolderEntityType.OD_File);
                    if (res != null)
                    {
                        FileFolderPair attachments_pair = _GetPair(res);
                        if (ApplySettings(attachments_pair))
                        {
                            attachments_pair.parent = _GetOrCreateParent(destination, attachments_pair.destination.path, attachments_pair.destination.date);
                            queue.Enqueue(attachments_pair);
                            StatusIniFile.WriteProgress(true, false, false, res.size);
                            ConsumeQueue();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Maps a source entity to its local target by type; any other type yields null.
        /// </summary>
        protected override FileFolderPair _GetPair(FileFolderEntity sourceRes)
        {
            switch (sourceRes.type)
            {
                case FileFolderEntityType.MT_PostSection:
                    {
                        // Every posts section of a channel targets the same Posts.ini, the file
                        // later searched by _JustDownloadedInIteration_Message.
                        FileFolderEntity res_local_post = FileFolderEntity.GetLocalFile(PathManager.Combine(channelPath, "Posts.ini"), 0, DateTime.Now);
                        return new FileFolderPair(sourceRes, res_local_post);
                    }
                case FileFolderEntityType.MT_UserChat:
                    {
                        FileFolderEntity res_local_chat = FileFolderEntity.GetLocalFile(PathManager.Combine(userChatPath, _GetChatFileName(sourceRes.chat) + ".ini"), 0, DateTime.Now);
                        return new FileFolderPair(sourceRes, res_local_chat);
                    }
                case FileFolderEntityType.SP_File:
                case FileFolderEntityType.SP_Folder:
                    {
                        // The section prefix and its slash are removed: with section
                        // "Team/Documents/General", "Team/Documents/General/a/b.docx" goes to
                        // <channelPath>/Files/a/b.docx.
                        string spPath = PathManager.Combine(channelPath, "Files", sourceRes.path.Replace(sectionFilePath + "/", ""));
                        FileFolderEntity res_local = (!sourceRes.IsAFile()) ? FileFolderEntity.GetLocalFolder(spPath, sourceRes.date) : FileFolderEntity.GetLocalFile(spPath, sourceRes.size, sourceRes.date);
                        return new FileFolderPair(sourceRes, res_local);
                    }
                case FileFolderEntityType.OD_File:
                case FileFolderEntityType.OD_Folder:
                    {
                        // Everything up to and including the first slash is dropped:
                        // "root/Docs/a.pdf" goes to <userChatPath>/Attachments/Docs/a.pdf. A path
                        // with no slash gives IndexOf -1 and stays whole.
                        string odPath = PathManager.Combine(userChatPath, "Attachments", sourceRes.path.Remove(0, sourceRes.path.IndexOf("/") + 1));
                        FileFolderEntity res_local = (!sourceRes.IsAFile()) ? FileFolderEntity.GetLocalFolder(odPath, sourceRes.date) : FileFolderEntity.GetLocalFile(odPath, sourceRes.size, sourceRes.date);
                        return new FileFolderPair(sourceRes, res_local);
                    }
                default:
                    return null;
            }
        }

        private static string _GetChatFileName(Chat chat)
        {
            // One-on-one chats are named by id with colons replaced, so "19:ab" becomes "19_ab";
            // every other chat is named by its topic.
            return chat.ChatType == ChatType.OneOnOne ? chat.Id.Replace(":", "_") : chat.Topic;
        }

        /// <summary>
        /// Builds a section path with spaces removed from team names: a standard channel is a
        /// folder under the team's Documents, a shared channel is the Documents library of a
        /// team-channel site, and any other a channel folder inside that site. Team "My Team" with
        /// standard channel "Sales" gives MyTeam/Documents/Sales.
        /// </summary>
        private KeyValuePair<string, FileFolderEntityType> _GetLibraryPath(Team team, Channel channel)
        {
            switch (channel.MembershipType)
            {
                case ChannelMembershipType.Standard:
                    return new KeyValuePair<string, FileFolderEntityType>(team.DisplayName.Replace(" ", "") + @"/Documents/" + channel.DisplayName, FileFolderEntityType.SP_Folder);
                case ChannelMembershipType.Shared:
                    return new KeyValuePair<string, FileFolderEntityType>(team.DisplayName.Replace(" ", "") + "-" + channel.DisplayName.Replace(" ", "") + @"/Documents", FileFolderEntityType.SP_Library);
                default:
                    return new KeyValuePair<string, FileFolderEntityType>(team.DisplayName.Replace(" ", "") + "-" + channel.DisplayName.Replace(" ", "") + @"/Documents/" + channel.DisplayName, FileFolderEntityType.SP_Folder);
            }
        }

        /// <summary>
        /// A message loads if it changed after dateToCompare in UTC; failing that, for backup types
        /// D and U, if it is absent from the Posts.ini of iteration indexToCompare; otherwise only
        /// if it is absent there and from every iteration with files back from the current one.
        /// </summary>
        private bool _IsToLoad_Message(ChatMessage message)
        {
            DateTime lastWriteTime = message.LastModifiedDateTime.Value.DateTime;
            DateTime dateToCompare = settings.dateToCompare.ToUniversalTime();
            bool lastWriteTimeIsGreater = lastWriteTime > dateToCompare;
            if (lastWriteTimeIsGreater)
                return true;

            bool notJustInIteration = !_JustDownloadedInIteration_Message(message.Id, settings.indexToCompare);
            bool copinWithIterations = settings.BACKUP_backupType == BackupType.D || settings.BACKUP_backupType == BackupType.U;
            if (copinWithIterations && notJustInIteration)
                return true;

            bool notAlreadyDownloaded = !_JustDownloaded_Message(message.Id);
            if (notJustInIteration && notAlreadyDownloaded)
                return true;

            return false;
        }

        private bool _JustDownloadedInIteration_Message(string messageID, int index)
        {
            // On abort it answers false without reading any file.
            if (Utils.CheckAbort(settings, this))
                return false;
            string currentIterationName = PathManager.BuildIterationFolderName(settings.ITERATION_currentIndex, settings.BACKUP_idBackup);
            string iterationNameToCompare = PathManager.BuildIterationFolderName(index, settings.BACKUP_idBackup);
            // The compared iteration's path is the channel path with the current iteration folder
            // name swapped for the compared one.
            string itemPath_iterationToCompare = PathManager.Combine(channelPath.Replace(currentIterationName, iterationNameToCompare), "Posts.ini");
            try
            {
                // The newline after the id stops "ID=12" from matching a line "ID=123"; a missing
                // file or any read error counts as not downloaded.
                return System.IO.File.Exists(itemPath_iterationToCompare) && System.IO.File.ReadAllText(itemPath_iterationToCompare).Contains("ID=" + messageID + Environment.NewLine);
            }
            catch (Exception)
            {
                return false;
            }
        }

        private bool _JustDownloaded_Message(string messageID)
        {
            if (Utils.CheckAbort(settings, this))
                return false;
            bool flag;
            // Starts at the current iteration, capped at the last recorded one and floored at 0 (5
            // iterations with current index 7 start at 4), and walks back to 0, skipping
            // iterations that recorded no files.
            int index = Math.Min(settings.iterations.Count - 1, settings.ITERATION_currentIndex);
            if (index < 0)
                index = 0;
            for (int i = index; i >= 0; i--)
                if (settings.iterations[i].nFiles_Tot_iterationFolder != 0)
                {
                    flag = _JustDownloadedInIteration_Message(messageID, i);
                    if (flag)
                        return true;
                }
            return false;
        }

        /// <summary>
        /// Same folders the constructor builds; team mode also reads channel, which is set along
        /// with team.
        /// </summary>
        protected override string _GetCurrentItemPath()
        {
            if (team != null)
                return PathManager.Combine(settings.ITERATION_iterationFolderPath, "Teams", team.DisplayName, channel.DisplayName);
            else
                return PathManager.Combine(settings.ITERATION_iterationFolderPath, "Users", user.Mail);
        }
    }
}
