/*
 * UI tests of the collection, queue and orders lists, driven by pointer, click and drop commands
 * against a running StartSession. The constructor writes three short MP3 files into a fresh data
 * folder. Start opens a session on that folder, closes the startup dialog and imports the music
 * folder only when the collection is empty, so a second session in the same test reopens the same
 * database. Row and Queue turn titles into element paths and the queue into text, and several
 * tests reopen a session to check that stars and deletions persist.
 */
using System;
using System.IO;
using System.Linq;
using StubServers;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

namespace Player.Tests
{
    /// <summary>Collection, queue and order rows, the row menu, pre-listen, LRC, OS drops.</summary>
    public class RowsTests : IDisposable
    {
        /// <summary>
        /// A unique name per instance, so runs never share a database.
        /// </summary>
        readonly string data = Path.Combine(Path.GetTempPath(), "player-rows-" + Guid.NewGuid().ToString("N"));
        readonly string music;

        public RowsTests()
        {
            music = Path.Combine(data, "music");
            Directory.CreateDirectory(music);
            // about 2 s of MPEG-1 layer III frames
            var frame = new byte[417];
            // Header bytes only; the rest of each frame stays zero.
            frame[0] = 0xFF; frame[1] = 0xFB; frame[2] = 0x90; frame[3] = 0x44;
            foreach (var name in new[] { "Alpha", "Beta", "Gamma" })
                File.WriteAllBytes(Path.Combine(music, name + ".mp3"), Enumerable.Repeat(frame, 80).SelectMany(f => f).ToArray());
        }

        public void Dispose() => Directory.Delete(data, true);

        StartSession Start(params string[] settings)
        {
            var s = new StartSession(data, settings);
            // Closes the dialog shown at start so that later pointer commands reach the lists.
            s.Command("click DialogCloseButton");
            // Importing only into an empty collection keeps a reopened session from adding the
            // same rows twice.
            if (s.Scene.UI.collectionList.Rows.Count == 0)
            {
                s.Command("pick " + music);
                s.Command("click AddFolderButton");
                // The folder import takes time, and one second is allowed for it.
                s.Command("wait 1");
            }
            return s;
        }

        static string Row(StartSession s, string title) =>
            "collection-list/" + s.Scene.UI.collectionList.Rows.ToList().FindIndex(r => r.Q<Label>("name-label").text == title);

        /// <summary>
        /// Queue names in order, comma-separated, or "" when the queue is empty.
        /// </summary>
        static string Queue(StartSession s) => string.Join(",", s.Scene.Collection._allTracksPlaylist.Select(t => t.name));

        [Fact]
        public void CollectionRowsToggleStarPlayOpenMenuAndDragOntoQueue()
        {
            using (var s = Start())
            {
                // A press on the star label toggles the favourite.
                s.Command("pointer " + Row(s, "Beta") + "/favourite-label down");
                s.Command("wait 0.5");
                // The row text lists title, path, format and the star.
                Assert.Contains("Beta | " + Path.Combine(music, "Beta.mp3") + " | MP3 | ★", s.Command("show"));

                // A press and release without moving is no drag.
                s.Command("pointer " + Row(s, "Alpha") + " down");
                // The move stays on the same row, so no drag starts and the release over the queue
                // adds nothing.
                s.Command("pointer " + Row(s, "Alpha") + " move");
                s.Command("pointer playlist-list up");
                Assert.Equal("", Queue(s));

                // The pause keeps the next press apart from the earlier ones.
                s.Command("wait 1");
                s.Command("pointer " + Row(s, "Alpha") + " down");
                s.Command("pointer playlist-list move");
                // While the pointer is dragged over the queue, a ghost with the row's title is
                // shown.
                Assert.Contains("DragGhostName: Alpha", s.Command("show"));
                s.Command("pointer playlist-list up");
                Assert.Equal("Alpha", Queue(s));
                Assert.DoesNotContain("DragGhostName", s.Command("show"));
                // The queue button shows its entry count.
                Assert.Equal("Очередь 1", s.Scene.UI.playlistPlaylistBtn.text);

                s.Command("wait 1");
                s.Command("pointer " + Row(s, "Gamma") + " down");
                s.Command("pointer " + Row(s, "Gamma") + " up");
                // Two quick press-and-release pairs on one row start it playing.
                s.Command("pointer " + Row(s, "Gamma") + " down");
                s.Command("pointer " + Row(s, "Gamma") + " up");
                Assert.Contains("TitleText: Gamma", s.Command("show"));

                // A right press opens the row menu, which for a starred row offers removal from
                // favourites.
                s.Command("pointer " + Row(s, "Beta") + " down right");
                Assert.Contains("MenuFavouriteLabel: Удалить из избранного", s.Command("show"));
                // Quits so that the next Start reopens the saved database.
                s.Command("quit");
            }
            // The star follows the database.
            using (var s = Start())
                Assert.Contains("Beta | " + Path.Combine(music, "Beta.mp3") + " | MP3 | ★", s.Command("show"));
        }

