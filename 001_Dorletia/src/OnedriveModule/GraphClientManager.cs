/*
 * Wraps a Microsoft Graph SDK client that can only be built through the static factories, because
 * the constructor is private. GetInstanceWithCertificate gets a bearer token from LoginManager and
 * fixes it as the default Authorization header of an HttpClient. GetInstanceWithCertificate_old
 * instead lets an Azure Identity certificate credential obtain tokens itself. GetDriveOf,
 * GetChildren and GetUsers log Graph and other errors and return null instead of throwing, so
 * callers must check for null. MGUser and MGDrive carry the few fields copied out of Graph's User
 * and Drive objects.
 */
using Azure.Core;
using Azure.Identity;
using Dorletia.OnedriveModule.Managers;
using Microsoft.Graph;
using Microsoft.Graph.Models;
using Microsoft.Graph.Models.ODataErrors;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;

namespace Dorletia.OnedriveModule
{
    public class GraphClientManager
    {
        private GraphServiceClient graph;

        /// <summary>
        /// The token is fixed at creation as a default header, so every request from this instance
        /// sends that same token.
        /// </summary>
        public async static Task<GraphClientManager> GetInstanceWithCertificate()
        {
            string bearerToken = await LoginManager.GetTokenWithCertificate();
            // LoginManager signals failure with an empty token, and the caller then gets null
            // instead of an instance.
            if (bearerToken == "")
                return null;
            HttpClient httpClient = new HttpClient
            {
                DefaultRequestHeaders = {
                    { "Authorization", "Bearer " + bearerToken }
                }
            };
            return new GraphClientManager(new GraphServiceClient(httpClient));
        }

        public static GraphClientManager GetInstanceWithCertificate_old()
        {
            // The .default scope asks for the application permissions already granted to the app,
            // as the client-credential flow requires.
            var scopes = new[] { "https://graph.microsoft.com/.default" };

            var clientCertificate = CertificateManager.CreateX509Certificate2FromCertificate(varglobal.certificatePath, varglobal.certificatePassword);

            var options = new TokenCredentialOptions
            {
                AuthorityHost = AzureAuthorityHosts.AzurePublicCloud
            };

            // The credential requests and renews tokens itself, using tenantID, appID and the
            // loaded certificate against the public cloud authority host.
            return new GraphClientManager(new GraphServiceClient(new ClientCertificateCredential(
                                                                                                    varglobal.tenantID,
                                                                                                    varglobal.appID,
                                                                                                    clientCertificate,
                                                                                                    options), scopes));
        }

        private GraphClientManager(GraphServiceClient graph)
        {
            this.graph = graph;
        }

