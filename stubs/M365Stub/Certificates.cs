// Stand-in for Microsoft 365 (Entra ID sign-in and Graph): the TLS side. The real hosts carry certificates from a
// public authority; the stand-in makes its own authority (ca.pfx, and ca.crt as PEM for the machine's trust store)
// and a server certificate for the three Microsoft host names, in the data folder, and reuses them on later starts.

using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace M365Stub
{
    internal static class Certificates
    {
        static readonly string[] HostNames = { "graph.microsoft.com", "login.microsoftonline.com", "outlook.office365.com" };

        public static X509Certificate2 Ensure(string folder)
        {
            string caPfx = Path.Combine(folder, "ca.pfx");
            string serverPfx = Path.Combine(folder, "server.pfx");
            string caPem = Path.Combine(folder, "ca.crt");

            X509Certificate2 ca = File.Exists(caPfx) ? X509CertificateLoader.LoadPkcs12FromFile(caPfx, "", X509KeyStorageFlags.Exportable) : null;
            if (ca == null || ca.NotAfter < DateTime.Now.AddDays(1))
            {
                File.WriteAllBytes(caPfx, MakeCa());
                ca = X509CertificateLoader.LoadPkcs12FromFile(caPfx, "", X509KeyStorageFlags.Exportable);
                File.Delete(serverPfx);
            }
            File.WriteAllText(caPem, ca.ExportCertificatePem() + "\n");

            X509Certificate2 server = File.Exists(serverPfx) ? X509CertificateLoader.LoadPkcs12FromFile(serverPfx, "") : null;
            if (server == null || server.NotAfter < DateTime.Now.AddDays(1) || server.Issuer != ca.Subject)
            {
                File.WriteAllBytes(serverPfx, MakeServer(ca));
                server = X509CertificateLoader.LoadPkcs12FromFile(serverPfx, "");
            }
            return server;
        }

        static byte[] MakeCa()
        {
            using (RSA key = RSA.Create(2048))
            {
                CertificateRequest req = new CertificateRequest("CN=M365Stub Test CA", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                req.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
                req.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
                req.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(req.PublicKey, false));
                using (X509Certificate2 ca = req.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(10)))
                    return ca.Export(X509ContentType.Pkcs12, "");
            }
        }

        static byte[] MakeServer(X509Certificate2 ca)
        {
            using (RSA key = RSA.Create(2048))
            {
                CertificateRequest req = new CertificateRequest("CN=" + HostNames[0], key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                SubjectAlternativeNameBuilder san = new SubjectAlternativeNameBuilder();
                foreach (string h in HostNames)
                    san.AddDnsName(h);
                req.CertificateExtensions.Add(san.Build());
                req.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, false));
                req.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, true));
                req.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
                req.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(req.PublicKey, false));
                req.CertificateExtensions.Add(X509AuthorityKeyIdentifierExtension.CreateFromCertificate(ca, true, false));
                byte[] serial = new byte[16];
                RandomNumberGenerator.Fill(serial);
                serial[0] &= 0x7F;
                DateTimeOffset notAfter = DateTimeOffset.UtcNow.AddYears(2);
                if (notAfter > ca.NotAfter)
                    notAfter = ca.NotAfter;
                using (X509Certificate2 pub = req.Create(ca, DateTimeOffset.UtcNow.AddDays(-1), notAfter, serial))
                using (X509Certificate2 full = pub.CopyWithPrivateKey(key))
                    return full.Export(X509ContentType.Pkcs12, "");
            }
        }
    }
}
