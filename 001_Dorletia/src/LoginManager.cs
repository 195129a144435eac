using Microsoft.Graph.Models;
using Microsoft.Identity.Client;
using nsoftware.CloudStorage;
using System;
using System.Security.Cryptography.X509Certificates;
using System.Security.Permissions;

namespace Dorletia.OnedriveModule
{
    /// <summary>
    /// Acquires tokens and builds authenticated OneDrive and SharePoint clients. It also applies
    /// impersonation and network credentials.
    /// </summary>
    public class LoginManager : NamedClass
    {
        public LoginManager() : base("LoginManager") { }

        /// <summary>
        /// Gets the auth token from AAD.
        /// </summary>
        /// <returns></returns>
        public string GetTokenWithCertificate(bool forGraph = true)
        {
            string accessToken = null;
            X509Certificate2 cert;
            string assertion;
            AuthenticationResult authResult;
            // Tries up to varglobal.maxAttempts times and returns null if none succeeds. forGraph
            // picks the Graph scope; otherwise the Exchange Online scope is used.
            for (int attempt = 0; attempt < varglobal.maxAttempts; attempt++)
            {
                try
                {
                    // Interactive mode uses the device-code flow and is not retried. A null
                    // returned from it is final.
                    if (varglobal.USE_INTERACTIVE_AUTHENTICATION == true)
                    {
                        accessToken = GetAccessTokenWithDeviceCode(new string[] { (forGraph ? "https://graph.microsoft.com/.default" : "https://outlook.office365.com/.default") });
                        break;
                    }
                    cert = CertificateManager.CreateX509Certificate2FromCertificate(varglobal.microsoftAuth.certificatePath, varglobal.microsoftAuth.certificatePassword);

                    // A certificate that cannot be loaded ends the loop without retrying.
                    if (cert is null)
                    {
                        accessToken = null;
                        break;
                    }
                    // A signed client assertion built from the certificate authenticates the app
                    // in place of a client secret.
                    assertion = CertificateManager.GetSignedClientAssertion(cert, varglobal.microsoftAuth.appID, varglobal.microsoftAuth.domain);

                    var confidentialApp = ConfidentialClientApplicationBuilder.Create(varglobal.microsoftAuth.appID)
                    .WithAuthority(AzureCloudInstance.AzurePublic, varglobal.microsoftAuth.domain, true)
                    .WithClientAssertion(assertion)
                    .Build();

                    var scopes = new[] { (forGraph ? "https://graph.microsoft.com/.default" : "https://outlook.office365.com/.default") };

                    // Blocks on the async call inside a waiting timer that labels the wait in the
                    // log.
                    authResult = Utils.CreateWaitingTimer<AuthenticationResult>(() => confidentialApp.AcquireTokenForClient(scopes).ExecuteAsync().Result
                                                                              , Utils.GetOrigin()
                                                                              , $"Acquiring token (certificate)"
                                                                              , clientName);

                    accessToken = authResult.AccessToken;
                    break;
                }
                catch (Exception exc)
                {
                    // This HResult is treated as a wrong certificate password. It stops retrying
                    // and returns null. Any other exception is logged and retried.
                    if (exc.HResult == -2146233033) //"Nessuna impronta digitale valida è stata specificata per il certificato di autenticazione."
                    {
                        SingleTaskManager.WriteLog(clientName, LogType.ERROR, $"Certificate password not valid.");
                        accessToken = null;
                        break;
                    }
                    else
                    {
                        SingleTaskManager.WriteLog(clientName, exc);
                        continue;
                    }
                }
            }
            return accessToken;
        }

        /// <summary>
        /// Device-code sign-in. The user code and verification URL are printed and written to the
        /// status INI file so sign-in can be completed elsewhere. The call blocks until then. Any
        /// failure returns null.
        /// </summary>
        internal string GetAccessTokenWithDeviceCode(string[] scopes)
        {
            try
            {
                // Tenant and app IDs come from the command line here, not from
                // varglobal.microsoftAuth.
                var result = _CreatePublicClientApplication(CommandLine.Parameters.TenantID, CommandLine.Parameters.AppId).AcquireTokenWithDeviceCode(scopes, deviceCodeResult =>
                {
                    Console.WriteLine(deviceCodeResult.UserCode);
                    Console.WriteLine(deviceCodeResult.VerificationUrl);

                    StatusIniFile.WriteStatus("AUTHENTICATION", "DeviceCode", deviceCodeResult.UserCode, "AUTHENTICATION", "Url", deviceCodeResult.VerificationUrl);
                    return System.Threading.Tasks.Task.FromResult(0);
                }).ExecuteAsync().Result;

                return result.AccessToken;
            }
            catch (Exception exc)
            {
                SingleTaskManager.WriteLog(clientName, exc);
                return null;
            }
        }

        protected IPublicClientApplication _CreatePublicClientApplication(string tenantId, string appId)
        {
            return PublicClientApplicationBuilder
                .Create(appId)
                .WithRedirectUri("http://localhost")
                .WithTenantId(tenantId)
                .Build();
        }

