using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Newtonsoft.Json;

namespace Dorletia.OnedriveModule
{
    /// <summary>
    /// The application's certificate (/certpath:, /certpassword:) and the client assertion signed with it for Entra ID.
    /// </summary>
    public static class CertificateManager
    {
        /// <summary>Loads the PFX; null when there is no file.</summary>
        public static X509Certificate2 CreateX509Certificate2FromCertificate(string path, string password)
        {
            if (path.IsNullOrEmpty() || !File.Exists(path))
                return null;
            return X509CertificateLoader.LoadPkcs12FromFile(path, password);
        }

        /// <summary>A JWT (RS256) for the token endpoint of <paramref name="tenant"/>, issued by <paramref name="appId"/>.</summary>
        public static string GetSignedClientAssertion(X509Certificate2 cert, string appId, string tenant)
        {
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            var header = new { alg = "RS256", typ = "JWT", x5t = _Base64Url(cert.GetCertHash()) };
            var claims = new
            {
                aud = $"https://login.microsoftonline.com/{tenant}/oauth2/v2.0/token",
                iss = appId,
                sub = appId,
                jti = Guid.NewGuid().ToString(),
                nbf = now,
                exp = now + 600
            };
            string unsigned = _Base64Url(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(header)))
                              + "." + _Base64Url(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(claims)));
            using (RSA rsa = cert.GetRSAPrivateKey())
            {
                byte[] signature = rsa.SignData(Encoding.UTF8.GetBytes(unsigned), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                return unsigned + "." + _Base64Url(signature);
            }
        }

        private static string _Base64Url(byte[] data) => Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }
}