        [Fact]
        public void RowMenuReachesEveryAction()
        {
            using (var s = Start())
            {
                s.Command("pointer " + Row(s, "Alpha") + " down right");
                // The menu item stars Alpha, and the pause lets the row update.
                s.Command("click MenuFavourite");
                s.Command("wait 0.5");
                Assert.Contains("| ★", s.Command("show"));
                // Close hides the menu.
                s.Command("click MenuClose");
                Assert.DoesNotContain("MenuPlayLabel", s.Command("show"));

                s.Command("pointer " + Row(s, "Alpha") + " down right");
                s.Command("click MenuPreListen");
                // Pre-listen plays through an object of its own and not through the karaoke
                // sources.
                Assert.True(GameObject.Find("PreListener").GetComponent<AudioSource>().isPlaying);

                s.Command("pointer " + Row(s, "Gamma") + " down right");
                // Adding to the queue also closes the menu.
                s.Command("click MenuAddToQueue");
                Assert.Equal("Gamma", Queue(s));
                Assert.DoesNotContain("MenuPlayLabel", s.Command("show"));

                s.Command("pointer " + Row(s, "Beta") + " down right");
                // Deleting removes the row; the reopened session below shows that it stays gone.
                s.Command("click MenuDeleteFromDatabase");
                s.Command("wait 0.5");
                Assert.DoesNotContain("Beta", s.Command("show"));

                s.Command("pointer " + Row(s, "Gamma") + " down right");
                s.Command("click MenuEditLyrics");
                // Editing lyrics makes the package editor active.
                Assert.True(GameObject.Find("PackageEditor").activeSelf);
                s.Command("quit");
            }
            using (var s = Start())
                Assert.DoesNotContain("Beta", s.Command("show"));
        }

