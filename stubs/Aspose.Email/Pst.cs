// Stand-in for Aspose.Email's Outlook data files (namespace Aspose.Email.Storage.Pst) as PSTManager and the Exchange
// backup and restore call them. A PersonalStorage keeps all its folders and items in ONE file at the .pst path, in the
// stand-in's own format (not Outlook's):
//   the header "ASPOSE-STANDIN-PST1\n", then records appended one after the other (BinaryWriter, UTF-8 strings):
//     1 folder : id, parent id ("" for the root), name, container class
//     2 item   : id, folder id, message class, kind (".eml", ".ics", ".vcf", ".task"), int32 length, content bytes
//                (the item in the same file format as in a mailbox folder, see ItemFormats.cs)
//     3 delete : id of an item
//   Every change is appended at once; opening reads the records (a cut last record is ignored). Ids are GUIDs.

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Aspose.Email.Mapi;

namespace Aspose.Email.Storage.Pst
{
    public enum FileFormatVersion
    {
        Unicode
    }

    public enum FolderKind
    {
        Normal
    }

    public class FolderCreationOptions
    {
        /// <summary>Not used by the stand-in: a folder name is one level.</summary>
        public bool CreateHierarchy { get; set; }

        public string ContainerClass { get; set; }
    }

    public class MessageInfo
    {
        internal MessageInfo(string entryId, string messageClass)
        {
            EntryIdString = entryId;
            MessageClass = messageClass;
        }

        public string EntryIdString { get; }

        public string MessageClass { get; }
    }

    public sealed class PersonalStorage : IDisposable
    {
        private static readonly byte[] Magic = Encoding.ASCII.GetBytes("ASPOSE-STANDIN-PST1\n");

        internal sealed class Node
        {
            public string Id, Parent, Name, Class, Kind;
            public long Offset;
            public int Length;
        }

        private readonly string path;
        private readonly bool writable;
        private readonly object gate = new object();
        private readonly Dictionary<string, Node> folders = new Dictionary<string, Node>();
        private readonly Dictionary<string, Node> items = new Dictionary<string, Node>();
        private string rootId;
        private bool disposed;

        private PersonalStorage(string path, bool writable)
        {
            this.path = path;
            this.writable = writable;
        }

        public static PersonalStorage Create(string fileName, FileFormatVersion version)
        {
            using (FileStream fs = new FileStream(fileName, FileMode.Create, FileAccess.Write))
                fs.Write(Magic, 0, Magic.Length);
            PersonalStorage pst = new PersonalStorage(fileName, true);
            pst.AddFolder("", "", "");
            return pst;
        }

        public static PersonalStorage FromFile(string fileName) => FromFile(fileName, true);

        public static PersonalStorage FromFile(string fileName, bool writable)
        {
            PersonalStorage pst = new PersonalStorage(fileName, writable);
            pst.Read();
            return pst;
        }

        public FolderInfo RootFolder => new FolderInfo(this, Check(rootId));

        public FolderInfo GetFolderById(string entryId)
        {
            lock (gate)
            {
                if (!folders.ContainsKey(Check(entryId)))
                    throw new ArgumentException("Could not find the folder by its identifier: " + entryId);
                return new FolderInfo(this, entryId);
            }
        }

        /// <summary>The folder that holds an item (or a folder).</summary>
        public FolderInfo GetParentFolder(string entryId)
        {
            lock (gate)
            {
                Node node = items.TryGetValue(Check(entryId), out Node n) ? n : folders.TryGetValue(entryId, out n) ? n : null;
                if (node == null || !folders.ContainsKey(node.Parent))
                    throw new ArgumentException("Could not find the data block by its identifier: " + entryId);
                return new FolderInfo(this, node.Parent);
            }
        }

        /// <summary>The item as a message; a calendar item, contact or task comes out through ToMapiMessageItem().</summary>
        public MapiMessage ExtractMessage(string entryId)
        {
            Node node;
            lock (gate)
            {
                if (!items.TryGetValue(Check(entryId), out node))
                    throw new ArgumentException("Could not find the data block by its identifier: " + entryId);
            }
            byte[] data = new byte[node.Length];
            using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                fs.Position = node.Offset;
                fs.ReadExactly(data, 0, data.Length);
            }
            MapiMessageItemBase item = ItemFormats.Deserialize(data, node.Kind);
            item.MessageClass = node.Class;
            MapiMessage message = ItemFormats.Wrap(item);
            message.MessageClass = node.Class;
            return message;
        }

        public void Dispose()
        {
            disposed = true;
        }

        // ---------- inside ----------

        T Check<T>(T value)
        {
            if (disposed)
                throw new ObjectDisposedException(nameof(PersonalStorage));
            return value;
        }

