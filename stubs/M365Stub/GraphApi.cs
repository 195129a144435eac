// Stand-in for Microsoft Graph v1.0 (graph.microsoft.com/v1.0): the calls the Dorletia jobs make (users, groups,
// mailbox settings, sites and subsites, lists with columns and items, site pages with web parts, teams, channels,
// members, channel messages with replies, chats) over the tenant's data folder. Drives are in DriveApi.

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;

namespace M365Stub
{
    internal sealed class GraphApi
    {
        readonly Tenant tenant;
        readonly Auth auth;
        readonly DriveApi drives;

        public GraphApi(Tenant tenant, Auth auth)
        {
            this.tenant = tenant;
            this.auth = auth;
            drives = new DriveApi(tenant);
        }

        public Result Handle(Req r)
        {
            Result denied = auth.Check(r, Auth.GraphAudience);
            if (denied != null)
                return denied;
            string path = r.Path.Substring("/v1.0".Length);
            lock (tenant.Lock)
            {
                if (path.StartsWith("/drives/", StringComparison.Ordinal))
                {
                    int end = path.IndexOf('/', 8);
                    return drives.Handle(r, end < 0 ? path.Substring(8) : path.Substring(8, end - 8), end < 0 ? "" : path.Substring(end));
                }
                // the SDK's cast segment of site pages adds nothing here
                string[] s = path.Trim('/').Split('/').Where(x => x != "graph.sitePage" && x != "microsoft.graph.sitePage").ToArray();
                // the route: method and the path with every id (odd segments) as "*", e.g. "GET sites/*/lists/*/items"
                string route = r.Method + " " + string.Join("/", s.Select((x, i) => i % 2 == 1 ? "*" : x));
                if (s.Length < 2 && route != "GET users" && route != "GET groups" && route != "GET sites" && route != "POST teams")
                    return NoRoute();
                switch (s[0])
                {
                    case "users": return Users(r, route, s);
                    case "groups": return Groups(r, route, s);
                    case "sites": return Sites(r, route, s);
                    case "teams": return Teams(r, route, s);
                    case "chats": return Chats(r, route, s);
                }
                return NoRoute();
            }
        }

        static Result NoRoute()
            => Result.Error(400, "BadRequest", "No HTTP resource was found that matches the request.");

        static Result Missing(string what)
            => Result.Error(404, "Request_ResourceNotFound", $"Resource '{what}' does not exist or one of its queried reference-property objects are not present.");

        static IEnumerable<JsonObject> Members(JsonObject owner)
            => (owner["members"] as JsonArray ?? new JsonArray()).OfType<JsonObject>();

        // ---------------- users and groups ----------------

        JsonObject UserOut(JsonObject u)
        {
            JsonObject o = Tenant.Clean(u, "mailboxSettings");
            o["userPrincipalName"] ??= Tenant.S(u, "mail");
            o["accountEnabled"] ??= true;
            o["userType"] ??= "Member";
            return o;
        }

        Result Users(Req r, string route, string[] s)
        {
            if (route == "GET users")
                return OData.Page(r, tenant.Users().Select(UserOut));
            JsonObject u = tenant.User(s[1]);
            if (u == null)
                return Missing(s[1]);
            string id = Tenant.S(u, "id");
            switch (route)
            {
                case "GET users/*":
                    return Result.Ok(UserOut(u));
                case "GET users/*/drives":
                    return OData.Page(r, tenant.Drives().Where(d => Tenant.S(d, "userId") == id).Select(drives.DriveOut));
                case "GET users/*/mailboxSettings":
                    return Result.Ok(u["mailboxSettings"]?.DeepClone() ?? new JsonObject { ["userPurpose"] = "user" });
                case "GET users/*/joinedTeams":
                    return OData.Page(r, Tenant.ReadFolders(tenant.P("teams"), "team.json").Where(t => Members(t).Any(m => Tenant.S(m, "userId") == id)).Select(TeamOut));
                case "GET users/*/chats":
                    return OData.Page(r, Tenant.ReadFolders(tenant.P("chats"), "chat.json").Where(c => Members(c).Any(m => Tenant.S(m, "userId") == id)).Select(ChatOut));
            }
            return NoRoute();
        }

