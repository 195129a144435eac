/*
 * Discovers SharePoint sites through Microsoft Graph, matches Teams channels to their sites, and
 * applies one retry and throttling policy to these calls. Each lookup runs in a for loop whose
 * counter is passed by reference to _CatchError. That method logs the failure, then moves the
 * counter back, leaves it, or pushes it toward the limit, which decides whether the loop tries
 * again, and it may replace the shared graph client with one holding a fresh token. Accepted sites
 * are normalized by _CheckSite and written to the m365HelperDB cache, which GetSharePointTriplet
 * and GetSharePointTripletBySiteID read before calling Graph. A second group of helpers hashes
 * strings and compares objects by their normalized JSON text.
 */
using System.Collections.Generic;
using System;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.IO;
using System.Web;

using Microsoft.Graph;
using Microsoft.Kiota.Abstractions;
using Dorletia.OnedriveModule;
using Dorletia.OnedriveModule.Model;
using System.Linq;
using System.Diagnostics;

using Microsoft.Graph.Models;
using System.Security.Cryptography;
using Microsoft.Graph.Models.ODataErrors;
using System.Linq.Expressions;

using Directory = System.IO.Directory;

namespace Dorletia
{
    public partial class GraphManager : APlatformManager
	{
        #region Sharepoint

        /// <summary>
        /// Resolves the triplet for a Teams channel. A cached record wins; otherwise the channel's
        /// files folder leads to its site, matched by URL against allTripletes, and the triplet's
        /// sectionFilePath is rebuilt before the channel is cached. allTripletes must hold at least
        /// one element, because its first element's sp is passed to the cache lookup. Returns null
        /// when the folder or a matching site is missing, or when all attempts fail.
        /// </summary>
        internal SharePointTriplet GetSharePointTriplet(string teamID, string channelID, List<SharePointTriplet> allTripletes)
        {
            // Two attempts, but _CatchError can rewind the counter so a retry costs nothing, or
            // push it to 2 or maxAttempts so the loop ends.
            for (int attempt = 0; attempt < 2; attempt++)
            {
                try
                {
                    Microsoft.Graph.Models.Channel channel = GetChannelByIDorName(teamID, channelID);

                    SharePointTriplet? triplet = varglobal.m365HelperDB.GetSiteChannel(teamID, channelID, allTripletes[0].sp);

                    if (triplet != null)
                        return triplet;

                    // The folder's ParentReference.DriveId identifies the document library, and
                    // its WebUrl is split into path entries to locate the site.
                    DriveItem? dItem = graph.Teams[teamID].Channels[channelID].FilesFolder.GetAsync().Result;
                    
                    if (dItem == null)
                        return null;

                    Drive library = graph.Drives[dItem.ParentReference.DriveId].GetAsync().Result;
                    List<string> urlPath = PathManager.GetAllPaths(dItem.WebUrl, PlatformType.MicrosoftTeams);
                    // If no entry ends in '/sites', FindIndex gives -1 and index + 1 reads the
                    // first entry.
                    int index = urlPath.FindIndex(p => p.EndsWith("/sites"));

                    string siteURL = urlPath[index + 1].Replace("https:/", "https://");

                    // Exact string equality, so any difference in case or a trailing slash gives
                    // null below.
                    triplet = allTripletes.FirstOrDefault(t => t.site.WebUrl == siteURL);

                    if (triplet == null)
                        return null;

                    // Removes the '/sites' entry plus one separator from the last entry, then
                    // URL-decodes. Example: a '/sites' entry of 'https:/host/sites' (17 chars) and
                    // a last entry of 'https:/host/sites/Team/Shared%20Documents/General' leave
                    // 'Team/Shared Documents/General'.
                    triplet.sectionFilePath = HttpUtility.UrlDecode(urlPath.Last().Remove(0, urlPath[index].Length + 1));
                    // Replaces the first segment with site.Name, so the example becomes
                    // 'SiteName/Shared Documents/General'.
                    triplet.sectionFilePath = triplet.site.Name + "/" + triplet.sectionFilePath.Substring(triplet.sectionFilePath.IndexOf("/") + 1);
                    // Rewrites folder positions 0 and 1 to the site name and the drive's Name and
                    // keeps deeper folders. The example ends as 'SiteName/LibraryName/General'
                    // even when the library's URL segment differs from its display name.
                    triplet.sectionFilePath = string.Join("/", PathManager.GetFoldersNames(triplet.sectionFilePath).Select((folderName, i) => i == 1 ? library.Name : i == 0 ? triplet.site.Name : folderName));
                    // Records the channel, its team, site ID and computed path in m365HelperDB.
                    varglobal.m365HelperDB.AddChannel(channelID, channel.DisplayName, teamID, triplet.site.Id, triplet.sectionFilePath);

                    return triplet;
                }
                catch (Exception e)
                {
                    // _CatchError inspects the error text and adjusts attempt; continue then lets
                    // the for loop increment it.
                    _CatchError(e, ref attempt, null, ref graph);
                    continue;
                }
            }

            return null;
        }

