/*
 * Backs up and restores SharePoint list columns, list items and site pages through Microsoft
 * Graph. Column definitions are filtered to writable, non-system ones, reduced to a comparable
 * payload, and scored by how much of the definition is filled in. List items are matched by a
 * prefixed key (GUID, then ID, then Graph Id, then hashes). When snapshots are merged, the newer
 * copy wins but keeps any field only the older copy fills. The merged items are then posted or
 * patched against what the list currently holds. Site pages are read with paging into a per-site
 * cache, saved as indented JSON, and restored by creating the page and then populating it. Graph
 * calls run inside two-pass retry loops whose counter goes to _CatchError by reference.
 */
using Aspose.Email.Mapi;
using Dorletia.OnedriveModule;
using Microsoft.Graph;
using Microsoft.Graph.Me.Messages.Item.Move;
using Microsoft.Graph.Models;
using Microsoft.Graph.Models.CallRecords;
using Microsoft.Graph.Sites.Item.Lists.Item.Columns;
using Microsoft.Graph.Sites.Item.Lists.Item.Items.Item.GetActivitiesByInterval;
using Microsoft.Graph.Sites.Item.Lists.Item.Operations;
using Microsoft.Graph.Sites.Item.Operations;
using Microsoft.Graph.Sites.Item.Pages.Item;
using Microsoft.Identity.Client;
using Microsoft.Kiota.Abstractions;
using Microsoft.Kiota.Abstractions.Extensions;
using Microsoft.Kiota.Abstractions.Serialization;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web;

namespace Dorletia
{
    public partial class GraphManager : APlatformManager
    {
        /// <summary>
        /// Returns a weight that grows with how much of the definition is populated, so two copies
        /// of the same column can be ranked; null scores 0. For example, a column with Id, Name,
        /// DisplayName, Required=true and a Choice facet holding 3 choices scores 1+1+5+3+4+(8+3) =
        /// 25. Type facets weigh more than flags, and Choice also adds one point per choice.
        /// </summary>
        private int GetColumnScore(ColumnDefinition column)
        {
            if (column == null)
            {
                return 0;
            }

            int score = 1; // colonna non nulla

            if (!String.IsNullOrWhiteSpace(column.Id))
            {
                score += 1;
            }

            if (!String.IsNullOrWhiteSpace(column.Name))
            {
                score += 5;
            }

            if (!String.IsNullOrWhiteSpace(column.DisplayName))
            {
                score += 3;
            }

            if (column.Required == true)
            {
                score += 4;
            }

            if (column.Indexed == true)
            {
                score += 3;
            }

            if (column.EnforceUniqueValues == true)
            {
                score += 3;
            }

            if (column.Text != null)
            {
                score += 5;
            }

            if (column.Choice != null)
            {
                // A Choice facet whose Choices list is null adds only the base 8.
                score += 8 + (column.Choice.Choices?.Count ?? 0);
            }

            if (column.Number != null)
            {
                score += 5;
            }

            if (column.DateTime != null)
            {
                score += 5;
            }

            if (column.Lookup != null)
            {
                score += 8;
            }

            if (column.PersonOrGroup != null)
            {
                score += 8;
            }

            if (column.Boolean != null)
            {
                score += 5;
            }

            if (column.Currency != null)
            {
                score += 5;
            }

            if (column.HyperlinkOrPicture != null)
            {
                score += 5;
            }

            if (column.Calculated != null)
            {
                score += 8;
            }

            if (column.DefaultValue != null)
            {
                score += 2;
            }

            return score;
        }

        /// <summary>
        /// Keeps only the user-settable parts of a definition, leaving out Id and any other
        /// server-assigned properties. This lets two copies of the same column be compared
        /// regardless of where they were read from. Returns null for null input or for any column
        /// that IsColumnUsefulForBackup rejects. The facet objects are assigned, not rebuilt, so
        /// the payload shares them with the source.
        /// </summary>
        private ColumnDefinition BuildCleanColumnPayload(ColumnDefinition source)
        {
            if (source == null || !IsColumnUsefulForBackup(source))
            {
                return null;
            }

            return new ColumnDefinition()
            {
                Name = source.Name,
                DisplayName = source.DisplayName,
                Description = source.Description,
                Required = source.Required,
                Indexed = source.Indexed,
                EnforceUniqueValues = source.EnforceUniqueValues,

                Text = source.Text,
                Choice = source.Choice,
                Number = source.Number,
                DateTime = source.DateTime,
                Lookup = source.Lookup,
                PersonOrGroup = source.PersonOrGroup,
                Boolean = source.Boolean,
                Currency = source.Currency,
                HyperlinkOrPicture = source.HyperlinkOrPicture,
                Calculated = source.Calculated,

                DefaultValue = source.DefaultValue
            };
        }

