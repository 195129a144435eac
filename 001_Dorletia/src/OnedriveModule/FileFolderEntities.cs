/*
 * Models the items a backup or restore moves: local files and folders, OneDrive and SharePoint
 * items, Teams posts and chats, and Exchange or PST mail items. Each item is one FileFolderEntity
 * built by a static factory, and the layout of its ids list depends on its type.
 * ExtractParentWithPath rebuilds a parent entity from those ids and a parent path. FileFolderPair
 * links a source entity to its destination and records whether the transfer finished or failed.
 * Exchange365Pair describes a mailbox to process, and the two progress classes report progress,
 * ProgressEntity by writing lines through StatusIniFile.
 */
using Microsoft.Graph.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using Aspose.Email.Mapi;

namespace Dorletia.OnedriveModule
{
    /// <summary>
    /// Created only through the static factories, since the constructor is private. The ids layout
    /// by type is: OneDrive [item]; SharePoint file or folder [site, library, item]; site [site];
    /// library [site, library]; posts [team, channel]; user chat [user, chat]; PST [EWS parent URI,
    /// EWS item URI]; list or page [site, list or page]. Local entities and roots get an empty
    /// list.
    /// </summary>
    public class FileFolderEntity
    {
        public string path { get; set; } = null;
        public long size { get; set; } = 0;
        public FileFolderEntityType type;
        public List<string> ids { get; set; } = new List<string>();
        /// <summary>
        /// Set to the number of names PathManager.GetFoldersNames returns for the path. Roots use
        /// 0, sites 1 and libraries 2; the factories for posts, chats, PST items, lists and pages
        /// leave it at 0.
        /// </summary>
        public int nParts { get; set; } = 0;
        public string url { get; set; }
        /// <summary>
        /// Maps each message to its replies; user chats store null as every value.
        /// </summary>
        public Dictionary<ChatMessage, List<ChatMessage>> message_replies = null;
        public Chat chat = null;
        public List<ConversationMember> members = null;
        /// <summary>
        /// The initializer value is replaced by the date passed to the private constructor.
        /// </summary>
        public DateTime date { get; set; } = DateTime.Now;
        public string ews_parentURI;
        public string ews_parentPath;
        public string ews_itemURI;
        public string ews_itemPath;
        public string ews_containerClass;
        public string pst_parentURI;
        public string pst_itemURI;
        public string pst_innerPath;
        public MapiMessageItemBase pstObj = null;
        internal MapiCalendar exc_calendar;
        internal MapiContact exc_contact;
        internal MapiTask exc_task;
        internal MapiMessage exc_message;
       
        public string hash;

        public static FileFolderEntity GetLocalFile(string path, long size, DateTime date)
        {
            return new FileFolderEntity(null, FileFolderEntityType.FN_File, date)
            {
                path = path,
                size = size,
                nParts = PathManager.GetFoldersNames(path).Count
            };
        }

        public static FileFolderEntity GetLocalFolder(string path, DateTime date)
        {
            return new FileFolderEntity(null, FileFolderEntityType.FN_Folder, date)
            {
                path = path,
                nParts = PathManager.GetFoldersNames(path).Count
            };
        }

        public static FileFolderEntity GetOneDriveFile(string resID, string path, string url, long size, DateTime date)
        {
            var ids = new List<string> { resID };
            return new FileFolderEntity(ids, FileFolderEntityType.OD_File, date)
            {
                path = path,
                size = size,
                nParts = PathManager.GetFoldersNames(path).Count,
                url = url
            };
        }

        public static FileFolderEntity GetOneDriveFolder(string resID, string path, string url, DateTime date)
        {
            var ids = new List<string> { resID };
            return new FileFolderEntity(ids, FileFolderEntityType.OD_Folder, date)
            {
                path = path,
                nParts = PathManager.GetFoldersNames(path).Count,
                url = url
            };
        }

        public static FileFolderEntity GetSharePointFile(string siteID,  string libraryID, string resID, string path, string url, long size, DateTime date)
        {
            var ids = new List<string> { siteID, libraryID, resID };
            return new FileFolderEntity(ids, FileFolderEntityType.SP_File, date)
            {
                path = path,
                size = size,
                nParts = PathManager.GetFoldersNames(path).Count,
                url = url
            };
        }

