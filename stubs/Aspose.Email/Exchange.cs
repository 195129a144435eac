// Stand-in for Aspose.Email's Exchange Web Services client (namespaces Aspose.Email.Clients,
// Aspose.Email.Clients.Exchange, Aspose.Email.Clients.Exchange.WebService) as the Dorletia Exchange jobs call it.
// EWSClient.GetEWSClient gives a client that is itself the server: it works on the mailboxes kept in
// $M365_TENANT_DIR/mailboxes (layout in MailboxStore.cs). The URL only has to be a valid URL; the credentials must name
// a user (and carry a token for OAuth); the user's mailbox is the one worked on until ImpersonateUser picks another.

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using System.Net;
using Aspose.Email.Clients.Exchange;
using Aspose.Email.Mapi;
using Aspose.Email.PersonalInfo;
using Aspose.Email.Tools.Search;
using MimeKit;

namespace Aspose.Email.Clients
{
    /// <summary>OAuth credentials: the user and the access token.</summary>
    public class OAuthNetworkCredential : NetworkCredential
    {
        public OAuthNetworkCredential(string userName, string accessToken) : base(userName, accessToken)
        {
        }
    }

    public class OAuthToken
    {
        internal readonly string token;

        public OAuthToken(string token) : this(token, DateTime.MaxValue) { }

        public OAuthToken(string token, DateTime expirationDate)
        {
            this.token = token;
        }
    }

    public interface ITokenProvider : IDisposable
    {
        OAuthToken GetAccessToken();

        OAuthToken GetAccessToken(bool ignoreExistingToken);
    }

    /// <summary>A page of a listing: its size and where it starts.</summary>
    public class PageInfo
    {
        internal readonly int size;
        internal int offset;

        public PageInfo(int pageSize)
        {
            size = pageSize > 0 ? pageSize : 100;
        }
    }
}

namespace Aspose.Email.Clients.Exchange
{
    /// <summary>EWS advanced query syntax; understood: <c>received:>=yyyy-MM-dd</c> and <c>-subject:"text"</c>,
    /// joined by " AND ".</summary>
    public class ExchangeAdvancedSyntaxMailQuery : MailQuery
    {
        public ExchangeAdvancedSyntaxMailQuery(string query)
        {
            foreach (string term in query.Split(new[] { " AND " }, StringSplitOptions.RemoveEmptyEntries))
            {
                string t = term.Trim();
                if (t.StartsWith("received:>=", StringComparison.OrdinalIgnoreCase))
                    since = DateTime.ParseExact(t.Substring("received:>=".Length), "yyyy-MM-dd", CultureInfo.InvariantCulture);
                else if (t.StartsWith("-subject:\"", StringComparison.OrdinalIgnoreCase) && t.EndsWith("\""))
                    notSubject = t.Substring("-subject:\"".Length, t.Length - "-subject:\"".Length - 1).Replace("\\\"", "\"").Replace("\\\\", "\\");
                else
                    throw new NotSupportedException("Query term not supported by the stand-in: " + t);
            }
        }
    }

    public enum ExchangeFolderType
    {
        Default,
        Mail,
        Email,
        Folder,
        Inbox,
        Calendar,
        Contacts,
        OtherContact,
        Tasks
    }

    public class ExchangeFolderInfo
    {
        internal ExchangeFolderInfo(string rel)
        {
            Uri = MailboxStore.Encode(rel);
            DisplayName = MailboxStore.DisplayName(rel);
            FolderClass = MailboxStore.ClassOf(rel);
            TotalCount = MailboxStore.Items(rel).Count();
            ChildFolderCount = MailboxStore.SubFolders(rel).Count();
            switch (FolderClass)
            {
                case "IPF.Note": FolderType = ExchangeFolderType.Mail; break;
                case "IPF.Appointment": FolderType = ExchangeFolderType.Calendar; break;
                case "IPF.Contact": FolderType = ExchangeFolderType.Contacts; break;
                case "IPF.Task": FolderType = ExchangeFolderType.Tasks; break;
                default: FolderType = ExchangeFolderType.Folder; break;
            }
        }

        public string Uri { get; }
        public string DisplayName { get; }
        public string FolderClass { get; }
        public ExchangeFolderType FolderType { get; }
        public bool Hidden => false;
        public int TotalCount { get; }
        public int ChildFolderCount { get; }
    }

