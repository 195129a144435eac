/*
 * Opens or creates an Aspose PST file for an Exchange mailbox, and writes, reads and deletes items
 * in it. It retries Aspose calls and reopens the file when the file reports damage. Two caches
 * speed up writes. path_folder maps inner folder paths to FolderInfo objects. idFolder_pstID_ewsID
 * lists each stored item per folder entry id as "pstEntryId|ewsURI", where the EWS URI travels
 * inside the item's MessageClass after a comma. Dispose(true) reopens the file, rebinds
 * path_folder to the new storage and clears the item cache; the write and folder methods call it
 * on errors.
 */
using Aspose.Email.Storage.Pst;
using Dorletia.OnedriveModule.Managers;
using Dorletia.OnedriveModule.Registers;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace Dorletia.OnedriveModule.Model
{
    public class PSTManager: NamedClass
    {
        private PersonalStorage _pstFile;
        /// <summary>
        /// The getter holds pstMutex only while reading the reference, and releases it in finally
        /// even on return. The setter takes no lock.
        /// </summary>
        public PersonalStorage pstFile
        {
            get
            {
                try
                {
                    pstMutex.WaitOne();
                    return _pstFile;
                }
                finally { pstMutex.ReleaseMutex(); }

            }
            set { _pstFile = value; }
        }

        public string pstPath;
        Mutex pstMutex = new Mutex();
        /// <summary>
        /// Keys are inner folder paths. Dispose(true) rebuilds the values against the reopened
        /// storage.
        /// </summary>
        private Dictionary<string, FolderInfo> path_folder = new Dictionary<string, FolderInfo>();
        /// <summary>
        /// Built lazily per folder in CreateItem and cleared on each reopen, so it is reloaded from
        /// the current file.
        /// </summary>
        private Dictionary<string, List<string>> idFolder_pstID_ewsID = new Dictionary<string, List<string>>();

        private string email;

        /// <summary>
        /// Returns the manager and a flag that is true only when the file looks damaged. For
        /// Exchange365 the file is iterationFolderPath/email.pst; for other platforms it is
        /// iterationFolderPath/email/email.pst. An existing file is opened, otherwise a Unicode PST
        /// is created, with up to three attempts. A damage message returns (null, true) at once.
        /// Three other failures write an ERROR status and return (null, false).
        /// </summary>
        public static System.ValueTuple<PSTManager, bool> CreatePSTForBackup(string iterationFolderPath, string email, string clientName)
        {
            string pstPath;
            if (varglobal.platformType == PlatformType.Exchange365)
            {
                pstPath = PathManager.Combine(iterationFolderPath, email + ".pst");
            }
            else
            {
                pstPath = PathManager.Combine(iterationFolderPath, email, email + ".pst");
            }

            // The parent folder is created first so the PST file can be written into it.
            Directory.CreateDirectory(PathManager.Check(pstPath.GetParent()));
            string path = PathManager.Check(pstPath);
            string str_error = "";
            for (int i = 1; i <= 3; i++)
            {
                try
                {
                    PersonalStorage pstFile;
                    if (File.Exists(path))
                    {
                        pstFile = PersonalStorage.FromFile(path);
                    }
                    else
                    {
                        pstFile = PersonalStorage.Create(path, FileFormatVersion.Unicode);
                    }
                    return (new PSTManager(email, pstFile, pstPath, "", true, clientName: clientName), false);
                }
                catch (Exception ex)
                {
                    str_error = ex.singleLineMessage();
                    SingleTaskManager.WriteLog(clientName, LogType.ERROR, "An error occured creating pst file " + pstPath + ": " + ex.logMessage());
                    if (str_error.Contains_OR("ArgumentOutOfRangeException", "The file is not in PST format", "Could not read message store", "Page data is not valid.", "Header CRC is not valid"))
                    {
                        return (null, true);
                    }
                }
            }
            StatusIniFile.WriteStatus("ERROR", email + " - PST", str_error);
            return (null, false);
        }

        /// <summary>
        /// The mailbox name is the file name without its extension, so "box.pst" gives "box".
        /// Returns null when the file is missing; an error while opening is not caught here.
        /// </summary>
        public static PSTManager CreatePSTForRestore(string pstPath, string clientName)
        {
            if (!File.Exists(pstPath))
            {
                return null;
            }
            string email = Path.GetFileNameWithoutExtension(pstPath);

            PersonalStorage pstFile = PersonalStorage.FromFile(pstPath, false);
            return new PSTManager(email, pstFile, pstPath, "",false,clientName);
        }

        /// <summary>
        /// A backup manager creates the BACKUP top folder at once, so it exists before any item is
        /// written. Restore managers skip this step.
        /// </summary>
        PSTManager(string email, PersonalStorage pstFile, string pstFilePath, string old_pstPath, bool forBackup, string clientName) : base(clientName)
        {
            this.email = email;
            this.pstFile = pstFile;
            this.pstPath = pstFilePath;

            if (forBackup)
            {
                CreateFolder("BACKUP", null);
            }
        }

        /// <summary>
        /// Returns the folder at the inner path, creating any missing levels, or null when it
        /// cannot. An all-uppercase class longer than five characters is recased after the fifth
        /// character, so IPF.APPOINTMENT becomes IPF.Appointment. Results are cached in
        /// path_folder, and a hit on the full path returns without touching the file.
        /// </summary>
        FolderInfo CreateFolder(string path, string folderClass)
        {
            if (folderClass != null && folderClass == folderClass.ToUpper() && folderClass.Length > 5)
            {
                folderClass = folderClass.Substring(0, 5) + folderClass.Substring(5).ToLower();
            }
            if (path_folder.ContainsKey(path))
            {
                return  path_folder[path];
            }

            SingleTaskManager.WriteLog(clientName, LogType.STEP, Messages.Step_CreateFolder(path + " (" + (folderClass ??"no folder class") + ")", ResultValue.Running));

            // The loop starts at 1 and stops before maxAttempts, so it makes maxAttempts - 1
            // tries.
            for (int i = 1; i < varglobal.maxAttempts; i++)
            {
                try
                {
                    FolderInfo faStd;
                    // paths and names are read index by index: paths[j] is the cache key for the
                    // level whose folder name is names[j].
                    var paths = PathManager.GetAllPaths(path, PlatformType.Exchange365);
                    var names = PathManager.GetFoldersNames(path);
                    faStd = null;
                    FolderInfo subfolder = pstFile.RootFolder;
                    for (int j = 0; j < paths.Count; j++)
                    {
                        if (path_folder.ContainsKey(paths[j]))
                        {
                            subfolder = path_folder[paths[j]];
                            // The folder at index 1 sets the class for all deeper levels. Folders
                            // created below an existing second-level folder therefore take its
                            // class, not the requested one.
                            if (j == 1)
                            {
                                folderClass = subfolder.ContainerClass;
                            }
                            continue;
                        }

                        try
                        {
                            // A lookup that throws is treated as not found, so the level is
                            // created next.
                            faStd = subfolder.GetSubFolder(names[j]);
                        }
                        catch
                        {
                            faStd = null;
                        }
                        if (faStd != null)
                        {
                            path_folder[paths[j]] = faStd;
                            subfolder = faStd;
                            if (j == 1)
                            {
                                folderClass = subfolder.ContainerClass;
                            }
                            continue;
                        }
                        // With no class given, the new folder copies its parent's class. Otherwise
                        // it uses the requested or inherited class.
                        if (folderClass == null)
                        {
                           faStd = subfolder.AddSubFolder(names[j], new FolderCreationOptions() { CreateHierarchy = false, ContainerClass = subfolder.ContainerClass});//le mail non hanno classe
                        } else
                        {
                            faStd = subfolder.AddSubFolder(names[j], new FolderCreationOptions() { CreateHierarchy = false, ContainerClass = folderClass});
                        }

                        path_folder[paths[j]] = faStd;
                        subfolder = faStd;
                        SingleTaskManager.WriteLog(clientName, LogType.STEP, Messages.Step_CreateFolder(paths[j], true));
                    }
                    return faStd;
                }
                catch (Exception ex)
                {
                    SingleTaskManager.WriteLog(clientName, LogType.ERROR, ex.logMessage());
                    // A container class mismatch returns null at once without retrying. Every
                    // other error reopens the file through Dispose(true) and tries again.
                    if (ex.Message.Contains("does not match the container")) //Message="The message class IPM.Contact does not match the container class IPF.Appointment."
                    {
                        return null;
                    }
                    if (ex.Message.ToLower().Contains("null") || ex.HResult == -2147467261)
                    {
                        Dispose(true);
                        continue;
                    }
                    //Exception occurred in Aspose.Email.dll: Failed to create the folder. The folder with same name already exists.
                    Dispose(true);
                    continue;
                }
            }
            return null;
        }

        /// <summary>
        /// Writes one item into the parent folder of pst_innerPath and returns its new PST entry
        /// id, or null on failure. The parent folder is created if needed, using the item's
        /// Exchange container class. Any earlier copy with the same EWS URI in that folder is
        /// deleted first, so rewriting an item replaces it. On a null result, the finally block
        /// logs the failure and records it as a failed WRITING item for the mailbox.
        /// </summary>
        public string CreateItem(string pst_innerPath, Exchange365DBItem readyToWrite_item)
        {
            string pstID = null;
            string log = string.Format("{0} ({1}) ({2})", pst_innerPath, readyToWrite_item.type, readyToWrite_item.exchangeContainerClass.IsNullOrEmpty() ? "No exchange container class found" : readyToWrite_item.exchangeContainerClass);
            string exceptionMessage = "";
            string failReason = "";
            DateTime dateStart = DateTime.Now;
            try
            {
                FolderInfo folderToWriteOn = null;
                // This loop runs up to the full maxAttempts times. Success and the errors treated
                // as final leave it through break.
                for (int i = 1; i <= varglobal.maxAttempts; i++)
                {
                    try // sometimes "Il percorso di accesso alla rete non è stato trovato" and/or "Errore di rete imprevisto", but auto-solved at third time
                    {
                        folderToWriteOn = null;
                        string parentPath = pst_innerPath.GetParent();

                        if (folderToWriteOn == null)
                        {
                            folderToWriteOn = CreateFolder(parentPath, readyToWrite_item.exchangeContainerClass);
                        }

                        if (folderToWriteOn == null)
                        {
                            failReason = "Impossible to create parent folder '" + parentPath + "'";
                            exceptionMessage = failReason;
                            pstID = null;
                            break;
                        }

                        // An item with no calendar, contact or task object and no message file has
                        // nothing to write, so no retry is made.
                        if (readyToWrite_item.exc_calendar == null && readyToWrite_item.exc_contact == null && readyToWrite_item.exc_task == null && readyToWrite_item.message_path.IsNullOrEmpty())
                        {
                            failReason = "Impossible to write item " + log + " because it is null";
                            exceptionMessage = failReason;
                            pstID = null;
                            break;
                        }
                        //carico in una mappa le cartelle di destinazioni con associati i suoi elementi
                        var key = folderToWriteOn.EntryIdString;
                        if (!idFolder_pstID_ewsID.ContainsKey(key))
                        {
                            // Only items whose MessageClass contains a comma were tagged this way,
                            // and the part after the first comma is the EWS URI. For example, a
                            // stored class "IPM.Note,X" yields "entryId|X".
                            idFolder_pstID_ewsID[key] = (from pst_item in GetItems(folderToWriteOn)
                                where pst_item.MessageClass.Contains(",")
                                select pst_item.EntryIdString + "|" + pst_item.MessageClass.Split(",")[1]).ToList(); //% = item_ex_id di EWS
                        }
                        List<string> allItems = idFolder_pstID_ewsID[key];
                        if (allItems.Any())
                        {
                            // Matching on the "|" suffix finds every stored copy of this EWS item.
                            // Deleting them and dropping them from the cache keeps one copy per
                            // URI. A failed delete is ignored and the write goes on.
                            var existingItemIds = (from pstID_ewsID in allItems where pstID_ewsID.EndsWith("|" + readyToWrite_item.ews_itemURI) select pstID_ewsID).ToList();
                            if (existingItemIds.Any())
                            {
                                try
                                {
                                    folderToWriteOn.DeleteChildItems(existingItemIds.Select(pstID_ewsID => pstID_ewsID.Split("|")[0]));
                                    allItems.RemoveAll(existingItemIds.Contains);
                                }
                                catch (Exception ex)
                                {
                                }
                            }
                        }
                        switch (readyToWrite_item.type)
                        {
                            // The EWS URI is appended to the MessageClass before adding; the cache
                            // load above reads it back from there.
                            case FileFolderEntityType.EX_Appointment: readyToWrite_item.exc_calendar.MessageClass += "," + readyToWrite_item.ews_itemURI; pstID = folderToWriteOn.AddMapiMessageItem(readyToWrite_item.exc_calendar); break;
                            case FileFolderEntityType.EX_Contact: readyToWrite_item.exc_contact.MessageClass += "," + readyToWrite_item.ews_itemURI; pstID = folderToWriteOn.AddMapiMessageItem(readyToWrite_item.exc_contact); break;
                            case FileFolderEntityType.EX_Task: readyToWrite_item.exc_task.MessageClass += "," + readyToWrite_item.ews_itemURI; pstID = folderToWriteOn.AddMapiMessageItem(readyToWrite_item.exc_task); break;
                            case FileFolderEntityType.EX_Note:
                            default:
                                // Other kinds, notes included, are loaded from the message file at
                                // message_path.
                                using (FileStream fileStream = File.OpenRead(PathManager.Check(readyToWrite_item.message_path)))
                                {
                                    Aspose.Email.Mapi.MapiMessage mapi = Aspose.Email.Mapi.MapiMessage.Load(fileStream);
                                    mapi.MessageClass += "," + readyToWrite_item.ews_itemURI;
                                    pstID = folderToWriteOn.AddMessage(mapi);
                                }

                                // The message file is deleted after import, with up to eleven
                                // tries one second apart. If all of them fail, the file stays and
                                // the item still counts as written.
                                for (int retry = 0; retry <= 10; retry++)
                                {
                                    try
                                    {
                                        File.Delete(PathManager.Check(readyToWrite_item.message_path));
                                        break;
                                    }
                                    catch
                                    {
                                        Utils.Wait(1000);
                                    }
                                }
                                break;
                        }
                        if (pstID != null)
                        {
                            // The cache gains the new entry, so a later write of the same URI in
                            // this session finds and replaces it.
                            allItems.Add(pstID + "|" + readyToWrite_item.ews_itemURI);
                        }
                        break;

                    }
                    catch (Exception ex)
                    { //QUANDO 2 THREAD SCRIVONO NELLO STESSO PST, ARRIVANO TUTTI I TIPI DI EXCEPTION!
                        exceptionMessage = ex.singleLineMessage();
                        failReason = ex.logMessage();
                        pstID = null;
                        SingleTaskManager.WriteLog(clientName, LogType.ERROR, Messages.Step_CreateFile(pst_innerPath,false, exceptionMessage: failReason, attempt: i));
                        // Out of memory waits 15 seconds and retries, keeping the too-large
                        // message as the recorded reason.
                        if (MemoryGuard.IsOutOfMemory(ex))
                        {
                            exceptionMessage = "System.OutOfMemoryException : This item is too large."; //pst has limit 2GB, allora anche Message!
                            Utils.Wait(15 * 1000);
                            continue;
                        }

                        // These errors stop retrying at once, so the item is recorded as failed.
                        if (exceptionMessage.Contains_OR( //Message was passed a wrong container class
                                "doesn't correspond to the folder",
                            
                                //Errore di I/O sul dispositivo.
                                "I/O",

                                "Indice oltre i limiti della matrice",

                                "Índice fuera de los límites de la matriz",
                                
                                //Der Speicherdatenstrom kann nicht erweitert werden.
                                "Der Speicherdatenstrom kann nicht erweitert werden.",

                                //Die arithmetische Operation hat einen Überlauf verursacht.
                                "Die arithmetische Operation hat einen Überlauf verursacht.",

                                //MessageClass of the item to be added doesn't supported.
                                "MessageClass of the item to be added doesn't supported.",

                                //The added or subtracted value results in an un-representable DateTime
                                "The added or subtracted value results in an un-representable DateTime"
                                ))
                        {
                            break;
                        }

                        if(
                            exceptionMessage.Contains_OR( //vuol dire che il riferimento corrisponde ad un elemento sbagliato
                                "The file is not in PST format",
                                "Page data is not valid.",
                                "Header CRC is not valid",
                                ": pageType",
                                "System.ArgumentOutOfRangeException",
                                "Could not find the data block by its identifier.",
                                "Riferimento a un oggetto non impostato su un'istanza di oggetto",
                                "Referência de objeto não definida para uma instância de um objeto.",
                                "Der Objektverweis wurde nicht auf eine Objektinstanz festgelegt."
                                )
                          )
                        {
                            // For damage messages, the first three attempts reopen the file and
                            // retry. From the fourth attempt on, the item is given up.
                            if (i <= 3)
                            {
                                Dispose(true);
                            } else
                            {
                                break;
                            }
                        }

                        // Network path errors wait 10 seconds before the next attempt. Other
                        // errors retry at once.
                        if (failReason.Contains_OR("Error de red inesperado", "No se ha encontrado la ruta de acceso de la red", "Il percorso di accesso alla rete non è stato trovato", "Errore di rete imprevisto"))
                        {
                            Utils.Wait(10 * 1000);
                        }
                    }
                }
            }
            finally
            {
                DateTime dateStop = DateTime.Now;

                if (pstID == null)
                {
                    SingleTaskManager.WriteLog(clientName, LogType.ERROR, Messages.Step_CreateFile(log, false, exceptionMessage: failReason));

                    StatusIniFile.Exchange_AddFailedItem(email, readyToWrite_item.ToStringForFailedItems(), exceptionMessage, "WRITING");
                }
            }
            return pstID;
        }

        /// <summary>
        /// Returns the file length in bytes, or 0 if it cannot be read in maxAttempts - 1 tries.
        /// </summary>
        internal long GetPstSize()
        {
            for (int i = 1; i < varglobal.maxAttempts; i++)
            {
                try
                {
                    return new FileInfo(pstPath).Length;


                }
                catch (Exception ex)
                {
                    SingleTaskManager.WriteLog(clientName, LogType.ERROR, ex.logMessage());
                    continue;
                }
            }
            return 0;
        }

        /// <summary>
        /// A null folder means the root. Only normal folders are listed, and an empty list is
        /// returned after repeated failures.
        /// </summary>
        public List<FolderInfo> GetChildren(FolderInfo folder = null)
        {
            for (int i = 1; i < varglobal.maxAttempts; i++)
            {
                try
                {
                    if (folder == null)
                    {
                        folder = pstFile.RootFolder;
                    }
                    List<FolderInfo> list = folder.GetSubFolders(FolderKind.Normal);
                    return list;

                }
                catch (Exception ex)
                {
                    SingleTaskManager.WriteLog(clientName, LogType.ERROR, ex.logMessage());
                    continue;
                }
            }
            return new List<FolderInfo>();
        }

        /// <summary>
        /// A folder with ContentCount 0 returns an empty list without reading its contents.
        /// Repeated failure also gives an empty list, which CreateItem treats as a folder with no
        /// tagged items.
        /// </summary>
        public List<MessageInfo> GetItems(FolderInfo folder)
        {
            for (int i = 1; i < varglobal.maxAttempts; i++)
            {
                try
                {
                    if (folder == null)
                    {
                        folder = pstFile.RootFolder;
                    }
                    List<MessageInfo> itemsList;
                    if (folder.ContentCount != 0)
                    {
                        itemsList = folder.GetContents().ToList<MessageInfo>();
                    }
                    else
                    {
                        itemsList = new List<MessageInfo>();
                    }
                    return itemsList;
                }
                catch (Exception ex)
                {
                    SingleTaskManager.WriteLog(clientName, LogType.ERROR, ex.logMessage());
                    continue;
                }
            }
            return new List<MessageInfo>();
        }
        /// <summary>
        /// Returns null when the entry id finds no message or every attempt fails. Appointments,
        /// contacts and tasks are cast to their typed MAPI item; notes and other kinds come back as
        /// the plain message.
        /// </summary>
        internal Aspose.Email.Mapi.MapiMessageItemBase Extract(string pstID, FileFolderEntityType type)
        {
            for (int i = 1; i < varglobal.maxAttempts; i++)
            {
                try
                {
                    Aspose.Email.Mapi.MapiMessage message = pstFile.ExtractMessage(pstID);
                    if (message == null)
                    {
                        return null;
                    }

                    switch (type)
                    {
                        case FileFolderEntityType.EX_Appointment: return (Aspose.Email.Mapi.MapiCalendar)message.ToMapiMessageItem();
                        case FileFolderEntityType.EX_Contact: return (Aspose.Email.Mapi.MapiContact)message.ToMapiMessageItem();
                        case FileFolderEntityType.EX_Task: return (Aspose.Email.Mapi.MapiTask)message.ToMapiMessageItem();
                        case FileFolderEntityType.EX_Note:
                        default: return message;
                    }
                }
                catch (Exception ex)
                { //QUANDO 2 THREAD SCRIVONO NELLO STESSO PST, ARRIVANO TUTTI I TIPI DI EXCEPTION!
                    SingleTaskManager.WriteLog(clientName, LogType.ERROR, ex.logMessage());
                }
            }
            return null;
        }
        /// <summary>
        /// Finds the item's parent folder from its entry id and deletes the item there. False means
        /// every attempt failed.
        /// </summary>
        internal bool Delete(string pst_id)
        {
            for (int i = 1; i < varglobal.maxAttempts; i++)
            {
                try
                {
                    var parentFolder = pstFile.GetParentFolder(pst_id);
                    parentFolder.DeleteChildItems(new string[] { pst_id });
                    return true;
                }
                catch (Exception ex)
                {
                    SingleTaskManager.WriteLog(clientName, LogType.ERROR, ex.logMessage());
                    continue;
                }
            }
            return false;
        }



        /// <summary>
        /// Releases the storage. With recreate, it reopens the same path and looks up each cached
        /// folder again by its EntryIdString, so path_folder points into the new storage. The item
        /// cache is cleared so CreateItem reloads it from the reopened file.
        /// </summary>
        public void Dispose(bool recreate)
        {
            pstFile.Dispose();
            StatusIniFile.WriteStatus(clientName, null, null);
            if (!recreate)
            {
                return;
            }
            pstFile = PersonalStorage.FromFile(pstPath);
            Dictionary<string, FolderInfo> path_folder_fix = new Dictionary<string, FolderInfo>();//aggiornarle
            foreach (var ppp in path_folder)
            {
                path_folder_fix[ppp.Key] = pstFile.GetFolderById(ppp.Value.EntryIdString);
            }
            path_folder = path_folder_fix;
            idFolder_pstID_ewsID.Clear();
        }
    }
}