        Result Groups(Req r, string route, string[] s)
        {
            if (route == "GET groups")
                return OData.Page(r, Tenant.ReadFiles(tenant.P("groups")).Select(g => Tenant.Clean(g, "memberIds")));
            JsonObject g = Tenant.ReadOne(tenant.P("groups", s[1] + ".json"), s[1]);
            if (g == null)
                return Missing(s[1]);
            if (route != "GET groups/*/members")
                return NoRoute();
            return OData.Page(r, (g["memberIds"] as JsonArray ?? new JsonArray()).Select(m => tenant.User((string)m)).Where(u => u != null)
                .Select(u => { JsonObject o = UserOut(u); o.Insert(0, "@odata.type", "#microsoft.graph.user"); return o; }));
        }

        // ---------------- sites, lists, pages ----------------

        JsonObject SiteOut(JsonObject site)
        {
            JsonObject o = Tenant.Clean(site, "parentId", "permissions");
            o["name"] ??= Tenant.S(site, "displayName");
            o["displayName"] ??= Tenant.S(site, "name");
            o["webUrl"] = tenant.SiteWebUrl(site);
            o["createdDateTime"] ??= "2024-01-01T00:00:00Z";
            o["lastModifiedDateTime"] ??= o["createdDateTime"].DeepClone();
            o["siteCollection"] = new JsonObject { ["hostname"] = tenant.SharePointHost };
            return o;
        }

        JsonObject ListOut(JsonObject site, string listDir, JsonObject list, string expand)
        {
            JsonObject o = Tenant.Clean(list, "columns", "items");
            o["name"] ??= Tenant.S(list, "displayName");
            o["displayName"] ??= Tenant.S(list, "name");
            JsonObject info = o["list"] as JsonObject ?? new JsonObject();
            info["template"] ??= "genericList";
            info["hidden"] ??= false;
            info["contentTypesEnabled"] ??= false;
            o["list"] = info;
            o["webUrl"] = tenant.SiteWebUrl(site) + "/Lists/" + Uri.EscapeDataString(Tenant.S(list, "name") ?? Tenant.S(list, "displayName") ?? "");
            if ((expand ?? "").Contains("columns", StringComparison.OrdinalIgnoreCase))
                o["columns"] = new JsonArray(Tenant.ReadFiles(Path.Combine(listDir, "columns")).ToArray<JsonNode>());
            if ((expand ?? "").Contains("items", StringComparison.OrdinalIgnoreCase))
                o["items"] = new JsonArray(Tenant.ReadFiles(Path.Combine(listDir, "items")).OrderBy(ItemNumber).Select(i => ItemOut(site, list, i)).ToArray<JsonNode>());
            return o;
        }

        static int ItemNumber(JsonObject item)
            => int.TryParse(Tenant.S(item, "id"), out int n) ? n : int.MaxValue;

        JsonObject ItemOut(JsonObject site, JsonObject list, JsonObject item)
        {
            string id = Tenant.S(item, "id");
            JsonObject o = Tenant.Clean(item, "fields");
            o["webUrl"] = tenant.SiteWebUrl(site) + "/Lists/" + Uri.EscapeDataString(Tenant.S(list, "name") ?? Tenant.S(list, "displayName") ?? "") + "/DispForm.aspx?ID=" + id;
            o["contentType"] = new JsonObject { ["id"] = "0x01", ["name"] = "Item" };
            JsonObject fields = (JsonObject)(item["fields"]?.DeepClone() ?? new JsonObject());
            fields["id"] = id;
            fields["Created"] = o["createdDateTime"]?.DeepClone();
            fields["Modified"] = o["lastModifiedDateTime"]?.DeepClone();
            o["fields"] = fields;
            return o;
        }

