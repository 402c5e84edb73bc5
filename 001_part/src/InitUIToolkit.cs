using System;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Owns the UI Toolkit document of the library screen: the collection table, the shared queue and
/// orders list, the search field, the tab buttons and the progress bar. Other components reach it
/// through Instance, so it must be ready before their Start.
/// </summary>
public class InitUIToolkit : MonoBehaviour
{
    public static InitUIToolkit Instance;

    public VisualElement root;
    public TextField searchField;
    public ListView collectionList;
    public ListView playlistList;
    public Button playlistOrderBtn;
    public Button playlistPlaylistBtn;
    public ProgressBar progressBar;

    void Awake()
    {
        Instance = this;
        // A scene that already handed the document over keeps it.
        if (root == null)
            BuildDocument();
    }

    void BuildDocument()
    {
        throw new NotImplementedException("issue 4");
    }

    /// <summary>
    /// Rebuilds the collection tabs from ApplicationData.globalKaraokeLists.
    /// </summary>
    public void UpdateViewFromExternalCollections()
    {
        throw new NotImplementedException("issue 4");
    }
}
