/*
 * Sorts the rows of the collection ListView by a chosen column without blocking the main thread,
 * reports progress through the shared status text and the mouse cursor, and builds the row
 * elements for the collection and playlist lists. A sort copies the current items source and, on
 * the main thread, snapshots only the caches its column needs. Static helpers then sort that copy
 * on the thread pool, reading nothing but the snapshot, and the main thread swaps the sorted list
 * in unless a newer sort has started. Separate version counters for sort operations, filter
 * operations, status messages and the busy cursor are incremented on each start. Completions act
 * only while their token is still the latest, so late work never undoes newer state. The instance
 * value helpers further down work on live fields and fill the type cache as they go.
 */
using Cysharp.Threading.Tasks;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using UnityEngine.UIElements;
using static ApplicationData;
using ListView = UnityEngine.UIElements.ListView;
using Color = UnityEngine.Color;
using TextureFormat = UnityEngine.TextureFormat;
using File = System.IO.File;
using Cursor = UnityEngine.Cursor;


public partial class CollectionController : MonoBehaviour
{
    /// <summary>
    /// Does nothing when no sort column is set, the list view is missing, or the items source is
    /// not a list of (Name, Path, Date) tuples with at least two rows; the caller decides through
    /// rebuild whether the ListView is rebuilt afterwards.
    /// </summary>
    private async UniTask ApplyCollectionSortToCurrentItemsSourceAsync(bool rebuild)
    {
        if (_collectionSortColumn == CollectionSortColumn.None || _listViewCollection == null)
        {
            return;
        }

        // The as cast yields null for any other kind of items source, so such sources are left
        // unsorted rather than failing.
        List<(string Name, string Path, string Date)> snapshot = _listViewCollection.itemsSource as List<(string Name, string Path, string Date)>;

        if (snapshot == null || snapshot.Count <= 1)
        {
            return;
        }

        // Incremented before the first await so that a later call can mark this one stale; the
        // check after returning to the main thread relies on it.
        int operationVersion = ++_collectionOperationVersion;

        // The copy is sorted, not the list the ListView is bound to, so the view keeps its old
        // order until the assignment below.
        snapshot = new List<(string Name, string Path, string Date)>(snapshot);

        // Column, direction and cache snapshots are read here on the main thread, because the
        // worker must not read controller fields that may change while it runs.
        CollectionSortColumn sortColumn = _collectionSortColumn;
        bool ascending = _collectionSortAscending;
        CollectionSortContext sortContext = CaptureCollectionSortContext(sortColumn);

        (int filterVersion, int infoVersion) operationTokens =
            BeginCollectionFilterOperation(
                "Sorting collection...",
                "Сортировка коллекции...");

        try
        {
            // From here until SwitchToMainThread the code runs on a thread pool thread, which is
            // why SortCollectionListInPlace is static and uses only its arguments.
            await UniTask.SwitchToThreadPool();

            SortCollectionListInPlace(
                snapshot,
                sortColumn,
                ascending,
                sortContext);

            // The ListView, the header labels and the status text are touched only after this
            // switch back.
            await UniTask.SwitchToMainThread();

            // A newer sort started while this one ran, so its result wins and this sorted copy is
            // dropped.
            if (operationVersion != _collectionOperationVersion)
            {
                return;
            }

            _listViewCollection.itemsSource = snapshot;

            if (rebuild)
            {
                _listViewCollection.Rebuild();
            }

            // Redraws the headers so the ▲ or ▼ marker sits on the column and direction just
            // applied.
            UpdateCollectionHeaderTitles();

            CompleteCollectionFilterOperation(
                operationTokens,
                $"Sorting completed: {snapshot.Count}",
                $"Сортировка завершена: {snapshot.Count}");
        }
        finally
        {
            // Runs after the stale return and after any exception: if this filter operation is
            // still the latest and the running flag is still set, it is cleared so the wait cursor
            // does not stick. After the normal completion above, the flag is already false, so
            // nothing happens here.
            if (operationTokens.filterVersion == _collectionFilterOperationVersion && _isCollectionFilterOperationRunning)
            {
                CompleteCollectionFilterOperation(operationTokens, "Sorting completed", "Сортировка завершена");
            }
        }
    }

