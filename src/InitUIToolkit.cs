using System;
using SQL;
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
    /// <summary>The collection tabs: "Tracks", "Favourites", then one per external collection.</summary>
    VisualElement tabs;

    void Awake()
    {
        Instance = this;
        BuildDocument();
    }

    /// <summary>
    /// Tabs and search field on top; below them the collection pane (CollectionController inserts
    /// the table header before collection-list) beside the queue/orders pane; the progress bar at
    /// the bottom. Each element has a stable name.
    /// </summary>
    void BuildDocument()
    {
        UIDocument document = GetComponent<UIDocument>();
        if (document == null)
            document = gameObject.AddComponent<UIDocument>();
        root = document.rootVisualElement;

        tabs = new VisualElement { name = "collection-tabs" };
        tabs.style.flexDirection = FlexDirection.Row;
        root.Add(tabs);
        searchField = new TextField { name = "search-field" };
        root.Add(searchField);

        VisualElement body = new VisualElement { name = "body" };
        body.style.flexDirection = FlexDirection.Row;
        body.style.flexGrow = 1;
        root.Add(body);
        VisualElement collectionPane = new VisualElement { name = "collection-pane" };
        collectionPane.style.width = Length.Percent(70);
        body.Add(collectionPane);
        collectionList = new ListView { name = "collection-list" };
        collectionList.style.flexGrow = 1;
        collectionPane.Add(collectionList);

        VisualElement playlistPane = new VisualElement { name = "playlist-pane" };
        playlistPane.style.width = Length.Percent(30);
        body.Add(playlistPane);
        VisualElement playlistButtons = new VisualElement { name = "playlist-buttons" };
        playlistButtons.style.flexDirection = FlexDirection.Row;
        playlistPane.Add(playlistButtons);
        playlistPlaylistBtn = new Button(() => ApplicationData.collectionController?.ShowPlaylist())
        {
            name = "queue-button",
            text = ApplicationData.ENGLISH ? "Queue" : "Очередь"
        };
        playlistButtons.Add(playlistPlaylistBtn);
        playlistOrderBtn = new Button(() => ApplicationData.collectionController?.ShowOrder())
        {
            name = "orders-button",
            text = ApplicationData.ENGLISH ? "Orders" : "Заказы"
        };
        playlistButtons.Add(playlistOrderBtn);
        playlistList = new ListView { name = "playlist-list" };
        playlistList.style.flexGrow = 1;
        playlistPane.Add(playlistList);

        progressBar = new ProgressBar { name = "progress-bar" };
        root.Add(progressBar);
        UpdateViewFromExternalCollections();
    }

    /// <summary>
    /// Rebuilds the collection tabs from ApplicationData.globalKaraokeLists.
    /// </summary>
    public void UpdateViewFromExternalCollections()
    {
        tabs.Clear();
        AddTab("Tracks", ApplicationData.ENGLISH ? "Tracks" : "Треки", () => ApplicationData.collectionController?.LoadLocalCollection());
        AddTab("Favourites", ApplicationData.ENGLISH ? "Favourites" : "Избранное", () => ApplicationData.collectionController?.LoadFavouriteCollection());
        foreach (Playlist playlist in ApplicationData.globalKaraokeLists)
        {
            if (playlist?.playlistInfo == null) continue;
            string name = playlist.playlistInfo.Name;
            AddTab(name, name, () => ApplicationData.collectionController?.UpdateViewFromExternalCollections(name));
        }
    }

    /// <summary>A tab button named "tab-" + the collection's name.</summary>
    void AddTab(string collectionName, string text, Action onClick)
    {
        tabs.Add(new Button(onClick) { name = "tab-" + collectionName, text = text });
    }
}
