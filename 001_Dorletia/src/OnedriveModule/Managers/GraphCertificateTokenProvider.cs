/*
 * Supplies Microsoft Graph access tokens to Aspose.Email through the client credentials flow,
 * signing in with a certificate loaded from a file. The constructor builds one confidential client
 * and a fixed scope; each token request returns the cached token while it is unexpired, otherwise
 * acquires a new one and refreshes the cache.
 */
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;

using Aspose.Email.Clients;
using Microsoft.Identity.Client;

namespace Dorletia.OnedriveModule.Managers
{
    /// <summary>
    /// ITokenProvider for Aspose.Email supporting certificate based authentication using Microsoft.Identity.Client
    /// </summary>
    public class GraphCertificateTokenProvider : ITokenProvider, IDisposable
    {
        private readonly IConfidentialClientApplication _app;
        private readonly string[] _scopes;
        private string _token;
        private DateTimeOffset _tokenExpiresOn;

        public GraphCertificateTokenProvider(string tenantId, string clientId, string certPath, string certPassword)
        {
            var certificate = new X509Certificate2(certPath, certPassword, X509KeyStorageFlags.MachineKeySet);

            this._app = ConfidentialClientApplicationBuilder.Create(clientId)
                .WithCertificate(certificate)
                .WithAuthority(new Uri($"https://login.microsoftonline.com/{tenantId}"), true)
                .Build();

            // For client credentials flow, scope must be ".default"
            this._scopes = new[] { "https://graph.microsoft.com/.default" };
        }

        public OAuthToken GetAccessToken()
        {
            return GetAccessToken(false);
        }

        public OAuthToken GetAccessToken(bool ignoreCache)
        {
            // On the first call _token is null, so a token is always acquired.
            if (!ignoreCache && _token != null && DateTimeOffset.UtcNow < _tokenExpiresOn)
            {
                return new OAuthToken(_token);
            }

            // Blocks on the async call for the synchronous interface; if acquisition throws, the
            // cached token and expiry stay unchanged.
            var result = _app.AcquireTokenForClient(_scopes).ExecuteAsync().GetAwaiter().GetResult();
            _token = result.AccessToken;
            _tokenExpiresOn = result.ExpiresOn;
            return new OAuthToken(_token);
        }

        public void Dispose()
        {
            // nothing to dispose here
        }
    }
}
