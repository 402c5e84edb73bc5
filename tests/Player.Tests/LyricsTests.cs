using System;
using System.IO;
using System.Linq;
using System.Text;
using KTypeClass;
using Xunit;
using K = KARAOKECONTROLLER;

namespace Player.Tests
{
    // Lyrics: the parsers, and the texts on screen as a song made here plays from the start.
    // The picker answers from the thread pool, so a song starts some frames after "click OpenButton":
    // At runs the loop to a time of the song's own track.
    public class LyricsTests : IDisposable
    {
        const string Past = "<color=#3399FFFF>", Future = "<color=#FFFFFFFF>";
        readonly string dir = Directory.CreateTempSubdirectory("lyrics-").FullName;

        public void Dispose()
        {
            ApplicationData.useTickerMode = false;
            ApplicationData.playPlaylist = false;
            Directory.Delete(dir, true);
        }

        /// <summary>A silent WAV of the given length: a clip the engine stand-in can measure.</summary>
        static byte[] Wav(int seconds)
        {
            int n = 8000 * seconds;
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            w.Write(Encoding.ASCII.GetBytes("RIFF")); w.Write(36 + n); w.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
            w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(8000); w.Write(8000); w.Write((short)1); w.Write((short)8);
            w.Write(Encoding.ASCII.GetBytes("data")); w.Write(n); w.Write(Enumerable.Repeat((byte)128, n).ToArray());
            return ms.ToArray();
        }

        StartSession Play(string file) => Play(new StartSession(Path.Combine(dir, "data")), file);

        static StartSession Play(StartSession session, string file)
        {
            session.Command("pick " + file);
            session.Command("click OpenButton");
            return session;
        }

        /// <summary>Runs the loop until the song's track (on the controller) has played to the given second.</summary>
        static void At(StartSession s, float seconds)
        {
            for (int i = 0; i < 500; i++)
            {
                var track = s.Scene.Karaoke.GetComponent<UnityEngine.AudioSource>();
                if (track != null && track.isPlaying)
                {
                    // From here the song's time follows the simulated clock.
                    if (seconds > track.time) UnityEngine.EngineLoop.Run(seconds - track.time);
                    return;
                }
                s.Command("wait 0.02");
            }
            throw new TimeoutException("the song did not start");
        }

        /// <summary>The shown texts of objects whose names start with name.</summary>
        static string[] Texts(StartSession s, string name) =>
            s.Command("show").Split('\n').Where(l => l.StartsWith(name)).Select(l => l.Substring(l.IndexOf(": ") + 2)).ToArray();

        string Lrc(string text, int seconds)
        {
            File.WriteAllBytes(Path.Combine(dir, "song.wav"), Wav(seconds));
            File.WriteAllText(Path.Combine(dir, "song.lrc"), text);
            return Path.Combine(dir, "song.lrc");
        }

        const string Song = "[00:01.00]<00:01.00>Sing <00:02.00>a <00:04.00>song<00:05.00>\n[00:05.50]Second line\n[00:07.00]\n[00:13.00]Third line\n";
        const string Sung = Past + "Sing </color>" + Future + "a song</color>";

        [Fact]
        public void Classic_SungLineFillsNextShowsAndGapsFollowTheRules()
        {
            using var s = Play(Lrc(Song, 15));
            At(s, 2.2f);  // "a " just begun; the next line, after a 0.5 s pause, shown
            Assert.Equal(new[] { "Second line", Sung }, Texts(s, "LyricsLine"));
            At(s, 9f);    // in the gap, 4 s before the next line
            Assert.Empty(Texts(s, "LyricsLine"));
            At(s, 11.5f); // lead preview of the next line, unfilled
            Assert.Equal(new[] { "Third line" }, Texts(s, "LyricsLine"));
            ApplicationData.playPlaylist = true;  // an empty queue: NextTrack ends the playlist
            s.Command("wait 4");  // the clip has ended: stopped as StopBtn does
            Assert.Empty(Texts(s, "LyricsLine"));
            Assert.Empty(Texts(s, "TitleText"));
            Assert.False(s.Scene.Karaoke.isPlaying);
            Assert.False(ApplicationData.playPlaylist);
        }

        [Fact]
        public void Ticker_CentreLineIsFilledAmongPlainLines()
        {
            ApplicationData.useTickerMode = true;
            using var s = new StartSession(Path.Combine(dir, "data"));
            // No container and no template: the ticker is made next to tmp1, from tmp1.
            StartScene.SetField(s.Scene.Karaoke, "tickerContainer", null, null);
            StartScene.SetField(s.Scene.Karaoke, "tickerTemplate", null, null);
            Play(s, Lrc(Song, 15));
            At(s, 2.2f);
            var lines = Texts(s, "TickerLine_");
            Assert.Contains(Sung, lines);
            Assert.Contains("Second line", lines);
            Assert.Empty(Texts(s, "LyricsLine"));
        }

