using UnityEngine;
using TMPro;

/// <summary>
/// The context menu prefab of a collection row and of an order row: a title over a column of
/// buttons, one of which adds the track to the favourites or removes it.
/// </summary>
public class PrefabContextMenu : MonoBehaviour
{
    [SerializeField] TextMeshProUGUI title;
    [SerializeField] TextMeshProUGUI favouriteLabel;

    public void SetTitle(string title)
    {
        if (this.title != null)
            this.title.text = title;
    }

    /// <summary>
    /// The favourite button offers removal when the track is a favourite, addition otherwise.
    /// </summary>
    public void FavChange(bool isFav)
    {
        if (favouriteLabel == null) return;
        if (ApplicationData.ENGLISH)
            favouriteLabel.text = isFav ? "Remove from favourites" : "Add to favourites";
        else
            favouriteLabel.text = isFav ? "Удалить из избранного" : "Добавить в избранное";
    }
}