    private void ApplyCollectionSortToCurrentItemsSource(bool rebuild)
    {
        // Callers continue at once while the sort runs; the returned task is not awaited.
        ApplyCollectionSortToCurrentItemsSourceAsync(rebuild).Forget();
    }

    /// <summary>
    /// Stores the message it shows, so that completion can tell whether another message has
    /// replaced it in the meantime.
    /// </summary>
    private int BeginCollectionInfoAction(string englishInProgress, string russianInProgress)
    {
        int token = ++_collectionInfoActionVersion;
        _collectionInfoActionStartedText = ApplicationData.ENGLISH ? englishInProgress : russianInProgress;

        if (ApplicationData.StringInfo != null)
        {
            ApplicationData.StringInfo.text = _collectionInfoActionStartedText;
        }

        return token;
    }

    /// <summary>
    /// Writes the completion text only if this token is still the newest, a status label exists,
    /// and the label still shows the start text. Example: start A gets token 5 and start B gets
    /// token 6; completing A with 5 changes nothing.
    /// </summary>
    private void CompleteCollectionInfoAction(int token, string englishCompleted, string russianCompleted)
    {
        if (token != _collectionInfoActionVersion)
        {
            return;
        }

        if (ApplicationData.StringInfo == null)
        {
            return;
        }

        // When the start text was empty this check is skipped, so completion overwrites whatever
        // is shown.
        if (!string.IsNullOrEmpty(_collectionInfoActionStartedText) &&
            ApplicationData.StringInfo.text != _collectionInfoActionStartedText)
        {
            return;
        }

        ApplicationData.StringInfo.text = ApplicationData.ENGLISH ? englishCompleted : russianCompleted;
    }

    /// <summary>
    /// Each call gets its own filter token and info token, sets the running flag and refreshes the
    /// cursor; both tokens must be passed back to CompleteCollectionFilterOperation.
    /// </summary>
    private (int filterVersion, int infoVersion) BeginCollectionFilterOperation(
        string englishInProgress,
        string russianInProgress)
    {
        int filterVersion = ++_collectionFilterOperationVersion;
        int infoVersion = BeginCollectionInfoAction(englishInProgress, russianInProgress);

        _isCollectionFilterOperationRunning = true;
        RefreshCollectionFilterBusyCursor();

        return (filterVersion, infoVersion);
    }

    private void CompleteCollectionFilterOperation(
        (int filterVersion, int infoVersion) token,
        string englishCompleted,
        string russianCompleted)
    {
        // Only the newest filter operation clears the running flag, so an older one finishing late
        // leaves a newer one busy. The status text is judged separately by its own token.
        if (token.filterVersion == _collectionFilterOperationVersion)
        {
            _isCollectionFilterOperationRunning = false;
            RefreshCollectionFilterBusyCursor();
        }

        CompleteCollectionInfoAction(token.infoVersion, englishCompleted, russianCompleted);
    }

    private bool IsCollectionFilterOperationBusy()
    {
        return _isCollectionFilterOperationRunning;
    }

    /// <summary>
    /// Writes the busy message directly, outside the info token scheme, so a later
    /// CompleteCollectionInfoAction for an earlier start sees changed text and leaves it.
    /// </summary>
    private void ShowCollectionFilterBusyFeedback()
    {
        if (ApplicationData.StringInfo != null)
        {
            ApplicationData.StringInfo.text =
                ApplicationData.ENGLISH
                    ? "Previous table operation is still running"
                    : "Предыдущая операция таблицы ещё выполняется";
        }

        ShowCollectionForbiddenCursorTemporarily().Forget();
    }

    /// <summary>
    /// Shows the forbidden cursor for 350 ms of scaled frame time, then restores the normal cursor.
    /// Each call increments the version, so when calls come in quick succession only the last one
    /// restores.
    /// </summary>
    private async UniTaskVoid ShowCollectionForbiddenCursorTemporarily()
    {
        int version = ++_collectionFilterBusyCursorVersion;

        // With no texture assigned the cursor is left unchanged, but the delay and refresh still
        // run.
        if (collectionForbiddenCursor != null)
        {
            Cursor.SetCursor(collectionForbiddenCursor, collectionForbiddenCursorHotspot, CursorMode.Auto);
        }

        await UniTask.Delay(
            TimeSpan.FromMilliseconds(350),
            DelayType.DeltaTime,
            PlayerLoopTiming.Update);

        if (version != _collectionFilterBusyCursorVersion)
        {
            return;
        }

        RefreshCollectionFilterBusyCursor();
    }

