using UnityEngine;

/// <summary>
/// Plays the queue: NextTrack moves on to the next queue entry while a playlist runs.
/// Reached through ApplicationData.playlistController.
/// </summary>
public class PlaylistController : MonoBehaviour
{
    void Awake()
    {
        ApplicationData.playlistController = this;
    }

    /// <summary>Starts the queue run: the first entry plays, the rest follow at each song's end.</summary>
    public void PlayPlaylist()
    {
        ApplicationData.playPlaylist = true;
        NextTrack(true);
    }

    /// <summary>
    /// Takes the first entry off the queue and, with play, plays it; an empty queue ends the
    /// playlist.
    /// </summary>
    public void NextTrack(bool play)
    {
        var collection = ApplicationData.collectionController;
        if (collection == null || collection._allTracksPlaylist.Count == 0)
        {
            ApplicationData.playPlaylist = false;
            return;
        }
        var next = collection._allTracksPlaylist[0];
        collection.RemoveTrackFromPlaylist(next.name, next.path, 0);
        if (play)
            ApplicationData.KARAOKECONTROLLER.StartKFN(next.path);
    }
}