        public static FileFolderEntity GetSharePointFolder(string siteID, string libraryID, string resID, string path, string url, DateTime date)
        {
            var ids = new List<string> { siteID, libraryID, resID };
            return new FileFolderEntity(ids, FileFolderEntityType.SP_Folder, date)
            {
                path = path,
                nParts = PathManager.GetFoldersNames(path).Count,
                url = url
            };
        }

        public static FileFolderEntity GetRemoteFolder(List<string> ids, string path, long size, DateTime date)
        {
            // The type is chosen by id count. Three ids such as [site, library, item] give
            // SP_Folder; one id, any other count, or null ids give OD_Folder. Null ids make
            // ids?.Count null, which is not 3, and the constructor then stores an empty list.
            return new FileFolderEntity(ids, ids?.Count == 3 ? FileFolderEntityType.SP_Folder : FileFolderEntityType.OD_Folder, date)
            {
                path = path,
                size = size,
                nParts = PathManager.GetFoldersNames(path).Count
            };
        }

        /// <summary>
        /// Roots have an empty path and zero parts, so ExtractParentWithPath returns them when the
        /// parent path has no folder names.
        /// </summary>
        public static FileFolderEntity GetSharePointRoot()
        {
            return new FileFolderEntity(null, FileFolderEntityType.SP_Root, DateTime.Now)
            {
                path = "",
                nParts = 0
            };
        }
        public static FileFolderEntity GetOneDriveRoot()
        {
            return new FileFolderEntity(null, FileFolderEntityType.OD_Root, DateTime.Now)
            {
                path = "",
                nParts = 0
            };
        }

        public static FileFolderEntity GetSite(string siteID, string siteName)
        {
            var ids = new List<string> { siteID };
            return new FileFolderEntity(ids, FileFolderEntityType.SP_Site, DateTime.Now)
            {
                path = siteName,
                nParts = 1
            };
        }

        public static FileFolderEntity GetDocumentLibrary(string siteID, string libraryID, string libraryPath)
        {
            var ids = new List<string> { siteID, libraryID };
            return new FileFolderEntity(ids, FileFolderEntityType.SP_Library, DateTime.Now)
            {
                path = libraryPath,
                nParts = 2
            };
        }

        /// <summary>
        /// The path is "Team/Channel/Posts", built from display names. nParts stays 0.
        /// </summary>
        public static FileFolderEntity GetPostsSection(Team team, Channel channel, Dictionary<ChatMessage, List<ChatMessage>> message_replies, DateTime date)
        {
            var ids = new List<string> { team.Id, channel.Id };
            var entity = new FileFolderEntity(ids, FileFolderEntityType.MT_PostSection, date)
            {
                path = team.DisplayName + "/" + channel.DisplayName + "/Posts",
                message_replies = message_replies
            };
            return entity;
        }

        public static FileFolderEntity GetUserChat(string userID, string userName, Chat chat, List<ChatMessage> messages, List<ConversationMember> members, DateTime date)
        {
            var ids = new List<string> { userID, chat.Id };
            var entity = new FileFolderEntity(ids, FileFolderEntityType.MT_UserChat, date)
            {
                path = userName + "/" + chat.Topic,
                message_replies = messages.Select(m => new KeyValuePair<ChatMessage, List<ChatMessage>>(m, null)).ToDictionary(x => x.Key, x => x.Value),
                chat = chat,
                members = members
            };
            return entity;
        }

        private FileFolderEntity(List<string> ids, FileFolderEntityType type, DateTime date)
        {
            // A null id list is replaced so that callers can use Count and index without a null
            // check.
            this.ids = ids ?? new List<string>();
            this.type = type;
            this.date = date;
        }

        public bool IsAFile()
        {
            // Teams post sections and user chats count as files alongside real files; every other
            // type returns false.
            return new List<FileFolderEntityType>() { FileFolderEntityType.FN_File, FileFolderEntityType.OD_File, FileFolderEntityType.SP_File, FileFolderEntityType.MT_PostSection, FileFolderEntityType.MT_UserChat }.Contains(this.type);
        }

