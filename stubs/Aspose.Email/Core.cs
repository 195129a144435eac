// Stand-in for the core of Aspose.Email (namespaces Aspose.Email, Aspose.Email.Mime, Aspose.Email.Calendar,
// Aspose.Email.PersonalInfo, Aspose.Email.Tools.Search): the licence, the MIME mail message, the header collection,
// iCalendar appointments, the contact conversions and the mail queries, as the Dorletia Exchange code calls them.
//
// Licence: License.SetLicense always refuses (no licence file or key is valid), as the real library does without a
// licence. Without a licence the library runs in evaluation mode: the items it writes to a mailbox carry
// "(Aspose.Email Evaluation)" in their subject (the callers skip such items on backup). Only the test assembly
// (InternalsVisibleTo Dorletia.Tests) can open the internal switch License.licensed.

using System;
using System.Collections.Specialized;
using System.IO;
using Aspose.Email.Mapi;
using MimeKit;

namespace Aspose.Email
{
    public class License
    {
        /// <summary>The only way into the licensed state; set by the tests alone.</summary>
        internal static bool licensed;

        internal const string EvaluationMark = "(Aspose.Email Evaluation)";

        public void SetLicense(string licenseName)
        {
            if (!licensed)
                throw new InvalidOperationException("The license '" + licenseName + "' is not valid: Aspose.Email has no licence and runs in evaluation mode.");
        }

        /// <summary>Subject of an item written to a mailbox: evaluation mode marks it.</summary>
        internal static string Mark(string subject)
        {
            if (licensed || (subject ?? "").Contains(EvaluationMark))
                return subject;
            return ((subject ?? "") + " " + EvaluationMark).Trim();
        }
    }

    /// <summary>A mail as MIME (RFC 822), as the EWS client fetches it.</summary>
    public class MailMessage
    {
        internal readonly MimeMessage mime;

        internal MailMessage(MimeMessage mime)
        {
            this.mime = mime;
        }

        public void Save(string fileName, SaveOptions options)
        {
            mime.WriteTo(fileName);
        }
    }

    public class SaveOptions
    {
        internal SaveOptions() { }

        public static SaveOptions DefaultEml { get; } = new SaveOptions();
    }

    public class MailAddress
    {
        public MailAddress(string address)
        {
            Address = address;
        }

        internal string Address { get; }
    }

    public class Attachment
    {
        public Attachment(Stream contentStream, string name)
        {
            Name = name;
            using (MemoryStream ms = new MemoryStream())
            {
                contentStream.CopyTo(ms);
                Content = ms.ToArray();
            }
        }

        internal string Name { get; }

        internal byte[] Content { get; }
    }

    public enum MailPriority
    {
        Low,
        Normal,
        High
    }
}

namespace Aspose.Email.Mime
{
    /// <summary>The headers of a message, several values a name.</summary>
    public class HeaderCollection : NameValueCollection
    {
    }
}

namespace Aspose.Email.Calendar
{
    public class AppointmentLoadOptions
    {
        /// <summary>Times are given in the machine's local time zone.</summary>
        public bool ApplyLocalTZ { get; set; }
    }

    /// <summary>An iCalendar event read from a stream.</summary>
    public class Appointment
    {
        private readonly MapiCalendar calendar;

        private Appointment(MapiCalendar calendar)
        {
            this.calendar = calendar;
        }

        public static Appointment Load(Stream stream, AppointmentLoadOptions options)
        {
            string text;
            using (StreamReader reader = new StreamReader(stream, System.Text.Encoding.UTF8, true, 4096, true))
                text = reader.ReadToEnd();
            MapiCalendar calendar = ItemFormats.CalendarFromIcs(text);
            if (options != null && options.ApplyLocalTZ)
            {
                calendar.StartDate = calendar.StartDate.Kind == DateTimeKind.Utc ? calendar.StartDate.ToLocalTime() : calendar.StartDate;
                calendar.EndDate = calendar.EndDate.Kind == DateTimeKind.Utc ? calendar.EndDate.ToLocalTime() : calendar.EndDate;
            }
            return new Appointment(calendar);
        }

        public MapiMessage ToMapiMessage()
        {
            return ItemFormats.Wrap(calendar);
        }
    }
}

namespace Aspose.Email.PersonalInfo
{
    /// <summary>A contact as the EWS client takes and gives it; it converts both ways to MapiContact.</summary>
    public class Contact
    {
        private readonly MapiContact contact;

        private Contact(MapiContact contact)
        {
            this.contact = contact;
        }

        public static explicit operator MapiContact(Contact contact)
        {
            return contact?.contact;
        }

        public static explicit operator Contact(MapiContact contact)
        {
            return contact == null ? null : new Contact(contact);
        }
    }
}

namespace Aspose.Email.Tools.Search
{
    /// <summary>A mail query: items received since a time, optionally without a subject text.</summary>
    public class MailQuery
    {
        internal DateTime since = DateTime.MinValue;
        internal string notSubject;

        internal MailQuery() { }
    }

    public sealed class DateComparisonField
    {
        private readonly MailQuery query;

        internal DateComparisonField(MailQuery query)
        {
            this.query = query;
        }

        public MailQuery Since(DateTime date)
        {
            query.since = date;
            return query;
        }
    }
}
