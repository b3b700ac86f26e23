// Stand-in for the Unity engine: UnityWebRequest (UnityEngine.Networking) over HttpClient, with its download handlers (buffer, script, file, texture) and upload handlers.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class DownloadHandler : IDisposable
    {
        internal bool m_Done;
        internal string m_Error;

        public bool isDone => m_Done;

        public string error => m_Error;

        public byte[] data => GetData();

        public string text => GetText();

        protected virtual byte[] GetData() => null;

        protected virtual string GetText()
        {
            byte[] bytes = GetData();
            return bytes == null ? null : Encoding.UTF8.GetString(bytes);
        }

        protected virtual bool ReceiveData(byte[] data, int dataLength) => true;

        protected virtual void ReceiveContentLengthHeader(ulong contentLength)
        {
        }

        protected virtual void CompleteContent()
        {
        }

        protected virtual float GetProgress() => m_Done ? 1f : 0f;

        public virtual void Dispose()
        {
        }

        /// <summary>The chunk size a handler receives the body in.</summary>
        internal virtual int ChunkSize => 16 * 1024;

        internal virtual byte[] PreallocatedBuffer => null;

        internal bool Receive(byte[] buffer, int length) => ReceiveData(buffer, length);

        internal void ContentLength(ulong length) => ReceiveContentLengthHeader(length);

        internal void Complete()
        {
            CompleteContent();
            m_Done = true;
        }

        internal float Progress => GetProgress();
    }

    public sealed class DownloadHandlerBuffer : DownloadHandler
    {
        private readonly MemoryStream m_Stream = new MemoryStream();

        public DownloadHandlerBuffer()
        {
        }

        protected override byte[] GetData()
        {
            lock (m_Stream)
            {
                return m_Stream.ToArray();
            }
        }

        protected override bool ReceiveData(byte[] data, int dataLength)
        {
            lock (m_Stream)
            {
                m_Stream.Write(data, 0, dataLength);
            }

            return true;
        }

        public static string GetContent(UnityWebRequest www) => www.downloadHandler?.text;
    }

    public abstract class DownloadHandlerScript : DownloadHandler
    {
        private readonly byte[] m_Buffer;

        protected DownloadHandlerScript()
        {
        }

        protected DownloadHandlerScript(byte[] preallocatedBuffer)
        {
            m_Buffer = preallocatedBuffer;
        }

        internal override int ChunkSize => m_Buffer != null && m_Buffer.Length > 0 ? m_Buffer.Length : base.ChunkSize;

        internal override byte[] PreallocatedBuffer => m_Buffer;
    }

    public sealed class DownloadHandlerFile : DownloadHandler
    {
        private readonly string m_Path;
        private FileStream m_Stream;

        public DownloadHandlerFile(string path)
        {
            m_Path = path;
        }

        public DownloadHandlerFile(string path, bool append) : this(path)
        {
            this.append = append;
        }

        public bool removeFileOnAbort { get; set; }

        private bool append { get; }

        protected override bool ReceiveData(byte[] data, int dataLength)
        {
            if (m_Stream == null)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(m_Path)));
                m_Stream = new FileStream(m_Path, append ? FileMode.Append : FileMode.Create, FileAccess.Write);
            }

            m_Stream.Write(data, 0, dataLength);
            return true;
        }

        protected override void CompleteContent()
        {
            if (m_Stream == null)
            {
                File.WriteAllBytes(m_Path, Array.Empty<byte>());
            }

            m_Stream?.Dispose();
            m_Stream = null;
        }

        public override void Dispose()
        {
            m_Stream?.Dispose();
            m_Stream = null;
        }
    }

    public sealed class DownloadHandlerTexture : DownloadHandler
    {
        private readonly MemoryStream m_Stream = new MemoryStream();
        private Texture2D m_Texture;

        public DownloadHandlerTexture()
        {
        }

        public DownloadHandlerTexture(bool readable)
        {
        }

        public DownloadHandlerTexture(DownloadedTextureParams parameters)
        {
        }

        public Texture2D texture
        {
            get
            {
                if (m_Texture == null)
                {
                    m_Texture = new Texture2D(2, 2);
                    m_Texture.LoadImage(GetData());
                }

                return m_Texture;
            }
        }

        protected override byte[] GetData()
        {
            lock (m_Stream)
            {
                return m_Stream.ToArray();
            }
        }

        protected override bool ReceiveData(byte[] data, int dataLength)
        {
            lock (m_Stream)
            {
                m_Stream.Write(data, 0, dataLength);
            }

            return true;
        }

        public static Texture2D GetContent(UnityWebRequest www) => (www.downloadHandler as DownloadHandlerTexture)?.texture;
    }

    public class UploadHandler : IDisposable
    {
        internal byte[] m_Data;

        public byte[] data => m_Data;

        public string contentType { get; set; }

        public float progress { get; internal set; }

        public virtual void Dispose()
        {
        }
    }

    public sealed class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data)
        {
            m_Data = data ?? Array.Empty<byte>();
        }
    }

    public sealed class UploadHandlerFile : UploadHandler
    {
        public UploadHandlerFile(string filePath)
        {
            m_Data = File.ReadAllBytes(filePath);
        }
    }

    public class CertificateHandler : IDisposable
    {
        protected virtual bool ValidateCertificate(byte[] certificateData) => false;

        internal bool Validate(byte[] certificateData) => ValidateCertificate(certificateData);

        public virtual void Dispose()
        {
        }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        public UnityWebRequest webRequest { get; internal set; }

        internal override bool DoneOutsideTheFrame => webRequest != null && webRequest.isDone;
    }

    public class WWWForm
    {
        private readonly List<(string Name, byte[] Data, string FileName, string MimeType)> m_Fields = new List<(string, byte[], string, string)>();

        public Dictionary<string, string> headers => new Dictionary<string, string> { { "Content-Type", "application/x-www-form-urlencoded" } };

        public void AddField(string fieldName, string value) => m_Fields.Add((fieldName, Encoding.UTF8.GetBytes(value ?? string.Empty), null, null));

        public void AddField(string fieldName, int i) => AddField(fieldName, i.ToString(System.Globalization.CultureInfo.InvariantCulture));

        public void AddBinaryData(string fieldName, byte[] contents, string fileName = null, string mimeType = null) => m_Fields.Add((fieldName, contents, fileName, mimeType));

        public byte[] data => Encoding.UTF8.GetBytes(string.Join("&", m_Fields.Select(f => UnityWebRequest.EscapeURL(f.Name) + "=" + UnityWebRequest.EscapeURL(Encoding.UTF8.GetString(f.Data)))));
    }

    /// <summary>An HTTP request: sent on a worker over HttpClient, its body handed to the download handler in chunks; it completes at the next frame on the main thread.</summary>
    public class UnityWebRequest : IDisposable
    {
        public const string kHttpVerbGET = "GET";
        public const string kHttpVerbHEAD = "HEAD";
        public const string kHttpVerbPOST = "POST";
        public const string kHttpVerbPUT = "PUT";
        public const string kHttpVerbCREATE = "CREATE";
        public const string kHttpVerbDELETE = "DELETE";

        public enum Result
        {
            InProgress = 0,
            Success = 1,
            ConnectionError = 2,
            ProtocolError = 3,
            DataProcessingError = 4,
        }

        private readonly Dictionary<string, string> m_RequestHeaders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private Dictionary<string, string> m_ResponseHeaders;
        private CancellationTokenSource m_Cancel;
        private UnityWebRequestAsyncOperation m_Operation;
        private volatile bool m_Done;
        private long m_DownloadedBytes;
        private long m_ContentLength = -1;
        private bool m_Sent;

        public UnityWebRequest()
        {
            method = kHttpVerbGET;
        }

        public UnityWebRequest(string url) : this()
        {
            this.url = url;
        }

        public UnityWebRequest(Uri uri) : this(uri.AbsoluteUri)
        {
        }

        public UnityWebRequest(string url, string method) : this(url)
        {
            this.method = method;
        }

        public UnityWebRequest(string url, string method, DownloadHandler downloadHandler, UploadHandler uploadHandler) : this(url, method)
        {
            this.downloadHandler = downloadHandler;
            this.uploadHandler = uploadHandler;
        }

        public string url { get; set; }

        public Uri uri
        {
            get => new Uri(url);
            set => url = value.AbsoluteUri;
        }

        public string method { get; set; }

        public int timeout { get; set; }

        public int redirectLimit { get; set; } = 32;

        public bool useHttpContinue { get; set; } = true;

        public bool chunkedTransfer { get; set; }

        public DownloadHandler downloadHandler { get; set; }

        public UploadHandler uploadHandler { get; set; }

        public CertificateHandler certificateHandler { get; set; }

        public bool disposeDownloadHandlerOnDispose { get; set; } = true;

        public bool disposeUploadHandlerOnDispose { get; set; } = true;

        public bool disposeCertificateHandlerOnDispose { get; set; } = true;

        public Result result { get; private set; } = Result.InProgress;

        public string error { get; private set; }

        public long responseCode { get; private set; }

        public bool isDone => m_Done;

        public bool isModifiable => !m_Sent;

        [Obsolete("use result")]
        public bool isNetworkError => result == Result.ConnectionError || result == Result.DataProcessingError;

        [Obsolete("use result")]
        public bool isHttpError => result == Result.ProtocolError;

        public ulong downloadedBytes => (ulong)Interlocked.Read(ref m_DownloadedBytes);

        public ulong uploadedBytes { get; private set; }

        public float downloadProgress
        {
            get
            {
                if (m_Done) return 1f;
                if (!m_Sent) return -1f;
                long length = Interlocked.Read(ref m_ContentLength);
                return length > 0 ? Math.Min(1f, (float)downloadedBytes / length) : 0f;
            }
        }

        public float uploadProgress => m_Done ? 1f : m_Sent ? 0.5f : -1f;

        public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri, kHttpVerbGET, new DownloadHandlerBuffer(), null);

        public static UnityWebRequest Get(Uri uri) => Get(uri.AbsoluteUri);

        public static UnityWebRequest Delete(string uri) => new UnityWebRequest(uri, kHttpVerbDELETE);

        public static UnityWebRequest Head(string uri) => new UnityWebRequest(uri, kHttpVerbHEAD);

        public static UnityWebRequest Put(string uri, byte[] bodyData)
            => new UnityWebRequest(uri, kHttpVerbPUT, new DownloadHandlerBuffer(), new UploadHandlerRaw(bodyData));

        public static UnityWebRequest Put(string uri, string bodyData) => Put(uri, Encoding.UTF8.GetBytes(bodyData ?? string.Empty));

        public static UnityWebRequest Post(string uri, string postData)
        {
            var request = new UnityWebRequest(uri, kHttpVerbPOST, new DownloadHandlerBuffer(), new UploadHandlerRaw(Encoding.UTF8.GetBytes(EscapeURL(postData ?? string.Empty))));
            request.uploadHandler.contentType = "application/x-www-form-urlencoded";
            return request;
        }

        public static UnityWebRequest Post(string uri, string postData, string contentType)
        {
            var request = new UnityWebRequest(uri, kHttpVerbPOST, new DownloadHandlerBuffer(), new UploadHandlerRaw(Encoding.UTF8.GetBytes(postData ?? string.Empty)));
            request.uploadHandler.contentType = contentType;
            return request;
        }

        public static UnityWebRequest Post(string uri, WWWForm formData)
        {
            var request = new UnityWebRequest(uri, kHttpVerbPOST, new DownloadHandlerBuffer(), new UploadHandlerRaw(formData?.data ?? Array.Empty<byte>()));
            request.uploadHandler.contentType = "application/x-www-form-urlencoded";
            return request;
        }

        public static UnityWebRequest PostWwwForm(string uri, string form) => Post(uri, form);

        public static string EscapeURL(string s) => EscapeURL(s, Encoding.UTF8);

        public static string EscapeURL(string s, Encoding e)
        {
            if (s == null) return null;
            if (s.Length == 0) return string.Empty;
            return WebUtility.UrlEncode(s);
        }

        public static string UnEscapeURL(string s) => s == null ? null : WebUtility.UrlDecode(s);

        public static string UnEscapeURL(string s, Encoding e) => UnEscapeURL(s);

        public void SetRequestHeader(string name, string value)
        {
            if (string.IsNullOrEmpty(name)) throw new ArgumentException("Cannot set a Request Header with a null or empty name");
            m_RequestHeaders[name] = value ?? string.Empty;
        }

        public string GetRequestHeader(string name) => m_RequestHeaders.TryGetValue(name, out string v) ? v : null;

        public string GetResponseHeader(string name) => m_ResponseHeaders != null && m_ResponseHeaders.TryGetValue(name, out string v) ? v : null;

        public Dictionary<string, string> GetResponseHeaders() => m_ResponseHeaders == null ? null : new Dictionary<string, string>(m_ResponseHeaders, StringComparer.OrdinalIgnoreCase);

        [Obsolete("use SendWebRequest")]
        public UnityWebRequestAsyncOperation Send() => SendWebRequest();

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (m_Sent)
            {
                throw new InvalidOperationException("UnityWebRequest has already been sent; cannot begin a request more than once.");
            }

            m_Sent = true;
            m_Operation = new UnityWebRequestAsyncOperation { webRequest = this };
            m_Cancel = new CancellationTokenSource();
            if (timeout > 0)
            {
                m_Cancel.CancelAfter(TimeSpan.FromSeconds(timeout));
            }

            Task.Run(() => RunAsync(m_Cancel.Token));
            return m_Operation;
        }

        public void Abort()
        {
            if (m_Done || !m_Sent)
            {
                return;
            }

            m_Aborted = true;
            m_Cancel?.Cancel();
        }

        private volatile bool m_Aborted;

        private async Task RunAsync(CancellationToken token)
        {
            Result outcome = Result.Success;
            string message = null;
            HttpClient client = null;
            try
            {
                var handler = new HttpClientHandler
                {
                    AllowAutoRedirect = redirectLimit != 0,
                    MaxAutomaticRedirections = redirectLimit > 0 ? redirectLimit : 1,
                };
                if (certificateHandler != null)
                {
                    CertificateHandler check = certificateHandler;
                    handler.ServerCertificateCustomValidationCallback = (request, certificate, chain, errors) => certificate != null && check.Validate(certificate.RawData);
                }

                client = new HttpClient(handler) { Timeout = System.Threading.Timeout.InfiniteTimeSpan };
                using (var request = new HttpRequestMessage(new HttpMethod(method ?? kHttpVerbGET), url))
                {
                    if (uploadHandler != null && uploadHandler.data != null)
                    {
                        request.Content = new ByteArrayContent(uploadHandler.data);
                        string contentType = GetRequestHeader("Content-Type") ?? uploadHandler.contentType ?? "application/octet-stream";
                        request.Content.Headers.TryAddWithoutValidation("Content-Type", contentType);
                    }

                    foreach (KeyValuePair<string, string> header in m_RequestHeaders)
                    {
                        if (string.Equals(header.Key, "Content-Type", StringComparison.OrdinalIgnoreCase))
                        {
                            if (request.Content != null)
                            {
                                request.Content.Headers.Remove("Content-Type");
                                request.Content.Headers.TryAddWithoutValidation("Content-Type", header.Value);
                            }

                            continue;
                        }

                        if (!request.Headers.TryAddWithoutValidation(header.Key, header.Value))
                        {
                            request.Content?.Headers.TryAddWithoutValidation(header.Key, header.Value);
                        }
                    }

                    request.Headers.ExpectContinue = useHttpContinue && request.Content != null ? (bool?)null : false;
                    using (HttpResponseMessage response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false))
                    {
                        uploadedBytes = (ulong)(uploadHandler?.data?.Length ?? 0);
                        if (uploadHandler != null) uploadHandler.progress = 1f;
                        responseCode = (long)response.StatusCode;
                        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                        foreach (var h in response.Headers) headers[h.Key] = string.Join(", ", h.Value);
                        foreach (var h in response.Content.Headers) headers[h.Key] = string.Join(", ", h.Value);
                        m_ResponseHeaders = headers;
                        if (responseCode >= 400)
                        {
                            outcome = Result.ProtocolError;
                            message = "HTTP/1.1 " + responseCode + " " + response.ReasonPhrase;
                        }

                        long? length = response.Content.Headers.ContentLength;
                        if (length.HasValue)
                        {
                            Interlocked.Exchange(ref m_ContentLength, length.Value);
                            downloadHandler?.ContentLength((ulong)length.Value);
                        }

                        if (downloadHandler != null && !string.Equals(method, kHttpVerbHEAD, StringComparison.OrdinalIgnoreCase))
                        {
                            using (Stream body = await response.Content.ReadAsStreamAsync(token).ConfigureAwait(false))
                            {
                                byte[] buffer = downloadHandler.PreallocatedBuffer ?? new byte[downloadHandler.ChunkSize];
                                int read;
                                while ((read = await body.ReadAsync(buffer, 0, buffer.Length, token).ConfigureAwait(false)) > 0)
                                {
                                    Interlocked.Add(ref m_DownloadedBytes, read);
                                    if (!downloadHandler.Receive(buffer, read))
                                    {
                                        outcome = Result.DataProcessingError;
                                        message = "Request aborted";
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (OperationCanceledException)
            {
                outcome = Result.ConnectionError;
                message = m_Aborted ? "Request aborted" : "Request timeout";
            }
            catch (HttpRequestException e)
            {
                outcome = Result.ConnectionError;
                message = e.InnerException is System.Net.Sockets.SocketException se && se.SocketErrorCode == System.Net.Sockets.SocketError.HostNotFound
                    ? "Cannot resolve destination host"
                    : "Cannot connect to destination host";
            }
            catch (Exception e)
            {
                outcome = Result.ConnectionError;
                message = e.Message;
            }
            finally
            {
                client?.Dispose();
            }

            try
            {
                if (downloadHandler != null && outcome != Result.ConnectionError)
                {
                    downloadHandler.Complete();
                }
                else if (downloadHandler != null)
                {
                    downloadHandler.m_Error = message;
                    downloadHandler.m_Done = true;
                }
            }
            catch (Exception e)
            {
                outcome = Result.DataProcessingError;
                message = e.Message;
            }

            result = outcome;
            error = message;
            m_Done = true;
            PlayerLoopDriver.Post(() => m_Operation.Complete());
        }

        public void Dispose()
        {
            if (m_Sent && !m_Done)
            {
                Abort();
            }

            if (disposeDownloadHandlerOnDispose) downloadHandler?.Dispose();
            if (disposeUploadHandlerOnDispose) uploadHandler?.Dispose();
            if (disposeCertificateHandlerOnDispose) certificateHandler?.Dispose();
        }
    }

    public static class UnityWebRequestTexture
    {
        public static UnityWebRequest GetTexture(string uri) => new UnityWebRequest(uri, UnityWebRequest.kHttpVerbGET, new DownloadHandlerTexture(), null);

        public static UnityWebRequest GetTexture(string uri, bool nonReadable) => GetTexture(uri);

        public static UnityWebRequest GetTexture(Uri uri) => GetTexture(uri.AbsoluteUri);
    }
}