        /// <summary>
        /// Both sides go through the same cleaning before the JSON comparison, so differences only
        /// in Id or other dropped properties don't count as changes.
        /// </summary>
        private bool HasColumnDifferences(ColumnDefinition localColumn, ColumnDefinition remoteColumn)
        {
            ColumnDefinition localClean = BuildCleanColumnPayload(localColumn);
            ColumnDefinition remoteClean = BuildCleanColumnPayload(remoteColumn);

            return !ObjectEqualsAsJson(localClean, remoteClean);
        }

        /// <summary>
        /// Keeps a column only if it passes the backup filter and is either structurally important
        /// or named by a field with a non-empty value in at least one item. A null column list
        /// yields an empty list. For example, an optional text column "Notes" that every item
        /// leaves blank is dropped. A lookup column "Customer" is always kept, and would also match
        /// through "CustomerLookupId" in the used-name set.
        /// </summary>
        private List<ColumnDefinition> FilterColumnsUsedByItemsOrImportant(
            List<ColumnDefinition> columns,
            List<ListItem> items)
        {
            if (columns == null)
                return new List<ColumnDefinition>();

            // Built once, so the per-column check is a set lookup rather than a scan of all items.
            HashSet<string> usedFieldNames = GetUsedFieldNames(items);

            return columns
                .Where(c => IsColumnUsefulForBackup(c))
                .Where(c => IsImportantColumn(c) || (!String.IsNullOrWhiteSpace(c.Name) && usedFieldNames.Contains(c.Name)))
                .ToList();
        }
        /// <summary>
        /// Such columns are worth keeping even when no item fills them, because their configuration
        /// (required, indexed, unique, choices, lookup, people, formula, default) would otherwise
        /// be lost. Any one of these flags or facets is enough.
        /// </summary>
        private bool IsImportantColumn(ColumnDefinition c)
        {
            if (c == null)
                return false;

            // campi con configurazione SharePoint importante
            // questi vanno tenuti anche se nel content non compaiono perché vuoti
            if (c.Required == true) return true;
            if (c.Indexed == true) return true;
            if (c.EnforceUniqueValues == true) return true;
            if (c.Choice != null) return true;
            if (c.Lookup != null) return true;
            if (c.PersonOrGroup != null) return true;
            if (c.Calculated != null) return true;
            if (c.DefaultValue != null) return true;

            return false;
        }

        /// <summary>
        /// Requests items with their fields expanded, then follows OdataNextLink until it is empty,
        /// adding each page's values to one list. An empty list means the list has no items. Null
        /// means both attempts failed; CreateOrEditMergedListItems treats null as an error.
        /// </summary>
        public List<ListItem> GetSiteListItems(string siteID, string listID)
        {
            // The counter is passed to _CatchError by reference, so the handler can change how
            // many attempts remain.
            for (int retries = 0; retries < 2; retries++)
            {
                try
                {
                    var response = graph.Sites[siteID].Lists[listID].Items
                        .GetAsync(requestConfiguration =>
                        {
                            requestConfiguration.QueryParameters.Expand = new[] { "fields" };
                        }).Result;

                    List<ListItem> items = new List<ListItem>();
                    while (response != null)
                    {
                        if (response.Value != null)
                            items.AddRange(response.Value);
                        if (String.IsNullOrEmpty(response.OdataNextLink))
                            break;
                        // The next-link URL already carries the original query, so the expand of
                        // fields isn't set again here.
                        response = graph.Sites[siteID].Lists[listID].Items
                            .WithUrl(response.OdataNextLink).GetAsync().Result;
                    }

                    return items;
                }
                catch (Exception ex)
                {
                    _CatchError(ex, ref retries, listID, ref graph);
                }
            }

            return null;
        }