    public class ExchangeFolderInfoCollection : Collection<ExchangeFolderInfo>
    {
        internal ExchangeFolderInfoCollection(IEnumerable<string> folders)
        {
            foreach (string rel in folders)
                Add(new ExchangeFolderInfo(rel));
        }
    }

    /// <summary>The URIs of a mailbox's root and well-known folders.</summary>
    public class ExchangeMailboxInfo
    {
        internal ExchangeMailboxInfo(string mailbox)
        {
            string U(string folder) => MailboxStore.Encode(mailbox + "/" + folder);
            RootUri = MailboxStore.Encode(mailbox);
            InboxUri = U("Inbox");
            SentItemsUri = U("Sent Items");
            DraftsUri = U("Drafts");
            DeletedItemsUri = U("Deleted Items");
            JunkeMailsUri = U("Junk Email");
            OutboxUri = U("Outbox");
            CalendarUri = U("Calendar");
            ContactsUri = U("Contacts");
            TasksUri = U("Tasks");
            NotesUri = U("Notes");
        }

        public string RootUri { get; }
        public string InboxUri { get; }
        public string SentItemsUri { get; }
        public string DraftsUri { get; }
        public string DeletedItemsUri { get; }
        public string JunkeMailsUri { get; }
        public string OutboxUri { get; }
        public string CalendarUri { get; }
        public string ContactsUri { get; }
        public string TasksUri { get; }
        public string NotesUri { get; }
    }

    public enum DeletionType
    {
        MoveToDeletedItems
    }

    public class DeletionOptions
    {
        internal readonly bool permanently;

        internal DeletionOptions(bool permanently)
        {
            this.permanently = permanently;
        }

        public DeletionOptions(DeletionType type) : this(false) { }

        public static DeletionOptions DeletePermanently => new DeletionOptions(true);
    }

    public class CalendarDeletionOptions : DeletionOptions
    {
        internal CalendarDeletionOptions(bool permanently) : base(permanently) { }

        public static new CalendarDeletionOptions DeletePermanently => new CalendarDeletionOptions(true);
    }
}

namespace Aspose.Email.Clients.Exchange.WebService
{
    public enum ExchangeVersion
    {
        Exchange2013_SP1
    }

    public enum ItemChoice
    {
        PrimarySmtpAddress = 0
    }

    public enum ExchangeTaskStatus
    {
        NotStarted,
        InProgress,
        Completed,
        WaitingOnOthers,
        Deferred
    }

    public class ExchangeTask
    {
        public string Subject { get; set; }
        public string Body { get; set; }
        public bool IsBodyHtml { get; set; }
        public ExchangeTaskStatus Status { get; set; }
        public int TotalWork { get; set; }
        public int ActualWork { get; set; }
        public string Mileage { get; set; }
        public string BillingInformation { get; set; }
        public StringCollection Companies { get; set; }
        public DateTime CompletionDate { get; set; }
        public string UniqueUri { get; set; }
        public DateTime ReminderDate { get; set; }
        public DateTime StartDate { get; set; }
        public DateTime DueDate { get; set; }
        public double PercentComplete { get; set; }
        public MailPriority Priority { get; set; }
        public List<Attachment> Attachments { get; } = new List<Attachment>();
        public List<MailAddress> Attendees { get; } = new List<MailAddress>();
    }

    public interface IEWSClient : IDisposable
    {
        int Timeout { get; set; }
        ExchangeMailboxInfo MailboxInfo { get; }
        string ServerVersion { get; }
        string GetVersionInfo();
        void ImpersonateUser(ItemChoice itemChoice, string address);
        ExchangeMailboxInfo GetMailboxInfo();
        ExchangeMailboxInfo GetMailboxInfo(string mailboxAddress);
        MapiContact[] ListMailboxes();
        ExchangeFolderInfoCollection ListPublicFolders();
        ExchangeFolderInfo GetFolderInfo(string folderUri);
        ExchangeFolderInfoCollection ListSubFolders(string folderUri);
        ExchangeFolderInfo CreateFolder(string parentFolderUri, string folderName, ExchangeFolderType folderType);
        string[] ListItems(string folderUri, MailQuery query);
        MailMessage FetchMessage(string uri);
        IList<MapiCalendar> FetchMapiCalendar(IEnumerable<string> uris);
        IList<MapiTask> FetchMapiTasks(IEnumerable<string> uris);
        Contact GetContact(string uri);
        void AppendMessage(string folderUri, MapiMessage message, bool markAsSent);
        void CreateContact(string folderUri, Contact contact);
        void CreateAppointment(MapiCalendar appointment, string folderUri, bool notify);
        void CreateItem(MapiMessageItemBase item);
        void DeleteItem(string uri, DeletionOptions options);
        void Send(MailMessage message);
    }

