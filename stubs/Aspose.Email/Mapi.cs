// Stand-in for Aspose.Email's MAPI item model (namespace Aspose.Email.Mapi): messages, calendar items, contacts and
// tasks with the properties the Dorletia Exchange code reads, writes and hashes. The values come from the item files
// (EML, iCalendar, vCard, the stand-in's task format; see ItemFormats.cs).

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Aspose.Email.Mime;

namespace Aspose.Email.Mapi
{
    public class MapiMessageItemBase
    {
        internal MapiMessageItemBase(string messageClass)
        {
            MessageClass = messageClass;
        }

        public string MessageClass { get; set; }

        /// <summary>The id of the item on the server it was read from (null otherwise).</summary>
        public string ItemId { get; internal set; }

        public string Subject { get; set; }

        public string Body { get; set; }

        public MapiAttachmentCollection Attachments { get; } = new MapiAttachmentCollection();

        public List<MapiRecipient> Recipients { get; } = new List<MapiRecipient>();
    }

    public class MapiMessage : MapiMessageItemBase
    {
        /// <summary>The calendar item, contact or task this message carries (null for a mail).</summary>
        internal MapiMessageItemBase typed;
        internal string htmlBody;

        internal MapiMessage() : base("IPM.Note") { }

        public DateTime ClientSubmitTime { get; set; }

        public DateTime DeliveryTime { get; set; }

        public string SenderName { get; set; }

        public string SenderEmailAddress { get; set; }

        public string SenderSmtpAddress { get; set; }

        public string SentRepresentingName { get; set; }

        public string SentRepresentingEmailAddress { get; set; }

        public HeaderCollection Headers { get; set; } = new HeaderCollection();

