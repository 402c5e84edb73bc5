/*
 * Plays generated media through a running StartSession and reads the scene back with its "show"
 * command. Helpers build minimal files in memory: silent WAV, bare MP3 frames, an MP4 that holds
 * only a movie header, and binary KFN packages with a main and a second track. Each test first
 * calls Open, which stores the session in s; Play then starts a file and waits, and returns the
 * shown text. Dispose closes the session, clears the static ApplicationData flags some tests set
 * and removes the temporary folder, so later tests start unaffected.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using KTypeClass;
using StubServers;
using UnityEngine;
using Xunit;

namespace Player.Tests
{
    // Playback: files made here, played through the start's scene.
    public class PlayerTests : IDisposable
    {
        /// <summary>
        /// One folder per instance. The session's data lives in its "data" subfolder, and generated
        /// files are written beside it.
        /// </summary>
        readonly string dir = Directory.CreateTempSubdirectory("player-playback-").FullName;
        StartSession s;

        /// <summary>
        /// Assigns s as well as returning it, so K, Sources and Play all use the latest session.
        /// </summary>
        StartSession Open(params string[] settings) => s = new StartSession(Path.Combine(dir, "data"), settings);

        public void Dispose()
        {
            s?.Dispose();
            // These flags are static; if left set, a later test would play the queue or search for
            // clips.
            ApplicationData.playPlaylist = false;
            ApplicationData.YndexTryDownloadClip = false;
            Directory.Delete(dir, true);
        }

        // As the track menu's "Play" does.
        string Play(string path, double wait = 0.5)
        {
            // K here is the current scene's KARAOKECONTROLLER property, not a type.
            K.StartKFN(path);
            // The invariant culture keeps the decimal point a dot, so 0.5 is sent as "0.5" on any
            // locale.
            s.Command("wait " + wait.ToString(System.Globalization.CultureInfo.InvariantCulture));
            return s.Command("show");
        }

        internal static byte[] Wav(double seconds)
        {
            // 8000 samples per second at one byte each, so 3 s gives n = 24000.
            int n = (int)(8000 * seconds);
            var w = new MemoryStream();
            var b = new BinaryWriter(w);
            // RIFF/WAVE header: chunk size 36 + n, a 16-byte fmt chunk, format 1 (PCM), one
            // channel.
            b.Write("RIFF"u8); b.Write(36 + n); b.Write("WAVEfmt "u8); b.Write(16); b.Write((short)1); b.Write((short)1);
            // Sample rate and byte rate are both 8000, block align is 1 and samples are 8 bits.
            // The data chunk holds n zero bytes.
            b.Write(8000); b.Write(8000); b.Write((short)1); b.Write((short)8); b.Write("data"u8); b.Write(n); b.Write(new byte[n]);
            return w.ToArray();
        }

        string File(string name, byte[] data)
        {
            string path = Path.Combine(dir, name);
            // The namespace is written out because this class's own File method hides the type
            // name.
            System.IO.File.WriteAllBytes(path, data);
            return path;
        }

        // MPEG-1 layer III frames, 128 kbit/s, 44.1 kHz: 26 ms each.
        static byte[] Mp3(int frames) => Enumerable.Repeat(new byte[] { 0xFF, 0xFB, 0x90, 0x00 }.Concat(new byte[413]), frames).SelectMany(f => f).ToArray();

        /// <summary>
        /// A box is its big-endian total size, counting the 8-byte header, then the four-letter
        /// type, then the body.
        /// </summary>
        static byte[] Box(string type, byte[] body) =>
            BitConverter.GetBytes(8 + body.Length).Reverse().Concat(Encoding.ASCII.GetBytes(type)).Concat(body).ToArray();

        // ftyp and a movie header of the given length: enough for the video stand-in to measure it.
        internal static byte[] Mp4(int ms)
        {
            byte[] Be(int v) => BitConverter.GetBytes(v).Reverse().ToArray();
            // Field by field: 12 zero bytes for version, flags and the two times; timescale 1000,
            // so the duration is in ms; rate 1.0 and volume 1.0; reserved bytes; the unity matrix;
            // pre-defined zeros; and next track ID 2.
            var mvhd = new byte[12].Concat(Be(1000)).Concat(Be(ms)).Concat(Be(0x10000)).Concat(new byte[] { 1, 0 }).Concat(new byte[10])
                .Concat(Be(0x10000)).Concat(new byte[12]).Concat(Be(0x10000)).Concat(new byte[12]).Concat(Be(0x40000000)).Concat(new byte[24]).Concat(Be(2)).ToArray();
            // ftyp gives brand isom, minor version zero and one compatible brand; moov holds only
            // mvhd.
            return Box("ftyp", Encoding.ASCII.GetBytes("isom\0\0\0\0isom")).Concat(Box("moov", Box("mvhd", mvhd))).ToArray();
        }

        // Main audio "main.wav" (3 s, named by Source=1,I,), a second track, words at 1 s.
        static byte[] Kfn(byte[] second)
        {
            var kar = new KMKaraoke { Audio = new KMMedia { FileName = "main.wav", Data = Wav(3) } };
            kar.Media.Add(new KMMedia { FileName = "back.wav", Data = second });
            kar.Lyric.Words.Add(new KMLyric.LyricWord { word = "Hello ", stime = 1000, etime = 1500 });
            kar.Lyric.Words.Add(new KMLyric.LyricWord { word = "world", stime = 1500, etime = 2000, eol = true });
            return new KTypeKfn().Encode(kar, "song.kfn", new KMCoreParams()).Media[0].Data;
        }

        /// <summary>
        /// The controller of the current scene, read anew on every use so it follows whichever
        /// session Open made last.
        /// </summary>
        KARAOKECONTROLLER K => s.Scene.Karaoke;
        /// <summary>
        /// One AudioSource per loaded track.
        /// </summary>
        AudioSource[] Sources => K.GetComponents<AudioSource>();

        [Fact]
        public void Open_CancelDoesNothing_ABinaryKfnPlaysItsTracks()
        {
            Open();
            // With no "pick" queued, the picker answers as cancelled, so nothing plays.
            s.Command("click OpenButton");
            s.Command("wait 0.5");
            Assert.False(K.isPlaying);

            // "pick" sets the path that the next file dialog returns.
            s.Command("pick " + File("Artist=Song (live).kfn", Kfn(Wav(3))));
            s.Command("click OpenButton");
            // The picker answers from a worker thread.
            for (int i = 0; i < 100 && !K.isPlaying; i++)
                s.Command("wait 0.02");
            string shown = s.Command("show");
            // The title drops the extension and the " (live)" part and shows "=" as "-".
            Assert.Contains("TitleText: Artist-Song", shown);
            Assert.Contains("TrackToggle1Label: Дорожка 1 (основная)", shown);
            // "\r" is removed so that the "\n" after the label matches on any line ending.
            Assert.Contains("TrackToggle2Label: Дорожка 2\n", shown.Replace("\r", ""));
            Assert.Equal(2, ApplicationData.togglesTrackMute.Count);
            Assert.True(K.isPlaying);
            // Words at 1 s get a lead-in of 1 s: the tracks start after it.
            Assert.All(Sources, a => Assert.Equal(0f, a.time));
            // After one more second, both sources must be playing.
            s.Command("wait 1");
            Assert.All(Sources, a => Assert.True(a.isPlaying && a.time > 0f));
            s.Command("click TrackToggle1");
            // Toggle 1 mutes the first source.
            Assert.True(Sources[0].mute);

            s.Command("click StopButton");
            Assert.False(K.isPlaying);
            // Stop removes the sources and clears the mute toggles and the title.
            Assert.Empty(Sources);
            Assert.Empty(ApplicationData.togglesTrackMute);
            Assert.DoesNotContain("TitleText", s.Command("show"));
        }

        [Fact]
        public void Kfn_UnknownAudioFormatWarnsAndStillPlays()
        {
            Open();
            // The second track is five bytes that no decoder knows: a warning dialog appears, but
            // the main track still plays.
            string shown = Play(File("odd.kfn", Kfn(new byte[] { 1, 2, 3, 4, 5 })));
            Assert.Contains("DialogTitle: Внимание!", shown);
            Assert.Contains("TrackToggle1Label: Дорожка 1 (основная)", shown);
            Assert.True(K.isPlaying);

            // A package without a Lyrics resource (its Song.ini typed as an image) plays its sound.
            var bare = Kfn(Wav(3));
            // Writes 3 into the int just past the name in Song.ini's directory entry. This changes
            // its type, so the package has no Lyrics resource.
            BitConverter.GetBytes(3).CopyTo(bare, bare.AsSpan().IndexOf("Song.ini"u8) + 8);
            // The wait of 1.5 s goes past the one-second lead-in.
            Assert.Contains("TitleText: bare", Play(File("bare.kfn", bare), 1.5));
            Assert.True(K.isPlaying && Sources.All(a => a.isPlaying));
        }

        [Fact]
        public void ZipKfnPlaysOneTrack_VkzAndUnknownFilesFail_ThenTheQueueMovesOn()
        {
            Open();
            // A ZIP KFN with the given Song.ini and its 3 s audio a.wav.
            string ZipKfn(string name, string ini)
            {
                string zip = Path.Combine(dir, name);
                using (var z = ZipFile.Open(zip, ZipArchiveMode.Create))
                {
                    using (var w = new StreamWriter(z.CreateEntry("Song.ini").Open()))
                        w.Write(ini);
                    using (var w = z.CreateEntry("a.wav").Open())
                        w.Write(Wav(3));
                }
                return zip;
            }
            string shown = Play(ZipKfn("zipped.kfn", "[General]\nSource=1,I,a.wav\n[Eff1]\nID=2\nSync0=300,350\nText0=Hi/_there\n"));
            Assert.Contains("TitleText: zipped", shown);
            Assert.Contains("TrackToggle1Label: Дорожка 1 (основная)", shown);
            // A ZIP KFN loads only one track.
            Assert.Single(Sources);

            // Four bytes with a .vkz name cannot be started, and the dialog reports it.
            Assert.Contains("DialogText: Не удалось запустить", Play(File("locked.vkz", new byte[] { 1, 2, 3, 4 })));

            // Lyrics that give no line: the dialog says so and nothing plays.
            Assert.Contains("DialogText: Не удалось распарсить lyrics из ZIP", Play(ZipKfn("mute.kfn", "[General]\nSource=1,I,a.wav\n"), 2));
            Assert.Empty(Sources);

            // next.wav shares its base name with next.lrc, and the queue entry points at the .lrc.
            File("next.wav", Wav(2));
            s.Scene.Collection.AddToPlaylist("next", File("next.lrc", Encoding.UTF8.GetBytes("[00:00.50]Next song\n")));
            ApplicationData.playPlaylist = true;
            // With playPlaylist on, the failing junk.kfn is followed by the queued "next", which
            // is taken off the queue.
            shown = Play(File("junk.kfn", new byte[] { 9, 9, 9, 9, 9 }), 1.5);
            Assert.Contains("TitleText: next", shown);
            Assert.Empty(s.Scene.Collection._allTracksPlaylist);
        }

        [Fact]
        public void Mp3_WithId3LyricsSingsThem_WithoutPlaysTheSoundAlone()
        {
            Open();
            // 80 frames, about 2 s.
            string tagged = File("tagged.mp3", Mp3(80));
            // TagLib writes the lyrics into the MP3's tag, which is where the player reads them
            // from.
            using (var f = TagLib.File.Create(tagged))
            {
                f.Tag.Lyrics = "[00:00.10]Sing along\n";
                f.Save();
            }
            string shown = Play(tagged);
            Assert.Contains("TitleText: tagged", shown);
            Assert.Contains("along", shown);
            Assert.True(Sources[0].isPlaying);

            // With no lyrics, a dialog says so, yet the title is set and one source plays.
            shown = Play(File("plain.mp3", Mp3(80)), 1.5);
            Assert.Contains("DialogTitle: Лирика не найдена", shown);
            Assert.Contains("TitleText: plain", shown);
            Assert.DoesNotContain("along", shown);
            Assert.Single(Sources);
        }

        [Fact]
        public void Mp4_PlaysOnTheBackgroundPlayerWithItsSoundAndEndsAsStop()
        {
            Open();
            // Read before Play; the same background player object is used for the clip.
            var vp = ApplicationData.videoPlayerBackground.videoPlayer;
            string shown = Play(File("clip.mp4", Mp4(2000)));
            Assert.Contains("TitleText: clip", shown);
            Assert.True(vp.isPlaying);
            // The clip's own sound stays on because the clip is the only source.
            Assert.False(vp.GetDirectAudioMute(0));
            // The 2000 ms from mvhd have passed: playback ends and the scene is cleared as it is
            // by Stop.
            s.Command("wait 2");
            Assert.False(vp.isPlaying);
            Assert.False(K.isPlaying);
            Assert.DoesNotContain("TitleText", s.Command("show"));
        }

        [Fact]
        public void ClipSearch_ShowsTheFoundClipAsTheBackgroundVideo()
        {
            Directory.CreateDirectory(Path.Combine(dir, "clips"));
            // The clip is named after the song's artist and title, in lower case and joined by " -
            // ".
            System.IO.File.WriteAllBytes(Path.Combine(dir, "clips", "artist - song.mp4"), Mp4(5000));
            using var server = new ClipSearchServer(StubServer.FreePort(), Path.Combine(dir, "clips"));
            // The server URL is given as a start-up setting.
            Open("--clip-server", server.Url);
            ApplicationData.YndexTryDownloadClip = true;
            Play(File("Artist=Song.kfn", Kfn(Wav(3))), 1);
            var vp = ApplicationData.videoPlayerBackground.videoPlayer;
            Assert.True(vp.isPlaying);
            Assert.Contains("clips", vp.url);
            // The video's own sound is muted while the KFN's tracks play.
            Assert.True(vp.GetDirectAudioMute(0));
        }

        [Fact]
        public void PlayQueueButton_PlaysEachEntryInTurnPastAFailingFileToTheEmptyQueue()
        {
            Open();
            File("one.wav", Wav(1));
            File("two.wav", Wav(1));
            // Dropped at 1500,500, the three files go onto the queue in order: one.lrc, junk.kfn,
            // two.lrc. The .wav files with matching names carry the sound.
            s.Command("drop 1500 500 " + File("one.lrc", Encoding.UTF8.GetBytes("[00:00.20]One\n")) + " "
                + File("junk.kfn", new byte[] { 9, 9, 9, 9, 9 }) + " " + File("two.lrc", Encoding.UTF8.GetBytes("[00:00.20]Two\n")));
            var queue = s.Scene.Collection._allTracksPlaylist;
            // The queue button plays the first entry and removes it, which leaves two.
            s.Command("click PlayQueueButton");
            Assert.Contains("TitleText: one", s.Command("show"));
            Assert.Equal(2, queue.Count);
            // one.wav lasts 1 s. After 1.5 s, junk.kfn has failed, two is playing and the queue is
            // empty.
            s.Command("wait 1.5");
            string shown = s.Command("show");
            Assert.Contains("DialogText: Не удалось запустить", shown);
            Assert.Contains("TitleText: two", shown);
            Assert.Empty(queue);
            s.Command("wait 1.5");
            // Once the queue has run out, playPlaylist is cleared and no title is shown.
            Assert.False(ApplicationData.playPlaylist);
            Assert.DoesNotContain("TitleText", s.Command("show"));
        }
    }
}
