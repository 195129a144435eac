// Stand-in for the Exchange server (Exchange Online and on-premises) that Aspose.Email's EWS and Graph clients talk
// to: the stand-in clients ARE the server, they read and write the mailboxes in a tenant data folder.
//
// Where: the tenant data folder is given by the environment variable M365_TENANT_DIR (the same folder the Microsoft 365
// stand-in serves). This stand-in uses only its subfolder mailboxes/; the rest belongs to the Microsoft 365 stand-in.
//
// Layout of mailboxes/:
//   <smtp address>/                  one mailbox; each of its folders is a real directory, subfolders are subdirectories:
//       Inbox/  Sent Items/  Drafts/  Deleted Items/  Junk Email/  Outbox/  Calendar/  Contacts/  Tasks/  Notes/  ...
//       _archive/...                 the mailbox's archive (its root folder "Online Archive"), same layout
//       .userid                      optional: the directory object id of the owner (the Graph client's ResourceId)
//   _public/...                      the public folders
//   Each item is one file: mail <name>.eml (RFC 822), calendar item <name>.ics (iCalendar), contact <name>.vcf (vCard),
//   task <name>.task (the stand-in's task format, see ItemFormats.cs). Names starting with '.' are neither folders nor
//   items. Items the clients write get a new unique name.
//   A folder's class follows the name of its top folder (directly under the mailbox, archive or public root):
//   Calendar -> IPF.Appointment, Contacts -> IPF.Contact, Tasks -> IPF.Task, Notes -> IPF.StickyNote, else IPF.Note.
//   An item's "received" time is the last write time of its file.
//   Folder, item and attachment ids (EWS URIs, Graph ids) are the base64url form of the path relative to mailboxes/
//   ('/' separators; an attachment adds "#<index>"), so a client maps them back to files.

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Aspose.Email.Mapi;
using MimeKit;

namespace Aspose.Email.Clients
{
    /// <summary>An error as the Exchange server reports it.</summary>
    internal sealed class ExchangeServerException : Exception
    {
        public ExchangeServerException(string message) : base(message) { }
    }

    internal static class MailboxStore
    {
        internal const string Archive = "_archive";
        internal const string Public = "_public";

        internal static string Root
        {
            get
            {
                string tenant = Environment.GetEnvironmentVariable("M365_TENANT_DIR");
                if (string.IsNullOrEmpty(tenant) || !Directory.Exists(tenant))
                    throw new ExchangeServerException("The Exchange server cannot be reached: M365_TENANT_DIR does not name the tenant data folder.");
                return Path.Combine(Path.GetFullPath(tenant), "mailboxes");
            }
        }

        // ---------- ids ----------

        internal static string Encode(string rel)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(rel)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        internal static string Decode(string id)
        {
            try
            {
                string b = (id ?? "").Replace('-', '+').Replace('_', '/');
                string rel = Encoding.UTF8.GetString(Convert.FromBase64String(b.PadRight(b.Length + (4 - b.Length % 4) % 4, '=')));
                if (rel.Length == 0 || rel.Split('/').Any(s => s == "" || s == "." || s == ".."))
                    throw new FormatException();
                return rel;
            }
            catch (FormatException)
            {
                throw new ExchangeServerException("ErrorInvalidIdMalformed: Id is malformed: " + id);
            }
        }

        internal static string Full(string rel) => Path.Combine(Root, rel.Replace('/', Path.DirectorySeparatorChar));

        // ---------- mailboxes ----------

        /// <summary>The mailbox directory name of an SMTP address (or of the owner's directory object id).</summary>
        internal static string Mailbox(string addressOrId)
        {
            if (!string.IsNullOrWhiteSpace(addressOrId) && Directory.Exists(Root))
            {
                foreach (string dir in Directory.GetDirectories(Root))
                {
                    string name = Path.GetFileName(dir);
                    if (name.StartsWith("_") || name.StartsWith("."))
                        continue;
                    string idFile = Path.Combine(dir, ".userid");
                    if (name.Equals(addressOrId.Trim(), StringComparison.OrdinalIgnoreCase)
                        || (File.Exists(idFile) && File.ReadAllText(idFile).Trim().Equals(addressOrId.Trim(), StringComparison.OrdinalIgnoreCase)))
                        return name;
                }
            }
            throw new ExchangeServerException("ErrorNonExistentMailbox: The SMTP address has no mailbox associated with it: " + addressOrId);
        }

        internal static IEnumerable<string> Mailboxes()
        {
            if (!Directory.Exists(Root))
                return new string[0];
            return Directory.GetDirectories(Root).Select(d => Path.GetFileName(d)).Where(n => !n.StartsWith("_") && !n.StartsWith(".")).OrderBy(n => n, StringComparer.Ordinal);
        }

        // ---------- folders ----------

        internal static string FolderOf(string id)
        {
            string rel = Decode(id);
            if (!Directory.Exists(Full(rel)))
                throw new ExchangeServerException("ErrorFolderNotFound: The specified folder could not be found in the store.");
            return rel;
        }

        /// <summary>A folder to write into: it is made if its mailbox exists.</summary>
        internal static string FolderForWrite(string id)
        {
            string rel = Decode(id);
            string top = rel.Split('/')[0];
            if (top != Public)
                Mailbox(top);
            Directory.CreateDirectory(Full(rel));
            return rel;
        }