    /// <summary>
    /// Precedence: an active column resize shows the resize cursor; otherwise the pointer over a
    /// sort header during a running operation shows the wait cursor; otherwise the default cursor
    /// returns. The first two cases return even when their texture is null, leaving the cursor as
    /// it was.
    /// </summary>
    private void RefreshCollectionFilterBusyCursor()
    {
        if (_isCollectionColumnResizing)
        {
            if (collectionColumnResizeCursor != null)
            {
                Cursor.SetCursor(
                    collectionColumnResizeCursor,
                    collectionColumnResizeCursorHotspot,
                    CursorMode.Auto);
            }

            return;
        }

        if (_isPointerOverCollectionSortHeader && _isCollectionFilterOperationRunning)
        {
            if (collectionWaitCursor != null)
            {
                Cursor.SetCursor(
                    collectionWaitCursor,
                    collectionWaitCursorHotspot,
                    CursorMode.Auto);
            }

            return;
        }

        // A null texture makes Unity show the system default cursor.
        Cursor.SetCursor(null, Vector2.zero, CursorMode.Auto);
    }

    private void OnCollectionHeaderCellEnter(PointerEnterEvent evt)
    {
        // Hover state is tracked so the wait cursor appears only over sortable headers.
        _isPointerOverCollectionSortHeader = true;
        RefreshCollectionFilterBusyCursor();
    }

    private void OnCollectionHeaderCellLeave(PointerLeaveEvent evt)
    {
        _isPointerOverCollectionSortHeader = false;
        RefreshCollectionFilterBusyCursor();
    }

    /// <summary>
    /// Copies only the data the chosen column reads and leaves the rest null. The lists and
    /// dictionaries are new objects, but the playlist objects inside GlobalCollections are still
    /// shared with the originals. The copied dictionaries use case-insensitive keys.
    /// </summary>
    private CollectionSortContext CaptureCollectionSortContext(CollectionSortColumn sortColumn)
    {
        return new CollectionSortContext
        {
            CurrentCollectionName = _currentCollection?.playlistInfo?.Name ?? "",
            CurrentCollectionType = _currentCollection?.playlistInfo?.Type ?? 0,
            GlobalCollections =
                sortColumn == CollectionSortColumn.Source && ApplicationData.globalKaraokeLists != null
                    ? ApplicationData.globalKaraokeLists.ToList()
                    : null,
            FavouriteTracks =
                sortColumn == CollectionSortColumn.Favourite && _allTracksFavourite?.list != null
                    ? new List<(string Name, string Path, string Date)>(_allTracksFavourite.list)
                    : null,
            TrackTypeCacheSnapshot =
                sortColumn == CollectionSortColumn.Type
                    ? new Dictionary<string, string>(_trackTypeCacheByPath, StringComparer.OrdinalIgnoreCase)
                    : null,
            Mp3VocalizeLyricsCacheSnapshot =
                sortColumn == CollectionSortColumn.Online
                    ? new Dictionary<string, bool>(_mp3VocalizeLyricsCacheByPath, StringComparer.OrdinalIgnoreCase)
                    : null,
            DownloadedOnlineCollectionNameSnapshot =
                sortColumn == CollectionSortColumn.Source
                    ? new Dictionary<string, string>(_downloadedOnlineCollectionNameByPath, StringComparer.OrdinalIgnoreCase)
                    : null
        };
    }

