using Aspose.Email.Mapi;
using Dorletia.OnedriveModule.Registers;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Dorletia.OnedriveModule.Managers.PlatformManagers
{
    /// <summary>
    /// Gestor comune a tutti i tipi di exchange
    /// </summary>
    public abstract class ExchangeManager : NamedClass
    {
        /// <summary>
        /// Email del cliente che verrà gestita nei backup-ripristini
        /// </summary>
        protected string emailToBackup;

        /// <summary>
        /// Uri root dell'alberatura exchagne
        /// </summary>
        protected string rootURI;

        /// <summary>
        /// C'è l'uri in cache?
        /// </summary>
        protected Dictionary<string, string> path_uri = new Dictionary<string, string>();

        /// <summary>
        ///Tempistica tentativi brevi richiesta a Microsoft
        /// </summary>
        protected readonly int shortTimeout = 120 * 1000;
        /// <summary>
        ///Tempistica tentativi lunghi richiesta a Microsoft
        /// </summary>
        protected readonly int longTimeout = 300 * 1000; //5 minuti

        /// <summary>
        /// Inizializzo manager
        /// </summary>
        /// <param name="emailToBackup">mail messa in input</param>
        protected ExchangeManager(string emailToBackup, string clientName): base(clientName)
        {
            this.emailToBackup = emailToBackup;
        }

        /// <summary>
        /// Scarica un tipo di exchange (evento,contatto,mail,cartella)
        /// </summary>
        /// <param name="nDownloadTask"> indice robot manager</param>
        /// <param name="res"> exchange365 che salviamo nel DB</param>
        /// <param name="type">tipo elemento da prelevare</param>
        /// <param name="isDeletedItem">messaggio è stato cancellato?</param>
        public abstract (ResultValue,string) Download(int nDownloadTask,ref Exchange365DBItem res, FileFolderEntityType type, bool isDeletedItem);

        /// <summary>
        /// Carica un tipo di exchange (evento,contatto,mail,cartella)
        /// </summary>
        /// <param name="parentURI"> uri padre </param>
        /// <param name="itemURI"> uri dell'item (null se cartella) </param>
        /// <param name="message"> messaggio da caricare (null se non è un messaggio) </param>
        /// <param name="contact"> contatto da caricare (null se non è un contatto) </param>
        /// <param name="calendar"> calendario da caricare (null se non è un calendario)</param>
        /// <param name="task"> task da caricare (null se non è un task) </param>
        public abstract (bool, string) Upload(string parentURI, string itemURI, MapiMessage mailMessage = null, MapiContact mailContact = null, MapiCalendar mailCalendar = null, MapiTask mailTask = null);
       


        /// <summary>
        /// Restituisce l'uri della mail: inbox o sendersmailbox
        /// </summary>
        /// <param name="accountType">mail o sendermail</param>
        public abstract string GetMailboxUri(ExchangeAccountType accountType);

        /// <summary>
        /// Creo cartella exchange impostando un nome
        /// </summary>
        /// <param name="foldeName">nome che voglio dare alla cartella</param>
        public abstract string CreateFolder(string parentURI, string foldeName);

        /// <summary>
        /// Vado a recuperare una cartella o a crearla se non esiste
        /// </summary>
        internal abstract string GetOrCreateFolder(string path);

        /// <summary>
        /// Cancello un elemento exchange dal server
        /// </summary>
        /// <param name="exchangeID">uri dell'item da cancellare</param>
        /// <param name="type">tipo elemento da eliminare</param>
        internal abstract void Delete(string exchangeID, FileFolderEntityType type);
        /// <summary>
        /// Invio email al cliente
        /// </summary>
        /// <param name="restoreEmail">email che vado ad inviare al cliente</param>
        internal abstract void SendEmail(Aspose.Email.MailMessage restoreEmail);
        #region  IDISPOSABLE
        internal abstract void Dispose();
        #endregion




        protected bool _IsHoliday(MapiCalendar mapiCalendar)
        {
            return mapiCalendar.Subject != null && varglobal.holidays.Any(h => mapiCalendar.Subject.StartsWith(h));
        }
    }
}
