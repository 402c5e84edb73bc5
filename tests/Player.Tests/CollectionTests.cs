/*
 * Tests the collection screen end to end: each test builds a temporary data folder holding a songs
 * folder, starts the app on it through StartSession, drives it with text commands (pick, click,
 * type, wait), and reads the rows shown and the stored tables. Start may be called again inside a
 * test to restart on the same data, which is how persistence across runs is checked. Static
 * ApplicationData state outlives sessions, so it is reset before each start and in Dispose. Jobs
 * that the app hands to Task.Run are awaited by stepping EngineLoop until the status line reaches
 * the job's closing text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using SQL;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

namespace Player.Tests
{
    /// <summary>The collection's tables, tabs, add folder, duplicates, clear, search, sort and widths.</summary>
    public class CollectionTests : IDisposable
    {
        /// <summary>
        /// A GUID makes the folder unique to each test instance, so no two tests share a database
        /// or files; Dispose deletes it recursively.
        /// </summary>
        readonly string data = Path.Combine(Path.GetTempPath(), "player-coll-" + Guid.NewGuid().ToString("N"));
        readonly string folder;
        StartSession session;

        public CollectionTests()
        {
            folder = Path.Combine(data, "songs");
            Directory.CreateDirectory(Path.Combine(folder, "sub"));
            // Four karaoke files (kfn, mp3, cdg, mp4) are expected to become rows, as All lists.
            // The text file and the "._" file in sub are expected to be skipped; the mp4 in sub
            // shows that subfolders are searched.
            foreach (var f in new[] { "Song One.kfn", "Ábba Dancing.mp3", "third.cdg", "notes.txt", "sub/Zebra Song.mp4", "sub/._junk.kfn" })
                File.WriteAllText(Path.Combine(folder, f), "x");
        }

        public void Dispose()
        {
            session?.Dispose();
            // These statics survive from one session to the next, so a leftover list or flag would
            // leak into the next test.
            ApplicationData.globalKaraokeLists.Clear();
            ApplicationData.resetFilter = ApplicationData.findAllTabs = false;
            Directory.Delete(data, true);
        }

        /// <summary>A start (or a restart) on the same data folder, its Start finished.</summary>
        StartSession Start()
        {
            // Quitting and disposing the previous session before starting a new one on the same
            // folder means the restart sees only what the first run stored.
            session?.Command("quit");
            session?.Dispose();
            ApplicationData.globalKaraokeLists.Clear();
            session = new StartSession(data);
            session.Command("wait 1");
            return session;
        }

        void Do(params string[] commands)
        {
            foreach (var c in commands) session.Command(c);
            // A single wait after the whole batch lets the UI apply the commands before the caller
            // asserts.
            session.Command("wait 1");
        }

        /// <summary>
        /// Runs a button's job until the status line shows its end: the picker and the duplicate
        /// removal run on Task.Run, which the loop does not wait for.
        /// </summary>
        void Job(string button, string done)
        {
            // Clearing the status line first keeps an earlier job's closing text from ending the
            // loop at once.
            ApplicationData.StringInfo.text = "";
            session.Command("click " + button);
            var clock = System.Diagnostics.Stopwatch.StartNew();
            while (ApplicationData.StringInfo.text != done && clock.Elapsed.TotalSeconds < 10) EngineLoop.Step();
            session.Command("wait 0.1");
        }

        void AddFolder()
        {
            session.Command("pick " + folder);
            Job("AddFolderButton", "Готово");
        }

        /// <summary>
        /// Keeps the engine loop turning until the task completes. GetResult then rethrows the
        /// task's own exception rather than an AggregateException.
        /// </summary>
        static T Wait<T>(Task<T> t) { while (!t.IsCompleted) EngineLoop.Step(); return t.GetAwaiter().GetResult(); }
        static void Wait(Task t) { while (!t.IsCompleted) EngineLoop.Step(); t.GetAwaiter().GetResult(); }

        static VisualElement Root => InitUIToolkit.Instance.root;
        /// <summary>
        /// Rows are read in display order, which the sort test relies on; the other tests order the
        /// names themselves.
        /// </summary>
        static List<string> Names() => InitUIToolkit.Instance.collectionList.Rows.Select(r => r.Q<Label>("name-label").text).ToList();
        static string HeaderTitle(string column) => Root.Q<Label>("collection-header-label-" + column).text;

        static readonly string[] All = { "Song One", "third", "Ábba Dancing", "Zebra Song" };

        [Fact]
        public void StartRegistersTheTablesAndShowsATabPerExternalCollection()
        {
            Start();
            // A fresh data folder starts with exactly two tables, in this order.
            Assert.Equal(new[] { "Tracks", "Favourites" }, Wait(PlaylistsInfo.GetAllPlaylistsInfo()).Select(i => i.Name));
            var list = InitUIToolkit.Instance.collectionList;
            // The header must sit directly before the list under the same parent.
            Assert.Equal(list.parent.IndexOf(list) - 1, list.parent.IndexOf(Root.Q("collection-table-header")));
            Assert.Equal("Название", HeaderTitle("Name"));
            Wait(PlaylistStatic.CreateTable("Folder1"));
            Wait(PlaylistsInfo.AddPlaylistInfo("Folder1", 2));
            Wait(PlaylistStatic.AddTracks("Folder1", new List<string> { "/x/Yellow Submarine.kfn" }));
            // A table created in the database while the app runs gets no tab until the next start.
            Assert.Null(Root.Q("tab-Folder1"));

            Start();
            Assert.Equal(3, Wait(PlaylistsInfo.GetAllPlaylistsInfo()).Count);
            Do("click tab-Folder1");
            Assert.Equal(new[] { "Yellow Submarine" }, Names());
            Do("click tab-Tracks");
            Assert.Empty(Names());

            // With resetFilter the sort resets on a tab switch; without it the sort stays.
            Do("click collection-header-cell-Name", "click tab-Favourites");
            // The ascending mark survives the switch to Favourites because resetFilter is still
            // false.
            Assert.Equal("Название ▲", HeaderTitle("Name"));
            ApplicationData.resetFilter = true;
            Do("click tab-Tracks");
            Assert.Equal("Название", HeaderTitle("Name"));
        }

        [Fact]
        public void AddFolderFillsTheTableWithKaraokeFilesAndKeepsThemAfterRestart()
        {
            Start();
            AddFolder();
            Assert.Equal(All.OrderBy(n => n), Names().OrderBy(n => n));
            Assert.Contains("status: Готово", session.Command("show"));
            Start();
            Assert.Equal(All.OrderBy(n => n), Names().OrderBy(n => n));
        }

        sealed class Reports : IProgress<(int current, int total)>
        {
            public readonly List<(int, int)> Seen = new List<(int, int)>();
            public void Report((int current, int total) value) { lock (Seen) Seen.Add(value); }
        }

        [Fact]
        public void AddTracksReportsProgressUpToTheTotalAndNothingForNoFiles()
        {
            Start();
            var paths = Enumerable.Range(0, 150).Select(i => "/x/" + i + ".kfn").ToList();
            var progress = new Reports();
            Wait(PlaylistStatic.AddTracks("Tracks", paths, progress));
            // 150 tracks give exactly 100 reports, ending at (150, 150), so progress is reported
            // in at most 100 steps. An empty list gives none.
            Assert.Equal(100, progress.Seen.Count);
            Assert.Equal((150, 150), progress.Seen.Last());
            Assert.Equal(150, Wait(PlaylistStatic.GetTracksAsync("Tracks")).Count);

            var none = new Reports();
            Wait(PlaylistStatic.AddTracks("Tracks", new List<string>(), none));
            Assert.Empty(none.Seen);
        }

        [Fact]
        public void RemoveDuplicatesClearsThemFromTheTableOnScreen()
        {
            Start();
            AddFolder();
            AddFolder();
            // Adding the same folder twice stores every file again: 4 + 4 = 8 rows.
            Assert.Equal(8, Names().Count);
            Job("CleanDuplicatesButton", "Удаление повторов выполненно успешно!");
            Assert.Equal(All.OrderBy(n => n), Names().OrderBy(n => n));
            Assert.Equal(4, Wait(PlaylistStatic.GetTracksAsync("Tracks")).Count);
        }

        [Fact]
        public void RemoveDuplicatesKeepsTheRowWithTheSmallestId()
        {
            Start();
            // The rows are (name, path, created). "a" and "c" share path /p; "a" was added first,
            // so it is the one expected to stay, while "b" keeps its own path.
            Wait(PlaylistStatic.AddTracks("Tracks", new List<(string, string, string)> { ("a", "/p", "1"), ("b", "/q", "1"), ("c", "/p", "2") }));
            Wait(session.Scene.Collection.RemoveDuplicatePathsAsync("Tracks"));
            Assert.Equal(new[] { ("a", "/p", "1"), ("b", "/q", "1") }, Wait(PlaylistStatic.GetTracksAsync("Tracks")).Select(t => (t.name, t.path, t.created)));
        }

        [Fact]
        public void ClearEmptiesTheShownCollectionForGood()
        {
            Start();
            AddFolder();
            Do("click ClearCollectionButton");
            Assert.Empty(Names());
            Start();
            Assert.Empty(Names());
        }

        [Fact]
        public void SearchIgnoresCaseAndDiacriticsAndCoversEveryTabWithFindAllTabs()
        {
            Start();
            AddFolder();
            Do("type search-field abba");
            Assert.Equal(new[] { "Ábba Dancing" }, Names());
            Do("type search-field SONG");
            // "SONG" matches "Song One" and "Zebra Song" regardless of case, just as "abba"
            // matched "Ábba Dancing" despite its accent.
            Assert.Equal(new[] { "Song One", "Zebra Song" }, Names().OrderBy(n => n));
            Do("type search-field yellow");
            Assert.Empty(Names());

            // The Web list exists only in memory and is reached by search only once findAllTabs is
            // on.
            ApplicationData.globalKaraokeLists.Add(new Playlist(new PlaylistInfo("Web", 1),
                new List<(string name, string path, string created)> { ("Yellow Submarine", "http://h/y.kfn", "") }));
            ApplicationData.findAllTabs = true;
            Do("type search-field Yellow");
            Assert.Equal(new[] { "Yellow Submarine" }, Names());
            Do("type search-field \"\"");
            // An empty search brings back the current tab's four rows, not the Web list's row.
            Assert.Equal(4, Names().Count);
        }

        [Fact]
        public void HeaderSortsBothWaysAndADraggedWidthIsKeptAcrossRestart()
        {
            Start();
            AddFolder();
            // "Ábba" sorts with A and "third" falls between "Song One" and "Zebra Song", so
            // sorting ignores both case and accents.
            var ascending = new[] { "Ábba Dancing", "Song One", "third", "Zebra Song" };
            Do("click collection-header-cell-Name");
            Assert.Equal(ascending, Names());
            Do("click collection-header-cell-Name");
            Assert.Equal(ascending.Reverse(), Names());

            var handle = Root.Q("collection-header-cell-Name").Q("resize-handle");
            handle.SendEvent(PointerDownEvent.Make(new Vector2(100, 10)));
            handle.SendEvent(PointerMoveEvent.Make(new Vector2(160, 10)));
            handle.SendEvent(PointerUpEvent.Make(new Vector2(160, 10)));
            // A 60-pixel drag to the right, from x 100 to 160, is expected to leave a width of 420
            // under the column's PlayerPrefs key.
            Assert.Equal(420f, PlayerPrefs.GetFloat("CollectionTable.ColumnWidth.Name"));

            Start();
            // After a restart, the stored width is applied to the header cell and to each row's
            // name label alike.
            Assert.Equal(420f, Root.Q("collection-header-cell-Name").style.width.value.value);
            Assert.Equal(420f, InitUIToolkit.Instance.collectionList.Rows[0].Q<Label>("name-label").style.width.value.value);
        }
    }
}