        #region Sites

        /// <summary>
        /// Keeps only memberOf entries whose OData type is group and casts them to Group.
        /// </summary>
        private List<Microsoft.Graph.Models.Group> GetGroupsByUserID(string userID)
        {
            List<DirectoryObject> items = graph.Users[userID].MemberOf.GetAsync().Result.Value;

            return items
                .Where(item => item.OdataType == "#microsoft.graph.group")
                .Select(item => (Microsoft.Graph.Models.Group)item)
                .ToList();
        }

        /// <summary>
        /// Gets a token through the certificate login and rebinds the caller's variable, via ref,
        /// to a new GraphServiceClient that sends the token as a Bearer header. Callers here pass
        /// the graph field, so later requests in this class use the new client.
        /// </summary>
        private void _RefreshToken(ref GraphServiceClient graph)
        {
            string token = varglobal.loginManager.GetTokenWithCertificate(true);
            var httpClient = new HttpClient();
            httpClient.DefaultRequestHeaders.Add("Authorization", "Bearer " + token);
            graph = new GraphServiceClient(httpClient);
        }

        /// <summary>
        /// Shared retry policy. It logs the failure with the caller's method name, then steers the
        /// caller's loop through attempt. Decrementing it makes the next try free, leaving it
        /// counts the try, and raising it to 2 or maxAttempts shortens or ends the loop. It may
        /// also sleep for throttling and swap graph for a freshly authenticated client.
        /// </summary>
        protected void _CatchError(Exception ex, ref int attempt, string label, ref GraphServiceClient graph)
        {
            // Frame 1 is the method that called _CatchError, so the log names the failing lookup
            // rather than this helper.
            string fullname = new StackTrace().GetFrame(1).GetMethod().Name;
            string origin = Utils.GetOrigin() + " - " + fullname + (label.IsNullOrEmpty() ? "" : " - " + label);

            string logMessage = ex.logMessage();
            SingleTaskManager.WriteLog(clientName, LogType.ERROR, string.Format("Attempt {0} / {1}\t{2}\t{3}", attempt, varglobal.maxAttempts, origin, logMessage));

            // Expired or missing credentials: refresh the token and rewind attempt so the same
            // call is repeated without using up a try.
            if (logMessage.Contains_OR("token is expired", "No authorization information present on the request"))
            {
                _RefreshToken(ref graph);
                --attempt;
                return;
            }

            // A bare 401 also refreshes the token, but unlike the case above this try still
            // counts.
            if (logMessage.Contains("The server returned an unexpected status code and no error factory is registered for this code: 401"))
            {
                _RefreshToken(ref graph);
                return;
            }

            // Copies the Graph error message into varglobal.Error. There is no return, so the
            // checks below still decide the counter; for example, a message that also contains
            // 'InsufficientPrivileges' ends the retries.
            if (logMessage.Contains("permissions"))
            {
                ODataError odataError = ex as ODataError ?? ex.InnerException as ODataError;
                if (odataError?.Error != null)
                    varglobal.Error = odataError.Error.Message;
            }

            // An HTML body instead of JSON escalates with the counter. Tries 0 and 1 wait one
            // second, try 2 waits _getRetryAfter seconds, try 3 refreshes the token, and any later
            // try sets attempt to maxAttempts. Loops limited to two attempts only ever reach the
            // one-second wait.
            if (logMessage.Contains("Content type text/html does not have a factory registered to be parsed"))
            {
                if (attempt < 2)
                {
                    Utils.Wait(1000);
                    return;
                }

                if (attempt == 2)
                {
                    int seconds = _getRetryAfter(ex);

                    for (int i = 1; i <= seconds; i++)
                    {
                        SingleTaskManager.WriteLog(clientName, LogType.INFO, string.Format("Throttling : {0}/{1}", i, seconds));
                        Utils.Wait(1000);
                    }
                    return;
                }

                if (attempt == 3)
                {
                    _RefreshToken(ref graph);
                    return;
                }

                attempt = varglobal.maxAttempts;
                return;
            }

            // Concurrency errors as classified by ExceptionMessages. 'Busy' waits 15 seconds and
            // counts the try; the other two branches wait and then rewind attempt, so the try is
            // not counted.
            if (ExceptionMessages.CheckMessage(logMessage, ExceptionMessages.concurrentOperation))
            {
                if (logMessage.Contains("Busy"))
                {
                    SingleTaskManager.WriteLog(clientName, LogType.WARNING, string.Format("Throttling : I wait 15 seconds ..."));
                    Utils.Wait(15000);
                    return;
                }

                if (logMessage.Contains("The server returned an unexpected status code and no error factory is registered for this code"))
                {
                    System.Console.WriteLine("Tipo di ex: " + ex.GetType().FullName);

                    // The default wait is retryAfterSeconds. A Retry-After header on the exception
                    // replaces it, and one on the inner exception wins because it is read second.
                    // int.Parse expects the header in whole seconds.
                    int sec = retryAfterSeconds;
                    if (ex is Microsoft.Kiota.Abstractions.ApiException &&
                        ((ex) as Microsoft.Kiota.Abstractions.ApiException)?.ResponseHeaders.ContainsKey("Retry-After") == true)
                    {
                        sec = int.Parse(((ex) as Microsoft.Kiota.Abstractions.ApiException).ResponseHeaders["Retry-After"].First());
                    }

                    if (ex.InnerException != null)
                    {
                        System.Console.WriteLine("Tipo di InnerException: " + ex.InnerException.GetType().FullName);
                    }

                    if (ex.InnerException != null &&
                        ex.InnerException is Microsoft.Kiota.Abstractions.ApiException &&
                        ((ex.InnerException) as Microsoft.Kiota.Abstractions.ApiException)?.ResponseHeaders.ContainsKey("Retry-After") == true)
                    {
                        sec = int.Parse(((ex.InnerException) as Microsoft.Kiota.Abstractions.ApiException).ResponseHeaders["Retry-After"].First());
                    }

                    
                    SingleTaskManager.WriteLog(clientName, LogType.WARNING, string.Format("Throttling : I wait {0} seconds ...", sec));

                    // Waits above 600 seconds drop to 300, while 301 to 600 are kept: a
                    // Retry-After of 900 waits 300 seconds, and one of 450 waits 450.
                    if (sec > 600)
                    {
                        sec = 300;
                    }

                    // Sleeps one second at a time so each second is logged, e.g. 'Throttling :
                    // 3/300'.
                    for (int i = 1; i <= sec; i++)
                    {
                        SingleTaskManager.WriteLog(clientName, LogType.INFO, string.Format("Throttling : {0}/{1}", i, sec));
                        Utils.Wait(1000);
                    }
                    --attempt;
                    return;
                }
                
                // Other concurrency errors wait the fixed retryAfterSeconds and also leave the try
                // uncounted.
                SingleTaskManager.WriteLog(clientName, LogType.WARNING, string.Format("Throttling : I wait {0} seconds ...", retryAfterSeconds));
                Utils.Wait(retryAfterSeconds * 1000);
                --attempt;
                return;
            }

            // Missing resources or lacking privileges set attempt to maxAttempts instead of
            // rewinding it.
            if (logMessage.Contains_OR("NotFound", "InsufficientPrivileges"))
            {
                attempt = varglobal.maxAttempts;
                return;
            }

            // Any other error sets attempt to 2. After the loop's increment that becomes 3, which
            // ends the two-attempt loops, while GetSharePointTripletBySiteID's five-attempt loop
            // still gets tries 3 and 4.
            attempt = 2;
        }

