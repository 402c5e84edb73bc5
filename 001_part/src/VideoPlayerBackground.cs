using System;
using UnityEngine;
using UnityEngine.Video;

/// <summary>
/// The background video between songs (a folder of clips), whose VideoPlayer also plays MP4
/// karaoke and a KFN's own video. Reached through ApplicationData.videoPlayerBackground.
/// </summary>
public class VideoPlayerBackground : MonoBehaviour
{
    public VideoPlayer videoPlayer;

    public void PlayCoffeeBreakeFolder()
    {
        throw new NotImplementedException("issue 7");
    }

    public void ForceUnmute()
    {
        throw new NotImplementedException("issue 7");
    }

    /// <summary>Fades the video's sound in to targetVolume.</summary>
    public void FadeIn(float seconds, float targetVolume)
    {
        throw new NotImplementedException("issue 7");
    }

    public void initPlayer()
    {
        throw new NotImplementedException("issue 7");
    }
}
