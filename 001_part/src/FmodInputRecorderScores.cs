using System;
using UnityEngine;

/// <summary>
/// Records the selected microphone input for scoring. Reached through
/// ApplicationData.fmodInputRecorderScores.
/// </summary>
public class FmodInputRecorderScores : MonoBehaviour
{
    public bool _isRecording;

    public void StartRecordingSelectedInput()
    {
        throw new NotImplementedException("issue 7");
    }

    public void SafeStopRecordingAndRelease()
    {
        throw new NotImplementedException("issue 7");
    }
}