        /// <summary>
        /// Sends only the cleaned fields, so system columns and blank values are never written. A
        /// null Id means a new item and is posted; otherwise the item with that Id is patched.
        /// Returns true when Graph returns an item, and false after two failed attempts.
        /// </summary>
        public bool CreateOrEditListItem(string siteID, string listID, ListItem newItem)
        {
            for (int retries = 0; retries < 2; retries++)
            {
                try
                {
                    ListItem cleanItem = BuildCleanListItemPayload(newItem);

                    if (newItem.Id == null)
                    {
                        return graph.Sites[siteID].Lists[listID].Items.PostAsync(cleanItem).Result != null;
                    }
                    else
                    {
                        return graph.Sites[siteID].Lists[listID].Items[newItem.Id].PatchAsync(cleanItem).Result != null;
                    }
                }
                catch (Exception ex)
                {
                    _CatchError(ex, ref retries, newItem?.Id ?? listID, ref graph);
                }
            }

            return false;
        }
        /// <summary>
        /// Reads the list's current items once, then for each merged item finds the remote item
        /// with the same merge key. When there is no match the item is posted; when there is a
        /// match it is patched only if the cleaned fields differ. Returns OK for null or empty
        /// input and Error if the remote read fails. It returns SomeWarnings if any attempt threw,
        /// even when a retry later succeeded.
        /// </summary>
        private ResultValue CreateOrEditMergedListItems(string siteID, string listID, List<ListItem> items)
        {
            if (items == null || items.Count == 0)
                return ResultValue.OK;

            bool hasErrors = false;

            // Leggo gli item SharePoint attuali per fare merge/update sugli item esistenti.
            // Se un item era stato cancellato online, qui viene ricreato con una nuova ID SharePoint.
            List<ListItem> remoteItems = GetSiteListItems(siteID, listID);
            if (remoteItems == null)
                return ResultValue.Error;

            foreach (ListItem mergedItem in items)
            {
                ListItem remoteItem = FindMatchingListItem(remoteItems, mergedItem);
                ListItem payload = BuildCleanListItemPayload(mergedItem);

                // After dropping system and blank fields nothing is left to write, so the item is
                // skipped rather than posting an empty item.
                if (payload?.Fields?.AdditionalData == null || payload.Fields.AdditionalData.Count == 0)
                    continue;

                for (int retries = 0; retries < 2; retries++)
                {
                    try
                    {
                        if (remoteItem == null)
                        {
                            graph.Sites[siteID]
                                 .Lists[listID]
                                 .Items
                                 .PostAsync(payload)
                                 .Wait();
                        }
                        else
                        {
                            // Comparing cleaned fields keeps values like Modified or Editor from
                            // triggering a patch when the user data is unchanged.
                            bool hasMeaningfulDifferences = HasListItemFieldDifferences(mergedItem, remoteItem);

                            if (hasMeaningfulDifferences)
                            {
                                graph.Sites[siteID]
                                     .Lists[listID]
                                     .Items[remoteItem.Id]
                                     .PatchAsync(payload)
                                     .Wait();
                            }
                        }

                        // Leaves the retry loop after a post, a patch, or a decision that nothing
                        // needs writing.
                        break;
                    }
                    catch (Exception ex)
                    {
                        // Any exception marks the whole run as SomeWarnings, whatever the outcome
                        // of the retry.
                        hasErrors = true;
                        _CatchError(ex, ref retries, remoteItem?.Id ?? listID, ref graph);
                    }
                }
            }

            return hasErrors ? ResultValue.SomeWarnings : ResultValue.OK;
        }
        // Unisce due versioni dello stesso elemento di lista.
        private List<ListItem> MergeItems(
            List<ListItem> current,
            List<ListItem> incoming,
            string sourceName,
            bool isLatestSnapshot,
            bool includeHistoricalItemsNotInLatestSnapshot)
        {
            // The result starts as a new list holding the same item references as current, so
            // adding to it leaves the caller's list alone. Each incoming item is keyed with
            // GetItemMergeKey; items with a blank key are ignored. A match is replaced by the
            // field-merged copy. An unmatched item is added as a clone only when this is the
            // latest snapshot or historical extras are requested.
            List<ListItem> result = current != null
                ? new List<ListItem>(current)
                : new List<ListItem>();

            if (incoming == null || incoming.Count == 0)
                return result;

            foreach (ListItem incomingItem in incoming)
            {
                if (incomingItem == null)
                    continue;

                string incomingKey = GetItemMergeKey(incomingItem);

                if (String.IsNullOrWhiteSpace(incomingKey))
                    continue;

                // Keys are compared case-insensitively and only the first match is taken, so
                // duplicates already in the result never receive incoming data.
                int existingIndex = result.FindIndex(i =>
                    String.Equals(
                        GetItemMergeKey(i),
                        incomingKey,
                        StringComparison.OrdinalIgnoreCase
                    )
                );

                // For example, merging an older backup with isLatestSnapshot=false and
                // includeHistoricalItemsNotInLatestSnapshot=false drops an item that is no longer
                // in the latest snapshot.
                if (existingIndex < 0)
                {
                    // Caso importante:
                    // se l'item non esiste nello snapshot più recente e lo stiamo unendo da un backup storico,
                    // lo scartiamo, a meno che non sia richiesto esplicitamente di includerlo.
                    if (isLatestSnapshot || includeHistoricalItemsNotInLatestSnapshot)
                        result.Add(DeepClone(incomingItem));

                    continue;
                }

                ListItem existingItem = result[existingIndex];

                result[existingIndex] = MergeListItemFields(existingItem, incomingItem);
            }

            return result;
        }
        // Unisce gli AdditionalData di due ListItem valutando quale copia è più recente.
        // Le colonne che esistono solo in una delle due versioni vengono preservate.
        private ListItem MergeListItemFields(ListItem current, ListItem incoming)
        {
            // A null current yields a clone of incoming, while a null incoming returns current
            // itself without cloning.
            if (current == null)
                return DeepClone(incoming);

            if (incoming == null)
                return current;

            // Each date is LastModifiedDateTime, else CreatedDateTime, else MinValue, so an
            // undated copy loses to any dated one.
            DateTimeOffset currentDate = GetItemSortDate(current);
            DateTimeOffset incomingDate = GetItemSortDate(incoming);

            ListItem winner;
            ListItem loser;

            // Ties go to incoming, including when neither copy has a date. For example, current
            // modified at 10:00 and incoming at 09:00 makes current the winner. Incoming then only
            // fills fields that current lacks or leaves blank.
            if (incomingDate >= currentDate)
            {
                // The winner is cloned so that filling in its fields below doesn't change the
                // objects held in the caller's lists.
                winner = DeepClone(incoming);
                loser = current;
            }
            else
            {
                winner = DeepClone(current);
                loser = incoming;
            }

            if (winner.Fields == null)
                winner.Fields = new FieldValueSet();

            if (winner.Fields.AdditionalData == null)
                winner.Fields.AdditionalData = new Dictionary<string, object>();

            if (loser.Fields?.AdditionalData != null)
            {
                foreach (var field in loser.Fields.AdditionalData)
                {
                    if (String.IsNullOrWhiteSpace(field.Key))
                        continue;

                    bool winnerHasField = winner.Fields.AdditionalData.ContainsKey(field.Key);
                    // "Empty" means null or a blank string only, so a loser value never overwrites
                    // a winner's 0 or false.
                    bool winnerFieldIsEmpty = winnerHasField && IsEmptyFieldValue(winner.Fields.AdditionalData[field.Key]);

                    // Campo non presente o vuoto nella versione più recente: lo aggiungiamo dalla versione loser.
                    // Così non perdiamo colonne custom quando uniamo schemi/versioni diverse.
                    if (!winnerHasField || winnerFieldIsEmpty)
                        winner.Fields.AdditionalData[field.Key] = field.Value;
                }
            }

            return winner;
        }

