/*
 * Checks the app's small components. Most run inside a StartSession on a temporary data folder and
 * are found in its scene by object name; the pitch mixer, font loader, file picker and system-info
 * helpers are called directly. The play-log tests write the current month's log under
 * Persistent/PlayLogs, play songs through the Open button, then start again with --log-server
 * pointed at a stub HTTP server. They check that the next start uploads and deletes the log, keeps
 * it when the upload fails, and keeps plays that arrive while an upload is in flight.
 * Worker-thread results are polled in real time with Until, and log output is checked by marking
 * Debug.Lines before an action.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using StubServers;
using UnityEngine;
using UnityEngine.Audio;
using Xunit;

namespace Player.Tests
{
    /// <summary>The small components, run in the start's scene where they have one.</summary>
    public class ComponentsTests : IDisposable
    {
        readonly string data = Path.Combine(Path.GetTempPath(), "player-components-" + Guid.NewGuid().ToString("N"));
        StartSession session;

        /// <summary>
        /// The session is kept so Dispose can end it. Settings are passed as start arguments, such
        /// as "--log-server" followed by an address.
        /// </summary>
        StartSession Start(params string[] settings) => session = new StartSession(data, settings);

        public void Dispose()
        {
            session?.Dispose();
            ApplicationData.ENGLISH = false;
            // A failed delete is ignored, so cleanup cannot fail a test whose asserts have already
            // passed.
            try { Directory.Delete(data, true); } catch (IOException) { }
        }

        /// <summary>
        /// Searches every scene root, including inactive objects, and returns the first match by
        /// name; First throws when nothing matches.
        /// </summary>
        static GameObject Find(string name) => EngineLoop.SceneRoots
            .SelectMany(r => r.GetComponentsInChildren<Transform>(true)).First(t => t.name == name).gameObject;

        /// <summary>Waits (real time, at most 5 s) for work on worker threads.</summary>
        static bool Until(Func<bool> done)
        {
            // 250 tries with 20 ms sleeps bound the wait at about 5 seconds.
            for (int i = 0; i < 250; i++)
            {
                try { if (done()) return true; } catch (Exception) { } // a file half written
                Thread.Sleep(20);
            }
            return false;
        }

        /// <summary>
        /// LogMark records the current line count so that Logged searches only lines written after
        /// it. Both lock the list because worker threads also write to it.
        /// </summary>
        static int LogMark() { lock (Debug.Lines) return Debug.Lines.Count; }
        static bool Logged(int from, string text) { lock (Debug.Lines) return Debug.Lines.Skip(from).Any(l => l.Contains(text)); }

        /// <summary>
        /// The file name uses the current month as yyyy-MM in the invariant culture, the same month
        /// the app writes to while the test runs.
        /// </summary>
        string MonthLog => Path.Combine(data, "Persistent", "PlayLogs",
            "playlog_" + DateTime.Now.ToString("yyyy-MM", CultureInfo.InvariantCulture) + ".json");

        [Fact]
        public void PlayLog_PlaysGoToTheMonthsFileWhichTheNextStartUploadsAndDeletes()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(MonthLog));
            File.WriteAllText(MonthLog, ""); // an interrupted write: the month starts afresh
            Start();
            // Counts the tracks in the month's log, or 0 while the file does not exist.
            Func<int> plays = () => File.Exists(MonthLog) ? JsonUtility.FromJson<PlayLog>(File.ReadAllText(MonthLog)).tracks.Count : 0;
            // Two mp3 files (frames of silence) opened one after the other, as the Open button plays them.
            var songs = new[] { "Song A", "Song B" }.Select(n => Path.Combine(data, n + ".mp3")).ToArray();
            for (int i = 0; i < songs.Length; i++)
            {
                // Each song is 40 repeats of a 4-byte frame header followed by 413 zero bytes: 40
                // × 417 = 16,680 bytes.
                File.WriteAllBytes(songs[i], Enumerable.Repeat(new byte[] { 0xFF, 0xFB, 0x90, 0x00 }.Concat(new byte[413]), 40).SelectMany(f => f).ToArray());
                session.Command("pick " + songs[i]);
                session.Command("click OpenButton");
                session.Command("wait 2"); // the playing track fades out first
                int played = i + 1;
                // Each Open must add exactly one entry before the next song is opened, so the log
                // grows 1, then 2.
                Assert.True(Until(() => plays() == played));
            }
            string json = File.ReadAllText(MonthLog);
            var log = JsonUtility.FromJson<PlayLog>(json);
            // Entries keep play order; each name is the file name without its extension, and each
            // path is the full path picked.
            Assert.Equal(new[] { "Song A " + songs[0], "Song B " + songs[1] }, log.tracks.Select(t => t.trackName + " " + t.trackPath));
            Assert.Equal(SystemInfo.deviceUniqueIdentifier, log.deviceId);
            Assert.Equal(ApplicationData.CurrentVersion, log.appVersion);
            session.Command("quit");
            session.Dispose();

            using var server = new PlayLogServer(StubServer.FreePort(), Path.Combine(data, "uploads"));
            // The second start gets the stub server's address plus an upload path, which triggers
            // the upload of the existing log.
            Start("--log-server", server.Url + "api/upload_logs.php");
            Assert.True(Until(() => !File.Exists(MonthLog)));
            // The log is deleted only after the upload, and the server's first saved body matches
            // the file's text byte for byte.
            Assert.Equal(json, File.ReadAllText(Path.Combine(server.Folder, "upload_0001.json")));
        }

        /// <summary>Answers each upload once the test lets it, so a play can come while one is in flight.</summary>
        sealed class HeldServer : StubServer
        {
            /// <summary>
            /// Arrived tells the test that an upload has come in; Release holds the reply back
            /// until the test sets it, or for at most 10 seconds.
            /// </summary>
            public readonly ManualResetEventSlim Arrived = new ManualResetEventSlim(), Release = new ManualResetEventSlim();
            public HeldServer(int port) : base(port) { }
            protected override void Handle(System.Net.HttpListenerRequest request, System.Net.HttpListenerResponse response)
            {
                Arrived.Set();
                Release.Wait(10000);
                Reply(response, 200, "{}");
            }
        }

        [Fact]
        public void PlayLog_APlayDuringTheUploadIsKeptForTheNext()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(MonthLog));
            // The seeded log holds one play, "Sent", which this start uploads.
            File.WriteAllText(MonthLog, "{\"deviceId\":\"d\",\"tracks\":[{\"trackName\":\"Sent\",\"trackPath\":\"sent.mp3\"}]}");
            using var server = new HeldServer(StubServer.FreePort());
            Start("--log-server", server.Url);
            // From here on the upload is in flight and its reply is held.
            Assert.True(server.Arrived.Wait(5000));
            string song = Path.Combine(data, "Late.mp3");
            File.WriteAllBytes(song, Enumerable.Repeat(new byte[] { 0xFF, 0xFB, 0x90, 0x00 }.Concat(new byte[413]), 40).SelectMany(f => f).ToArray());
            session.Command("pick " + song);
            session.Command("click OpenButton");
            session.Command("wait 2");
            Func<string[]> names = () => JsonUtility.FromJson<PlayLog>(File.ReadAllText(MonthLog)).tracks.Select(t => t.trackName).ToArray();
            // While the reply is held, the file holds both the uploaded "Sent" and the new "Late".
            Assert.True(Until(() => names().Length == 2));
            int mark = LogMark();
            server.Release.Set();
            Assert.True(Until(() => Logged(mark, "Server response")));
            // After the reply, only "Sent" is removed; "Late", which arrived during the upload,
            // stays for the next upload.
            Assert.True(Until(() => names().SequenceEqual(new[] { "Late" })));
        }

        [Theory]
        [InlineData(true)]  // the server refuses the upload (400)
        [InlineData(false)] // nothing answers at the address
        public void PlayLog_FailedUploadKeepsTheLog(bool serverUp)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(MonthLog));
            // With the server up, "not json" is sent and refused with 400; with no server, a valid
            // empty log goes to a free port where nothing listens. Either way the file must stay
            // unchanged.
            string json = serverUp ? "not json" : "{\"deviceId\":\"d\",\"tracks\":[]}";
            File.WriteAllText(MonthLog, json);
            using var server = serverUp ? new PlayLogServer(StubServer.FreePort(), Path.Combine(data, "uploads")) : null;
            int mark = LogMark();
            Start("--log-server", serverUp ? server.Url : "http://127.0.0.1:" + StubServer.FreePort() + "/");
            Assert.True(Until(() => Logged(mark, serverUp ? "Server returned error: BadRequest" : "Failed to send log")));
            Assert.Equal(json, File.ReadAllText(MonthLog));
        }

        [Fact]
        public void Tabs_EachButtonShowsItsTabAndHidesTheOthers()
        {
            // Opening settings shows the General tab and hides the others.
            Start().Command("click SettingsButton");
            string shown = session.Command("show");
            Assert.Contains("GeneralCaption: Общие", shown);
            Assert.DoesNotContain("AboutCaption", shown);
            session.Command("click AboutTabButton");
            shown = session.Command("show");
            Assert.Contains("AboutCaption: О программе", shown);
            Assert.DoesNotContain("GeneralCaption", shown);
            Assert.DoesNotContain("CollectionsCaption", shown);
        }

        [Fact]
        public void Tabs_CountMismatchLogsTheErrorAndWiresNothing()
        {
            Start();
            // An extra button under SettingsTabButtons makes the number of buttons differ from the
            // number of tabs.
            var extra = new GameObject("ExtraTabButton", typeof(RectTransform));
            extra.transform.SetParent(Find("SettingsTabButtons").transform, false);
            extra.AddComponent<UnityEngine.UI.Button>();
            int mark = LogMark();
            session.Command("click SettingsButton");
            session.Command("click AboutTabButton");
            // The logged text is matched exactly as the app writes it.
            Assert.True(Logged(mark, "[Error] В настройках число кнопок не соответтвует числу вкладок"));
            string shown = session.Command("show");
            // With nothing wired, clicking About hides nothing, so all three captions stay shown.
            foreach (var caption in new[] { "GeneralCaption", "CollectionsCaption", "AboutCaption" })
                Assert.Contains(caption + ":", shown);
        }

        [Fact]
        public void Captions_FollowTheEnglishFlag()
        {
            // The trailing newline makes the match cover the whole value, not just a prefix of it.
            Assert.Contains("OpenButtonLabel: Открыть\n", Start().Command("show"));
            ApplicationData.ENGLISH = true;
            // The short wait lets the captions follow the flag on a later frame.
            session.Command("wait 0.1");
            Assert.Contains("OpenButtonLabel: Open\n", session.Command("show"));
            ApplicationData.ENGLISH = false;
            session.Command("wait 0.1");
            Assert.Contains("OpenButtonLabel: Открыть\n", session.Command("show"));
        }

        // The scene's marquee: container 100 wide, text 144, 50 per second, 2 s delays; the session has run 0.1 s.
        [Fact]
        public void Marquee_ScrollsRightToLeftWaitsAndLoops()
        {
            Start();
            var rt = (RectTransform)Find("MarqueeText").transform;
            float X(string wait) { session.Command("wait " + wait); return rt.anchoredPosition.x; }
            // Worked example: movement starts at 2.0 s at 50 per second, so at 5.0 s x is 100 − 3
            // × 50 = −50, and at 6.5 s it is 100 − 225 = −125. The text is 144 wide, so it clears
            // only after 244 units of travel, about 6.9 s. It then jumps back to 100 and waits
            // both delays, 4 s in all, before the next round near 11 s.
            Assert.Equal(100f, rt.anchoredPosition.x);
            Assert.Equal(100f, X("1.5"));          // 1.6 s: the start delay
            Assert.InRange(X("1"), 65f, 75f);      // 2.6 s: moving left
            Assert.InRange(X("2.4"), -55f, -45f);  // 5.0 s
            Assert.InRange(X("1.5"), -130f, -120f); // 6.5 s: the long text is still leaving
            Assert.Equal(100f, X("1"));            // 7.5 s: past -144 it came back and waits
            Assert.Equal(100f, X("3"));            // 10.5 s: the end delay and the start delay
            Assert.InRange(X("1"), 70f, 80f);      // 11.5 s: the next round
        }

        [Fact]
        public void Marquee_PauseStopRestartAndSetText()
        {
            Start().Command("wait 3");
            var marquee = Find("MarqueeText").GetComponent<TextMarquee>();
            float X(string wait) { session.Command("wait " + wait); return ((RectTransform)marquee.transform).anchoredPosition.x; }
            // Pausing freezes the position: a second of waiting leaves x unchanged.
            marquee.Pause();
            float x = X("0");
            Assert.Equal(x, X("1"));
            marquee.Play();
            Assert.True(X("0.5") < x);
            marquee.Stop();
            // Stop puts the text back at 100 and keeps it there.
            Assert.Equal(100f, X("3"));
            marquee.Restart();
            // After Restart, 2.5 s is past the 2 s start delay, so the text has moved left.
            Assert.True(X("2.5") < 100f);
            marquee.SetText("Новая строка");
            // SetText resets the position to 100 at once and shows the new text.
            Assert.Equal(100f, X("0"));
            Assert.Contains("MarqueeText: Новая строка", session.Command("show"));
        }

        [Fact]
        public void Link_ClickOpensItsAddress()
        {
            Start().Command("click SettingsButton");
            session.Command("click AboutTabButton");
            // OpenedUrls records the addresses the app opens; it is cleared under its lock so only
            // this click's address is left.
            lock (Application.OpenedUrls) Application.OpenedUrls.Clear();
            session.Command("click AboutLink");
            Assert.Equal(new[] { "https://example.org/" }, Application.OpenedUrls);
        }

        [Fact]
        public void StatusLine_IsTheScenesStatusText()
        {
            Start();
            // The static status line must be the very Text component in the scene, not a copy.
            Assert.Same(Find("StatusText").GetComponent<UnityEngine.UI.Text>(), ApplicationData.StringInfo);
            ApplicationData.StringInfo.text = "Готово";
            Assert.Contains("status: Готово", session.Command("show"));
        }

        [Fact]
        public void Transposer_SetsSpeedAndTransposeOnItsMixer()
        {
            Start();
            var go = Find("AudioTransposer");
            var mixer = go.GetComponent<AudioSource>().outputAudioMixerGroup.audioMixer;
            Assert.True(mixer.GetFloat("Speed", out float speed) && speed == 1f); // set at Start
            var transposer = go.GetComponent<AudioTransposer>();
            transposer.SetSpeed(1.25f);
            transposer.SetTranspose(-3f);
            Assert.True(mixer.GetFloat("Speed", out speed) && speed == 1.25f);
            Assert.True(mixer.GetFloat("Transpose", out float semitones) && semitones == -3f);
        }

        [Fact]
        public void PitchMixer_ApplyBypassAndReset()
        {
            var mixer = new AudioMixer();
            float Get(string name) { Assert.True(mixer.GetFloat(name, out float v)); return v; }
            var all = new[] { "MyExposedParam", "MyExposedParam 1", "MyExposedParam 2", "MyExposedParam 4", "MyExposedParam 3" }; // ratio, mix, gain, window, bypass
            VocalizeNativePitchMixer.Apply(mixer, 1.25f, 0f, mix: 2f, gainDb: 30f, windowMs: 10f);
            // With 1.25 and 0, the ratio is stored as 1 / 1.25 = 0.8. Mix 2 comes out as 1, gain
            // 30 dB as 12 and window 10 ms as 30, so those are clamped; bypass 0 turns the effect
            // on.
            Assert.Equal(new[] { 0.8f, 1f, 12f, 30f, 0f }, all.Select(Get));
            VocalizeNativePitchMixer.Bypass(mixer, true);
            Assert.Equal(1f, Get("MyExposedParam 3"));
            VocalizeNativePitchMixer.Reset(mixer);
            // Reset gives ratio 1, mix 1, gain 0, window 80 and bypass on.
            Assert.Equal(new[] { 1f, 1f, 0f, 80f, 1f }, all.Select(Get));
            VocalizeNativePitchMixer.Bypass(mixer, false);
            VocalizeNativePitchMixer.Apply(mixer, 1f, 0f);  // a ratio of 1 is bypassed
            Assert.Equal(1f, Get("MyExposedParam 3"));
        }

        [Theory]
        [InlineData(3f, 12f, 1.3333f)]     // tempo clamped to 1.5 (the plain compensation: PitchMixer_ApplyBypassAndReset)
        [InlineData(1.5f, -24f, 0.5f)]     // ratio clamped to 0.5
        public void PitchRatio_CompensatesTempoWithinItsClamps(float tempo, float semitones, float ratio)
        {
            // Worked example: tempo 3 is clamped to 1.5; 12 semitones double the pitch, and 2 /
            // 1.5 ≈ 1.3333. With −24 semitones, 0.25 / 1.5 ≈ 0.167, which is raised to the 0.5
            // floor. The comparison uses three decimals.
            Assert.Equal(ratio, VocalizeNativePitchMixer.GetNativePitchRatio(tempo, semitones), 3);
        }

        [Fact]
        public void FontLoader_LoadsATtfFileAndGivesNullOtherwise()
        {
            Directory.CreateDirectory(data);
            string ttf = Path.Combine(data, "Font.ttf"), text = Path.Combine(data, "NotAFont.ttf");
            // An eight-byte file is accepted as a font while a text file with the same extension
            // is not, so loading is decided by content, not by the extension; an empty path also
            // gives null.
            File.WriteAllBytes(ttf, new byte[] { 0, 1, 0, 0, 0, 12, 0, 128 });
            File.WriteAllText(text, "hello");
            var font = FontLoader.LoadTTF(ttf);
            Assert.Equal(Path.GetFullPath(ttf), font.sourceFontFile.sourcePath);
            Assert.Null(FontLoader.LoadTTF(text));
            Assert.Null(FontLoader.LoadTTF(""));
        }

        [Fact]
        public async Task FilePicker_AnswersThroughSfbWithForwardSlashes()
        {
            // Drains picks queued by other tests, so only the picks below answer the dialogs.
            while (SFB.StandaloneFileBrowser.Picks.TryDequeue(out _)) { }
            SFB.StandaloneFileBrowser.Pick(@"C:\Songs\a.kfn");
            // The picked backslash path comes back with forward slashes.
            Assert.Equal("C:/Songs/a.kfn", await FilePickerLandeBex.OpenFileDialogAsync(new[] { "kfn", "mp3" }));
            SFB.StandaloneFileBrowser.Pick(@"D:\Karaoke");
            Assert.Equal("D:/Karaoke", await FilePickerLandeBex.OpenFolderDialogAsync("kfn"));
            Assert.Equal("OpenFolderPanel: Choose folder", SFB.StandaloneFileBrowser.LastDialog);
            // With no pick queued, the dialog counts as cancelled and answers an empty string.
            Assert.Equal("", await FilePickerLandeBex.OpenFileDialogAsync("emp")); // cancelled
        }

        [Fact]
        public void SystemInfoAndDisplays()
        {
            string mac = SystemInfoHelper.GetMacAddress();
            Assert.False(string.IsNullOrEmpty(mac));
            // The device ID joins the engine's device identifier, the machine name and the MAC
            // address with hyphens.
            Assert.Equal(SystemInfo.deviceUniqueIdentifier + "-" + Environment.MachineName + "-" + mac, SystemInfoHelper.GetDeviceUniqueID());
            Assert.Matches(@"^OS: .+ \| CPU: .* \| GPU: .* \| RAM: \d+MB$", SystemInfoHelper.GetSystemSummary());
            int mark = LogMark();
            NativeDisplayController.HideSecondDisplayUnity();
            NativeDisplayController.ShowAllDisplaysUnity();
            // Each of the two display calls must log the "Not supported in Editor" line exactly
            // once.
            lock (Debug.Lines) Assert.Equal(2, Debug.Lines.Skip(mark).Count(l => l == "[Log] Not supported in Editor"));
        }
    }
}
