// Stand-in for Microsoft Graph's drive API (OneDrive and SharePoint document libraries): a drive is the folder
// drives/<id>/root of the data folder with its real files. Item ids name the path inside the drive ("root", or "01"
// and the path in base64url), so they hold across starts. Calls: the drive, item by id or by path (root:/a/b:),
// children (paged), content download, PUT content upload (items/{parent}:/{name}:/content), folder create
// (POST children), DELETE. Name conflicts: "fail" or "replace" (@microsoft.graph.conflictBehavior).

using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;

namespace M365Stub
{
    internal sealed class DriveApi
    {
        readonly Tenant tenant;

        public DriveApi(Tenant tenant)
        {
            this.tenant = tenant;
        }

        public static string ItemId(string rel)
            => rel == "" ? "root" : "01" + Tenant.B64Url(Encoding.UTF8.GetBytes(rel));

        static string RelOf(string id)
        {
            if (id == "root")
                return "";
            if (!id.StartsWith("01", StringComparison.Ordinal) || id.Length < 3)
                return null;
            try
            {
                return Encoding.UTF8.GetString(Tenant.FromB64Url(id.Substring(2)));
            }
            catch (FormatException)
            {
                return null;
            }
        }

        static string Join(string rel, string name)
        {
            name = name.Trim('/');
            return rel == "" ? name : name == "" ? rel : rel + "/" + name;
        }

        string Full(string driveId, string rel)
            => rel == "" ? tenant.P("drives", driveId, "root") : Path.Combine(tenant.P("drives", driveId, "root"), rel);

        public string DriveWebUrl(JsonObject drive)
        {
            if (Tenant.S(drive, "webUrl") != null)
                return Tenant.S(drive, "webUrl");
            string siteId = Tenant.S(drive, "siteId");
            if (siteId != null)
            {
                string name = Tenant.S(drive, "name") ?? "Documents";
                return tenant.SiteWebUrl(tenant.Site(siteId) ?? new JsonObject { ["id"] = siteId }) + "/" + Uri.EscapeDataString(name == "Documents" ? "Shared Documents" : name);
            }
            JsonObject user = tenant.User(Tenant.S(drive, "userId") ?? "") ?? new JsonObject();
            string upn = Tenant.S(user, "userPrincipalName") ?? Tenant.S(user, "mail") ?? Tenant.S(drive, "userId") ?? "";
            return "https://" + tenant.MyHost + "/personal/" + upn.Replace('@', '_').Replace('.', '_') + "/Documents";
        }

        static string DriveType(JsonObject d)
            => Tenant.S(d, "driveType") ?? (Tenant.S(d, "siteId") != null ? "documentLibrary" : "business");

        public JsonObject DriveOut(JsonObject d)
        {
            string id = Tenant.S(d, "id");
            JsonObject o = Tenant.Clean(d, "userId", "siteId", "quotaTotal");
            o["driveType"] = DriveType(d);
            o["webUrl"] = DriveWebUrl(d);
            string root = tenant.P("drives", id, "root");
            DateTime created = Directory.Exists(root) ? Directory.GetCreationTimeUtc(root) : DateTime.UtcNow;
            o["createdDateTime"] ??= created.ToString("yyyy-MM-ddTHH:mm:ssZ");
            o["lastModifiedDateTime"] ??= created.ToString("yyyy-MM-ddTHH:mm:ssZ");
            JsonObject user = Tenant.S(d, "userId") != null ? tenant.User(Tenant.S(d, "userId")) : null;
            if (user != null)
                o["owner"] = new JsonObject { ["user"] = new JsonObject { ["id"] = Tenant.S(user, "id"), ["displayName"] = Tenant.S(user, "displayName"), ["email"] = Tenant.S(user, "mail") } };
            long used = Directory.Exists(root) ? new DirectoryInfo(root).EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length) : 0;
            long total = d["quotaTotal"] != null ? (long)d["quotaTotal"] : 1099511627776L;
            o["quota"] = new JsonObject { ["deleted"] = 0, ["remaining"] = Math.Max(0, total - used), ["state"] = "normal", ["total"] = total, ["used"] = used };
            return o;
        }

