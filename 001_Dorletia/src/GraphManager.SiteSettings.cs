using Dorletia.OnedriveModule;
using Microsoft.Graph.Models;
using System;
using System.Collections.Generic;
using System.Web;

namespace Dorletia
{
    public partial class GraphManager : APlatformManager
    {
        public bool CreateOrEditSiteContentType(string siteID, ContentType newContentType)
        {
            for (int i = 0; i < 2; i++)
            {
                try
                {
                    if (newContentType.Id == null)
                        return graph.Sites[siteID].ContentTypes.PostAsync(newContentType).Result != null;
                    else
                        return graph.Sites[siteID].ContentTypes[newContentType.Id].PatchAsync(newContentType).Result != null;
                }
                catch (Exception ex) { _CatchError(ex, ref i, "", ref graph); }
            }
            return false;
        }

        public bool CreateOrEditSiteContentTypeColumn(string siteID, string contentTypeID, ColumnDefinition newColumn)
        {
            for (int i = 0; i < 2; i++)
            {
                try
                {
                    if (newColumn.Id == null)
                        return graph.Sites[siteID].ContentTypes[contentTypeID].Columns.PostAsync(newColumn).Result != null;
                    else
                        return graph.Sites[siteID].ContentTypes[contentTypeID].Columns[newColumn.Id].PatchAsync(newColumn).Result != null;
                }
                catch (Exception ex) { _CatchError(ex, ref i, "", ref graph); }
            }
            return false;
        }

        public List<Permission> GetSitePermissions(string siteID)
        {
            for (int i = 0; i < 2; i++)
            {
                try
                {
                    return graph.Sites[siteID].Permissions.GetAsync().Result.Value;
                }
                catch (Exception ex) { _CatchError(ex, ref i, "", ref graph); }
            }
            return new List<Permission>();
        }

        public bool CreateOrEditSitePermissions(string siteID, Permission newPermission)
        {
            for (int i = 0; i < 2; i++)
            {
                try
                {
                    if (newPermission.Id == null)
                    {
                        var requestInfo = new Microsoft.Kiota.Abstractions.RequestInformation
                        {
                            HttpMethod = Microsoft.Kiota.Abstractions.Method.POST,
                            UrlTemplate = "{+baseurl}/sites/{siteId}/permissions",
                            PathParameters = new Dictionary<string, object>
                            {
                                ["baseurl"] = graph.RequestAdapter.BaseUrl,
                                ["siteId"] = siteID
                            }
                        };
                        requestInfo.SetContentFromParsable(graph.RequestAdapter, "application/json", newPermission);
                        return graph.RequestAdapter.SendAsync<Permission>(requestInfo, Permission.CreateFromDiscriminatorValue).Result != null;
                    }
                    else
                    {
                        var requestInfo = new Microsoft.Kiota.Abstractions.RequestInformation
                        {
                            HttpMethod = Microsoft.Kiota.Abstractions.Method.PATCH,
                            UrlTemplate = "{+baseurl}/sites/{siteId}/permissions/{permissionId}",
                            PathParameters = new Dictionary<string, object>
                            {
                                ["baseurl"] = graph.RequestAdapter.BaseUrl,
                                ["siteId"] = siteID,
                                ["permissionId"] = newPermission.Id
                            }
                        };
                        requestInfo.SetContentFromParsable(graph.RequestAdapter, "application/json", newPermission);
                        return graph.RequestAdapter.SendAsync<Permission>(requestInfo, Permission.CreateFromDiscriminatorValue).Result != null;
                    }
                }
                catch (Exception ex) { _CatchError(ex, ref i, "", ref graph); }
            }
            return false;
        }

        public bool DeleteSitePermission(string siteID, string permissionID)
        {
            for (int i = 0; i < 2; i++)
            {
                try
                {
                    graph.Sites[siteID].Permissions[permissionID].DeleteAsync().Wait();
                    return true;
                }
                catch (Exception ex) { _CatchError(ex, ref i, "", ref graph); }
            }
            return false;
        }

        public SharepointSettings GetSharePointSettings()
        {
            for (int i = 0; i < 2; i++)
            {
                try
                {
                    return graph.Admin.Sharepoint.Settings.GetAsync().Result;
                }
                catch (Exception ex) { _CatchError(ex, ref i, "", ref graph); }
            }
            return null;
        }

        public bool EditSharePointSettings(SharepointSettings patch)
        {
            for (int i = 0; i < 2; i++)
            {
                try
                {
                    return graph.Admin.Sharepoint.Settings.PatchAsync(patch).Result != null;
                }
                catch (Exception ex) { _CatchError(ex, ref i, "", ref graph); }
            }
            return false;
        }

        public bool CreateSharedLink(string driveId, string itemId)
        {
            for (int i = 0; i < 2; i++)
            {
                try
                {
                    Microsoft.Graph.Drives.Item.Items.Item.CreateLink.CreateLinkPostRequestBody createLinkPostRequestBody =
                        new Microsoft.Graph.Drives.Item.Items.Item.CreateLink.CreateLinkPostRequestBody
                        {
                            Type = "view",
                            Scope = "organization"
                        };
                    return graph.Drives[driveId].Items[itemId].CreateLink.PostAsync(createLinkPostRequestBody).Result != null;
                }
                catch (Exception ex) { _CatchError(ex, ref i, "", ref graph); }
            }
            return false;
        }

        public bool Save(string completePath, List list = null, ColumnDefinition column = null, ListItem item = null, SitePage page = null, WebPart webPart = null, ContentType contentType = null, Permission sitePermission = null)
        {
            try
            {
                string txtOutput = null;
                var settings = new Newtonsoft.Json.JsonSerializerSettings
                {
                    Formatting = Newtonsoft.Json.Formatting.Indented,
                    ReferenceLoopHandling = Newtonsoft.Json.ReferenceLoopHandling.Ignore,
                    NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore,
                };
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(completePath));
                if (list != null)
                    txtOutput = Newtonsoft.Json.JsonConvert.SerializeObject(list, settings);
                if (column != null)
                    txtOutput = Newtonsoft.Json.JsonConvert.SerializeObject(column, settings);
                if (item != null)
                    txtOutput = Newtonsoft.Json.JsonConvert.SerializeObject(item, settings);
                if (page != null)
                    txtOutput = Newtonsoft.Json.JsonConvert.SerializeObject(page, settings);
                if (webPart != null)
                    txtOutput = Newtonsoft.Json.JsonConvert.SerializeObject(webPart, settings);
                if (contentType != null)
                    txtOutput = Newtonsoft.Json.JsonConvert.SerializeObject(contentType, settings);
                if (sitePermission != null)
                    txtOutput = Newtonsoft.Json.JsonConvert.SerializeObject(sitePermission, settings);
                if (txtOutput == null)
                    return false;
                System.IO.File.WriteAllText(completePath, txtOutput);
                Console.WriteLine("OK " + completePath);
                return true;                   
            }
            catch (Exception) { return false; }
        }

    }

}
