/*
 * Models one mailbox item in a backup and the database row that records it. An item lives either
 * inside a PST, with pst_path holding the PST file and the inner path joined by '|', or as a
 * standalone file at eml_path; BeforeDownload fills one of the two and names the item by the MD5
 * of its Exchange URI. The item kind comes from the parent folder path first and the Exchange
 * folder type second, and it sets the file extension and container class. The parsed calendar,
 * contact or task attached after download feeds the lazily built content hash, and ToMap turns the
 * fields into quoted SQL literals keyed by column.
 */
using Aspose.Email.Mapi;
using Dorletia;
using Aspose.Email.Clients;
using System;
using System.Collections.Generic;
using System.Linq;
using Aspose.Email.Clients.Exchange;
using System.Text.RegularExpressions;
using System.Globalization;
namespace Dorletia.OnedriveModule.Registers
{
    public class Exchange365DBItem
    {

        /// <summary>
        /// Mailbox address; path and GetCompleteExchangePath use it as the folder segment that
        /// comes just before the item's folder path in eml_path.
        /// </summary>
        public string email;

        // ### search has ###
        public string ews_itemURI; // maps to 'exc_id'

        // ### newly exchange item ###
        public string exchange_parentPath;

        // ### PST has ###
        public string pst_id; // maps to 'pst_id'

        /// <summary>
        /// BeforeDownload writes it as '&lt;pst file&gt;|BACKUP\&lt;parent path&gt;\&lt;md5&gt;';
        /// getPSTFilePath and getPSTInnerPath split it on '|'.
        /// </summary>
        public string pst_path; // maps to 'pst_path'
        /// <summary>
        /// Inner path including its root folder, e.g. BACKUP\Inbox\&lt;md5&gt;; only valid when
        /// pst_path contains '|', otherwise reading it throws IndexOutOfRangeException.
        /// </summary>
        public string pst_innerPath => getPSTInnerPath(true);
        /// <summary>
        /// Item path below the mailbox root: for PST items the inner path without its root folder,
        /// otherwise eml_path with '/' turned into '\' and passed to GetAfter with the
        /// '&lt;email&gt;\' segment.
        /// </summary>
        public string path
        {
            get
            {
                if (!pst_path.IsNullOrEmpty())
                    return getPSTInnerPath(false);
                else
                    return eml_path.Replace('/', '\\').GetAfter(email + "\\");
            }
        }

        // maps to 'eml_id'
        public string eml_id = ""; 

        /// <summary>
        /// Full path of the standalone file, ending in .ics, .vcf or .msg when built by
        /// BeforeDownload; empty for PST items.
        /// </summary>
        public string eml_path; // maps to 'eml_path'

        private string _hash = null; // maps to 'hash'
        /// <summary>
        /// Built by BuildHash on first read and cached. BuildHash returns an empty string, not
        /// null, on failure, so a read before exc_calendar, exc_contact or exc_task is set caches
        /// the empty result until hash is assigned again.
        /// </summary>
        public string hash { get { if (_hash == null) { _hash = BuildHash(); } return _hash; } set { _hash = value; } }

        // has
        public FileFolderEntityType type;
        /// <summary>
        /// ToMap writes it to column 'i' unless it is -1, which marks it as not set.
        /// </summary>
        public int i;
        /// <summary>
        /// ToMap leaves it out when it is DateTime.MinValue.
        /// </summary>
        public DateTime date;
        public string exchangeContainerClass; // maps to 'exchang_containerClass'

        // set during download mm
        public MapiMessageItemBase pstObj;
        /// <summary>
        /// Parsed item that BuildHash reads; only the one matching type is used, and it has to be
        /// set before hash is first read.
        /// </summary>
        internal MapiCalendar exc_calendar;
        internal MapiContact exc_contact;
        internal MapiTask exc_task;
        internal string message_path;
        public FileFolderEntityType exchangeAccountType;

        //########### CONSTRUCTORS ##########