        /// <summary>
        /// Builds a new item holding only fields, with no Id or dates. It copies every non-blank
        /// key that IsFieldUsefulForRestore accepts. The dictionary ignores case, so keys that
        /// differ only in case collapse into one entry and the later one kept. A null source gives
        /// null, and a source without fields gives an item with an empty field set.
        /// </summary>
        private ListItem BuildCleanListItemPayload(ListItem source)
        {
            if (source == null)
                return null;

            Dictionary<string, object> cleanFields = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

            if (source.Fields?.AdditionalData != null)
            {
                foreach (var field in source.Fields.AdditionalData)
                {
                    if (String.IsNullOrWhiteSpace(field.Key))
                        continue;

                    if (!IsFieldUsefulForRestore(field.Key, field.Value))
                        continue;

                    cleanFields[field.Key] = field.Value;
                }
            }

            return new ListItem
            {
                Fields = new FieldValueSet
                {
                    AdditionalData = cleanFields
                }
            };
        }
       /// <summary>
       /// Uses the same key as MergeItems and returns the first remote item that matches. A local
       /// item with no usable key gets null and is therefore posted as a new item.
       /// </summary>
       private ListItem FindMatchingListItem(List<ListItem> remoteItems, ListItem localItem)
        {
            if (remoteItems == null || localItem == null)
                return null;

            string localKey = GetItemMergeKey(localItem);

            if (String.IsNullOrWhiteSpace(localKey))
                return null;

            return remoteItems.FirstOrDefault(i =>
                String.Equals(
                    GetItemMergeKey(i),
                    localKey,
                    StringComparison.OrdinalIgnoreCase
                )
            );
        }
        /// <summary>
        /// Tries identifiers from most to least stable and prefixes each by its kind, so values
        /// from different sources never match each other. For example, fields {"ID": 7} with no
        /// GUID give "field-id:7". A Graph Id "7" alone gives "id:7", which doesn't match that. An
        /// item with only Title "Alpha" gets "title-hash:" plus its hash. An empty string means no
        /// key, and callers then skip the item or treat it as new.
        /// </summary>
        private string GetItemMergeKey(ListItem item)
        {
            if (item == null)
                return "";

            // GUID è la chiave migliore in assoluto perché è stabile anche cambiando libreria/lista
            object guid = GetFieldValue(item, "GUID");

            if (guid != null && !String.IsNullOrWhiteSpace(guid.ToString()))
                return "guid:" + guid.ToString();

            // ID SharePoint interno: utile dentro la stessa lista
            object itemId = GetFieldValue(item, "ID");

            // Unlike GUID and Title, any non-null ID is used, even one whose text is blank.
            if (itemId != null)
                return "field-id:" + itemId.ToString();

            // Id Graph: ID SharePoint numerico come stringa
            if (!String.IsNullOrWhiteSpace(item.Id))
                return "id:" + item.Id;

            // Title come fallback quando GUID e ID mancano
            object title = GetFieldValue(item, "Title");

            if (title != null && !String.IsNullOrWhiteSpace(title.ToString()))
                return "title-hash:" + GetStableHash(title.ToString());

            // Ultimo fallback: hash dei campi custom
            string fieldHash = NormalizeObjectForCompare(item.Fields?.AdditionalData);

            if (!String.IsNullOrWhiteSpace(fieldHash))
                return "fields-hash:" + GetStableHash(fieldHash);

            return "";
        }
        /// <summary>
        /// Looks the name up with the dictionary's own comparer. Returns null when the item has no
        /// fields or no such key, and also when the stored value is itself null.
        /// </summary>
        private object GetFieldValue(ListItem item, string fieldName)
        {
            if (item?.Fields?.AdditionalData == null)
                return null;

