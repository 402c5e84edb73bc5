using System;
using UnityEngine;

/// <summary>
/// Plays the queue: NextTrack moves on to the next queue entry while a playlist runs.
/// Reached through ApplicationData.playlistController.
/// </summary>
public class PlaylistController : MonoBehaviour
{
    public void NextTrack(bool play)
    {
        throw new NotImplementedException("issue 7");
    }
}
