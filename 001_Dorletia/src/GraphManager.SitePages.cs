/*
 * Creates and updates SharePoint site pages, their web parts, site columns and content types
 * through the Microsoft Graph client held in graph, blocking on each async call with .Result. Page
 * and web part writes rebuild a payload that carries only selected fields, then POST when no
 * matching remote object is found and PATCH otherwise. Page and web part writes, plus the column
 * and content type calls, run in a two-round loop whose exceptions go to _CatchError, which gets
 * the loop counter and the client by reference. _createOrEditPage writes the page shell, and
 * _populatePage then sends its canvas layout and each web part through CreateOrEditWebPart. A
 * separate path merges several saved JSON copies of one page into one SitePage, oldest first,
 * keeping the higher-scored canvas layout and web parts.
 */
using Dorletia.OnedriveModule;
using Microsoft.Graph;
using Microsoft.Graph.Models;
using Microsoft.Graph.Sites.Item.Pages.Item.GraphSitePage.WebParts.Item;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Dorletia
{
    public partial class GraphManager : OnedriveModule.APlatformManager
    {
        /// <summary>
        /// Writes the page shell for localPage and returns the page Graph sends back, or the
        /// existing remote page untouched when nothing differs. Web parts are never part of this
        /// payload; they are sent later, one by one.
        /// </summary>
        private (ResultValue, SitePage) _createOrEditPage(string siteID, SitePage localPage)
        {
            BaseSitePage newpage = null;
            // The remote page is matched by Id or by file name, so a local copy whose Id differs
            // from the site's can still be found by name.
            var remotePage = FindSitePage(siteID, localPage.Id, localPage.Name);

            if (remotePage != null)
            {
                // The comparison includes the canvas layout, so a layout-only change still counts
                // as a difference and triggers a write.
                bool hasDifferences = HasSitePagePayloadDifferences(localPage, remotePage, true);

                if (!hasDifferences)
                {
                    // No request is sent here, and the site pages cache is left as it was.
                    return (ResultValue.OK, remotePage);
                }
            }

            // The first attempt sends the canvas layout; the fallback below resends without it.
            var pageToSave = BuildCleanSitePagePayload(localPage, true);

            // Runs two rounds unless _CatchError changes i through its ref parameter.
            for (int i = 0; i < 2; i++)
            {
                try
                {
                    try
                    {
                        // A remote page without an Id cannot be addressed by Pages[id], so it is
                        // created again by POST.
                        if (remotePage == null || remotePage.Id == null)
                        {
                            newpage = graph.Sites[siteID].Pages
                                .PostAsync(pageToSave)
                                .Result;
                        }
                        else
                        {
                            newpage = graph.Sites[siteID].Pages[remotePage.Id]
                                .PatchAsync(pageToSave)
                                .Result;
                        }

                        // Called after every successful write, whether POST or PATCH.
                        InvalidateSitePagesCache(siteID);

                        return (ResultValue.OK, (SitePage)newpage);
                    }
                    catch (Exception ex)
                    {
                        // After reporting the error, the same round retries at once with a payload
                        // that has no canvas layout. Because pageToSave is reassigned here, a
                        // second loop round also starts with the payload without a canvas layout.
                        _CatchError(ex, ref i, (localPage.Name ?? localPage.Id), ref graph);

                        pageToSave = BuildCleanSitePagePayload(localPage, false);

                        if (remotePage == null)
                            newpage = graph.Sites[siteID].Pages.PostAsync(pageToSave).Result;
                        else
                            newpage = graph.Sites[siteID].Pages[remotePage.Id]
                                .PatchAsync(pageToSave)
                                .Result;

                        InvalidateSitePagesCache(siteID);

                        return (ResultValue.OK, (SitePage)newpage);
                    }
                }
                catch (Exception retryEx)
                {
                    // Reached when the layout-free retry also throws; the loop then goes on to its
                    // next round, if any.
                    _CatchError(retryEx, ref i, (localPage.Name ?? localPage.Id), ref graph);
                }
            }

            // Only reached when every round failed.
            return (ResultValue.Error, null);
        }
        /// <summary>
        /// Brings an existing remote page up to date with localPage: first its canvas layout, then
        /// each local web part. The per-step results are combined by Utils.GetAverageResult. The
        /// returned page is remotePage as passed in, not the one returned by the PATCH.
        /// </summary>
        private (ResultValue, SitePage) _populatePage(string siteID, SitePage localPage, SitePage remotePage)
        {
            SitePage patchPageObj;
            BaseSitePage newpage = null;
            List<ResultValue> results = new List<ResultValue>();

            // Only the layout is patched here, together with the OData type, so title, name and
            // other fields on the remote page are left as they are.
            if (localPage.CanvasLayout != remotePage.CanvasLayout)
            {
                for (int i = 0; i < 2; i++)
                {
                    try
                    {
                        patchPageObj = new SitePage()
                        {
                            OdataType = "#microsoft.graph.sitePage",
                            CanvasLayout = localPage.CanvasLayout
                        };

                        newpage = graph.Sites[siteID].Pages[remotePage.Id].PatchAsync(patchPageObj).Result;
                        results.Add(ResultValue.OK);

                        InvalidateSitePagesCache(siteID);
                    }
                    catch (Exception ex)
                    {
                        _CatchError(ex, ref i, "", ref graph);
                        continue;
                    }

                    // Leaves the retry loop after the first successful PATCH; a failed attempt
                    // skips this through continue.
                    break;
                }

                // newpage stays null only when no PATCH returned a page, and that adds a warning
                // instead of an error.
                if (newpage == null)
                    results.Add(ResultValue.SomeWarnings);
            }

            if (localPage.WebParts != null)
            {
                // Each web part is sent on its own, so one failing part adds a SomeWarnings entry
                // and the rest are still tried.
                foreach (WebPart webpart in localPage.WebParts)
                {
                    bool done = CreateOrEditWebPart(siteID, remotePage, webpart);

                    if (done)
                        results.Add(ResultValue.OK);
                    else
                        results.Add(ResultValue.SomeWarnings);
                }
            }

            return (OnedriveModule.Utils.GetAverageResult(results.ToArray()), remotePage);
        }

        /// <summary>
        /// Tells whether the page fields this code writes differ between the two pages. Both sides
        /// first pass through BuildCleanSitePagePayload, so they are normalized the same way. For
        /// example, names "home" and "Home.aspx" compare equal, and a MicrosoftReserved layout on
        /// either side becomes null. Two null pages count as equal; a single null page counts as
        /// different.
        /// </summary>
        private bool HasSitePagePayloadDifferences(SitePage localPage, SitePage remotePage, bool includeCanvasLayout)
        {
            if (localPage == null && remotePage == null)
                return false;

            if (localPage == null || remotePage == null)
                return true;

            SitePage localClean = BuildCleanSitePagePayload(localPage, includeCanvasLayout);
            SitePage remoteClean = BuildCleanSitePagePayload(remotePage, includeCanvasLayout);

            if (!StringEquals(EnsureAspxFileName(localClean.Name), EnsureAspxFileName(remoteClean.Name)))
                return true;

            if (!StringEquals(localClean.Title, remoteClean.Title))
                return true;

            // Layout, title area and canvas layout are compared through ObjectEqualsAsJson instead
            // of by reference.
            if (!ObjectEqualsAsJson(localClean.PageLayout, remoteClean.PageLayout))
                return true;

            if (!ObjectEqualsAsJson(localClean.TitleArea, remoteClean.TitleArea))
                return true;

            if (includeCanvasLayout && !ObjectEqualsAsJson(localClean.CanvasLayout, remoteClean.CanvasLayout))
                return true;

            return false;
        }

        /// <summary>
        /// Null and empty strings count as equal, and case is ignored: "News" equals "NEWS".
        /// </summary>
        private bool StringEquals(string a, string b)
        {
            return string.Equals(a ?? "", b ?? "", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Adds the .aspx extension when it is missing, for example "home" becomes "home.aspx",
        /// while "Home.ASPX" stays as it is. Null, empty or whitespace names are returned
        /// unchanged.
        /// </summary>
        private string EnsureAspxFileName(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
                return name;

            if (!name.EndsWith(".aspx", StringComparison.OrdinalIgnoreCase))
                return name + ".aspx";

            return name;
        }

        /// <summary>
        /// Builds a new SitePage with only the fields sent on create or update. The TitleArea
        /// object is assigned, not rebuilt.
        /// </summary>
        private SitePage BuildCleanSitePagePayload(SitePage savedSitePage, bool includeCanvasLayout)
        {
            SitePage cleanPage = new SitePage
            {
                OdataType = "#microsoft.graph.sitePage",
                Name = EnsureAspxFileName(savedSitePage.Name),
                Title = savedSitePage.Title,
                PageLayout = savedSitePage.PageLayout == PageLayoutType.MicrosoftReserved ? null : savedSitePage.PageLayout,
                TitleArea = savedSitePage.TitleArea
                // Non mettere Visibility
                // Non mettere PromotionKind
                // Non mettere Id
                // Non mettere CreatedDateTime
                // Non mettere LastModifiedDateTime
                // Non mettere WebUrl
                // Non mettere EmailSender
                // Non mettere WebParts in creazione
            };

            // With includeCanvasLayout false, or with no layout on the source, the payload has no
            // CanvasLayout at all.
            if (includeCanvasLayout && savedSitePage.CanvasLayout != null)
            {
                cleanPage.CanvasLayout = savedSitePage.CanvasLayout;
            }

            return cleanPage;
        }

        /// <summary>
        /// Returns the first listed site page whose Id matches pageID or whose file name matches
        /// pageName case-insensitively after .aspx is added, or null when none matches.
        /// </summary>
        private SitePage FindSitePage(string siteID, string pageID, string pageName)
        {
            pageName = EnsureAspxFileName(pageName);

            var pages = GetSitePages(siteID).Result;

            return pages.FirstOrDefault(p =>
                p.Id == pageID ||
                string.Equals(p.Name, pageName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Replaces a page's fields with those read from a saved JSON file and reports whether
        /// Graph returned a page. Unlike the other page writes, this payload includes WebParts and
        /// sets no OData type.
        /// </summary>
        public bool EditSitePage(string siteID, string pageID, string sitePageJsonPath)
        {
            for (int i = 0; i < 2; i++)
            {
                try
                {
                    // The file is read inside the try, so a missing or unreadable file also goes
                    // through _CatchError and is tried again in the next round.
                    var rawJson = System.IO.File.ReadAllText(sitePageJsonPath);
                    SitePage sitePage = JsonConvert.DeserializeObject<SitePage>(rawJson);
                    // Needed so the WebParts list holds TextWebPart and StandardWebPart objects
                    // with their content instead of plain WebPart objects.
                    _ReadWebPartTypes(sitePage, rawJson);

                    SitePage patchPage = new SitePage()
                    {
                        Name = sitePage.Name,
                        Title = sitePage.Title,
                        PageLayout = sitePage.PageLayout,
                        TitleArea = sitePage.TitleArea,
                        CanvasLayout = sitePage.CanvasLayout,
                        WebParts = sitePage.WebParts
                    };

                    bool success = graph.Sites[siteID].Pages[pageID].PatchAsync(patchPage).Result is not null;
                    return success;
                }
                catch (Exception ex)
                {
                    _CatchError(ex, ref i, "", ref graph);
                    continue;
                }
            }

            return false;
        }

        /// <summary>
        /// Sends one web part to remotePage, by POST when remotePage.WebParts has no part with the
        /// same Id and by PATCH otherwise. It returns true when Graph returns an object.
        /// remotePage.WebParts is read on every round to choose between them.
        /// </summary>
        public bool CreateOrEditWebPart(string siteID, SitePage remotePage, WebPart webPart)
        {
            // The payload is built outside the try, so an unsupported web part type throws
            // NotSupportedException to the caller instead of being retried.
            var webPartToSave = BuildCleanWebPartPayload(webPart);

            for (int i = 0; i < 2; i++)
            {
                try
                {
                    if (!remotePage.WebParts.Any(wp => wp.Id == webPart.Id))
                    {
                        return graph.Sites[siteID].Pages[remotePage.Id].GraphSitePage.WebParts
                            .PostAsync(webPartToSave)
                            .Result is not null;
                    }
                    else
                    {
                        return graph.Sites[siteID].Pages[remotePage.Id].GraphSitePage.WebParts[webPart.Id]
                            .PatchAsync(webPartToSave)
                            .Result is not null;
                    }
                }
                catch (Exception ex)
                {
                    _CatchError(ex, ref i, "", ref graph);
                    continue;
                }
            }

            return false;
        }

        /// <summary>
        /// Copies only the fields sent for the two supported web part kinds. The Id is left out,
        /// since on PATCH the part is addressed by the URL.
        /// </summary>
        private WebPart BuildCleanWebPartPayload(WebPart localPart)
        {
            if (localPart == null)
                throw new ArgumentNullException(nameof(localPart));

            if (localPart is TextWebPart textWebPart)
            {
                return new TextWebPart
                {
                    OdataType = "#microsoft.graph.textWebPart",
                    InnerHtml = textWebPart.InnerHtml
                };
            }

            if (localPart is StandardWebPart standardWebPart)
            {
                return new StandardWebPart
                {
                    OdataType = "#microsoft.graph.standardWebPart",
                    WebPartType = standardWebPart.WebPartType,
                    Data = CleanWebPartData(standardWebPart.Data)
                };
            }

            throw new NotSupportedException(
                "Tipo web part non supportato da Graph: " + localPart.GetType().Name);
        }

        /// <summary>
        /// Returns a new WebPartData with five fields copied over. Properties and
        /// ServerProcessedContent are assigned, not rebuilt; null data stays null.
        /// </summary>
        private WebPartData CleanWebPartData(WebPartData data)
        {
            if (data == null)
                return null;

            return new WebPartData
            {
                DataVersion = data.DataVersion,
                Title = data.Title,
                Description = data.Description,
                Properties = data.Properties,
                ServerProcessedContent = data.ServerProcessedContent
            };
        }

        /// <summary>
        /// Reads every existing JSON file in jsonPaths and merges them into one page, or returns
        /// null when none could be read. Blank paths, missing files, files that are null after
        /// deserialization, and files that throw while read or parsed are skipped without notice.
        /// </summary>
        private SitePage BuildMostCompleteSitePageFromJsonFiles(IEnumerable<string> jsonPaths)
        {
            if (jsonPaths == null)
                throw new ArgumentNullException(nameof(jsonPaths));

            List<(string Path, SitePage Page)> pages = new List<(string, SitePage)>();

            foreach (string path in jsonPaths)
            {
                try
                {
                    if (string.IsNullOrWhiteSpace(path))
                        continue;

                    if (!System.IO.File.Exists(path))
                        continue;

                    string json = System.IO.File.ReadAllText(path);

                    SitePage page = JsonConvert.DeserializeObject<SitePage>(json);

                    if (page == null)
                        continue;

                    _ReadWebPartTypes(page, json);

                    pages.Add((path, page));
                }
                catch (Exception)
                {
                }
            }

            if (pages.Count == 0)
                return null;

            // Prima si parte dalla più vecchia, così le versioni recenti sovrascrivono quella vecchia.
            pages = pages
                .OrderBy(p => GetPageSortDate(p.Page))
                .ToList();

            // The merge starts from an empty page, so on the first source every field with a value
            // is taken.
            SitePage target = new SitePage
            {
                OdataType = "#microsoft.graph.sitePage"
            };

            foreach (var item in pages)
            {
                string sourcePath = item.Path;
                SitePage source = item.Page;

                // The order set above matters: fields merged as "last non-empty wins" end with the
                // newest value. Id and Name keep the first non-empty value, so the oldest wins for
                // them.
                MergeSitePageInto(target, source, sourcePath);
            }

            return target;
        }

        /// <summary>
        /// The web parts of a saved page with their own type (text or standard web part, named by their OdataType):
        /// a plain read gives base WebPart objects, without their content.
        /// </summary>
        private static void _ReadWebPartTypes(SitePage page, string json)
        {
            // The indexer matches the "WebParts" key case-sensitively. When that key is missing or
            // is not an array, the list set by the plain read is kept.
            if (!(JObject.Parse(json)["WebParts"] is JArray parts))
                return;
            // Elements whose OdataType is neither of the two known values stay plain WebPart
            // objects.
            page.WebParts = parts.Select(p => (WebPart)p.ToObject(
                (string)p["OdataType"] == "#microsoft.graph.textWebPart" ? typeof(TextWebPart) :
                (string)p["OdataType"] == "#microsoft.graph.standardWebPart" ? typeof(StandardWebPart) : typeof(WebPart))).ToList();
        }

        /// <summary>
        /// Gives the merge sort key: the last modified time, else the creation time, else MinValue.
        /// Pages without dates therefore sort first, and OrderBy keeps pages with equal keys in
        /// their input order.
        /// </summary>
        private DateTimeOffset GetPageSortDate(SitePage page)
        {
            if (page == null)
                return DateTimeOffset.MinValue;

            if (page.LastModifiedDateTime.HasValue)
                return page.LastModifiedDateTime.Value;

            if (page.CreatedDateTime.HasValue)
                return page.CreatedDateTime.Value;

            return DateTimeOffset.MinValue;
        }

        /// <summary>
        /// Folds one source page into target. Id and Name are only filled when target has none.
        /// Title, layout, promotion kind, title area and web URL take the source value when it is
        /// set. The canvas layout and web parts go by score, and the dates keep their extremes.
        /// </summary>
        private void MergeSitePageInto(SitePage target, SitePage source, string sourceName)
        {
            if (target == null || source == null)
                return;

            // Id: non è vitale per creazione, ma se manca sul target e c’è sul source lo prendiamo.
            if (string.IsNullOrWhiteSpace(target.Id) && !string.IsNullOrWhiteSpace(source.Id))
                target.Id = source.Id;

            // Nome file pagina
            if (string.IsNullOrWhiteSpace(target.Name) && !string.IsNullOrWhiteSpace(source.Name))
                target.Name = EnsureAspxFileName(source.Name);

            // Titolo pagina
            if (!string.IsNullOrWhiteSpace(source.Title))
                target.Title = source.Title;

            // PageLayout
            if (source.PageLayout != null)
                target.PageLayout = source.PageLayout;

            // PromotionKind
            if (source.PromotionKind != null)
                target.PromotionKind = source.PromotionKind;

            // TitleArea
            if (source.TitleArea != null)
                target.TitleArea = source.TitleArea;

            // CanvasLayout: è la parte più importante.
            // Teniamo quella più popolata, non semplicemente l’ultima non-null.
            if (IsBetterCanvasLayout(source.CanvasLayout, target.CanvasLayout))
                target.CanvasLayout = source.CanvasLayout;

            // A source with an empty or null web part list leaves the merged list unchanged.
            if (source.WebParts != null && source.WebParts.Count > 0)
            {
                target.WebParts = MergeWebParts(target.WebParts, source.WebParts, sourceName);
            }

            // Date: si tiene la creazione più vecchia e la modifica più recente.
            if (source.CreatedDateTime != null && (target.CreatedDateTime == null || source.CreatedDateTime < target.CreatedDateTime))
                target.CreatedDateTime = source.CreatedDateTime;

            // For example, sources modified at 09:00 and then 08:00 leave 09:00, even though the
            // 08:00 source was merged later.
            if (source.LastModifiedDateTime != null && (target.LastModifiedDateTime == null || source.LastModifiedDateTime > target.LastModifiedDateTime))
                target.LastModifiedDateTime = source.LastModifiedDateTime;

            // WebUrl
            if (!string.IsNullOrWhiteSpace(source.WebUrl))
                target.WebUrl = source.WebUrl;
        }

        /// <summary>
        /// Replaces only on a strictly higher score, so with equal scores the earlier and older
        /// layout stays.
        /// </summary>
        private bool IsBetterCanvasLayout(CanvasLayout candidate, CanvasLayout current)
        {
            if (candidate == null)
                return false;

            if (current == null)
                return true;

            int candidateScore = GetCanvasLayoutScore(candidate);
            int currentScore = GetCanvasLayoutScore(current);

            return candidateScore > currentScore;
        }

        /// <summary>
        /// Weighs a layout by how much it holds: 10 per horizontal section, 5 per column and 3 per
        /// column web part, plus 10 for a vertical section and 3 per web part in it. For example,
        /// two sections, the first with two columns of 1 and 3 web parts and the second with one
        /// empty column, give 20 + 10 + 3 + 9 + 5 = 47.
        /// </summary>
        private int GetCanvasLayoutScore(CanvasLayout layout)
        {
            if (layout == null)
                return 0;

            int score = 0;

            if (layout.HorizontalSections != null)
            {
                score += layout.HorizontalSections.Count * 10;

                foreach (var section in layout.HorizontalSections)
                {
                    if (section?.Columns != null)
                    {
                        score += section.Columns.Count * 5;

                        foreach (var column in section.Columns)
                        {
                            if (column?.Webparts != null)
                                score += column.Webparts.Count * 3;
                        }
                    }
                }
            }

            if (layout.VerticalSection != null)
            {
                score += 10;

                if (layout.VerticalSection.Webparts != null)
                    score += layout.VerticalSection.Webparts.Count * 3;
            }

            return score;
        }

        /// <summary>
        /// Returns a new list: current's parts, with each incoming part either appended or swapped
        /// in for the part sharing its merge key. Parts appended earlier in the same call are also
        /// matched, so duplicates inside incoming collapse to the better-scored one.
        /// </summary>
        private List<WebPart> MergeWebParts(List<WebPart> current, List<WebPart> incoming, string sourceName)
        {
            List<WebPart> result = current != null
                ? new List<WebPart>(current)
                : new List<WebPart>();

            foreach (var incomingPart in incoming)
            {
                if (incomingPart == null)
                    continue;

                string incomingKey = GetWebPartMergeKey(incomingPart);

                int existingIndex = result.FindIndex(p =>
                    string.Equals(GetWebPartMergeKey(p), incomingKey, StringComparison.OrdinalIgnoreCase));

                if (existingIndex < 0)
                {
                    result.Add(incomingPart);
                    continue;
                }

                WebPart existingPart = result[existingIndex];

                // The incoming part replaces the existing one only with a strictly higher score,
                // so ties keep the existing part.
                if (IsBetterWebPart(incomingPart, existingPart))
                    result[existingIndex] = incomingPart;
            }

            return result;
        }

        /// <summary>
        /// Keys a web part by Id when it has one, else by its content: a hash of the HTML for text
        /// parts, the type plus a hash of the data for standard parts. Two parts with different Ids
        /// never share a key, even if their content matches. A null part gets a fresh GUID, so it
        /// never matches anything.
        /// </summary>
        private string GetWebPartMergeKey(WebPart part)
        {
            if (part == null)
                return Guid.NewGuid().ToString();

            if (!string.IsNullOrWhiteSpace(part.Id))
                return "id:" + part.Id;

            if (part is TextWebPart text)
            {
                string html = text.InnerHtml ?? "";
                return "text:" + GetStableHash(html);
            }

            if (part is StandardWebPart standard)
            {
                string type = standard.WebPartType ?? "";
                string data = NormalizeObjectForCompare(standard.Data);
                return "standard:" + type + ":" + GetStableHash(data);
            }

            return "unknown:" + GetStableHash(NormalizeObjectForCompare(part));
        }

        private bool IsBetterWebPart(WebPart candidate, WebPart current)
        {
            if (candidate == null)
                return false;

            if (current == null)
                return true;

            int candidateScore = GetWebPartScore(candidate);
            int currentScore = GetWebPartScore(current);

            return candidateScore > currentScore;
        }

        /// <summary>
        /// Scores how complete a part is. For example, a text part with an Id and 350 characters of
        /// HTML scores 1 + 1 + 10 + 3 = 15. A standard part with an Id, a type, data and properties
        /// but no server-processed content scores 1 + 1 + 10 + 10 + 5 = 27.
        /// </summary>
        private int GetWebPartScore(WebPart part)
        {
            if (part == null)
                return 0;

            int score = 1;

            if (!string.IsNullOrWhiteSpace(part.Id))
                score += 1;

            if (part is TextWebPart text)
            {
                if (!string.IsNullOrWhiteSpace(text.InnerHtml))
                    score += 10;

                // Piccolo bonus per contenuti più lunghi.
                score += Math.Min(text.InnerHtml?.Length ?? 0, 1000) / 100;
            }

            if (part is StandardWebPart standard)
            {
                if (!string.IsNullOrWhiteSpace(standard.WebPartType))
                    score += 10;

                if (standard.Data != null)
                    score += 10;

                if (standard.Data?.Properties != null)
                    score += 5;

                if (standard.Data?.ServerProcessedContent != null)
                    score += 5;
            }

            return score;
        }

        /// <summary>
        /// Returns the site's columns from the first page of the response, or an empty list when
        /// every round failed.
        /// </summary>
        public List<ColumnDefinition> GetSiteColumns(string siteID)
        {
            for (int i = 0; i < 2; i++)
            {
                try
                {
                    List<ColumnDefinition> columns = graph.Sites[siteID].Columns.GetAsync().Result.Value;
                    return columns;
                }
                catch (Exception ex)
                {
                    _CatchError(ex, ref i, "", ref graph);
                    continue;
                }
            }
            return new List<ColumnDefinition>();
        }

        /// <summary>
        /// POSTs the column when it has no Id and PATCHes it by Id otherwise, sending the same
        /// object both ways. It returns true when Graph returns a column.
        /// </summary>
        public bool CreateOrEditSiteColumn(string siteID, ColumnDefinition newColumn)
        {
            for (int i = 0; i < 2; i++)
            {
                try
                {
                    if (newColumn.Id == null)
                    {
                        return graph.Sites[siteID].Columns.PostAsync(newColumn).Result is not null;
                    }
                    else
                    {
                        return graph.Sites[siteID].Columns[newColumn.Id].PatchAsync(newColumn).Result is not null;
                    }
                }
                catch (Exception ex)
                {
                    _CatchError(ex, ref i, "", ref graph);
                    continue;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the site's content types with their columns expanded, or an empty list when
        /// every round failed.
        /// </summary>
        public List<ContentType> GetSiteContentTypes(string siteID)
        {
            for (int i = 0; i < 2; i++) 
            {
                try
                {
                    List<ContentType> contentTypes = graph.Sites[siteID].ContentTypes.GetAsync(cfg =>
                    {
                        cfg.QueryParameters.Expand = new string[] { "columns" }; // Expand columns to get all the columns and columns order
                    }).Result.Value;
                    return contentTypes;
                }
                catch (Exception ex)
                {
                    _CatchError(ex, ref i, "", ref graph);
                    continue;
                }
            }
            
            return new List<ContentType>();
        }
    }
}
