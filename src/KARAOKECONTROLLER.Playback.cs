using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Video;

/// <summary>
/// Playback: the panels of the player screen, the playback state, the per-type flows, the audio
/// tracks, stop and fade, the background between songs.
/// </summary>
public partial class KARAOKECONTROLLER : MonoBehaviour
{
    // --- Scene references ---

    /// <summary>The track title.</summary>
    public TextMeshProUGUI titleKaraoke;
    /// <summary>Countdown before the first words.</summary>
    public TextMeshProUGUI textCountdown;

    // Panels, each with a CanvasGroup.
    public GameObject panelTitle;
    public GameObject panelCountdown;
    public GameObject panelTimeline;
    /// <summary>Classic lyrics panel.</summary>
    public GameObject panelText;
    public GameObject panelLyrics_Duet;
    /// <summary>Coffee-break marquee shown between songs.</summary>
    public GameObject marqueeContainer;
    public UnityEngine.UI.Image logoImage;

    public GameObject dialogPrefab;
    public Transform dialogContainer;

    public ScoreKarManager scoreKarManager;
    /// <summary>Parent of the per-track mute toggles.</summary>
    public Transform tracksContainer;

    // --- Playback state ---

    public bool isPlaying;
    /// <summary>The KFN's own video is playing as the background.</summary>
    private bool playVideoFromKFN;
    /// <summary>MP4/M4V/MOV karaoke is playing.</summary>
    private bool _vkActive;
    /// <summary>An MP3 (audio only or with ID3 lyrics) is playing.</summary>
    private bool _mp3Active;

    /// <summary>Artificial start delay, in centiseconds (0 = none).</summary>
    private int _trackStartDelayCs;
    // Scheduled audio start and the moment that song time 0 stands for; -1 = unset.
    private float _scheduledStartRealtime = -1f;
    private float _virtualZeroRealtime = -1f;
    private double _scheduledStartDsp = -1d;
    private double _virtualZeroDsp = -1d;

    /// <summary>One AudioSource per audio track of the playing song.</summary>
    private List<AudioSource> _allAudioObjects = new List<AudioSource>();
    /// <summary>The track that drives the song time (the KFN's "Source=1,I," audio, or the only one).</summary>
    private AudioSource _mainAudio;

    private Coroutine _kfnVideoDelayedStartCo;
    private Coroutine panelTitleFadeCoroutine;
    private Coroutine panelTitleFadeCoroutineDelay;

    private VocalRemoverService VocalRemoverService;

    /// <summary>Fade time of the lyrics panel and the background sound, in seconds.</summary>
    private const float LYRICS_PANEL_FADE_SEC = 0.5f;

    // --- Entry ---

    /// <summary>Plays a file of any supported type.</summary>
    public void StartKFN(string path)
    {
        // A web track is downloaded first (KARAOKECONTROLLER.Download.cs).
        if (path != null && path.StartsWith("http", StringComparison.OrdinalIgnoreCase))
        {
            StartWebKFN(path);
            return;
        }
        _playUrl = null;
        PlayKaraokeFile(path);
    }

    /// <summary>
    /// Fades every track out and stops (FadeOutAllAndStop_Coroutine); completes when it is done,
    /// or when the track has stopped meanwhile (the song's end calls StopBtn, whose
    /// StopAllCoroutines ends the fade before its onDone).
    /// </summary>
    public async Task FadeOutAllAndStopAsync(bool button, bool nextTrack)
    {
        bool done = false;
        StartCoroutine(FadeOutAllAndStop_Coroutine(button, nextTrack, () => done = true));
        while (!done && isPlaying)
            await Task.Yield();
    }

    // --- Per-type flows ---