        private Exchange365DBItem(string email, string idExchange, int i, DateTime date)
        {
            this.email = email;
            this.ews_itemURI = idExchange;
            this.i = i;
            this.date = date;
        }

        /// <summary>
        /// Rebuilds an item from stored column values; at least one of pst_path and eml_path must
        /// be non-null, because GetCompleteExchangePath falls back to eml_path when pst_path is
        /// empty.
        /// </summary>
        public Exchange365DBItem(string email, string idExchange, string pst_path, string pst_id, string eml_path, string eml_id, string hash, FileFolderEntityType type, int i, DateTime date) : this(email, idExchange, i, date)
        {
            this.pst_path = pst_path;
            this.pst_id = pst_id;
            this.eml_path = eml_path;
            this.eml_id = eml_id;
            // Goes through the setter, so passing null leaves the hash to be built lazily on first
            // read.
            this.hash = hash;
            this.type = type;

            this.exchange_parentPath = GetCompleteExchangePath().RemovePartsFromEnd(1);
        }

        //#######################################################
        //
        // TO BE USED BEFORE THE ITEM IS DOWNLOADED!
        //
        //#######################################################

        public static Exchange365DBItem BeforeDownload(string email, string exchange_uri, string exchange_parentPath, string pst_filePath, string eml_iterationFolderPath, ExchangeFolderType folderType, string parentContainerClass, int i, DateTime date)
        {
            // The MD5 of the Exchange URI is the item's file or PST entry name, so the same URI
            // always maps to the same location.
            string hash_exchangeUri = Utility.HashMD5(exchange_uri);
            Exchange365DBItem item = new Exchange365DBItem(email, exchange_uri, i, date)
            {
                exchange_parentPath = exchange_parentPath,
                pst_path = !pst_filePath.IsNullOrEmpty() ? (pst_filePath + "|" + "BACKUP" + "\\" + exchange_parentPath + "\\" + hash_exchangeUri) : "",
                eml_path = !pst_filePath.IsNullOrEmpty() ? "" : PathManager.Combine(eml_iterationFolderPath, email, exchange_parentPath, hash_exchangeUri),
                type = FromExchangeFolderTypeToFileFolderEntityType(folderType, exchange_parentPath).Item1,
                exchangeContainerClass = FromExchangeFolderTypeToFileFolderEntityType(folderType, exchange_parentPath).Item2
            };
            

            // special fix con il folder type!
            if (item.exchangeContainerClass != parentContainerClass)
                Console.WriteLine();
            // Items whose folder gives no known kind take the parent folder's container class
            // instead of an empty one.
            if (item.type == FileFolderEntityType.EX_OtherItem)
                item.exchangeContainerClass = parentContainerClass;

            // Extensions are added only to standalone files; PST entries keep the bare hash name.
            if (item.eml_path != "")
            {
                // Appointments become .ics and contacts .vcf; mail, tasks and any other kind fall
                // through to .msg.
                switch (item.type)
                {
                    case FileFolderEntityType.EX_Appointment: item.eml_path += ".ics"; break;
                    case FileFolderEntityType.EX_Contact: item.eml_path += ".vcf"; break;
                    case FileFolderEntityType.EX_Note: 
                    case FileFolderEntityType.EX_Task: 
                    default: item.eml_path += ".msg"; break;
                }
            }
            return item;
        }

