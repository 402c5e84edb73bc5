using System;
using UnityEngine;

/// <summary>
/// The background music player between songs ("coffee break"): plays a folder of music and fades
/// out while a song plays. Reached through ApplicationData.audioSourceBackground.
/// </summary>
public class AudioSourceBackground : MonoBehaviour
{
    public void FadeOut(float seconds)
    {
        throw new NotImplementedException("issue 7");
    }

    public void FadeIn(float seconds, float targetVolume)
    {
        throw new NotImplementedException("issue 7");
    }

    public void ForceMute()
    {
        throw new NotImplementedException("issue 7");
    }

    public void WaitAndUnmuteIfNotPlaying()
    {
        throw new NotImplementedException("issue 7");
    }

    public void NextTrack()
    {
        throw new NotImplementedException("issue 7");
    }
}