        static JsonObject NewColumn(JsonObject body)
        {
            JsonObject c = Tenant.Clean(body, "@odata.type");
            c["id"] = Tenant.NewId();
            c["displayName"] ??= Tenant.S(body, "name");
            foreach (string flag in new[] { "required", "indexed", "enforceUniqueValues", "readOnly", "hidden" })
                c[flag] ??= false;
            c["columnGroup"] ??= "Custom Columns";
            return c;
        }

        /// <summary>Item fields must name columns of the list (or "&lt;column&gt;LookupId").</summary>
        static Result CheckFields(string colDir, JsonObject fields)
        {
            HashSet<string> names = new HashSet<string>(Tenant.ReadFiles(colDir).Select(c => Tenant.S(c, "name")).Where(n => n != null), StringComparer.OrdinalIgnoreCase);
            string bad = fields.Select(kv => kv.Key).FirstOrDefault(k => !k.StartsWith("@odata.", StringComparison.Ordinal) && !names.Contains(k)
                && !(k.EndsWith("LookupId", StringComparison.Ordinal) && names.Contains(k.Substring(0, k.Length - 8))));
            return bad == null ? null : Result.Error(400, "invalidRequest", $"Field '{bad}' is not recognized");
        }

        JsonObject PageOut(JsonObject page)
        {
            JsonObject o = Tenant.Clean(page, "@odata.type");
            o.Insert(0, "@odata.type", "#microsoft.graph.sitePage");
            o["webUrl"] = "SitePages/" + Tenant.S(page, "name");
            o["pageLayout"] ??= "article";
            o["promotionKind"] ??= "page";
            o["createdDateTime"] ??= "2024-01-01T00:00:00Z";
            o["lastModifiedDateTime"] ??= o["createdDateTime"].DeepClone();
            o["webParts"] ??= new JsonArray();
            return o;
        }

        static void Stamp(JsonObject o, bool created)
        {
            if (created)
                o["createdDateTime"] = Tenant.Now();
            o["lastModifiedDateTime"] = Tenant.Now();
        }