            if (item.Fields.AdditionalData.TryGetValue(fieldName, out object value))
                return value;

            return null;
        }
        /// <summary>
        /// Undated items get MinValue, so in MergeListItemFields they win only against another
        /// undated copy, and only as the incoming side.
        /// </summary>
        private DateTimeOffset GetItemSortDate(ListItem item)
        {
            if (item == null)
                return DateTimeOffset.MinValue;

            if (item.LastModifiedDateTime.HasValue)
                return item.LastModifiedDateTime.Value;

            if (item.CreatedDateTime.HasValue)
                return item.CreatedDateTime.Value;

            return DateTimeOffset.MinValue;
        }
        /// <summary>
        /// Only the cleaned field dictionaries are compared, so Id, timestamps and system columns
        /// never count as differences.
        /// </summary>
        private bool HasListItemFieldDifferences(ListItem localItem, ListItem remoteItem)
        {
            ListItem localClean = BuildCleanListItemPayload(localItem);
            ListItem remoteClean = BuildCleanListItemPayload(remoteItem);

            var lfields = localClean?.Fields?.AdditionalData;
            var rfields = remoteClean?.Fields?.AdditionalData;
            return !ObjectEqualsAsJson(lfields, rfields);
        }

        /// <summary>
        /// Rejects blank names, the listed system or computed columns (compared ignoring case), and
        /// blank values. What passes is what may be written back to a list.
        /// </summary>
        private bool IsFieldUsefulForRestore(string fieldName, object value)
        {
            if (String.IsNullOrWhiteSpace(fieldName))
                return false;

            string[] internalOrSystemFields =
            {
                "ID",
                "GUID",
                "ContentType",
                "Created",
                "Modified",
                "Author",
                "Editor",
                "Attachments",
                "Edit",
                "LinkTitle",
                "LinkTitleNoMenu",
                "DocIcon",
                "ItemChildCount",
                "FolderChildCount",
                "_UIVersionString",
                "AppAuthor",
                "AppEditor",
                "FileRef",
                "FileDirRef",
                "FileLeafRef",
                "FileSystemObjectType",
                "ServerUrl",
                "EncodedAbsUrl"
            };

            if (internalOrSystemFields.Contains(fieldName, StringComparer.OrdinalIgnoreCase))
                return false;

            // Scartiamo campi vuoti, così non vengono forzati
            // valori null/stringhe vuote nelle colonne.
            return !IsEmptyFieldValue(value);
        }

