/*
 * Keeps a SQLite record of copied items in one FileFolder table, keyed by source path, destination
 * path and i, with ids, type, size and recording time. Insert replaces a row by deleting and
 * re-inserting it under that key. Reads go through _MapDBItems, which rebuilds OneDrive,
 * SharePoint or Teams entities from the stored ids and paths. Dates are stored as
 * invariant-culture text and compared after being rebuilt into a year-first string, and the full
 * table is cached in memory after its first nonempty read.
 */
using Dorletia.OnedriveModule.Registers;
using Microsoft.Graph;
using Microsoft.Graph.Models;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Globalization;
using System.Linq;

namespace Dorletia.OnedriveModule
{
    public class OD_SP_MT_DBManager : DBManager
    {
        /// <summary>
        /// The same source path recorded with two destinations or two i values keeps separate rows.
        /// </summary>
        private const string PRIMARY_KEY = "sourcePath, destinationPath, i";
        private const string TABLE = "FileFolder";
        /// <summary>
        /// Reorders a stored "MM/dd/yyyy HH:mm:ss" string, as written by _ToMap, into
        /// "yyyyMMddHH:mm:ss" so text order matches time order: year from characters 7 to 10, month
        /// 1 to 2, day 4 to 5, time from 12 on.
        /// </summary>
        private const string SORTABLE_DATETIME = "(substr(dateTime,7,4)||substr(dateTime,1,2)||substr(dateTime,4,2)||substr(dateTime,12,8))";
        private static readonly Dictionary<string, string> COLUMNS = new Dictionary<string, string>
        {
            { "ids", "TEXT" },
            { "sourcePath", "TEXT" },
            { "destinationPath", "TEXT" },
            { "type", "INTEGER" },
            { "isFile", "BOOLEAN" },
            { "i", "INTEGER" },
            { "size", "BIGINT" },
            { "dateTime", "DATETIME" },
        };
        /// <summary>
        /// Cache filled by GetAll; an empty result leaves it empty, so the next call queries again.
        /// </summary>
        private List<DBItem> table = new List<DBItem>();
        /// <summary>
        /// Private, so instances come only from GetInstance; table creation runs on construction.
        /// </summary>
        private OD_SP_MT_DBManager(string connectionString) : base(connectionString, $"OD_SP_MT_DBManager")
        {
            CreateTables();
        }
        public override void CreateTables()
        {
            _CreateTable(TABLE, COLUMNS, PRIMARY_KEY);
        }
        public DateTime GetMinDateOf(int i)
        {
            string query = $@"SELECT dateTime FROM {TABLE} WHERE i={i} ORDER BY {SORTABLE_DATETIME} ASC;";
            // Ascending order puts the earliest recorded time for this i first; DateTime.MinValue
            // is the fallback passed to the query.
            return ExecuteQuery(query, DateTime.MinValue, DBManager._MapScalarDateTime);
        }
        public static OD_SP_MT_DBManager GetInstance(string dbPath)
        {
            string connectionString = DBManager.TryConnection(dbPath);
            // Null when no connection string could be obtained for the path.
            if (connectionString.IsNullOrEmpty()) return null;
            return Utils.CreateWaitingTimer(() => { return new OD_SP_MT_DBManager(connectionString); }, Utils.GetOrigin(), $"Creating/Retrieving database", "DBManager", true);
        }
        public void Insert(FileFolderEntity sourceRes, string destinationPath, int i)
        {
            var map = _ToMap(sourceRes.ids, sourceRes.path, destinationPath, sourceRes.type, i, sourceRes.size, DateTime.Now);
            var primaryKeyMap = _ToPrimaryKeyMap(sourceRes.path, destinationPath, i);
            // Deleting then inserting under the same key acts as an upsert, so the two queries are
            // issued in this order; the stored date is the insertion time, not the item's own
            // date.
            var query1 = $"DELETE FROM FileFolder WHERE {_ToWhereConditions(primaryKeyMap)};";
            var query2 = $"INSERT INTO FileFolder({string.Join(", ", map.Keys.ToList())}) VALUES({string.Join(", ", map.Values.ToList())});";
            ProcessQueries_async(query1);
            ProcessQueries_async(query2);
        }
        List<DBItem> Get(List<string> ids, string sourcePath, string destinationPath, FileFolderEntityType type, int i, long size, DateTime dateTime)
        {
            // Only arguments not at their unset values become conditions, so any subset of columns
            // can filter the rows.
            var map = _ToMap(ids, sourcePath, destinationPath, type, i, size, dateTime);
            var query = $"SELECT * FROM FileFolder WHERE {_ToWhereConditions(map)};";
            return ExecuteQuery(query, new List<DBItem>(),
                _MapDBItems);
        }
        public bool ExistsInTable(int i, string sourcePath)
        {
            // The path is normalized with the same arguments as on insert, so stored and queried
            // forms match.
            string query = $"SELECT * FROM {TABLE} WHERE sourcePath = '{DBManager.Normalize(sourcePath, true)}' AND i = {i};";
            return ExecuteQuery(query, new List<DBItem>(), _MapDBItems).Any();
        }
        public bool ExistsInAllTable(string sourcePath)
        {
            string query = $"SELECT * FROM FileFolder WHERE sourcePath = '{DBManager.Normalize(sourcePath, true)}';";
            return ExecuteQuery(query, new List<DBItem>(), _MapDBItems).Any();
        }
        internal List<DBItem> GetAll()
        {
            // Returns the cached list when present, so later calls do not see rows added after the
            // first load.
            if (!table.IsNullOrEmpty()) return table;
            string query = $"SELECT * FROM FileFolder ORDER BY {SORTABLE_DATETIME} DESC;";
            table = ExecuteQuery(query, new List<DBItem>(), _MapDBItems);
            return table;
        }
        internal List<DBItem> GetAll(string keyWordInDestinationPath)
        {
            if (table.IsNullOrEmpty()) GetAll();
            // Filters the cached list in memory by substring match on the destination path,
            // keeping the newest-first order.
            return table.Where(item => item.destinationPath.Contains(keyWordInDestinationPath)).ToList();
        }
        internal List<DBItem> GetAllFromIteration(string iterationPath)
        {
            // LIKE with the iteration path joined to "%" matches every row whose destination lies
            // under that path, newest first.
            string query = $"SELECT * FROM FileFolder WHERE destinationPath LIKE '{PathManager.Combine(iterationPath, "%")}' ORDER BY {SORTABLE_DATETIME} DESC;";
            return ExecuteQuery(query, new List<DBItem>(), _MapDBItems);
        }
        internal void DeleteInTable(string path)
        {
            var query = $@"DELETE FROM FileFolder WHERE sourcePath = '{DBManager.Normalize(path, true)}'";
            ProcessQueries_async(query);
        }
        public override void EmptyTable(int i)
        {
            var query = $"DELETE FROM {TABLE} WHERE i = {i};";
            ProcessQueries_async(query);
        }
        public long GetNFiles(int i, DateTime fromDate)
        {
            // fromDate uses the same year-first layout as SORTABLE_DATETIME, so only rows recorded
            // at or after it count, and only the file types from _GetTypesOfFilesString, not
            // folders, lists or pages.
            string query = $"SELECT COUNT(*) FROM {TABLE} WHERE i={i} AND {SORTABLE_DATETIME} >= '{fromDate.ToString("yyyyMMddHH:mm:ss", CultureInfo.InvariantCulture)}' AND type IN ({_GetTypesOfFilesString()});";
            return ExecuteQuery(query, 0, DBManager._MapScalarLong);
        }