        public void GetSharePointSitePages(string siteID)
        {
        }

        /// <summary>
        /// Builds triplets for the non-personal sites reachable from the tenant listing that pass
        /// _CheckSite, sorted by name. Sites are gathered breadth-first: the top-level listing
        /// fills a queue, and each dequeued site has its child sites appended before the site
        /// itself is checked. An error outside the per-site retries restarts the whole listing;
        /// once the attempts run out, an empty list is returned.
        /// </summary>
        public List<SharePointTriplet> GetSharePointTripletes(SharePointManager sharePointManager)
        {
            List<SharePointTriplet> triplets = new List<SharePointTriplet>();

            for (int attempt = 0; attempt < 2; attempt++)
            {
                try
                {
                    Queue<Microsoft.Graph.Models.Site> graphSites = new Queue<Microsoft.Graph.Models.Site>();

                    SingleTaskManager.WriteLog(clientName, LogType.STEP, "Listing sites");
                    var getSites = graph.Sites.GetAsync().Result;

                    Microsoft.Graph.PageIterator<Microsoft.Graph.Models.Site, Microsoft.Graph.Models.SiteCollectionResponse> pageIterator = Microsoft.Graph.PageIterator<Microsoft.Graph.Models.Site, Microsoft.Graph.Models.SiteCollectionResponse>.CreatePageIterator(
                        (Microsoft.Graph.IBaseClient)graph,
                        getSites,
                        (s) =>
                        {
                            // Returning false skips a personal site but also pauses the
                            // PageIterator; the while loop below resumes it until its state is
                            // Complete.
                            if (s.WebUrl.Contains("/personal/"))
                            {
                                SingleTaskManager.WriteLog(clientName, LogType.INFO, "Site '" + s.WebUrl + "' found but his url contains '/personal/'");
                                return false;
                            }
                            graphSites.Enqueue(s);
                            return true;
                        }
                        );

                    pageIterator.IterateAsync().Wait();

                    // _stopToIterate waits on 429 or quota errors and returns false, so the loop
                    // resumes. Any other error is rethrown to the outer catch, which restarts the
                    // listing.
                    while (pageIterator.State != PagingState.Complete)
                    {
                        try
                        {
                            SingleTaskManager.WriteLog(clientName, LogType.STEP, "Listing sites");
                            pageIterator.ResumeAsync().Wait();
                        }
                        catch (Exception excp)
                        {
                            if (_stopToIterate(excp))
                            {
                                break;
                            }
                        }
                    }

                    // Because each dequeued site enqueues its children, sites at every depth are
                    // processed until the queue is empty.
                    while (graphSites.Any())
                    {
                        SingleTaskManager.WriteLog(clientName, LogType.STEP, "Listing sites");
                        var site = graphSites.Dequeue();

                        // Up to two tries per site. Errors here, including those rethrown while
                        // paging children, are handled for this site alone and do not restart the
                        // listing.
                        for (int i = 0; i < 2; i++)
                        {
                            try
                            {
                                var childs = graph.Sites[site.Id].Sites.GetAsync().Result;

                                // Same pause-and-resume paging as the top-level listing, now over
                                // this site's children.
                                pageIterator = Microsoft.Graph.PageIterator<Microsoft.Graph.Models.Site, Microsoft.Graph.Models.SiteCollectionResponse>.CreatePageIterator(
                                (Microsoft.Graph.IBaseClient)graph,
                                childs,
                                s =>
                                    {
                                        if (s.WebUrl.Contains("/personal/"))
                                        {
                                            SingleTaskManager.WriteLog(clientName, LogType.INFO, "Site '" + s.WebUrl + "' found but his url contains '/personal/'");
                                            return false;
                                        }
                                        graphSites.Enqueue(s);
                                        return true;
                                    }
                                );

                                pageIterator.IterateAsync().Wait();

                                while (pageIterator.State != PagingState.Complete)
                                {
                                    try
                                    {
                                        SingleTaskManager.WriteLog(clientName, LogType.STEP, "Listing sites");
                                        pageIterator.ResumeAsync().Wait();
                                    }
                                    catch (Exception excp)
                                    {
                                        if (_stopToIterate(excp))
                                        {
                                            break;
                                        }
                                    }
                                }

                                // The children are already queued, so a site rejected here still
                                // has its subsites visited.
                                _CheckSite(ref site);

                                if (site == null)
                                    break;

                                triplets.Add(new SharePointTriplet(site, null, sharePointManager));
                                // Leaves the retry loop after success so the second try does not
                                // run.
                                break;
                            }
                            catch (Exception ex)
                            {
                                _CatchError(ex, ref i, null, ref graph);
                            }
                        }
                    }

                    // Case-insensitive order by the Name that _CheckSite normalized.
                    return triplets.OrderBy(t => t.site.Name.ToUpper()).ToList();
                }
                catch (Exception e)
                {
                    _CatchError(e, ref attempt, "", ref graph);
                    continue;
                }
            }

            return new List<SharePointTriplet>();
        }