        /// <summary>
        /// Only null and whitespace-only strings count as empty; numbers, booleans and collections
        /// always count as values, even 0, false or an empty list.
        /// </summary>
        private bool IsEmptyFieldValue(object value)
        {
            if (value == null)
                return true;

            if (value is string s)
                return String.IsNullOrWhiteSpace(s);

            return false;
        }

        /// <summary>
        /// Collects, ignoring case, the keys that hold a non-empty value in any item. A null list
        /// gives an empty set.
        /// </summary>
        private HashSet<string> GetUsedFieldNames(List<ListItem> items)
        {
            HashSet<string> fieldNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            if (items == null)
                return fieldNames;

            foreach (ListItem item in items)
            {
                if (item.Fields?.AdditionalData != null)
                {
                    foreach (var field in item.Fields.AdditionalData)
                    {
                        if (String.IsNullOrWhiteSpace(field.Key))
                            continue;

                        if (IsEmptyFieldValue(field.Value))
                            continue;

                        fieldNames.Add(field.Key);

                        // Lookup values appear in item fields under a "LookupId" suffix, while the
                        // column definition uses the bare name. Adding the bare name lets the
                        // lookup column count as used.
                        if (field.Key.EndsWith("LookupId", StringComparison.OrdinalIgnoreCase))
                        {
                            // For example, "CustomerLookupId" also adds "Customer".
                            string rootFieldName = field.Key.Substring(0, field.Key.Length - "LookupId".Length);
                            fieldNames.Add(rootFieldName);
                        }
                    }
                }
            }

            return fieldNames;
        }