        // exchange folder type to file folder type
        public static (FileFolderEntityType, string) FromExchangeFolderTypeToFileFolderEntityType(ExchangeFolderType folderType, string parentPath)
        {
            // The folder path decides first. folderType is used only when the path gives
            // EX_OtherItem, and that includes conversation history folders, so those still come
            // out as mail when folderType is Mail.
            var (entityType, containerClass) = FromParentPath_to_FileFolderEntityType(parentPath);

            if (entityType != FileFolderEntityType.EX_OtherItem)
                return (entityType, containerClass);
            
            switch (folderType)
            {
                // Default is treated the same as Mail.
                case ExchangeFolderType.Default:
                case ExchangeFolderType.Mail: return (FileFolderEntityType.EX_Note, "IPF.Note");
                case ExchangeFolderType.Calendar: return (FileFolderEntityType.EX_Appointment, "IPF.Appointment");
                case ExchangeFolderType.Contacts:
                case ExchangeFolderType.OtherContact: return (FileFolderEntityType.EX_Contact, "IPF.Contact");
                case ExchangeFolderType.Tasks: return (FileFolderEntityType.EX_Task, "IPF.Task");
                // Any other folder type yields EX_OtherItem with an empty container class, which
                // BeforeDownload replaces with the parent's class.
                default: return (FileFolderEntityType.EX_OtherItem, "");
            }
        }
        
        public static (FileFolderEntityType, string) FromParentPath_to_FileFolderEntityType(string parentPath)
        {
            // Only the first segment decides calendar, contacts and tasks, so any subfolder of a
            // calendar root counts as an appointment folder.
            string rootFolder = parentPath.GetPartsFromStart(1);

            // Conversation history roots are classified as EX_OtherItem before any folder-name
            // list is consulted.
            if (rootFolder.StartsWith("Cronologia delle conversazioni") || rootFolder.StartsWith("Conversation History"))
                return (FileFolderEntityType.EX_OtherItem, string.Empty);

            if (Utils.StringInList(rootFolder, varglobal.calendar_folderNames))
                return (FileFolderEntityType.EX_Appointment, "IPF.Appointment");
            if (Utils.StringInList(rootFolder, varglobal.contacts_folderNames))
                return (FileFolderEntityType.EX_Contact, "IPF.Contact");
            if (Utils.StringInList(rootFolder, varglobal.tasks_folderNames))
                return (FileFolderEntityType.EX_Task, "IPF.Task");

            // Mail folder names, unlike the three lists above, may sit anywhere in the path, not
            // only at the root.
            if (IsAEmail(parentPath))
                return (FileFolderEntityType.EX_Note, "IPF.Note");

            return (FileFolderEntityType.EX_OtherItem, string.Empty);
        }

        private static bool IsAEmail(string parentPath)
        {
            // Joins every mail-related folder-name list; the order only affects which name matches
            // first, not the result.
            IEnumerable<string> allEmailFolder = varglobal.inbox_folderNames
                .Concat(varglobal.outbox_folderNames)
                .Concat(varglobal.sentItems_folderNames)
                .Concat(varglobal.drafts_folderNames)
                .Concat(varglobal.deleteItems_folderNames)
                .Concat(varglobal.junkEmails_folderNames)
                .Concat(varglobal.archive_folderNames);
            foreach (string foldername in allEmailFolder)
            {
                // Matches a name at the start of the path, as the last segment, or as a whole
                // middle segment; with 'Inbox' in the lists, 'Inbox\A', 'A\Inbox' and 'A\Inbox\B'
                // all match.
                if ((parentPath.StartsWith(foldername)) || (parentPath.EndsWith("\\" + foldername)) || (parentPath.Contains("\\" + foldername + "\\")))
                    return true;
            }
            return false;
        }
        //########### PST METHODS ############
        public string getPSTFilePath()
        {
            // Text before the first '|', the PST file on disk; an empty pst_path gives an empty
            // string.
            return this.pst_path.Split('|')[0];
        }


        //########### PST METHODS ############
        public string getPSTInnerPath(bool withRootFolder)
        {
            // Precondition: pst_path contains '|'; otherwise index 1 does not exist and this
            // throws IndexOutOfRangeException.
            string innerPath = this.pst_path.Split('|')[1];

            if (withRootFolder)
                return innerPath;
            else
                return innerPath.Substring(innerPath.IndexOf("\\")+1);
        }

        //########### EML METHODS ############

