using System.Collections;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.Video;

/// <summary>
/// The background video between songs (a folder of clips), whose VideoPlayer also plays MP4
/// karaoke and a KFN's own video. Reached through ApplicationData.videoPlayerBackground.
/// </summary>
public class VideoPlayerBackground : MonoBehaviour
{
    public VideoPlayer videoPlayer;

    private int current = -1;
    private Coroutine fadeCo;

    void Awake()
    {
        ApplicationData.videoPlayerBackground = this;
        initPlayer();
        videoPlayer.loopPointReached += OnClipEnded;
    }

    void Start()
    {
        ListCoffeeBreakeFolder();
        if (ApplicationData.videoPhoneCoffeeBreakeToggle && ApplicationData.backgroundCoffeeBreakeFiles.Count > 0)
            PlayCoffeeBreakeFolder();
    }

    /// <summary>The coffee-break clips: the videos of the folder the settings keep.</summary>
    public void ListCoffeeBreakeFolder()
    {
        string folder = ApplicationData.videoPhoneCoffeeBreakeFolder;
        if (folder != null && Directory.Exists(folder))
            ApplicationData.backgroundCoffeeBreakeFiles = Directory.GetFiles(folder)
                .Where(f => new[] { ".mp4", ".m4v", ".mov", ".webm" }.Contains(Path.GetExtension(f).ToLowerInvariant()))
                .OrderBy(f => f).ToList();
    }

    /// <summary>The coffee-break clips one after another; nothing changes while one already plays.</summary>
    public void PlayCoffeeBreakeFolder()
    {
        var files = ApplicationData.backgroundCoffeeBreakeFiles;
        if (files.Count == 0 || videoPlayer.isPlaying && files.Contains(videoPlayer.url))
            return;
        current = (current + 1) % files.Count;
        videoPlayer.source = VideoSource.Url;
        videoPlayer.url = files[current];
        videoPlayer.isLooping = files.Count == 1;
        videoPlayer.Play();
    }

    private void OnClipEnded(VideoPlayer vp)
    {
        var files = ApplicationData.backgroundCoffeeBreakeFiles;
        if (files.Count > 1 && files.Contains(vp.url))
            PlayCoffeeBreakeFolder();
    }

    public void ForceUnmute()
    {
        videoPlayer.SetDirectAudioMute(0, false);
    }

    /// <summary>Fades the video's sound in to targetVolume.</summary>
    public void FadeIn(float seconds, float targetVolume)
    {
        if (fadeCo != null) StopCoroutine(fadeCo);
        fadeCo = StartCoroutine(FadeTo(seconds, targetVolume));
    }

    private IEnumerator FadeTo(float seconds, float target)
    {
        for (float t = 0f; t < seconds; t += Time.unscaledDeltaTime)
        {
            videoPlayer.SetDirectAudioVolume(0, Mathf.Lerp(0f, target, t / seconds));
            yield return null;
        }
        videoPlayer.SetDirectAudioVolume(0, target);
        fadeCo = null;
    }

    /// <summary>The player's idle settings: no autoplay, its sound heard only when the background-video sound is on.</summary>
    public void initPlayer()
    {
        videoPlayer.playOnAwake = false;
        videoPlayer.audioOutputMode = VideoAudioOutputMode.Direct;
        videoPlayer.aspectRatio = VideoAspectRatio.FitOutside;
        videoPlayer.SetDirectAudioMute(0, !ApplicationData.videoPhoneAudioToggle);
    }
}