        [Fact]
        public void LrcActionAsksTheLyricsServiceThenClears()
        {
            // The lyrics server runs on a free port, and its URL is given as a start setting.
            using (var server = new LyricsServer(StubServer.FreePort(), null))
            using (var s = Start("--lyrics-server", server.Url))
            {
                // Plain text under an .mp3 name, dropped into the collection at 100,300.
                File.WriteAllText(Path.Combine(music, "Bad.mp3"), "not audio");
                s.Command("drop 100 300 " + Path.Combine(music, "Bad.mp3"));
                s.Command("wait 0.5");

                s.Command("pointer " + Row(s, "Alpha") + " down right");
                s.Command("click MenuLrc");
                s.Command("wait 1");
                // "+LRC" marks a row whose file now holds lyrics.
                Assert.Contains("Alpha | " + Path.Combine(music, "Alpha.mp3") + " | MP3 | +LRC", s.Command("show"));
                // The lyrics are written into the MP3's tag, and their first line is at 1 s.
                Assert.StartsWith("[Vocalize Encoding Lyrics]\n[00:01.00]First line", TagLib.File.Create(Path.Combine(music, "Alpha.mp3")).Tag.Lyrics);

                s.Command("pointer " + Row(s, "Alpha") + " down right");
                // With lyrics present, the same menu item changes to clearing them and removes
                // them.
                Assert.Contains("MenuLrcLabel: Очистить LRC", s.Command("show"));
                s.Command("click MenuLrc");
                Assert.True(string.IsNullOrEmpty(TagLib.File.Create(Path.Combine(music, "Alpha.mp3")).Tag.Lyrics));

                // The service refuses what is not an mp3: the row says Error and a dialog tells why.
                s.Command("pointer " + Row(s, "Bad") + " down right");
                s.Command("click MenuLrc");
                s.Command("wait 1");
                string shown = s.Command("show");
                // The refusal marks the row as Error, and the dialog quotes the service's reason.
                Assert.Contains("| Error |", shown);
                Assert.Contains("DialogText: Не удалось создать текст песни:", shown);
                Assert.Contains("not an mp3 file", shown);
            }
        }

        [Fact]
        public void QueueRowsPlayReorderAndUseTheirMenu()
        {
            using (var s = Start())
            {
                // Dropping the folder at 1700,300 queues all three files. Their order is not
                // fixed, so the names are compared sorted and the first and last are read back.
                s.Command("drop 1700 300 " + music);
                Assert.Equal("Alpha,Beta,Gamma", string.Join(",", Queue(s).Split(',').OrderBy(n => n)));
                string first = Queue(s).Split(',')[0], last = Queue(s).Split(',')[2];

                // Dragging row 0 onto row 2 moves the first entry to the end.
                s.Command("pointer playlist-list/0 down");
                s.Command("pointer playlist-list/2 move");
                s.Command("pointer playlist-list/2 up");
                Assert.Equal(first, Queue(s).Split(',')[2]);

                s.Command("pointer playlist-list/2 down right");
                // Up moves the entry one place toward the top.
                s.Command("click ItemMenuUp");
                Assert.Equal(first, Queue(s).Split(',')[1]);
                s.Command("pointer playlist-list/1 down right");
                s.Command("click ItemMenuRemove");
                Assert.DoesNotContain(first, Queue(s));
                // Two entries remain, so the button reads "Очередь 2".
                Assert.Equal("Очередь 2", s.Scene.UI.playlistPlaylistBtn.text);

                s.Command("wait 1");
                s.Command("pointer playlist-list/0 down");
                s.Command("pointer playlist-list/0 up");
                s.Command("pointer playlist-list/0 down");
                s.Command("pointer playlist-list/0 up");
                // A double press plays the entry at the top of the queue.
                Assert.Contains("TitleText: " + Queue(s).Split(',')[0], s.Command("show"));

                s.Command("click ClearQueueButton");
                // Clearing leaves the button without a count.
                Assert.Equal("Очередь", s.Scene.UI.playlistPlaylistBtn.text);
            }
        }

        [Fact]
        public void GuestOrdersBlinkUntilShownAndGoToTheQueueWithTheirTeam()
        {
            using (var s = Start())
            {
                var orders = s.Scene.UI.playlistOrderBtn;
                // The queue list is showing, so a new order goes unseen and the orders button
                // blinks.
                s.Command("click QueueButton");
                s.Scene.Collection.AddToOrder("Alpha", Path.Combine(music, "Alpha.mp3"), "Team A");
                s.Command("wait 0.3");
                Assert.True(orders.ClassListContains("blink"));
                // While blinking, the button's opacity is below 1.
                Assert.True(orders.style.opacity.value < 1f);
                Assert.Equal("Заказы 1", orders.text);

                // Showing the orders stops the blink and restores full opacity.
                s.Command("click OrdersButton");
                s.Command("wait 0.1");
                Assert.False(orders.ClassListContains("blink"));
                Assert.Equal(1f, orders.style.opacity.value);

                s.Command("pointer playlist-list/0 down right");
                Assert.Contains("ItemMenuTitle: Заказ", s.Command("show"));
                s.Command("click ItemMenuAddToQueue");
                // The order moves into the queue with its team and leaves the orders, whose button
                // drops its count.
                Assert.Equal(("Alpha", "Team A"), s.Scene.Collection._allTracksPlaylist.Select(t => (t.name, t.team)).Single());
                Assert.Equal("Заказы", orders.text);
                s.Command("click QueueButton");
                Assert.Contains("playlist-list/0: Alpha | Team A", s.Command("show"));
            }
        }

