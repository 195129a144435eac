/*
 * Reads SharePoint site lists through the Microsoft Graph client and restores them from JSON
 * snapshots saved on disk. Reading pages through all lists of a site, keeps visible lists that are
 * not document libraries, and trims their columns to the ones worth backing up. Restoring loads
 * several snapshots of one list and merges them into a single most complete list. It then finds a
 * matching list on the site by name, display name or id, and creates or patches the list, its
 * columns and its items. Each Graph call is blocked on with .Result or .Wait() inside a small
 * retry loop that passes failures to _CatchError, which receives the retry counter and the shared
 * graph client by reference.
 */
using Dorletia.OnedriveModule;
using Microsoft.Graph;
using Microsoft.Graph.Models;
using Microsoft.Graph.Sites.Item.Lists;
using Microsoft.Graph.Sites.Item.Lists.Item.Columns;
using Microsoft.Identity.Client;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime;
using System.Text.Json;
using File = System.IO.File;



namespace Dorletia
{
    public partial class GraphManager : APlatformManager
    {
        private List<Microsoft.Graph.Models.Group> allGroups;


        /// <summary>
        /// Returns the site's visible lists other than document libraries, each with Columns
        /// reduced to backup-worthy ones. The loop runs while errorCount is below 2, and
        /// _CatchError gets the counter by reference, so it can change how many attempts remain.
        /// When attempts run out an empty list is returned, so callers cannot tell a failure from a
        /// site with no lists.
        /// </summary>
        public List<Microsoft.Graph.Models.List> GetSiteLists(string siteID)
        {
            var errorCount = 0;
            for (; errorCount < 2; errorCount++)
            {
                try
                {
                    var page = graph.Sites[siteID].Lists.GetAsync(cfg =>
                    {
                        cfg.QueryParameters.Select = new[]
                        {
                            "id",
                            "displayName",
                            "name",
                            "webUrl",
                            "list",
                            "createdDateTime",
                            "lastModifiedDateTime"
                        };

                        // Items are expanded with their fields because the column filter below
                        // keeps ordinary columns only when some item actually uses their field
                        // name.
                        cfg.QueryParameters.Expand = new[]
                        {
                            "columns",
                            "items($expand=fields)"
                        };

                    }).Result;

                    var allLists = new List<Microsoft.Graph.Models.List>(page.Value);
                    // Follows OdataNextLink until Graph stops returning one, so lists beyond the
                    // first page are included.
                    while (!string.IsNullOrEmpty(page.OdataNextLink))
                    {
                        page = graph.Sites[siteID].Lists.WithUrl(page.OdataNextLink).GetAsync().Result;
                        allLists.AddRange(page.Value);
                    }

                    // A list whose Hidden flag is missing is dropped as well as one marked hidden,
                    // since HasValue must be true and the value false.
                    var lists = allLists.Where(l =>
                        l.ListProp != null &&
                        l.ListProp.Template != "documentLibrary" &&
                        l.ListProp.Hidden.HasValue &&
                        !l.ListProp.Hidden.Value
                    ).ToList();

                    foreach (var list in lists)
                    {
                        var usedFieldNames = GetUsedFieldNames(list.Items);

                        // A column survives when IsColumnUsefulForBackup accepts it and it is
                        // either important or named by at least one item's fields. A null Columns
                        // becomes an empty list so later code can enumerate it.
                        list.Columns =
                        (
                            list.Columns?
                                .Where(c =>
                                    IsColumnUsefulForBackup(c) &&
                                    (
                                        IsImportantColumn(c) ||
                                        (!string.IsNullOrWhiteSpace(c.Name) && usedFieldNames.Contains(c.Name))
                                    )
                                )
                                .ToList()
                        ) ?? new List<ColumnDefinition>();
                    }

                    return lists;
                }
                catch (Exception err)
                {
                    _CatchError(err, ref errorCount, siteID, ref graph);
                }
            }
            return new List<Microsoft.Graph.Models.List> { };
        }