        internal static IEnumerable<string> SubFolders(string rel)
        {
            if (!Directory.Exists(Full(rel)))
                return new string[0];
            return Directory.GetDirectories(Full(rel)).Select(d => Path.GetFileName(d))
                .Where(n => !n.StartsWith(".") && n != Archive).OrderBy(n => n, StringComparer.Ordinal).Select(n => rel + "/" + n);
        }

        internal static string CreateFolder(string parentRel, string name)
        {
            if (string.IsNullOrEmpty(name) || name.StartsWith(".") || name == Archive || name.IndexOfAny(new[] { '/', '\\', '\0' }) >= 0)
                throw new ExchangeServerException("ErrorInvalidFolderName: the folder name is not valid: " + name);
            string rel = parentRel + "/" + name;
            if (Directory.Exists(Full(rel)))
                throw new ExchangeServerException("ErrorFolderExists: A folder with the specified name already exists.");
            Directory.CreateDirectory(Full(rel));
            return rel;
        }

        internal static string DisplayName(string rel)
        {
            string[] parts = rel.Split('/');
            if (parts.Length == 1)
                return parts[0] == Public ? "Public Folders" : "Top of Information Store";
            return parts[parts.Length - 1] == Archive ? "Online Archive" : parts[parts.Length - 1];
        }

        internal static string ClassOf(string rel)
        {
            List<string> parts = rel.Split('/').Skip(1).ToList();
            if (parts.Count > 0 && parts[0] == Archive)
                parts.RemoveAt(0);
            switch (parts.FirstOrDefault())
            {
                case "Calendar": return "IPF.Appointment";
                case "Contacts": return "IPF.Contact";
                case "Tasks": return "IPF.Task";
                case "Notes": return "IPF.StickyNote";
                default: return "IPF.Note";
            }
        }

        // ---------- items ----------

        internal static IEnumerable<string> Items(string folderRel, params string[] extensions)
        {
            if (!Directory.Exists(Full(folderRel)))
                return new string[0];
            return Directory.GetFiles(Full(folderRel)).Select(f => Path.GetFileName(f))
                .Where(n => !n.StartsWith(".") && (extensions.Length == 0 || extensions.Contains(Path.GetExtension(n).ToLowerInvariant())))
                .OrderBy(n => n, StringComparer.Ordinal).Select(n => folderRel + "/" + n);
        }

        internal static string ItemOf(string id)
        {
            string rel = Decode(id);
            if (!File.Exists(Full(rel)))
                throw new ExchangeServerException("ErrorItemNotFound: The specified object was not found in the store.");
            return rel;
        }

        internal static string Extension(string rel) => Path.GetExtension(rel).ToLowerInvariant();

        internal static DateTime Received(string rel) => File.GetLastWriteTime(Full(rel));

        internal static MapiMessageItemBase Load(string rel)
        {
            MapiMessageItemBase item = ItemFormats.Deserialize(File.ReadAllBytes(Full(rel)), Extension(rel));
            item.ItemId = Encode(rel);
            for (int i = 0; i < item.Attachments.Count; i++)
                item.Attachments[i].ItemId = Encode(rel + "#" + i);
            return item;
        }

        /// <summary>Writes an item into a folder under a new name; the subject gets the evaluation mark without licence.</summary>
        internal static string Write(string folderRel, MapiMessageItemBase item)
        {
            MarkEvaluation(item);
            byte[] data = ItemFormats.Serialize(item, out string extension);
            string rel = folderRel + "/" + Guid.NewGuid().ToString("N") + extension;
            File.WriteAllBytes(Full(rel), data);
            return rel;
        }

        static void MarkEvaluation(MapiMessageItemBase item)
        {
            if (item is MapiMessage m && m.typed != null)
                MarkEvaluation(m.typed);
            item.Subject = License.Mark(item.Subject);
            if (item is MapiContact c)
                c.NameInfo.DisplayName = License.Mark(c.NameInfo.DisplayName ?? c.Subject);
        }

        internal static void Delete(string rel, bool permanently)
        {
            string top = rel.Split('/')[0];
            if (permanently || top == Public)
            {
                File.Delete(Full(rel));
                return;
            }
            string deleted = top + "/Deleted Items";
            Directory.CreateDirectory(Full(deleted));
            File.Move(Full(rel), Full(deleted + "/" + Path.GetFileName(rel)));
        }

        /// <summary>Sends a mail: a copy in the sender's Sent Items and one in the Inbox of each recipient with a mailbox
        /// here.</summary>
        internal static void Send(string senderMailbox, MimeMessage mime)
        {
            mime.Subject = License.Mark(mime.Subject);
            List<string> folders = new List<string> { senderMailbox + "/Sent Items" };
            foreach (MailboxAddress to in mime.To.Mailboxes.Concat(mime.Cc.Mailboxes).Concat(mime.Bcc.Mailboxes))
            {
                string mailbox = Mailboxes().FirstOrDefault(m => m.Equals(to.Address, StringComparison.OrdinalIgnoreCase));
                if (mailbox != null)
                    folders.Add(mailbox + "/Inbox");
            }
            foreach (string folder in folders.Distinct())
            {
                Directory.CreateDirectory(Full(folder));
                mime.WriteTo(Full(folder + "/" + Guid.NewGuid().ToString("N") + ".eml"));
            }
        }
    }
}
