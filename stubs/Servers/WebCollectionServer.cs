// Stands in for the web-collection server (a karaoke base online behind a login, that the player's
// type-1 collections read through SQL.Playlist.LoginAndLoadDataAsync and download from). It serves the
// files of one folder to one login:
//   POST list (form fields login, password) → {"tracks":[{"name","url","created"}, …]}, where created is
//        the file's time (its last write time, UTC, round-trip "o" format) and url its address below;
//   GET  files/NAME?token=T → the file;
// a refusal (wrong login, wrong token, no such file) is a 401/404 with {"error":"…"}.
// Usage: StubServers web-collection PORT FOLDER LOGIN PASSWORD
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace StubServers
{
    public sealed class WebCollectionServer : StubServer
    {
        readonly string folder, login, password, token;
        /// <summary>How many file downloads were asked for.</summary>
        public int FileRequests;

        public WebCollectionServer(int port, string folder, string login, string password) : base(port)
        {
            this.folder = Path.GetFullPath(folder);
            this.login = login;
            this.password = password;
            // The same login always gets the same token, so a file keeps its address across refreshes.
            token = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(login + "\n" + password))).Substring(0, 16);
        }

        protected override void Handle(HttpListenerRequest request, HttpListenerResponse response)
        {
            string path = request.Url.AbsolutePath.Trim('/');
            if (request.HttpMethod == "POST" && path == "list")
            {
                var form = System.Web.HttpUtility.ParseQueryString(new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd());
                if (form["login"] != login || form["password"] != password)
                {
                    Reply(response, 401, Error("Wrong login or password"));
                    return;
                }
                var tracks = Directory.GetFiles(folder).OrderBy(f => f, StringComparer.Ordinal).Select(f => new
                {
                    name = Path.GetFileNameWithoutExtension(f),
                    url = Url + "files/" + Uri.EscapeDataString(Path.GetFileName(f)) + "?token=" + token,
                    created = File.GetLastWriteTimeUtc(f).ToString("o", CultureInfo.InvariantCulture)
                });
                Reply(response, 200, JsonSerializer.Serialize(new { tracks }));
                return;
            }
            if (request.HttpMethod == "GET" && path.StartsWith("files/"))
            {
                System.Threading.Interlocked.Increment(ref FileRequests);
                if (request.QueryString["token"] != token)
                {
                    Reply(response, 401, Error("Not logged in"));
                    return;
                }
                string name = Uri.UnescapeDataString(path.Substring("files/".Length));
                string file = Path.Combine(folder, Path.GetFileName(name));
                if (name != Path.GetFileName(name) || !File.Exists(file))
                {
                    Reply(response, 404, Error("No such track: " + name));
                    return;
                }
                byte[] data = File.ReadAllBytes(file);
                response.StatusCode = 200;
                response.ContentType = "application/octet-stream";
                response.ContentLength64 = data.Length;
                response.OutputStream.Write(data, 0, data.Length);
                return;
            }
            Reply(response, 404, Error("Not found"));
        }

        static string Error(string message) => JsonSerializer.Serialize(new { error = message });
    }
}