        /// <summary>
        /// With a null listID the list is created by POST; otherwise the given list is patched.
        /// Returns the Graph response, or null once the retry loop is exhausted.
        /// </summary>
        public Microsoft.Graph.Models.List CreateOrEditSiteList(string siteID, string listID, Microsoft.Graph.Models.List newList)
        {

            var errorCount = 0;
            for (; errorCount < 2; errorCount++)
            {
                try
                {
                    if (listID == null)
                        return graph.Sites[siteID].Lists.PostAsync(newList).Result;
                    else return graph.Sites[siteID].Lists[listID]
                        .PatchAsync(newList).Result;
                }
                catch (Exception err)
                {
                    // The log label prefers the list id and falls back to the payload's display
                    // name when creating.
                    _CatchError(err, ref errorCount, listID ?? newList?.DisplayName, ref graph);
                }
            }
            return null;
        }


        /// <summary>
        /// Restores one list from several JSON snapshots of it: the merged list is matched against
        /// the site, the list is created or patched, and then its columns and items are written.
        /// Returns Error only when nothing could be merged or no target list exists. Failures in
        /// columns or items yield SomeWarnings.
        /// </summary>
        public ResultValue CreateOrEditSiteList(string siteID, IEnumerable<string> listJsonPaths, bool includeHistoricalItemsNotInLatestSnapshot = false)
        {
            // This counter is only handed to _CatchError in the outer catch; it does not drive a
            // retry loop.
            var errorCount = 1;
            try
            {
                var list = BuildMostCompleteSiteListFromJsonFiles(listJsonPaths, includeHistoricalItemsNotInLatestSnapshot);

                if (list == null)
                    return ResultValue.Error;

                var existingList = FindSiteList(siteID, list.Id, list.Name, list.DisplayName);
                // Name is sent only when creating, since existingList == null is the includeName
                // flag. An existing list keeps its internal name, and only its display name and
                // list settings are patched.
                var payloadList = BuildCleanListPayload(list, existingList == null);

                Microsoft.Graph.Models.List sourceList = null;

                for (int i = 0; i < 2; i++)
                {
                    try
                    {
                        sourceList = existingList == null
                            ? graph.Sites[siteID].Lists.PostAsync(payloadList).Result
                            : graph.Sites[siteID].Lists[existingList.Id].PatchAsync(payloadList).Result;

                        break;
                    }
                    catch (Exception err)
                    {
                        _CatchError(err, ref i, payloadList?.Name ?? payloadList?.DisplayName, ref graph);
                    }
                }

                // If the patch failed but the list already exists, execution continues with the
                // existing id so columns and items can still be restored.
                if (sourceList == null && existingList == null)
                    return ResultValue.Error;

                var targetListID = sourceList?.Id ?? existingList.Id;

                // Columns are processed before items.
                var columnsResult = CreateOrEditMergedListColumns(siteID, targetListID, list.Columns);
                var itemsResult = CreateOrEditMergedListItems(siteID, targetListID, list.Items);

                // An Error from either step is reported as SomeWarnings, because the list itself
                // has been created or found by this point.
                if (columnsResult == ResultValue.Error || itemsResult == ResultValue.Error)
                    return ResultValue.SomeWarnings;

                if (columnsResult == ResultValue.SomeWarnings || itemsResult == ResultValue.SomeWarnings)
                    return ResultValue.SomeWarnings;

                return ResultValue.OK;
            }
            catch (Exception err)
            {
                _CatchError(err, ref errorCount, siteID, ref graph);
                return ResultValue.Error;
            }
        }

