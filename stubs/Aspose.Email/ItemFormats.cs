// Stand-in for Aspose.Email's item readers and writers: how the stand-in keeps each kind of item in a file, in a
// mailbox folder as in a PST file.
//   mail      .eml   RFC 822 through MimeKit
//   calendar  .ics   iCalendar 2.0, one VEVENT (SUMMARY, DESCRIPTION, LOCATION, DTSTART, DTEND, ORGANIZER, ATTENDEE,
//                    RRULE, UID, a VALARM with TRIGGER and ATTACH for the reminder)
//   contact   .vcf   vCard 3.0 (FN, N, NICKNAME, EMAIL, TEL;TYPE=..., ADR;TYPE=HOME|WORK|OTHER, LABEL, URL, NOTE, ...
//                    and X- properties for the MAPI fields vCard has no name for)
//   task      .task  the stand-in's own format: a MIME message with "X-Message-Class: IPM.Task", the task fields in
//                    X-Task-* headers, the body as text/plain or text/html and the attachments as MIME parts

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using Aspose.Email.Mime;
using MimeKit;
using MimeKit.Utils;

namespace Aspose.Email.Mapi
{
    internal static class ItemFormats
    {
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        // ---------- any item ----------

        /// <summary>The file content of an item and the extension that tells its kind.</summary>
        internal static byte[] Serialize(MapiMessageItemBase item, out string extension)
        {
            if (item is MapiMessage m && m.typed != null)
                item = m.typed;
            switch (item)
            {
                case MapiCalendar c: extension = ".ics"; return Encoding.UTF8.GetBytes(CalendarToIcs(c));
                case MapiContact c: extension = ".vcf"; return Encoding.UTF8.GetBytes(ContactToVcf(c));
                case MapiTask t: extension = ".task"; return MimeBytes(TaskToMime(t));
                default: extension = ".eml"; return MimeBytes(MessageToMime((MapiMessage)item));
            }
        }

        internal static MapiMessageItemBase Deserialize(byte[] data, string extension)
        {
            switch (extension.ToLowerInvariant())
            {
                case ".ics": return CalendarFromIcs(Encoding.UTF8.GetString(data));
                case ".vcf": return ContactFromVcf(Encoding.UTF8.GetString(data));
                default:
                    MimeMessage mime = MimeMessage.Load(new MemoryStream(data));
                    string cls = mime.Headers["X-Message-Class"];
                    if (cls != null && cls.StartsWith("IPM.Task", StringComparison.OrdinalIgnoreCase))
                        return TaskFromMime(mime);
                    return MessageFromMime(mime);
            }
        }

        /// <summary>A calendar item, contact or task carried as a message (as a PST gives it back).</summary>
        internal static MapiMessage Wrap(MapiMessageItemBase item)
        {
            if (item is MapiMessage m)
                return m;
            MapiMessage w = new MapiMessage { typed = item, MessageClass = item.MessageClass, Subject = item.Subject, Body = item.Body, ItemId = item.ItemId };
            w.Attachments.AddRange(item.Attachments);
            w.Recipients.AddRange(item.Recipients);
            return w;
        }

