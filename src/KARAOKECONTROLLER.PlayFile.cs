/*
 * Routes a file to a playback path by its extension: video, CDG and LRC files each get their own
 * flow, and MP3 files play their ID3 lyrics as LRC or fall back to audio only. Any other file is
 * treated as KFN: VKZ files are first decoded to KFN bytes, and DetectKFNType then picks the
 * binary branch, the ZIP branch or an error dialog. Both KFN branches set the title and play
 * count, parse the lyrics into karaokeLines, start audio loading through LoadAudioClip coroutines
 * and finish by setting isPlaying and fading in the panels. Failures show a dialog in the current
 * language and advance the playlist.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Cysharp.Threading.Tasks;
using UnityEngine;
using Debug = UnityEngine.Debug;
using Path = System.IO.Path;

public partial class KARAOKECONTROLLER : MonoBehaviour
{
    /// <summary>
    /// Result of DetectKFNType, which picks the branch in PlayKaraokeFile; Unknown falls through to
    /// the final error dialog.
    /// </summary>
    public enum KFNFormatType
    {
        Binary,  // классический KFN (mp3 + код)
        Zip,     // новый ZIP-вариант (7z или zip-сигнатура)
        Unknown
    }

    private static partial class FfProbeDetect
    {
        /// <summary>
        /// Facts about a media file as read from a probe's JSON text.
        /// </summary>
        public struct Info
        {
            public bool hasAudio;
            public bool hasVideo;
            public bool hasAttachedPic; // важный флаг для cover art
            public string audioCodec;   // например "aac", "mp3"
            public string formatName;   // например "mp4", "matroska,webm"
            public string rawJson;      // для отладки
        }

        // ---------- Простейший JSON-парсинг без зависимостей ----------
        private static string ExtractJsonValue(string json, string key)
        {
            // Finds the first quoted key anywhere in the text, not scoped to an object, then
            // returns the next quoted string after the colon, so it expects a string value. For
            // example, {"format_name": "mp4"} with key format_name returns mp4; any missing quote
            // or colon gives null.
            int i = json.IndexOf("\"" + key + "\"", StringComparison.Ordinal);
            if (i < 0) return null;
            int c = json.IndexOf(':', i);
            if (c < 0) return null;
            int q1 = json.IndexOf('\"', c + 1);
            if (q1 < 0) return null;
            int q2 = json.IndexOf('\"', q1 + 1);
            if (q2 < 0) return null;
            return json.Substring(q1 + 1, q2 - q1 - 1);
        }

        /// <summary>
        /// The match needs the exact spacing "codec_type": "audio", with one space after the colon,
        /// so compact JSON returns null.
        /// </summary>
        private static string ExtractFirstAudioCodec(string json)
        {
            // ищем stream с codec_type: "audio" и берём codec_name
            int audioTypeIdx = json.IndexOf("\"codec_type\": \"audio\"", StringComparison.Ordinal);
            if (audioTypeIdx < 0) return null;
            // Probe output lists codec_name before codec_type in each stream, so the codec taken
            // is the last codec_name before the audio stream match.
            int codecIdx = json.LastIndexOf("\"codec_name\"", audioTypeIdx, StringComparison.Ordinal);
            if (codecIdx < 0) return null;
            int c = json.IndexOf(':', codecIdx);
            int q1 = json.IndexOf('\"', c + 1);
            int q2 = json.IndexOf('\"', q1 + 1);
            if (q1 < 0 || q2 < 0) return null;
            return json.Substring(q1 + 1, q2 - q1 - 1);
        }
    }

    public enum TickerDirection
    {
        BottomUp, // как обычно, снизу вверх (текущее поведение)
        TopDown   // с верху вниз
    }

    public class KaraokeLine
    {
        public List<Syllable> Syllables = new List<Syllable>();
        public int SingerId;
        public int SourceOffsetY;
        /// <summary>Строки аккордов остаются синими без «заливки» текущего слога.</summary>
        public bool IsChordLine;
    }

    public class Syllable
    {
        public string Text;
        public int StartTime; // в сотых долях секунды (centiseconds), как его читают все потребители
    }

    private class EffBlock
    {
        public int ID;
        public int OffsetY;
        public double SeekTime;
        public List<int> Syncs = new List<int>();
        public List<string> TextLines = new List<string>();
    }

    /// <summary>
    /// url is only used for the play log and the error text; filePath is always the file that is
    /// opened. Every exit path either starts a flow or shows a dialog and returns.
    /// </summary>
    public async void PlayKaraokeFile(string filePath, string url = null)
    {
        // Fades out when something is playing, otherwise stops at once, so the player is reset
        // before any new flow starts.
        async Task StopCurrentPlaybackAsync()
        {
            if (isPlaying)
                await FadeOutAllAndStopAsync(false, false);
            else
                StopBtn(false, false);
        }

        // The language flag picks between the English and Russian texts; the dialog is created
        // under dialogContainer.
        void ShowDialog(string titleEn, string messageEn, string titleRu, string messageRu)
        {
            GameObject dialog = Instantiate(dialogPrefab, dialogContainer);
            if (ApplicationData.ENGLISH)
                dialog.GetComponent<Dialog>().Setup(titleEn, messageEn, 2);
            else
                dialog.GetComponent<Dialog>().Setup(titleRu, messageRu, 2);
        }

        // Advances only in playlist mode; outside it a failed file just stops after its dialog.
        void SkipToNextTrack()
        {
            if (ApplicationData.playPlaylist)
                ApplicationData.playlistController.NextTrack(true);
        }

        // Runs before any format check, so the second display is turned on even for a file that
        // then fails.
        if (ApplicationData.autoFullScreen)
            ApplicationData.secondScreen.ForceSecondDisplayOn();

        // Extension checks ignore case and run in order, so the first match wins; each of these
        // branches stops the current track before its flow starts.
        if (filePath.EndsWith(".mp4", StringComparison.OrdinalIgnoreCase) ||
            filePath.EndsWith(".m4v", StringComparison.OrdinalIgnoreCase) ||
            filePath.EndsWith(".mov", StringComparison.OrdinalIgnoreCase))
        {
            await StopCurrentPlaybackAsync();
            StartCoroutine(StartVideoKaraokeFlow(filePath));
            return;
        }

        if (filePath.EndsWith(".cdg", StringComparison.OrdinalIgnoreCase))
        {
            await StopCurrentPlaybackAsync();
            StartCoroutine(StartCdgFlow(filePath));
            return;
        }

        if (filePath.EndsWith(".lrc", StringComparison.OrdinalIgnoreCase))
        {
            await StopCurrentPlaybackAsync();
            StartLrcFlow(filePath);
            return;
        }

        if (filePath.EndsWith(".mp3", StringComparison.OrdinalIgnoreCase))
        {
            await StopCurrentPlaybackAsync();
            // ID3 lyrics are handed to the LRC flow as text, together with the path so the same
            // MP3 supplies the audio.
            TagLib.File tagFile = TagLib.File.Create(filePath);
            if (tagFile == null || tagFile.Tag == null || string.IsNullOrEmpty(tagFile.Tag.Lyrics))
            {
                ShowDialog("No lyrics found", "This MP3 file does not contain embedded lyrics in ID3 tags. We'll play the track without karaoke.",
                    "Лирика не найдена", "Этот MP3 файл не содержит встроенных текстов песен в ID3 тегах. Трек будет воспроизведен без караоке.");
                StartAudioOnlyFlow(filePath);
                return;
            }
            StartLrcFlow(tagFile.Tag.Lyrics, filePath);
            return;
        }

        bool isVkz = false;
        byte[] kfnBytes = null;
        // The test matches ".vkz" anywhere in the path, not only as the extension.
        if (filePath.Contains(".vkz") || filePath.Contains(".vkz_test"))
        {
            isVkz = true;
            kfnBytes = await DecodeVKZtoKFNBytes(filePath);
        }

        // VKZ input is detected from the decoded bytes because the file on disk is not itself KFN.
        KFNFormatType kfnType = isVkz ? DetectKFNType(kfnBytes) : DetectKFNType(filePath);
        Debug.Log("kfnType: " + kfnType);

        if (kfnType == KFNFormatType.Binary)
        {
            KFNLibrary.KFN kfn;
            try
            {
                kfn = isVkz ? new KFNLibrary.KFN(kfnBytes, filePath) : new KFNLibrary.KFN(filePath);
                // The current track is stopped only after the package has parsed, so a package
                // that fails to load leaves it playing.
                await StopCurrentPlaybackAsync();
            }
            catch (Exception ex)
            {
                ShowDialog("Error!", "Failed to start track", "Ошибка!", "Не удалось запустить");
                Debug.LogError(ex.Message);
                Debug.LogError(ex.Message);
                SkipToNextTrack();
                ApplicationData.StringInfo.text = ApplicationData.ENGLISH
                    ? "Can't start track"
                    : "Не удалось запустить трек " + (url ?? filePath);
                return;
            }

            OnStartTrackBackground();
            // FormC normalization makes composed and decomposed spellings of the same letters
            // compare equal further on.
            string trackName = Path.GetFileNameWithoutExtension(filePath).Normalize(NormalizationForm.FormC);
            // Worked example: "Artist = Song (Minus)" becomes "Artist - Song (Minus)" and is cut
            // at the first "(" to "Artist - Song"; "Song·" becomes "Song (БЭК)" and is cut to
            // "Song", so the marker never reaches the title.
            titleKaraoke.text = trackName.Replace("=", "-").Replace("·", " (БЭК)").Split("(", StringSplitOptions.None)[0].Trim();
            if (ApplicationData.YndexTryDownloadClip)
                StartYandexVideoFireAndForget(trackName.Replace("=", "-").Replace("·", ""));
            PlayLogManager.Instance.IncrementPlayCount(titleKaraoke.text, url ?? filePath);

            string[] lyricsLines = null;
            var lyricsResource = kfn.Resources.FirstOrDefault(r => r.FileType == "Lyrics");
            if (lyricsResource != null)
            {
                byte[] lyricsData = kfn.GetDataFromResource(lyricsResource);
                // Handles all three newline styles and drops blank lines, so line indexes don't
                // match the raw resource.
                lyricsLines = Encoding.UTF8.GetString(lyricsData).Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.RemoveEmptyEntries);
            }

            // lyricsLines stays null when the package has no Lyrics resource: the track then plays
            // without lyrics, as the readers below take null for none.
            string mainAudioName = lyricsLines?.FirstOrDefault(s => s.StartsWith("Source=1,I,"))?.Substring("Source=1,I,".Length);

            // The start delay is prepared before recording and audio begin, because both start
            // right after.
            PrepareTrackStartDelayFromKfnLyrics(lyricsLines);
            if (ApplicationData.Recording)
                ApplicationData.renderTextureRecorderWithAudio.StartRecording();

            var audioResources = kfn.Resources.Where(r => r.FileType == "Audio").ToList();
            Debug.Log(string.Format("[KFN] audioResources.Count = {0}", audioResources.Count));
            // The track UI is sized to the number of audio resources before any of them loads.
            SetupTracksUI(audioResources.Count);

            for (int i = 0; i < audioResources.Count; i++)
            {
                var audioResource = audioResources[i];
                byte[] audioData = kfn.GetDataFromResource(audioResource);
                // An unrecognized signature only warns; the data is still handed to LoadAudioClip.
                if (!IsMp3File(audioData) && !IsWmaFile(audioData) && !IsOggFile(audioData) && !IsWavFile(audioData) && !IsFlacFile(audioData))
                {
                    Debug.LogError("[KFN] Unsupported audio format: " + audioResource.FileName);
                    ShowDialog("Warning!", "KFN contains unsupported or corrupted audio file, but we'll try to play it",
                        "Внимание!", "В KFN неподдерживаемый или поврежденный аудиофайл, но мы попробуем его воспроизвести");
                }

                string audioName = (audioResource.FileName ?? "").Normalize(NormalizationForm.FormC);
                string sourceName = (mainAudioName ?? "").Normalize(NormalizationForm.FormC);
                // A single audio resource is always main; with several, the one whose normalized
                // name equals the Source entry is main.
                bool isMain = audioResources.Count == 1 || audioName == sourceName;
                Debug.Log(string.Format("[KFN] audio[{0}] name='{1}' main={2}", i, audioName, isMain));

                // Being inside the loop, this starts input recording once per audio resource.
                if (scoreKarManager.modeDropdown.value == 6)
                    ApplicationData.fmodInputRecorderScores.StartRecordingSelectedInput();

                // Loading runs as a coroutine, so the loop and the rest of this method finish
                // before the clips are ready.
                StartCoroutine(LoadAudioClip(audioData, i, isMain));
            }

            if (ApplicationData.videoFromKFNPlaying)
                PlayKFNVideoIfExists(kfn, lyricsLines);

            // Order matters: duet mode is chosen from the raw lines, then the lines are parsed,
            // then duet streams are rebuilt from the new karaokeLines and the mode display is
            // refreshed.
            ApplyAutoDuetMode(lyricsLines);
            karaokeLines = ParseKfnLyricsMergedBySyncChronology(lyricsLines);
            RebuildDuetStreams();
            UpdateKaraokeMode();

            ApplicationData.audioSourceBackground.FadeOut(1f);
            isPlaying = true;
            panelText.GetComponent<CanvasGroup>().alpha = 1f;
            panelLyrics_Duet.GetComponent<CanvasGroup>().alpha = 1f;
            FadePanelTitle(1f, 0.2f);
            if (ApplicationData.hideTittle)
                FadeOutPanelTitleDelayed(10f, 0.2f);
            return;
        }

        if (kfnType == KFNFormatType.Zip)
        {
            ZipKFNData zipData;
            try
            {
                await StopCurrentPlaybackAsync();
                // Unlike the binary branch, the current track is stopped before reading, so a
                // failed read leaves nothing playing.
                zipData = ReadZipKFN(filePath);
            }
            catch (Exception ex)
            {
                ShowDialog("Error!", "Failed to open ZIP-KFN", "Ошибка!", "Не удалось открыть ZIP-KFN");
                Debug.LogError("[ZIP-KFN] Read failed: " + ex);
                SkipToNextTrack();
                return;
            }

            // A package without audio data or lyrics text stops here, before the title or play
            // count is touched.
            if (zipData == null || zipData.AudioData == null || zipData.AudioData.Length == 0)
            {
                ShowDialog("Error!", "Audio file not found in ZIP", "Ошибка!", "В ZIP не найден аудиофайл");
                Debug.LogError("[ZIP-KFN] Audio not found in archive");
                SkipToNextTrack();
                return;
            }

            if (string.IsNullOrWhiteSpace(zipData.LyricsText))
            {
                ShowDialog("Error!", "Lyrics not found in ZIP", "Ошибка!", "В ZIP не найден текст/lyrics");
                Debug.LogError("[ZIP-KFN] Lyrics not found in archive");
                SkipToNextTrack();
                return;
            }

            OnStartTrackBackground();
            string trackName = Path.GetFileNameWithoutExtension(filePath).Normalize(NormalizationForm.FormC);
            titleKaraoke.text = trackName.Replace("=", "-").Replace("·", " (БЭК)").Split("(", StringSplitOptions.None)[0].Trim();
            if (ApplicationData.YndexTryDownloadClip)
                StartYandexVideoFireAndForget(trackName.Replace("=", "-").Replace("·", ""));
            PlayLogManager.Instance.IncrementPlayCount(titleKaraoke.text, url ?? filePath);

            string[] lyricsLines = zipData.LyricsText.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.RemoveEmptyEntries);
            PrepareTrackStartDelayFromKfnLyrics(lyricsLines);
            ApplyAutoDuetMode(lyricsLines);
            karaokeLines = ParseKfnLyricsMergedBySyncChronology(lyricsLines);
            RebuildDuetStreams();
            UpdateKaraokeMode();
            // When the merged parser yields no lines, the plain parser is tried; duet streams and
            // mode are rebuilt again so they follow the final karaokeLines.
            if (karaokeLines == null || karaokeLines.Count == 0)
                karaokeLines = ParseKfnLyrics(lyricsLines);
            RebuildDuetStreams();
            UpdateKaraokeMode();

            // The recording and the audio start only after this check, so a package whose lyrics
            // can't be parsed plays nothing.
            if (karaokeLines == null || karaokeLines.Count == 0)
            {
                ShowDialog("Error!", "Failed to parse lyrics from ZIP", "Ошибка!", "Не удалось распарсить lyrics из ZIP");
                Debug.LogError("[ZIP-KFN] Parsed karaokeLines is empty");
                SkipToNextTrack();
                return;
            }

            if (ApplicationData.Recording)
                ApplicationData.renderTextureRecorderWithAudio.StartRecording();

            // A ZIP package carries one audio stream, so one track slot is set up and marked main.
            SetupTracksUI(1);
            SetTrackUISingle(0, true);
            if (scoreKarManager.modeDropdown.value == 6)
                ApplicationData.fmodInputRecorderScores.StartRecordingSelectedInput();
            StartCoroutine(LoadAudioClip(zipData.AudioData, 0, true));

            showText = false;
            ApplicationData.audioSourceBackground.FadeOut(1f);
            isPlaying = true;
            panelText.GetComponent<CanvasGroup>().alpha = 1f;
            panelLyrics_Duet.GetComponent<CanvasGroup>().alpha = 1f;
            FadePanelTitle(1f, 0.2f);
            if (ApplicationData.hideTittle)
                FadeOutPanelTitleDelayed(10f, 0.2f);
            return;
        }

        // Reached only for Unknown, since both KFN branches return.
        ShowDialog("Error!", "Failed to start track", "Ошибка!", "Не удалось запустить");
        SkipToNextTrack();
    }
}
