using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace Player.Tests
{
    public class CdgTests : IDisposable
    {
        readonly string root = Path.Combine(Path.GetTempPath(), "player-cdg-" + Guid.NewGuid().ToString("N"));

        public void Dispose() { if (Directory.Exists(root)) Directory.Delete(root, true); }

        // A CD+G packet: command 9, the instruction, then the data bytes from packet byte 4 on.
        // The high bits (P/Q subchannels) are set to show that only the low 6 bits count.
        static byte[] Packet(int instruction, params int[] data)
        {
            var p = new byte[24];
            p[0] = 0xC9;
            p[1] = (byte)(0xC0 | instruction);
            for (int i = 0; i < data.Length; i++) p[4 + i] = (byte)data[i];
            return p;
        }

        static string Rgb(Color c) => $"{Math.Round(c.r * 255)},{Math.Round(c.g * 255)},{Math.Round(c.b * 255)}";

        [Fact]
        public void PacketsDrawTheExpectedColours()
        {
            EngineLoop.Init(root);
            var cdg = new GameObject("CDG").AddComponent<CDGPlayer>();
            EngineLoop.Step(); // Start makes the texture

            byte[] data = new[]
            {
                // colours 0-7: black, red, green, blue, (34,153,255), white, black, black
                Packet(30, 0x00, 0x00, 0x3C, 0x00, 0x03, 0x30, 0x00, 0x0F, 0x0A, 0x1F, 0x3F, 0x3F),
                Packet(1, 1),                            // memory preset: all red
                Packet(2, 3),                            // border preset: blue
                Packet(6, 4, 2, 1, 1, 0x21),             // tile row 1, column 1: top row green ..4 4 4 4.. green
                Packet(38, 0, 1, 1, 1, 0x30),            // XOR 1 into the top row's two left pixels: 2^1=3, 4^1=5
            }.SelectMany(p => p).Concat(new byte[10]).ToArray(); // and a truncated packet

            cdg.LoadCDGData(data);
            EngineLoop.Run(0.5f);

            // The decoder writes CD+G row y to texture row y.
            Func<int, int, string> at = (x, y) => Rgb(cdg.cdgTexture.GetPixel(x, y));
            Assert.Equal("0,0,255", at(6, 12));     // green XOR 1 = blue
            Assert.Equal("255,255,255", at(7, 12)); // colour 4 XOR 1 = white
            Assert.Equal("34,153,255", at(8, 12));  // xxRRRRGG xxGGBBBB: 0x0A 0x1F
            Assert.Equal("0,255,0", at(11, 12));
            Assert.Equal("34,153,255", at(6, 13));  // the rest of the tile: colour 4
            Assert.Equal("34,153,255", at(11, 23));
            Assert.Equal("255,0,0", at(12, 12));    // beside the tile: memory preset
            Assert.Equal("255,0,0", at(6, 24));     // below the tile
            Assert.Equal("0,0,255", at(5, 100));    // border: 6 px left/right, 12 top/bottom
            Assert.Equal("0,0,255", at(100, 11));
            Assert.Equal("0,0,255", at(294, 204));
            Assert.Equal("255,0,0", at(293, 203));
        }

        [Fact]
        public void ANewLoadRestartsThePacingAndUpdateFrameDecodesEachPacketUpToItsTime()
        {
            EngineLoop.Init(root);
            var cdg = new GameObject("CDG").AddComponent<CDGPlayer>();
            EngineLoop.Step();
            // colour 1 = red, then a memory preset to it 1 s (packet 300) into the track
            byte[] song = Packet(30, 0, 0, 0x3C, 0).Concat(new byte[24 * 299]).Concat(Packet(1, 1)).ToArray();
            cdg.LoadCDGData(new byte[24 * 600]);
            EngineLoop.Run(0.5f);
            cdg.LoadCDGData(song);
            EngineLoop.Run(0.7f);
            Assert.Equal("0,0,0", Rgb(cdg.cdgTexture.GetPixel(150, 100))); // 0.7 s into the new track

            cdg.Stop();
            cdg.LoadCDGData(Packet(30, 0, 0, 0x3C, 0).Concat(Packet(1, 1)).Concat(new byte[48]).ToArray());
            cdg.Stop();
            cdg.UpdateFrame(0.01); // packets 0 to 3
            Assert.Equal("255,0,0", Rgb(cdg.cdgTexture.GetPixel(150, 100)));
        }

        [Fact]
        public void CdgFileOpensWithItsMp3AndStops()
        {
            string data = Path.Combine(Path.GetTempPath(), "player-cdgflow-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(data);
            try
            {
                string cdgPath = Path.Combine(data, "song.cdg");
                // colour 1 = red, then a memory preset to it 1 s into the song
                File.WriteAllBytes(cdgPath, Packet(30, 0, 0, 0x3C, 0).Concat(new byte[24 * 299]).Concat(Packet(1, 1)).ToArray());
                // about 6 s of MPEG-1 layer III frames, 128 kbit/s, 44.1 kHz
                var frame = new byte[417];
                frame[0] = 0xFF; frame[1] = 0xFB; frame[2] = 0x90; frame[3] = 0x44;
                File.WriteAllBytes(Path.Combine(data, "song.mp3"), Enumerable.Repeat(frame, 240).SelectMany(f => f).ToArray());

                using (var session = new StartSession(data))
                {
                    session.Command("pick " + cdgPath);
                    session.Command("click OpenButton");
                    var cdg = session.Scene.Karaoke.cdgOverlay;
                    var audio = session.Scene.Karaoke.GetComponent<AudioSource>();
                    Assert.True(audio.isPlaying);
                    Assert.Equal("0,0,0", Rgb(cdg.cdgTexture.GetPixel(150, 100)));
                    session.Command("wait 1.2");
                    Assert.Equal("255,0,0", Rgb(cdg.cdgTexture.GetPixel(150, 100)));
                    string shown = session.Command("show");
                    Assert.Contains("cdg: " + new string('1', 50), shown);
                    Assert.Contains("TitleText: song", shown); // the track's title, as the MP3 flow shows it
                    var panel = GameObject.Find("CdgPanel");
                    Assert.True(panel != null && panel.activeInHierarchy);

                    int mark = Debug.Lines.Count;
                    session.Command("click StopButton");
                    Assert.DoesNotContain(Debug.Lines.Skip(mark), l => l.Contains("Exception")); // StopBtn ran through
                    Assert.False(audio != null && audio.isPlaying);
                    Assert.False(panel.activeSelf);
                }
            }
            finally
            {
                Directory.Delete(data, true);
            }
        }
    }
}
