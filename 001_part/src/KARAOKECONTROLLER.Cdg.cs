using System;
using System.Collections;
using System.IO;
using UnityEngine;
using UnityEngine.Networking;

/// <summary>
/// CD+G karaoke: a .cdg with its audio, drawn by the scene's CDGPlayer.
/// </summary>
public partial class KARAOKECONTROLLER : MonoBehaviour
{
    /// <summary>The scene's CD+G decoder and display.</summary>
    public CDGPlayer cdgOverlay;

    /// <summary>A .cdg is playing.</summary>
    private bool _cdgActive;

    /// <summary>
    /// Plays a .cdg with the .mp3 of the same name beside it: the song's audio starts together
    /// with cdgOverlay, which paces its packets on the same clock. StopBtn stops both.
    /// </summary>
    IEnumerator StartCdgFlow(string cdgPath)
    {
        string audioPath = Path.ChangeExtension(cdgPath, ".mp3");
        if (!File.Exists(cdgPath) || !File.Exists(audioPath))
        {
            Debug.LogError("[CDG] File not found: " + (File.Exists(cdgPath) ? audioPath : cdgPath));
            yield break;
        }

        AudioClip clip;
        using (var request = UnityWebRequestMultimedia.GetAudioClip(new Uri(audioPath).AbsoluteUri, AudioType.MPEG))
        {
            yield return request.SendWebRequest();
            clip = request.result == UnityWebRequest.Result.Success ? DownloadHandlerAudioClip.GetContent(request) : null;
        }
        if (clip == null)
        {
            Debug.LogError("[CDG] Audio could not be loaded: " + audioPath);
            yield break;
        }

        // One track, kept with the song's tracks so that stop and fade reach it.
        var audio = gameObject.AddComponent<AudioSource>();
        audio.clip = clip;
        _allAudioObjects.Add(audio);

        cdgOverlay.LoadCDGData(File.ReadAllBytes(cdgPath));
        audio.Play();
        _cdgActive = true;
        isPlaying = true;
    }
}
