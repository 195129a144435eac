/*
 * Wraps single calendar, contact, task and message items as QueueItem subclasses, each of which
 * can be saved either to a file path or into a PST folder. Every constructor sets ItemType. Only
 * the constructors taking pstDestFolder set PstDestinationFolderUri, which WriteToPst uses to look
 * up the target folder by id. Write and WriteToPst return true once the library call finishes and
 * let its exceptions reach the caller.
 */
using Aspose.Email.Mapi;
using Microsoft.Exchange.WebServices.Data;
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Aspose.Email.Storage.Pst;
using System.IO;

namespace Dorletia
{
    /// <summary>
    /// Rappresenta un elemento di calendario
    /// </summary>
    public class CalendarQueueItem : QueueItem
    {
        private Aspose.Email.Mapi.MapiCalendar calendarItem;

        public CalendarQueueItem(MapiCalendar calendar) : base()
        {
            this.ItemType = ExchangeItemType.Calendar;
            this.calendarItem = calendar;
        }
        public CalendarQueueItem(MapiCalendar calendar, string pstDestFolder) : base()
        {
            this.PstDestinationFolderUri = pstDestFolder;
            this.ItemType = ExchangeItemType.Calendar;
            this.calendarItem = calendar;
        }

        public override bool Write(string destinationPath)
        {
            this.calendarItem.Save(destinationPath);
            return true;
        }
        public override bool WriteToPst(PersonalStorage pstFile)
        {
            // The folder id comes from the two-argument constructor; the one-argument constructor
            // does not assign PstDestinationFolderUri.
            FolderInfo destinationFolder = pstFile.GetFolderById(this.PstDestinationFolderUri);
            destinationFolder.AddMapiMessageItem(this.calendarItem);
            return true;
        }
    }

    public class ContactQueueItem : QueueItem
    {
        private Aspose.Email.Mapi.MapiContact contactItem;

        /// <summary>
        /// Creates a QueueItem of type ExchangeItemType.Contact that holds the specified MapiContact.
        /// </summary>
        /// <param name="contact"></param>
        public ContactQueueItem(MapiContact contact) : base()
        {
            this.ItemType = ExchangeItemType.Contact;
            this.contactItem = contact;
        }
        /// <summary>
        /// Creates a QueueItem of type ExchangeItemType.Contact that holds the specified MapiContact.
        /// </summary>
        /// <param name="contact"></param>
        /// <param name="pstDestFolder"></param>
        public ContactQueueItem(MapiContact contact, string pstDestFolder) : base()
        {
            this.PstDestinationFolderUri = pstDestFolder;
            this.ItemType = ExchangeItemType.Contact;
            this.contactItem = contact;
        }

        public override bool Write(string destinationPath)
        {
            // The contact is saved to the given path with the library's default format for a
            // path-only Save.
            this.contactItem.Save(destinationPath);
            return true;
        }

        //save the contact in the PST file
        public override bool WriteToPst(PersonalStorage pstFile)
        {
            // The contact is added as a MAPI item to the folder found by the stored id.
            FolderInfo destinationFolder = pstFile.GetFolderById(this.PstDestinationFolderUri);
            destinationFolder.AddMapiMessageItem(this.contactItem);
            return true;
        }


    }
    public class TaskQueueItem : QueueItem
    {
        private Aspose.Email.Mapi.MapiTask taskItem;

        public TaskQueueItem(MapiTask task) : base()
        {
            this.ItemType = ExchangeItemType.Task;
            this.taskItem = task;
        }
        public TaskQueueItem(MapiTask task, string pstDestFolder) : base()
        {
            this.PstDestinationFolderUri = pstDestFolder;
            this.ItemType = ExchangeItemType.Task;
            this.taskItem = task;
        }

        public override bool Write(string destinationPath)
        {
            // Tasks pass an explicit TaskSaveFormat to Save, unlike the calendar and contact
            // items.
            this.taskItem.Save(destinationPath, (TaskSaveFormat)0);
            return true;
        }
        public override bool WriteToPst(PersonalStorage pstFile)
        {
            FolderInfo destinationFolder = pstFile.GetFolderById(this.PstDestinationFolderUri);
            destinationFolder.AddMapiMessageItem(this.taskItem);
            return true;
        }
    }

    /// <summary>
    /// Rappresenta un elemento di posta elettronica
    /// </summary>
    public class OtherQueueItem : QueueItem
    {
        /// <summary>
        /// The message is kept as a raw stream and parsed only when it is written.
        /// </summary>
        private Stream msgStream;

        /// <summary>
        /// Istanzia un OtherQueueItem da uno Stream.
        /// </summary>
        /// <param name="messageStream">Stream del messaggio dell'OtherQueueItem</param>
        public OtherQueueItem(Stream messageStream) : base()
        {
            this.ItemType = ExchangeItemType.Message;
            this.msgStream = messageStream;
        }
        /// <summary>
        /// Istanzia un OtherQueueItem da uno Stream.
        /// </summary>
        /// <param name="messageStream">Stream del messaggio dell'OtherQueueItem</param>
        public OtherQueueItem(Stream messageStream, string pstDestFolder) : base()
        {
            this.PstDestinationFolderUri = pstDestFolder;
            this.ItemType = ExchangeItemType.Message;
            this.msgStream = messageStream;
        }

        public override bool Write(string destinationPath)
        {
            // Each call loads a new MapiMessage from the stream, so no parsed copy is kept between
            // calls.
            MapiMessage msg = MapiMessage.Load(msgStream);
            msg.Save(destinationPath);
            return true;
        }
        public override bool WriteToPst(PersonalStorage pstFile)
        {
            FolderInfo destinationFolder = pstFile.GetFolderById(this.PstDestinationFolderUri);
            MapiMessage msg = MapiMessage.Load(msgStream);
            // Messages go through AddMessage, while the other item types use AddMapiMessageItem.
            destinationFolder.AddMessage(msg);
            return true;
        }

    }
}