        /// <summary>
        /// Rejects null and read-only columns, blank internal names, the listed system internal
        /// names, and the listed display names (all compared ignoring case). A null DisplayName
        /// becomes "", which is in the display list, so a column without a display name is also
        /// rejected.
        /// </summary>
        private bool IsColumnUsefulForBackup(ColumnDefinition c)
        {
            if (c == null)
                return false;

            string name = c.Name ?? "";
            string display = c.DisplayName ?? "";

            if (c.ReadOnly == true)
                return false;

            if (String.IsNullOrWhiteSpace(name))
                return false;

            string[] blockedInternalNames =
            {
                "",
                "ContentType",
                "Attachments",
                "Edit",
                "LinkTitle",
                "LinkTitleNoMenu",
                "DocIcon",
                "ItemChildCount",
                "FolderChildCount",
                "_UIVersionString",
                "AppAuthor",
                "AppEditor",

                // Campi sistema: non vanno mai nel backup del custom schema.
                "Created",
                "Modified",
                "Author",
                "Editor",
                "ID",
                "GUID",
                "FileRef",
                "FileDirRef",
                "FileLeafRef",
                "FileSystemObjectType",
                "ServerUrl",
                "EncodedAbsUrl"
            };

            if (blockedInternalNames.Contains(name, StringComparer.OrdinalIgnoreCase))
                return false;

            string[] blockedDisplayNames =
            {
                "",
                "Created",
                "Modified",
                "Created By",
                "Modified By",
                "ID",
                "Content Type"
            };

            if (blockedDisplayNames.Contains(display, StringComparer.OrdinalIgnoreCase))
                return false;

            return true;
        }
        /// <summary>
        /// Copies by a Newtonsoft JSON round trip, so the clone shares no references with the
        /// source. Null properties and properties at their type default are left out of the JSON,
        /// and reference loops are cut rather than throwing. Null input returns default(T).
        /// </summary>
        private T DeepClone<T>(T obj)
        {
            if (obj == null)
                return default(T);

            var settings = new JsonSerializerSettings
            {
                NullValueHandling = NullValueHandling.Ignore,
                DefaultValueHandling = DefaultValueHandling.Ignore,
                ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
                Formatting = Newtonsoft.Json.Formatting.None
            };

            string json = JsonConvert.SerializeObject(obj, settings);
            return JsonConvert.DeserializeObject<T>(json);
        }
        /// <summary>
        /// Returns the cached list when the site has one. Otherwise it requests the first page with
        /// the listed properties and the canvas layout and web parts expanded, then lets a
        /// PageIterator follow the remaining pages, adding each page to the result. Only a
        /// completed run is cached. After the attempts run out an empty list is returned, and that
        /// empty list is not cached.
        /// </summary>
        public async Task< List<SitePage> > GetSitePages(string siteID)
        {
            if(siteID_pages.ContainsKey(siteID))
            {
                return siteID_pages[siteID];
            }
            int retries = 0;
            while (retries < 2)
            {
                SitePageCollectionResponse? pages = null;
                PageIterator<SitePage, SitePageCollectionResponse> pagedIterator;
                try
                {
                    List<SitePage> result = new List<SitePage>();
                    try
                    {
                        pages =
    await graph.Sites[siteID].Pages.GraphSitePage
        .GetAsync(cfg => {
            // Proprietà principali per ogni pagina
            cfg.QueryParameters.Select = new[]
            {
                "id","name","title","webUrl","pageLayout",
                "promotionKind","titleArea","createdDateTime","lastModifiedDateTime"
            };
            // Proprietà composte incluse direttamente nella collection page
            cfg.QueryParameters.Expand = new[] { "canvasLayout", "webParts" };
        });


                        // A null first response returns an empty list without caching it, so a
                        // later call tries again.
                        if (pages == null) return result;

                        // L'iterator raccoglie tutte le pagine di tutti i blocchi
                        pagedIterator = PageIterator<SitePage, SitePageCollectionResponse>
        .CreatePageIterator(graph, pages,
            (sitePage) => { result.Add(sitePage); return true; }
        );

                        // Esegui l'iterazione
                        while (pagedIterator.State != PagingState.Complete)
                        {
                            try
                            {
                                pagedIterator.ResumeAsync().Wait();
                            }
                            catch (Exception ex)
                            {
                            }
                        }

                        // Later calls for this site return this same list instance until
                        // InvalidateSitePagesCache removes it.
                        siteID_pages[siteID] = result;
                        return result;
                    }
                    catch (Exception ex)
                    {
                        // Rethrowing hands the error to the outer catch, which runs the retry
                        // handling.
                        throw;
                    }
                }
                catch (Exception ex)
                {

                    _CatchError(ex, ref retries, "", ref graph);
                }
                // The counter advances here, and _CatchError can also change it through the
                // reference.
                retries++;
            }

            return new List<SitePage>();
        }

        /// <summary>
        /// Removing the entry makes the next GetSitePages call for this site read from Graph again.
        /// </summary>
        private void InvalidateSitePagesCache(string siteID)
        {
            siteID_pages.Remove(siteID);
        }