        public OneDriveManager GetOneDriveManager(int nTask, string clientName, User user, string driveID, string token = null)
        {
            for (int attempt = 1; attempt <= varglobal.maxAttempts; attempt++)
            {
                try
                {
                    // With no token, one is fetched and the method recurses once with it. The
                    // nested call runs its own attempt loop, and its result is returned directly.
                    if (string.IsNullOrEmpty(token))
                    {
                        token = GetTokenWithCertificate();
                        if (token == null)
                        {
                            return null;
                        }
                        return GetOneDriveManager(nTask, clientName, user, driveID, token);
                    }

                    GraphManager graph = GraphManager.GetInstance(token);
                    // A null from GraphManager or GetNewOneDrive returns null at once. Only
                    // exceptions are retried.
                    if (graph == null)
                    {
                        return null;
                    }

                    OneDrive oneDrive = GetNewOneDrive(user, driveID, token);
                    if (oneDrive == null)
                    {
                        return null;
                    }

                    OneDriveManager manager = new OneDriveManager(oneDrive, nTask, clientName);
                    return manager;
                }
                catch (Exception exc)
                {
                    // An auth failure is retried on the first attempt only. From the second
                    // attempt on, it gives up.
                    if (ExceptionMessages.CheckMessage(exc.Message, ExceptionMessages.failedAuth) && attempt > 1)
                    {
                        return null;
                    }
                    SingleTaskManager.WriteLog(clientName, LogType.ERROR, Messages.Authentication_Failed(attempt, exc.Message));
                    continue;
                }
            }
            return null;
        }

        public OneDrive GetNewOneDrive(User user, string driveID, string token = null)
        {
            for (int attempt = 1; attempt <= varglobal.maxAttempts; attempt++)
            {
                try
                {
                    SingleTaskManager.WriteLog(clientName, LogType.STEP, $"{user.Mail} - Try to get OneDrive client");
                    if (string.IsNullOrEmpty(token))
                    {
                        token = GetTokenWithCertificate();
                        if (string.IsNullOrEmpty(token))
                        {
                            return null;
                        }
                        return GetNewOneDrive(user, driveID, token);
                    }

                    // The client has resumable uploads and overwrite enabled, and targets the
                    // given drive.
                    OneDrive oneDrive = new OneDrive
                    {
                        Authorization = $"Bearer {token}",
                        RemoteId = "",
                        UseResumableUpload = true,
                        Drive = driveID,
                        Overwrite = true
                    };
                    string rtLicense = oneDrive.RuntimeLicense;
                    // The runtime license is assigned before any Config or list call.
                    oneDrive.RuntimeLicense = varglobal.nsoftware_CloudStorage_runtimeLicence_2024_updated09072026;
                    oneDrive.Config($"UserId={user.Id}");
                    oneDrive.Config($"LogLevel=3");
                    if (varglobal.args.ContainsKey("MaxTransferRate"))
                    {
                        // The argument is multiplied by 1024, so 500 becomes 512000. A non-numeric
                        // value throws here and is handled like any failed attempt.
                        oneDrive.Config($"MaxTransferRate={(int.Parse(varglobal.args["MaxTransferRate"]) * 1024)}");
                    }
                    SingleTaskManager.WriteLog(clientName, LogType.STEP, $"{user.Mail} - Try to list drives");
                    // ListDrives works as a probe, so bad tokens or permissions fail here rather
                    // than during a later transfer.
                    oneDrive.ListDrives();
                    SingleTaskManager.WriteLog(clientName, LogType.STEP, $"{user.Mail} - OK Try to list drives");

                    return oneDrive;
                }
                catch (Exception exc)
                {
                    var excMsg = exc.singleLineMessage();
                    SingleTaskManager.WriteLog(clientName, LogType.ERROR, Messages.Authentication_Failed(exc.logMessage()));
                    if (ExceptionMessages.CheckMessage(excMsg, ExceptionMessages.failedAuth))
                    {
                        // An auth failure refreshes the token and uses up an attempt. If no token
                        // can be obtained, it returns null.
                        token = GetTokenWithCertificate();
                        if (token == null)
                        {
                            return null;
                        }
                        continue;
                    }
                    if (ExceptionMessages.CheckMessage(excMsg, ExceptionMessages.concurrentOperation))
                    {
                        SingleTaskManager.WriteLog(clientName, LogType.WARNING, $"Throttling : I wait 15 seconds ...");
                        Utils.Wait(15000);
                        // Throttling gives the attempt back, so these 15-second waits never use up
                        // an attempt and repeat for as long as throttling continues.
                        attempt--;
                        continue;
                    }

                    if (ExceptionMessages.CheckMessage(excMsg, ExceptionMessages.noConnection))
                    {
                        // A lost connection waits 5 seconds before the next attempt. Other errors
                        // retry immediately.
                        Utils.Wait(5000);
                    }
                    continue;
                }
            }
            return null;
        }