        /// <summary>Reads a message saved as EML (or a task in the stand-in's task format).</summary>
        public static MapiMessage Load(Stream stream)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                stream.CopyTo(ms);
                return ItemFormats.Wrap(ItemFormats.Deserialize(ms.ToArray(), ".eml"));
            }
        }

        public void Save(string fileName, SaveOptions options)
        {
            File.WriteAllBytes(fileName, ItemFormats.Serialize(this, out _));
        }

        public MapiMessageItemBase ToMapiMessageItem()
        {
            return typed ?? this;
        }
    }

    public class MapiCalendar : MapiMessageItemBase
    {
        internal string uid;

        internal MapiCalendar() : base("IPM.Appointment") { }

        public DateTime StartDate { get; set; }

        public DateTime EndDate { get; set; }

        public string Location { get; set; }

        public MapiElectronicAddress Organizer { get; set; }

        public MapiCalendarAttendees Attendees { get; } = new MapiCalendarAttendees();

        public MapiCalendarEventRecurrence Recurrence { get; set; }

        public bool ReminderSet { get; set; }

        /// <summary>Minutes before the start.</summary>
        public int ReminderDelta { get; set; }

        public string ReminderFileParameter { get; set; }

        /// <summary>Saves the item as iCalendar.</summary>
        public void Save(string fileName)
        {
            File.WriteAllText(fileName, ItemFormats.CalendarToIcs(this));
        }
    }

    public class MapiCalendarAttendees
    {
        public List<MapiRecipient> AppointmentRecipients { get; } = new List<MapiRecipient>();
    }

    public class MapiCalendarEventRecurrence
    {
        /// <summary>The iCalendar RRULE.</summary>
        public string RecurrencePattern { get; set; }

        public DateTime ClipStart { get; set; }

        public DateTime ClipEnd { get; set; }

        public MapiCalendarTimeZone TimeZoneStruct { get; set; }

        public MapiCalendarTimeZone AppointmentTimeZoneDefinitionRecur { get; set; }
    }

    public class MapiCalendarTimeZone
    {
        public string KeyName { get; set; }
    }

    public class MapiContact : MapiMessageItemBase
    {
        internal MapiContact() : base("IPM.Contact") { }

        public MapiContactNamePropertySet NameInfo { get; } = new MapiContactNamePropertySet();

        public MapiContactPersonalInfoPropertySet PersonalInfo { get; } = new MapiContactPersonalInfoPropertySet();

        public MapiContactPhysicalAddressPropertySet PhysicalAddresses { get; } = new MapiContactPhysicalAddressPropertySet();

        public MapiContactTelephonePropertySet Telephones { get; } = new MapiContactTelephonePropertySet();

        public MapiContactElectronicAddressPropertySet ElectronicAddresses { get; } = new MapiContactElectronicAddressPropertySet();

        public static MapiContact FromVCard(string filePath)
        {
            return ItemFormats.ContactFromVcf(File.ReadAllText(filePath));
        }

        /// <summary>Saves the contact as vCard.</summary>
        public void Save(string fileName)
        {
            File.WriteAllText(fileName, ItemFormats.ContactToVcf(this));
        }
    }

    public class MapiContactNamePropertySet
    {
        public string DisplayName { get; set; }
        internal string GivenName { get; set; }
        public string MiddleName { get; set; }
        public string Surname { get; set; }
        public string Nickname { get; set; }
    }

    public enum MapiContactGender
    {
        Unspecified,
        Female,
        Male
    }

    public class MapiContactPersonalInfoPropertySet
    {
        public string Account { get; set; }
        public string BusinessHomePage { get; set; }
        public string ComputerNetworkName { get; set; }
        public string FreeBusyLocation { get; set; }
        public string FtpSite { get; set; }
        public MapiContactGender Gender { get; set; }
        public string GovernmentIdNumber { get; set; }
        public string Hobbies { get; set; }
        public string InstantMessagingAddress { get; set; }
        public string Language { get; set; }
        public string Location { get; set; }
        public string Notes { get; set; }
        public string OrganizationalIdNumber { get; set; }
        public string PersonalHomePage { get; set; }
        public string ReferredByName { get; set; }
        public string SpouseName { get; set; }
    }

    public class MapiContactPhysicalAddressPropertySet
    {
        public MapiContactPhysicalAddress HomeAddress { get; } = new MapiContactPhysicalAddress();
        public MapiContactPhysicalAddress WorkAddress { get; } = new MapiContactPhysicalAddress();
        public MapiContactPhysicalAddress OtherAddress { get; } = new MapiContactPhysicalAddress();
    }

    public class MapiContactPhysicalAddress
    {
        /// <summary>The whole address as one text.</summary>
        public string Address { get; set; }
        public string PostOfficeBox { get; set; }
        public string Street { get; set; }
        public string City { get; set; }
        public string StateOrProvince { get; set; }
        public string PostalCode { get; set; }
        public string Country { get; set; }
        public string CountryCode { get; set; }
    }

    public class MapiContactTelephonePropertySet
    {
        public string AssistantTelephoneNumber { get; set; }
        public string Business2TelephoneNumber { get; set; }
        public string BusinessTelephoneNumber { get; set; }
        public string CallbackTelephoneNumber { get; set; }
        public string CarTelephoneNumber { get; set; }
        public string CompanyMainTelephoneNumber { get; set; }
        public string DefaultTelephoneNumber { get; set; }
        public string Home2TelephoneNumber { get; set; }
        public string HomeTelephoneNumber { get; set; }
        public string IsdnNumber { get; set; }
        public string MobileTelephoneNumber { get; set; }
        public string OtherTelephoneNumber { get; set; }
        public string PagerTelephoneNumber { get; set; }
        public string PrimaryTelephoneNumber { get; set; }
        public string RadioTelephoneNumber { get; set; }
        public string TelexNumber { get; set; }
        public string TtyTddPhoneNumber { get; set; }

        public bool IsEmpty => ItemFormats.Phones.All(p => string.IsNullOrEmpty(p.Get(this)));
    }

    public class MapiContactElectronicAddressPropertySet
    {
        public MapiElectronicAddress Email1 { get; set; }
        public MapiElectronicAddress Email2 { get; set; }
        public MapiElectronicAddress Email3 { get; set; }
    }

    public class MapiElectronicAddress
    {
        public string EmailAddress { get; set; }
        public string DisplayName { get; set; }
    }

    public class MapiTask : MapiMessageItemBase
    {
        internal MapiTask() : base("IPM.Task") { }

        public MapiTaskStatus Status { get; set; }
        public MapiTaskPriority Priority { get; set; } = MapiTaskPriority.Normal;
        public int PercentComplete { get; set; }
        public BodyContentType BodyType { get; set; }
        public DateTime StartDate { get; set; }
        public DateTime DueDate { get; set; }
        public DateTime DateCompleted { get; set; }
        public DateTime LastUpdate { get; set; }
        public bool ReminderSet { get; set; }
        public DateTime ReminderTime { get; set; }
        /// <summary>Minutes.</summary>
        public int EstimatedEffort { get; set; }
        /// <summary>Minutes.</summary>
        public int ActualEffort { get; set; }
        public string Mileage { get; set; }
        public string Billing { get; set; }
        public string[] Companies { get; set; }
        /// <summary>Null when the task has no category.</summary>
        public string[] Categories { get; set; }
        public int Flags { get; set; }
        /// <summary>Not kept by the task format (the callers only clear it).</summary>
        public MapiCalendarEventRecurrence Recurrence { get; set; }

        /// <summary>Saves the task in the stand-in's own task format, whatever the format asked.</summary>
        public void Save(string fileName, TaskSaveFormat format)
        {
            File.WriteAllBytes(fileName, ItemFormats.Serialize(this, out _));
        }
    }

    public enum MapiTaskStatus
    {
        NotStarted,
        InProgress,
        Complete,
        Waiting,
        Deferred
    }

    public enum MapiTaskPriority
    {
        Low,
        Normal,
        High
    }

    public enum BodyContentType
    {
        PlainText,
        Html
    }

    public enum TaskSaveFormat
    {
        Msg
    }

    public class MapiRecipient
    {
        /// <summary>0 To, 1 Cc, 2 Bcc.</summary>
        internal int kind;

        public string EmailAddress { get; set; }

        public string DisplayName { get; set; }
    }

    public class MapiAttachmentCollection : List<MapiAttachment>
    {
    }

    public class MapiAttachment
    {
        private const long PR_ATTACH_FILENAME_W = 0x3704001FL;
        private const long PR_ATTACH_LONG_FILENAME_W = 0x3707001FL;

        /// <summary>A link to outside content: never, the stand-in keeps every attachment's bytes.</summary>
        public bool IsReference => false;

        public byte[] BinaryData { get; set; }

        public string ItemId { get; internal set; }

        public string LongFileName { get; internal set; }

        public string FileName { get; internal set; }

        public string DisplayName { get; set; }

        public string MimeTag { get; internal set; }

        public void SetProperty(MapiProperty property)
        {
            string text = Encoding.Unicode.GetString(property.data ?? new byte[0]).TrimEnd('\0');
            if (property.tag == PR_ATTACH_LONG_FILENAME_W)
                LongFileName = text;
            else if (property.tag == PR_ATTACH_FILENAME_W)
                FileName = text;
        }

        internal string Name => !string.IsNullOrEmpty(LongFileName) ? LongFileName : !string.IsNullOrEmpty(FileName) ? FileName : DisplayName;
    }

    public class MapiProperty
    {
        internal readonly long tag;
        internal readonly byte[] data;

        public MapiProperty(long tag, byte[] data)
        {
            this.tag = tag;
            this.data = data;
        }
    }
}
