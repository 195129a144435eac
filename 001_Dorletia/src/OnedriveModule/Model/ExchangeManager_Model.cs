/*
 * Flattens Graph mail folders, contact folders, calendars and task lists into one ExGraphFolder
 * shape. Later code can then handle them all alike by ItemId, display name and container class.
 */
using Aspose.Email.Clients.Graph;
using Microsoft.Exchange.WebServices.Data;
using Microsoft.VisualBasic;

namespace Dorletia.OnedriveModule.Model
{
    public class ExGraphFolder
    {
        public string ItemId;
        public string DisplayName;
        public string ContainerClass;
        public int ContentCount;
        public bool HasSubFolders;

        /// <summary>
        /// Only mail folders keep their real item count and subfolder flag.
        /// </summary>
        public static ExGraphFolder FromMailFolder(FolderInfo f)
        {
            return new ExGraphFolder()
            {
                ItemId = f.ItemId,
                DisplayName = f.DisplayName,
                ContainerClass = f.ContainerClass,
                ContentCount = f.ContentCount,
                HasSubFolders = f.HasSubFolders,
            };
        }

        /// <summary>
        /// Contact folders, like calendars and task lists below, get ContentCount 1 and
        /// HasSubFolders false whatever they hold. A missing container class defaults to
        /// IPF.Contact.
        /// </summary>
        public static ExGraphFolder FromContactFolder(FolderInfo f)
        {
            return new ExGraphFolder()
            {
                ItemId = f.ItemId,
                DisplayName = f.DisplayName,
                ContainerClass = (f.ContainerClass).IsNullOrEmpty() ? "IPF.Contact" : f.ContainerClass,
                ContentCount = 1,
                HasSubFolders = false,
            };
        }

        /// <summary>
        /// Calendars have no container class here, so IPF.Appointment is fixed. Task lists get
        /// IPF.Task the same way.
        /// </summary>
        public static ExGraphFolder FromCalendar(CalendarInfo c)
        {
            return new ExGraphFolder()
            {
                ItemId = c.ItemId,
                DisplayName = c.Name,
                ContainerClass = "IPF.Appointment",
                ContentCount = 1,
                HasSubFolders = false,
            };
        }

        public static ExGraphFolder FromTaskList(TaskListInfo t)
        {
            return new ExGraphFolder()
            {
                ItemId = t.ItemId,
                DisplayName = t.DisplayName,
                ContainerClass = "IPF.Task",
                ContentCount = 1,
                HasSubFolders = false,
            };
        }
    }

    public class ExchangeEntity
    {

    }
}
