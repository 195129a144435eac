// Stand-in for Microsoft 365 in the cloud: the Microsoft Entra ID sign-in (login.microsoftonline.com, what MSAL asks
// for with a client assertion and the device-code flow) and the Microsoft Graph v1.0 endpoints (graph.microsoft.com)
// that Dorletia's jobs and the nsoftware CloudStorage stand-in call. It is our own small server over a tenant kept in a
// data folder; it listens on 127.0.0.1:443 with TLS, under a certificate authority of its own.
//
// Start:  dotnet M365Stub.dll <tenantDataFolder>
// The machine maps graph.microsoft.com, login.microsoftonline.com and outlook.office365.com to 127.0.0.1 in /etc/hosts
// and trusts <tenantDataFolder>/ca.crt (cp it to /usr/local/share/ca-certificates/m365stub.crt; update-ca-certificates).
//
// Data folder layout (plain JSON in Graph's own shapes; writes through Graph change it at once):
//   tenant.json                  {"tenantId":"<guid>","domains":["contoso.onmicrosoft.com"],
//                                 "sharePointHost":"contoso.sharepoint.com","apps":["<app id>",...],
//                                 "signInUser":"<user id or mail, device-code sign-in; default the first user>"}
//   ca.crt, ca.pfx, server.pfx   made by the stand-in at its first start and reused after (copy ca.pfx and server.pfx
//                                 into another data folder to keep one trusted authority for many tenants)
//   users/<id>.json              a Graph user (id, displayName, mail, userPrincipalName, accountEnabled, userType,
//                                 assignedPlans, "mailboxSettings":{"userPurpose":"user"|"shared"})
//   groups/<id>.json             a Graph group, plus "memberIds":["<user id>",...]
//   drives/<id>/drive.json       {"id","name","driveType":"business"|"documentLibrary", "userId" or "siteId" (owner),
//                                 "quotaTotal" (optional)}
//   drives/<id>/root/...         the drive's real folders and files
//   sites/<id>/site.json         {"id","name","displayName","description","parentId" (subsite of), "webUrl" (optional:
//                                 https://<sharePointHost>/sites/<name>[/<subsite name>]), "permissions":[...]}
//   sites/<id>/lists/<listId>/list.json, columns/<colId>.json, items/<itemId>.json ({"id","fields":{...}})
//   sites/<id>/pages/<pageId>.json   a sitePage with "canvasLayout" and "webParts"
//   teams/<id>/team.json         {"id","displayName","description","visibility","siteId",
//                                 "members":[{"userId","roles":["owner"]}]}
//   teams/<id>/channels/<channelId>/channel.json   {"id","displayName","description","membershipType",
//                                 "members":[...] (private channels; standard ones have the team's)}
//                                 (files folder: the folder <displayName> in the team site's "Documents" drive)
//   teams/<id>/channels/<channelId>/messages/<messageId>.json   a chatMessage, its "replies":[chatMessage,...] inside
//   chats/<id>/chat.json         {"id","topic","chatType","createdDateTime","lastUpdatedDateTime",
//                                 "members":[{"userId","roles"}]}
//   chats/<id>/messages/<messageId>.json   a chatMessage
//   mailboxes/                   reserved for the Exchange stand-in; not touched here

using System;
using System.IO;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace M365Stub
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 1 || !File.Exists(Path.Combine(args[0], "tenant.json")))
            {
                Console.Error.WriteLine("usage: M365Stub <tenantDataFolder>   (the folder must hold tenant.json)");
                return 2;
            }
            Tenant tenant = new Tenant(Path.GetFullPath(args[0]));
            X509Certificate2 serverCert = Certificates.Ensure(tenant.Root);
            Auth auth = new Auth(tenant);
            GraphApi graph = new GraphApi(tenant, auth);

            WebApplicationBuilder builder = WebApplication.CreateBuilder(new string[0]);
            builder.Logging.ClearProviders();
            builder.WebHost.UseKestrel(k =>
            {
                k.Limits.MaxRequestBodySize = null;
                k.Listen(IPAddress.Loopback, 443, l => l.UseHttps(serverCert));
            });
            WebApplication app = builder.Build();
            app.Run(async ctx =>
            {
                Req req = await Req.From(ctx);
                Result res;
                try
                {
                    res = req.Path.StartsWith("/v1.0/", StringComparison.OrdinalIgnoreCase) ? graph.Handle(req) : auth.Handle(req);
                }
                catch (Exception ex)
                {
                    res = Result.Error(500, "generalException", ex.Message);
                }
                Console.WriteLine($"{req.Method} {ctx.Request.Host}{req.Path}{ctx.Request.QueryString} -> {res.Status}");
                await res.Write(ctx);
            });
            Console.WriteLine("M365Stub listening on https://127.0.0.1:443 for " + tenant.Root);
            app.Run();
            return 0;
        }
    }
}