    /// <summary>
    /// MP4/M4V/MOV karaoke: the background VideoPlayer plays the file with its own sound, and
    /// OnVideoKaraokeEnded ends it as StopBtn does.
    /// </summary>
    IEnumerator StartVideoKaraokeFlow(string path)
    {
        var background = ApplicationData.videoPlayerBackground;
        VideoPlayer vp = background.videoPlayer;
        vp.loopPointReached -= OnVideoKaraokeEnded;
        vp.source = VideoSource.Url;
        vp.url = path;
        vp.isLooping = false;
        vp.Prepare();
        float until = Time.time + 5f;
        while (!vp.isPrepared && Time.time < until)
            yield return null;
        if (!vp.isPrepared)
        {
            Debug.LogError("[Video] Can't open " + path);
            ApplicationData.StringInfo.text = ApplicationData.ENGLISH ? "Can't start track" : "Не удалось запустить трек " + path;
            background.initPlayer();
            yield break;
        }

        ShowTrackTitle(path);
        background.ForceUnmute();
        background.FadeIn(LYRICS_PANEL_FADE_SEC, 1f);
        ApplicationData.audioSourceBackground.FadeOut(1f);
        vp.loopPointReached += OnVideoKaraokeEnded;
        vp.Play();
        _vkActive = true;
        isPlaying = true;
    }

    /// <summary>An .lrc file with its audio beside it (the same name, .mp3, .wav, .ogg or .flac).</summary>
    void StartLrcFlow(string lrcPath)
    {
        string audioPath = new[] { ".mp3", ".wav", ".ogg", ".flac" }.Select(e => Path.ChangeExtension(lrcPath, e)).FirstOrDefault(File.Exists);
        if (!File.Exists(lrcPath) || audioPath == null)
        {
            Debug.LogError("[LRC] File or its audio not found: " + lrcPath);
            ApplicationData.StringInfo.text = ApplicationData.ENGLISH ? "Can't start track" : "Не удалось запустить трек " + lrcPath;
            return;
        }
        StartLrcFlow(File.ReadAllText(lrcPath), audioPath);
    }

    /// <summary>LRC lyrics (of an .lrc file, or an MP3's ID3 lyrics) over one audio file.</summary>
    void StartLrcFlow(string lyricsText, string audioPath)
    {
        StartSingleTrack(audioPath);
        karaokeLines = ParseLrcLyrics(lyricsText);
        // The countdown runs up to the first words of these lyrics, not of the previous track.
        _firstWordsAtCs = karaokeLines.Count > 0 ? GetLineFirstSyllableTime(karaokeLines[0]) : 0;
        RebuildDuetStreams();
        UpdateKaraokeMode();
        panelText.GetComponent<CanvasGroup>().alpha = 1f;
        panelLyrics_Duet.GetComponent<CanvasGroup>().alpha = 1f;
    }

    /// <summary>An MP3 without lyrics: the sound alone.</summary>
    void StartAudioOnlyFlow(string audioPath)
    {
        karaokeLines = new List<KaraokeLine>();
        _firstWordsAtCs = 0;
        StartSingleTrack(audioPath);
    }

    /// <summary>
    /// The common start of the LRC and MP3 flows: the title from the file name, the play counted,
    /// one main track, the background turned to the track.
    /// </summary>
    void StartSingleTrack(string audioPath)
    {
        ShowTrackTitle(audioPath);
        SetupTracksUI(1);
        StartCoroutine(LoadAudioClip(File.ReadAllBytes(audioPath), 0, true));
        ApplicationData.audioSourceBackground.FadeOut(1f);
        _mp3Active = true;
        isPlaying = true;
    }

    /// <summary>The URL of the web track being played from its download, for the play log.</summary>
    string _playUrl;

    /// <summary>The title panel of a track that is not a KFN: the file name, the play counted.</summary>
    void ShowTrackTitle(string path)
    {
        OnStartTrackBackground();
        titleKaraoke.text = Path.GetFileNameWithoutExtension(path).Normalize(NormalizationForm.FormC).Replace("=", "-");
        // A downloaded web track is counted under its URL, as the KFN flows count it.
        PlayLogManager.Instance.IncrementPlayCount(titleKaraoke.text, _playUrl ?? path);
        _playUrl = null;
        FadePanelTitle(1f, 0.2f);
        if (ApplicationData.hideTittle)
            FadeOutPanelTitleDelayed(10f, 0.2f);
    }

