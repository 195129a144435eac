// Stand-in for Microsoft 365 (Entra ID sign-in and Graph): one request as the handlers see it, and one answer.

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.WebUtilities;

namespace M365Stub
{
    internal sealed class Req
    {
        public string Method;
        public string Host;
        public string Path;
        public Dictionary<string, string> Query = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public string Authorization;
        public byte[] Body;

        public static async Task<Req> From(HttpContext ctx)
        {
            Req r = new Req
            {
                Method = ctx.Request.Method.ToUpperInvariant(),
                Host = ctx.Request.Host.ToString(),
                // Kestrel leaves an encoded '/' in the path: the SDK writes "root:/a/b:" ids that way
                Path = (ctx.Request.Path.Value ?? "/").Replace("%2F", "/").Replace("%2f", "/").TrimEnd('/'),
                Authorization = ctx.Request.Headers.Authorization.ToString()
            };
            foreach (KeyValuePair<string, Microsoft.Extensions.Primitives.StringValues> q in ctx.Request.Query)
                r.Query[q.Key] = q.Value.ToString();
            using (MemoryStream ms = new MemoryStream())
            {
                await ctx.Request.Body.CopyToAsync(ms);
                r.Body = ms.ToArray();
            }
            return r;
        }

        public string Q(string name)
            => Query.TryGetValue(name, out string v) ? v : null;

        public JsonObject Json()
            => Body.Length == 0 ? new JsonObject() : JsonNode.Parse(Body) as JsonObject ?? new JsonObject();

        public Dictionary<string, string> Form()
            => QueryHelpers.ParseQuery(Encoding.UTF8.GetString(Body)).ToDictionary(kv => kv.Key, kv => kv.Value.ToString(), StringComparer.OrdinalIgnoreCase);
    }

    internal sealed class Result
    {
        public int Status = 200;
        public JsonNode Json;
        public string FilePath;
        public Dictionary<string, string> Headers = new Dictionary<string, string>();

        public static Result Ok(JsonNode json, int status = 200)
            => new Result { Status = status, Json = json };

        public static Result Empty(int status)
            => new Result { Status = status };

        /// <summary>Graph's error body: {"error":{"code":...,"message":...}}.</summary>
        public static Result Error(int status, string code, string message)
            => Ok(new JsonObject { ["error"] = new JsonObject { ["code"] = code, ["message"] = message } }, status);

        public static Result NotFound(string message = "The resource could not be found.")
            => Error(404, "itemNotFound", message);

        /// <summary>An OAuth 2.0 error as Entra ID words it.</summary>
        public static Result OAuthError(int status, string error, string description)
        {
            return Ok(new JsonObject
            {
                ["error"] = error,
                ["error_description"] = description,
                ["correlation_id"] = Guid.NewGuid().ToString()
            }, status);
        }

        public async Task Write(HttpContext ctx)
        {
            ctx.Response.StatusCode = Status;
            foreach (KeyValuePair<string, string> h in Headers)
                ctx.Response.Headers[h.Key] = h.Value;
            if (Json != null)
            {
                ctx.Response.ContentType = "application/json; charset=utf-8";
                await ctx.Response.WriteAsync(Json.ToJsonString());
            }
            else if (FilePath != null)
            {
                ctx.Response.ContentType = "application/octet-stream";
                ctx.Response.ContentLength = new FileInfo(FilePath).Length;
                await ctx.Response.SendFileAsync(FilePath);
            }
        }
    }
}
