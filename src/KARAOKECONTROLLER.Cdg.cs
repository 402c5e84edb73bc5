using System.Collections;
using System.IO;
using UnityEngine;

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
    /// Plays a .cdg with the .mp3 of the same name beside it: the song's audio (the MP3 flow
    /// without lyrics: title, main track, song end) starts together with cdgOverlay, which paces
    /// its packets on the same clock. StopBtn stops both.
    /// </summary>
    IEnumerator StartCdgFlow(string cdgPath)
    {
        string audioPath = Path.ChangeExtension(cdgPath, ".mp3");
        if (!File.Exists(cdgPath) || !File.Exists(audioPath))
        {
            Debug.LogError("[CDG] File not found: " + (File.Exists(cdgPath) ? audioPath : cdgPath));
            ApplicationData.StringInfo.text = (ApplicationData.ENGLISH ? "Can't start track " : "Не удалось запустить трек ") + cdgPath;
            yield break;
        }

        StartAudioOnlyFlow(audioPath);
        cdgOverlay.LoadCDGData(File.ReadAllBytes(cdgPath));
        _cdgActive = true;
    }
}
