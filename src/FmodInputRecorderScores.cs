using UnityEngine;

/// <summary>
/// Records the selected microphone input for scoring. Reached through
/// ApplicationData.fmodInputRecorderScores.
/// </summary>
public class FmodInputRecorderScores : MonoBehaviour
{
    public bool _isRecording;
    /// <summary>The input device; the first one when unset.</summary>
    public string selectedInput;

    void Awake()
    {
        ApplicationData.fmodInputRecorderScores = this;
    }

    /// <summary>Starts recording the selected input (a minute, looping), unless it already records.</summary>
    public void StartRecordingSelectedInput()
    {
        if (_isRecording)
            return;
        _isRecording = Microphone.Start(selectedInput, true, 60, 44100) != null;
    }

    public void SafeStopRecordingAndRelease()
    {
        if (_isRecording)
            Microphone.End(selectedInput);
        _isRecording = false;
    }
}