        public string BuildHash()
        {
            // Only appointments, contacts and tasks get a content hash. Mail and other items get
            // an empty string, and so does any exception from a builder, including one from a
            // parsed item that is still null.
            try
            {
                switch (type)
                {
                    case FileFolderEntityType.EX_Appointment: return _BuildHash_Calendar(exc_calendar);
                    case FileFolderEntityType.EX_Contact: return _BuildHash_Contact(exc_contact);
                    case FileFolderEntityType.EX_Note: return "";
                    case FileFolderEntityType.EX_Task: return _BuildHash_Task(exc_task);
                    case FileFolderEntityType.EX_OtherItem:
                    default: return "";

                }
            }
            catch (Exception)  {
            }
            return ""; 
        }

        /// <summary>
        /// Dates and numbers go through ToString() with the current culture, so the hash matches
        /// only between runs that use the same culture settings.
        /// </summary>
        private string _BuildHash_Calendar(MapiCalendar calendar)
        {
            string chars = "";
            if (calendar.Attendees?.AppointmentRecipients != null)
                chars += string.Join("", calendar.Attendees.AppointmentRecipients.Select(r => r.EmailAddress));
            chars += calendar.Body;
            chars += calendar.EndDate.ToString() ;
            chars += calendar.Location;
            chars += calendar.Organizer?.EmailAddress;
            chars += calendar.Organizer?.DisplayName;
            // Recurrence fields are added only for recurring appointments.
            if (calendar.Recurrence != null)
            {
                chars += calendar.Recurrence?.RecurrencePattern?.ToString();
                chars += calendar.Recurrence?.ClipStart.ToString();
                chars += calendar.Recurrence?.ClipEnd.ToString();
                chars += calendar.Recurrence?.TimeZoneStruct?.KeyName;
                chars += calendar.Recurrence?.AppointmentTimeZoneDefinitionRecur?.KeyName;
            }
            chars += calendar.ReminderDelta.ToString();
            chars += calendar.ReminderFileParameter;
            chars += calendar.ReminderSet.ToString();
            chars += calendar.StartDate.ToString();
            chars += calendar.Subject;

            // Carriage returns, line feeds and commas are removed before SHA-256, so values that
            // differ only in those characters hash alike.
            return Utility.HashSha256(Regex.Replace(chars, @"[\r\n,]", ""));
        }
        

