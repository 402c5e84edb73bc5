using System;
using UnityEngine;

/// <summary>
/// Actions of the collection's row menu that go through the player (issue 5).
/// </summary>
public partial class KARAOKECONTROLLER : MonoBehaviour
{
    /// <summary>Opens the lyrics editor for the track.</summary>
    public void OpenEditorKaraoke(string path)
    {
        throw new NotImplementedException("issue 5");
    }

    /// <summary>Adds the track to the favourites, or removes it.</summary>
    public void FavouriteLogic(string path)
    {
        throw new NotImplementedException("issue 5");
    }
}
