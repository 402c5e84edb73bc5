/*
 * Tests web and folder collections end to end against a stub web-collection server that serves a
 * tracks folder holding one KFN song and one MP3. Each test adds collections through UI commands,
 * then reads back the playlist tables, the status text, the server's file request count and the
 * debug log. Async work is finished by stepping EngineLoop until the task completes. Start stands
 * in for a restart: it disposes the session and clears the in-memory lists before opening a new
 * one on the same data folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using KTypeClass;
using SQL;
using StubServers;
using UnityEngine;
using Xunit;

namespace Player.Tests
{
    /// <summary>Web and folder collections and downloads, against the stub web-collection server.</summary>
    public class WebTests : IDisposable
    {
        readonly string dir = Directory.CreateTempSubdirectory("player-web-").FullName;
        readonly string tracks;
        WebCollectionServer server;
        StartSession s;

        public WebTests()
        {
            tracks = Directory.CreateDirectory(Path.Combine(dir, "tracks")).FullName;
            // A one-word karaoke is encoded, and its first media entry becomes First Song.kfn, so
            // the folder lists as two rows.
            var kar = new KMKaraoke { Audio = new KMMedia { FileName = "main.mp3", Data = new byte[64] } };
            kar.Lyric.Words.Add(new KMLyric.LyricWord { word = "Hello", stime = 1000, etime = 1500, eol = true });
            File.WriteAllBytes(Path.Combine(tracks, "First Song.kfn"), new KTypeKfn().Encode(kar, "song.kfn", new KMCoreParams()).Media[0].Data);
            File.WriteAllBytes(Path.Combine(tracks, "Second Song.mp3"), new byte[100]);
            server = new WebCollectionServer(StubServer.FreePort(), tracks, "user", "secret");
            Start();
        }

        public void Dispose()
        {
            s?.Dispose();
            server.Dispose();
            ApplicationData.globalKaraokeLists.Clear();
            ApplicationData.DownloadWebPlaylist = false;
            Directory.Delete(dir, true);
        }

        void Start()
        {
            s?.Dispose();
            // Clearing the static lists first means anything the new session shows must come from
            // saved data.
            ApplicationData.globalKaraokeLists.Clear();
            s = new StartSession(Path.Combine(dir, "data"), new[] { "--web-server", server.Url });
            s.Command("wait 1");
        }

        /// <summary>
        /// Each batch ends with a one-second wait before "show", so refreshes and downloads started
        /// by the last click have had time to run.
        /// </summary>
        string Do(params string[] commands)
        {
            foreach (var c in commands) s.Command(c);
            s.Command("wait 1");
            return s.Command("show");
        }

        /// <summary>
        /// The address field is left as prefilled with the server URL. The collection is refreshed
        /// and its tab selected.
        /// </summary>
        void AddWeb(string password = "secret") => Do("click AddHttpButton", "type AddExtName Web", "type AddExtLogin user",
            "type AddExtPassword " + password, "click AddExtConfirm", "click RefreshCollectionsButton", "click tab-Web");

        static T Wait<T>(Task<T> t) { Wait((Task)t); return t.Result; }
        static void Wait(Task t) { while (!t.IsCompleted) EngineLoop.Step(); }
        static string[] Paths(string table) => Wait(PlaylistStatic.GetTracksAsync(table)).Select(t => t.path).ToArray();
        static string Status => ApplicationData.StringInfo.text;
        /// <summary>
        /// Download URLs end in a token value that is left off here, so the assertions compare with
        /// StartsWith.
        /// </summary>
        string Url(string file) => server.Url + "files/" + Uri.EscapeDataString(file) + "?token=";

        [Fact]
        public void AddWebCollection_RegistersIt_RefreshFillsItsTable_KeptAfterRestart()
        {
            Assert.Contains("AddExtAddress: " + server.Url, Do("click AddHttpButton"));
            s.Command("click AddExtCancel");
            AddWeb();
            var info = Wait(PlaylistsInfo.GetAllPlaylistsInfo()).Single(i => i.Name == "Web");
            // A web collection is stored with Type 1 and a folder collection, in the next test,
            // with Type 2.
            Assert.Equal((1, server.Url, "user", "secret"), (info.Type, info.Url, info.Login, info.Password));
            string shown = s.Command("show");
            Assert.Contains("collection-list/0: First Song | Web | ⇓", shown);
            Assert.Contains("collection-list/1: Second Song | Web | ⇓", shown);

            // After the restart the rows come back from the stored table.
            Start();
            Assert.Contains("collection-list/1: Second Song", Do("click tab-Web"));
        }

        [Fact]
        public void AddFtpCollection_IsAFolder_RefreshScansIt()
        {
            Do("click AddFtpButton", "type AddExtName Folder", "type AddExtAddress " + tracks, "click AddExtConfirm");
            Assert.Equal(2, Wait(PlaylistsInfo.GetAllPlaylistsInfo()).Single(i => i.Name == "Folder").Type);
            Do("click RefreshCollectionsButton");
            // Sorted, so the check does not depend on scan order.
            Assert.Equal(new[] { Path.Combine(tracks, "First Song.kfn"), Path.Combine(tracks, "Second Song.mp3") }, Paths("Folder").OrderBy(p => p));
        }

        [Fact]
        public void Refresh_KeepsTheNewerCreated_AWrongLoginChangesNothing()
        {
            AddWeb();
            string file = Path.Combine(tracks, "Second Song.mp3");
            string Created() => Wait(PlaylistStatic.GetTracksAsync("Web")).Single(t => t.name == "Second Song").created;
            DateTime newer = DateTime.UtcNow.AddHours(1);
            // A file time an hour ahead must replace the stored created value. A later refresh
            // with an older time must not, so the newer value is kept.
            File.SetLastWriteTimeUtc(file, newer);
            Do("click RefreshCollectionsButton");
            Assert.Equal(newer.ToString("o"), Created());
            File.SetLastWriteTimeUtc(file, newer.AddDays(-2));
            Do("click RefreshCollectionsButton");
            Assert.Equal(newer.ToString("o"), Created());

            var remote = new Playlist(server.Url, "user", "wrong", "_playlist");
            Wait(remote.LoginAndLoadDataAsync());
            // A wrong password leaves list null rather than throwing.
            Assert.Null(remote.list);
            // The server's password changes and a track is added: the refresh fails and the table stays.
            int port = new Uri(server.Url).Port;
            server.Dispose();
            // Same port, so the stored URL still reaches the server, but the saved password no
            // longer matches. The refresh fails and Third.mp3 is not added.
            server = new WebCollectionServer(port, tracks, "user", "changed");
            File.WriteAllBytes(Path.Combine(tracks, "Third.mp3"), new byte[10]);
            Do("click RefreshCollectionsButton");
            Assert.Contains("ошибок: 1", Status);
            Assert.Equal(2, Paths("Web").Length);
        }

        [Fact]
        public void TracksOfOneTitle_AreRowsOfTheirOwn_ADownloadedRowIsNotAddedAgain()
        {
            File.WriteAllText(Path.Combine(tracks, "Second Song.lrc"), "[00:01.00]Hi");
            AddWeb();
            Do("click SettingsButton", "click CollectionsTabButton", "click DownloadWebPlaylistToggle", "click SettingsCloseButton");
            // The .lrc file shares Second Song's title but gets a row of its own. Refreshing after
            // the download does not add the local copies as new rows.
            Do("click DownloadMissingButton", "click RefreshCollectionsButton");
            Assert.Equal(new[] { "First Song.kfn", "Second Song.lrc", "Second Song.mp3" }.Select(f => Path.Combine(ApplicationData.basePath, f)), Paths("Web"));
        }

        [Fact]
        public void DownloadOneTrack_FromTheMenu_FailureShowsTheServersError_AQueueRowAsksOnce()
        {
            AddWeb();
            // A right-pointer press opens the row menu, and after the download the row's marker is
            // no longer ⇓.
            Assert.Contains("collection-list/0: First Song | Web | VKZ", Do("pointer collection-list/0 down right", "click MenuDownload"));
            Assert.StartsWith("Скачано: " + Url("First Song.kfn"), Status);
            Assert.True(File.Exists(Path.Combine(ApplicationData.basePath, "First Song.kfn")));

            // With the file gone the download fails. The status shows the URL, with the server's
            // message on its last line, and the row keeps its URL.
            File.Delete(Path.Combine(tracks, "Second Song.mp3"));
            Assert.Contains("collection-list/1: Second Song | Web | ⇓", Do("pointer collection-list/1 down right", "click MenuDownload"));
            Assert.StartsWith("Ошибка скачивания: " + Url("Second Song.mp3"), Status);
            Assert.EndsWith("\nNo such track: Second Song.mp3", Status);
            Assert.StartsWith(Url("Second Song.mp3"), Paths("Web")[1]);

            // Two binds of the same web row in one frame: one request; the queue then holds the local file.
            File.WriteAllBytes(Path.Combine(tracks, "Second Song.mp3"), new byte[100]);
            // FileRequests counts served files, so two binds of one row must raise it by one.
            int before = server.FileRequests;
            string url = Paths("Web")[1];
            s.Scene.Collection.AddToPlaylist("Second Song", url);
            s.Scene.Collection.AddToPlaylist("Second Song", url);
            s.Command("wait 1");
            Assert.Equal(before + 1, server.FileRequests);
            Assert.All(s.Scene.Collection._allTracksPlaylist, t => Assert.Equal(Path.Combine(ApplicationData.basePath, "Second Song.mp3"), t.path));
        }

        [Fact]
        public void DownloadMissing_PointsRowsAtLocalFiles_AFailureKeepsTheUrl_SwitchingOffStops()
        {
            AddWeb();
            // With DownloadWebPlaylist off, the button starts no request.
            Do("click DownloadMissingButton");
            Assert.Equal(0, server.FileRequests);
            Do("click SettingsButton", "click CollectionsTabButton", "click DownloadWebPlaylistToggle", "click SettingsCloseButton");
            Assert.True(ApplicationData.DownloadWebPlaylist);

            File.Delete(Path.Combine(tracks, "Second Song.mp3"));
            string shown = Do("click DownloadMissingButton");
            Assert.Contains("collection-list/0: First Song | Web | KFN", shown);
            Assert.Contains("collection-list/1: Second Song | Web | ⇓", shown);
            Assert.Equal(Path.Combine(ApplicationData.basePath, "First Song.kfn"), Paths("Web")[0]);
            Assert.StartsWith(Url("Second Song.mp3"), Paths("Web")[1]);

            // Switched off while the queue runs: the queue ends after the file in hand.
            File.WriteAllBytes(Path.Combine(tracks, "Second Song.mp3"), new byte[100]);
            File.WriteAllBytes(Path.Combine(tracks, "Third.mp3"), new byte[10]);
            // Third.mp3 is added by a refresh made with the flag off. The flag is then turned on
            // and the queue is started directly.
            ApplicationData.DownloadWebPlaylist = false;
            Do("click RefreshCollectionsButton");
            ApplicationData.DownloadWebPlaylist = true;
            int before = server.FileRequests;
            s.Scene.Collection.StartDownloadMissingWebTracks();
            while (server.FileRequests == before) EngineLoop.Step();
            ApplicationData.DownloadWebPlaylist = false;
            s.Command("wait 1");
            Assert.StartsWith("Скачивание остановлено (", Status);
            Assert.Equal(before + 1, server.FileRequests);
            Assert.Contains(Paths("Web"), p => p.StartsWith(Url("Third.mp3")));
        }

        [Fact]
        public void PlayWebTrack_DownloadsThenPlaysTheLocalFile_LoggedByItsUrl()
        {
            AddWeb();
            string url = Paths("Web")[0];
            string shown = Do("pointer collection-list/0 down double", "pointer collection-list/0 up");
            Assert.Contains("TitleText: First Song", shown);
            Assert.True(s.Scene.Karaoke.isPlaying);
            var clock = System.Diagnostics.Stopwatch.StartNew();
            while (!Debug.Lines.Any(l => l.Contains("Updated add track First Song - " + url)) && clock.Elapsed.TotalSeconds < 5) EngineLoop.Step();
            Assert.Contains(Debug.Lines, l => l.Contains("Updated add track First Song - " + url));
        }
    }
}