        /// <summary>
        /// Matching goes by internal Name, then DisplayName, then Id, each case-insensitive, and
        /// returns the first hit. Because it searches GetSiteLists, hidden lists and document
        /// libraries never match. A Graph failure there makes the lookup return null, so the caller
        /// will POST a new list.
        /// </summary>
        private Microsoft.Graph.Models.List FindSiteList(string siteID, string listID, string listName, string displayName)
        {
            var siteLists = GetSiteLists(siteID);

            if (!string.IsNullOrWhiteSpace(listName))
            {
                var byName = siteLists.FirstOrDefault(l =>
                    string.Equals(l.Name, listName, StringComparison.OrdinalIgnoreCase));

                if (byName != null)
                    return byName;
            }

            if (!string.IsNullOrWhiteSpace(displayName))
            {
                var byDisplayName = siteLists.FirstOrDefault(l =>
                    string.Equals(l.DisplayName, displayName, StringComparison.OrdinalIgnoreCase));

                if (byDisplayName != null)
                    return byDisplayName;
            }

            if (!string.IsNullOrWhiteSpace(listID))
            {
                var byID = siteLists.FirstOrDefault(l =>
                    string.Equals(l.Id, listID, StringComparison.OrdinalIgnoreCase));

                if (byID != null)
                    return byID;
            }

            return null;
        }

        /// <summary>
        /// Copies only DisplayName and ListProp, plus Name when requested, into a fresh object. It
        /// leaves out id, timestamps, columns and items, which are handled separately.
        /// </summary>
        private Microsoft.Graph.Models.List BuildCleanListPayload(Microsoft.Graph.Models.List source, bool includeName)
        {
            if (source == null)
                return null;

            var payload = new Microsoft.Graph.Models.List
            {
                DisplayName = source.DisplayName,
                ListProp = source.ListProp
            };

            if (includeName && !string.IsNullOrWhiteSpace(source.Name))
                payload.Name = source.Name;

            return payload;
        }

        /// <summary>
        /// Loads every readable snapshot, sorts them oldest to newest by GetListSortDate, and
        /// deep-clones the newest as the base. Every snapshot, the newest included, is then merged
        /// into that base in ascending order, so later snapshots overwrite scalar properties.
        /// Example: with snapshots A, B and C, C newest, the base is a clone of C, then A, B and C
        /// are merged, and C's nonblank DisplayName wins because it is applied last. Returns null
        /// when no file yields a list.
        /// </summary>
        private Microsoft.Graph.Models.List BuildMostCompleteSiteListFromJsonFiles(
            IEnumerable<string> jsonPaths,
            bool includeHistoricalItemsNotInLatestSnapshot = false)
        {
            var lists = new List<(string path, Microsoft.Graph.Models.List list)>();

            foreach (var jsonPath in jsonPaths)
            {
                try
                {
                    var json = File.ReadAllText(jsonPath);
                    var item = JsonConvert.DeserializeObject<Microsoft.Graph.Models.List>(json);

                    // A JSON null deserializes to null and is skipped with a warning. Read or
                    // parse errors are logged and skipped in the catch, so one bad file does not
                    // stop the merge.
                    if (item == null)
                    {
                        SingleTaskManager.WriteLog(clientName, LogType.WARNING,
                            $"JSON non valido o lista nulla: {jsonPath}");
                        continue;
                    }

                    lists.Add((jsonPath, item));
                }
                catch (Exception err)
                {
                    SingleTaskManager.WriteLog(clientName, LogType.ERROR,
                        $"Errore lettura file {jsonPath}: {err.logMessage()}");
                }
            }

            if (lists.Count == 0)
            {
                SingleTaskManager.WriteLog(clientName, LogType.WARNING,
                    $"Nessuna lista valida trovata.");

                return null;
            }

            // OrderBy is stable, so snapshots with equal dates keep the order of jsonPaths, and
            // the last such path is treated as latest.
            lists = lists
                .OrderBy(s => GetListSortDate(s.list))
                .ToList();

            var latestList = lists.Last().list;

            var baseList = DeepClone(latestList);

            if (baseList.Columns == null)
                baseList.Columns = new List<ColumnDefinition>();

            if (baseList.Items == null)
                baseList.Items = new List<ListItem>();

            foreach (var item in lists)
            {
                // Identity is checked by reference, because the base is a clone and only the
                // object taken from lists can be recognised as the latest snapshot.
                MergeSiteListInto(
                    baseList,
                    item.list,
                    item.path,
                    isLatestSnapshot: ReferenceEquals(item.list, latestList),
                    includeHistoricalItemsNotInLatestSnapshot: includeHistoricalItemsNotInLatestSnapshot
                );
            }

            // Columns sharing a merge key, compared case-insensitively, collapse to the one with
            // the highest GetColumnScore. OrderByDescending is stable, so on a tie the earlier one
            // in the list is kept.
            baseList.Columns =
                baseList.Columns
                    .Where(IsColumnUsefulForBackup)
                    .GroupBy(c => GetColumnMergeKey(c), StringComparer.OrdinalIgnoreCase)
                    .Select(g => g.OrderByDescending(GetColumnScore).First())
                    .ToList();

            // A second pass then drops columns that are neither important nor used by any merged
            // item.
            baseList.Columns = FilterColumnsUsedByItemsOrImportant(
                baseList.Columns,
                baseList.Items
            );

            return baseList;
        }