        /// <summary>
        /// Returns the user's drive with its quota figures. A missing quota or quota value makes
        /// the property access throw; the general catch logs it and the result is null.
        /// </summary>
        public async Task<MGDrive> GetDriveOf(string userID)
        {
            try
            {
                Utils.WriteLog(LogType.STEP, "Microsoft Graph", Messages.Step_GetDrive);
                Drive drive = await graph.Users[userID].Drive.GetAsync();
                return new MGDrive
                {
                    id = drive.Id,
                    name = drive.Name,
                    type = drive.DriveType,
                    totalSpace = drive.Quota.Total.Value,
                    remainingSpace = drive.Quota.Remaining.Value,
                    usedSpace = drive.Quota.Used.Value
                };
            }
            catch (ODataError oDataError)
            {
                // For Graph service errors, logs the message, the stack trace and the inner error
                // message when present, then falls through to return null.
                Utils.WriteLog(LogType.ERROR, "Microsoft Graph", oDataError.Message);
                Utils.WriteLog(LogType.ERROR, "Microsoft Graph", oDataError.StackTrace);
                if (oDataError.Error != null)
                {
                    Utils.WriteLog(LogType.ERROR, "Microsoft Graph", oDataError.Error.Message);
                }
            }
            catch (Exception ex)
            {
                // Messages containing generalException are logged as the ConnectionBlocked text
                // instead of with their stack trace.
                if (ex.Message.Contains("generalException"))
                {
                    Utils.WriteLog(LogType.ERROR, "Microsoft Graph", Messages.ConnectionBlocked);
                }
                else
                {
                    Utils.WriteLog(LogType.ERROR, "Microsoft Graph", ex.Message + "\n" + ex.StackTrace);
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the children response as received, without a page iterator, or returns null
        /// after logging any error.
        /// </summary>
        public async Task<DriveItemCollectionResponse> GetChildren(string driveID, string resourceID)
        {
            try
            {
                return await graph.Drives[driveID].Items[resourceID].Children.GetAsync();
            }
            catch (ODataError oDataError)
            {
                Utils.WriteLog(LogType.ERROR, "Microsoft Graph", oDataError.Message);
                Utils.WriteLog(LogType.ERROR, "Microsoft Graph", oDataError.StackTrace);
                if (oDataError.Error != null)
                {
                    Utils.WriteLog(LogType.ERROR, "Microsoft Graph", oDataError.Error.Message);
                }
            }
            catch (Exception ex)
            {
                if (ex.Message.Contains("generalException"))
                {
                    Utils.WriteLog(LogType.ERROR, "Microsoft Graph", Messages.ConnectionBlocked);
                }
                else
                {
                    Utils.WriteLog(LogType.ERROR, "Microsoft Graph", ex.Message + "\n" + ex.StackTrace);
                }
            }
            return null;
        }

        public async Task<List<MGUser>> GetUsers()
        {
            Utils.WriteLog(LogType.STEP, "Microsoft Graph", Messages.Step_GetUsers);
            try
            {
                var usersPage = await graph.Users.GetAsync();
                var users = new List<MGUser>();
                // The page iterator starts from the first page, follows the next links through
                // every page of users and calls the callback for each user.
                var iterator = PageIterator<User, UserCollectionResponse>
                                .CreatePageIterator(graph, usersPage, (u) =>
                                {
                                    var user = new MGUser
                                    {
                                        id = u.Id,
                                        name = u.DisplayName,
                                        principalName = u.UserPrincipalName,
                                        email = u.Mail
                                    };
                                    users.Add(user);
                                    // Returning true tells the iterator to keep going; returning
                                    // false would stop it after this user.
                                    return true;
                                });
                await iterator.IterateAsync();
                return users;
            }
            catch (ODataError oDataError)
            {
                Utils.WriteLog(LogType.ERROR, "Microsoft Graph", oDataError.Message);
                Utils.WriteLog(LogType.ERROR, "Microsoft Graph", oDataError.StackTrace);
                if (oDataError.Error != null)
                {
                    Utils.WriteLog(LogType.ERROR, "Microsoft Graph", oDataError.Error.Message);
                }
            }
            catch (Exception ex)
            {
                if (ex.Message.Contains("generalException"))
                {
                    Utils.WriteLog(LogType.ERROR, "Microsoft Graph", Messages.ConnectionBlocked);
                }
                else
                {
                    Utils.WriteLog(LogType.ERROR, "Microsoft Graph", ex.Message + "\n" + ex.StackTrace);
                }
            }
            // null means the call failed, whereas a tenant with no users gives an empty list.
            return null;
        }

        /// <summary>
        /// Exposes the underlying client for Graph calls this class does not wrap.
        /// </summary>
        public GraphServiceClient GetGraphServiceClient() { return graph; }
    }

    public class MGUser
    {
        public string id;
        public string name;
        public string email;
        public string principalName;
    }

    /// <summary>
    /// The space figures are copied from the drive quota, which Graph reports in bytes.
    /// </summary>
    public class MGDrive
    {
        public string id;
        public string name;
        public string type; //business, personal or others
        public long totalSpace;
        public long usedSpace;
        public long remainingSpace;
    }
}
