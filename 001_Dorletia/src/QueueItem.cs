using mapi;
using Microsoft.Exchange.WebServices.Data;
using System.IO;

namespace Dorletia
{
    public abstract class QueueItem
    {
        public string PstDestinationFolderUri { get; set; }
        public string ItemId { get; set; }
        public ExchangeItemType ItemType { get; set; }
        public abstract bool Write(string destinationPath);

        public bool Write(string destPath, string fileName)
        {
            return Write(Path.Combine(destPath, fileName + (ItemType == ExchangeItemType.Calendar ? ".ics" : ItemType == ExchangeItemType.Contact ? ".vcf" : ".msg")));
        }

        public ExchangeItemType GetItemType()
        {
            return ItemType;
        }

        public abstract bool WriteToPst(Aspose.Email.Storage.Pst.PersonalStorage pstFile);
    }

    public class MessageQueueItem : QueueItem
    {
        private Aspose.Email.Mapi.MapiMessage mapiMessage;
        private Stream msgStream;

        public MessageQueueItem(Stream mailStream)
        {
            ItemType = ExchangeItemType.Message;
            this.msgStream = mailStream;
        }

        public MessageQueueItem(Aspose.Email.MailMessage mailMessage, string pstDestFolder)
        {
            PstDestinationFolderUri = pstDestFolder;
            ItemType = ExchangeItemType.Message;
            mapiMessage = Aspose.Email.Mapi.MapiMessage.FromMailMessage(mailMessage);
        }

        public MessageQueueItem(Stream mailStream, string pstDestFolder)
        {
            PstDestinationFolderUri = pstDestFolder;
            ItemType = ExchangeItemType.Message;
            this.msgStream = mailStream;
        }

        public override bool Write(string destinationPath)
        {
            (mapiMessage ?? Aspose.Email.Mapi.MapiMessage.Load(this.msgStream)).Save(destinationPath);

            return true;
        }

        public override bool WriteToPst(Aspose.Email.Storage.Pst.PersonalStorage pstFile)
        {
            var folder = pstFile.GetFolderById(PstDestinationFolderUri);
            if (mapiMessage != null)
            {
                folder.AddMessage(mapiMessage);
            }
            else
            {
                folder.AddMessage(Aspose.Email.Mapi.MapiMessage.Load(msgStream));
            }

            return true;
        }
    }
}