        Result Sites(Req r, string route, string[] s)
        {
            if (route == "GET sites")
            {
                string search = (r.Q("search") ?? r.Q("$search"))?.Trim('"');
                return OData.Page(r, tenant.Sites().Where(x => search == null ? Tenant.S(x, "parentId") == null
                    : search == "*" || ((Tenant.S(x, "name") ?? "") + "\n" + Tenant.S(x, "displayName")).Contains(search, StringComparison.OrdinalIgnoreCase)).Select(SiteOut));
            }
            JsonObject site = tenant.Site(s[1]);
            if (site == null)
                return Result.Error(404, "itemNotFound", "Requested site could not be found");
            string siteId = s[1];
            string listsDir = tenant.P("sites", siteId, "lists"), listDir = Path.Combine(listsDir, s.Length > 3 ? s[3] : "-");
            string pagesDir = tenant.P("sites", siteId, "pages"), pageFile = Path.Combine(pagesDir, (s.Length > 3 ? s[3] : "-") + ".json");
            JsonObject list = null, page = null;
            if (s.Length > 3 && s[2] == "lists" && (list = Tenant.ReadOne(Path.Combine(listDir, "list.json"), s[3])) == null)
                return Result.NotFound("The specified list was not found.");
            if (s.Length > 3 && s[2] == "pages" && (page = Tenant.ReadOne(pageFile, s[3])) == null)
                return Result.NotFound("The page could not be found.");
            string colDir = Path.Combine(listDir, "columns"), itemDir = Path.Combine(listDir, "items");
            JsonObject body = r.Method == "POST" || r.Method == "PATCH" ? r.Json() : null;

            switch (route)
            {
                case "GET sites/*":
                    return Result.Ok(SiteOut(site));
                case "GET sites/*/sites":
                    return OData.Page(r, tenant.Sites().Where(x => Tenant.S(x, "parentId") == siteId).Select(SiteOut));
                case "GET sites/*/drives":
                    return OData.Page(r, tenant.Drives().Where(d => Tenant.S(d, "siteId") == siteId).Select(drives.DriveOut));
                case "GET sites/*/permissions":
                    return OData.Page(r, (site["permissions"] as JsonArray ?? new JsonArray()).OfType<JsonObject>().Select(p => (JsonObject)p.DeepClone()));

                case "GET sites/*/lists":
                    return OData.Page(r, Tenant.ReadFolders(listsDir, "list.json").Select(l => ListOut(site, Path.Combine(listsDir, Tenant.S(l, "id")), l, r.Q("$expand"))));
                case "POST sites/*/lists":
                {
                    string displayName = Tenant.S(body, "displayName");
                    if (string.IsNullOrWhiteSpace(displayName))
                        return Result.Error(400, "invalidRequest", "The displayName of a list is required.");
                    string name = Tenant.S(body, "name") ?? displayName.Replace(" ", "");
                    if (Tenant.ReadFolders(listsDir, "list.json").Any(l => string.Equals(Tenant.S(l, "name"), name, StringComparison.OrdinalIgnoreCase)
                                                                       || string.Equals(Tenant.S(l, "displayName"), displayName, StringComparison.OrdinalIgnoreCase)))
                        return Result.Error(409, "nameAlreadyExists", "A list, survey, discussion board, or document library with the specified title already exists in this Web site.");
                    string id = Tenant.NewId();
                    string dir = Path.Combine(listsDir, id);
                    list = Tenant.Clean(body, "@odata.type", "columns", "items");
                    list["id"] = id;
                    list["name"] = name;
                    Stamp(list, true);
                    Tenant.Write(Path.Combine(dir, "list.json"), list);
                    JsonObject title = new JsonObject { ["name"] = "Title", ["text"] = new JsonObject { ["allowMultipleLines"] = false, ["maxLength"] = 255 } };
                    foreach (JsonObject c in new[] { title }.Concat((body["columns"] as JsonArray ?? new JsonArray()).OfType<JsonObject>()).Select(NewColumn))
                        Tenant.Write(Path.Combine(dir, "columns", Tenant.S(c, "id") + ".json"), c);
                    return Result.Ok(ListOut(site, dir, list, null), 201);
                }
                case "GET sites/*/lists/*":
                    return Result.Ok(ListOut(site, listDir, list, r.Q("$expand")));
                case "PATCH sites/*/lists/*":
                    Tenant.Merge(list, Tenant.Clean(body, "columns", "items"), "id");
                    Stamp(list, false);
                    Tenant.Write(Path.Combine(listDir, "list.json"), list);
                    return Result.Ok(ListOut(site, listDir, list, null));

                case "GET sites/*/lists/*/columns":
                    return OData.Page(r, Tenant.ReadFiles(colDir));
                case "POST sites/*/lists/*/columns":
                {
                    string name = Tenant.S(body, "name");
                    if (string.IsNullOrWhiteSpace(name))
                        return Result.Error(400, "invalidRequest", "The name of a column is required.");
                    if (Tenant.ReadFiles(colDir).Any(c => string.Equals(Tenant.S(c, "name"), name, StringComparison.OrdinalIgnoreCase)))
                        return Result.Error(409, "nameAlreadyExists", $"A duplicate field name \"{name}\" was found.");
                    JsonObject col = NewColumn(body);
                    Tenant.Write(Path.Combine(colDir, Tenant.S(col, "id") + ".json"), col);
                    return Result.Ok(col, 201);
                }
                case "PATCH sites/*/lists/*/columns/*":
                {
                    JsonObject col = Tenant.ReadOne(Path.Combine(colDir, s[5] + ".json"), s[5]);
                    if (col == null)
                        return Result.NotFound("Column not found.");
                    Tenant.Merge(col, body, "id", "name");
                    Tenant.Write(Path.Combine(colDir, s[5] + ".json"), col);
                    return Result.Ok(col);
                }

                case "GET sites/*/lists/*/items":
                    return OData.Page(r, Tenant.ReadFiles(itemDir).OrderBy(ItemNumber).Select(i => ItemOut(site, list, i)));
                case "POST sites/*/lists/*/items":
                case "PATCH sites/*/lists/*/items/*":
                {
                    JsonObject fields = body["fields"] as JsonObject ?? new JsonObject();
                    Result bad = CheckFields(colDir, fields);
                    if (bad != null)
                        return bad;
                    bool create = r.Method == "POST";
                    string id = create ? (Tenant.ReadFiles(itemDir).Select(ItemNumber).Where(n => n != int.MaxValue).DefaultIfEmpty(0).Max() + 1).ToString() : s[5];
                    JsonObject item = create ? new JsonObject { ["id"] = id, ["fields"] = new JsonObject() } : Tenant.ReadOne(Path.Combine(itemDir, id + ".json"), id);
                    if (item == null)
                        return Result.NotFound("The specified list item was not found.");
                    JsonObject stored = item["fields"] as JsonObject ?? new JsonObject();
                    Tenant.Merge(stored, fields);
                    item["fields"] = stored.Parent == null ? stored : stored.DeepClone();
                    Stamp(item, create);
                    Tenant.Write(Path.Combine(itemDir, id + ".json"), item);
                    return Result.Ok(ItemOut(site, list, item), create ? 201 : 200);
                }

                case "GET sites/*/pages":
                    return OData.Page(r, Tenant.ReadFiles(pagesDir).Select(PageOut));
                case "POST sites/*/pages":
                {
                    string name = Tenant.S(body, "name");
                    if (string.IsNullOrWhiteSpace(name))
                        return Result.Error(400, "invalidRequest", "The name of a page is required.");
                    if (Tenant.ReadFiles(pagesDir).Any(p => string.Equals(Tenant.S(p, "name"), name, StringComparison.OrdinalIgnoreCase)))
                        return Result.Error(409, "nameAlreadyExists", "A page with the same name already exists.");
                    page = Tenant.Clean(body, "@odata.type", "id");
                    page["id"] = Tenant.NewId();
                    Stamp(page, true);
                    page["webParts"] ??= new JsonArray();
                    foreach (JsonObject wp in ((JsonArray)page["webParts"]).OfType<JsonObject>())
                        wp["id"] ??= Tenant.NewId();
                    Tenant.Write(Path.Combine(pagesDir, Tenant.S(page, "id") + ".json"), page);
                    return Result.Ok(PageOut(page), 201);
                }
                case "GET sites/*/pages/*":
                    return Result.Ok(PageOut(page));
                case "PATCH sites/*/pages/*":
                    Tenant.Merge(page, body, "id");
                    Stamp(page, false);
                    Tenant.Write(pageFile, page);
                    return Result.Ok(PageOut(page));
                case "POST sites/*/pages/*/webParts":
                case "PATCH sites/*/pages/*/webParts/*":
                {
                    JsonArray parts = page["webParts"] as JsonArray ?? new JsonArray();
                    page["webParts"] = parts;
                    JsonObject wp = r.Method == "POST" ? new JsonObject { ["id"] = Tenant.NewId() } : parts.OfType<JsonObject>().FirstOrDefault(w => Tenant.S(w, "id") == s[5]);
                    if (wp == null)
                        return Result.NotFound("The web part could not be found.");
                    Tenant.Merge(wp, body, "id");
                    if (body["@odata.type"] != null)
                        wp["@odata.type"] = body["@odata.type"].DeepClone();
                    if (r.Method == "POST")
                        parts.Add(wp);
                    Stamp(page, false);
                    Tenant.Write(pageFile, page);
                    return Result.Ok(wp.DeepClone(), r.Method == "POST" ? 201 : 200);
                }
            }
            return NoRoute();
        }