        /// <summary>
        /// Folds one snapshot into target: nonblank text and a non-null ListProp overwrite,
        /// CreatedDateTime keeps the earliest value seen and LastModifiedDateTime the latest.
        /// Columns and items go through MergeColumns and MergeItems. A null target or source makes
        /// it a no-op.
        /// </summary>
        private void MergeSiteListInto(
            Microsoft.Graph.Models.List target,
            Microsoft.Graph.Models.List source,
            string sourceName,
            bool isLatestSnapshot,
            bool includeHistoricalItemsNotInLatestSnapshot)
        {
            if (target == null || source == null)
                return;

            if (!string.IsNullOrWhiteSpace(source.DisplayName))
                target.DisplayName = source.DisplayName;

            if (!string.IsNullOrWhiteSpace(source.Name))
                target.Name = source.Name;

            if (!string.IsNullOrWhiteSpace(source.WebUrl))
                target.WebUrl = source.WebUrl;

            if (source.ListProp != null)
                target.ListProp = source.ListProp;

            if (source.CreatedDateTime.HasValue &&
                (!target.CreatedDateTime.HasValue || source.CreatedDateTime < target.CreatedDateTime))
            {
                target.CreatedDateTime = source.CreatedDateTime;
            }

            if (source.LastModifiedDateTime.HasValue &&
                (!target.LastModifiedDateTime.HasValue || source.LastModifiedDateTime > target.LastModifiedDateTime))
            {
                target.LastModifiedDateTime = source.LastModifiedDateTime;
            }

            target.Columns = MergeColumns(target.Columns, source.Columns, sourceName);

            target.Items = MergeItems(
                target.Items,
                source.Items,
                sourceName,
                isLatestSnapshot,
                includeHistoricalItemsNotInLatestSnapshot
            );
        }

        /// <summary>
        /// Snapshots with neither timestamp get MinValue and therefore sort first, so any dated
        /// snapshot is preferred as latest.
        /// </summary>
        private DateTimeOffset GetListSortDate(Microsoft.Graph.Models.List list)
        {
            if (list == null)
                return DateTimeOffset.MinValue;

            if (list.LastModifiedDateTime.HasValue)
                return list.LastModifiedDateTime.Value;

            if (list.CreatedDateTime.HasValue)
                return list.CreatedDateTime.Value;

            return DateTimeOffset.MinValue;
        }

