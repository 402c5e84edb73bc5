/*
 * Exercises the KFN karaoke package code end to end: songs are built in memory, encoded with
 * KTypeKfn, written to per-test temporary files, decoded back and checked field by field. Helpers
 * patch the encoded bytes to reach cases the encoder does not produce itself, such as an encrypted
 * Song.ini or the older 0xCA "FNB" layout. The class owns one temporary folder, made with the
 * instance and deleted with all its contents in Dispose, and every test writes only under it.
 * Other tests go through KARAOKECONTROLLER's format detection and ZIP reader, and one opens the
 * editor through a StartSession.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using KFNLibrary;
using KTypeClass;
using Xunit;
using K = KARAOKECONTROLLER;

namespace Player.Tests
{
    // The KFN library: test data is made here, mostly with KTypeKfn.Encode.
    public class KfnTests : IDisposable
    {
        /// <summary>
        /// Eight bytes beginning with "ID3". Round-trip tests compare decoded audio with this array
        /// byte for byte, and the older-layout helper uses it as its audio block.
        /// </summary>
        static readonly byte[] Mp3 = { 0x49, 0x44, 0x33, 1, 2, 3, 4, 5 };
        /// <summary>
        /// Made per instance, and xUnit creates a new instance for each test, so tests never share
        /// this folder.
        /// </summary>
        readonly string dir = Directory.CreateTempSubdirectory("kfn-").FullName;

        public void Dispose() => Directory.Delete(dir, true);

        // A path in a folder of its own under the test's folder.
        string Temp(string name) => Path.Combine(Directory.CreateDirectory(Path.Combine(dir, Guid.NewGuid().ToString("N"))).FullName, name);

        // "Hello " 1000-1500 ms, a gap, then "world" at 2000 ms; a second audio "other.mp3" comes after the main one.
        static byte[] Encode(KMCoreParams p = null)
        {
            var kar = new KMKaraoke { Audio = new KMMedia { FileName = "song.mp3", Data = Mp3 } };
            kar.Media.Add(new KMMedia { FileName = "other.mp3", Data = new byte[] { 9, 9 } });
            // "SORC" carries the Source entry that names the main audio, and decoding must give it
            // back unchanged.
            kar.Properties["SORC"] = "1,I,song.mp3";
            kar.Lyric.Words.Add(new KMLyric.LyricWord { word = "Hello ", stime = 1000, etime = 1500 });
            kar.Lyric.Words.Add(new KMLyric.LyricWord { word = "world", stime = 2000, etime = 2400, eol = true });
            // An empty KMCoreParams is used when none is passed. EncodeError is asserted null so
            // that a failing encode stops the test here and not later at decode.
            var result = new KTypeKfn().Encode(kar, "song.kfn", p ?? new KMCoreParams());
            Assert.Null(result.EncodeError);
            // The encoded package is the first entry of the result's Media.
            return result.Media[0].Data;
        }

        KMKaraoke Decode(byte[] data)
        {
            // Each call gets a fresh subfolder, so decoding twice in one test never overwrites an
            // earlier file.
            var path = Temp("song.kfn");
            File.WriteAllBytes(path, data);
            return new KTypeKfn().Decode(new FileInfo(path), new KMCoreParams());
        }

        [Fact]
        public void RoundTrip_KeepsSourceAudioAndWordTimesAfterAGap()
        {
            var kar = Decode(Encode());
            Assert.Null(kar.SourceError);
            Assert.Equal("1,I,song.mp3", kar.Properties["SORC"]);
            Assert.Equal("song.mp3", kar.Audio.FileName);
            Assert.Equal(Mp3, kar.Audio.Data);
            // Only the second audio stays in Media because the main one is moved to Audio, so
            // Media holds exactly one entry.
            Assert.Equal("other.mp3", Assert.Single(kar.Media).FileName);
            Assert.Equal(new[] { "Hello ", "world" }, kar.Lyric.Words.Select(w => w.word));
            // The gap between 1500 and 2000 ms must survive: the first word's etime and the second
            // word's stime stay apart and are not joined.
            Assert.Equal(1500u, kar.Lyric.Words[0].etime);
            Assert.Equal(2000u, kar.Lyric.Words[1].stime);
            // Example joins the words and ends the line with "\n" because the last word has eol
            // set.
            Assert.Equal("Hello world\n", kar.Lyric.Example);
        }

        [Fact]
        public void Encode_KeepsLineBreaksAndTheOrderOfTokensAtOneTime()
        {
            var kar = new KMKaraoke { Audio = new KMMedia { FileName = "song.mp3", Data = Mp3 } };
            kar.Lyric.Words.Add(new KMLyric.LyricWord { word = "Hello", stime = 1000, etime = 1500, eol = true });
            kar.Lyric.Words.Add(new KMLyric.LyricWord { word = " world", stime = 2000, etime = 2500, eol = true });
            // more tokens than an insertion sort takes, pairs of them at one time
            for (int i = 0; i < 20; i++)
                kar.Lyric.Words.Add(new KMLyric.LyricWord { word = "w" + i + " ", stime = (uint)(3000 + i / 2 * 100), etime = (uint)(3000 + i / 2 * 100), eol = i == 19 });
            // Encode is called here without params.
            var back = Decode(new KTypeKfn().Encode(kar, "x.kfn").Media[0].Data).Lyric.Words;
            // Words are trimmed before comparing, so only text and order are checked, not where
            // the spaces end up.
            Assert.Equal(new[] { "Hello", "world" }.Concat(Enumerable.Range(0, 20).Select(i => "w" + i)), back.Select(w => w.word.Trim()));
            // Both first words keep eol, so each stays on a line of its own.
            Assert.Equal(new[] { true, true }, back.Take(2).Select(w => w.eol));
        }

        [Fact]
        public void Encode_SourceKeepsPrefixAndStripsCommasFromTheName()
        {
            // The audio name "a,b.mp3" contains a comma, the separator used inside Source.
            var back = Decode(new KTypeKfn().Encode(Song("a,b.mp3", "SORC", "1,I,a,b.mp3"), "x.kfn").Media[0].Data);
            // The "1,I," prefix is kept while the comma in the name is removed, giving "ab.mp3" in
            // the property and in the audio file name.
            Assert.Equal("1,I,ab.mp3", back.Properties["SORC"]);
            Assert.Equal("ab.mp3", back.Audio.FileName);
        }

        static KMKaraoke Song(string audio, string prop, string value)
        {
            var kar = new KMKaraoke { Audio = new KMMedia { FileName = audio, Data = Mp3 } };
            kar.Properties[prop] = value;
            // One word with eol set, so the lyrics hold the single line "Secret" that the
            // encrypted-config test looks for.
            kar.Lyric.Words.Add(new KMLyric.LyricWord { word = "Secret", stime = 100, etime = 200, eol = true });
            return kar;
        }

        // Flags the Song.ini resource encrypted (AES-ECB, no padding) with the FLID key.
        static byte[] EncryptConfig(byte[] kfn, byte[] key)
        {
            // at points just past the resource name in the directory. Relative to at, the int at 4
            // is read as the data length, the int at 12 receives the stored length and the int at
            // 16 the flag.
            var at = kfn.AsSpan().IndexOf("Song.ini"u8) + 8;
            var len = BitConverter.ToInt32(kfn, at + 4);
            // Takes the last len bytes, which assumes that Song.ini's data is the last resource in
            // the file.
            var plain = kfn.Skip(kfn.Length - len).ToArray();
            // AES without padding needs whole 16-byte blocks, so the buffer is zero-filled up to
            // the next multiple of 16: for example, 70 bytes become 80.
            Array.Resize(ref plain, (len + 15) / 16 * 16);
            using var aes = Aes.Create();
            aes.Key = key;
            var secret = aes.EncryptEcb(plain, PaddingMode.None);
            var result = kfn.Take(kfn.Length - len).Concat(secret).ToArray();
            // The padded size is written back because it differs from len whenever len is not a
            // multiple of 16.
            BitConverter.GetBytes(secret.Length).CopyTo(result, at + 12);
            // Sets the flag that marks the resource as encrypted.
            BitConverter.GetBytes(1).CopyTo(result, at + 16);
            return result;
        }

        [Fact]
        public void EncryptedConfig_IsDecryptedWithTheFlidKey()
        {
            // The same 16 ASCII characters as the FLID property, giving a 128-bit AES key.
            var key = Encoding.ASCII.GetBytes("0123456789ABCDEF");
            var data = EncryptConfig(new KTypeKfn().Encode(Song("song.mp3", "FLID", "0123456789ABCDEF"), "x.kfn").Media[0].Data, key);
            // Decode must read FLID, decrypt Song.ini and parse it; getting the one word back
            // shows that all three steps worked.
            Assert.Equal("Secret", Assert.Single(Decode(data).Lyric.Words).word);
            var kfn = new KFN(data, "x.kfn");
            // KFN also returns the decrypted text from GetDataFromResource for the Lyrics
            // resource.
            var ini = Encoding.UTF8.GetString(kfn.GetDataFromResource(kfn.Resources.Single(r => r.FileType == "Lyrics")));
            Assert.StartsWith("[General]", ini);
            Assert.Contains("Text0=Secret", ini);
        }

        // 0xCA "FNB", an audio block from "ID3" to its 128-byte "TAG", then the settings (code page 1251) to the end.
        static byte[] OlderVariant()
        {
            // Code page 1251 is not built into .NET Core, and registering this provider is what
            // lets GetEncoding(1251) succeed.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            // "TAG" plus 125 zero bytes forms the 128-byte tag that ends the audio block.
            return new byte[] { 0xCA, (byte)'F', (byte)'N', (byte)'B' }.Concat(Mp3).Concat("TAG"u8.ToArray()).Concat(new byte[125])
                .Concat(Encoding.GetEncoding(1251).GetBytes("[General]\nSource=1,I,old.mp3\n[Eff1]\nID=2\nSync0=100,200\nText0=Привет there\n")).ToArray();
        }

        [Fact]
        public void OlderVariant_IsDecodedAndOpened()
        {
            var kar = Decode(OlderVariant());
            Assert.Null(kar.SourceError);
            // The audio name comes from Source's "old.mp3" with "_1" added.
            Assert.Equal("old_1.mp3", kar.Audio.FileName);
            // Text0 is split at the space, and the space stays on the first word. The Cyrillic
            // shows that the 1251 bytes were decoded.
            Assert.Equal(new[] { "Привет ", "there" }, kar.Lyric.Words.Select(w => w.word));
            // Sync values are scaled by ten, so the second value, 200, gives 2000 ms as the stime
            // of "there".
            Assert.Equal(2000u, kar.Lyric.Words[1].stime);
            var kfn = new KFN(OlderVariant(), "old.kfn");
            // KFN lists two resources for this layout: the audio, then the settings.
            Assert.Equal(new[] { "Audio", "Lyrics" }, kfn.Resources.Select(r => r.FileType));
            // Only the first eight bytes are compared, because the audio block also carries the
            // tag.
            Assert.Equal(Mp3, kfn.GetDataFromResource(kfn.Resources[0]).Take(Mp3.Length));
            Assert.StartsWith("[General]", Encoding.UTF8.GetString(kfn.GetDataFromResource(kfn.Resources[1])));
            // GetDataFromResource gives the settings back as UTF-8 text, converted from 1251.
            Assert.Contains("Text0=Привет there", Encoding.UTF8.GetString(kfn.GetDataFromResource(kfn.Resources[1])));

            // Audio that runs to the end without settings, or no audio at all: the scan ends and says so.
            foreach (var tail in new[] { Mp3, new byte[0] })
            {
                // The header alone, followed by either audio with no tag after it or nothing,
                // padded with 20 zero bytes. Running it in a task with a 5 s Wait turns a scan
                // that never ends into a failure and not a hung test run.
                var scan = System.Threading.Tasks.Task.Run(() => Decode(OlderVariant().Take(4).Concat(tail).Concat(new byte[20]).ToArray()));
                Assert.True(scan.Wait(5000));
                // Both cases must end with this SourceError.
                Assert.Equal("Not found audio!", scan.Result.SourceError);
            }
        }

        [Fact]
        public void Kfn_OpensAFileAndBytesAlikeAndThrowsOnABrokenFile()
        {
            var data = Encode();
            var path = Temp("song.kfn");
            File.WriteAllBytes(path, data);
            // Opened once from a path and once from bytes with a name; both must list the same
            // resources in the same order.
            foreach (var kfn in new[] { new KFN(path), new KFN(data, path) })
            {
                // Resource order is main audio, then second audio, then Song.ini.
                Assert.Equal(new[] { "song.mp3", "other.mp3", "Song.ini" }, kfn.Resources.Select(r => r.FileName));
                Assert.Equal(new[] { "Audio", "Audio", "Lyrics" }, kfn.Resources.Select(r => r.FileType));
                Assert.Equal(Mp3, kfn.GetDataFromResource(kfn.Resources[0]));
                Assert.Contains("Source=1,I,song.mp3", Encoding.UTF8.GetString(kfn.GetDataFromResource(kfn.Resources[2])));
            }
            // A package cut short by 10 bytes and five unrelated bytes must each throw.
            Assert.ThrowsAny<Exception>(() => new KFN(data.Take(data.Length - 10).ToArray(), path));
            Assert.ThrowsAny<Exception>(() => new KFN(new byte[] { 1, 2, 3, 4, 5 }, path));
        }

        [Fact]
        public void DetectKFNType_ReadsTheSignature()
        {
            // Both the current and the older layout count as Binary.
            Assert.Equal(K.KFNFormatType.Binary, K.DetectKFNType(Encode()));
            Assert.Equal(K.KFNFormatType.Binary, K.DetectKFNType(OlderVariant()));
            // The ZIP local-header signature and the 7z signature are both reported as Zip.
            Assert.Equal(K.KFNFormatType.Zip, K.DetectKFNType(new byte[] { 0x50, 0x4B, 3, 4, 0 }));
            Assert.Equal(K.KFNFormatType.Zip, K.DetectKFNType(new byte[] { 0x37, 0x7A, 0xBC, 0xAF, 0x27, 0x1C }));
            // Null bytes and a path that does not exist both give Unknown and do not throw.
            Assert.Equal(K.KFNFormatType.Unknown, K.DetectKFNType((byte[])null));
            Assert.Equal(K.KFNFormatType.Unknown, K.DetectKFNType(Temp("missing.kfn")));
            var path = Temp("song.kfn");
            File.WriteAllBytes(path, Encode());
            Assert.Equal(K.KFNFormatType.Binary, K.DetectKFNType(path));
        }

        [Fact]
        public void Vkz_DecodesNothingSoItsTypeIsUnknown()
        {
            // Decoding a .vkz path that was never written gives bytes whose detected type is
            // Unknown.
            Assert.Equal(K.KFNFormatType.Unknown, K.DetectKFNType(K.DecodeVKZtoKFNBytes(Temp("song.vkz")).Result));
        }

        [Fact]
        public void Editor_OpensAKfnFromTheStartsScene()
        {
            var path = Temp("song.kfn");
            File.WriteAllBytes(path, Encode());
            // The session starts the app on the folder that holds the file, and disposing it
            // closes the app.
            using (var session = new StartSession(Path.GetDirectoryName(path)))
            {
                session.Scene.Collection.OpenKaraokeEditor(path);
                // "show" returns the scene's text. The title is taken from the file name song.kfn.
                var shown = session.Command("show");
                Assert.Contains("Title: song", shown);
                Assert.Contains("Lyrics: Hello world", shown);
            }
        }

        [Fact]
        public void ReadZipKFN_GivesTheSourceAudioAndSongIni()
        {
            var path = Temp("song.kfn");
            using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
            {
                // "first.ogg" is stored first so that the test shows audio is picked by the Source
                // line and not by entry order.
                foreach (var (name, bytes) in new[] { ("first.ogg", new byte[] { 7 }), ("song.mp3", Mp3), ("Song.ini", Encoding.UTF8.GetBytes("[General]\r\nSource=1,I,song.mp3\r\n")) })
                    using (var s = zip.CreateEntry(name).Open())
                        s.Write(bytes);
            }
            Assert.Equal(K.KFNFormatType.Zip, K.DetectKFNType(path));
            var data = K.ReadZipKFN(path);
            // AudioData holds song.mp3's bytes, not first.ogg's.
            Assert.Equal(Mp3, data.AudioData);
            Assert.StartsWith("[General]", data.LyricsText);
        }
    }
}
