// Stand-in for what the nsoftware Cloud Storage components OneDrive and SharePoint share: the remote item they point
// at (RemoteId / RemotePath), listing, download, upload, folder creation, deletion, settings and events.
// Each call is a Microsoft Graph v1.0 drive call over HTTPS, with the component's Authorization value as header.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace nsoftware.CloudStorage
{
    public abstract class CloudStorageComponent<TResource> : IDisposable where TResource : CloudStorageResource, new()
    {
        private const string GraphBase = "https://graph.microsoft.com/v1.0";
        private static HttpClient http = new HttpClient { Timeout = System.Threading.Timeout.InfiniteTimeSpan };

        private readonly Dictionary<string, string> config = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private Stream uploadStream;

        /// <summary>Value of the HTTP Authorization header, e.g. "Bearer token".</summary>
        public string Authorization { get; set; } = "";
        public string RuntimeLicense { get; set; } = "";
        /// <summary>Id of the item to work on ("" = use RemotePath, or the drive root).</summary>
        public string RemoteId { get; set; } = "";
        /// <summary>Path of the item from the drive root, used when RemoteId is "".</summary>
        public string RemotePath { get; set; } = "";
        /// <summary>Local file that DownloadFile writes and that UploadFile reads when no upload stream is set.</summary>
        public string LocalFile { get; set; } = "";
        public bool Overwrite { get; set; }
        /// <summary>Accepted; uploads are always sent in one PUT.</summary>
        public bool UseResumableUpload { get; set; }
        /// <summary>Seconds without any progress before a call fails with "Timeout" (0 = never).</summary>
        public int Timeout { get; set; } = 60;
        /// <summary>Next page of ListResources ("" = no more pages; set "" to start from the first page).</summary>
        public string ResourceMarker { get; set; } = "";
        public List<TResource> Resources { get; } = new List<TResource>();

        public event EventHandler<CloudStorageProgressEventArgs> OnProgress;
        public event EventHandler<CloudStorageHeaderEventArgs> OnHeader;
        public event EventHandler<CloudStorageLogEventArgs> OnLog;

        /// <summary>Graph address of the drive the items are in, e.g. "/drives/{id}".</summary>
        protected abstract string DriveUrl { get; }

        /// <summary>"Name=value" sets a setting and returns ""; "Name" returns its value ("" when unset).</summary>
        public string Config(string setting)
        {
            int eq = setting.IndexOf('=');
            if (eq < 0)
                return config.TryGetValue(setting.Trim(), out string value) ? value : "";
            config[setting.Substring(0, eq).Trim()] = setting.Substring(eq + 1).Trim();
            return "";
        }

        /// <summary>Lists one page of the children of the current item into Resources.</summary>
        public void ListResources()
        {
            JsonElement page = Call(HttpMethod.Get, ResourceMarker != "" ? ResourceMarker : Item("children")).RootElement;
            Resources.Clear();
            Resources.AddRange(page.GetProperty("value").EnumerateArray().Select(ToResource));
            ResourceMarker = NextLink(page);
        }

        /// <summary>Puts the current item alone into Resources.</summary>
        public void GetResourceInfo()
        {
            JsonElement item = Call(HttpMethod.Get, Item("")).RootElement;
            Resources.Clear();
            Resources.Add(ToResource(item));
        }

        /// <summary>Downloads the current item to LocalFile.</summary>
        public void DownloadFile()
        {
            RuntimeLicensing.Check();
            if (string.IsNullOrEmpty(LocalFile))
                throw new CloudStorageException(0, "Cannot write file: LocalFile is not set.");
            if (!Overwrite && File.Exists(LocalFile))
                throw new CloudStorageException(0, $"Cannot write file {LocalFile}: it already exists and Overwrite is false.");
            Call(HttpMethod.Get, Item("content"), saveTo: LocalFile);
        }

        /// <summary>The next UploadFile sends this stream instead of LocalFile.</summary>
        public void SetUploadStream(Stream stream)
        {
            uploadStream?.Dispose();
            uploadStream = stream;
        }

        /// <summary>Uploads the upload stream (or LocalFile) as a file named fileName into the current folder; returns its id.</summary>
        public string UploadFile(string fileName)
        {
            RuntimeLicensing.Check();
            Stream source = uploadStream;
            uploadStream = null;
            if (source == null)
            {
                if (string.IsNullOrEmpty(LocalFile))
                    throw new CloudStorageException(0, "Nothing to upload: no upload stream and no LocalFile.");
                source = File.OpenRead(LocalFile);
            }
            using (source)
            {
                string url = $"{Parent()}/{Uri.EscapeDataString(fileName)}:/content?@microsoft.graph.conflictBehavior={(Overwrite ? "replace" : "fail")}";
                return Call(HttpMethod.Put, url, upload: source).RootElement.GetProperty("id").GetString();
            }
        }

        /// <summary>Creates a folder named folderName in the current folder; returns its id. Fails with nameAlreadyExists if it exists.</summary>
        public string CreateFolder(string folderName)
        {
            string body = JsonSerializer.Serialize(new Dictionary<string, object>
            {
                ["name"] = folderName,
                ["folder"] = new Dictionary<string, object>(),
                ["@microsoft.graph.conflictBehavior"] = "fail"
            });
            return Call(HttpMethod.Post, Item("children"), json: body).RootElement.GetProperty("id").GetString();
        }

        /// <summary>Deletes the current item.</summary>
        public void DeleteResource()
        {
            Call(HttpMethod.Delete, Item(""));
        }

        public void Dispose()
        {
            SetUploadStream(null);
        }

        // ---- Graph addressing ----

        /// <summary>The current item (by RemoteId, else RemotePath, else the drive root), with an optional sub-resource.</summary>
        private string Item(string sub)
        {
            string path = EscapePath(RemotePath);
            if (RemoteId != "")
                return $"{DriveUrl}/items/{Uri.EscapeDataString(RemoteId)}" + (sub == "" ? "" : "/" + sub);
            if (path != "")
                return $"{DriveUrl}/root:/{path}" + (sub == "" ? "" : ":/" + sub);
            return $"{DriveUrl}/root" + (sub == "" ? "" : "/" + sub);
        }

        /// <summary>The current item as the parent of a path-addressed child ("…:" to which "/name:" is appended).</summary>
        private string Parent()
        {
            string path = EscapePath(RemotePath);
            if (RemoteId != "")
                return $"{DriveUrl}/items/{Uri.EscapeDataString(RemoteId)}:";
            return $"{DriveUrl}/root:" + (path != "" ? "/" + path : "");
        }

        private static string EscapePath(string path)
        {
            return string.Join("/", (path ?? "").Split('/', StringSplitOptions.RemoveEmptyEntries).Select(Uri.EscapeDataString));
        }

        protected static string NextLink(JsonElement page)
        {
            return page.TryGetProperty("@odata.nextLink", out JsonElement next) ? next.GetString() : "";
        }

        protected static string Str(JsonElement e, string name)
        {
            return e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out JsonElement v) && v.ValueKind == JsonValueKind.String ? v.GetString() : "";
        }

        private static TResource ToResource(JsonElement item)
        {
            string name = Str(item, "name");
            string parentPath = item.TryGetProperty("parentReference", out JsonElement parent) ? Str(parent, "path") : "";
            int root = parentPath.IndexOf("root:", StringComparison.Ordinal);
            return new TResource
            {
                Id = Str(item, "id"),
                Name = name,
                Path = root < 0 ? (parentPath == "" ? "/" : "/" + name) : Uri.UnescapeDataString(parentPath.Substring(root + 5)) + "/" + name,
                WebURL = Str(item, "webUrl"),
                Size = item.TryGetProperty("size", out JsonElement size) && size.ValueKind == JsonValueKind.Number ? size.GetInt64() : 0,
                ModifiedTime = Str(item, "lastModifiedDateTime"),
                CreatedTime = Str(item, "createdDateTime"),
                IsFile = item.TryGetProperty("file", out _)
            };
        }

        // ---- HTTP ----

        /// <summary>
        /// One Graph call. Returns the JSON answer (an empty object when there is none). With saveTo the answer's body is
        /// written to that file instead; with upload that stream is the request body. A failed call throws CloudStorageException.
        /// </summary>
        protected JsonDocument Call(HttpMethod method, string url, string json = null, Stream upload = null, string saveTo = null)
        {
            RuntimeLicensing.Check();
            if (!url.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                url = GraphBase + url;

            using var cts = new CancellationTokenSource();
            Action stillAlive = () => { if (Timeout > 0) cts.CancelAfter(Timeout * 1000); };
            using var request = new HttpRequestMessage(method, url);
            request.Headers.TryAddWithoutValidation("Authorization", Authorization);
            if (json != null)
                request.Content = new StringContent(json, Encoding.UTF8, "application/json");
            if (upload != null)
                request.Content = new ProgressContent(this, upload, stillAlive);
            Log($"{method} {url}");

            try
            {
                stillAlive();
                using HttpResponseMessage response = http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cts.Token).GetAwaiter().GetResult();
                foreach (var header in response.Headers.Concat(response.Content.Headers))
                    OnHeader?.Invoke(this, new CloudStorageHeaderEventArgs(header.Key, string.Join(",", header.Value)));

                if (!response.IsSuccessStatusCode)
                {
                    string body = response.Content.ReadAsStringAsync(cts.Token).GetAwaiter().GetResult();
                    Log(body);
                    throw Error(response, body);
                }

                using Stream content = response.Content.ReadAsStream(cts.Token);
                if (saveTo != null)
                {
                    try
                    {
                        using (FileStream file = File.Create(saveTo))
                            CopyAsync(content, file, response.Content.Headers.ContentLength ?? 0, stillAlive, cts.Token).GetAwaiter().GetResult();
                    }
                    catch
                    {
                        File.Delete(saveTo);
                        throw;
                    }
                    return null;
                }
                string text = new StreamReader(content).ReadToEnd();
                return JsonDocument.Parse(string.IsNullOrWhiteSpace(text) ? "{}" : text);
            }
            catch (OperationCanceledException ex) when (cts.IsCancellationRequested)
            {
                throw new CloudStorageException(0, $"Timeout: no answer from {url} within {Timeout} seconds.", ex);
            }
            catch (HttpRequestException ex)
            {
                throw new CloudStorageException(0, $"Connection failed: {ex.Message}", ex);
            }
        }

        /// <summary>"404 Not Found: itemNotFound: The resource could not be found." from the status and Graph's error body.</summary>
        private static CloudStorageException Error(HttpResponseMessage response, string body)
        {
            string message = $"{(int)response.StatusCode} {response.ReasonPhrase}";
            try
            {
                JsonElement error = JsonDocument.Parse(body).RootElement.GetProperty("error");
                message += $": {Str(error, "code")}: {Str(error, "message")}";
            }
            catch (Exception)
            {
                if (!string.IsNullOrWhiteSpace(body))
                    message += ": " + (body.Length > 200 ? body.Substring(0, 200) : body);
            }
            return new CloudStorageException((int)response.StatusCode, message);
        }

        /// <summary>Copies with OnProgress events, keeping to Config("MaxTransferRate") bytes per second when set.</summary>
        private async Task CopyAsync(Stream from, Stream to, long total, Action stillAlive, CancellationToken token)
        {
            long.TryParse(Config("MaxTransferRate"), out long rate);
            byte[] buffer = new byte[81920];
            long done = 0;
            int read;
            Stopwatch watch = Stopwatch.StartNew();
            while ((read = await from.ReadAsync(buffer, token)) > 0)
            {
                await to.WriteAsync(buffer.AsMemory(0, read), token);
                done += read;
                stillAlive();
                OnProgress?.Invoke(this, new CloudStorageProgressEventArgs(done, total, total > 0 ? (int)(done * 100 / total) : 0));
                if (rate > 0)
                {
                    long wait = done * 1000 / rate - watch.ElapsedMilliseconds;
                    if (wait > 0)
                        await Task.Delay((int)wait, token);
                }
            }
        }

        private void Log(string message)
        {
            OnLog?.Invoke(this, new CloudStorageLogEventArgs(message));
        }

        /// <summary>Request body that reports upload progress.</summary>
        private sealed class ProgressContent : HttpContent
        {
            private readonly CloudStorageComponent<TResource> owner;
            private readonly Stream source;
            private readonly Action stillAlive;

            internal ProgressContent(CloudStorageComponent<TResource> owner, Stream source, Action stillAlive)
            {
                this.owner = owner;
                this.source = source;
                this.stillAlive = stillAlive;
                Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/octet-stream");
            }

            protected override Task SerializeToStreamAsync(Stream stream, TransportContext context)
            {
                return SerializeToStreamAsync(stream, context, CancellationToken.None);
            }

            protected override Task SerializeToStreamAsync(Stream stream, TransportContext context, CancellationToken token)
            {
                return owner.CopyAsync(source, stream, source.CanSeek ? source.Length - source.Position : 0, stillAlive, token);
            }

            protected override bool TryComputeLength(out long length)
            {
                length = source.CanSeek ? source.Length - source.Position : 0;
                return source.CanSeek;
            }
        }
    }
}
