// Stands in for the lyrics service (NeuroCreator.SendFile posts an mp3's bytes there and writes the
// LRC answer into the file's lyrics tag). An mp3 body (ID3 tag or frame sync) is answered 200 with
// the LRC text of the file given, or a short fixed LRC; an empty or non-mp3 body is refused with
// 415 {"error": "..."}.
// Usage: StubServers lyrics PORT [LRC-FILE]
using System.IO;
using System.Net;

namespace StubServers
{
    public sealed class LyricsServer : StubServer
    {
        readonly string lrc;

        public LyricsServer(int port, string lrcFile) : base(port)
        {
            lrc = lrcFile != null ? File.ReadAllText(lrcFile) : "[00:01.00]First line\n[00:05.00]Second line\n";
        }

        protected override void Handle(HttpListenerRequest request, HttpListenerResponse response)
        {
            var body = new MemoryStream();
            request.InputStream.CopyTo(body);
            byte[] data = body.ToArray();
            bool mp3 = data.Length >= 3 && ((data[0] == 'I' && data[1] == 'D' && data[2] == '3') || (data[0] == 0xFF && (data[1] & 0xE0) == 0xE0));
            if (request.HttpMethod != "POST" || !mp3)
                Reply(response, 415, "{\"error\":\"not an mp3 file\"}");
            else
                Reply(response, 200, lrc, "text/plain; charset=utf-8");
        }
    }
}
