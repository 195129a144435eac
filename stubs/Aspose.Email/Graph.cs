// Stand-in for Aspose.Email's Microsoft Graph mail client (namespace Aspose.Email.Clients.Graph) as
// Exchange365Manager_Graph calls it: another way into the same mailboxes that the EWS stand-in serves
// ($M365_TENANT_DIR/mailboxes, layout in MailboxStore.cs). ResourceId names the mailbox by its SMTP address or by the
// owner's directory object id (mailboxes/<smtp>/.userid). Each call asks the token provider for a token and refuses
// without one. The stand-in never throttles.
// Graph's view of a mailbox: the mail folders are the top folders that are not Calendar, Contacts or Tasks; the
// contact folders are Contacts and its subfolders; the calendars are Calendar and its subfolders; the task lists
// are Tasks and its subfolders.

using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Aspose.Email.Mapi;
using Aspose.Email.Tools.Search;

namespace Aspose.Email.Clients.Graph
{
    public enum ResourceType
    {
        Users
    }

    public enum WellknownTaskListName
    {
        None,
        DefaultList
    }

    public class FolderInfo
    {
        internal FolderInfo(string rel)
        {
            ItemId = MailboxStore.Encode(rel);
            DisplayName = MailboxStore.DisplayName(rel);
            ContainerClass = MailboxStore.ClassOf(rel);
            ContentCount = MailboxStore.Items(rel).Count();
            HasSubFolders = MailboxStore.SubFolders(rel).Any();
        }

        public string ItemId { get; }
        public string DisplayName { get; }
        public string ContainerClass { get; }
        public int ContentCount { get; }
        public bool HasSubFolders { get; }
    }

    public class FolderInfoCollection : List<FolderInfo>
    {
        internal FolderInfoCollection(IEnumerable<string> folders) : base(folders.Select(f => new FolderInfo(f))) { }
    }

    public class CalendarInfo
    {
        internal CalendarInfo(string rel, bool isDefault)
        {
            ItemId = MailboxStore.Encode(rel);
            Name = MailboxStore.DisplayName(rel);
            IsDefaultCalendar = isDefault;
        }

        public string ItemId { get; }
        public string Name { get; }
        public bool IsDefaultCalendar { get; }
    }

    public class TaskListInfo
    {
        public string ItemId { get; internal set; }
        public string DisplayName { get; set; }
        public WellknownTaskListName WellknownName { get; internal set; }
    }

    public class ODataQueryBuilder
    {
        public int Top { get; set; }
        public int Skip { get; set; }
    }

    public class GraphQueryBuilder
    {
        private readonly MailQuery query = new MailQuery();

        public GraphQueryBuilder()
        {
            InternalDate = new DateComparisonField(query);
        }

        /// <summary>The time the message was received.</summary>
        public DateComparisonField InternalDate { get; }

        public MailQuery GetQuery() => query;
    }

    public class GraphMessageInfo
    {
        public string ItemId { get; internal set; }
        public string Subject { get; internal set; }
    }

    public class GraphMessagePageInfo
    {
        public List<GraphMessageInfo> Items { get; internal set; }
        public PageInfo NextPage { get; internal set; }
        public bool LastPage { get; internal set; }
    }

    public class GraphThrottlingException : Exception
    {
        internal GraphThrottlingException(string message) : base(message) { }

        public TimeSpan? RetryAfter { get; internal set; }
        public string RetryAfterHeader { get; internal set; }
        public HttpStatusCode StatusCode { get; internal set; }
        public string StatusDescription { get; internal set; }
        public int RetryAttempts { get; internal set; }
        public string RequestId { get; internal set; }
        public string ClientRequestId { get; internal set; }
    }

    public interface IGraphClient : IDisposable
    {
        ResourceType Resource { get; set; }
        string ResourceId { get; set; }
        int Timeout { get; set; }
        FolderInfoCollection ListFolders();
        FolderInfoCollection ListFolders(string parentFolderId);
        FolderInfo CreateFolder(string folderName);
        FolderInfo CreateFolder(string parentFolderId, string folderName);
        FolderInfo GetContactFolder();
        FolderInfoCollection ListContactFolders();
        IEnumerable<CalendarInfo> ListCalendars();
        IEnumerable<TaskListInfo> ListTaskLists();
        TaskListInfo CreateTaskList(TaskListInfo taskList);
        IEnumerable<MapiCalendar> ListCalendarItems(string calendarId, ODataQueryBuilder queryBuilder);
        IEnumerable<MapiContact> ListContacts(string folderId, ODataQueryBuilder queryBuilder);
        IEnumerable<MapiTask> ListTasks(string taskListId, ODataQueryBuilder queryBuilder);
        IEnumerable<GraphMessageInfo> ListMessages(string folderId, ODataQueryBuilder queryBuilder);
        GraphMessagePageInfo ListMessages(string folderId, PageInfo pageInfo, MailQuery query);
        MapiCalendar FetchCalendarItem(string id);
        MapiContact FetchContact(string id);
        MapiTask FetchTask(string id);
        MapiMessage FetchMessage(string id);
        MapiAttachmentCollection ListAttachments(string itemId);
        MapiAttachment FetchAttachment(string attachmentId);
        void Delete(string id);
        void CreateContact(string folderId, MapiContact contact);
        void CreateCalendarItem(string calendarId, MapiCalendar calendarItem);
        void CreateTask(MapiTask task, string taskListId);
        void CreateMessage(string folderId, MapiMessage message);
        void Send(MailMessage message);
    }

