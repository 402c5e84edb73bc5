// Stand-in servers for services that can't be had here (the play-log upload endpoint, the
// web-collection server, ...): each binds to 127.0.0.1 only. Usage: StubServers NAME PORT [ARGS…]
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;

namespace StubServers
{
    public static class Program
    {
        // name → (port, args) → a running server; each server file adds its line here.
        public static readonly Dictionary<string, Func<int, string[], StubServer>> Servers =
            new Dictionary<string, Func<int, string[], StubServer>>
            {
                ["playlog"] = (port, args) => new PlayLogServer(port, args.Length > 0 ? args[0] : null),
                ["web-collection"] = (port, args) => new WebCollectionServer(port, args[0], args[1], args[2]),
                ["lyrics"] = (port, args) => new LyricsServer(port, args.Length > 0 ? args[0] : null),
                ["clip-search"] = (port, args) => new ClipSearchServer(port, args.Length > 0 ? args[0] : null),
            };

        public static int Main(string[] args)
        {
            if (args.Length < 2 || !Servers.TryGetValue(args[0], out var make))
            {
                Console.Error.WriteLine("usage: StubServers " + string.Join("|", Servers.Keys) + " PORT [ARGS…]");
                return 2;
            }
            using var server = make(int.Parse(args[1]), args[2..]);
            Console.WriteLine($"{args[0]} listening on {server.Url}");
            System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
            return 0;
        }
    }

    /// <summary>An HttpListener on 127.0.0.1:port that hands each request to Handle.</summary>
    public abstract class StubServer : IDisposable
    {
        readonly HttpListener listener = new HttpListener();
        public readonly string Url;

        protected StubServer(int port)
        {
            Url = $"http://127.0.0.1:{port}/";
            listener.Prefixes.Add(Url);
            listener.Start();
            Task.Run(Loop);
        }

        async Task Loop()
        {
            while (listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await listener.GetContextAsync(); } catch { return; }
                _ = Task.Run(() =>
                {
                    try { Handle(ctx.Request, ctx.Response); }
                    catch (Exception e) { Reply(ctx.Response, 500, "{\"error\":\"" + e.Message.Replace("\"", "'") + "\"}"); }
                    finally { try { ctx.Response.Close(); } catch { } }
                });
            }
        }

        protected abstract void Handle(HttpListenerRequest request, HttpListenerResponse response);

        protected static void Reply(HttpListenerResponse response, int status, string body, string contentType = "application/json")
        {
            response.StatusCode = status;
            response.ContentType = contentType;
            byte[] data = System.Text.Encoding.UTF8.GetBytes(body);
            response.OutputStream.Write(data, 0, data.Length);
        }

        public static int FreePort()
        {
            var l = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        public void Dispose() { try { listener.Stop(); listener.Close(); } catch { } }
    }
}
