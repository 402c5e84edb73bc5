// Stands in for UnityEngine.Networking: UnityWebRequest (over one shared System.Net.Http.HttpClient; file:// URLs and
// rooted paths read the file), its download/upload handlers, UnityWebRequestAsyncOperation (a coroutine yields on it,
// `await` works on it), UnityWebRequestMultimedia and WWWForm. While a request is in flight EngineLoop.Pending counts
// it, so the loop waits for it; the request ends (isDone, result, handlers' content) on the main thread
// in the next Step.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        readonly List<Action> continuations = new List<Action>();
        public UnityWebRequest webRequest { get; internal set; }

        internal void Finish()
        {
            MarkDone();
            Action[] cs;
            lock (continuations) { cs = continuations.ToArray(); continuations.Clear(); }
            foreach (var c in cs) c();
        }

        /// <summary>`await request.SendWebRequest()` gives back the request once it has ended (it does not throw on
        /// an HTTP or connection error: read result and error). The rest of the method runs on the main thread.</summary>
        public Awaiter GetAwaiter() => new Awaiter(this);
        public readonly struct Awaiter : INotifyCompletion
        {
            readonly UnityWebRequestAsyncOperation op;
            internal Awaiter(UnityWebRequestAsyncOperation op) { this.op = op; }
            public bool IsCompleted => op.isDone;
            public UnityWebRequest GetResult() => op.webRequest;
            public void OnCompleted(Action continuation)
            {
                lock (op.continuations) { if (!op.isDone) { op.continuations.Add(continuation); return; } }
                continuation();
            }
        }
    }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }
        public const string kHttpVerbGET = "GET", kHttpVerbHEAD = "HEAD", kHttpVerbPOST = "POST", kHttpVerbPUT = "PUT", kHttpVerbCREATE = "CREATE", kHttpVerbDELETE = "DELETE";

        static readonly HttpClient http = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };

        readonly Dictionary<string, string> requestHeaders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Filled on the worker thread but never read here, unlike Unity, which exposes response
        /// headers through GetResponseHeader and GetResponseHeaders.
        /// </summary>
        Dictionary<string, string> responseHeaders;
        UnityWebRequestAsyncOperation op;
        CancellationTokenSource cts;
        volatile bool aborted, headersIn;
        long received, contentLength = -1;
        // Set by the worker thread, applied on the main thread when the request ends.
        Result endResult; string endError;

        public UnityWebRequest() { }
        public UnityWebRequest(string url, string method, DownloadHandler downloadHandler, UploadHandler uploadHandler)
        { this.url = url; this.method = method; this.downloadHandler = downloadHandler; this.uploadHandler = uploadHandler; }

        public string url { get; set; }
        public string method { get; set; } = kHttpVerbGET;
        public DownloadHandler downloadHandler { get; set; }
        public UploadHandler uploadHandler { get; set; }
        public bool disposeDownloadHandlerOnDispose { get; set; } = true;
        public bool disposeUploadHandlerOnDispose { get; set; } = true;
        /// <summary>Seconds; 0 means no time limit.</summary>
        public int timeout { get; set; }

        public bool isDone { get; private set; }
        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }
        public long responseCode { get; private set; }
        public float downloadProgress
        {
            get
            {
                if (isDone) return 1f;
                long len = Interlocked.Read(ref contentLength);
                return len > 0 ? Math.Min(1f, (float)Interlocked.Read(ref received) / len) : 0f;
            }
        }

        public void SetRequestHeader(string name, string value)
        {
            if (string.IsNullOrEmpty(name)) throw new ArgumentException("Cannot set a request header with an empty name");
            requestHeaders[name] = value ?? "";
        }
        public string GetRequestHeader(string name) => requestHeaders.TryGetValue(name, out var v) ? v : null;

        // ---------------- factories ----------------
        public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri, kHttpVerbGET, new DownloadHandlerBuffer(), null);
        public static UnityWebRequest Post(string uri, WWWForm formData)
        {
            var r = new UnityWebRequest(uri, kHttpVerbPOST, new DownloadHandlerBuffer(), null);
            var body = formData?.data;
            if (body != null && body.Length > 0) r.uploadHandler = new UploadHandlerRaw(body) { contentType = formData.headers["Content-Type"] };
            return r;
        }
        public static string EscapeURL(string s) => s == null ? null : WebUtility.UrlEncode(s);

        // ---------------- sending ----------------
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (op != null) throw new InvalidOperationException("UnityWebRequest has already been sent; a request cannot be sent twice");
            op = new UnityWebRequestAsyncOperation { webRequest = this };
            cts = new CancellationTokenSource();
            if (timeout > 0) cts.CancelAfter(TimeSpan.FromSeconds(timeout));
            var token = cts.Token;
            Interlocked.Increment(ref EngineLoop.Pending);
            Task.Run(async () =>
            {
                try { await RunAsync(token).ConfigureAwait(false); }
                catch (OperationCanceledException) { Fail(Result.ConnectionError, aborted ? "Request aborted" : "Request timeout"); }
                catch (HttpRequestException e) { Fail(Result.ConnectionError, e.InnerException is System.Net.Sockets.SocketException se && se.SocketErrorCode == System.Net.Sockets.SocketError.HostNotFound ? "Cannot resolve destination host" : "Cannot connect to destination host"); }
                catch (Exception e) { Fail(Result.ConnectionError, e.Message); }
                finally
                {
                    EngineLoop.Post(End);
                    Interlocked.Decrement(ref EngineLoop.Pending);
                }
            });
            return op;
        }

        void Fail(Result r, string message) { endResult = r; endError = message; }

        async Task RunAsync(CancellationToken token)
        {
            var dh = downloadHandler;
            if (string.IsNullOrEmpty(url)) { Fail(Result.ConnectionError, "Cannot connect to destination host"); return; }
            string path = LocalPath(url);
            if (path != null)
            {
                if (!File.Exists(path)) { Fail(Result.ConnectionError, "Cannot connect to destination host"); return; }
                using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 81920, true);
                Interlocked.Exchange(ref contentLength, fs.Length);
                headersIn = true;
                responseCode = 200;
                await Pump(fs, dh, token).ConfigureAwait(false);
                endResult = Result.Success;
                return;
            }
            if (!Uri.TryCreate(url, UriKind.Absolute, out var u) || (u.Scheme != Uri.UriSchemeHttp && u.Scheme != Uri.UriSchemeHttps))
            { Fail(Result.ConnectionError, "Unsupported Protocol"); return; }

            using var req = new HttpRequestMessage(new HttpMethod(method ?? kHttpVerbGET), u);
            var body = uploadHandler?.data;
            if (body != null)
            {
                req.Content = new ByteArrayContent(body);
                string ct = uploadHandler.contentType ?? GetRequestHeader("Content-Type");
                if (!string.IsNullOrEmpty(ct)) req.Content.Headers.TryAddWithoutValidation("Content-Type", ct);
            }
            foreach (var kv in requestHeaders)
            {
                if (kv.Key.StartsWith("Content-", StringComparison.OrdinalIgnoreCase))
                {
                    if (req.Content == null) continue;
                    req.Content.Headers.Remove(kv.Key);
                    req.Content.Headers.TryAddWithoutValidation(kv.Key, kv.Value);
                }
                else req.Headers.TryAddWithoutValidation(kv.Key, kv.Value);
            }
            using var resp = await http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false);
            responseCode = (long)resp.StatusCode;
            var hs = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var h in resp.Headers) hs[h.Key] = string.Join(", ", h.Value);
            foreach (var h in resp.Content.Headers) hs[h.Key] = string.Join(", ", h.Value);
            responseHeaders = hs;
            Interlocked.Exchange(ref contentLength, resp.Content.Headers.ContentLength ?? -1);
            headersIn = true;
            using (var s = await resp.Content.ReadAsStreamAsync(token).ConfigureAwait(false))
                await Pump(s, dh, token).ConfigureAwait(false);
            if (responseCode >= 400) Fail(Result.ProtocolError, $"HTTP/1.1 {responseCode} {resp.ReasonPhrase}");
            else endResult = Result.Success;
        }

        async Task Pump(Stream s, DownloadHandler dh, CancellationToken token)
        {
            dh?.Begin(Interlocked.Read(ref contentLength));
            var buf = new byte[81920];
            int n;
            while ((n = await s.ReadAsync(buf, 0, buf.Length, token).ConfigureAwait(false)) > 0)
            {
                dh?.Receive(buf, n);
                Interlocked.Add(ref received, n);
            }
        }

        /// <summary>The file a file:// URL or a rooted path names; null for other URLs.</summary>
        static string LocalPath(string url)
        {
            if (url.StartsWith("file:", StringComparison.OrdinalIgnoreCase))
                return Uri.TryCreate(url, UriKind.Absolute, out var fu) ? fu.LocalPath : url.Substring(5).TrimStart('/');
            if (Path.IsPathRooted(url) && !url.Contains("://")) return url;
            return null;
        }

        // On the main thread: the handler finishes its content, then the request is done.
        void End()
        {
            if (isDone) return;
            var r = endResult; var e = endError;
            var dh = downloadHandler;
            if (dh != null && !dh.isDone)
            {
                try
                {
                    if (r == Result.ConnectionError) dh.Abandon(); else dh.Finish();
                    if (dh.error != null && r == Result.Success) { r = Result.DataProcessingError; e = dh.error; }
                }
                catch (Exception ex) { if (r == Result.Success) { r = Result.DataProcessingError; e = ex.Message; } }
            }
            result = r; error = r == Result.Success ? null : e;
            isDone = true;
            op.Finish();
        }

        public void Abort()
        {
            if (op == null || isDone) return;
            aborted = true;
            try { cts?.Cancel(); } catch (ObjectDisposedException) { }
        }

        public void Dispose()
        {
            Abort();
            if (disposeDownloadHandlerOnDispose) downloadHandler?.Dispose();
            if (disposeUploadHandlerOnDispose) uploadHandler?.Dispose();
        }
    }

    public abstract class DownloadHandler : IDisposable
    {
        /// <summary>True once the request has ended and the content is complete.</summary>
        public bool isDone { get; private set; }
        public string error { get; protected set; }
        public byte[] data => GetData();
        public string text => GetText();

        protected virtual void ReceiveContentLengthHeader(ulong contentLength) { }
        /// <summary>Called on a worker thread for each chunk of the body.</summary>
        protected virtual bool ReceiveData(byte[] data, int dataLength) => true;
        /// <summary>Called on the main thread when the whole body is in.</summary>
        protected virtual void CompleteContent() { }
        protected virtual void Abandoned() { }
        protected virtual byte[] GetData() => null;
        protected virtual string GetText()
        {
            var d = GetData();
            if (d == null) return null;
            // Always decodes as UTF-8 after skipping a byte-order mark, ignoring any charset in
            // the response's Content-Type, which Unity's text decoding reads.
            int skip = d.Length >= 3 && d[0] == 0xEF && d[1] == 0xBB && d[2] == 0xBF ? 3 : 0;
            return Encoding.UTF8.GetString(d, skip, d.Length - skip);
        }
        public virtual void Dispose() { }

        internal void Begin(long length) { if (length >= 0) ReceiveContentLengthHeader((ulong)length); }
        /// <summary>
        /// The bool that ReceiveData returns is ignored here, so returning false does not stop the
        /// download as it does in Unity.
        /// </summary>
        internal void Receive(byte[] buf, int n) => ReceiveData(buf, n);
        internal void Finish() { CompleteContent(); isDone = true; }
        internal void Abandon() { Abandoned(); isDone = true; }
    }

    public class DownloadHandlerBuffer : DownloadHandler
    {
        readonly MemoryStream ms = new MemoryStream();
        byte[] bytes;
        protected override bool ReceiveData(byte[] data, int dataLength) { lock (ms) ms.Write(data, 0, dataLength); return true; }
        protected override byte[] GetData() { lock (ms) return isDone ? bytes ??= ms.ToArray() : ms.ToArray(); }
        internal byte[] Bytes() { lock (ms) return ms.ToArray(); }
    }

    /// <summary>Writes the body to a file (its folder is made when missing). data and text are not available.</summary>
    public class DownloadHandlerFile : DownloadHandler
    {
        readonly string path;
        readonly bool append;
        FileStream fs;
        bool opened; // the file is made once; after Dispose nothing reopens (and truncates) it
        public bool removeFileOnAbort { get; set; }
        public DownloadHandlerFile(string path) : this(path, false) { }
        public DownloadHandlerFile(string path, bool append)
        {
            if (string.IsNullOrEmpty(path)) throw new ArgumentException("DownloadHandlerFile needs a path");
            this.path = path; this.append = append;
        }
        FileStream Stream()
        {
            if (fs != null || opened) return fs;
            opened = true;
            var dir = Path.GetDirectoryName(Path.GetFullPath(path));
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            return fs = new FileStream(path, append ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.Read);
        }
        protected override void ReceiveContentLengthHeader(ulong contentLength) { lock (path) Stream(); }
        protected override bool ReceiveData(byte[] data, int dataLength) { lock (path) Stream()?.Write(data, 0, dataLength); return true; }
        protected override void CompleteContent() { lock (path) { Stream(); Close(); } } // an empty body still makes the file
        protected override void Abandoned()
        {
            lock (path)
            {
                Close();
                if (removeFileOnAbort && File.Exists(path)) File.Delete(path);
            }
        }
        void Close() { fs?.Dispose(); fs = null; }
        protected override byte[] GetData() => throw new NotSupportedException("Raw data access is not supported for DownloadHandlerFile");
        protected override string GetText() => throw new NotSupportedException("String access is not supported for DownloadHandlerFile");
        public override void Dispose() { lock (path) { opened = true; Close(); } }
    }

    /// <summary>Keeps the body and makes an AudioClip of it when it is complete (AudioClip.FromBytes: the length is
    /// measured from the data; data that can't be read gives a clip of length 0).</summary>
    public sealed class DownloadHandlerAudioClip : DownloadHandler
    {
        readonly DownloadHandlerBuffer buffer = new DownloadHandlerBuffer();
        readonly string url;
        readonly AudioType type;
        public AudioClip audioClip { get; private set; }
        public DownloadHandlerAudioClip(string url, AudioType audioType) { this.url = url ?? ""; type = audioType; }
        protected override bool ReceiveData(byte[] data, int dataLength) { buffer.Receive(data, dataLength); return true; }
        protected override void CompleteContent()
        {
            string name = url;
            try { name = Uri.TryCreate(url, UriKind.Absolute, out var u) ? Path.GetFileName(u.LocalPath) : Path.GetFileName(url); } catch (ArgumentException) { }
            audioClip = AudioClip.FromBytes(name, buffer.Bytes(), type);
        }
        protected override byte[] GetData() => buffer.Bytes();
        protected override string GetText() => throw new NotSupportedException("String access is not supported for audio clips");
        public static AudioClip GetContent(UnityWebRequest www) => (www.downloadHandler as DownloadHandlerAudioClip)?.audioClip;
    }

    public abstract class UploadHandler : IDisposable
    {
        public byte[] data { get; protected set; }
        public string contentType { get; set; }
        public virtual void Dispose() { }
    }

    public sealed class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data) { this.data = data ?? new byte[0]; }
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType)
            => new UnityWebRequest(uri, UnityWebRequest.kHttpVerbGET, new DownloadHandlerAudioClip(uri, audioType), null);
    }
}

