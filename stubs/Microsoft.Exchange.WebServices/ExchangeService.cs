// Stand-in for the EWS Managed API (namespace Microsoft.Exchange.WebServices.Data) as the on-premises LIST fallback
// calls it (ExchangeOnpremisesListMailboxes.cs): the searchable mailboxes and name resolution. The service is the
// server: it answers from the mailboxes in the tenant data folder named by the environment variable M365_TENANT_DIR,
// subfolder mailboxes/ (one directory a mailbox, named by its SMTP address; names starting with '_' or '.' are not
// mailboxes; the layout is written down in stubs/Aspose.Email/MailboxStore.cs). Only the types the current files use
// are here: further names would clash with Microsoft.Graph.Models and Aspose in the files that import both.

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Microsoft.Exchange.WebServices.Data
{
    /// <summary>The server versions; the caller passes a number.</summary>
    public enum ExchangeVersion
    {
    }

    public enum ResolveNameSearchLocation
    {
        DirectoryThenContacts
    }

    public enum MailboxType
    {
        Mailbox
    }

    /// <summary>The well-known mailbox folders that Utility.GetExchangeFolderName names.</summary>
    public enum WellKnownFolderName
    {
        Calendar, Contacts, Inbox, Drafts, SentItems, DeletedItems, Notes
    }

    public class WebCredentials
    {
        internal readonly string user;

        public WebCredentials(string username, string password)
        {
            user = username;
        }
    }

    public class SearchableMailbox
    {
        internal SearchableMailbox(string smtp)
        {
            SmtpAddress = smtp;
            DisplayName = smtp.Split('@')[0];
            Guid = new Guid(MD5.HashData(Encoding.UTF8.GetBytes(smtp.ToLowerInvariant())));
        }

        public Guid Guid { get; }
        public string SmtpAddress { get; }
        public string DisplayName { get; }
    }

    public class GetSearchableMailboxesResponse
    {
        internal GetSearchableMailboxesResponse(IEnumerable<SearchableMailbox> mailboxes)
        {
            SearchableMailboxes = mailboxes.ToArray();
        }

        public SearchableMailbox[] SearchableMailboxes { get; }
    }

    public class EmailAddress
    {
        internal EmailAddress(string address)
        {
            Address = address;
        }

        internal string Address { get; }
        public MailboxType MailboxType => MailboxType.Mailbox;
    }

    public class NameResolution
    {
        internal NameResolution(string address)
        {
            Mailbox = new EmailAddress(address);
        }

        public EmailAddress Mailbox { get; }
    }

    public class NameResolutionCollection
    {
        private readonly List<NameResolution> items;

        internal NameResolutionCollection(IEnumerable<NameResolution> items)
        {
            this.items = items.ToList();
        }

        public int Count => items.Count;

        public NameResolution this[int index] => items[index];
    }

    public class ExchangeService
    {
        public ExchangeService(ExchangeVersion requestedServerVersion, TimeZoneInfo timeZone)
        {
        }

        public Uri Url { get; set; }

        public WebCredentials Credentials { get; set; }

        /// <summary>Every mailbox of the server (the filter is not used by the stand-in).</summary>
        public GetSearchableMailboxesResponse GetSearchableMailboxes(string searchFilter, bool expandGroupMembership)
        {
            return new GetSearchableMailboxesResponse(Mailboxes().Select(m => new SearchableMailbox(m)));
        }

        /// <summary>The mailboxes whose SMTP address, or the part before '@', is the name given.</summary>
        public NameResolutionCollection ResolveName(string nameToResolve, ResolveNameSearchLocation location, bool returnContactDetails)
        {
            string name = (nameToResolve ?? "").Trim();
            return new NameResolutionCollection(Mailboxes()
                .Where(m => m.Equals(name, StringComparison.OrdinalIgnoreCase) || m.Split('@')[0].Equals(name, StringComparison.OrdinalIgnoreCase))
                .Select(m => new NameResolution(m)));
        }

        IEnumerable<string> Mailboxes()
        {
            if (Url == null)
                throw new InvalidOperationException("The Url property on the ExchangeService object must be set.");
            if (string.IsNullOrEmpty(Credentials?.user))
                throw new InvalidOperationException("The request failed. The remote server returned an error: (401) Unauthorized.");
            string tenant = Environment.GetEnvironmentVariable("M365_TENANT_DIR");
            if (string.IsNullOrEmpty(tenant) || !Directory.Exists(tenant))
                throw new InvalidOperationException("The request failed. Unable to connect to the remote server (M365_TENANT_DIR does not name the tenant data folder).");
            string root = Path.Combine(tenant, "mailboxes");
            if (!Directory.Exists(root))
                return new string[0];
            return Directory.GetDirectories(root).Select(d => Path.GetFileName(d))
                .Where(n => !n.StartsWith("_") && !n.StartsWith(".")).OrderBy(n => n, StringComparer.Ordinal).ToList();
        }
    }
}