        /// <summary>
        /// Writes the page as indented JSON to sitePath/Pages/&lt;Id&gt;.json, creating the folder
        /// if needed. For example, Id "abc" gives sitePath/Pages/abc.json. Null properties are
        /// omitted and reference loops are cut, matching what CreateOrEditSitePage_fromPath reads
        /// back.
        /// </summary>
        public void SavePage(SitePage sitePage, string sitePath)
        {
            for (int i = 0; i < 2; i++)
            {
                try
                {
                    string filepath = Path.Combine(sitePath, "Pages", sitePage.Id + ".json");
                    System.IO.Directory.CreateDirectory(Path.GetDirectoryName(filepath));
                    System.IO.File.WriteAllText(filepath, JsonConvert.SerializeObject(sitePage, new JsonSerializerSettings()
                    {
                        Formatting = Newtonsoft.Json.Formatting.Indented,
                        ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
                        NullValueHandling = NullValueHandling.Ignore
                    }));
                }
                catch (Exception ex)
                {
                    _CatchError(ex, ref i, "", ref graph);
                }
            }
        }

        /// <summary>
        /// Reads one saved page file, deserializes it, and passes it to the two-argument overload,
        /// which creates the page and then populates it.
        /// </summary>
        public SitePage? CreateOrEditSitePage_fromPath(string siteID, string sitePageJsonPath)
        {
            string json = System.IO.File.ReadAllText(sitePageJsonPath);

            SitePage sitePage = JsonConvert.DeserializeObject<SitePage>(json);
            return CreateOrEditSitePage(siteID, sitePage);
        }
        /// <summary>
        /// Combines several saved JSON files into one page, creates or updates it, then populates
        /// it. Returns Error when no page could be built, creation fails, or an exception is
        /// thrown. Returns SomeWarnings when either step warned, and otherwise the populate result.
        /// Unlike the other methods there is no retry loop; the counter starts at 1 and goes to
        /// _CatchError only for its handling.
        /// </summary>
        public ResultValue CreateOrEditSitePage_fromPaths(string siteID, IEnumerable<string> sitePageJsonPaths)
        {
            int retries = 1;
            try
            {
                        SitePage? mostCompletePage = BuildMostCompleteSitePageFromJsonFiles(sitePageJsonPaths);
                        if (mostCompletePage == null)
                            return ResultValue.Error;

                        var created = _createOrEditPage(siteID, mostCompletePage);
                        ResultValue createRes = created.Item1;
                        SitePage? page = created.Item2;

                        if (createRes == ResultValue.Error || page == null)
                            return ResultValue.Error;

                        var populated = _populatePage(siteID, mostCompletePage, page);
                        ResultValue populateRes = populated.Item1;
                        SitePage? result = populated.Item2;

                        if (createRes == ResultValue.SomeWarnings || populateRes == ResultValue.SomeWarnings)
                            return ResultValue.SomeWarnings;

                        return populateRes;
                    
            }
            catch (Exception ex)
            {
                _CatchError(ex, ref retries, "", ref graph);
                return ResultValue.Error;
            }
        }
        /// <summary>
        /// Posts a new page when pageID is null or empty, otherwise patches that page. Returns the
        /// page Graph sends back, or null after two failed attempts.
        /// </summary>
        public SitePage? CreateOrEditSitePage(string? siteID,
            string? pageID,
            SitePage payload)
        {
            for (int retries = 0; retries < 2; retries++)
            {
                try
                {
                    SitePage? page = (SitePage)(pageID.IsNullOrEmpty() ?
                        graph.Sites[siteID].Pages
                        .PostAsync(payload).Result :
                        graph.Sites[siteID].Pages[pageID]
                        .PatchAsync(payload).Result);

                    return page;
                }
                catch (Exception ex)
                {
                    _CatchError(ex, ref retries, "", ref graph);
                }
            }

            return null;
        }

        /// <summary>
        /// Crea o aggiorna una pagina SharePoint e la popola con il contenuto della pagina locale.
        /// </summary>
        public SitePage? CreateOrEditSitePage(
            string? siteID,
            SitePage localPage)
        {
            // 1) Crea struttura base
            var created = _createOrEditPage(siteID, localPage);
            ResultValue createRes = created.Item1;
            SitePage? page = created.Item2;

            // Only an outright Error stops here, returning whatever the create step produced;
            // SomeWarnings from the create step still goes on to population.
            if (createRes == ResultValue.Error)
                return page;

            // 2) Riempi la pagina
            var populated = _populatePage(siteID, localPage, page);
            ResultValue populateRes = populated.Item1;
            SitePage? result = populated.Item2;

            // Only the populated page is returned and both result codes are dropped, so callers
            // can't see warnings from either step.
            return result;
        }

    }
}