        /// <summary>The driveItem for a path inside a drive, or null when nothing is there.</summary>
        public JsonObject ItemOut(JsonObject drive, string rel)
        {
            string driveId = Tenant.S(drive, "id");
            string full = Full(driveId, rel);
            bool isDir = Directory.Exists(full);
            if (!isDir && !File.Exists(full))
                return null;
            FileSystemInfo fi = isDir ? new DirectoryInfo(full) : new FileInfo(full);
            string created = fi.CreationTimeUtc.ToString("yyyy-MM-ddTHH:mm:ssZ"), modified = fi.LastWriteTimeUtc.ToString("yyyy-MM-ddTHH:mm:ssZ");
            string webUrl = DriveWebUrl(drive) + (rel == "" ? "" : "/" + string.Join("/", rel.Split('/').Select(Uri.EscapeDataString)));
            JsonObject o = new JsonObject
            {
                ["id"] = ItemId(rel),
                ["name"] = rel == "" ? "root" : Path.GetFileName(full),
                ["eTag"] = "\"{" + ItemId(rel) + "}," + fi.LastWriteTimeUtc.Ticks + "\"",
                ["createdDateTime"] = created,
                ["lastModifiedDateTime"] = modified,
                ["webUrl"] = webUrl,
                ["size"] = isDir ? ((DirectoryInfo)fi).EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length) : ((FileInfo)fi).Length,
                ["fileSystemInfo"] = new JsonObject { ["createdDateTime"] = created, ["lastModifiedDateTime"] = modified }
            };
            JsonObject parent = new JsonObject { ["driveType"] = DriveType(drive), ["driveId"] = driveId };
            if (rel != "")
            {
                string parentRel = rel.Contains('/') ? rel.Substring(0, rel.LastIndexOf('/')) : "";
                parent["id"] = ItemId(parentRel);
                parent["path"] = "/drives/" + driveId + "/root:" + (parentRel == "" ? "" : "/" + parentRel);
            }
            o["parentReference"] = parent;
            if (isDir)
                o["folder"] = new JsonObject { ["childCount"] = Directory.GetFileSystemEntries(full).Length };
            else
                o["file"] = new JsonObject { ["mimeType"] = "application/octet-stream" };
            if (rel == "")
                o["root"] = new JsonObject();
            return o;
        }

        /// <summary>Routes /drives/{driveId}{rest}: "" | /root | /items/{id}, then :/path: and /children or /content.</summary>
        public Result Handle(Req r, string driveId, string rest)
        {
            JsonObject drive = tenant.Drive(driveId);
            if (drive == null)
                return Result.NotFound("The drive could not be found.");
            if (rest == "")
                return r.Method == "GET" ? Result.Ok(DriveOut(drive)) : Result.Error(405, "invalidRequest", "Method not allowed.");
            string rel;
            if (rest.StartsWith("/root", StringComparison.Ordinal))
            {
                rel = "";
                rest = rest.Substring(5);
            }
            else if (rest.StartsWith("/items/", StringComparison.Ordinal))
            {
                int end = rest.IndexOfAny(new[] { '/', ':' }, 7);
                if (end < 0)
                    end = rest.Length;
                rel = RelOf(rest.Substring(7, end - 7));
                rest = rest.Substring(end);
                if (rel == null)
                    return Result.NotFound("The resource could not be found.");
            }
            else
                return Result.NotFound();
            if (rest.StartsWith(":", StringComparison.Ordinal))
            {
                int close = rest.IndexOf(':', 1);
                rel = Join(rel, close < 0 ? rest.Substring(1) : rest.Substring(1, close - 1));
                rest = close < 0 ? "" : rest.Substring(close + 1);
            }

            string full = Full(driveId, rel);
            bool exists = Directory.Exists(full) || File.Exists(full);
            switch (r.Method + " " + rest)
            {
                case "GET ":
                    return exists ? Result.Ok(ItemOut(drive, rel)) : Result.NotFound("The resource could not be found.");
                case "GET /children":
                    if (!Directory.Exists(full))
                        return Result.NotFound("The resource could not be found.");
                    return OData.Page(r, Directory.GetFileSystemEntries(full).OrderBy(e => e, StringComparer.OrdinalIgnoreCase)
                        .Select(e => ItemOut(drive, Join(rel, Path.GetFileName(e)))));
                case "GET /content":
                    return File.Exists(full) ? new Result { FilePath = full } : Result.NotFound("The resource could not be found.");
                case "PUT /content":
                    return Upload(r, drive, rel);
                case "POST /children":
                    return CreateFolder(r, drive, rel);
                case "DELETE ":
                    if (!exists || rel == "")
                        return Result.NotFound("The resource could not be found.");
                    if (Directory.Exists(full))
                        Directory.Delete(full, true);
                    else
                        File.Delete(full);
                    return Result.Empty(204);
            }
            return Result.Error(400, "invalidRequest", "Invalid request.");
        }

        Result Upload(Req r, JsonObject drive, string rel)
        {
            string driveId = Tenant.S(drive, "id");
            string full = Full(driveId, rel);
            if (rel == "" || Directory.Exists(full))
                return Result.Error(409, "nameAlreadyExists", "A folder with the same name already exists.");
            bool existed = File.Exists(full);
            string behavior = r.Q("@microsoft.graph.conflictBehavior") ?? "replace";
            if (existed && behavior == "fail")
                return Result.Error(409, "nameAlreadyExists", "The specified item name already exists.");
            Directory.CreateDirectory(Path.GetDirectoryName(full));
            File.WriteAllBytes(full, r.Body);
            return Result.Ok(ItemOut(drive, rel), existed ? 200 : 201);
        }

        Result CreateFolder(Req r, JsonObject drive, string parentRel)
        {
            string driveId = Tenant.S(drive, "id");
            if (!Directory.Exists(Full(driveId, parentRel)))
                return Result.NotFound("The resource could not be found.");
            JsonObject body = r.Json();
            string name = Tenant.S(body, "name");
            if (string.IsNullOrEmpty(name) || name.Contains('/'))
                return Result.Error(400, "invalidRequest", "Invalid name.");
            string rel = Join(parentRel, name);
            string full = Full(driveId, rel);
            string behavior = Tenant.S(body, "@microsoft.graph.conflictBehavior") ?? "fail";
            if (File.Exists(full) || Directory.Exists(full))
            {
                if (behavior == "replace" && Directory.Exists(full))
                    return Result.Ok(ItemOut(drive, rel), 201);
                return Result.Error(409, "nameAlreadyExists", "The specified item name already exists.");
            }
            Directory.CreateDirectory(Full(driveId, rel));
            return Result.Ok(ItemOut(drive, rel), 201);
        }
    }
}