        [Fact]
        public void Kfn_CountdownBeforeFirstWordsThenDuetLineInTheDuetPanel()
        {
            var kar = new KMKaraoke { Audio = new KMMedia { FileName = "song.wav", Data = Wav(10) } };
            kar.Properties["SORC"] = "1,I,song.wav";
            kar.Lyric.Words.Add(new KMLyric.LyricWord { word = "One ", stime = 3000, etime = 3500 });
            kar.Lyric.Words.Add(new KMLyric.LyricWord { word = "two", stime = 3500, etime = 4000, eol = true });
            kar.Lyric.Duets.Add(new[] {
                new KMLyric.LyricWord { word = "Three ", stime = 5000, etime = 6000 },
                new KMLyric.LyricWord { word = "four", stime = 6000, etime = 6400, eol = true } }.ToList());
            string path = Path.Combine(dir, "duet.kfn");
            File.WriteAllBytes(path, new KTypeKfn().Encode(kar, path, new KMCoreParams()).Media[0].Data);

            using var s = Play(path);
            At(s, 0.7f);  // 2.3 s to the first words, too soon for their preview
            Assert.Equal(new[] { "3" }, Texts(s, "CountdownText"));
            Assert.Empty(Texts(s, "LyricsLine"));
            At(s, 5.5f);  // the second singer is halfway through "Three " in the duet panel
            Assert.Empty(Texts(s, "CountdownText"));
            string duet = Assert.Single(Texts(s, "DuetLine"));
            Assert.Equal(Past + "Thr</color>" + Future + "ee four</color>", duet);
            Assert.Empty(Texts(s, "LyricsLine"));
        }

        [Fact]
        public void KfnParsers_MergeBlocksByTimeInCentisecondsAndMarkChordLines()
        {
            var ini = ("[General]\nSource=1,I,song.mp3\n[Eff1]\nID=2\nOffsetY=-150\nSync0=100,150,400,420\nText0=Hel/lo\nText1=Am G\n" +
                "[Eff2]\nID=2\nOffsetY=150\nSync0=200,250\nText0=Du/et\n").Split('\n');
            var lines = K.ParseKfnLyricsMergedBySyncChronology(ini);
            Assert.Equal(new[] { "Hello", "Duet", "Am G" }, lines.Select(l => string.Concat(l.Syllables.Select(x => x.Text))));
            Assert.Equal(new[] { 0, 1, 0 }, lines.Select(l => l.SingerId));
            Assert.Equal(new[] { -150, 150, -150 }, lines.Select(l => l.SourceOffsetY));
            Assert.Equal(new[] { false, false, true }, lines.Select(l => l.IsChordLine));
            // Each line closes with an empty syllable at its end (the word's start + 450 ms here).
            Assert.Equal(new[] { 100, 150, 195 }, lines[0].Syllables.Select(x => x.StartTime));

            // No [Eff] section: only the fallback reads the SyncN=/TextN= lines, as one stream.
            var bare = new[] { "Sync0=100,200", "Text0=A/B" };
            Assert.Empty(K.ParseKfnLyricsMergedBySyncChronology(bare));
            var one = Assert.Single(K.ParseKfnLyrics(bare));
            Assert.Equal(new[] { "A", "B", "" }, one.Syllables.Select(x => x.Text));
        }

        [Fact]
        public void LrcParser_ReadsLineAndWordTimesInCentiseconds()
        {
            var lines = K.ParseLrcLyrics("[Vocalize Encoding Lyrics]\n[ti:Song]\n[00:01.00]<00:01.00>Hel<00:01.50>lo<00:02.25>\n" +
                "[00:03.00][00:10.00]Chorus\n[00:05.00]\n[01:07.5]Last\n");
            Assert.Equal(new[] { "Hello", "Chorus", "Chorus", "Last" }, lines.Select(l => string.Concat(l.Syllables.Select(x => x.Text))));
            // Word times, then the end: the last word time, an empty timed line, the next line, or 500 cs.
            Assert.Equal(new[] { 100, 150, 225 }, lines[0].Syllables.Select(x => x.StartTime));
            Assert.Equal(new[] { 300, 500 }, lines[1].Syllables.Select(x => x.StartTime));
            Assert.Equal(new[] { 1000, 6750 }, lines[2].Syllables.Select(x => x.StartTime));
            Assert.Equal(new[] { 6750, 7250 }, lines[3].Syllables.Select(x => x.StartTime));
        }
    }
}
