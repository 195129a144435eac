// Stand-in for Microsoft 365 (Entra ID sign-in and Graph): the tenant's data folder (layout at the top of Program.cs).
// Folder names are the ids; JSON files hold Graph's own shapes.

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace M365Stub
{
    internal sealed class Tenant
    {
        public readonly string Root;
        public readonly object Lock = new object();
        static readonly JsonSerializerOptions Indented = new JsonSerializerOptions { WriteIndented = true };

        public Tenant(string root)
        {
            Root = root;
        }

        public JsonObject Info => Read(P("tenant.json"));
        public string TenantId => S(Info, "tenantId");
        public List<string> Domains => (Info["domains"] as JsonArray ?? new JsonArray()).Select(d => (string)d).ToList();
        public string SharePointHost => S(Info, "sharePointHost") ?? Domains.FirstOrDefault()?.Split('.')[0] + ".sharepoint.com";
        public string MyHost => SharePointHost.Replace(".sharepoint.com", "-my.sharepoint.com");

        /// <summary>True for the tenant's id or one of its domain names.</summary>
        public bool IsTenant(string t)
            => t != null && (string.Equals(t, TenantId, StringComparison.OrdinalIgnoreCase) || Domains.Any(d => string.Equals(d, t, StringComparison.OrdinalIgnoreCase)));

        public bool IsApp(string appId)
            => appId != null && (Info["apps"] as JsonArray ?? new JsonArray()).Any(a => string.Equals((string)a, appId, StringComparison.OrdinalIgnoreCase));

        public string P(params string[] parts)
            => Path.Combine(new[] { Root }.Concat(parts).ToArray());

        // ---- JSON files ----

        public static JsonObject Read(string file)
            => File.Exists(file) ? JsonNode.Parse(File.ReadAllText(file)) as JsonObject : null;

        public static void Write(string file, JsonNode node)
        {
            System.IO.Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, node.ToJsonString(Indented));
        }

        /// <summary>Every "*.json" of a folder, with "id" set from the file name.</summary>
        public static List<JsonObject> ReadFiles(string dir)
        {
            if (!System.IO.Directory.Exists(dir))
                return new List<JsonObject>();
            return System.IO.Directory.GetFiles(dir, "*.json").OrderBy(f => f, StringComparer.Ordinal)
                .Select(f => WithId(Read(f), Path.GetFileNameWithoutExtension(f))).ToList();
        }

        /// <summary>The file "name" of every sub-folder, with "id" set from the folder name.</summary>
        public static List<JsonObject> ReadFolders(string dir, string name)
        {
            if (!System.IO.Directory.Exists(dir))
                return new List<JsonObject>();
            return System.IO.Directory.GetDirectories(dir).OrderBy(f => f, StringComparer.Ordinal)
                .Where(d => File.Exists(Path.Combine(d, name)))
                .Select(d => WithId(Read(Path.Combine(d, name)), Path.GetFileName(d))).ToList();
        }

        public static JsonObject ReadOne(string file, string id)
        {
            JsonObject o = Read(file);
            return o == null ? null : WithId(o, id);
        }

        static JsonObject WithId(JsonObject o, string id)
        {
            o["id"] = id;
            return o;
        }

        // ---- small helpers ----

        public static string S(JsonObject o, string key)
            => o != null && o[key] is JsonValue v && v.TryGetValue(out string s) ? s : null;

        public static string B64Url(byte[] bytes)
            => Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');

        public static byte[] FromB64Url(string s)
        {
            s = s.Replace('-', '+').Replace('_', '/');
            return Convert.FromBase64String(s.PadRight(s.Length + (4 - s.Length % 4) % 4, '='));
        }

        public static string NewId()
            => Guid.NewGuid().ToString();

        public static string Now()
            => DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");

        /// <summary>A deep copy without the stand-in's own keys.</summary>
        public static JsonObject Clean(JsonObject o, params string[] drop)
        {
            JsonObject c = (JsonObject)o.DeepClone();
            foreach (string k in drop)
                c.Remove(k);
            return c;
        }

        /// <summary>Copies the keys of "patch" onto "target" (a PATCH; null removes).</summary>
        public static void Merge(JsonObject target, JsonObject patch, params string[] keep)
        {
            foreach (KeyValuePair<string, JsonNode> kv in patch.ToList())
            {
                if (keep.Contains(kv.Key) || kv.Key.StartsWith("@odata.", StringComparison.Ordinal))
                    continue;
                if (kv.Value == null)
                    target.Remove(kv.Key);
                else
                    target[kv.Key] = kv.Value.DeepClone();
            }
        }

        // ---- entities ----

        public List<JsonObject> Users()
            => ReadFiles(P("users"));

        /// <summary>A user by id, userPrincipalName or mail.</summary>
        public JsonObject User(string key)
        {
            JsonObject u = ReadOne(P("users", key + ".json"), key);
            if (u != null)
                return u;
            return Users().FirstOrDefault(x => string.Equals(S(x, "userPrincipalName"), key, StringComparison.OrdinalIgnoreCase)
                                            || string.Equals(S(x, "mail"), key, StringComparison.OrdinalIgnoreCase));
        }

        public JsonObject Site(string id)
            => ReadOne(P("sites", id, "site.json"), id);

        public List<JsonObject> Sites()
            => ReadFolders(P("sites"), "site.json");

        public string SiteWebUrl(JsonObject site)
        {
            string url = S(site, "webUrl");
            if (url != null)
                return url;
            string name = Uri.EscapeDataString(S(site, "name") ?? S(site, "displayName") ?? S(site, "id"));
            JsonObject parent = S(site, "parentId") == null ? null : Site(S(site, "parentId"));
            return parent != null ? SiteWebUrl(parent) + "/" + name : "https://" + SharePointHost + "/sites/" + name;
        }

        public List<JsonObject> Drives()
            => ReadFolders(P("drives"), "drive.json");

        public JsonObject Drive(string id)
            => ReadOne(P("drives", id, "drive.json"), id);

        public JsonObject Team(string id)
            => ReadOne(P("teams", id, "team.json"), id);

        public JsonObject Channel(string teamId, string channelId)
            => ReadOne(P("teams", teamId, "channels", channelId, "channel.json"), channelId);

        public JsonObject Chat(string id)
            => ReadOne(P("chats", id, "chat.json"), id);
    }
}
