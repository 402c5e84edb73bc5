/*
 * Drives the settings view through scripted StartSession commands and checks that toggles, the
 * score mode, the video folder and the font are stored, read back after a restart and change what
 * the scene shows. Each test works in its own temporary folder. Dispose puts the static
 * ApplicationData fields back and deletes that folder, so the next test starts from defaults.
 */
using System.IO;
using UnityEngine;
using Xunit;

namespace Player.Tests
{
    // The settings view: toggles, dialogs and the score mode, kept in PlayerPrefs.
    public class SettingsTests : System.IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own folder.
        /// </summary>
        readonly string dir = Directory.CreateTempSubdirectory("settings-").FullName;

        /// <summary>
        /// Runs the commands in order on a new session and returns it still open; the caller
        /// disposes it.
        /// </summary>
        StartSession Open(params string[] commands)
        {
            var s = new StartSession(Path.Combine(dir, "data"));
            foreach (var command in commands)
                s.Command(command);
            return s;
        }

        public void Dispose()
        {
            // Reset covers the fields the first test sets. The ticker flag and the font are
            // cleared here too, because the other two tests change them.
            Reset();
            ApplicationData.useTickerMode = false;
            ApplicationData.fontFont = null;
            Directory.Delete(dir, true);
        }

        static void Reset()
        {
            ApplicationData.ENGLISH = ApplicationData.videoPhoneCoffeeBreakeToggle = ApplicationData.videoPhoneAudioToggle = false;
            ApplicationData.videoPhoneCoffeeBreakeFolder = null;
            ApplicationData.backgroundCoffeeBreakeFiles.Clear();
        }

        [Fact]
        public void SettingsAreKeptAcrossARestartAndReadBeforeTheComponentsStart()
        {
            string clips = Directory.CreateDirectory(Path.Combine(dir, "clips")).FullName;
            File.WriteAllBytes(Path.Combine(clips, "break.mp4"), PlayerTests.Mp4(5000));
            Open("click DialogCloseButton", "click SettingsButton", "click ENGLISHToggle", "click videoPhoneCoffeeBreakeToggle",
                "click videoPhoneAudioToggle", "type ScoreModeDropdown 6", "pick " + clips, "click VideoFolderButton", "quit").Dispose();
            // With the statics cleared, the second session can only show the values by reading
            // them back from storage.
            Reset();

            using var s = Open("click SettingsButton");
            // The background video is already playing, with track 0 unmuted, when Settings opens,
            // so the saved toggles were applied before it started.
            var vp = ApplicationData.videoPlayerBackground.videoPlayer;
            Assert.True(vp.isPlaying);
            Assert.False(vp.GetDirectAudioMute(0));
            string shown = s.Command("show");
            Assert.Contains("OpenButtonLabel: Open", shown);
            Assert.Contains("videoPhoneAudioToggle: on", shown);
            Assert.Contains("ScoreModeDropdown: 6", shown);
            Assert.Contains("VideoFolderText: " + clips, shown);
        }

        [Fact]
        public void TickerToggle_SingsTheLyricsAsATicker()
        {
            File.WriteAllBytes(Path.Combine(dir, "t.wav"), PlayerTests.Wav(2));
            File.WriteAllText(Path.Combine(dir, "t.lrc"), "[00:00.20]Ticker words\n");
            using var s = Open("click DialogCloseButton", "click SettingsButton", "click useTickerModeToggle", "click SettingsCloseButton",
                "pick " + Path.Combine(dir, "t.lrc"), "click OpenButton", "wait 0.5");
            string shown = s.Command("show");
            Assert.Contains("TickerLine_", shown);
            Assert.DoesNotContain("LyricsLine", shown);
        }

        [Fact]
        public void FontButton_ACancelledDialogKeepsTheChosenFont()
        {
            string ttf = Path.Combine(dir, "Mine.ttf");
            File.WriteAllBytes(ttf, new byte[] { 0, 1, 0, 0, 0, 12, 0, 128 });
            // The picked path serves the first FontButton click. The second click stands for a
            // cancelled dialog, after which both the label and the stored path must still name
            // Mine.
            using var s = Open("click DialogCloseButton", "click SettingsButton", "pick " + ttf, "click FontButton", "click FontButton");
            Assert.Contains("FontText: Mine SDF", s.Command("show"));
            Assert.Equal(ttf, PlayerPrefs.GetString("fontFont", ""));
        }
    }
}