    /// <summary>
    /// Plays the KFN's video resource as the background, muted (the song's tracks are the sound),
    /// from the SeekTime of its video effect, once the start delay has passed.
    /// </summary>
    void PlayKFNVideoIfExists(KFNLibrary.KFN kfn, string[] lyricsLines)
    {
        var video = kfn.Resources.FirstOrDefault(r => r.FileType == "Video");
        if (video == null)
            return;
        string file = Path.Combine(Application.temporaryCachePath, "kfn-video", Path.GetFileName(video.FileName));
        Directory.CreateDirectory(Path.GetDirectoryName(file));
        File.WriteAllBytes(file, kfn.GetDataFromResource(video));

        // The SeekTime (seconds) that follows the effect's VideoFile line.
        double seek = 0;
        var lines = lyricsLines ?? new string[0];
        int at = Array.FindIndex(lines, l => l.StartsWith("VideoFile=") && l.Substring("VideoFile=".Length) == video.FileName);
        string seekLine = at < 0 ? null : lines.Skip(at).FirstOrDefault(l => l.StartsWith("SeekTime="));
        if (seekLine != null)
            double.TryParse(seekLine.Substring("SeekTime=".Length), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out seek);

        playVideoFromKFN = true;
        _kfnVideoDelayedStartCo = StartCoroutine(PlayKfnVideoDelayed(file, seek));
    }

    IEnumerator PlayKfnVideoDelayed(string file, double seek)
    {
        if (_trackStartDelayCs > 0)
            yield return new WaitForSeconds(_trackStartDelayCs / 100f);
        _kfnVideoDelayedStartCo = null;
        PlayBackgroundVideo(file, seek);
    }

    /// <summary>A video of the track (the KFN's own, a found clip) on the background player, muted and looping.</summary>
    void PlayBackgroundVideo(string path, double seekSeconds)
    {
        VideoPlayer vp = ApplicationData.videoPlayerBackground.videoPlayer;
        vp.source = VideoSource.Url;
        vp.url = path;
        vp.isLooping = true;
        vp.SetDirectAudioMute(0, true);
        vp.Play();
        if (seekSeconds > 0)
            vp.time = seekSeconds;
    }

    /// <summary>Looks up a clip for the title on the clip-search server and shows it as the background video.</summary>
    void StartYandexVideoFireAndForget(string query)
    {
        _ = FindClipAsync(query);
    }