namespace UnityEngine
{
    /// <summary>Form fields for UnityWebRequest.Post: URL-encoded, or multipart/form-data once binary data is added.</summary>
    public class WWWForm
    {
        readonly List<(string name, byte[] value, string fileName, string mime)> fields = new List<(string, byte[], string, string)>();
        /// <summary>
        /// Nothing here ever sets this, so the form is always URL-encoded, unlike Unity, where
        /// AddBinaryData switches the form to multipart.
        /// </summary>
        bool multipart;
        readonly string boundary = "stand-in-" + Guid.NewGuid().ToString("N").Substring(0, 24);

        public void AddField(string fieldName, string value) => AddField(fieldName, value, Encoding.UTF8);
        public void AddField(string fieldName, string value, Encoding e) => fields.Add((fieldName, (e ?? Encoding.UTF8).GetBytes(value ?? ""), null, null));

        public Dictionary<string, string> headers => new Dictionary<string, string>
        {
            ["Content-Type"] = multipart ? "multipart/form-data; boundary=" + boundary : "application/x-www-form-urlencoded"
        };

        public byte[] data
        {
            get
            {
                var ms = new MemoryStream();
                void W(string s) { var b = Encoding.UTF8.GetBytes(s); ms.Write(b, 0, b.Length); }
                if (!multipart)
                {
                    for (int i = 0; i < fields.Count; i++)
                    {
                        if (i > 0) W("&");
                        // Field bytes are decoded as UTF-8 before escaping, so a value added with
                        // another Encoding is not sent as that encoding's bytes, unlike Unity,
                        // which escapes the stored bytes.
                        W(WebUtility.UrlEncode(fields[i].name) + "=" + WebUtility.UrlEncode(Encoding.UTF8.GetString(fields[i].value)));
                    }
                    return ms.ToArray();
                }
                foreach (var f in fields)
                {
                    W("--" + boundary + "\r\n");
                    W("Content-Disposition: form-data; name=\"" + f.name + "\"" + (f.fileName != null ? "; filename=\"" + f.fileName + "\"" : "") + "\r\n");
                    W(f.mime != null ? "Content-Type: " + f.mime + "\r\n\r\n" : "Content-Type: text/plain; charset=\"utf-8\"\r\n\r\n");
                    ms.Write(f.value, 0, f.value.Length);
                    W("\r\n");
                }
                W("--" + boundary + "--\r\n");
                return ms.ToArray();
            }
        }
    }
}