        /// <summary>
        /// A null NameInfo or PersonalInfo adds nothing through the ?. operators; each address
        /// block is added only when that address exists. A null contact throws, and BuildHash turns
        /// that into an empty hash.
        /// </summary>
        public string _BuildHash_Contact(MapiContact contact)
        {
            string chars = "";
            chars += contact.NameInfo?.DisplayName;
            chars += contact.NameInfo?.MiddleName;
            chars += contact.NameInfo?.Nickname;
            chars += contact.NameInfo?.Surname;
            chars += contact.PersonalInfo?.Account;
            chars += contact.PersonalInfo?.BusinessHomePage;
            chars += contact.PersonalInfo?.ComputerNetworkName;
            chars += contact.PersonalInfo?.FreeBusyLocation;
            chars += contact.PersonalInfo?.FtpSite;
            chars += contact.PersonalInfo?.GovernmentIdNumber;
            chars += contact.PersonalInfo?.Gender.ToString();
            chars += contact.PersonalInfo?.Hobbies;
            chars += contact.PersonalInfo?.InstantMessagingAddress;
            chars += contact.PersonalInfo?.Language;
            chars += contact.PersonalInfo?.Location;
            chars += contact.PersonalInfo?.Notes;
            chars += contact.PersonalInfo?.OrganizationalIdNumber;
            chars += contact.PersonalInfo?.PersonalHomePage;
            chars += contact.PersonalInfo?.ReferredByName;
            chars += contact.PersonalInfo?.SpouseName;
            if (contact.PhysicalAddresses?.HomeAddress != null)
            {
                chars += contact.PhysicalAddresses.HomeAddress.Street;
                chars += contact.PhysicalAddresses.HomeAddress.City;
                chars += contact.PhysicalAddresses.HomeAddress.StateOrProvince;
                chars += contact.PhysicalAddresses.HomeAddress.PostalCode;
                chars += contact.PhysicalAddresses.HomeAddress.Country;
                chars += contact.PhysicalAddresses.HomeAddress.CountryCode;
                chars += contact.PhysicalAddresses.HomeAddress.Address;
                chars += contact.PhysicalAddresses.HomeAddress.PostOfficeBox;
            }
            if (contact.PhysicalAddresses?.WorkAddress != null)
            {
                chars += contact.PhysicalAddresses.WorkAddress.Street;
                chars += contact.PhysicalAddresses.WorkAddress.City;
                chars += contact.PhysicalAddresses.WorkAddress.StateOrProvince;
                chars += contact.PhysicalAddresses.WorkAddress.PostalCode;
                chars += contact.PhysicalAddresses.WorkAddress.Country;
                chars += contact.PhysicalAddresses.WorkAddress.CountryCode;
                chars += contact.PhysicalAddresses.WorkAddress.Address;
                chars += contact.PhysicalAddresses.WorkAddress.PostOfficeBox;
            }
            if (contact.PhysicalAddresses?.OtherAddress != null)
            {
                chars += contact.PhysicalAddresses.OtherAddress.Street;
                chars += contact.PhysicalAddresses.OtherAddress.City;
                chars += contact.PhysicalAddresses.OtherAddress.StateOrProvince;
                chars += contact.PhysicalAddresses.OtherAddress.PostalCode;
                chars += contact.PhysicalAddresses.OtherAddress.Country;
                chars += contact.PhysicalAddresses.OtherAddress.CountryCode;
                chars += contact.PhysicalAddresses.OtherAddress.Address;
                chars += contact.PhysicalAddresses.OtherAddress.PostOfficeBox;
            }
            // Phone numbers are added only when the telephone set exists and is not empty.
            if (contact.Telephones != null && !contact.Telephones.IsEmpty)
            {
                chars += contact.Telephones.AssistantTelephoneNumber;
                chars += contact.Telephones.Business2TelephoneNumber;
                chars += contact.Telephones.BusinessTelephoneNumber;
                chars += contact.Telephones.CallbackTelephoneNumber;
                chars += contact.Telephones.CarTelephoneNumber;
                chars += contact.Telephones.CompanyMainTelephoneNumber;
                chars += contact.Telephones.DefaultTelephoneNumber;
                chars += contact.Telephones.Home2TelephoneNumber;
                chars += contact.Telephones.HomeTelephoneNumber;
                chars += contact.Telephones.IsdnNumber;
                chars += contact.Telephones.MobileTelephoneNumber;
                chars += contact.Telephones.OtherTelephoneNumber;
                chars += contact.Telephones.PagerTelephoneNumber;
                chars += contact.Telephones.PrimaryTelephoneNumber;
                chars += contact.Telephones.RadioTelephoneNumber;
                chars += contact.Telephones.TelexNumber;
                chars += contact.Telephones.TtyTddPhoneNumber;
            }

            chars = Regex.Replace(chars, @"[\r\n,]", "");
            return Utility.HashSha256(chars);
        }

        public string _BuildHash_Message(MapiMessage message)
        {
            string chars = "";
            return Utility.HashSha256(chars);
        }

        /// <summary>
        /// A null task throws, which BuildHash turns into an empty hash; attachment item IDs are
        /// joined with no separator.
        /// </summary>
        public string _BuildHash_Task(MapiTask task)
        {
            string chars = "";
            chars += string.Join("", task.Attachments.Select(a => a.ItemId));
            chars += task.Body;
            // Categories are joined with '|'; Aggregate throws InvalidOperationException on an
            // empty collection, and BuildHash then returns an empty string.
            chars += task.Categories?.Aggregate((a, b) => a + "|" + b);
            chars += task.Flags.ToString();
            chars += task.Priority.ToString();
            chars += task.Subject;
      
            chars += task.PercentComplete.ToString();
            chars += task.Status.ToString();

            chars += task.ActualEffort.ToString();
            chars += task.ReminderSet.ToString();
            // Reminder time uses the fixed yyyyMMddHHmmss format, independent of the current
            // culture.
            chars += task.ReminderTime.ToString("yyyyMMddHHmmss");

            return Utility.HashSha256(Regex.Replace(chars, @"[\r\n,]", ""));
        }