        /// <summary>
        /// Fetches a list's columns with an explicit field selection and keeps those that pass
        /// IsColumnUsefulForBackup, have a name, and are either important or named in the fields of
        /// the given items. Returns an empty list once retries are used up.
        /// </summary>
        public List<ColumnDefinition> GetListColumn(string siteID, string listID, List<ListItem> items)
        {
            var errorCount = 0;
            for (; errorCount < 2; errorCount++)
            {
                try
                {
                    var page = graph.Sites[siteID].Lists[listID].Columns.GetAsync(cfg =>
                    {
                        cfg.QueryParameters.Select = new[]
                        {
                            "id",
                            "name",
                            "displayName",
                            "description",
                            "required",
                            "indexed",
                            "enforceUniqueValues",
                            "readOnly",
                            "text",
                            "choice",
                            "number",
                            "dateTime",
                            "lookup",
                            "personOrGroup",
                            "boolean",
                            "currency",
                            "hyperlinkOrPicture",
                            "calculated",
                            "defaultValue"
                           };
                    }).Result;

                    var allUsefulColumns = page.Value.Where(IsColumnUsefulForBackup);

                    var usedFieldNames = GetUsedFieldNames(items);

                    var validColumns = allUsefulColumns
                        .Where(c =>
                            !string.IsNullOrEmpty(c.Name) &&
                            (
                                IsImportantColumn(c) ||
                                usedFieldNames.Contains(c.Name)
                            )
                        )
                        .ToList();

                    return validColumns;
                }
                catch (Exception err)
                {
                    _CatchError(err, ref errorCount, listID, ref graph);
                }
            }
            return new List<ColumnDefinition> { };
        }

        /// <summary>
        /// Runs the same column query without the item filter. CreateOrEditMergedListColumns
        /// compares local columns against this full set of useful site columns.
        /// </summary>
        private List<ColumnDefinition> GetAllUsefulListColumns(string siteID, string listID)
        {
            var errorCount = 0;
            for (; errorCount < 2; errorCount++)
            {
                try
                {
                    var page = graph.Sites[siteID].Lists[listID].Columns.GetAsync(cfg =>
                    {
                        cfg.QueryParameters.Select = new[]
                        {
                    "id",
                    "name",
                    "displayName",
                    "description",
                    "required",
                    "indexed",
                    "enforceUniqueValues",
                    "readOnly",
                    "text",
                    "choice",
                    "number",
                    "dateTime",
                    "lookup",
                    "personOrGroup",
                    "boolean",
                    "currency",
                    "hyperlinkOrPicture",
                    "calculated",
                    "defaultValue"
                  };
                    }).Result;

                    return page.Value
                        .Where(IsColumnUsefulForBackup)
                        .ToList();
                }
                catch (Exception err)
                {
                    _CatchError(err, ref errorCount, listID, ref graph);
                }
            }

            return new List<ColumnDefinition>();
        }

        /// <summary>
        /// A payload with no Id is posted as a new column; otherwise the column with that Id is
        /// patched. True means Graph returned a non-null column, and false follows when retries run
        /// out.
        /// </summary>
        public bool CreateOrEditListColumn(string siteID, string listID, ColumnDefinition payload)
        {
            var errorCount = 0;
            for (; errorCount < 2; errorCount++)
            {
                try
                {
                    if (payload.Id == null)
                        return graph.Sites[siteID].Lists[listID].Columns.PostAsync(payload).Result != null;

                    return graph.Sites[siteID].Lists[listID].Columns[payload.Id]
                        .PatchAsync(payload).Result != null;
                }
                catch (Exception err)
                {
                    _CatchError(err, ref errorCount, payload?.Name ?? listID, ref graph);
                }
            }
            return false;
        }