    public static class GraphClient
    {
        public static IGraphClient GetClient(ITokenProvider tokenProvider, string tenantId)
        {
            if (tokenProvider == null)
                throw new ArgumentNullException(nameof(tokenProvider));
            _ = MailboxStore.Root;
            return new GraphServerClient(tokenProvider);
        }
    }

    /// <summary>The Graph client over the mailbox folders.</summary>
    internal sealed class GraphServerClient : IGraphClient
    {
        private static readonly string[] NotMail = { "IPF.Appointment", "IPF.Contact", "IPF.Task" };
        private readonly ITokenProvider tokenProvider;
        private bool disposed;

        internal GraphServerClient(ITokenProvider tokenProvider)
        {
            this.tokenProvider = tokenProvider;
        }

        public ResourceType Resource { get; set; }
        public string ResourceId { get; set; }
        public int Timeout { get; set; } = 100000;

        /// <summary>Each request: a token, then the mailbox of ResourceId.</summary>
        string Mailbox()
        {
            if (disposed)
                throw new ObjectDisposedException(nameof(IGraphClient));
            if (string.IsNullOrEmpty(tokenProvider.GetAccessToken()?.token))
                throw new ExchangeServerException("401 Unauthorized: no access token.");
            return MailboxStore.Mailbox(ResourceId);
        }

        string Folder(string id) { Mailbox(); return MailboxStore.FolderOf(id); }

        string Item(string id, string extension)
        {
            Mailbox();
            string rel = MailboxStore.ItemOf(id);
            if (MailboxStore.Extension(rel) != extension)
                throw new ExchangeServerException("ErrorItemNotFound: the item is not of the kind asked: " + id);
            return rel;
        }

        IEnumerable<string> Tree(string rel) => new[] { rel }.Concat(MailboxStore.SubFolders(rel).SelectMany(Tree));

        static IEnumerable<T> Page<T>(IEnumerable<T> items, ODataQueryBuilder q) => items.Skip(q?.Skip ?? 0).Take(q == null || q.Top <= 0 ? int.MaxValue : q.Top);

        public FolderInfoCollection ListFolders()
        {
            return new FolderInfoCollection(MailboxStore.SubFolders(Mailbox()).Where(f => !NotMail.Contains(MailboxStore.ClassOf(f))));
        }

        public FolderInfoCollection ListFolders(string parentFolderId) => new FolderInfoCollection(MailboxStore.SubFolders(Folder(parentFolderId)));

        public FolderInfo CreateFolder(string folderName) => new FolderInfo(MailboxStore.CreateFolder(Mailbox(), folderName));

        public FolderInfo CreateFolder(string parentFolderId, string folderName) => new FolderInfo(MailboxStore.CreateFolder(Folder(parentFolderId), folderName));

        public FolderInfo GetContactFolder() => new FolderInfo(Mailbox() + "/Contacts");

        public FolderInfoCollection ListContactFolders() => new FolderInfoCollection(MailboxStore.SubFolders(Mailbox() + "/Contacts"));

        public IEnumerable<CalendarInfo> ListCalendars()
        {
            string root = Mailbox() + "/Calendar";
            return Tree(root).Select(rel => new CalendarInfo(rel, rel == root)).ToList();
        }

        public IEnumerable<TaskListInfo> ListTaskLists()
        {
            string root = Mailbox() + "/Tasks";
            return Tree(root).Select(rel => new TaskListInfo
            {
                ItemId = MailboxStore.Encode(rel),
                DisplayName = MailboxStore.DisplayName(rel),
                WellknownName = rel == root ? WellknownTaskListName.DefaultList : WellknownTaskListName.None
            }).ToList();
        }

