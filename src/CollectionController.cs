/*
 * Runs the collection table and the playlist/order list of a karaoke UI built on UI Toolkit
 * ListViews, backed by tables that PlaylistStatic and PlaylistsInfo read and write. Start creates
 * and registers the "Tracks" and "Favourites" tables and loads them into in-memory Playlist
 * objects. It then adds every other stored collection to ApplicationData.globalKaraokeLists.
 * Switching views sets _currentCollection and calls LoadCollectionNonBlockingAsync, which either
 * binds the list directly, hands off to search, or sorts a copy on the thread pool; version
 * counters let a newer load or search drop an older result. Edits such as favouriting, folder
 * import, duplicate cleanup, drag-drop and clearing change the table and the in-memory list, then
 * mark the lookup caches dirty.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Cysharp.Threading.Tasks;
using Mono.Data.Sqlite;
using SQL;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UIElements;

public partial class CollectionController : MonoBehaviour
{
    /// <summary>
    /// SQLite connection string, built in Start from Application.dataPath and the Database.db file
    /// name.
    /// </summary>
    private string connectionPath;
    public ListView _listViewCollection;
    public ListView _listViewPlaylist;
    TextField _searchField;
    VisualElement _root;
    /// <summary>
    /// The Playlist the collection table is showing. Refreshes, sorting, folder import, drag-drop
    /// into the collection and clearing all act on it, and it is compared by reference with
    /// _allTracksFavourite to tell whether favourites are on screen.
    /// </summary>
    public Playlist _currentCollection;
    public GameObject gameObjectUIDOC;
    /// <summary>
    /// In-memory copies of the "Tracks" and "Favourites" tables, both filled in Start.
    /// </summary>
    public Playlist _allTracksCollection;
    public Playlist _allTracksFavourite;

    private const string CollectionColumnPrefsPrefix = "CollectionTable.ColumnWidth.";
    private const float CollectionColumnMinWidth = 40f;
    private VisualElement _collectionTableHeader;
    /// <summary>
    /// None means unsorted; LoadCollectionNonBlockingAsync then binds the playlist's own list
    /// instead of a sorted copy.
    /// </summary>
    private CollectionSortColumn _collectionSortColumn = CollectionSortColumn.None;
    private bool _isCollectionColumnResizing;
    private CollectionSortColumn _resizingCollectionColumn = CollectionSortColumn.None;
    private float _resizeStartMouseX;
    private float _resizeStartColumnWidth;
    private float _suppressHeaderClickUntil;
    [Header("Collection table")]
    [SerializeField] Texture2D collectionColumnResizeCursor;
    [SerializeField] Texture2D collectionWaitCursor;
    [SerializeField] Texture2D collectionForbiddenCursor;

    /// <summary>
    /// Row height used with FixedHeight virtualization, so every collection row is 24 units tall.
    /// </summary>
    private const float CollectionRowFixedHeight = 24f;
    private const float CollectionTableMarginTop = 0f;
    private const float CollectionTableMarginRight = 5f;
    private const float CollectionTableMarginBottom = 5f;
    private const float CollectionTableMarginLeft = 5f;
    private const float CollectionTablePaddingTop = 0f;
    private const float CollectionTablePaddingRight = 4f;
    private const float CollectionTablePaddingBottom = 4f;
    private const float CollectionTablePaddingLeft = 0f;
    private const float CollectionTableBorderWidth = 1f;
    private const float CollectionColumnDividerWidth = 1f;
    /// <summary>
    /// Bumped for each search request; a debounced or running search whose captured number no
    /// longer matches is stale.
    /// </summary>
    private int _collectionSearchVersion;
    /// <summary>
    /// Bumped by each LoadCollectionNonBlockingAsync call, so a sort that finishes after a newer
    /// load began is discarded.
    /// </summary>
    private int _collectionOperationVersion;
    private int _collectionInfoActionVersion;
    private string _collectionInfoActionStartedText;
    /// <summary>
    /// With _collectionFilterOperationVersion, lets the finally block in
    /// LoadCollectionNonBlockingAsync tell whether the operation it began is still current and
    /// still marked running.
    /// </summary>
    private bool _isCollectionFilterOperationRunning;
    private int _collectionFilterOperationVersion;
    private int _collectionFilterBusyCursorVersion;
    private bool _isPointerOverCollectionSortHeader;

    /// <summary>
    /// The playlist and order views share _listViewPlaylist, so initializing one clears the other's
    /// flag and the next switch back reassigns makeItem and bindItem.
    /// </summary>
    private bool _isListViewCollectionInitialized;
    private bool _isListViewPlaylistInitialized;
    private bool _isListViewOrderInitialized;
    private (string title, int index)? _lastClickedData;
    bool isDownloading;
    public bool downloadCompleted ;

    [SerializeField] GameObject _dragGhostPrefab;
    private GameObject _currentDragGhost;
    private TextMeshProUGUI[] _dragGhostTexts;
    private VisualElement _draggedItem;
    private bool _isDragging;
    private Vector2 _dragStartPos;
    private VisualElement _playlistDraggedItem;
    private bool _isPlaylistReorderDragging;
    private Vector2 _playlistDragStartPos;
    public GameObject contextMenuPrefab;
    public Transform dialogTransform;
    [SerializeField] GameObject playlistItemContextMenuPrefab;
    private const float DoubleClickTime = 0.3f;
    private float _lastClickTime;
    [SerializeField] GameObject dialogPrefab;
    [SerializeField] GameObject settingsGameObject;
    [SerializeField] GameObject prefabFormAddExt;
    private bool _downloadQueueRunning;
    private UnityWebRequest _activeRequest;
    private bool _isUpdatingAllPlaylists;

    /// <summary>
    /// Toggles a track's favourite state. The current state is read from the "fav" class on the
    /// row's favourite label, the "Favourites" table is changed first, and then the in-memory list,
    /// the path set and the star label follow.
    /// </summary>
    public async void AddTrackToFavourite(string name, string path, VisualElement item)
    {
        if (item == null || string.IsNullOrEmpty(path)) return;
        if(path.Contains("http://")||path.Contains("https://"))
        {
            ShowErrorDialog(ApplicationData.ENGLISH ? "Error!" : "Ошибка!", 
                ApplicationData.ENGLISH ? "You can only add a local/downloaded track to your favorites." : "Добавить в избранное можно только локальный/скачанный трек");
            return;
        }
        string created = "";
        // The created value comes from the row's userData when it is a (string, string, int,
        // string) tuple; any other userData leaves it empty.
        if (item.userData is ValueTuple<string, string, int, string> data)
        {
            created = data.Item4;
        }
        if (item.Q<Label>("favourite-label").ClassListContains("fav"))
        {
            await PlaylistStatic.DeleteTrack("Favourites", path);
            // RemoveAll drops every entry with this path, so duplicates in the in-memory list go
            // too.
            _allTracksFavourite.list.RemoveAll(t => t.Item2 == path);
            _favouritePathSet.Remove(path);
            // When the favourites view is showing, the row disappears from it too. The view is
            // reloaded, as it may show a sorted or searched copy of the list.
            if(_currentCollection == _allTracksFavourite)
            {
                _currentCollection.list.RemoveAll(t => t.Item2 == path);
                RefreshListViewCollectionContent();
            }
            item.Q<Label>("favourite-label").text = "☆";
            item.Q<Label>("favourite-label").RemoveFromClassList("fav");
            
        }
        else
        {
            await PlaylistStatic.AddTracks("Favourites", path);
            // The in-memory add is skipped when the path is already listed, but AddTracks on the
            // table above runs either way.
            if(!_allTracksFavourite.list.Any(t => t.Item2 == path))
                _allTracksFavourite.list.Add((name, path, created));
            _favouritePathSet.Add(path);
            if(_currentCollection == _allTracksFavourite)
            {
                if(!_currentCollection.list.Any(t => t.Item2 == path))
                    _currentCollection.list.Add((name, path, created));
                RefreshListViewCollectionContent();
            }
            item.Q<Label>("favourite-label").text = "★";
            item.Q<Label>("favourite-label").AddToClassList("fav");
        }
        // Rebinds the rows on screen after the change.
        _listViewCollection.RefreshItems();
    }

    public void LoadLocalCollection()
    {
        // The true argument marks a tab switch, which may reset sorting and shows the loaded count
        // in the status line.
        LoadCollectionNonBlockingAsync(_allTracksCollection, true).Forget();
    }
    /// <summary>
    /// Finds the global collection by name and loads the first match. An unknown name does nothing.
    /// </summary>
    public void UpdateViewFromExternalCollections(string nameCollection)
    {
        foreach (Playlist collection in ApplicationData.globalKaraokeLists)
        {
            if(collection.playlistInfo.Name == nameCollection)
            {
                Debug.Log("Переключаюсь на коллекцию: " + nameCollection);
                LoadCollectionNonBlockingAsync(collection, true).Forget();
                return;
            }   
        }
    }

    public void LoadFavouriteCollection()
    {
        LoadCollectionNonBlockingAsync(_allTracksFavourite, true).Forget();
    }

    /// <summary>
    /// Shows a playlist in the collection table. The version is bumped and _currentCollection set
    /// before any await, so a later call always wins. The list is then either handed to search,
    /// bound as is, or sorted as a copy off the main thread.
    /// </summary>
    private async UniTask LoadCollectionNonBlockingAsync(Playlist playlist, bool resetSortFilterOnTabSwitch = false)
    {
        if (playlist == null || _listViewCollection == null) return;
        int operationVersion = ++_collectionOperationVersion;
        _currentCollection = playlist;
        // Only the sort is reset, and only on a tab switch with ApplicationData.resetFilter set;
        // the search text is kept.
        if(resetSortFilterOnTabSwitch && ApplicationData.resetFilter)
        {
            _collectionSortColumn = CollectionSortColumn.None;
            _collectionSortAscending = true;
        }
        UpdateCollectionHeaderTitles();

        string query = _searchField != null ? _searchField.value : "";
        // A non-blank search text hands the whole load to SearchTracksAsync. Bumping the search
        // version also makes any pending debounced search from OnSearchFieldChanged stale.
        if (!string.IsNullOrWhiteSpace(query))
        {
            int searchVersion = ++_collectionSearchVersion;
            await SearchTracksAsync(query, searchVersion, playlist);
            return;
        }

        List<(string name, string path, string created)> source = playlist.list;
        if (source == null)
        {
            _listViewCollection.itemsSource = null;
            _listViewCollection.Rebuild();
            return;
        }
        // With no sort or at most one item the ListView shows the playlist's own list, so later
        // edits to that list appear on the next Rebuild.
        if (_collectionSortColumn == CollectionSortColumn.None || source.Count <= 1)
        {
            _listViewCollection.itemsSource = source;
            _listViewCollection.Rebuild();
            if (resetSortFilterOnTabSwitch && ApplicationData.StringInfo != null)
                ApplicationData.StringInfo.text = ApplicationData.ENGLISH ? $"Collection loaded: {source.Count}" : $"Коллекция загружена: {source.Count}";
            return;
        }

        (int filterVersion, int infoVersion) operationTokens = BeginCollectionFilterOperation(
            "Sorting collection...",
            "Сортировка коллекции...");
        // The sort works on a copy so the playlist's stored order stays as loaded. For example,
        // source [B, A] sorted ascending shows [A, B] while playlist.list stays [B, A].
        List<(string name, string path, string created)> snapshot = new List<(string name, string path, string created)>(source);
        // Sort column, direction and context are captured on the main thread, so the background
        // sort works from fixed values even if the fields change meanwhile.
        CollectionSortColumn sortColumn = _collectionSortColumn;
        bool ascending = _collectionSortAscending;
        CollectionSortContext sortContext = CaptureCollectionSortContext(sortColumn);
        try
        {
            // The sort runs on the thread pool; the ListView is only touched after switching back
            // to the main thread.
            await UniTask.SwitchToThreadPool();
            SortCollectionListInPlace(snapshot, sortColumn, ascending, sortContext);
            await UniTask.SwitchToMainThread();
            // If another load started during the sort, this result is dropped; the finally block
            // still runs.
            if (operationVersion != _collectionOperationVersion) return;
            _listViewCollection.itemsSource = snapshot;
            _listViewCollection.Rebuild();
            UpdateCollectionHeaderTitles();
            CompleteCollectionFilterOperation(
                operationTokens,
                $"Sorting completed: {snapshot.Count}",
                $"Сортировка завершена: {snapshot.Count}");
        }
        finally
        {
            // Closes the operation begun above when the normal path did not, such as after an
            // exception or an early return for a stale version, but only when no later filter
            // operation has replaced it.
            if (operationTokens.filterVersion == _collectionFilterOperationVersion && _isCollectionFilterOperationRunning)
            {
                CompleteCollectionFilterOperation(
                    operationTokens,
                    "Sorting completed",
                    "Сортировка завершена");
            }
        }
    }
    /// <summary>
    /// Asks for a folder, collects its kfn files, and adds them to the current collection's table
    /// with progress shown in the status line. The in-memory list is then reloaded from the table.
    /// Errors set a failure status and log the message, and the table view is refreshed either way.
    /// </summary>
    public async void AddFolderKaraoke()
    {
        if (ApplicationData.StringInfo != null)
            ApplicationData.StringInfo.text = ApplicationData.ENGLISH ? "Adding collection" : "Добавление коллекции";
        try
        {
            string folderPath = await FilePickerLandeBex.OpenFolderDialogAsync("kfn");
            var candidatePaths = FindAllKfnFiles(folderPath);
            
            var progress = new Progress<(int current, int total)>(report =>
            {
                // Integer percentage: 37 of 200 gives 3700 / 200 = 18%.
                ApplicationData.StringInfo.text = $"{(ApplicationData.ENGLISH ? "Adding database" : "Добавление базы")} {(report.current * 100 / report.total)}%";
            });
            // The progress is handed to AddTracks, which reports it, so the status line shows the
            // percentage.
            await PlaylistStatic.AddTracks(_currentCollection.playlistInfo.Name, candidatePaths, progress);
            // Reloading replaces the list, so memory matches what the table holds after the
            // insert.
            _currentCollection.list.Clear();
            _currentCollection.list.AddRange(await PlaylistStatic.GetTracksAsync(_currentCollection.playlistInfo.Name));
            MarkCollectionLookupDirty();
            ApplicationData.StringInfo.text = ApplicationData.ENGLISH ? "Ready" : "Готово";
        }
        catch (Exception e)
        {
            ApplicationData.StringInfo.text = ApplicationData.ENGLISH ? "Failed to add folder" : "Не удалось добавить папку";
            Debug.LogError(e.Message);
        }
        // Runs after success and failure alike, so the view reflects whatever the table now holds.
        InitializeListViewCollection();
    }
    /// <summary>
    /// Removes duplicate paths from the "Tracks" table, whichever collection is on screen. It then
    /// reloads _allTracksCollection from that table, and any failure only changes the status text.
    /// </summary>
    public async void CleanDuplicateKaraoke()
    {
        if (ApplicationData.StringInfo != null)
            ApplicationData.StringInfo.text = ApplicationData.ENGLISH ? "Cleaning database of duplicates. Please wait..." : "Очистка базы от повторов. Ожидайте...";
        try
        {
            await RemoveDuplicatePathsAsync("Tracks");
            // The in-memory list is reloaded from the table, as AddFolderKaraoke does, so the view
            // no longer shows the removed duplicates.
            _allTracksCollection.list.Clear();
            _allTracksCollection.list.AddRange(await PlaylistStatic.GetTracksAsync("Tracks"));
            MarkCollectionLookupDirty();
            ApplicationData.StringInfo.text = ApplicationData.ENGLISH ? "Duplicate removal completed successfully!" :  "Удаление повторов выполненно успешно!";
        }
        catch
        {
            ApplicationData.StringInfo.text = ApplicationData.ENGLISH ? "Error occurred while cleaning duplicates" : "Ошибка при очистке от повторов";
        }
        InitializeListViewCollection();
    }
    /// <summary>
    /// Startup order matters: the tables are created and registered before they are read. Both
    /// Playlist objects and _currentCollection exist before InitializeListViewCollection loads the
    /// view. External collections come last, and the lookups are marked dirty again once they are
    /// added.
    /// </summary>
    async void Start()
    {
        // Scale relative to 96 dpi: a 144-dpi screen gives 1.5.
        uiScale = Screen.dpi / 96f;
        ApplicationData.collectionController = this;
        _root = InitUIToolkit.Instance.root;
        _searchField = InitUIToolkit.Instance.searchField;
        _listViewCollection = InitUIToolkit.Instance.collectionList;
        _listViewPlaylist = InitUIToolkit.Instance.playlistList;
        connectionPath = "URI=file:" + Application.dataPath + "/Database.db";
        InitializeDragGhost();
        await PlaylistStatic.CreateTable("Tracks");
        await PlaylistStatic.CreateTable("Favourites");
        await PlaylistsInfo.AddPlaylistInfo("Tracks", 0);
        await PlaylistsInfo.AddPlaylistInfo("Favourites", 0);
        PlaylistInfo tracksCollectionInfo = new PlaylistInfo("Tracks", 0);
        List<(string name, string path, string created)> list = await PlaylistStatic.GetTracksAsync("Tracks");
        _allTracksCollection = new Playlist(tracksCollectionInfo, list);
        PlaylistInfo favouriteCollectionInfo = new PlaylistInfo("Favourites", 0);
        list = await PlaylistStatic.GetTracksAsync("Favourites");
        _allTracksFavourite = new Playlist(favouriteCollectionInfo, list);
        MarkCollectionLookupDirty();
        _currentCollection = _allTracksCollection;
        LoadCollectionColumnWidths();
        InitializeListViewCollection();
        await InitializeExtCollections();
        MarkCollectionLookupDirty();
        // Refreshing every external playlist at start is optional and follows
        // ApplicationData.updateTabsWhenStart.
        if (ApplicationData.updateTabsWhenStart == true)
        {
            ApplicationData.collectionController.RefreshAllExternalPlaylists();
        }
    }

    /// <summary>
    /// Switches the shared lower list to the playlist and moves the "selected" class from the order
    /// button to the playlist button.
    /// </summary>
    public void ShowPlaylist()
    {
        InitializeListViewPlaylist();
        InitUIToolkit.Instance.playlistOrderBtn.RemoveFromClassList("selected");
        InitUIToolkit.Instance.playlistPlaylistBtn.AddToClassList("selected");
    }
    public void ShowOrder()
    {
        InitializeListViewOrder();
        // Opening the orders ends the "blink" of a new order.
        InitUIToolkit.Instance.playlistOrderBtn.RemoveFromClassList("blink");
        InitUIToolkit.Instance.playlistPlaylistBtn.RemoveFromClassList("selected");
        InitUIToolkit.Instance.playlistOrderBtn.AddToClassList("selected");
    }

    /// <summary>
    /// Loads every stored collection other than "Tracks" and "Favourites" into
    /// ApplicationData.globalKaraokeLists, then always asks InitUIToolkit to update its view of
    /// them.
    /// </summary>
    async Task InitializeExtCollections()
    {
        List<PlaylistInfo> allCollectionsInfo = await PlaylistsInfo.GetAllPlaylistsInfo();
        // Start registers the two built-in tables first, so a count above two is needed for any
        // other collection to exist.
        if (allCollectionsInfo.Count > 2)
        {
            foreach (PlaylistInfo collectionInfo in allCollectionsInfo)
            {
                if (collectionInfo.Name == "Tracks" || collectionInfo.Name == "Favourites") continue;
                Debug.Log($"Найдена таблица {collectionInfo.Name}");
                Debug.Log("Инициализцаия");
                List<(string name, string path, string created)> list = await PlaylistStatic.GetTracksAsync(collectionInfo.Name);
                Playlist playlist = new Playlist(collectionInfo, list);
                ApplicationData.globalKaraokeLists.Add(playlist);
                MarkCollectionLookupDirty();
            }
        }
        InitUIToolkit.Instance.UpdateViewFromExternalCollections();
    }
    /// <summary>
    /// The first call sets up rows, virtualization, the header and the search handler; later calls
    /// only reload the current collection.
    /// </summary>
    public void InitializeListViewCollection()
    {
        if (_isListViewCollectionInitialized)
        {
            RefreshListViewCollectionContent();
            return;
        }
        _listViewCollection.selectionType = SelectionType.Single;
        _listViewCollection.makeItem = CreateTrackCollectionItem;
        _listViewCollection.bindItem = BindTrackCollectionItem;

        _listViewCollection.virtualizationMethod = CollectionVirtualizationMethod.FixedHeight;
        _listViewCollection.fixedItemHeight = CollectionRowFixedHeight;
        EnsureCollectionTableHeader();
        UpdateCollectionHeaderTitles();
        // Unregistering first keeps a single search handler even if registration is reached again.
        _searchField.UnregisterCallback<ChangeEvent<string>>(OnSearchFieldChanged);
        _searchField.RegisterCallback<ChangeEvent<string>>(OnSearchFieldChanged);
        RefreshListViewCollectionContent();
        _isListViewCollectionInitialized = true;
    }
    /// <summary>
    /// Sets up the shared lower list for the playlist. Clearing the order flag makes the next
    /// ShowOrder reassign its own row callbacks.
    /// </summary>
    public void InitializeListViewPlaylist(bool scrollToLast = false)
    {
        if (_isListViewPlaylistInitialized)
        {
            RefreshListViewPlaylistContent(scrollToLast);
            return;
        }
        _listViewPlaylist.selectionType = SelectionType.Single;
        _listViewPlaylist.makeItem = CreateTrackPlaylistItem;
        _listViewPlaylist.bindItem = BindTrackPlaylistItem;
        _listViewPlaylist.virtualizationMethod = CollectionVirtualizationMethod.DynamicHeight;
        RefreshListViewPlaylistContent(scrollToLast);
        _isListViewPlaylistInitialized = true;
        _isListViewOrderInitialized = false;
    }
    /// <summary>
    /// Mirror of InitializeListViewPlaylist for the order list; it clears the playlist flag for the
    /// same reason.
    /// </summary>
    public void InitializeListViewOrder(bool scrollToLast = false)
    {
        if (_isListViewOrderInitialized)
        {
            RefreshListViewOrderContent(scrollToLast);
            return;
        }
        _listViewPlaylist.selectionType = SelectionType.Single;
        _listViewPlaylist.makeItem = CreateTrackOrderCollectionItem;
        _listViewPlaylist.bindItem = BindTrackOrderPlaylistItem;
        _listViewPlaylist.virtualizationMethod = CollectionVirtualizationMethod.DynamicHeight;
        RefreshListViewOrderContent(scrollToLast);
        _isListViewOrderInitialized = true;
        _isListViewPlaylistInitialized = false;
    }
    private void RefreshListViewPlaylistContent(bool scrollToLast)
    {
        // The ListView binds _allTracksPlaylist itself, not a copy, then scrolls to the last or
        // the first item.
        _listViewPlaylist.itemsSource = _allTracksPlaylist;
        _listViewPlaylist.Rebuild();
        if (scrollToLast)
        {
            _listViewPlaylist.ScrollToItem(_allTracksPlaylist.Count - 1);
        }
        else
        {
            _listViewPlaylist.ScrollToItem(0);
        }
    }
    private void RefreshListViewOrderContent(bool scrollToLast)
    {
        _listViewPlaylist.itemsSource = _allTracksOrder;
        _listViewPlaylist.Rebuild();
        if (scrollToLast)
        {
            _listViewPlaylist.ScrollToItem(_allTracksOrder.Count - 1);
        }
        else
        {
            _listViewPlaylist.ScrollToItem(0);
        }
    }
    /// <summary>
    /// Reloads the current collection without the tab-switch reset, so the chosen sort is kept.
    /// </summary>
    void RefreshListViewCollectionContent()
    {
        LoadCollectionNonBlockingAsync(_currentCollection).Forget();
    }

    /// <summary>
    /// Empties the in-memory playlist, shows it scrolled to the end and updates the count on its
    /// button.
    /// </summary>
    public void ClearPlaylist()
    {
        _allTracksPlaylist.Clear();
        InitializeListViewPlaylist(true);
        RepaintCountPlaylistBtn();
    }

    public void ClearOrder()
    {
        _allTracksOrder.Clear();
        InitializeListViewOrder(true);
        RepaintCountOrderBtn();
    }

    /// <summary>
    /// Clears the in-memory list first, then the current collection's table, then refreshes the
    /// view.
    /// </summary>
    public async void ClearCurrentCollection()
    {
        _currentCollection.list.Clear();
        await PlaylistStatic.ClearTable(_currentCollection.playlistInfo.Name);
        MarkCollectionLookupDirty();
        InitializeListViewCollection();
    }
    
    /// <summary>
    /// Handles files and folders dropped on the window. The drop point is turned into panel
    /// coordinates and tested against both ListViews. Each path goes to the playlist or the current
    /// collection, and a drop outside both adds nothing.
    /// </summary>
    public async void OnDragDrop(List<string> listPath, Vector3 point)
    {
        Vector2 mousePosition = _root.WorldToLocal(point);
        // Converted into the same panel space as worldBound, so the Contains tests below compare
        // like with like.
        Vector2 panelPosition = ScreenToPanel(mousePosition);
        Rect playlistRect = _listViewPlaylist.worldBound;
        Rect collectionRect = _listViewCollection.worldBound;

        bool isInPlaylist = playlistRect.Contains(panelPosition);
        bool isInCollection = collectionRect.Contains(panelPosition);

        foreach (string listItem in listPath)
        {
            if (Directory.Exists(listItem))
            {
                // When both areas contain the point, the playlist takes precedence.
                if (isInPlaylist)
                {
                    var filesPath = ApplicationData.FindAllExtFiles(listItem, new[] { "kfn", "vkz", "mp4", "cdg", "lrc", "mp3" });
                    foreach (var item in filesPath)
                    {
                        AddToPlaylist(Path.GetFileNameWithoutExtension(item), item);
                    }
                }
                else if (isInCollection)
                {
                    var filesPath = ApplicationData.FindAllExtFiles(listItem, new[] { "kfn", "vkz", "mp4", "cdg", "lrc", "mp3" });
                    // The found files go to the table. The in-memory list is updated through
                    // Playlist.AddTracks with the folder path.
                    await PlaylistStatic.AddTracks(_currentCollection.playlistInfo.Name,  filesPath);
                    _currentCollection.AddTracks(listItem);
                    MarkCollectionLookupDirty();
                    InitializeListViewCollection();
                }
            }
            else if (File.Exists(listItem))
            {
                if (isInPlaylist)
                {
                    // The file's own extension is tested, case-insensitively, not the whole path.
                    if (new[] { ".kfn", ".vkz", ".mp4", ".cdg", ".lrc", ".mp3" }.Contains(Path.GetExtension(listItem).ToLowerInvariant()))
                    {
                        AddToPlaylist(Path.GetFileNameWithoutExtension(listItem), listItem);
                    }
                }
                else if (isInCollection)
                {
                    // Single files dropped on the collection pass the same extension filter as
                    // those dropped on the playlist.
                    if (new[] { ".kfn", ".vkz", ".mp4", ".cdg", ".lrc", ".mp3" }.Contains(Path.GetExtension(listItem).ToLowerInvariant()))
                    {
                        List<string> list = new List<string> { listItem };
                        await PlaylistStatic.AddTracks(_currentCollection.playlistInfo.Name,  list);
                        _currentCollection.AddTracks(list);
                        MarkCollectionLookupDirty();
                        InitializeListViewCollection();
                    }
                }
            }
        }
    }

    /// <summary>
    /// Debounces typing in the search field. Each change takes a new version, waits, and goes on
    /// only if no later change or load has bumped the version.
    /// </summary>
    private async void OnSearchFieldChanged(ChangeEvent<string> evt)
    {
        int version = ++_collectionSearchVersion;
        // With ignoreTimeScale false the 120 ms wait follows Time.timeScale.
        await UniTask.Delay(120, false);
        // Typing "a" then "b" quickly gives versions 5 and 6; after the wait, 5 no longer matches
        // 6 and returns, so only the search for "ab" runs.
        if (version != _collectionSearchVersion) return;
        // A blank search brings back the whole current collection, with the chosen sort.
        if (string.IsNullOrWhiteSpace(evt.newValue))
        {
            await LoadCollectionNonBlockingAsync(_currentCollection);
            return;
        }
        await SearchTracksAsync(evt.newValue, version);
    }
    
     /// <summary>
     /// Builds one table cell: no wrapping, an ellipsis on overflow, no margins or borders, 6 units
     /// of side padding, and the full row height.
     /// </summary>
     Label CreateCollectionCellLabel(string name, string text, TextAnchor align)
     {
         var label = new Label
         {
             name = name,
             text = text
         };
         label.style.overflow = Overflow.Hidden;
         label.style.whiteSpace = WhiteSpace.NoWrap;
         label.style.textOverflow = TextOverflow.Ellipsis;
         label.style.unityTextAlign = align;
         label.style.marginLeft = 0;
         label.style.marginRight = 0;
         label.style.marginTop = 0;
         label.style.marginBottom = 0;
         label.style.paddingLeft = 6;
         label.style.paddingRight = 6;
         label.style.paddingTop = 0;
         label.style.paddingBottom = 0;
         label.style.borderLeftWidth = 0;
         label.style.borderRightWidth = 0;
         label.style.borderTopWidth = 0;
         label.style.borderBottomWidth = 0;
         label.style.height = Length.Percent(100);
         label.style.alignSelf = Align.Stretch;
         // No shrinking, so the width the column sets for the cell is kept.
         label.style.flexShrink = 0;
         return label;
     }

    /// <summary>
    /// Only sets the flags; the lookups are rebuilt later, when next needed.
    /// </summary>
    private void MarkCollectionLookupDirty()
    {
        _onlineCollectionLookupDirty = true;
        _favouriteLookupDirty = true;
    }

    /// <summary>
    /// Rebuilds the favourite path set from the favourites list, only when marked dirty. Null or
    /// empty paths are skipped, and a missing list leaves the set empty.
    /// </summary>
    private void EnsureFavouriteLookup()
    {
        if (!_favouriteLookupDirty) return;
        _favouritePathSet.Clear();
        if (_allTracksFavourite?.list != null)
        {
            foreach ((string name, string path, string created) item in _allTracksFavourite.list)
            {
                if (!string.IsNullOrEmpty(item.path))
                    _favouritePathSet.Add(item.path);
            }
        }
        _favouriteLookupDirty = false;
    }
}