        /// <summary>
        /// Returns the triplet for one site ID, with up to five attempts. For a backup (forRestore
        /// false) a cached site is used as is. For a restore, the site is fetched from Graph, with
        /// a second delegate that drops the cached ID record and looks the site up by its cached
        /// display name. A site still missing is reported in varglobal.Error.
        /// </summary>
        public SharePointTriplet GetSharePointTripletBySiteID(string siteID, SharePointManager sharePointManager, bool forRestore)
        {
            for (int attempt = 0; attempt < 5; attempt++)
            {
                try
                {
                    SingleTaskManager.WriteLog(clientName, LogType.STEP, "Retrieving site with id '" + siteID + "'");
                    
                    Microsoft.Graph.Models.Site? site = varglobal.m365HelperDB.GetSite(siteID);
                    
                    // Backups rely on the cache and skip Graph; restores always continue to the
                    // lookup below.
                    if (site != null && !forRestore)
                    {
                        return new SharePointTriplet(site, null, sharePointManager);
                    }

                    site = Utils.TryMethods(
                        () =>
                        {
                            // 'Requested site could not be found' becomes null instead of an
                            // error, so the null handling below applies; other errors go to
                            // _CatchError.
                            try
                            {
                                return graph.Sites[siteID].GetAsync().Result;
                            }
                            catch (Exception ex)
                            {
                                if (ex.logMessage().Contains("Requested site could not be found"))
                                    return null;
                                throw;
                            }
                        },
                        () =>
                        {
                            // Returns null outside a restore. The captured site still holds the
                            // cached value here, because the result of TryMethods is assigned only
                            // after it returns.
                            if (!forRestore)
                                return null;

                            varglobal.m365HelperDB.RemoveSiteWithID(siteID);
                            
                            if (site == null)
                                return null;
                            return varglobal.m365HelperDB.GetSiteByName(site.DisplayName);
                        }
                    );

                    if (site == null && !forRestore)
                    {
                        SingleTaskManager.WriteLog(clientName, LogType.WARNING, "No site found with id '" + siteID + "'");
                        return null;
                    }

                    if (site == null && forRestore)
                    {
                        string errorMsg = "Site does not exist: to restore the backup of a SharePoint site, the site must first be manually created in SharePoint with the same name as the one in the backup.";
                        SingleTaskManager.WriteLog(clientName, LogType.ERROR, errorMsg);

                        if (varglobal.Error.IsNullOrEmpty())
                        {
                            varglobal.Error = errorMsg;
                        }
                        else
                        {
                            // Appends rather than overwrites, so messages for several sites
                            // collect in varglobal.Error, separated by newlines.
                            varglobal.Error += "\n" + errorMsg;
                        }

                        return null;
                    }

                    // Sites from Graph and from the name lookup get the same filtering,
                    // normalization and caching as listed sites.
                    _CheckSite(ref site);

                    if (site == null)
                        return null;

                    return new SharePointTriplet(site, null, sharePointManager);
                }
                catch (Exception e)
                {
                    _CatchError(e, ref attempt, siteID, ref graph);
                    continue;
                }
            }

            return null;
        }