    public static class EWSClient
    {
        /// <summary>Exchange Online with OAuth: the credential's user name is the mailbox, its password the token.</summary>
        public static IEWSClient GetEWSClient(string mailboxUri, ICredentials credentials)
        {
            NetworkCredential credential = credentials?.GetCredential(new Uri(mailboxUri), "Bearer");
            if (credentials is OAuthNetworkCredential && string.IsNullOrEmpty(credential?.Password))
                throw new ExchangeServerException("The request failed with HTTP status 401: Unauthorized (no access token).");
            return Connect(mailboxUri, credential);
        }

        public static IEWSClient GetEWSClient(ExchangeVersion version, string mailboxUri, ICredentials credentials, IWebProxy proxy)
        {
            return Connect(mailboxUri, credentials?.GetCredential(new Uri(mailboxUri), "Basic"));
        }

        public static IEWSClient GetEWSClient(string mailboxUri, string username, string password)
        {
            return Connect(mailboxUri, new NetworkCredential(username, password));
        }

        static IEWSClient Connect(string mailboxUri, NetworkCredential credential)
        {
            Uri uri = new Uri(mailboxUri);
            if (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp)
                throw new ArgumentException("Not an EWS URL: " + mailboxUri);
            if (string.IsNullOrEmpty(credential?.UserName))
                throw new ExchangeServerException("The request failed with HTTP status 401: Unauthorized.");
            _ = MailboxStore.Root;
            return new EwsServerClient(credential.UserName);
        }
    }

    /// <summary>The EWS client over the mailbox folders.</summary>
    internal sealed class EwsServerClient : IEWSClient
    {
        private string mailbox;
        private bool disposed;

        internal EwsServerClient(string mailbox)
        {
            this.mailbox = mailbox;
        }

        public int Timeout { get; set; } = 100000;

        public ExchangeMailboxInfo MailboxInfo => GetMailboxInfo();

        public string ServerVersion => Check("Exchange2019");

        public string GetVersionInfo() => Check("15.2.1258.12");

        T Check<T>(T value)
        {
            if (disposed)
                throw new ObjectDisposedException(nameof(IEWSClient));
            return value;
        }

        string Mailbox() => MailboxStore.Mailbox(Check(mailbox));

        public void ImpersonateUser(ItemChoice itemChoice, string address)
        {
            if (string.IsNullOrWhiteSpace(Check(address)))
                throw new ExchangeServerException("The primary SMTP address must be specified when referencing a mailbox.");
            mailbox = address;
        }

        public ExchangeMailboxInfo GetMailboxInfo() => new ExchangeMailboxInfo(Mailbox());

        public ExchangeMailboxInfo GetMailboxInfo(string mailboxAddress) => new ExchangeMailboxInfo(MailboxStore.Mailbox(Check(mailboxAddress)));

        /// <summary>On-premises: every mailbox of the server, as a contact with its address in Email1.</summary>
        public MapiContact[] ListMailboxes()
        {
            Check(0);
            return MailboxStore.Mailboxes().Select(name =>
            {
                MapiContact contact = new MapiContact();
                contact.NameInfo.DisplayName = contact.Subject = name;
                contact.PersonalInfo.Account = name.Split('@')[0];
                contact.ElectronicAddresses.Email1 = new MapiElectronicAddress { EmailAddress = name, DisplayName = name };
                return contact;
            }).ToArray();
        }

        public ExchangeFolderInfoCollection ListPublicFolders()
        {
            Check(0);
            return new ExchangeFolderInfoCollection(MailboxStore.SubFolders(MailboxStore.Public));
        }

        public ExchangeFolderInfo GetFolderInfo(string folderUri)
        {
            if (Check(folderUri) == "archivemsgfolderroot")
            {
                string archive = Mailbox() + "/" + MailboxStore.Archive;
                return new ExchangeFolderInfo(MailboxStore.FolderOf(MailboxStore.Encode(archive)));
            }
            return new ExchangeFolderInfo(MailboxStore.FolderOf(folderUri));
        }