        // ---------------- teams, channels, members, messages, chats ----------------

        JsonObject TeamOut(JsonObject t)
        {
            JsonObject o = Tenant.Clean(t, "members", "siteId");
            o["visibility"] ??= "private";
            o["isArchived"] ??= false;
            o["webUrl"] = "https://teams.microsoft.com/l/team/" + Uri.EscapeDataString(Tenant.S(t, "id"));
            o["tenantId"] = tenant.TenantId;
            return o;
        }

        JsonObject ChannelOut(string teamId, JsonObject c)
        {
            JsonObject o = Tenant.Clean(c, "members");
            o["membershipType"] ??= "standard";
            o["createdDateTime"] ??= "2024-01-01T00:00:00Z";
            o["webUrl"] = "https://teams.microsoft.com/l/channel/" + Uri.EscapeDataString(Tenant.S(c, "id")) + "?groupId=" + teamId;
            return o;
        }

        JsonObject ChatOut(JsonObject c)
        {
            JsonObject o = Tenant.Clean(c, "members");
            o["chatType"] ??= "group";
            o["createdDateTime"] ??= "2024-01-01T00:00:00Z";
            o["lastUpdatedDateTime"] ??= o["createdDateTime"].DeepClone();
            o["tenantId"] = tenant.TenantId;
            o["webUrl"] = "https://teams.microsoft.com/l/chat/" + Uri.EscapeDataString(Tenant.S(c, "id")) + "/0?tenantId=" + tenant.TenantId;
            return o;
        }

