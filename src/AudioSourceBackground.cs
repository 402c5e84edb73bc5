using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

/// <summary>
/// The background music player between songs ("coffee break"): plays a folder of music and fades
/// out while a song plays. Reached through ApplicationData.audioSourceBackground.
/// </summary>
[RequireComponent(typeof(AudioSource))]
public class AudioSourceBackground : MonoBehaviour
{
    private AudioSource audioSource;
    private List<string> files = new List<string>();
    private int current = -1;
    private Coroutine fadeCo;

    void Awake()
    {
        ApplicationData.audioSourceBackground = this;
        audioSource = GetComponent<AudioSource>();
        audioSource.playOnAwake = false;
        audioSource.loop = false;
    }

    void Start()
    {
        string folder = Path.Combine(Application.persistentDataPath, "Music");
        if (Directory.Exists(folder))
            files = Directory.GetFiles(folder)
                .Where(f => new[] { ".mp3", ".wav", ".ogg", ".flac" }.Contains(Path.GetExtension(f).ToLowerInvariant()))
                .OrderBy(f => f).ToList();
        if (ApplicationData.audioPhoneCoffeeBreakeToggle)
        {
            audioSource.volume = 0.8f;
            NextTrack();
        }
    }

    void Update()
    {
        // One piece of music after another while the music is on and not faded out.
        if (current >= 0 && audioSource.volume > 0f && audioSource.clip.length > 0f && !audioSource.isPlaying)
            NextTrack();
    }

    public void FadeOut(float seconds)
    {
        Fade(seconds, 0f);
    }

    /// <summary>Fades in to targetVolume, from where the music was (or the first piece).</summary>
    public void FadeIn(float seconds, float targetVolume)
    {
        if (current < 0)
            NextTrack();
        else if (!audioSource.isPlaying)
            audioSource.UnPause();
        Fade(seconds, targetVolume);
    }

    public void ForceMute()
    {
        if (fadeCo != null) StopCoroutine(fadeCo);
        fadeCo = null;
        audioSource.volume = 0f;
        audioSource.Pause();
    }

    /// <summary>After a moment, when no song has started meanwhile, the music comes back.</summary>
    public void WaitAndUnmuteIfNotPlaying()
    {
        StartCoroutine(WaitAndUnmute());
    }

    private IEnumerator WaitAndUnmute()
    {
        yield return new WaitForSeconds(1f);
        if (ApplicationData.KARAOKECONTROLLER == null || !ApplicationData.KARAOKECONTROLLER.isPlaying)
            FadeIn(1f, 0.8f);
    }

    /// <summary>The next piece of the folder (after the last, the first).</summary>
    public void NextTrack()
    {
        if (files.Count == 0)
            return;
        current = (current + 1) % files.Count;
        audioSource.clip = AudioClip.FromBytes(Path.GetFileName(files[current]), File.ReadAllBytes(files[current]), AudioType.UNKNOWN);
        audioSource.Play();
    }

    private void Fade(float seconds, float target)
    {
        if (fadeCo != null) StopCoroutine(fadeCo);
        fadeCo = StartCoroutine(FadeTo(seconds, target));
    }

    private IEnumerator FadeTo(float seconds, float target)
    {
        float from = audioSource.volume;
        for (float t = 0f; t < seconds; t += Time.unscaledDeltaTime)
        {
            audioSource.volume = Mathf.Lerp(from, target, t / seconds);
            yield return null;
        }
        audioSource.volume = target;
        if (target <= 0f)
            audioSource.Pause();
        fadeCo = null;
    }
}