        public SharePointManager GetSharePointManager(int nTask, string clientName, string userID, string token)
        {
            for (int attempt = 1; attempt <= varglobal.maxAttempts; attempt++)
            {
                try
                {
                    // Same pattern as GetOneDriveManager: fetch a token, then recurse once with
                    // it.
                    if (string.IsNullOrEmpty(token))
                    {
                        token = GetTokenWithCertificate();
                        if (string.IsNullOrEmpty(token))
                        {
                            return null;
                        }
                        return GetSharePointManager(nTask, clientName, userID, token);
                    }

                    SharePoint sp = GetNewSharePoint(userID, token);
                    if (sp == null)
                    {
                        return null;
                    }

                    SharePointManager manager = new SharePointManager(sp, nTask, clientName);
                    return manager;
                }
                catch (Exception exc)
                {
                    if (ExceptionMessages.CheckMessage(exc.Message, ExceptionMessages.failedAuth) && attempt > 1)
                    {
                        return null;
                    }
                    SingleTaskManager.WriteLog(clientName, LogType.ERROR, Messages.Authentication_Failed(attempt, exc.Message));
                    continue;
                }
            }
            return null;
        }

        public SharePoint GetNewSharePoint(string userID = null, string token = null)
        {
            for (int attempt = 1; attempt <= varglobal.maxAttempts; attempt++)
            {
                try
                {
                    // Unlike GetNewOneDrive, a freshly fetched token is used in the same attempt
                    // without recursion.
                    if (string.IsNullOrEmpty(token))
                    {
                        token = GetTokenWithCertificate();
                        if (string.IsNullOrEmpty(token))
                        {
                            return null;
                        }
                    }

                    SingleTaskManager.WriteLog(clientName, LogType.STEP, $"Trying login sharepoint");

                    SharePoint sp = new SharePoint
                    {
                        Authorization = $"Bearer {token}",
                        RemoteId = "",
                        UseResumableUpload = true,
                        Overwrite = true,
                        Timeout = 300
                    };
                    string rtLicense = sp.RuntimeLicense;
                    sp.RuntimeLicense = varglobal.nsoftware_CloudStorage_runtimeLicence_2024_updated09072026;
                    sp.Config($"LogLevel=3");
                    // UserID is only configured when one is supplied.
                    if (!string.IsNullOrEmpty(userID))
                    {
                        sp.Config($"UserID={userID}");
                    }
                    if (varglobal.args.ContainsKey("MaxTransferRate"))
                    {
                        sp.Config($"MaxTransferRate={(int.Parse(varglobal.args["MaxTransferRate"]) * 1024)}");
                    }
                    // ListSites probes the token before the client is returned.
                    sp.ListSites();

                    return sp;
                }
                catch (Exception exc)
                {
                    var excMsg = exc.singleLineMessage();
                    SingleTaskManager.WriteLog(clientName, LogType.ERROR, Messages.Authentication_Failed(exc.logMessage()));
                    if (ExceptionMessages.CheckMessage(excMsg, ExceptionMessages.failedAuth))
                    {
                        token = GetTokenWithCertificate();
                        if (token == null)
                        {
                            return null;
                        }
                        continue;
                    }
                    if (ExceptionMessages.CheckMessage(excMsg, ExceptionMessages.concurrentOperation))
                    {
                        SingleTaskManager.WriteLog(clientName, LogType.WARNING, $"Throttling : I wait 15 seconds ...");
                        Utils.Wait(15000);
                        attempt--;
                        continue;
                    }

                    if (ExceptionMessages.CheckMessage(excMsg, ExceptionMessages.noConnection))
                    {
                        Utils.Wait(5000);
                    }
                    continue;
                }
            }
            return null;
        }

        public bool CheckNetworkAndImpersonateCredentials(string path)
        {
            bool connected = true;

            // Impersonation is applied for any path, but only when both username and password are
            // set. A failure stops before network authentication.
            if (!CommandLine.Parameters.IMPusername.IsNullOrEmpty() && !CommandLine.Parameters.IMPpassword.IsNullOrEmpty())
            {
                connected = Impersonate(CommandLine.Parameters.IMPusername, CommandLine.Parameters.IMPpassword, path);
            }
            if (!connected)
            {
                return false;
            }

            // Network credentials only apply to network paths. With no credentials configured, the
            // result stays true.
            if (!PathManager.IsNetworkPath(path))
            {
                return true;
            }

            if (!CommandLine.Parameters.NETusername.IsNullOrEmpty() && !CommandLine.Parameters.NETpassword.IsNullOrEmpty())
            {
                connected = NetworkAuthentication(CommandLine.Parameters.NETusername, CommandLine.Parameters.NETpassword, path);
            }
            return connected;
        }
        private bool Impersonate(string username, string password, string path)
        {
            return MyNetworkUtility.GetImpersonationRights(username, password, path);
        }
        public bool NetworkAuthentication(string username, string password, string path)
        {
            return MyNetworkUtility.GetNetworkRights(username, password, path);
        }
    }

}