        [Fact]
        public void AnOrderAddedToTheQueueLeavesTheQueueShown()
        {
            using (var s = Start())
            {
                s.Scene.Collection.AddToOrder("Alpha", Path.Combine(music, "Alpha.mp3"), "Team A");
                s.Scene.Collection.AddToOrder("Beta", Path.Combine(music, "Beta.mp3"), "Team B");
                // Alpha is moved first; afterwards the list switches to the queue, which shows one
                // row and not the remaining Beta order.
                s.Command("click OrdersButton");
                s.Command("pointer playlist-list/0 down right");
                s.Command("click ItemMenuAddToQueue");
                string shown = s.Command("show");
                Assert.Contains("list playlist-list: 1 rows", shown);
                Assert.Contains("playlist-list/0: Alpha | Team A", shown);
            }
        }

        [Fact]
        public void DropsGoWhereTheyFallAndOpenFolderReachesTheFileManager()
        {
            string fm = Path.Combine(data, "bin");
            Directory.CreateDirectory(fm);
            // A replacement xdg-open writes its arguments to "opened", so the test sees what the
            // app asked to open without any file manager.
            File.WriteAllText(Path.Combine(fm, "xdg-open"), "#!/bin/sh\necho \"$@\" > \"" + Path.Combine(data, "opened") + "\"\n");
            File.SetUnixFileMode(Path.Combine(fm, "xdg-open"), (UnixFileMode)0x1ED);
            string path = Environment.GetEnvironmentVariable("PATH");
            // Puts the script's folder first on PATH. The finally block restores PATH even if the
            // test fails.
            Environment.SetEnvironmentVariable("PATH", fm + ":" + path);
            try
            {
                using (var s = Start())
                {
                    string extra = Path.Combine(data, "Delta.mp3");
                    File.Copy(Path.Combine(music, "Alpha.mp3"), extra);
                    // Dropped at 100,300, the file joins the collection; the drop at 1919,1079
                    // puts it on neither list.
                    s.Command("drop 100 300 " + extra);
                    s.Command("drop 1919 1079 " + extra);
                    s.Command("wait 0.5");
                    Assert.Contains("Delta | " + extra, s.Command("show"));
                    Assert.Equal("", Queue(s));

                    s.Command("pointer " + Row(s, "Delta") + " down right");
                    s.Command("click MenuOpenFolder");
                    string opened = Path.Combine(data, "opened");
                    // Polls up to 50 times at 50 ms intervals until the script has finished
                    // writing its line.
                    for (int i = 0; i < 50 && !(File.Exists(opened) && File.ReadAllText(opened).EndsWith("\n")); i++) System.Threading.Thread.Sleep(50);
                    // The folder that holds Delta.mp3, the data folder, is what gets opened.
                    Assert.Equal(data, File.ReadAllText(opened).Trim());

                    File.Delete(extra);
                    s.Command("pointer " + Row(s, "Delta") + " down right");
                    s.Command("click MenuOpenFolder");
                    // Once the file is gone, the menu reports it instead of opening the folder.
                    Assert.Contains("DialogText: Файл не найден", s.Command("show"));
                }
            }
            finally
            {
                Environment.SetEnvironmentVariable("PATH", path);
            }
        }
    }
}