        JsonObject MemberOut(string scopeId, JsonObject m)
        {
            string userId = Tenant.S(m, "userId");
            JsonObject u = tenant.User(userId ?? "") ?? new JsonObject();
            return new JsonObject
            {
                ["@odata.type"] = "#microsoft.graph.aadUserConversationMember",
                ["id"] = Convert.ToBase64String(Encoding.UTF8.GetBytes(scopeId + "##" + userId)),
                ["roles"] = m["roles"]?.DeepClone() ?? new JsonArray(),
                ["displayName"] = Tenant.S(u, "displayName"),
                ["visibleHistoryStartDateTime"] = "0001-01-01T00:00:00Z",
                ["userId"] = userId,
                ["email"] = Tenant.S(u, "mail"),
                ["tenantId"] = tenant.TenantId
            };
        }

        /// <summary>A member as a POST body gives it: "user@odata.bind": ".../users('id')" or ".../users/id".</summary>
        static JsonObject MemberIn(JsonObject body)
        {
            string bind = Tenant.S(body, "user@odata.bind") ?? "";
            int at = bind.LastIndexOf("users", StringComparison.Ordinal);
            string userId = at >= 0 ? bind.Substring(at + 5).Trim('/', '(', ')', '\'') : Tenant.S(body, "userId");
            return new JsonObject { ["userId"] = userId, ["roles"] = body["roles"]?.DeepClone() ?? new JsonArray() };
        }

        static JsonArray MembersIn(JsonObject body)
            => new JsonArray((body["members"] as JsonArray ?? new JsonArray()).OfType<JsonObject>().Select(MemberIn).ToArray<JsonNode>());

        static JsonObject MessageOut(JsonObject m, JsonObject context)
        {
            JsonObject o = Tenant.Clean(m, "replies");
            foreach (KeyValuePair<string, JsonNode> kv in context)
                o[kv.Key] ??= kv.Value?.DeepClone();
            o["messageType"] ??= "message";
            o["importance"] ??= "normal";
            o["locale"] ??= "en-us";
            o["createdDateTime"] ??= "2024-01-01T00:00:00Z";
            o["lastModifiedDateTime"] ??= o["createdDateTime"].DeepClone();
            foreach (string k in new[] { "attachments", "mentions", "reactions" })
                o[k] ??= new JsonArray();
            return o;
        }

        static JsonObject NewChannel(string name, string description, string membershipType)
        {
            return new JsonObject
            {
                ["id"] = "19:" + Guid.NewGuid().ToString("N") + "@thread.tacv2",
                ["displayName"] = name,
                ["description"] = description,
                ["membershipType"] = membershipType,
                ["createdDateTime"] = Tenant.Now()
            };
        }

