using System;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Actions of the collection's row menu that go through the player.
/// </summary>
public partial class KARAOKECONTROLLER : MonoBehaviour
{
    /// <summary>Opens the lyrics editor for the track.</summary>
    public void OpenEditorKaraoke(string path)
    {
        ApplicationData.collectionController.OpenKaraokeEditor(path);
    }

    /// <summary>Adds the track to the favourites, or removes it.</summary>
    public void FavouriteLogic(string path)
    {
        // The menu hands over the path only: the collection row of that path holds the name and
        // the star that AddTrackToFavourite needs.
        CollectionController collection = ApplicationData.collectionController;
        VisualElement row = collection._listViewCollection.Query<VisualElement>(className: "playlist-item")
            .Where(e => e.userData is ValueTuple<string, string, int, string> data && data.Item1 == path).First();
        if (row != null)
            collection.AddTrackToFavourite(((ValueTuple<string, string, int, string>)row.userData).Item2, path, row);
    }
}
