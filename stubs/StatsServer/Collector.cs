// A small working replacement for the anonymous-telemetry collector that ForgeBalanceTelemetry posts to: not the real service.
// POST /v1/round takes one entry (application/json, at most 64 KiB, a JSON object with schema, eventId, runId, kind and round):
// 204 when kept, 400 malformed, 413 too large, 415 not JSON. GET /v1/rounds reads back what was kept (a JSON array).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace ForgeTax.StatsServer
{
    public sealed class Collector : IDisposable
    {
        public const int MaxBytes = 64 * 1024;
        readonly HttpListener listener = new();
        readonly string store;
        readonly object gate = new();
        public string Prefix { get; }

        /// <summary>Listens on 127.0.0.1:port; kept entries are appended to the file store (one JSON line each).</summary>
        public Collector(int port, string store)
        {
            this.store = store;
            Prefix = $"http://127.0.0.1:{port}/";
            listener.Prefixes.Add(Prefix);
            listener.Start();
            Task.Run(Serve);
        }

        public IReadOnlyList<string> Entries { get { lock (gate) return File.Exists(store) ? File.ReadAllLines(store) : Array.Empty<string>(); } }

        async Task Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext c;
                try { c = await listener.GetContextAsync(); } catch { return; }
                try { Answer(c); } catch { c.Response.StatusCode = 500; }
                c.Response.Close();
            }
        }

        void Answer(HttpListenerContext c)
        {
            var (req, res) = (c.Request, c.Response);
            switch (req.HttpMethod, req.Url.AbsolutePath)
            {
                case ("GET", "/v1/rounds"):
                    var body = Encoding.UTF8.GetBytes("[" + string.Join(",", Entries) + "]");
                    res.ContentType = "application/json"; res.OutputStream.Write(body); return;
                case ("POST", "/v1/round"):
                    res.StatusCode = Accept(req); return;
                default: res.StatusCode = 404; return;
            }
        }

        int Accept(HttpListenerRequest req)
        {
            if (!(req.ContentType ?? "").StartsWith("application/json", StringComparison.OrdinalIgnoreCase)) return 415;
            if (req.ContentLength64 > MaxBytes) return 413;
            var buffer = new MemoryStream();
            var chunk = new byte[8192]; int n;
            while ((n = req.InputStream.Read(chunk)) > 0) { buffer.Write(chunk, 0, n); if (buffer.Length > MaxBytes) return 413; }
            string line;
            try
            {
                using var doc = JsonDocument.Parse(buffer.ToArray());
                var e = doc.RootElement;
                if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty("schema", out var s) || s.ValueKind != JsonValueKind.Number || !e.TryGetProperty("round", out var r) || r.ValueKind != JsonValueKind.Number) return 400;
                foreach (var key in new[] { "eventId", "runId", "kind" })
                    if (!e.TryGetProperty(key, out var v) || v.ValueKind != JsonValueKind.String || v.GetString().Length == 0) return 400;
                line = JsonSerializer.Serialize(e);
            }
            catch (JsonException) { return 400; }
            lock (gate) { Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(store))); File.AppendAllText(store, line + "\n"); }
            return 204;
        }

        public void Dispose() { listener.Stop(); listener.Close(); }

        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 5080;
            var store = args.Length > 1 ? args[1] : Path.Combine(Environment.CurrentDirectory, "stats-entries.jsonl");
            using var server = new Collector(port, store);
            Console.WriteLine($"stats server on {server.Prefix}v1/round, entries in {store}; Ctrl+C stops it");
            System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
        }
    }
}
