using System;
using UnityEngine;

/// <summary>
/// Plays a short preview of a track. Reached through ApplicationData.audioPlayerPreListener.
/// </summary>
public class AudioPlayerPreListener : MonoBehaviour
{
    public void PlayFileHelper(string path)
    {
        throw new NotImplementedException("issue 5");
    }
}
