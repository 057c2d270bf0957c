// Part of the headless stand-in for Unity's engine (not Unity): UnityWebRequest makes a real HTTP request with HttpClient in the background.
// FORGE_HOST_MAP="host=addr[:port],..." sends requests for a host to an address on this machine over plain http.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public abstract class UploadHandler : IDisposable
    {
        public byte[] data { get; protected set; }
        public string contentType { get; set; }
        /// <summary>
        /// Dispose does nothing in this stub; in Unity it releases the handler's native memory.
        /// </summary>
        public void Dispose() { }
    }
    public sealed class UploadHandlerRaw : UploadHandler { public UploadHandlerRaw(byte[] data) { this.data = data; } }

    public abstract class DownloadHandler : IDisposable
    {
        public byte[] data { get; internal set; }
        public string text => data == null ? "" : System.Text.Encoding.UTF8.GetString(data);
        public bool isDone { get; internal set; }
        /// <summary>
        /// Empty in this stub, while Unity's Dispose frees the handler's native buffer.
        /// </summary>
        public void Dispose() { }
    }
    public sealed class DownloadHandlerBuffer : DownloadHandler { }

    public sealed class UnityWebRequestAsyncOperation : AsyncOperation
    {
        public UnityWebRequest webRequest { get; internal set; }
        internal void Finish() { Thread.MemoryBarrier(); Complete(); }
    }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }
        static readonly HttpClient client = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };

        public string url, method = "GET";
        public UploadHandler uploadHandler;
        public DownloadHandler downloadHandler;
        public int timeout;
        public long responseCode { get; private set; }
        public string error { get; private set; }
        public Result result { get; private set; } = Result.InProgress;
        public bool isDone => op != null && op.isDone;
        readonly Dictionary<string, string> headers = new(StringComparer.OrdinalIgnoreCase);
        readonly CancellationTokenSource cancel = new();
        UnityWebRequestAsyncOperation op;
        volatile bool aborted;

        public UnityWebRequest() { }
        public UnityWebRequest(string url) { this.url = url; }
        public UnityWebRequest(string url, string method) { this.url = url; this.method = method; }

        public void SetRequestHeader(string name, string value) => headers[name] = value;

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (op != null) throw new InvalidOperationException("UnityWebRequest has already been sent; its field cannot be altered");
            op = new UnityWebRequestAsyncOperation { webRequest = this };
            // The request runs on a thread-pool task and does not wait for any engine update, so
            // result, error, responseCode and the handler's data are written on another thread
            // while the caller keeps running.
            Task.Run(Run);
            return op;
        }

        public void Abort() { aborted = true; try { cancel.Cancel(); } catch (ObjectDisposedException) { } }
        public void Dispose() => Abort();

        async Task Run()
        {
            try
            {
                using var timer = timeout > 0 ? new CancellationTokenSource(TimeSpan.FromSeconds(timeout)) : new CancellationTokenSource();
                using var both = CancellationTokenSource.CreateLinkedTokenSource(cancel.Token, timer.Token);
                var request = new HttpRequestMessage(new HttpMethod(method ?? "GET"), Route(new Uri(url)));
                if (uploadHandler?.data != null)
                {
                    request.Content = new ByteArrayContent(uploadHandler.data);
                    if (uploadHandler.contentType != null) request.Content.Headers.TryAddWithoutValidation("Content-Type", uploadHandler.contentType);
                }
                foreach (var h in headers)
                    if (h.Key.Equals("Content-Type", StringComparison.OrdinalIgnoreCase)) { if (request.Content != null) { request.Content.Headers.Remove("Content-Type"); request.Content.Headers.TryAddWithoutValidation(h.Key, h.Value); } }
                    else if (!request.Headers.TryAddWithoutValidation(h.Key, h.Value)) request.Content?.Headers.TryAddWithoutValidation(h.Key, h.Value);
                try
                {
                    using var response = await client.SendAsync(request, both.Token);
                    var body = await response.Content.ReadAsByteArrayAsync(both.Token);
                    responseCode = (long)response.StatusCode;
                    if (downloadHandler != null) { downloadHandler.data = body; downloadHandler.isDone = true; }
                    if (responseCode >= 400) { result = Result.ProtocolError; error = $"HTTP/1.1 {responseCode} {response.ReasonPhrase}"; }
                    else result = Result.Success;
                }
                catch (OperationCanceledException) { result = Result.ConnectionError; error = aborted ? "Request aborted" : "Request timeout"; }
                catch (HttpRequestException) { result = Result.ConnectionError; error = "Cannot connect to destination host"; }
            }
            catch (Exception e) { result = Result.ConnectionError; error = e.Message; }
            op.Finish();
        }

        // FORGE_HOST_MAP: comma separated host=address[:port]; a matching host is replaced and the scheme becomes http
        static Uri Route(Uri uri)
        {
            foreach (var entry in (Environment.GetEnvironmentVariable("FORGE_HOST_MAP") ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                int eq = entry.IndexOf('=');
                if (eq <= 0 || !entry[..eq].Trim().Equals(uri.Host, StringComparison.OrdinalIgnoreCase)) continue;
                string target = entry[(eq + 1)..].Trim(); int port = uri.IsDefaultPort ? 80 : uri.Port, colon = target.LastIndexOf(':');
                if (colon > 0 && int.TryParse(target[(colon + 1)..], out int p)) { port = p; target = target[..colon]; }
                return new UriBuilder(uri) { Scheme = "http", Host = target, Port = port }.Uri;
            }
            return uri;
        }
    }
}