        public long GetNBytes(int i, DateTime fromDate)
        {
            string query = $"SELECT SUM(size) FROM {TABLE} WHERE i={i} AND {SORTABLE_DATETIME} >= '{fromDate.ToString("yyyyMMddHH:mm:ss", CultureInfo.InvariantCulture)}' AND type IN ({_GetTypesOfFilesString()});";
            // 0L is the fallback passed to the scalar mapper.
            return ExecuteQuery(query, 0L, DBManager._MapScalarLong);
        }
        #region _PRIVATE_METHODS
        private static List<DBItem> _MapDBItems(SQLiteDataReader reader)
        {
            var items = new List<DBItem>();
            int ctr = 0;
            while (reader.Read())
            {
                // ctr is tested before it is incremented, so a status timestamp is written at rows
                // 1, 501, 1001 and so on.
                if (ctr++ % 500 == 0) { StatusIniFile.WriteStatus("STATUS", "LastWrite", DateTime.UtcNow.ToString("yyyyMMddHHmmss")); }
                // Columns are read by position: 0 ids, 1 sourcePath, 2 destinationPath, 3 type, 5
                // i, 6 size, 7 dateTime; position 4 is not read. _ToMap joined the ids with '|'.
                var splittedIds = reader.GetString(0).Split(new[] { '|' }).ToList();
                var sourcePath = DBManager.Normalize(reader.GetString(1), false);
                var destinationPath = DBManager.Normalize(reader.GetString(2), false);
                var type = (FileFolderEntityType)reader.GetInt32(3);
                var i = reader.GetInt32(5);
                var size = reader.GetInt64(6);
                var dateTime = DBManager._tryParseDateTime(reader.GetString(7));

                FileFolderEntity sourceRes = null;
                switch (type)
                {
                    case FileFolderEntityType.OD_Folder:
                        sourceRes = FileFolderEntity.GetOneDriveFolder(splittedIds.Last(), sourcePath, "", dateTime);
                        break;
                    case FileFolderEntityType.OD_File:
                        sourceRes = FileFolderEntity.GetOneDriveFile(splittedIds.Last(), sourcePath, "", size, dateTime);
                        break;
                    case FileFolderEntityType.SP_Folder:
                        // SharePoint rows need at least two ids; the first two and the last are
                        // used.
                        sourceRes = FileFolderEntity.GetSharePointFolder(splittedIds[0], splittedIds[1], splittedIds.Last(), sourcePath, "", dateTime);
                        break;
                    case FileFolderEntityType.SP_File:
                        sourceRes = FileFolderEntity.GetSharePointFile(splittedIds[0], splittedIds[1], splittedIds.Last(), sourcePath, "", size, dateTime);
                        break;
                    case FileFolderEntityType.SP_List: // path is "<site>/<list>"
                        sourceRes = FileFolderEntity.GetSPList(splittedIds[0], splittedIds.Last(), sourcePath.GetBefore("/"), sourcePath.GetAfter("/"), dateTime);
                        break;
                    case FileFolderEntityType.SP_Page: // path is "<site>/<page>"
                        sourceRes = FileFolderEntity.GetSPPage(splittedIds[0], splittedIds.Last(), sourcePath.GetBefore("/"), sourcePath.GetAfter("/"), dateTime);
                        break;
                    case FileFolderEntityType.MT_PostSection:
                        // Team and channel names come from the first two segments of the source
                        // path and their ids from the first two stored ids; the posts start empty.
                        Team team = new Team { Id = splittedIds[0], DisplayName = sourcePath.Split(new[] { '/' })[0] };
                        Channel channel = new Channel { Id = splittedIds[1], DisplayName = sourcePath.Split(new[] { '/' })[1] };
                        sourceRes = FileFolderEntity.GetPostsSection(team, channel, new Dictionary<ChatMessage, List<ChatMessage>>(), dateTime);
                        break;
                    case FileFolderEntityType.MT_UserChat: // path is ignored
                        // A chat row is rebuilt only while a current account is set in the status
                        // file; otherwise it is skipped.
                        if (StatusIniFile.PROGRESS_CurrentAccount != null)
                        {
                            Chat chat = new Chat { Id = splittedIds.Last(), Topic = sourcePath.Split(new[] { '/' }).Last() };
                            sourceRes = FileFolderEntity.GetUserChat(splittedIds.First(), sourcePath.Split(new[] { '/' })[0], chat, new List<ChatMessage>(), new List<ConversationMember>(), dateTime);
                        }
                        break;
                }
                // Rows of other types, and skipped chat rows, add no item.
                if (sourceRes != null) items.Add(new DBItem(sourceRes, destinationPath, i));
            }
            return items;
        }
        private Dictionary<string, string> _ToMap(List<string> ids, string sourcePath, string destinationPath, FileFolderEntityType type, int i, long size, DateTime dateTime)
        {
            Dictionary<string, string> map = new Dictionary<string, string>();
            // Arguments at their unset value (null, Not_Specified, -1 or DateTime.MinValue) are
            // left out; text values are quoted here so the map can go straight into SQL.
            if (ids != null)
                map["ids"] = $"'{string.Join("|", ids)}'";
            if (sourcePath != null)
                map["sourcePath"] = $"'{DBManager.Normalize(sourcePath, true)}'";
            if (destinationPath != null)
                map["destinationPath"] = $"'{DBManager.Normalize(destinationPath, true)}'";
            if (type != FileFolderEntityType.Not_Specified)
                map["type"] = $"{(int)type}";
            if ((int)i != -1)
                map["i"] = $"{i}";
            if (size != -1) map["size"] = $"{(long)size}";
            if (dateTime != DateTime.MinValue)
                map["dateTime"] = $"'{dateTime.ToString(CultureInfo.InvariantCulture)}'";
            return map;
        }
        private Dictionary<string, string> _ToPrimaryKeyMap(string sourcePath, string destinationPath, int i)
        {
            // Holds only the key columns, used to delete the earlier row under the same key before
            // an insert.
            Dictionary<string, string> map = new Dictionary<string, string>();
            if (sourcePath != null)
                map["sourcePath"] = $"'{DBManager.Normalize(sourcePath, true)}'";
            if (destinationPath != null)
                map["destinationPath"] = $"'{DBManager.Normalize(destinationPath, true)}'";
            if ((int)i != -1)
                map["i"] = $"{i}";
            return map;
        }
        private string _GetTypesOfFilesString()
        {
            // Types counted as files by GetNFiles and GetNBytes, as comma-separated integers for
            // an IN clause.
            return $"{(int)FileFolderEntityType.SP_File}, {(int)FileFolderEntityType.OD_File}, {(int)FileFolderEntityType.O365_Attachment}, {(int)FileFolderEntityType.MT_Attachment}, {(int)FileFolderEntityType.MT_ChatAttachment}";
        }
        #endregion
    }
}