        /// <summary>
        /// Filters and normalizes a site in place; through the ref parameter it rejects a site by
        /// setting the caller's variable to null. Personal sites and sites with neither Name nor
        /// DisplayName are rejected. Otherwise a missing name is copied from the other, DisplayName
        /// is cleaned with RemoveSpecialCharacters, Name is overwritten with that result, and the
        /// site is stored in m365HelperDB.
        /// </summary>
        private void _CheckSite(ref Microsoft.Graph.Models.Site site)
        {
            if (site.WebUrl.Contains("/personal/"))
            {
                SingleTaskManager.WriteLog(clientName, LogType.INFO, "Site '" + site.WebUrl + "' found but his url contains '/personal/'");
                site = null;
                return;
            }

            if (site.Name.IsNullOrEmpty() && site.DisplayName.IsNullOrEmpty())
            {
                site = null;
                return;
            }

            if (site.Name.IsNullOrEmpty() && !site.DisplayName.IsNullOrEmpty())
            {
                site.Name = site.DisplayName;
            }

            if (!site.Name.IsNullOrEmpty() && site.DisplayName.IsNullOrEmpty())
            {
                site.DisplayName = site.Name;
            }

            site.DisplayName = Utility.RemoveSpecialCharacters(site.DisplayName, "", true);
            // Name is replaced even when it was already set, so both names end up identical.
            // Sorting and channel path building use this value.
            site.Name = site.DisplayName;

            varglobal.m365HelperDB.AddSite(site.Id, site.DisplayName, site.WebUrl);
        }

