/*
 * Loads a track's audio and plays it on the AudioSource of the same GameObject, one preview at a
 * time. Awake puts the instance in ApplicationData and caches the AudioSource, so it must run
 * before any call. PlayFileHelper then cancels any load still running and silences the current
 * clip before it starts PlayFile. PlayFile picks the audio file, loads it with UnityWebRequest as
 * an AudioClip and plays it.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using KFNLibrary;
using UnityEngine;
using UnityEngine.Networking;

/// <summary>
/// Plays a short preview of a track. Reached through ApplicationData.audioPlayerPreListener.
/// </summary>
public class AudioPlayerPreListener : MonoBehaviour
{
    AudioSource audioSource;

    void Awake()
    {
        ApplicationData.audioPlayerPreListener = this;
        audioSource = GetComponent<AudioSource>();
    }

    public void PlayFileHelper(string path)
    {
        // Without this, an earlier load still in flight could finish later and replace this
        // preview's clip.
        StopAllCoroutines();
        audioSource.Stop();
        StartCoroutine(PlayFile(path));
    }

    /// <summary>
    /// The track's audio: the file itself, the mp3 beside a CD+G, or the audio inside a KFN (written
    /// to the cache folder first).
    /// </summary>
    IEnumerator PlayFile(string path)
    {
        string audioPath = path;
        string extension = Path.GetExtension(path).ToLowerInvariant();
        if (extension == ".cdg")
        {
            audioPath = Path.ChangeExtension(path, ".mp3");
        }
        else if (extension == ".kfn")
        {
            try
            {
                KFN kfn = new KFN(path);
                // First throws when no resource has the type Audio; the catch below logs that, as
                // it does a read error, and ends the coroutine without playing.
                KFN.Resource audio = kfn.Resources.First(r => r.FileType == "Audio");
                // Every KFN preview overwrites one cached file, named prelisten plus the
                // resource's extension (for example prelisten.ogg), so the type check below still
                // sees the real format.
                audioPath = Path.Combine(Application.temporaryCachePath, "prelisten" + Path.GetExtension(audio.FileName));
                Directory.CreateDirectory(Application.temporaryCachePath);
                File.WriteAllBytes(audioPath, kfn.GetDataFromResource(audio));
            }
            catch (Exception e)
            {
                Debug.LogError("Pre-listen: no audio in " + path + ": " + e.Message);
                yield break;
            }
        }

        string url = audioPath.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? audioPath : new Uri(Path.GetFullPath(audioPath)).AbsoluteUri;
        AudioType type = audioPath.EndsWith(".ogg", StringComparison.OrdinalIgnoreCase) ? AudioType.OGGVORBIS
            : audioPath.EndsWith(".wav", StringComparison.OrdinalIgnoreCase) ? AudioType.WAV : AudioType.MPEG;
        using (var request = UnityWebRequestMultimedia.GetAudioClip(url, type))
        {
            yield return request.SendWebRequest();
            if (request.result != UnityWebRequest.Result.Success)
            {
                Debug.LogError("Pre-listen: " + audioPath + ": " + request.error);
                yield break;
            }
            audioSource.clip = DownloadHandlerAudioClip.GetContent(request);
        }
        audioSource.Play();
    }
}