    async Task FindClipAsync(string query)
    {
        string server = StartSettings.ClipServer;
        if (string.IsNullOrEmpty(server))
        {
            Debug.LogWarning("[Clip] No clip-search server is set (--clip-server)");
            return;
        }
        string title = titleKaraoke.text;
        string file = Path.Combine(Application.temporaryCachePath, "clips", "clip-" + (uint)query.GetHashCode() + ".mp4");
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            using (var request = UnityWebRequest.Get(server.TrimEnd('/') + "/search?text=" + UnityWebRequest.EscapeURL(query)))
            {
                request.downloadHandler = new DownloadHandlerFile(file);
                await request.SendWebRequest();
                if (request.result != UnityWebRequest.Result.Success)
                {
                    Debug.LogWarning("[Clip] No clip for '" + query + "': " + request.error);
                    request.downloadHandler.Dispose(); // the refusal's body is no clip: not kept
                    File.Delete(file);
                    return;
                }
            }
            // Shown only while the track it was found for still plays without a video of its own.
            if (!isPlaying || titleKaraoke.text != title || playVideoFromKFN || _vkActive)
                return;
            PlayBackgroundVideo(file, 0);
        }
        catch (Exception ex)
        {
            Debug.LogWarning("[Clip] Search failed: " + ex.Message);
        }
    }

    /// <summary>
    /// The first Sync time of the KFN lyrics is when the first words are sung; words sung within
    /// PRE_SHOW_BEFORE_START_CS of the start get a lead-in: the audio is scheduled that much later,
    /// so that the preview and countdown fit, and song time 0 is the scheduled start.
    /// </summary>
    void PrepareTrackStartDelayFromKfnLyrics(string[] lyricsLines)
    {
        _firstWordsAtCs = 0;
        _trackStartDelayCs = 0;
        _scheduledStartRealtime = _virtualZeroRealtime = -1f;
        _scheduledStartDsp = _virtualZeroDsp = -1d;
        if (lyricsLines == null)
            return;

        int first = int.MaxValue;
        foreach (var line in lyricsLines)
        {
            var m = Regex.Match(line, @"^Sync\d+=(\d+)");
            if (m.Success)
                first = Math.Min(first, int.Parse(m.Groups[1].Value));
        }
        if (first == int.MaxValue)
            return;

        _firstWordsAtCs = first;
        _trackStartDelayCs = Mathf.Max(0, PRE_SHOW_BEFORE_START_CS - first);
        if (_trackStartDelayCs == 0)
            return;
        _scheduledStartRealtime = _virtualZeroRealtime = Time.realtimeSinceStartup + _trackStartDelayCs / 100f;
        _scheduledStartDsp = _virtualZeroDsp = AudioSettings.dspTime + _trackStartDelayCs / 100d;
    }

    // --- Audio tracks ---

    /// <summary>One mute toggle per audio track (on = heard), in ApplicationData.togglesTrackMute.</summary>
    void SetupTracksUI(int trackCount)
    {
        foreach (var old in ApplicationData.togglesTrackMute)
            if (old) Destroy(old.gameObject);
        ApplicationData.togglesTrackMute.Clear();

        for (int i = 0; i < trackCount; i++)
        {
            int index = i;
            var go = new GameObject("TrackToggle" + (i + 1), typeof(RectTransform));
            go.transform.SetParent(tracksContainer, false);
            var label = new GameObject("TrackToggle" + (i + 1) + "Label", typeof(RectTransform));
            label.transform.SetParent(go.transform, false);
            label.AddComponent<TextMeshProUGUI>().text = (ApplicationData.ENGLISH ? "Track " : "Дорожка ") + (i + 1);
            var toggle = go.AddComponent<UnityEngine.UI.Toggle>();
            toggle.isOn = true;
            toggle.onValueChanged.AddListener(on =>
            {
                if (index < _allAudioObjects.Count && _allAudioObjects[index])
                    _allAudioObjects[index].mute = !on;
            });
            ApplicationData.togglesTrackMute.Add(toggle);
        }
    }

    /// <summary>Marks the track's toggle as the main track, the only one marked.</summary>
    void SetTrackUISingle(int index, bool isMain)
    {
        var toggles = ApplicationData.togglesTrackMute;
        for (int i = 0; i < toggles.Count; i++)
        {
            var label = toggles[i] ? toggles[i].GetComponentInChildren<TextMeshProUGUI>(true) : null;
            if (label == null)
                continue;
            string text = (ApplicationData.ENGLISH ? "Track " : "Дорожка ") + (i + 1);
            label.text = i == index && isMain ? text + (ApplicationData.ENGLISH ? " (main)" : " (основная)") : text;
        }
    }

    /// <summary>
    /// Makes a clip of the track's bytes and an AudioSource for it (in _allAudioObjects at the
    /// track's index), muted when its toggle is off, and starts it at the scheduled start; the
    /// main track drives the song time.
    /// </summary>
    IEnumerator LoadAudioClip(byte[] data, int index, bool isMain)
    {
        AudioClip clip = AudioClip.FromBytes("Track" + (index + 1), data, AudioType.UNKNOWN);
        yield return null;
        if (clip.length <= 0f)
            Debug.LogError("[Audio] Track " + (index + 1) + " could not be read");

        var source = gameObject.AddComponent<AudioSource>();
        source.playOnAwake = false;
        source.clip = clip;
        var toggles = ApplicationData.togglesTrackMute;
        source.mute = index < toggles.Count && toggles[index] && !toggles[index].isOn;
        while (_allAudioObjects.Count <= index)
            _allAudioObjects.Add(null);
        _allAudioObjects[index] = source;
        if (isMain)
        {
            _mainAudio = source;
            SetTrackUISingle(index, true);
        }

        if (_scheduledStartDsp > 0)
            source.PlayScheduled(_scheduledStartDsp);
        else
            source.Play();
    }

    static bool StartsWithAscii(byte[] data, int at, string text)
    {
        if (data == null || data.Length < at + text.Length)
            return false;
        for (int i = 0; i < text.Length; i++)
            if (data[at + i] != text[i])
                return false;
        return true;
    }

    /// <summary>An ID3 tag or an MPEG audio frame sync.</summary>
    bool IsMp3File(byte[] data)
    {
        return StartsWithAscii(data, 0, "ID3") || data != null && data.Length >= 2 && data[0] == 0xFF && (data[1] & 0xE0) == 0xE0;
    }

    /// <summary>The ASF header GUID.</summary>
    bool IsWmaFile(byte[] data)
    {
        byte[] asf = { 0x30, 0x26, 0xB2, 0x75, 0x8E, 0x66, 0xCF, 0x11 };
        return data != null && data.Length >= asf.Length && data.Take(asf.Length).SequenceEqual(asf);
    }

    bool IsOggFile(byte[] data)
    {
        return StartsWithAscii(data, 0, "OggS");
    }

    bool IsWavFile(byte[] data)
    {
        return StartsWithAscii(data, 0, "RIFF") && StartsWithAscii(data, 8, "WAVE");
    }

    bool IsFlacFile(byte[] data)
    {
        return StartsWithAscii(data, 0, "fLaC");
    }

    // --- Stop and background ---

    /// <summary>
    /// Pauses the song's tracks and its video; with stop false a paused song plays on (the
    /// Play/Pause toggle).
    /// </summary>
    public void PlayPause(bool stop)
    {
        VideoPlayer vp = ApplicationData.videoPlayerBackground != null ? ApplicationData.videoPlayerBackground.videoPlayer : null;
        bool videoOfTrack = vp != null && (_vkActive || playVideoFromKFN);
        bool pause = stop || _allAudioObjects.Any(a => a && a.isPlaying) || videoOfTrack && vp.isPlaying;
        foreach (var a in _allAudioObjects)
        {
            if (!a) continue;
            if (pause) a.Pause(); else a.UnPause();
        }
        if (videoOfTrack)
        {
            if (pause) vp.Pause(); else vp.Play();
        }
    }

    /// <summary>Clears every lyric text at once: classic, duet and ticker.</summary>
    void HideKaraokeTextImmediate()
    {
        foreach (var t in new[] { tmp1, tmp2, tmp1_Duet, tmp2_Duet })
            if (t) t.text = "";
        if (_tickerRootCg)
            _tickerRootCg.alpha = 0f;
    }

    /// <summary>The karaoke video has ended: the song stops as StopBtn does, and the queue moves on.</summary>
    void OnVideoKaraokeEnded(VideoPlayer vp)
    {
        vp.loopPointReached -= OnVideoKaraokeEnded;
        StopBtn(false, true);
        if (ApplicationData.playPlaylist)
            ApplicationData.playlistController.NextTrack(true);
    }

    /// <summary>From idle to a track: the marquee and logo hide, the title takes the top of the screen.</summary>
    void OnStartTrackBackground()
    {
        marqueeContainer.GetComponent<CanvasGroup>().alpha = 0f;
        logoImage.color = new Color(1f, 1f, 1f, 0f);
        var rt = panelTitle.GetComponent<RectTransform>();
        rt.anchorMin = new Vector2(0.02f, 0.82f);
        rt.anchorMax = new Vector2(0.98f, 0.95f);
        rt.anchoredPosition = Vector2.zero;
    }

    /// <summary>
    /// From a track to idle: a video of the track on the background player (the KFN's own, a found
    /// clip) gives way to the coffee-break videos when they are on.
    /// </summary>
    void OnEndTrackBackground()
    {
        var background = ApplicationData.videoPlayerBackground;
        if (background == null)
            return;
        if (ApplicationData.videoPhoneCoffeeBreakeToggle && ApplicationData.backgroundCoffeeBreakeFiles.Count > 0)
            background.PlayCoffeeBreakeFolder();
        else
            background.videoPlayer.Stop();
        background.initPlayer();
    }

    /// <summary>Key and tempo back to normal: the transposer, the tracks' pitch and their mixer.</summary>
    void ResetToneTempoValues()
    {
        var transposer = FindObjectOfType<AudioTransposer>();
        if (transposer)
        {
            transposer.SetSpeed(1f);
            transposer.SetTranspose(0f);
        }
        foreach (var a in _allAudioObjects)
        {
            if (!a) continue;
            a.pitch = 1f;
            if (a.outputAudioMixerGroup != null)
                VocalizeNativePitchMixer.Reset(a.outputAudioMixerGroup.audioMixer);
        }
    }

    /// <summary>Removes the song's AudioSources and their mute toggles.</summary>
    void ResetAudioObjects()
    {
        foreach (var a in _allAudioObjects)
        {
            if (!a) continue;
            a.Stop();
            Destroy(a);
        }
        _allAudioObjects.Clear();
        _mainAudio = null;
        foreach (var t in ApplicationData.togglesTrackMute)
            if (t) Destroy(t.gameObject);
        ApplicationData.togglesTrackMute.Clear();
    }
}
