// Stands in for the play-log upload endpoint (PlayLogManager.SendLogToServer posts the month's JSON
// log there). Each POST body is stored as upload_NNNN.json in the folder given (default
// ./playlog-uploads) and answered 200 with the stored name; a body that is not JSON is refused (400).
// Usage: StubServers playlog PORT [FOLDER]
using System.IO;
using System.Net;
using System.Threading;

namespace StubServers
{
    public sealed class PlayLogServer : StubServer
    {
        public readonly string Folder;
        int count;

        public PlayLogServer(int port, string folder) : base(port)
        {
            Folder = Path.GetFullPath(folder ?? "playlog-uploads");
            Directory.CreateDirectory(Folder);
            count = Directory.GetFiles(Folder, "upload_*.json").Length;
        }

        protected override void Handle(HttpListenerRequest request, HttpListenerResponse response)
        {
            if (request.HttpMethod != "POST") { Reply(response, 405, "{\"error\":\"POST only\"}"); return; }
            string body;
            using (var reader = new StreamReader(request.InputStream, request.ContentEncoding)) body = reader.ReadToEnd();
            try { System.Text.Json.JsonDocument.Parse(body).Dispose(); }
            catch (System.Text.Json.JsonException) { Reply(response, 400, "{\"error\":\"not JSON\"}"); return; }
            string name = $"upload_{Interlocked.Increment(ref count):D4}.json";
            File.WriteAllText(Path.Combine(Folder, name), body);
            Reply(response, 200, "{\"status\":\"ok\",\"stored\":\"" + name + "\"}");
        }
    }
}