    /// <summary>
    /// Builds the source and favourite lookups once, before sorting, so each comparison costs a
    /// dictionary lookup instead of a scan of every playlist.
    /// </summary>
    private static void SortCollectionListInPlace(
        List<(string Name, string Path, string Date)> list,
        CollectionSortColumn sortColumn,
        bool ascending,
        CollectionSortContext sortContext)
    {
        if (list == null || list.Count <= 1 || sortColumn == CollectionSortColumn.None)
        {
            return;
        }

        Dictionary<string, string> onlineCollectionLookup = null;

        // No lookup is needed when the current collection is type 1, because
        // GetCollectionSortValueFast then gives every row the current collection name.
        if (sortColumn == CollectionSortColumn.Source &&
            sortContext.CurrentCollectionType != 1 &&
            sortContext.GlobalCollections != null)
        {
            onlineCollectionLookup = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            foreach (SQL.Playlist playlist in sortContext.GlobalCollections)
            {
                // Only type-1 playlists with a list count; when several contain the same path, the
                // one enumerated last sets the name.
                if (playlist?.playlistInfo == null || playlist.playlistInfo.Type != 1 || playlist.list == null)
                {
                    continue;
                }

                string playlistName = playlist.playlistInfo.Name ?? "";

                foreach ((string Name, string Path, string Date) item in playlist.list)
                {
                    if (!string.IsNullOrEmpty(item.Path))
                    {
                        onlineCollectionLookup[item.Path] = playlistName;
                    }
                }
            }
        }

        HashSet<string> favouriteLookup = null;

        if (sortColumn == CollectionSortColumn.Favourite && sortContext.FavouriteTracks != null)
        {
            favouriteLookup = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach ((string Name, string Path, string Date) item in sortContext.FavouriteTracks)
            {
                if (!string.IsNullOrEmpty(item.Path))
                {
                    favouriteLookup.Add(item.Path);
                }
            }
        }

        // List.Sort is not stable, so rows with equal keys, such as all non-favourites, may change
        // their relative order.
        list.Sort((a, b) =>
        {
            string aValue = GetCollectionSortValueFast(a, sortColumn, sortContext, onlineCollectionLookup, favouriteLookup);
            string bValue = GetCollectionSortValueFast(b, sortColumn, sortContext, onlineCollectionLookup, favouriteLookup);

            int result =
                StringComparer.CurrentCultureIgnoreCase.Compare(
                    aValue,
                    bValue);

            // Descending order negates the comparison rather than sorting twice.
            return ascending ? result : -result;
        });
    }

    /// <summary>
    /// Works out the text a row is compared by, reading only the snapshot and prebuilt lookups so
    /// it can run off the main thread. Example: in the Favourite column favourite rows give "1" and
    /// the rest give "0", so ascending puts non-favourites first.
    /// </summary>
    private static string GetCollectionSortValueFast(
        (string Name, string Path, string Date) track,
        CollectionSortColumn column,
        CollectionSortContext sortContext,
        Dictionary<string, string> onlineCollectionLookup,
        HashSet<string> favouriteLookup)
    {
        // A null path becomes "", so the dictionary lookups below never receive a null key.
        string path = track.Path ?? "";

        switch (column)
        {
            case CollectionSortColumn.Name:
                return track.Name ?? "";

            case CollectionSortColumn.Source:
            {
                // In a type-1 collection every row returns the same name, so sorting by Source
                // compares equal keys throughout.
                if (sortContext.CurrentCollectionType == 1)
                {
                    return sortContext.CurrentCollectionName ?? "";
                }

                // Precedence: a recorded downloaded-collection name, then the online playlist name
                // for web paths, then the raw path.
                if (sortContext.DownloadedOnlineCollectionNameSnapshot != null &&
                    sortContext.DownloadedOnlineCollectionNameSnapshot.TryGetValue(path, out string downloadedSource))
                {
                    return downloadedSource;
                }

                if (IsWebPathFast(path) &&
                    onlineCollectionLookup != null &&
                    onlineCollectionLookup.TryGetValue(path, out string onlineSource))
                {
                    return onlineSource;
                }

                return path;
            }

            case CollectionSortColumn.Type:
            {
                if (sortContext.TrackTypeCacheSnapshot != null &&
                    sortContext.TrackTypeCacheSnapshot.TryGetValue(path, out string cachedType))
                {
                    return cachedType;
                }

                // An uncached web row gets the key GetTrackTypeText caches for it, so web rows
                // sort together whether they were displayed or not.
                if (IsWebPathFast(path))
                {
                    return "⇓";
                }

                // Example: "song.mp3" gives "MP3", and a path without an extension gives "", which
                // sorts ahead of the non-empty types when ascending.
                string extension = Path.GetExtension(path);

                return string.IsNullOrEmpty(extension)
                    ? ""
                    : extension.TrimStart('.').ToUpperInvariant();
            }

            case CollectionSortColumn.Online:
            {
                // Web rows get "⇓"; local rows get "+LRC" only when the snapshot holds true for
                // their path, and "" otherwise.
                if (IsWebPathFast(path))
                {
                    return "⇓";
                }

                return sortContext.Mp3VocalizeLyricsCacheSnapshot != null &&
                       sortContext.Mp3VocalizeLyricsCacheSnapshot.TryGetValue(path, out bool hasVocalizeLyrics) &&
                       hasVocalizeLyrics
                    ? "+LRC"
                    : "";
            }

            case CollectionSortColumn.Favourite:
            {
                return favouriteLookup != null && favouriteLookup.Contains(path)
                    ? "1"
                    : "0";
            }

            default:
                return track.Name ?? "";
        }
    }

