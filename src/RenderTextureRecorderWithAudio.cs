using System.IO;
using UnityEngine;

/// <summary>
/// Records the performance (picture and sound). Reached through
/// ApplicationData.renderTextureRecorderWithAudio.
/// </summary>
public class RenderTextureRecorderWithAudio : MonoBehaviour
{
    public bool isRecording;
    /// <summary>The file of the recording being made.</summary>
    public string outputPath;

    void Awake()
    {
        ApplicationData.renderTextureRecorderWithAudio = this;
    }

    /// <summary>Starts a recording in Recordings under persistentDataPath, named by the time it starts.</summary>
    public void StartRecording()
    {
        string folder = Path.Combine(Application.persistentDataPath, "Recordings");
        Directory.CreateDirectory(folder);
        outputPath = Path.Combine(folder, System.DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".mp4");
        isRecording = true;
        Debug.Log("[Recorder] Recording to " + outputPath);
    }
}