        Result Teams(Req r, string route, string[] s)
        {
            if (route == "POST teams")
                return CreateTeam(r.Json());
            JsonObject team = tenant.Team(s[1]);
            if (team == null)
                return Result.Error(404, "NotFound", $"No team found with Group Id {s[1]}");
            string teamId = s[1], channelsDir = tenant.P("teams", teamId, "channels");
            JsonObject channel = s.Length > 3 ? tenant.Channel(teamId, s[3]) : null;
            if (s.Length > 3 && channel == null)
                return Result.Error(404, "NotFound", "Channel not found.");
            string messagesDir = Path.Combine(channelsDir, s.Length > 3 ? s[3] : "-", "messages");
            JsonObject context = new JsonObject { ["channelIdentity"] = new JsonObject { ["teamId"] = teamId, ["channelId"] = s.Length > 3 ? s[3] : null } };
            switch (route)
            {
                case "GET teams/*/members":
                    return OData.Page(r, Members(team).Select(m => MemberOut(teamId, m)));
                case "POST teams/*/members":
                {
                    JsonObject m = MemberIn(r.Json());
                    if (tenant.User(Tenant.S(m, "userId") ?? "") == null)
                        return Result.Error(404, "NotFound", "User not found.");
                    JsonArray list = team["members"] as JsonArray ?? new JsonArray();
                    team["members"] = list;
                    JsonObject old = list.OfType<JsonObject>().FirstOrDefault(x => Tenant.S(x, "userId") == Tenant.S(m, "userId"));
                    if (old != null)
                        old["roles"] = m["roles"].DeepClone();
                    else
                        list.Add(m);
                    Tenant.Write(tenant.P("teams", teamId, "team.json"), team);
                    return Result.Ok(MemberOut(teamId, m), 201);
                }
                case "GET teams/*/channels":
                    return OData.Page(r, Tenant.ReadFolders(channelsDir, "channel.json").Select(c => ChannelOut(teamId, c)));
                case "POST teams/*/channels":
                {
                    JsonObject body = r.Json();
                    string name = Tenant.S(body, "displayName");
                    if (string.IsNullOrWhiteSpace(name))
                        return Result.Error(400, "BadRequest", "The displayName of a channel is required.");
                    if (Tenant.ReadFolders(channelsDir, "channel.json").Any(c => string.Equals(Tenant.S(c, "displayName"), name, StringComparison.OrdinalIgnoreCase)))
                        return Result.Error(400, "NameAlreadyExists", "Channel name already existed, please use other name.");
                    JsonObject ch = NewChannel(name, Tenant.S(body, "description"), Tenant.S(body, "membershipType") ?? "standard");
                    ch["members"] = MembersIn(body);
                    Tenant.Write(Path.Combine(channelsDir, Tenant.S(ch, "id"), "channel.json"), ch);
                    return Result.Ok(ChannelOut(teamId, ch), 201);
                }
                case "GET teams/*/channels/*/members":
                    // a standard channel has the team's members, a private or shared one its own
                    return OData.Page(r, Members((Tenant.S(channel, "membershipType") ?? "standard") == "standard" ? team : channel).Select(m => MemberOut(s[3], m)));
                case "GET teams/*/channels/*/filesFolder":
                    return FilesFolder(team, channel);
                case "GET teams/*/channels/*/messages":
                    return OData.Page(r, Tenant.ReadFiles(messagesDir).Select(m => MessageOut(m, context)));
                case "GET teams/*/channels/*/messages/*/replies":
                {
                    JsonObject message = Tenant.ReadOne(Path.Combine(messagesDir, s[5] + ".json"), s[5]);
                    if (message == null)
                        return Result.Error(404, "NotFound", "Message not found.");
                    context["replyToId"] = s[5];
                    return OData.Page(r, (message["replies"] as JsonArray ?? new JsonArray()).OfType<JsonObject>().Select(m => MessageOut(m, context)));
                }
            }
            return NoRoute();
        }