        void Read()
        {
            using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (BinaryReader br = new BinaryReader(fs, Encoding.UTF8))
            {
                byte[] head = br.ReadBytes(Magic.Length);
                if (!head.SequenceEqual(Magic))
                    throw new InvalidDataException("The file is not in PST format: " + path);
                try
                {
                    while (fs.Position < fs.Length)
                    {
                        byte kind = br.ReadByte();
                        if (kind == 1)
                        {
                            Node f = new Node { Id = br.ReadString(), Parent = br.ReadString(), Name = br.ReadString(), Class = br.ReadString() };
                            folders[f.Id] = f;
                            if (f.Parent == "")
                                rootId = f.Id;
                        }
                        else if (kind == 2)
                        {
                            Node i = new Node { Id = br.ReadString(), Parent = br.ReadString(), Class = br.ReadString(), Kind = br.ReadString(), Length = br.ReadInt32() };
                            i.Offset = fs.Position;
                            if (i.Offset + i.Length > fs.Length)
                                break;                          // cut last record
                            fs.Seek(i.Length, SeekOrigin.Current);
                            items[i.Id] = i;
                        }
                        else if (kind == 3)
                            items.Remove(br.ReadString());
                        else
                            throw new InvalidDataException("Page data is not valid: " + path);
                    }
                }
                catch (EndOfStreamException)
                {
                    // cut last record
                }
            }
            if (rootId == null)
                throw new InvalidDataException("The file is not in PST format (no root folder): " + path);
        }

        void Append(Action<BinaryWriter, FileStream> write)
        {
            if (!writable)
                throw new InvalidOperationException("The storage was opened read-only.");
            using (FileStream fs = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
            using (BinaryWriter bw = new BinaryWriter(fs, Encoding.UTF8))
                write(bw, fs);
        }

        internal string AddFolder(string parentId, string name, string containerClass)
        {
            lock (gate)
            {
                Check(0);
                Node f = new Node { Id = Guid.NewGuid().ToString("N"), Parent = parentId, Name = name ?? "", Class = containerClass ?? "" };
                Append((bw, fs) =>
                {
                    bw.Write((byte)1);
                    bw.Write(f.Id);
                    bw.Write(f.Parent);
                    bw.Write(f.Name);
                    bw.Write(f.Class);
                });
                folders[f.Id] = f;
                if (parentId == "")
                    rootId = f.Id;
                return f.Id;
            }
        }

        internal string AddItem(string folderId, MapiMessageItemBase item)
        {
            byte[] data = ItemFormats.Serialize(item, out string kind);
            lock (gate)
            {
                Check(0);
                Node i = new Node { Id = Guid.NewGuid().ToString("N"), Parent = folderId, Class = item.MessageClass ?? "IPM.Note", Kind = kind, Length = data.Length };
                Append((bw, fs) =>
                {
                    bw.Write((byte)2);
                    bw.Write(i.Id);
                    bw.Write(i.Parent);
                    bw.Write(i.Class);
                    bw.Write(i.Kind);
                    bw.Write(i.Length);
                    bw.Flush();
                    i.Offset = fs.Position;
                    bw.Write(data);
                });
                items[i.Id] = i;
                return i.Id;
            }
        }

        internal void DeleteItems(string folderId, IEnumerable<string> ids)
        {
            lock (gate)
            {
                Check(0);
                foreach (string id in ids.Where(id => items.TryGetValue(id, out Node n) && n.Parent == folderId).ToList())
                {
                    Append((bw, fs) =>
                    {
                        bw.Write((byte)3);
                        bw.Write(id);
                    });
                    items.Remove(id);
                }
            }
        }

        internal Node Folder(string id)
        {
            lock (gate)
                return Check(folders[id]);
        }

        internal List<Node> SubFolders(string id)
        {
            lock (gate)
                return Check(folders.Values.Where(f => f.Parent == id).ToList());
        }

        internal List<Node> Items(string folderId)
        {
            lock (gate)
                return Check(items.Values.Where(i => i.Parent == folderId).ToList());
        }
    }

    public sealed class FolderInfo
    {
        private readonly PersonalStorage pst;
        private readonly string id;

        internal FolderInfo(PersonalStorage pst, string id)
        {
            this.pst = pst;
            this.id = id;
        }

        public string EntryIdString => id;

        public string ContainerClass => pst.Folder(id).Class;

        public int ContentCount => pst.Items(id).Count;

        /// <summary>The subfolder of that name (case ignored), or null.</summary>
        public FolderInfo GetSubFolder(string name)
        {
            PersonalStorage.Node f = pst.SubFolders(id).FirstOrDefault(n => string.Equals(n.Name, name, StringComparison.OrdinalIgnoreCase));
            return f == null ? null : new FolderInfo(pst, f.Id);
        }

        public FolderInfo AddSubFolder(string name, FolderCreationOptions options)
        {
            if (GetSubFolder(name) != null)
                throw new InvalidOperationException("Failed to create the folder. The folder with same name already exists: " + name);
            return new FolderInfo(pst, pst.AddFolder(id, name, options?.ContainerClass));
        }

        public List<FolderInfo> GetSubFolders(FolderKind kind)
        {
            return pst.SubFolders(id).Select(f => new FolderInfo(pst, f.Id)).ToList();
        }

        public List<MessageInfo> GetContents()
        {
            return pst.Items(id).Select(i => new MessageInfo(i.Id, i.Class)).ToList();
        }

        /// <summary>Deletes the given items of this folder (other ids are ignored).</summary>
        public void DeleteChildItems(IEnumerable<string> entryIds)
        {
            pst.DeleteItems(id, entryIds);
        }

        public string AddMessage(MapiMessage message) => pst.AddItem(id, message);

        public string AddMapiMessageItem(MapiMessageItemBase item) => pst.AddItem(id, item);
    }
}
