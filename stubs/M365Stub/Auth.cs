// Stand-in for Microsoft Entra ID sign-in (login.microsoftonline.com): what MSAL.NET asks for when the program signs
// in as an application with a client assertion (client credentials) and as a user with the device code, which the
// stand-in completes at once. Tokens are opaque random strings that it remembers; Graph calls must carry one.

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace M365Stub
{
    internal sealed class Auth
    {
        public const string GraphAudience = "https://graph.microsoft.com";
        const string Login = "https://login.microsoftonline.com";
        static readonly string[] Audiences = { GraphAudience, "https://outlook.office365.com" };

        sealed class Grant
        {
            public string AppId;
            public string Audience;
            public string UserId;
            public string Scope;
            public DateTime Expires;
        }

        readonly Tenant tenant;
        readonly ConcurrentDictionary<string, Grant> tokens = new ConcurrentDictionary<string, Grant>();
        readonly ConcurrentDictionary<string, Grant> deviceCodes = new ConcurrentDictionary<string, Grant>();

        public Auth(Tenant tenant)
        {
            this.tenant = tenant;
        }

        public Result Handle(Req r)
        {
            string[] seg = r.Path.Trim('/').Split('/');
            if (r.Method == "GET" && seg.Length >= 2 && seg[seg.Length - 2] == "discovery" && seg[seg.Length - 1] == "instance")
                return Discovery(r);
            if (seg.Length < 2)
                return Result.NotFound();
            string t = seg[0];
            string rest = string.Join("/", seg.Skip(1));
            if (!tenant.IsTenant(t))
                return Result.OAuthError(400, "invalid_request", $"AADSTS90002: Tenant '{t}' not found. Check to make sure you have the correct tenant ID and are signing into the correct cloud.");
            if (r.Method == "GET" && (rest == "v2.0/.well-known/openid-configuration" || rest == ".well-known/openid-configuration"))
                return OpenIdConfiguration(t);
            if (r.Method == "POST" && rest == "oauth2/v2.0/token")
                return Token(r);
            if (r.Method == "POST" && rest == "oauth2/v2.0/devicecode")
                return DeviceCode(r);
            return Result.NotFound();
        }

        Result Discovery(Req r)
        {
            string endpoint = r.Q("authorization_endpoint") ?? "";
            string[] parts = endpoint.Replace(Login + "/", "").Split('/');
            string t = parts.Length > 0 && parts[0] != "" ? parts[0] : "common";
            if (t != "common" && t != "organizations" && !tenant.IsTenant(t))
                return Result.OAuthError(400, "invalid_instance", $"AADSTS50049: Unknown or invalid instance.");
            return Result.Ok(new JsonObject
            {
                ["tenant_discovery_endpoint"] = $"{Login}/{t}/v2.0/.well-known/openid-configuration",
                ["api-version"] = "1.1",
                ["metadata"] = new JsonArray(new JsonObject
                {
                    ["preferred_network"] = "login.microsoftonline.com",
                    ["preferred_cache"] = "login.windows.net",
                    ["aliases"] = new JsonArray("login.microsoftonline.com", "login.windows.net", "login.microsoft.com", "sts.windows.net")
                })
            });
        }

        Result OpenIdConfiguration(string t)
        {
            return Result.Ok(new JsonObject
            {
                ["token_endpoint"] = $"{Login}/{t}/oauth2/v2.0/token",
                ["authorization_endpoint"] = $"{Login}/{t}/oauth2/v2.0/authorize",
                ["device_authorization_endpoint"] = $"{Login}/{t}/oauth2/v2.0/devicecode",
                ["issuer"] = $"{Login}/{tenant.TenantId}/v2.0"
            });
        }

        /// <summary>The audience of the requested scopes, or null when none is a resource this tenant serves.</summary>
        static string AudienceOf(string scope, out string resourceScopes)
        {
            List<string> res = (scope ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries)
                .Where(s => s != "openid" && s != "profile" && s != "offline_access").ToList();
            resourceScopes = string.Join(" ", res);
            string[] aud = res.Select(s => Audiences.FirstOrDefault(a => s.StartsWith(a + "/", StringComparison.OrdinalIgnoreCase))).Distinct().ToArray();
            return aud.Length == 1 ? aud[0] : null;
        }

        Result DeviceCode(Req r)
        {
            Dictionary<string, string> f = r.Form();
            string appId = f.GetValueOrDefault("client_id");
            if (!tenant.IsApp(appId))
                return UnknownApp(appId);
            string aud = AudienceOf(f.GetValueOrDefault("scope"), out string scopes);
            if (aud == null)
                return Result.OAuthError(400, "invalid_scope", "AADSTS70011: The provided value for the input parameter 'scope' is not valid.");
            JsonObject user = SignInUser();
            if (user == null)
                return Result.OAuthError(400, "invalid_request", "AADSTS50034: The user account does not exist in this directory.");
            string code = Random(24);
            string userCode = Random(6).ToUpperInvariant().Replace("-", "A").Replace("_", "B");
            deviceCodes[code] = new Grant { AppId = appId, Audience = aud, Scope = scopes, UserId = Tenant.S(user, "id"), Expires = DateTime.UtcNow.AddMinutes(15) };
            return Result.Ok(new JsonObject
            {
                ["user_code"] = userCode,
                ["device_code"] = code,
                ["verification_uri"] = "https://microsoft.com/devicelogin",
                ["expires_in"] = 900,
                ["interval"] = 1,
                ["message"] = $"To sign in, use a web browser to open the page https://microsoft.com/devicelogin and enter the code {userCode} to authenticate."
            });
        }

        JsonObject SignInUser()
        {
            string who = Tenant.S(tenant.Info, "signInUser");
            return who != null ? tenant.User(who) : tenant.Users().FirstOrDefault();
        }

        Result Token(Req r)
        {
            Dictionary<string, string> f = r.Form();
            string appId = f.GetValueOrDefault("client_id");
            string grantType = f.GetValueOrDefault("grant_type");
            if (!tenant.IsApp(appId))
                return UnknownApp(appId);

            if (grantType == "client_credentials")
            {
                if (f.GetValueOrDefault("client_assertion_type") != "urn:ietf:params:oauth:client-assertion-type:jwt-bearer" || !AssertionIsFor(f.GetValueOrDefault("client_assertion"), appId))
                    return Result.OAuthError(401, "invalid_client", "AADSTS700027: The certificate with identifier used to sign the client assertion is not registered on application, or the client assertion is not valid.");
                string aud = AudienceOf(f.GetValueOrDefault("scope"), out string scopes);
                if (aud == null || !scopes.EndsWith("/.default", StringComparison.Ordinal))
                    return Result.OAuthError(400, "invalid_scope", "AADSTS1002012: The provided value for scope is not valid. Client credential flows must have a scope value with /.default suffixed to the resource identifier (application ID URI).");
                return Issue(new Grant { AppId = appId, Audience = aud, Scope = scopes }, false);
            }
            if (grantType == "device_code" || grantType == "urn:ietf:params:oauth:grant-type:device_code")
            {
                if (!deviceCodes.TryRemove(f.GetValueOrDefault("device_code") ?? "", out Grant g) || g.AppId != appId || g.Expires < DateTime.UtcNow)
                    return Result.OAuthError(400, "expired_token", "AADSTS70020: The provided value for the input parameter 'device_code' is not valid. This device code has expired.");
                return Issue(g, true);
            }
            return Result.OAuthError(400, "unsupported_grant_type", $"AADSTS70003: The app requested an unsupported grant type '{grantType}'.");
        }

        Result UnknownApp(string appId)
            => Result.OAuthError(400, "unauthorized_client", $"AADSTS700016: Application with identifier '{appId}' was not found in the directory '{tenant.Domains.FirstOrDefault()}'.");

        /// <summary>The client assertion must be a JWT that the application itself issued about itself.</summary>
        static bool AssertionIsFor(string jwt, string appId)
        {
            try
            {
                string[] parts = (jwt ?? "").Split('.');
                if (parts.Length != 3 || parts[2].Length == 0)
                    return false;
                JsonObject claims = JsonNode.Parse(Tenant.FromB64Url(parts[1])) as JsonObject;
                return Tenant.S(claims, "iss") == appId && Tenant.S(claims, "sub") == appId;
            }
            catch (Exception)
            {
                return false;
            }
        }

        Result Issue(Grant g, bool withUser)
        {
            g.Expires = DateTime.UtcNow.AddHours(1);
            string token = Random(48);
            tokens[token] = g;
            JsonObject answer = new JsonObject
            {
                ["token_type"] = "Bearer",
                ["scope"] = g.Scope,
                ["expires_in"] = 3599,
                ["ext_expires_in"] = 3599,
                ["access_token"] = token
            };
            if (withUser)
            {
                JsonObject user = tenant.User(g.UserId);
                string tid = tenant.TenantId;
                long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                JsonObject claims = new JsonObject
                {
                    ["aud"] = g.AppId,
                    ["iss"] = $"{Login}/{tid}/v2.0",
                    ["iat"] = now,
                    ["nbf"] = now,
                    ["exp"] = now + 3600,
                    ["name"] = Tenant.S(user, "displayName"),
                    ["oid"] = g.UserId,
                    ["preferred_username"] = Tenant.S(user, "userPrincipalName") ?? Tenant.S(user, "mail"),
                    ["sub"] = g.UserId,
                    ["tid"] = tid,
                    ["ver"] = "2.0"
                };
                answer["id_token"] = Tenant.B64Url(Encoding.UTF8.GetBytes("{\"typ\":\"JWT\",\"alg\":\"none\"}")) + "." + Tenant.B64Url(Encoding.UTF8.GetBytes(claims.ToJsonString())) + ".";
                answer["client_info"] = Tenant.B64Url(Encoding.UTF8.GetBytes(new JsonObject { ["uid"] = g.UserId, ["utid"] = tid }.ToJsonString()));
                answer["refresh_token"] = Random(48);
            }
            return Result.Ok(answer);
        }

        /// <summary>Null when the request carries a live token issued for the audience; else Graph's 401.</summary>
        public Result Check(Req r, string audience)
        {
            if (!r.Authorization.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
                return Result.Error(401, "InvalidAuthenticationToken", "No authorization information present on the request.");
            if (!tokens.TryGetValue(r.Authorization.Substring(7).Trim(), out Grant g))
                return Result.Error(401, "InvalidAuthenticationToken", "IDX14100: JWT is not well formed, there are no dots (.).");
            if (g.Expires < DateTime.UtcNow)
                return Result.Error(401, "InvalidAuthenticationToken", "Lifetime validation failed, the token is expired.");
            if (g.Audience != audience)
                return Result.Error(401, "InvalidAuthenticationToken", "Access token validation failure. Invalid audience.");
            return null;
        }

        static string Random(int bytes)
            => Tenant.B64Url(RandomNumberGenerator.GetBytes(bytes));
    }
}