        /// <summary>
        /// Local entities always yield a local folder for the given path. Remote parents are
        /// rebuilt only near the top: OneDrive only its root, and SharePoint up to the library
        /// level, reusing this entity's ids[0] and ids[1]. Deeper paths and other types return
        /// null. For example, a SharePoint file under "Site/Lib/A" with parent "Site/Lib" becomes a
        /// library entity if GetFoldersNames counts two names.
        /// </summary>
        public FileFolderEntity ExtractParentWithPath(string parentPath)
        {
            if(this.type == FileFolderEntityType.FN_File || this.type == FileFolderEntityType.FN_Folder)
            {
                return FileFolderEntity.GetLocalFolder(parentPath, this.date);
            }

            var nParts = PathManager.GetFoldersNames(parentPath).Count;

            switch (this.type)
            {
                case FileFolderEntityType.OD_File:
                case FileFolderEntityType.OD_Folder:
                    if(nParts == 0) return FileFolderEntity.GetOneDriveRoot();
                    return null;

                case FileFolderEntityType.SP_File:
                case FileFolderEntityType.SP_Folder:
                case FileFolderEntityType.SP_Library:
                    if(nParts == 0) return FileFolderEntity.GetSharePointRoot();
                    // ids[0] is the site id for SharePoint files, folders and libraries, so the
                    // site can be rebuilt from it.
                    if (nParts == 1) return FileFolderEntity.GetSite(this.ids[0], parentPath);
                    if (nParts == 2) return FileFolderEntity.GetDocumentLibrary(this.ids[0], this.ids[1], parentPath);
                    return null;

                default: return null;
            }
        }

        public bool IsRemote()
        {
            // Any non-local type counts as remote, including Teams, PST and EML items.
            return type != FileFolderEntityType.FN_Folder && type != FileFolderEntityType.FN_File;
        }

        /// <summary>
        /// Builds a PST-backed item whose ids are the EWS parent and item URIs. The inner path is
        /// the part of pst_path after the first '|', and Split throws if there is no '|'. The path
        /// field stays null.
        /// </summary>
        public static FileFolderEntity GetPSTItem(
            string pst_path,
            string pst_id,
            string ews_parentPath,
            string ews_parentURI,
            string ews_path,
            string ews_itemURI,
            FileFolderEntityType type, 
            MapiMessageItemBase item)
        {
            var ids = new List<string> { ews_parentURI, ews_itemURI };
            FileFolderEntity entity = new FileFolderEntity(ids, type, DateTime.Now)
            {
                pst_innerPath = pst_path.Split('|')[1],
                pst_itemURI = pst_id,
                ews_parentPath = ews_parentPath,
                ews_parentURI = ews_parentURI,
                ews_itemURI = ews_itemURI,
                ews_itemPath = ews_path,
                pstObj = item
            };
            return entity;
        }

     

        static internal FileFolderEntity GetEMLItem(string ewsParentUri, string localPath, FileFolderEntityType type)
        {
            // Starts from a local file with size 0, then overrides the type, so the result keeps
            // empty ids but can carry any type.
            var fileFolderEntity = GetLocalFile(localPath, default, DateTime.Now);
            fileFolderEntity.ews_parentURI = ewsParentUri;
            fileFolderEntity.type = type;
            return fileFolderEntity;
        }

        static internal FileFolderEntity GetSPList(string siteID, string listID, string siteName, string listName, DateTime date)
        {
            var ids = new List<string> { siteID, listID };
            // The path is "site/list"; nParts stays 0 for both lists and pages.
            return new FileFolderEntity(ids, FileFolderEntityType.SP_List, date)
            {   
                path = siteName + "/" + listName
            };

        }

        static internal FileFolderEntity GetSPPage(string siteID, string pageID, string siteName, string pageName, DateTime date)
        {
            var ids = new List<string> { siteID, pageID };
            return new FileFolderEntity(ids, FileFolderEntityType.SP_Page, date)
            {
                path = siteName + "/" + pageName
            };
        }
    }

    public class FileFolderPair
    {
        public FileFolderEntity source;
        public FileFolderEntity destination;
        /// <summary>
        /// done and wasFailed start false. parent is not set by the constructor.
        /// </summary>
        public bool done = false;
        public bool wasFailed = false;
        internal FileFolderEntity parent;