        #endregion

        /// <summary>
        /// Handles errors while resuming a page iterator. On 429 or quota errors it waits the inner
        /// ApiException's Retry-After converted to milliseconds ('12' gives 12000 ms), or 5000 ms
        /// without it, then returns false. Every other exception is rethrown.
        /// </summary>
        private bool _stopToIterate(Exception ex)
        {
            string exMsg = ex.singleLineMessage();
            if (exMsg.Contains_OR(
                "The server returned an unexpected status code and no error factory is registered for this code: 429",
                "API calls quota exceeded"))
            {
                int delay = 5000;
                if (ex.InnerException is Microsoft.Kiota.Abstractions.ApiException)
                {
                    if ((ex.InnerException as Microsoft.Kiota.Abstractions.ApiException).ResponseHeaders.ContainsKey("Retry-After"))
                        delay = int.Parse((ex.InnerException as Microsoft.Kiota.Abstractions.ApiException).ResponseHeaders["Retry-After"].First()) * 1000;
                }
                Utils.Wait(delay);
                return false;
            }

            throw ex;
        }

        #endregion

        #region COMPARE

        /// <summary>
        /// Returns SHA-256 of the UTF-8 bytes as 64 lowercase hex characters. Unlike
        /// string.GetHashCode, the result is the same across processes. Null hashes the same as the
        /// empty string.
        /// </summary>
        protected string GetStableHash(string value)
        {
            if (value == null)
                value = "";

            byte[] bytes = Encoding.UTF8.GetBytes(value);

            using (SHA256 sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(bytes);
                return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
            }
        }

        /// <summary>
        /// Produces compact JSON with null and default-valued members left out, so objects that
        /// differ only in unset members give the same text; reference loops are skipped instead of
        /// throwing. The text is round-tripped through a generic JSON object, which keeps the
        /// member order of the first serialization. Null yields an empty string.
        /// </summary>
        private string NormalizeObjectForCompare(object obj)
        {
            if (obj == null)
                return "";

            var settings = new Newtonsoft.Json.JsonSerializerSettings
            {
                NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore,
                DefaultValueHandling = Newtonsoft.Json.DefaultValueHandling.Ignore,
                ReferenceLoopHandling = Newtonsoft.Json.ReferenceLoopHandling.Ignore,
                Formatting = Newtonsoft.Json.Formatting.None
            };

            // Prima serializzo l'oggetto
            string json = Newtonsoft.Json.JsonConvert.SerializeObject(obj, settings);

            if (string.IsNullOrWhiteSpace(json))
                return "";

            // Poi lo deserializzo in un tipo generico (object)
            var normalizedObj = Newtonsoft.Json.JsonConvert.DeserializeObject<object>(json);

            // Infine lo riserializzo con le stesse impostazioni
            string normalized = Newtonsoft.Json.JsonConvert.SerializeObject(normalizedObj, settings);

            return normalized;
        }

        /// <summary>
        /// Confronta due oggetti ignorando proprietà nulle o con valore predefinito
        /// e restituisce true se sono logicamente identici.
        /// </summary>
        private bool ObjectEqualsAsJson(object a, object b)
        {
            string jsonA = NormalizeObjectForCompare(a);
            string jsonB = NormalizeObjectForCompare(b);

            // Ordinal comparison of the normalized text; two nulls compare equal.
            return string.Equals(jsonA, jsonB, StringComparison.Ordinal);
        }

        #endregion
    }
}