    private static bool IsWebPathFast(string path)
    {
        return !string.IsNullOrEmpty(path) &&
               (path.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                path.StartsWith("https://", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Main-thread counterpart of the fast value getter; it reads live fields and may add entries
    /// to the type cache and the favourite set while it works.
    /// </summary>
    private string GetCollectionSortValue((string Name, string Path, string Date) track, CollectionSortColumn column)
    {
        switch (column)
        {
            case CollectionSortColumn.Name:
                return track.Name ?? "";

            case CollectionSortColumn.Source:
                return GetCollectionSourceText(track);

            case CollectionSortColumn.Type:
                return GetTrackTypeText(track.Path);

            case CollectionSortColumn.Online:
                return GetTrackOnlineText(track.Path);

            case CollectionSortColumn.Favourite:
                EnsureFavouriteLookup();
                return _favouritePathSet.Contains(track.Path ?? "") ? "1" : "0";

            default:
                return track.Name ?? "";
        }
    }

    private void UpdateCollectionHeaderTitles()
    {
        // Without a header element there are no labels to update.
        if (_collectionTableHeader == null)
        {
            return;
        }

        SetCollectionHeaderLabel(CollectionSortColumn.Name, ApplicationData.ENGLISH ? "Name" : "Название");
        SetCollectionHeaderLabel(CollectionSortColumn.Source, ApplicationData.ENGLISH ? "Source" : "Источник");
        SetCollectionHeaderLabel(CollectionSortColumn.Type, ApplicationData.ENGLISH ? "Type" : "Тип");
        SetCollectionHeaderLabel(CollectionSortColumn.Online, ApplicationData.ENGLISH ? "Status" : "Статус");
        // The star is the same in both languages.
        SetCollectionHeaderLabel(CollectionSortColumn.Favourite, "★");
    }

    /// <summary>
    /// Labels are looked up by the name GetCollectionHeaderLabelName gives; missing labels are
    /// skipped. Only the active column gets a marker, e.g. "Name ▲" for Name ascending.
    /// </summary>
    private void SetCollectionHeaderLabel(CollectionSortColumn column, string text)
    {
        Label label = _collectionTableHeader.Q<Label>(GetCollectionHeaderLabelName(column));

        if (label == null)
        {
            return;
        }

        if (_collectionSortColumn == column)
        {
            text += _collectionSortAscending ? " ▲" : " ▼";
        }

        label.text = text;
    }

    private string GetCollectionSourceText((string Name, string Path, string Date) track)
    {
        // Falls back to the raw path, and to "" when the path is null.
        if (!TryGetCollectionNameForTrack(track, out string collectionName))
        {
            return track.Path ?? "";
        }

        return collectionName;
    }

    private bool TryGetCollectionNameForTrack((string Name, string Path, string Date) track, out string collectionName)
    {
        return TryGetCollectionNameForPath(track.Path, out collectionName);
    }

    /// <summary>
    /// Precedence: a type-1 current collection answers for any path, but succeeds only if its name
    /// is non-empty; then recorded downloaded names; then online playlist names for web paths.
    /// Empty names in either map count as not found.
    /// </summary>
    private bool TryGetCollectionNameForPath(string path, out string collectionName)
    {
        collectionName = "";

        if (path == null)
        {
            path = "";
        }

        if (_currentCollection?.playlistInfo != null && _currentCollection.playlistInfo.Type == 1)
        {
            collectionName = _currentCollection.playlistInfo.Name ?? "";
            return !string.IsNullOrEmpty(collectionName);
        }

        if (_downloadedOnlineCollectionNameByPath.TryGetValue(path, out string downloadedCollectionName) &&
            !string.IsNullOrEmpty(downloadedCollectionName))
        {
            collectionName = downloadedCollectionName;
            return true;
        }

        if (IsWebPath(path))
        {
            EnsureOnlineCollectionLookup();

            if (_onlineCollectionNameByPath.TryGetValue(path, out string onlineCollectionName) &&
                !string.IsNullOrEmpty(onlineCollectionName))
            {
                collectionName = onlineCollectionName;
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Stores under newPath the name resolved for oldPath, so the row keeps its source name under
    /// its new path. Blank or whitespace paths are ignored. Inside a type-1 collection, any newPath
    /// is recorded with the current collection name.
    /// </summary>
    private void RememberDownloadedOnlineCollectionPath(string oldPath, string newPath)
    {
        if (string.IsNullOrWhiteSpace(oldPath) || string.IsNullOrWhiteSpace(newPath))
        {
            return;
        }

        if (TryGetCollectionNameForPath(oldPath, out string collectionName))
        {
            _downloadedOnlineCollectionNameByPath[newPath] = collectionName;
        }
    }

    private bool IsWebPath(string path)
    {
        return !string.IsNullOrEmpty(path) && (
            path.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
            path.StartsWith("https://", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Computes once per path and caches the result: web paths give "⇓", others give their
    /// extension without the dot and in upper case. Empty or null paths return "" and are not
    /// cached.
    /// </summary>
    private string GetTrackTypeText(string path)
    {
        if (string.IsNullOrEmpty(path))
        {
            return "";
        }

        if (_trackTypeCacheByPath.TryGetValue(path, out string cachedType))
        {
            return cachedType;
        }

        string result;

        if (IsWebPath(path))
        {
            result = "⇓";
        }
        else
        {
            result = Path.GetExtension(path).TrimStart('.').ToUpperInvariant();
        }

        _trackTypeCacheByPath[path] = result;
        return result;
    }

    private string GetTrackOnlineText(string path)
    {
        // Only web paths get a localized label; local paths show nothing.
        if (IsWebPath(path))
        {
            return ApplicationData.ENGLISH ? "Online" : "Онлайн";
        }

        return "";
    }

    /// <summary>
    /// Builds a collection row of five named cells: name, source, back, online and favourite.
    /// Padding and margins are zeroed, and the column widths are applied once all cells are added.
    /// </summary>
    private VisualElement CreateTrackCollectionItem()
    {
        VisualElement root = new VisualElement();
        root.style.flexDirection = FlexDirection.Row;
        root.style.alignItems = Align.Center;
        root.style.width = Length.Percent(100);
        root.style.marginLeft = 0;
        root.style.marginRight = 0;
        root.style.marginTop = 0;
        root.style.marginBottom = 0;
        root.style.paddingLeft = 0;
        root.style.paddingRight = 0;
        root.style.paddingTop = 0;
        root.style.paddingBottom = 0;
        // Pinning height, minimum and maximum together keeps the row at CollectionRowFixedHeight
        // whatever its content.
        root.style.height = CollectionRowFixedHeight;
        root.style.minHeight = CollectionRowFixedHeight;
        root.style.maxHeight = CollectionRowFixedHeight;

        Label nameLabel = CreateCollectionCellLabel("name-label", "Название трека", TextAnchor.MiddleLeft);
        nameLabel.AddToClassList("name-label");

        Label sourceLabel = CreateCollectionCellLabel("source-label", "", TextAnchor.MiddleLeft);
        sourceLabel.AddToClassList("source-label");

        Label backLabel = CreateCollectionCellLabel("back-label", "", TextAnchor.MiddleCenter);
        Label onlineLabel = CreateCollectionCellLabel("online-label", "", TextAnchor.MiddleCenter);
        Label favouriteLabel = CreateCollectionCellLabel("favourite-label", "☆", TextAnchor.MiddleRight);

        // The favourite cell is last and gets no divider.
        AddCollectionCellRightBorder(nameLabel);
        AddCollectionCellRightBorder(sourceLabel);
        AddCollectionCellRightBorder(backLabel);
        AddCollectionCellRightBorder(onlineLabel);

        root.Add(nameLabel);
        root.Add(sourceLabel);
        root.Add(backLabel);
        root.Add(onlineLabel);
        root.Add(favouriteLabel);

        root.AddToClassList("playlist-item");
        ApplyCollectionRowColumnWidths(root);
        return root;
    }

    /// <summary>
    /// Any existing divider is removed first, so calling this twice does not stack lines. The
    /// border is zeroed so that only the divider draws the line.
    /// </summary>
    private void AddCollectionCellRightBorder(VisualElement element)
    {
        if (element == null)
        {
            return;
        }

        // Relative positioning makes the absolutely positioned divider sit against this cell's
        // right edge.
        element.style.position = Position.Relative;
        element.style.borderRightWidth = 0;

        VisualElement oldDivider = element.Q<VisualElement>("collection-cell-divider");

        if (oldDivider != null)
        {
            oldDivider.RemoveFromHierarchy();
        }

        VisualElement divider = new VisualElement();
        divider.name = "collection-cell-divider";
        divider.style.position = Position.Absolute;
        divider.style.right = 0;
        divider.style.top = 0;
        divider.style.bottom = 0;
        divider.style.width = CollectionColumnDividerWidth;
        divider.style.minWidth = CollectionColumnDividerWidth;
        divider.style.maxWidth = CollectionColumnDividerWidth;
        divider.style.backgroundColor = CollectionColumnDividerColor;
        // The divider ignores picking, so clicks on it reach the cell beneath.
        divider.pickingMode = PickingMode.Ignore;

        element.Add(divider);
    }

    /// <summary>
    /// Builds a playlist row in which the name takes a 70% basis and may grow, and a non-shrinking
    /// 30% container holds the back, online and favourite cells, each preceded by a separator.
    /// </summary>
    private VisualElement CreateTrackPlaylistItem()
    {
        VisualElement root = new VisualElement
        {
            style =
            {
                flexDirection = FlexDirection.Row,
                alignItems = Align.Center,
                width = Length.Percent(100)
            }
        };

        Label nameLabel = new Label { name = "name-label", text = "Название трека" };
        nameLabel.AddToClassList("name-label");
        nameLabel.style.flexBasis = Length.Percent(70);
        nameLabel.style.flexGrow = 1;
        // Hidden overflow, no wrapping and an ellipsis keep long names on one truncated line.
        nameLabel.style.overflow = Overflow.Hidden;
        nameLabel.style.whiteSpace = WhiteSpace.NoWrap;
        nameLabel.style.textOverflow = TextOverflow.Ellipsis;
        nameLabel.style.unityTextAlign = TextAnchor.MiddleLeft;

        VisualElement dataContainer = new VisualElement();
        dataContainer.style.flexDirection = FlexDirection.Row;
        dataContainer.style.flexBasis = Length.Percent(30);
        dataContainer.style.flexShrink = 0;
        dataContainer.style.justifyContent = Justify.FlexEnd;
        dataContainer.style.alignItems = Align.Center;
        
        Label backLabel = new Label { name = "back-label" };
        backLabel.style.flexBasis = Length.Percent(33);
        
        Label onlineLabel = new Label { name = "online-label", text = ""};
        onlineLabel.style.flexBasis = Length.Percent(17); 
        onlineLabel.style.unityTextAlign = TextAnchor.MiddleCenter;
        
        Label favouriteLabel = new Label { name = "favourite-label", text = "☆" };
        favouriteLabel.style.flexBasis = Length.Percent(17);

        dataContainer.Add(CreateSeparator());
        dataContainer.Add(backLabel);
        dataContainer.Add(CreateSeparator());
        dataContainer.Add(onlineLabel);
        dataContainer.Add(CreateSeparator());
        dataContainer.Add(favouriteLabel);

        root.Add(nameLabel);
        root.Add(dataContainer);
        root.AddToClassList("playlist-item");
        return root;
    }

    /// <summary>
    /// A 1-pixel line at 32% white that stretches to the row height; flexShrink 0 stops it
    /// collapsing when space is tight.
    /// </summary>
    private VisualElement CreateSeparator()
    {
        VisualElement separator = new VisualElement();
        separator.AddToClassList("column-separator");
        separator.style.width = 1;
        separator.style.minWidth = 1;
        separator.style.maxWidth = 1;
        separator.style.backgroundColor = new Color(1, 1, 1, 0.32f);
        separator.style.flexShrink = 0;
        separator.style.alignSelf = Align.Stretch;

        return separator;
    }
}