        /// <summary>POST /teams: a new team with its group, its SharePoint site and library, and the General channel.
        /// Graph answers 202 with the new team's address in Content-Location.</summary>
        Result CreateTeam(JsonObject body)
        {
            string name = Tenant.S(body, "displayName"), description = Tenant.S(body, "description");
            if (string.IsNullOrWhiteSpace(name) || Tenant.S(body, "template@odata.bind") == null)
                return Result.Error(400, "BadRequest", "A team needs a displayName and a template (template@odata.bind).");
            string nick = new string(name.Where(char.IsLetterOrDigit).ToArray());
            string teamId = Tenant.NewId(), siteId = Tenant.NewId(), driveId = "b!" + Guid.NewGuid().ToString("N");
            JsonArray members = MembersIn(body);
            Tenant.Write(tenant.P("sites", siteId, "site.json"), new JsonObject
            {
                ["id"] = siteId, ["name"] = nick, ["displayName"] = name, ["description"] = description, ["createdDateTime"] = Tenant.Now()
            });
            Tenant.Write(tenant.P("drives", driveId, "drive.json"), new JsonObject { ["id"] = driveId, ["name"] = "Documents", ["driveType"] = "documentLibrary", ["siteId"] = siteId });
            Directory.CreateDirectory(tenant.P("drives", driveId, "root"));
            Tenant.Write(tenant.P("groups", teamId + ".json"), new JsonObject
            {
                ["id"] = teamId, ["displayName"] = name, ["description"] = description, ["mail"] = nick + "@" + tenant.Domains.FirstOrDefault(),
                ["mailNickname"] = nick, ["mailEnabled"] = true, ["securityEnabled"] = false, ["groupTypes"] = new JsonArray("Unified"),
                ["memberIds"] = new JsonArray(members.Select(m => (JsonNode)Tenant.S((JsonObject)m, "userId")).ToArray())
            });
            Tenant.Write(tenant.P("teams", teamId, "team.json"), new JsonObject
            {
                ["id"] = teamId, ["displayName"] = name, ["description"] = description,
                ["visibility"] = Tenant.S(body, "visibility") ?? "private", ["siteId"] = siteId, ["members"] = members
            });
            JsonObject general = NewChannel("General", description, "standard");
            Tenant.Write(tenant.P("teams", teamId, "channels", Tenant.S(general, "id"), "channel.json"), general);

            Result res = Result.Empty(202);
            res.Headers["Location"] = $"/teams('{teamId}')/operations('{Tenant.NewId()}')";
            res.Headers["Content-Location"] = $"/teams('{teamId}')";
            return res;
        }

        /// <summary>The channel's folder (its display name) in the team site's "Documents" library, made when missing.</summary>
        Result FilesFolder(JsonObject team, JsonObject channel)
        {
            string siteId = Tenant.S(team, "siteId");
            JsonObject drive = tenant.Drives().Where(d => siteId != null && Tenant.S(d, "siteId") == siteId)
                .OrderBy(d => Tenant.S(d, "name") == "Documents" ? 0 : 1).FirstOrDefault();
            if (drive == null)
                return Result.Error(404, "NotFound", "The files folder of the channel is not provisioned.");
            string rel = Tenant.S(channel, "displayName");
            Directory.CreateDirectory(tenant.P("drives", Tenant.S(drive, "id"), "root", rel));
            return Result.Ok(drives.ItemOut(drive, rel));
        }

        Result Chats(Req r, string route, string[] s)
        {
            JsonObject chat = tenant.Chat(s[1]);
            if (chat == null)
                return Result.Error(404, "NotFound", "Chat not found.");
            switch (route)
            {
                case "GET chats/*/members":
                    return OData.Page(r, Members(chat).Select(m => MemberOut(s[1], m)));
                case "GET chats/*/messages":
                    return OData.Page(r, Tenant.ReadFiles(tenant.P("chats", s[1], "messages")).Select(m => MessageOut(m, new JsonObject { ["chatId"] = s[1] })));
            }
            return NoRoute();
        }
    }
}