        /// <summary>A new task list is a subfolder of Tasks.</summary>
        public TaskListInfo CreateTaskList(TaskListInfo taskList)
        {
            string root = Mailbox() + "/Tasks";
            System.IO.Directory.CreateDirectory(MailboxStore.Full(root));
            string rel = MailboxStore.CreateFolder(root, taskList.DisplayName);
            return new TaskListInfo { ItemId = MailboxStore.Encode(rel), DisplayName = taskList.DisplayName };
        }

        public IEnumerable<MapiCalendar> ListCalendarItems(string calendarId, ODataQueryBuilder queryBuilder) =>
            Page(MailboxStore.Items(Folder(calendarId), ".ics"), queryBuilder).Select(rel => (MapiCalendar)MailboxStore.Load(rel)).ToList();

        public IEnumerable<MapiContact> ListContacts(string folderId, ODataQueryBuilder queryBuilder) =>
            Page(MailboxStore.Items(Folder(folderId), ".vcf"), queryBuilder).Select(rel => (MapiContact)MailboxStore.Load(rel)).ToList();

        public IEnumerable<MapiTask> ListTasks(string taskListId, ODataQueryBuilder queryBuilder) =>
            Page(MailboxStore.Items(Folder(taskListId), ".task"), queryBuilder).Select(rel => (MapiTask)MailboxStore.Load(rel)).ToList();

        public IEnumerable<GraphMessageInfo> ListMessages(string folderId, ODataQueryBuilder queryBuilder) =>
            Page(MailboxStore.Items(Folder(folderId), ".eml"), queryBuilder).Select(Info).ToList();

        /// <summary>The messages received since the query's date, one page.</summary>
        public GraphMessagePageInfo ListMessages(string folderId, PageInfo pageInfo, MailQuery query)
        {
            List<string> all = MailboxStore.Items(Folder(folderId), ".eml").Where(rel => query == null || MailboxStore.Received(rel) >= query.since).ToList();
            return new GraphMessagePageInfo
            {
                Items = all.Skip(pageInfo.offset).Take(pageInfo.size).Select(Info).ToList(),
                NextPage = new PageInfo(pageInfo.size) { offset = pageInfo.offset + pageInfo.size },
                LastPage = pageInfo.offset + pageInfo.size >= all.Count
            };
        }

        static GraphMessageInfo Info(string rel) => new GraphMessageInfo { ItemId = MailboxStore.Encode(rel), Subject = MailboxStore.Load(rel).Subject };

        public MapiCalendar FetchCalendarItem(string id) => (MapiCalendar)MailboxStore.Load(Item(id, ".ics"));

        public MapiContact FetchContact(string id) => (MapiContact)MailboxStore.Load(Item(id, ".vcf"));

        public MapiTask FetchTask(string id) => (MapiTask)MailboxStore.Load(Item(id, ".task"));

        public MapiMessage FetchMessage(string id) => (MapiMessage)MailboxStore.Load(Item(id, ".eml"));

        public MapiAttachmentCollection ListAttachments(string itemId)
        {
            Mailbox();
            return MailboxStore.Load(MailboxStore.ItemOf(itemId)).Attachments;
        }

        public MapiAttachment FetchAttachment(string attachmentId)
        {
            Mailbox();
            string rel = MailboxStore.Decode(attachmentId);
            int hash = rel.LastIndexOf('#');
            string item = hash < 0 ? null : MailboxStore.ItemOf(MailboxStore.Encode(rel.Substring(0, hash)));
            MapiAttachmentCollection attachments = item == null ? new MapiAttachmentCollection() : MailboxStore.Load(item).Attachments;
            if (!int.TryParse(rel.Substring(hash + 1), out int index) || index < 0 || index >= attachments.Count)
                throw new ExchangeServerException("ErrorItemNotFound: The specified attachment was not found: " + attachmentId);
            return attachments[index];
        }

        public void Delete(string id)
        {
            Mailbox();
            MailboxStore.Delete(MailboxStore.ItemOf(id), true);
        }

        void Write(string folderId, MapiMessageItemBase item)
        {
            Mailbox();
            MailboxStore.Write(MailboxStore.FolderForWrite(folderId), item);
        }

        public void CreateContact(string folderId, MapiContact contact) => Write(folderId, contact);

        public void CreateCalendarItem(string calendarId, MapiCalendar calendarItem) => Write(calendarId, calendarItem);

        public void CreateTask(MapiTask task, string taskListId) => Write(taskListId, task);

        public void CreateMessage(string folderId, MapiMessage message) => Write(folderId, message);

        public void Send(MailMessage message) => MailboxStore.Send(Mailbox(), message.mime);

        public void Dispose()
        {
            disposed = true;
        }
    }
}