        public ExchangeFolderInfoCollection ListSubFolders(string folderUri)
        {
            return new ExchangeFolderInfoCollection(MailboxStore.SubFolders(MailboxStore.FolderOf(Check(folderUri))));
        }

        /// <summary>Makes a subfolder; its class follows its top folder, whatever the type asked.</summary>
        public ExchangeFolderInfo CreateFolder(string parentFolderUri, string folderName, ExchangeFolderType folderType)
        {
            return new ExchangeFolderInfo(MailboxStore.CreateFolder(MailboxStore.FolderOf(Check(parentFolderUri)), folderName));
        }

        /// <summary>The items of a folder received since the query's date and, with a -subject term, without that
        /// text in their subject.</summary>
        public string[] ListItems(string folderUri, MailQuery query)
        {
            string folder = MailboxStore.FolderOf(Check(folderUri));
            return MailboxStore.Items(folder)
                .Where(rel => query == null || MailboxStore.Received(rel) >= query.since)
                .Where(rel => query?.notSubject == null || !(MailboxStore.Load(rel).Subject ?? "").Contains(query.notSubject, StringComparison.OrdinalIgnoreCase))
                .Select(MailboxStore.Encode).ToArray();
        }

        /// <summary>Any item as MIME: a mail or task file as it is, a calendar item or contact as its text part.</summary>
        public MailMessage FetchMessage(string uri)
        {
            string rel = MailboxStore.ItemOf(Check(uri));
            string ext = MailboxStore.Extension(rel);
            if (ext == ".ics" || ext == ".vcf")
            {
                MimeMessage wrapped = new MimeMessage();
                wrapped.Subject = MailboxStore.Load(rel).Subject ?? "";
                wrapped.Body = new TextPart(ext == ".ics" ? "calendar" : "vcard") { Text = System.IO.File.ReadAllText(MailboxStore.Full(rel)) };
                return new MailMessage(wrapped);
            }
            return new MailMessage(MimeMessage.Load(MailboxStore.Full(rel)));
        }

        public IList<MapiCalendar> FetchMapiCalendar(IEnumerable<string> uris)
        {
            return uris.Select(u => MailboxStore.ItemOf(Check(u))).Where(rel => MailboxStore.Extension(rel) == ".ics")
                .Select(rel => (MapiCalendar)MailboxStore.Load(rel)).ToList();
        }

        public IList<MapiTask> FetchMapiTasks(IEnumerable<string> uris)
        {
            return uris.Select(u => MailboxStore.ItemOf(Check(u))).Where(rel => MailboxStore.Extension(rel) == ".task")
                .Select(rel => (MapiTask)MailboxStore.Load(rel)).ToList();
        }

        public Contact GetContact(string uri)
        {
            string rel = MailboxStore.ItemOf(Check(uri));
            return MailboxStore.Extension(rel) == ".vcf" ? (Contact)(MapiContact)MailboxStore.Load(rel) : null;
        }

        public void AppendMessage(string folderUri, MapiMessage message, bool markAsSent)
        {
            MailboxStore.Write(MailboxStore.FolderForWrite(Check(folderUri)), message);
        }

        public void CreateContact(string folderUri, Contact contact)
        {
            MailboxStore.Write(MailboxStore.FolderForWrite(Check(folderUri)), (MapiContact)contact);
        }

        public void CreateAppointment(MapiCalendar appointment, string folderUri, bool notify)
        {
            MailboxStore.Write(MailboxStore.FolderForWrite(Check(folderUri)), appointment);
        }

        /// <summary>Puts an item into the default folder of its kind in the current mailbox.</summary>
        public void CreateItem(MapiMessageItemBase item)
        {
            ExchangeMailboxInfo info = GetMailboxInfo();
            string folder = item is MapiTask ? info.TasksUri : item is MapiCalendar ? info.CalendarUri : item is MapiContact ? info.ContactsUri : info.DraftsUri;
            MailboxStore.Write(MailboxStore.FolderForWrite(folder), item);
        }

        public void DeleteItem(string uri, DeletionOptions options)
        {
            MailboxStore.Delete(MailboxStore.ItemOf(Check(uri)), options.permanently);
        }

        public void Send(MailMessage message)
        {
            MailboxStore.Send(Mailbox(), message.mime);
        }

        public void Dispose()
        {
            disposed = true;
        }
    }
}