        static byte[] MimeBytes(MimeMessage mime)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                mime.WriteTo(ms);
                return ms.ToArray();
            }
        }

        // ---------- mail ----------

        static readonly HashSet<string> BuiltHeaders = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "From", "Sender", "To", "Cc", "Bcc", "Subject", "Date", "MIME-Version", "Content-Type",
            "Content-Transfer-Encoding", "Content-Disposition", "Content-Id", "X-Message-Class"
        };

        internal static MapiMessage MessageFromMime(MimeMessage mime)
        {
            MapiMessage m = new MapiMessage { Subject = mime.Subject, Body = mime.TextBody, htmlBody = mime.HtmlBody };
            MailboxAddress from = mime.From.Mailboxes.FirstOrDefault();
            MailboxAddress sender = mime.Sender ?? from;
            m.SentRepresentingName = from?.Name;
            m.SentRepresentingEmailAddress = from?.Address;
            m.SenderName = sender?.Name;
            m.SenderEmailAddress = m.SenderSmtpAddress = sender?.Address;
            if (mime.Headers.Contains(HeaderId.Date))
                m.ClientSubmitTime = mime.Date.UtcDateTime;
            string received = mime.Headers["Received"];
            int semi = received == null ? -1 : received.LastIndexOf(';');
            m.DeliveryTime = semi >= 0 && DateUtils.TryParse(received.Substring(semi + 1), out DateTimeOffset r) ? r.UtcDateTime : m.ClientSubmitTime;
            AddRecipients(m, mime.To, 0);
            AddRecipients(m, mime.Cc, 1);
            AddRecipients(m, mime.Bcc, 2);
            foreach (Header h in mime.Headers)
                m.Headers.Add(h.Field, h.Value);
            AddAttachments(m, mime);
            return m;
        }

        internal static MimeMessage MessageToMime(MapiMessage m)
        {
            MimeMessage mime = new MimeMessage();
            mime.Headers.Clear();
            if (m.Headers != null)
                foreach (string name in m.Headers.AllKeys.Where(k => k != null && !BuiltHeaders.Contains(k)))
                    foreach (string value in m.Headers.GetValues(name) ?? new string[0])
                        mime.Headers.Add(name, value);
            string senderAddress = !string.IsNullOrEmpty(m.SenderSmtpAddress) ? m.SenderSmtpAddress : m.SenderEmailAddress;
            if (!string.IsNullOrEmpty(m.SentRepresentingEmailAddress))
                mime.From.Add(new MailboxAddress(m.SentRepresentingName ?? "", m.SentRepresentingEmailAddress));
            else if (!string.IsNullOrEmpty(senderAddress))
                mime.From.Add(new MailboxAddress(m.SenderName ?? "", senderAddress));
            if (!string.IsNullOrEmpty(senderAddress) && !string.Equals(senderAddress, m.SentRepresentingEmailAddress ?? senderAddress, StringComparison.OrdinalIgnoreCase))
                mime.Sender = new MailboxAddress(m.SenderName ?? "", senderAddress);
            mime.Subject = m.Subject ?? "";
            if (m.ClientSubmitTime.Year > 1601)
                mime.Date = new DateTimeOffset(DateTime.SpecifyKind(m.ClientSubmitTime.ToUniversalTime(), DateTimeKind.Utc));
            foreach (MapiRecipient r in m.Recipients)
            {
                InternetAddressList list = r.kind == 1 ? mime.Cc : r.kind == 2 ? mime.Bcc : mime.To;
                list.Add(new MailboxAddress(r.DisplayName ?? "", r.EmailAddress ?? ""));
            }
            BodyBuilder body = new BodyBuilder { TextBody = m.Body, HtmlBody = m.htmlBody };
            AddMimeAttachments(body, m.Attachments);
            mime.Body = body.ToMessageBody();
            return mime;
        }

        static void AddRecipients(MapiMessageItemBase item, InternetAddressList list, int kind)
        {
            foreach (MailboxAddress a in list.Mailboxes)
                item.Recipients.Add(new MapiRecipient { kind = kind, DisplayName = a.Name, EmailAddress = a.Address });
        }

        static void AddAttachments(MapiMessageItemBase item, MimeMessage mime)
        {
            foreach (MimeEntity entity in mime.Attachments)
            {
                using (MemoryStream ms = new MemoryStream())
                {
                    string name;
                    if (entity is MessagePart mp)
                    {
                        mp.Message.WriteTo(ms);
                        name = (mp.Message.Subject ?? "message") + ".eml";
                    }
                    else
                    {
                        MimePart part = (MimePart)entity;
                        part.Content?.DecodeTo(ms);
                        name = part.FileName ?? "attachment";
                    }
                    item.Attachments.Add(new MapiAttachment
                    {
                        BinaryData = ms.ToArray(),
                        LongFileName = name,
                        FileName = name,
                        DisplayName = name,
                        MimeTag = entity.ContentType.MimeType
                    });
                }
            }
        }

        static void AddMimeAttachments(BodyBuilder body, IEnumerable<MapiAttachment> attachments)
        {
            foreach (MapiAttachment a in attachments)
            {
                string mimeTag = string.IsNullOrEmpty(a.MimeTag) ? "application/octet-stream" : a.MimeTag;
                if (!ContentType.TryParse(mimeTag, out ContentType type))
                    type = new ContentType("application", "octet-stream");
                body.Attachments.Add(a.Name ?? "attachment", a.BinaryData ?? new byte[0], type);
            }
        }

        // ---------- task ----------

        internal static MimeMessage TaskToMime(MapiTask t)
        {
            MimeMessage mime = new MimeMessage();
            mime.Headers.Clear();
            mime.Headers.Add("X-Message-Class", "IPM.Task");
            mime.Subject = t.Subject ?? "";
            void H(string name, object value)
            {
                if (value != null)
                    mime.Headers.Add("X-Task-" + name, Convert.ToString(value, Inv));
            }
            string D(DateTime d) => d == DateTime.MinValue ? null : d.ToString("o", Inv);
            H("Status", t.Status);
            H("Priority", t.Priority);
            H("Percent-Complete", t.PercentComplete);
            H("Body-Type", t.BodyType);
            H("Start-Date", D(t.StartDate));
            H("Due-Date", D(t.DueDate));
            H("Date-Completed", D(t.DateCompleted));
            H("Last-Update", D(t.LastUpdate));
            H("Reminder-Set", t.ReminderSet);
            H("Reminder-Time", D(t.ReminderTime));
            H("Estimated-Effort", t.EstimatedEffort);
            H("Actual-Effort", t.ActualEffort);
            H("Mileage", t.Mileage);
            H("Billing", t.Billing);
            H("Flags", t.Flags);
            foreach (string c in t.Companies ?? new string[0])
                H("Company", c);
            foreach (string c in t.Categories ?? new string[0])
                H("Category", c);
            foreach (MapiRecipient r in t.Recipients)
                mime.To.Add(new MailboxAddress(r.DisplayName ?? "", r.EmailAddress ?? ""));
            BodyBuilder body = new BodyBuilder();
            if (t.BodyType == BodyContentType.Html)
                body.HtmlBody = t.Body;
            else
                body.TextBody = t.Body;
            AddMimeAttachments(body, t.Attachments);
            mime.Body = body.ToMessageBody();
            return mime;
        }

        internal static MapiTask TaskFromMime(MimeMessage mime)
        {
            string H(string name) => mime.Headers["X-Task-" + name];
            string[] All(string name) => mime.Headers.Where(h => h.Field.Equals("X-Task-" + name, StringComparison.OrdinalIgnoreCase)).Select(h => h.Value).ToArray();
            DateTime D(string name) => H(name) == null ? DateTime.MinValue : DateTime.Parse(H(name), Inv, DateTimeStyles.RoundtripKind);
            int I(string name) => H(name) == null ? 0 : int.Parse(H(name), Inv);
            T E<T>(string name, T fallback) where T : struct => H(name) != null && Enum.TryParse(H(name), out T v) ? v : fallback;

            MapiTask t = new MapiTask
            {
                Subject = mime.Subject,
                Status = E("Status", MapiTaskStatus.NotStarted),
                Priority = E("Priority", MapiTaskPriority.Normal),
                PercentComplete = I("Percent-Complete"),
                BodyType = E("Body-Type", BodyContentType.PlainText),
                StartDate = D("Start-Date"),
                DueDate = D("Due-Date"),
                DateCompleted = D("Date-Completed"),
                LastUpdate = D("Last-Update"),
                ReminderSet = string.Equals(H("Reminder-Set"), "True", StringComparison.OrdinalIgnoreCase),
                ReminderTime = D("Reminder-Time"),
                EstimatedEffort = I("Estimated-Effort"),
                ActualEffort = I("Actual-Effort"),
                Mileage = H("Mileage"),
                Billing = H("Billing"),
                Flags = I("Flags"),
                Companies = All("Company"),
                Categories = All("Category").Length == 0 ? null : All("Category")
            };
            t.Body = t.BodyType == BodyContentType.Html ? mime.HtmlBody : mime.TextBody;
            AddRecipients(t, mime.To, 0);
            AddAttachments(t, mime);
            return t;
        }

        // ---------- content lines (iCalendar and vCard) ----------

        sealed class Prop
        {
            public string Name;
            public Dictionary<string, string> Params = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            public List<string> Types = new List<string>();
            public string Value;

            public string P(string name) => Params.TryGetValue(name, out string v) ? v : null;
        }

        static List<Prop> Parse(string text)
        {
            List<string> lines = new List<string>();
            foreach (string raw in text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n'))
            {
                if ((raw.StartsWith(" ") || raw.StartsWith("\t")) && lines.Count > 0)
                    lines[lines.Count - 1] += raw.Substring(1);
                else if (raw.Trim().Length > 0)
                    lines.Add(raw);
            }
            List<Prop> props = new List<Prop>();
            foreach (string line in lines)
            {
                int colon = IndexOutsideQuotes(line, ':', 0);
                if (colon < 0)
                    continue;
                List<string> head = SplitOutsideQuotes(line.Substring(0, colon), ';');
                Prop p = new Prop { Name = head[0].ToUpperInvariant(), Value = line.Substring(colon + 1) };
                int dot = p.Name.IndexOf('.');
                if (dot >= 0)
                    p.Name = p.Name.Substring(dot + 1);     // vCard group prefix
                foreach (string param in head.Skip(1))
                {
                    int eq = param.IndexOf('=');
                    string key = eq < 0 ? "TYPE" : param.Substring(0, eq).ToUpperInvariant();
                    string val = (eq < 0 ? param : param.Substring(eq + 1)).Trim('"');
                    p.Params[key] = val;
                    if (key == "TYPE")
                        p.Types.AddRange(val.Split(',').Select(v => v.Trim().ToUpperInvariant()));
                }
                props.Add(p);
            }
            return props;
        }

        static int IndexOutsideQuotes(string s, char c, int from)
        {
            bool quoted = false;
            for (int i = from; i < s.Length; i++)
            {
                if (s[i] == '"')
                    quoted = !quoted;
                else if (s[i] == c && !quoted)
                    return i;
            }
            return -1;
        }

        static List<string> SplitOutsideQuotes(string s, char c)
        {
            List<string> parts = new List<string>();
            int start = 0, i;
            while ((i = IndexOutsideQuotes(s, c, start)) >= 0)
            {
                parts.Add(s.Substring(start, i - start));
                start = i + 1;
            }
            parts.Add(s.Substring(start));
            return parts;
        }

        /// <summary>Splits a structured value on its unescaped separators and unescapes each part.</summary>
        static string[] Components(string value)
        {
            List<string> parts = new List<string>();
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < value.Length; i++)
            {
                if (value[i] == '\\' && i + 1 < value.Length)
                    sb.Append('\\').Append(value[++i]);       // kept for Unescape
                else if (value[i] == ';')
                {
                    parts.Add(Unescape(sb.ToString()));
                    sb.Clear();
                }
                else
                    sb.Append(value[i]);
            }
            parts.Add(Unescape(sb.ToString()));
            return parts.ToArray();
        }

        static string Unescape(string v)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < v.Length; i++)
            {
                if (v[i] == '\\' && i + 1 < v.Length)
                {
                    char n = v[++i];
                    sb.Append(n == 'n' || n == 'N' ? '\n' : n);
                }
                else
                    sb.Append(v[i]);
            }
            string s = sb.ToString();
            return s.Length == 0 ? null : s;
        }

        static string Escape(string v)
        {
            return (v ?? "").Replace("\\", "\\\\").Replace(";", "\\;").Replace(",", "\\,").Replace("\r\n", "\n").Replace("\n", "\\n");
        }

        static void Line(StringBuilder sb, string head, string value)
        {
            string line = head + ":" + value;
            while (line.Length > 75)
            {
                int cut = char.IsHighSurrogate(line[74]) ? 74 : 75;
                sb.Append(line, 0, cut).Append("\r\n ");
                line = line.Substring(cut);
            }
            sb.Append(line).Append("\r\n");
        }

        static string Quote(string param) => "\"" + (param ?? "").Replace("\"", "'") + "\"";

        // ---------- calendar (iCalendar) ----------

        internal static MapiCalendar CalendarFromIcs(string text)
        {
            MapiCalendar c = new MapiCalendar();
            bool inEvent = false, inAlarm = false;
            string tzid = null, rrule = null;
            foreach (Prop p in Parse(text))
            {
                if (p.Name == "BEGIN" && p.Value.Equals("VEVENT", StringComparison.OrdinalIgnoreCase)) { inEvent = true; continue; }
                if (p.Name == "END" && p.Value.Equals("VEVENT", StringComparison.OrdinalIgnoreCase)) break;
                if (!inEvent) continue;
                if (p.Name == "BEGIN" && p.Value.Equals("VALARM", StringComparison.OrdinalIgnoreCase)) { inAlarm = true; continue; }
                if (p.Name == "END" && p.Value.Equals("VALARM", StringComparison.OrdinalIgnoreCase)) { inAlarm = false; continue; }
                if (inAlarm)
                {
                    if (p.Name == "TRIGGER" && p.Value.TrimStart('-', '+').StartsWith("P", StringComparison.OrdinalIgnoreCase))
                    {
                        c.ReminderSet = true;
                        string v = p.Value.TrimStart('+');
                        int weeks = v.IndexOf('W');                 // "-P1W": XML durations have no weeks
                        c.ReminderDelta = weeks < 0 ? (int)-XmlConvert.ToTimeSpan(v).TotalMinutes
                            : (v.StartsWith("-") ? 1 : -1) * 7 * 24 * 60 * int.Parse(v.Substring(v.IndexOf('P') + 1, weeks - v.IndexOf('P') - 1), Inv);
                    }
                    else if (p.Name == "ATTACH")
                        c.ReminderFileParameter = p.Value;
                    continue;
                }
                switch (p.Name)
                {
                    case "UID": c.uid = p.Value; break;
                    case "SUMMARY": c.Subject = Unescape(p.Value); break;
                    case "DESCRIPTION": c.Body = Unescape(p.Value); break;
                    case "LOCATION": c.Location = Unescape(p.Value); break;
                    case "DTSTART": tzid = p.P("TZID"); c.StartDate = ParseIcsDate(p.Value, tzid); break;
                    case "DTEND": c.EndDate = ParseIcsDate(p.Value, p.P("TZID")); break;
                    case "RRULE": rrule = p.Value; break;
                    case "ORGANIZER": c.Organizer = new MapiElectronicAddress { DisplayName = p.P("CN"), EmailAddress = MailTo(p.Value) }; break;
                    case "ATTENDEE": c.Attendees.AppointmentRecipients.Add(new MapiRecipient { DisplayName = p.P("CN"), EmailAddress = MailTo(p.Value) }); break;
                }
            }
            if (rrule != null)
            {
                string until = rrule.Split(';').Select(part => part.Split('=')).Where(kv => kv.Length == 2 && kv[0].Equals("UNTIL", StringComparison.OrdinalIgnoreCase)).Select(kv => kv[1]).FirstOrDefault();
                MapiCalendarTimeZone zone = tzid == null ? null : new MapiCalendarTimeZone { KeyName = tzid };
                c.Recurrence = new MapiCalendarEventRecurrence
                {
                    RecurrencePattern = rrule,
                    ClipStart = c.StartDate.Date,
                    ClipEnd = until == null ? DateTime.MaxValue.Date : ParseIcsDate(until, tzid).Date,
                    TimeZoneStruct = zone,
                    AppointmentTimeZoneDefinitionRecur = zone
                };
            }
            return c;
        }

        internal static string CalendarToIcs(MapiCalendar c)
        {
            StringBuilder sb = new StringBuilder();
            Line(sb, "BEGIN", "VCALENDAR");
            Line(sb, "VERSION", "2.0");
            Line(sb, "PRODID", "-//Aspose.Email stand-in//Dorletia//EN");
            Line(sb, "BEGIN", "VEVENT");
            c.uid = c.uid ?? Guid.NewGuid().ToString();
            Line(sb, "UID", c.uid);
            Line(sb, "SUMMARY", Escape(c.Subject));
            if (c.Body != null) Line(sb, "DESCRIPTION", Escape(c.Body));
            if (c.Location != null) Line(sb, "LOCATION", Escape(c.Location));
            if (c.StartDate != DateTime.MinValue) Line(sb, "DTSTART", FormatIcsDate(c.StartDate));
            if (c.EndDate != DateTime.MinValue) Line(sb, "DTEND", FormatIcsDate(c.EndDate));
            if (!string.IsNullOrEmpty(c.Recurrence?.RecurrencePattern)) Line(sb, "RRULE", c.Recurrence.RecurrencePattern);
            if (c.Organizer != null) Line(sb, "ORGANIZER;CN=" + Quote(c.Organizer.DisplayName), "mailto:" + c.Organizer.EmailAddress);
            foreach (MapiRecipient r in c.Attendees.AppointmentRecipients)
                Line(sb, "ATTENDEE;CN=" + Quote(r.DisplayName), "mailto:" + r.EmailAddress);
            if (c.ReminderSet)
            {
                Line(sb, "BEGIN", "VALARM");
                Line(sb, "ACTION", c.ReminderFileParameter == null ? "DISPLAY" : "AUDIO");
                Line(sb, "TRIGGER", XmlConvert.ToString(TimeSpan.FromMinutes(-c.ReminderDelta)));
                if (c.ReminderFileParameter != null) Line(sb, "ATTACH", c.ReminderFileParameter);
                Line(sb, "END", "VALARM");
            }
            Line(sb, "END", "VEVENT");
            Line(sb, "END", "VCALENDAR");
            return sb.ToString();
        }

        static string MailTo(string v) => v.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase) ? v.Substring(7) : v;

        static DateTime ParseIcsDate(string v, string tzid)
        {
            if (v.Length == 8)
                return DateTime.ParseExact(v, "yyyyMMdd", Inv);
            DateTime d = DateTime.ParseExact(v.TrimEnd('Z', 'z'), "yyyyMMdd'T'HHmmss", Inv);
            if (v.EndsWith("Z", StringComparison.OrdinalIgnoreCase))
                return DateTime.SpecifyKind(d, DateTimeKind.Utc);
            if (tzid != null)
            {
                try { return TimeZoneInfo.ConvertTimeToUtc(d, TimeZoneInfo.FindSystemTimeZoneById(tzid)); }
                catch (TimeZoneNotFoundException) { }
            }
            return d;       // floating time
        }

        static string FormatIcsDate(DateTime d)
        {
            return d.Kind == DateTimeKind.Unspecified ? d.ToString("yyyyMMdd'T'HHmmss", Inv) : d.ToUniversalTime().ToString("yyyyMMdd'T'HHmmss'Z'", Inv);
        }

        // ---------- contact (vCard) ----------

        internal sealed class Field<TSet>
        {
            public string Key;
            public Func<TSet, string> Get;
            public Action<TSet, string> Set;
        }

        static Field<T> F<T>(string key, Func<T, string> get, Action<T, string> set) => new Field<T> { Key = key, Get = get, Set = set };

        internal static readonly Field<MapiContactTelephonePropertySet>[] Phones =
        {
            F<MapiContactTelephonePropertySet>("TEL;TYPE=WORK", t => t.BusinessTelephoneNumber, (t, v) => t.BusinessTelephoneNumber = v),
            F<MapiContactTelephonePropertySet>("TEL;TYPE=HOME", t => t.HomeTelephoneNumber, (t, v) => t.HomeTelephoneNumber = v),
            F<MapiContactTelephonePropertySet>("TEL;TYPE=CELL", t => t.MobileTelephoneNumber, (t, v) => t.MobileTelephoneNumber = v),
            F<MapiContactTelephonePropertySet>("TEL;TYPE=PAGER", t => t.PagerTelephoneNumber, (t, v) => t.PagerTelephoneNumber = v),
            F<MapiContactTelephonePropertySet>("TEL;TYPE=CAR", t => t.CarTelephoneNumber, (t, v) => t.CarTelephoneNumber = v),
            F<MapiContactTelephonePropertySet>("TEL;TYPE=ISDN", t => t.IsdnNumber, (t, v) => t.IsdnNumber = v),
            F<MapiContactTelephonePropertySet>("TEL;TYPE=PREF", t => t.PrimaryTelephoneNumber, (t, v) => t.PrimaryTelephoneNumber = v),
            F<MapiContactTelephonePropertySet>("TEL;TYPE=X-ASSISTANT", t => t.AssistantTelephoneNumber, (t, v) => t.AssistantTelephoneNumber = v),
            F<MapiContactTelephonePropertySet>("TEL;TYPE=X-BUSINESS2", t => t.Business2TelephoneNumber, (t, v) => t.Business2TelephoneNumber = v),
            F<MapiContactTelephonePropertySet>("TEL;TYPE=X-CALLBACK", t => t.CallbackTelephoneNumber, (t, v) => t.CallbackTelephoneNumber = v),
            F<MapiContactTelephonePropertySet>("TEL;TYPE=X-COMPANY", t => t.CompanyMainTelephoneNumber, (t, v) => t.CompanyMainTelephoneNumber = v),
            F<MapiContactTelephonePropertySet>("TEL;TYPE=X-DEFAULT", t => t.DefaultTelephoneNumber, (t, v) => t.DefaultTelephoneNumber = v),
            F<MapiContactTelephonePropertySet>("TEL;TYPE=X-HOME2", t => t.Home2TelephoneNumber, (t, v) => t.Home2TelephoneNumber = v),
            F<MapiContactTelephonePropertySet>("TEL;TYPE=X-OTHER", t => t.OtherTelephoneNumber, (t, v) => t.OtherTelephoneNumber = v),
            F<MapiContactTelephonePropertySet>("TEL;TYPE=X-RADIO", t => t.RadioTelephoneNumber, (t, v) => t.RadioTelephoneNumber = v),
            F<MapiContactTelephonePropertySet>("TEL;TYPE=X-TELEX", t => t.TelexNumber, (t, v) => t.TelexNumber = v),
            F<MapiContactTelephonePropertySet>("TEL;TYPE=X-TTYTDD", t => t.TtyTddPhoneNumber, (t, v) => t.TtyTddPhoneNumber = v),
        };

        static readonly Field<MapiContactPersonalInfoPropertySet>[] Personal =
        {
            F<MapiContactPersonalInfoPropertySet>("URL;TYPE=WORK", p => p.BusinessHomePage, (p, v) => p.BusinessHomePage = v),
            F<MapiContactPersonalInfoPropertySet>("URL", p => p.PersonalHomePage, (p, v) => p.PersonalHomePage = v),
            F<MapiContactPersonalInfoPropertySet>("NOTE", p => p.Notes, (p, v) => p.Notes = v),
            F<MapiContactPersonalInfoPropertySet>("FBURL", p => p.FreeBusyLocation, (p, v) => p.FreeBusyLocation = v),
            F<MapiContactPersonalInfoPropertySet>("IMPP", p => p.InstantMessagingAddress, (p, v) => p.InstantMessagingAddress = v),
            F<MapiContactPersonalInfoPropertySet>("LANG", p => p.Language, (p, v) => p.Language = v),
            F<MapiContactPersonalInfoPropertySet>("X-ACCOUNT", p => p.Account, (p, v) => p.Account = v),
            F<MapiContactPersonalInfoPropertySet>("X-COMPUTER-NETWORK-NAME", p => p.ComputerNetworkName, (p, v) => p.ComputerNetworkName = v),
            F<MapiContactPersonalInfoPropertySet>("X-FTP-SITE", p => p.FtpSite, (p, v) => p.FtpSite = v),
            F<MapiContactPersonalInfoPropertySet>("X-GOVERNMENT-ID", p => p.GovernmentIdNumber, (p, v) => p.GovernmentIdNumber = v),
            F<MapiContactPersonalInfoPropertySet>("X-HOBBIES", p => p.Hobbies, (p, v) => p.Hobbies = v),
            F<MapiContactPersonalInfoPropertySet>("X-LOCATION", p => p.Location, (p, v) => p.Location = v),
            F<MapiContactPersonalInfoPropertySet>("X-ORGANIZATIONAL-ID", p => p.OrganizationalIdNumber, (p, v) => p.OrganizationalIdNumber = v),
            F<MapiContactPersonalInfoPropertySet>("X-REFERRED-BY", p => p.ReferredByName, (p, v) => p.ReferredByName = v),
            F<MapiContactPersonalInfoPropertySet>("X-SPOUSE", p => p.SpouseName, (p, v) => p.SpouseName = v),
        };

        static readonly (string Type, Func<MapiContact, MapiContactPhysicalAddress> Get)[] Addresses =
        {
            ("HOME", c => c.PhysicalAddresses.HomeAddress),
            ("WORK", c => c.PhysicalAddresses.WorkAddress),
            ("OTHER", c => c.PhysicalAddresses.OtherAddress),
        };

        internal static MapiContact ContactFromVcf(string text)
        {
            MapiContact c = new MapiContact();
            List<MapiElectronicAddress> emails = new List<MapiElectronicAddress>();
            foreach (Prop p in Parse(text))
            {
                List<string> keys = p.Types.Select(t => p.Name + ";TYPE=" + t).Append(p.Name).ToList();
                string[] parts;
                switch (p.Name)
                {
                    case "FN": c.NameInfo.DisplayName = Unescape(p.Value); break;
                    case "NICKNAME": c.NameInfo.Nickname = Unescape(p.Value); break;
                    case "N":
                        parts = Components(p.Value);
                        c.NameInfo.Surname = parts.ElementAtOrDefault(0);
                        c.NameInfo.GivenName = parts.ElementAtOrDefault(1);
                        c.NameInfo.MiddleName = parts.ElementAtOrDefault(2);
                        break;
                    case "EMAIL": emails.Add(new MapiElectronicAddress { EmailAddress = Unescape(p.Value) }); break;
                    case "X-GENDER": c.PersonalInfo.Gender = Enum.TryParse(p.Value, true, out MapiContactGender g) ? g : MapiContactGender.Unspecified; break;
                    case "ADR":
                    case "LABEL":
                        var address = Addresses.FirstOrDefault(a => p.Types.Contains(a.Type));
                        MapiContactPhysicalAddress target = (address.Get ?? Addresses[2].Get)(c);
                        if (p.Name == "LABEL")
                        {
                            target.Address = Unescape(p.Value);
                            break;
                        }
                        parts = Components(p.Value);
                        target.PostOfficeBox = parts.ElementAtOrDefault(0);
                        target.Street = parts.ElementAtOrDefault(2);
                        target.City = parts.ElementAtOrDefault(3);
                        target.StateOrProvince = parts.ElementAtOrDefault(4);
                        target.PostalCode = parts.ElementAtOrDefault(5);
                        target.Country = parts.ElementAtOrDefault(6);
                        target.CountryCode = p.P("X-COUNTRY-CODE");
                        break;
                    default:
                        var phone = Phones.FirstOrDefault(f => keys.Contains(f.Key));
                        var personal = Personal.FirstOrDefault(f => keys.Contains(f.Key));
                        if (phone != null)
                            phone.Set(c.Telephones, Unescape(p.Value));
                        else if (personal != null)
                            personal.Set(c.PersonalInfo, Unescape(p.Value));
                        break;
                }
            }
            foreach (MapiElectronicAddress e in emails)
                e.DisplayName = c.NameInfo.DisplayName;
            c.ElectronicAddresses.Email1 = emails.ElementAtOrDefault(0);
            c.ElectronicAddresses.Email2 = emails.ElementAtOrDefault(1);
            c.ElectronicAddresses.Email3 = emails.ElementAtOrDefault(2);
            c.Subject = c.NameInfo.DisplayName;
            return c;
        }

        internal static string ContactToVcf(MapiContact c)
        {
            StringBuilder sb = new StringBuilder();
            Line(sb, "BEGIN", "VCARD");
            Line(sb, "VERSION", "3.0");
            Line(sb, "FN", Escape(c.NameInfo.DisplayName ?? c.Subject));
            Line(sb, "N", string.Join(";", Escape(c.NameInfo.Surname), Escape(c.NameInfo.GivenName), Escape(c.NameInfo.MiddleName), "", ""));
            if (c.NameInfo.Nickname != null) Line(sb, "NICKNAME", Escape(c.NameInfo.Nickname));
            foreach (MapiElectronicAddress e in new[] { c.ElectronicAddresses.Email1, c.ElectronicAddresses.Email2, c.ElectronicAddresses.Email3 })
                if (!string.IsNullOrEmpty(e?.EmailAddress))
                    Line(sb, "EMAIL;TYPE=INTERNET", Escape(e.EmailAddress));
            if (c.PersonalInfo.Gender != MapiContactGender.Unspecified)
                Line(sb, "X-GENDER", c.PersonalInfo.Gender.ToString());
            foreach (var f in Phones.Where(f => !string.IsNullOrEmpty(f.Get(c.Telephones))))
                Line(sb, f.Key, Escape(f.Get(c.Telephones)));
            foreach (var f in Personal.Where(f => !string.IsNullOrEmpty(f.Get(c.PersonalInfo))))
                Line(sb, f.Key, Escape(f.Get(c.PersonalInfo)));
            foreach (var (type, get) in Addresses)
            {
                MapiContactPhysicalAddress a = get(c);
                string[] parts = { a.PostOfficeBox, null, a.Street, a.City, a.StateOrProvince, a.PostalCode, a.Country };
                if (parts.Any(s => !string.IsNullOrEmpty(s)) || !string.IsNullOrEmpty(a.CountryCode))
                    Line(sb, "ADR;TYPE=" + type + (string.IsNullOrEmpty(a.CountryCode) ? "" : ";X-COUNTRY-CODE=" + Quote(a.CountryCode)), string.Join(";", parts.Select(Escape)));
                if (!string.IsNullOrEmpty(a.Address))
                    Line(sb, "LABEL;TYPE=" + type, Escape(a.Address));
            }
            Line(sb, "END", "VCARD");
            return sb.ToString();
        }
    }
}
