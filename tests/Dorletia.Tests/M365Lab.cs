using Dorletia.OnedriveModule;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Dorletia.Tests
{
    /// <summary>
    /// A test tenant: a temporary data folder, the Microsoft 365 stand-in started on it, the application's certificate,
    /// and Dorletia run on it as a process (from Main) or in this process (through a job's Functions class).
    /// </summary>
    public sealed class M365Lab : IDisposable
    {
        public const string Domain = "contoso.onmicrosoft.com";
        public const string TenantId = "4f1e2d3c-0000-4000-8000-000000000001";
        public const string AppId = "9a8b7c6d-0000-4000-8000-000000000002";
        public const string Admin = "admin@" + Domain;

        public static readonly string RepoRoot = _FindRepoRoot();
        static readonly string Configuration = Path.GetFileName(Path.GetDirectoryName(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar)));

        public readonly string Root = Directory.CreateTempSubdirectory("dorletia-").FullName;
        public string Tenant => Path.Combine(Root, "tenant");
        public string StatusPath => Path.Combine(Root, "status.ini");
        public string LogPath => Path.Combine(Root, "dorletia.log");
        public readonly string CertPath;
        Process stub;

        public M365Lab()
        {
            Directory.CreateDirectory(Tenant);
            File.WriteAllText(Path.Combine(Tenant, "tenant.json"),
                $"{{\"tenantId\":\"{TenantId}\",\"domains\":[\"{Domain}\"],\"sharePointHost\":\"contoso.sharepoint.com\",\"apps\":[\"{AppId}\"]}}");
            string caDir = Environment.GetEnvironmentVariable("M365STUB_CA_DIR") ?? "/tmp/m365stub-ca";
            File.Copy(Path.Combine(caDir, "ca.pfx"), Path.Combine(Tenant, "ca.pfx"));
            using (RSA key = RSA.Create(2048))
            using (X509Certificate2 cert = new CertificateRequest("CN=Dorletia test app", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
                       .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30)))
            {
                CertPath = Path.Combine(Root, "app.pfx");
                File.WriteAllBytes(CertPath, cert.Export(X509ContentType.Pkcs12, ""));
            }
            AddUser("u-admin", Admin, "Admin");
        }

        /// <summary>A user with a OneDrive (drive folder d-&lt;id&gt;); returns the drive's root folder.</summary>
        public string AddUser(string id, string mail, string name)
        {
            WriteJson($"users/{id}.json", $"{{\"id\":\"{id}\",\"displayName\":\"{name}\",\"mail\":\"{mail}\",\"userPrincipalName\":\"{mail}\",\"accountEnabled\":true,\"userType\":\"Member\"}}");
            WriteJson($"drives/d-{id}/drive.json", $"{{\"id\":\"d-{id}\",\"name\":\"OneDrive\",\"driveType\":\"business\",\"userId\":\"{id}\"}}");
            string root = Path.Combine(Tenant, "drives", "d-" + id, "root");
            Directory.CreateDirectory(root);
            return root;
        }

        public void WriteJson(string relativePath, string json)
        {
            string path = Path.Combine(Tenant, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, json);
        }

        public void WriteFile(string relativePath, string content)
        {
            string path = Path.Combine(Tenant, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, content);
        }

        public M365Lab Start()
        {
            stub = Process.Start(new ProcessStartInfo("dotnet", $"\"{_Bin("stubs/M365Stub", "M365Stub.dll")}\" \"{Tenant}\"")
            { RedirectStandardOutput = true, RedirectStandardError = true });
            var output = new StringBuilder();
            stub.OutputDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
            stub.ErrorDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
            stub.BeginOutputReadLine();
            stub.BeginErrorReadLine();
            for (int i = 0; i < 100; i++)
            {
                try { using (new TcpClient("127.0.0.1", 443)) return this; }
                catch (SocketException) { Thread.Sleep(200); }
            }
            throw new InvalidOperationException("The Microsoft 365 stand-in did not start: " + output);
        }

        /// <summary>The arguments every job takes: handshake, sign-in, status and log.</summary>
        public string[] CommonArguments(string command, string user = Admin)
        {
            string source = Convert.ToHexString(SHA256.HashData(Encoding.ASCII.GetBytes(user + "-" + command))).ToLower();
            return new[] { "/command:" + command, "/user:" + user, "/source:" + source, "/appid:" + AppId, "/tenantid:" + TenantId,
                "/domain:" + Domain, "/certpath:" + CertPath, "/statusfilename:" + StatusPath, "/logging:YES", "/logfilename:" + LogPath,
                "/tempfolder:" + Root };
        }

        /// <summary>Runs Dorletia from Main as the backup console does.</summary>
        public void RunDorletia(string command, params string[] arguments)
        {
            var info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
            info.ArgumentList.Add(_Bin("001_Dorletia", "Dorletia.dll"));
            foreach (string a in CommonArguments(command).Concat(arguments))
                info.ArgumentList.Add(a);
            info.Environment["M365_TENANT_DIR"] = Tenant;
            using (Process p = Process.Start(info))
            {
                p.StandardOutput.ReadToEndAsync();
                p.StandardError.ReadToEndAsync();
                Assert.True(p.WaitForExit(300000), "Dorletia did not end");
            }
        }

        /// <summary>
        /// Runs a job in this process, as Main sets it up, with the nsoftware stand-in's licence switch open
        /// (a test's own call; nothing else opens it).
        /// </summary>
        public ResultValue RunInProcess(Command365 command, CommandLineParameters parameters, Func<ResultValue> job)
        {
            nsoftware.CloudStorage.RuntimeLicensing.Licensed = true;
            parameters.Command = command.ToString();
            parameters.User = Admin;
            parameters.AppId = AppId;
            parameters.TenantID = TenantId;
            parameters.Domain = Domain;
            parameters.CertPath = CertPath;
            parameters.Statusfilename = StatusPath;
            parameters.Logging = "YES";
            parameters.Logfilename = LogPath;
            parameters.TempFolder = Root;
            CommandLine.Parameters = parameters;
            StatusIniFile.status = null;
            varglobal.M365HelperDBPath = Path.Combine(Root, "M365Helper.db");
            varglobal.loginManager = new LoginManager();
            VarglobalBuilder.From(command);
            Utils.Clear();  // a new process starts with an empty resources cache
            ResultValue result = job();
            SingleTaskManager.WaitAllTasks();
            return result;
        }

        /// <summary>Reads a key of the status file written by the last run.</summary>
        public string Status(string section, string key)
        {
            using (var ini = new IniFile(StatusPath))
                return ini.IniReadValue(section, key, null);
        }

        static string _Bin(string project, string dll) => Path.Combine(RepoRoot, project, "bin", Configuration, "net10.0", dll);

        static string _FindRepoRoot()
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "Dorletia.sln")))
                dir = dir.Parent;
            return dir.FullName;
        }

        public void Dispose()
        {
            if (stub != null && !stub.HasExited)
            {
                stub.Kill();
                stub.WaitForExit();
            }
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }
    }
}
