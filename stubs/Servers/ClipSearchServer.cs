// Stands in for the video-clip search (Yandex video) that the player asks for a clip of a track's title
// (KARAOKECONTROLLER.StartYandexVideoFireAndForget). GET /search?text=QUERY answers with the bytes of the
// first file in FOLDER (default ./clips) whose name contains every word of the query (case ignored),
// or 404 when none does. Usage: StubServers clip-search PORT [FOLDER]
using System;
using System.IO;
using System.Linq;
using System.Net;

namespace StubServers
{
    public sealed class ClipSearchServer : StubServer
    {
        public readonly string Folder;

        public ClipSearchServer(int port, string folder) : base(port)
        {
            Folder = Path.GetFullPath(folder ?? "clips");
        }

        protected override void Handle(HttpListenerRequest request, HttpListenerResponse response)
        {
            if (request.Url.AbsolutePath != "/search") { Reply(response, 404, "{\"error\":\"no such path\"}"); return; }
            var words = (request.QueryString["text"] ?? "").ToLowerInvariant().Split(new[] { ' ', '-' }, StringSplitOptions.RemoveEmptyEntries);
            var clip = Directory.Exists(Folder)
                ? Directory.GetFiles(Folder).OrderBy(f => f).FirstOrDefault(f => words.Length > 0 && words.All(w => Path.GetFileName(f).ToLowerInvariant().Contains(w)))
                : null;
            if (clip == null) { Reply(response, 404, "{\"error\":\"no clip\"}"); return; }
            byte[] data = File.ReadAllBytes(clip);
            response.StatusCode = 200;
            response.ContentType = "video/mp4";
            response.OutputStream.Write(data, 0, data.Length);
        }
    }
}