        public FileFolderPair(FileFolderEntity source, FileFolderEntity destination)
        {
            this.source = source;
            this.destination = destination;
        }
    }

    public class Exchange365Pair
    {
        public string userID;
        public string email;
        public string emailToImpersonate;
        public ExchangeAccountType accountType;
        public string sourcePath;

        public Exchange365Pair(string userID, string email, string emailToImpersonate, ExchangeAccountType accountType)
        {
            this.userID = userID;
            this.email = email;
            this.emailToImpersonate = emailToImpersonate;
            this.accountType = accountType;
        }


        /// <summary>
        /// Leaves userID null; only the five-argument constructor sets sourcePath.
        /// </summary>
        public Exchange365Pair(string email, string emailToImpersonate, ExchangeAccountType accountType) : this(null, email, emailToImpersonate, accountType)
        {
        }

        public Exchange365Pair(string userID, string email, string emailToImpersonate, ExchangeAccountType accountType, string sourcePath) : this(userID, email, emailToImpersonate,accountType)
        {
            this.sourcePath = sourcePath;
        }
    }

    public class Exchange365ProgressEntity
    {
        public string currentMailbox;
        public string currentFolder;
        public long processedItems;
        public long totalItems;

        public Exchange365ProgressEntity(string currentMailbox, string currentFolder)
        {
            this.currentMailbox = currentMailbox;
            this.currentFolder = currentFolder;

            processedItems = 0;
            totalItems = 0;
        }

        /// <summary>
        /// Returns a whole-number percentage. For example, 37 of 200 items gives 3700 / 200 = 18. A
        /// total of 0 returns 0 instead of dividing by zero.
        /// </summary>
        public long GetProgress()
        {
            if ((totalItems != 0))
            {
                return (processedItems * 100) / totalItems;
            }

            return 0;
        }
    }

    public class ProgressEntity
    {
        private int nTask;
        private string path;
        /// <summary>
        /// A timestamp to the millisecond taken once at construction, so every progress line for
        /// this transfer carries the same start stamp.
        /// </summary>
        private string date;
        private long lastWrite;
        public ProgressEntity(int nTask, string path)
        {
            this.nTask = nTask;
            this.path = path;
            this.date = DateTime.Now.ToString("yyyyMMddHHmmssfff");
        }

        public void Set(long processedBytes, long totalBytes, int percent)
        {
            // Writes the current operation at each multiple of 10 percent, including 0, whatever
            // the file size.
            if(percent % 10 == 0) StatusIniFile.WriteStatus("STATUS", "CurrentOperation", $"Downloading/Uploading {path} ...({percent} % {processedBytes}/{totalBytes})");
            // Files under 102400 bytes get no PROGRESS_FILES entry, only the CurrentOperation line
            // above.
            long sizeThreshold = 102400;
            if (totalBytes < sizeThreshold) return;

            // The first call for a large file writes a zeroed "path|0|0|0|date" entry and starts
            // the timer.
            if(lastWrite == 0)
            {
                lastWrite = DateTimeOffset.Now.ToUnixTimeMilliseconds();
                StatusIniFile.WriteStatus("PROGRESS_FILES", this.nTask.ToString(), $"{path}|0|0|0|{date}");
            }
            else if(percent == 100)
            {
                // The 100 percent entry is written without the time check, so completion is
                // recorded at once.
                StatusIniFile.WriteStatus("PROGRESS_FILES", nTask.ToString(), $"{path}|{processedBytes}|{totalBytes}|100|{date}");
            }
            else
            {
                var now = DateTimeOffset.Now.ToUnixTimeMilliseconds();
                // The gap between writes grows with the thread count. With 4 threads an entry is
                // written at most every 8000 ms.
                if ((now - lastWrite) >= (2000 * CommandLine.Parameters.NumThreads))
                {
                    lastWrite = now;
                    StatusIniFile.WriteStatus("PROGRESS_FILES", nTask.ToString(), $"{path}|{processedBytes}|{totalBytes}|{percent}|{date}");
                }
            }
        }
    }
}