        /// <summary>
        /// Writes each merged column to the site list. A column is matched when either its Name or
        /// its DisplayName equals the local one, ignoring case. Unmatched columns are posted, and
        /// matched ones are patched only when HasColumnDifferences reports a change. The result is
        /// never Error: any caught exception, even one followed by a successful retry, turns the
        /// result into SomeWarnings.
        /// </summary>
        private ResultValue CreateOrEditMergedListColumns(string siteID, string listID, List<ColumnDefinition> columns)
        {
            if (columns == null || columns.Count == 0)
                return ResultValue.OK;

            var warning = false;

            // If this fetch fails it returns an empty list, and every local column is then posted
            // as new.
            var graphColumns = GetAllUsefulListColumns(siteID, listID);

            foreach (var localColumn in columns.Where(IsColumnUsefulForBackup))
            {
                var existingColumn = graphColumns.FirstOrDefault(c =>
                    string.Equals(c.Name, localColumn.Name, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(c.DisplayName, localColumn.DisplayName, StringComparison.OrdinalIgnoreCase));

                Microsoft.Graph.Models.ColumnDefinition payload = BuildCleanColumnPayload(localColumn);

                // Columns for which BuildCleanColumnPayload returns null are skipped without a
                // warning.
                if (payload == null) continue;

                for (int i = 0; i < 2; i++)
                {
                    try
                    {
                        if (existingColumn == null)
                        {
                            graph.Sites[siteID].Lists[listID].Columns
                                .PostAsync(payload)
                                .Wait();
                        }
                        else if (HasColumnDifferences(localColumn, existingColumn))
                        {
                            graph.Sites[siteID].Lists[listID].Columns[existingColumn.Id]
                                .PatchAsync(payload)
                                .Wait();
                        }

                        break;
                    }
                    catch (Exception err)
                    {
                        warning = true;
                        _CatchError(err, ref i, localColumn?.Name ?? listID, ref graph);
                    }
                }
            }

            return warning ? ResultValue.SomeWarnings : ResultValue.OK;
        }

        /// <summary>
        /// Builds a new list from current, sharing the column objects rather than cloning them, and
        /// adds incoming columns keyed by GetColumnMergeKey. A new key is appended as a deep clone,
        /// and an existing key is replaced only when IsBetterColumn says the incoming column scores
        /// higher. Null, not useful or keyless incoming columns are ignored.
        /// </summary>
        private List<ColumnDefinition> MergeColumns(
          List<ColumnDefinition> current,
          List<ColumnDefinition> incoming,
          string sourceName)
        {
            var result = current != null
                ? new List<ColumnDefinition>(current)
                : new List<ColumnDefinition>();

            if (incoming == null || incoming.Count == 0)
                return result;

            foreach (var incomingColumn in incoming)
            {
                if (incomingColumn == null)
                    continue;

                if (!IsColumnUsefulForBackup(incomingColumn))
                    continue;

                var incomingKey = GetColumnMergeKey(incomingColumn);

                if (string.IsNullOrWhiteSpace(incomingKey))
                    continue;

                // Keys are compared case-insensitively, so name:Title and name:title count as the
                // same column.
                var existingIndex = result.FindIndex(c =>
                    string.Equals(
                        GetColumnMergeKey(c),
                        incomingKey,
                        StringComparison.OrdinalIgnoreCase
                    )
                );

                if (existingIndex < 0)
                {
                    result.Add(DeepClone(incomingColumn));
                    continue;
                }

                var existingColumn = result[existingIndex];

                if (IsBetterColumn(incomingColumn, existingColumn))
                {
                    result[existingIndex] = DeepClone(incomingColumn);
                }
            }

            return result;
        }

        /// <summary>
        /// The prefix keeps the three sources of the key apart: a column named Status gets
        /// name:Status, while one with only the display name Status gets display:Status, and the
        /// two are not merged. Name takes priority over DisplayName, and DisplayName over Id.
        /// </summary>
        private string GetColumnMergeKey(ColumnDefinition column)
        {
            if (column == null)
                return "";

            if (!string.IsNullOrWhiteSpace(column.Name))
                return "name:" + column.Name;

            if (!string.IsNullOrWhiteSpace(column.DisplayName))
                return "display:" + column.DisplayName;

            if (!string.IsNullOrWhiteSpace(column.Id))
                return "id:" + column.Id;

            return "";
        }

        /// <summary>
        /// Requires a strictly higher GetColumnScore, so on equal scores the column already in the
        /// result stays. Because the base starts as a clone of the newest snapshot, its columns win
        /// ties against older snapshots.
        /// </summary>
        private bool IsBetterColumn(ColumnDefinition candidate, ColumnDefinition current)
        {
            if (candidate == null)
                return false;

            if (current == null)
                return true;

            return GetColumnScore(candidate) > GetColumnScore(current);
        }

    }
}
