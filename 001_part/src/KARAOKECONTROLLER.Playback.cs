using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;
using TMPro;
using UnityEngine;
using UnityEngine.Video;

/// <summary>
/// Playback: the panels of the player screen, the playback state, the per-type flows, the audio
/// tracks, stop and fade, the background between songs (issue 7).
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

    private Coroutine _kfnVideoDelayedStartCo;
    private Coroutine panelTitleFadeCoroutine;
    private Coroutine panelTitleFadeCoroutineDelay;

    private VocalRemoverService VocalRemoverService;

    /// <summary>Fade time of the lyrics panel and the background sound, in seconds.</summary>
    private const float LYRICS_PANEL_FADE_SEC = 0.5f;

    // --- Entry ---

    /// <summary>Plays a file of any supported type; url is the web address it came from, if any.</summary>
    public void StartKFN(string path, string url = null)
    {
        PlayKaraokeFile(path, url);
    }

    /// <summary>
    /// Fades every track out and stops (FadeOutAllAndStop_Coroutine); completes when it is done.
    /// </summary>
    public Task FadeOutAllAndStopAsync(bool button, bool nextTrack)
    {
        var done = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        StartCoroutine(FadeOutAllAndStop_Coroutine(button, nextTrack, () => done.TrySetResult(true)));
        return done.Task;
    }

    // --- Per-type flows ---

    IEnumerator StartVideoKaraokeFlow(string path)
    {
        throw new NotImplementedException("issue 7");
    }

    void StartLrcFlow(string lrcPath)
    {
        throw new NotImplementedException("issue 7");
    }

    void StartLrcFlow(string lyricsText, string audioPath)
    {
        throw new NotImplementedException("issue 7");
    }

    void StartAudioOnlyFlow(string audioPath)
    {
        throw new NotImplementedException("issue 7");
    }

    void PlayKFNVideoIfExists(KFNLibrary.KFN kfn, string[] lyricsLines)
    {
        throw new NotImplementedException("issue 7");
    }

    void StartYandexVideoFireAndForget(string query)
    {
        throw new NotImplementedException("issue 7");
    }

    /// <summary>Decides the start delay and the first-words time from the KFN lyric lines.</summary>
    void PrepareTrackStartDelayFromKfnLyrics(string[] lyricsLines)
    {
        throw new NotImplementedException("issue 7");
    }

    // --- Audio tracks ---

    void SetupTracksUI(int trackCount)
    {
        throw new NotImplementedException("issue 7");
    }

    void SetTrackUISingle(int index, bool isMain)
    {
        throw new NotImplementedException("issue 7");
    }

    IEnumerator LoadAudioClip(byte[] data, int index, bool isMain)
    {
        throw new NotImplementedException("issue 7");
    }

    bool IsMp3File(byte[] data)
    {
        throw new NotImplementedException("issue 7");
    }

    bool IsWmaFile(byte[] data)
    {
        throw new NotImplementedException("issue 7");
    }

    bool IsOggFile(byte[] data)
    {
        throw new NotImplementedException("issue 7");
    }

    bool IsWavFile(byte[] data)
    {
        throw new NotImplementedException("issue 7");
    }

    bool IsFlacFile(byte[] data)
    {
        throw new NotImplementedException("issue 7");
    }

    // --- Stop and background ---

    public void PlayPause(bool stop)
    {
        throw new NotImplementedException("issue 7");
    }

    void HideKaraokeTextImmediate()
    {
        throw new NotImplementedException("issue 7");
    }

    void OnVideoKaraokeEnded(VideoPlayer vp)
    {
        throw new NotImplementedException("issue 7");
    }

    void OnStartTrackBackground()
    {
        throw new NotImplementedException("issue 7");
    }

    void OnEndTrackBackground()
    {
        throw new NotImplementedException("issue 7");
    }

    void ResetToneTempoValues()
    {
        throw new NotImplementedException("issue 7");
    }

    void ResetAudioObjects()
    {
        throw new NotImplementedException("issue 7");
    }
}