        //######### PST METHODS #############

        public static FileFolderEntityType FromPSTMessageClassToFileFolderEntityType(string messageClass)
        {
            // Checks run in this order and mostly by substring, so 'IPM.Note.SMIME' is mail and
            // any class containing 'Appointment' is an appointment. Contacts need the exact class
            // 'IPM.Contact', and anything unmatched is EX_OtherItem.
            if (messageClass.Contains("IPM.Note")) return FileFolderEntityType.EX_Note;
            if (messageClass.Contains("Appointment")) return FileFolderEntityType.EX_Appointment;
            if (messageClass == "IPM.Contact") return FileFolderEntityType.EX_Contact;
            if (messageClass.Contains("Task")) return FileFolderEntityType.EX_Task;

            return FileFolderEntityType.EX_OtherItem;
        }

        public string ToStringForFailedItems()
        {
            // One-line description for reporting a failed item, e.g. 'Inbox\Sub\<md5> (TYPE =
            // EX_Note)'.
            return $"{GetCompleteExchangePath()}" +
                $" (TYPE = {type})";
        }

        /// <summary>
        /// Item path below the mailbox root without extension. For PST items it is the text after
        /// '.pst|BACKUP\'. For files it is the part of eml_path after the '\&lt;email&gt;\'
        /// segment, up to the first '.'.
        /// </summary>
        public string GetCompleteExchangePath()
        {
            if (pst_path.IsNullOrEmpty())
                return eml_path.Replace('/', '\\').GetAfter("\\" + email + "\\").GetBefore(".");
            else
                return pst_path.GetAfter(".pst|BACKUP\\");
        }

        public Dictionary<string,string> ToMap()
        {
            // Values are ready SQL literals: strings are single-quoted with embedded quotes
            // doubled, so a'b becomes 'a''b'; paths go through DBManager.Normalize, and type and i
            // are bare numbers.
            Dictionary<string,string> pp = new Dictionary<string, string>();
            // Only set fields become entries, so callers get just the columns to write; null
            // strings, a Not_Specified type, i of -1 and DateTime.MinValue are left out.
            if (email != null) pp["email"] = "'" + email.Replace("'", "''") + "'";
            if (ews_itemURI != null) pp["exc_id"] = "'" + ews_itemURI.Replace("'", "''") + "'";
            if (pst_id != null) pp["pst_id"] = "'" + pst_id.Replace("'", "''") + "'";
            if (pst_path != null) pp["pst_path"] = "'" + DBManager.Normalize(pst_path, true) + "'";
            if (eml_id != null) pp["eml_id"] = "'" + eml_id.Replace("'", "''") + "'";
            if (eml_path != null) pp["eml_path"] = "'" + DBManager.Normalize(eml_path, true) + "'";
            // Reading hash here builds and caches it if it was never set, so the parsed item must
            // be attached before ToMap is called.
            if (hash != null) pp["hash"] = "'" + hash + "'";
            if (type != FileFolderEntityType.Not_Specified) pp["type"] = $"{(int)type}";
            if (i != -1) pp["i"] = i.ToString();
            // The date is written as dd/MM/yyyy HH:mm:ss with the invariant culture, whatever the
            // machine's settings.
            if (date != DateTime.MinValue) pp["dateTime"] = "'"+date.ToString("dd/MM/yyyy HH:mm:ss", CultureInfo.InvariantCulture)+"'";
            
            return pp;

        }

        
        
    }
}
