/*
 * Builds and fills the rows of the collection and playlist list views.
 * CreateTrackOrderCollectionItem makes an empty row of named labels, and each Bind method reads
 * the itemsSource entry at an index, writes the labels, stores a tuple in userData and
 * re-registers pointer handlers. UpdateItemPath runs when a track gets a new path: it clears the
 * per-path caches, rewrites the matching entry in whichever list backs the row, then rebinds the
 * row. The userData tuple shape tells rows apart: playlist rows hold five parts and collection
 * rows hold four.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Cysharp.Threading.Tasks;
using SQL;
using UnityEngine;
using UnityEngine.UIElements;
using static ApplicationData;

public partial class CollectionController : MonoBehaviour
{
    /// <summary>
    /// Builds an unbound row: a shrinking name label plus a fixed info block holding back-label,
    /// online-label and team-label. The binders find these labels by name through Q, so renaming
    /// one silently leaves it unfilled.
    /// </summary>
    private VisualElement CreateTrackOrderCollectionItem()
    {
        var root = new VisualElement()
        {
            style = { flexDirection = FlexDirection.Row, alignItems = Align.Center, justifyContent = Justify.SpaceBetween }
        };

        var nameLabel = new Label
        {
            name = "name-label",
            text = "Название трека"
        };
        nameLabel.AddToClassList("name-label");
        nameLabel.style.overflow = Overflow.Hidden;
        nameLabel.style.whiteSpace = WhiteSpace.NoWrap;
        nameLabel.style.textOverflow = TextOverflow.Ellipsis;
        // With shrink 1 the name gives up width first, so a long title ends in an ellipsis while
        // the info block keeps its 180 units.
        nameLabel.style.flexShrink = 1;

        VisualElement containerForInfo = new VisualElement();
        containerForInfo.style.flexDirection = FlexDirection.Row;
        containerForInfo.style.width = 180f;
        containerForInfo.style.minWidth = 180f;
        containerForInfo.style.right = 10f;

        var typeLabel = new Label
        {
            name = "back-label",
            text = ""
        };
        // The type column width comes from CollectionColumnMinWidth; the online marker and team
        // columns use fixed widths of 20 and 120.
        typeLabel.style.width = CollectionColumnMinWidth;
        typeLabel.style.unityTextAlign = TextAnchor.MiddleLeft;
        containerForInfo.Add(typeLabel);

        var onlineForInfo = new Label
        {
            name = "online-label",
            text = "⇓"
        };
        onlineForInfo.style.width = 20f;
        onlineForInfo.style.unityTextAlign = TextAnchor.MiddleCenter;
        containerForInfo.Add(onlineForInfo);

        var teamForInfo = new Label
        {
            name = "team-label",
            text = ""
        };
        teamForInfo.style.width = 120f;
        teamForInfo.style.overflow = Overflow.Hidden;
        teamForInfo.style.whiteSpace = WhiteSpace.NoWrap;
        teamForInfo.style.textOverflow = TextOverflow.Ellipsis;
        teamForInfo.style.unityTextAlign = TextAnchor.MiddleRight;
        containerForInfo.Add(teamForInfo);

        root.Add(nameLabel);
        root.Add(containerForInfo);

        root.AddToClassList("playlist-item");

        return root;
    }

    #region DragNDrop

    /// <summary>
    /// Creates a single hidden drag ghost under dialogTransform. If the prefab is unassigned it
    /// logs and returns, and _currentDragGhost and _dragGhostTexts stay unset.
    /// </summary>
    private void InitializeDragGhost()
    {
        if (_dragGhostPrefab == null)
        {
            Debug.LogError("Drag Ghost Prefab is not assigned!");
            return;
        }

        _currentDragGhost = Instantiate(_dragGhostPrefab, dialogTransform);
        _currentDragGhost.SetActive(false);
        _currentDragGhost.GetComponentInChildren<UnityEngine.UI.Image>().color = new Color(0.8f, 0.8f, 0.8f, 0.8f);
        // The ghost is hidden by now, so its texts are found only with inactive ones included.
        _dragGhostTexts = _currentDragGhost.GetComponentsInChildren<TMPro.TextMeshProUGUI>(true);
    }

    #endregion

    /// <summary>
    /// Fills a recycled collection row. Handlers are removed first so reuse never stacks them. Each
    /// early return below therefore leaves the row with no pointer handlers at all.
    /// </summary>
    private void BindTrackCollectionItem(VisualElement item, int index)
    {
        item.UnregisterCallback<PointerDownEvent>(OnPointerDownEvent);
        item.UnregisterCallback<PointerMoveEvent>(OnPointerMove);
        item.UnregisterCallback<PointerUpEvent>(OnPointerUp);
        item.UnregisterCallback<PointerLeaveEvent>(OnPointerLeave);

        // Collection entries are (title, path, created). An itemsSource of any other type makes
        // the cast yield null, and the row is skipped.
        var data = _listViewCollection.itemsSource as List<(string, string, string)>;
        if (data == null || index < 0 || index >= data.Count)
        {
            return;
        }

        var (title, path, created) = data[index];
        // An entry whose title and path are both null is left unbound.
        if (title == null && path == null)
        {
            return;
        }

        if (item.Q<Label>("name-label") == null)
        {
            return;
        }

        ApplyCollectionRowColumnWidths(item);
        item.Q<Label>("name-label").text = title;
        item.Q<Label>("name-label").tooltip = title;

        var sourceLabel = item.Q<Label>("source-label");
        if (sourceLabel != null)
        {
            // source-label shows the collection name, centred, when one is found for the track.
            // Otherwise it shows the raw path, left aligned, with null shown as empty.
            bool shortenName = TryGetCollectionNameForTrack((title, path, created), out var collectionName);
            sourceLabel.text = shortenName ? collectionName : (path ?? "");
            sourceLabel.tooltip = sourceLabel.text;
            sourceLabel.style.unityTextAlign = shortenName ? TextAnchor.MiddleCenter : TextAnchor.MiddleLeft;
        }

        var onlineLabel = item.Q<Label>("online-label");
        if (onlineLabel != null)
        {
            // Cleared before the checks below because the row may still show a marker from its
            // previous track.
            onlineLabel.text = "";
        }

        var backLabel = item.Q<Label>("back-label");
        // back-label gets the type text. Web paths then show an Online marker. Local MP3 files
        // whose lyrics tag starts with the Vocalize marker show "+LRC" instead.
        string typeText = GetTrackTypeText(path);
        backLabel.text = typeText;
        if (IsWebPath(path))
        {
            if (onlineLabel != null)
            {
                onlineLabel.text = ApplicationData.ENGLISH ? "Online" : "Онлайн";
            }
        }
        else if (typeText == "MP3" && onlineLabel != null && TrackMp3HasVocalizeLyrics(path))
        {
            onlineLabel.text = "+LRC";
        }

        var favouriteLabel = item.Q<Label>("favourite-label");
        if (favouriteLabel != null)
        {
            favouriteLabel.style.unityTextAlign = TextAnchor.MiddleRight;
        }

        // Refreshes _favouritePathSet before the lookup. A null path is looked up as the empty
        // string.
        EnsureFavouriteLookup();
        if (_favouritePathSet.Contains(path ?? ""))
        {
            item.Q<Label>("favourite-label").text = "★";
            item.Q<Label>("favourite-label").AddToClassList("fav");
        }
        else
        {
            item.Q<Label>("favourite-label").text = "☆";
            item.Q<Label>("favourite-label").RemoveFromClassList("fav");
        }

        // Four-part layout (path, title, index, created); UpdateItemPath and UpdateItem rely on
        // this order.
        item.userData = (path, title, index, created);

        // Registered last, so only rows that passed every check react to pointer events.
        item.RegisterCallback<PointerDownEvent>(OnPointerDownEvent);
        item.RegisterCallback<PointerMoveEvent>(OnPointerMove);
        item.RegisterCallback<PointerUpEvent>(OnPointerUp);
        item.RegisterCallback<PointerLeaveEvent>(OnPointerLeave);
    }

    /// <summary>Текст песни в тегах начинается с маркера Vocalize. Кэш по пути.</summary>
    private bool TrackMp3HasVocalizeLyrics(string path)
    {
        // Both true and false results are cached, including false after a read failure. A path is
        // therefore read at most once until UpdateItemPath removes its entry.
        if (string.IsNullOrEmpty(path))
        {
            return false;
        }

        if (_mp3VocalizeLyricsCacheByPath.TryGetValue(path, out var cached))
        {
            return cached;
        }

        bool result = false;
        try
        {
            // TagLib opens the file to read its tags. Any exception is logged and counts as no
            // marker.
            var mediaFile = TagLib.File.Create(path);
            result = mediaFile != null && mediaFile.Tag != null && !string.IsNullOrEmpty(mediaFile.Tag.Lyrics) &&
                     mediaFile.Tag.Lyrics.StartsWith("[Vocalize Encoding Lyrics]", StringComparison.Ordinal);
        }
        catch (Exception e)
        {
            Debug.LogWarning($"Failed to read ID3 tags from {path}: {e.Message}");
        }

        _mp3VocalizeLyricsCacheByPath[path] = result;
        return result;
    }

    /// <summary>
    /// Points an existing row at a new file path, such as a local copy of an online track. A null
    /// item returns silently, and a blank path logs a warning.
    /// </summary>
    public void UpdateItemPath(VisualElement item, string newPath)
    {
        if (item == null)
        {
            return;
        }
        if (string.IsNullOrWhiteSpace(newPath))
        {
            Debug.LogWarning("UpdateItemPath - error newPath empty");
            return;
        }

        // Cache entries under the new path are dropped so the type and lyrics are read again for
        // the file now at that path.
        _trackTypeCacheByPath.Remove(newPath);
        _mp3VocalizeLyricsCacheByPath.Remove(newPath);
        MarkCollectionLookupDirty();

        // Playlist rows store a five-part tuple (path, title, index, created, team) and
        // collection rows a four-part one, so the tuple shape tells which list this row belongs
        // to.
        if (item.userData is ValueTuple<string, string, int, string, string> playlistRow)
        {
            var (oldPath, title, index, created, team) = playlistRow;
            RememberDownloadedOnlineCollectionPath(oldPath, newPath);
            // A reference comparison decides which list backs the playlist view, since the two
            // lists need different binders.
            if (_listViewPlaylist.itemsSource == _allTracksOrder)
            {
                // The index stored in userData is kept only if that entry still holds oldPath;
                // otherwise the list is searched by path. Example: the row says 3, but oldPath now
                // sits at 5, so FindIndex gives 5. If nothing matches, -1 is returned and the old
                // index is reused.
                int indexInOrderList = index >= 0 && index < _allTracksOrder.Count &&
                                  _allTracksOrder[index].Item2 == oldPath
                    ? index
                    : _allTracksOrder.FindIndex(x => x.Item2 == oldPath);
                if (indexInOrderList != -1)
                {
                    _allTracksOrder[indexInOrderList] =
                        (_allTracksOrder[indexInOrderList].Item1, newPath, _allTracksOrder[indexInOrderList].Item3,
                            _allTracksOrder[indexInOrderList].Item4);
                }

                item.userData = (newPath, title, indexInOrderList != -1 ? indexInOrderList : index, created,
                    team);
                BindTrackOrderPlaylistItem(item, indexInOrderList != -1 ? indexInOrderList : index);
                return;
            }


            // A playlist row whose view shows neither list falls through. It then fails the
            // four-part test below and the warning is logged.
            if (_listViewPlaylist.itemsSource == _allTracksPlaylist)
            {
                int indexPlaylist = index >= 0 && index < _allTracksPlaylist.Count &&
                                    _allTracksPlaylist[index].Item2 == oldPath
                    ? index
                    : _allTracksPlaylist.FindIndex(x => x.Item2 == oldPath);
                if (indexPlaylist != -1)
                {
                    _allTracksPlaylist[indexPlaylist] = (_allTracksPlaylist[indexPlaylist].Item1, newPath,
                        _allTracksPlaylist[indexPlaylist].Item3, _allTracksPlaylist[indexPlaylist].Item4);
                }

                item.userData = (newPath, title, indexPlaylist != -1 ? indexPlaylist : index,
                    created, team);
                BindTrackPlaylistItem(item, indexPlaylist != -1 ? indexPlaylist : index);
                return;
            }
        }

        if (item.userData is ValueTuple<string, string, int, string> collectionData)
        {
            var (oldPath, title, index, created) = collectionData;
            RememberDownloadedOnlineCollectionPath(oldPath, newPath);
            // The collection's own list holds three-part entries; only their path is replaced.
            if (_currentCollection?.list != null)
            {
                int indexNew = index >= 0 && index < _currentCollection.list.Count &&
                               _currentCollection.list[index].Item2 == oldPath
                    ? index
                    : _currentCollection.list.FindIndex(x => x.Item2 == oldPath);
                if (indexNew != -1)
                {
                    _currentCollection.list[indexNew] = (_currentCollection.list[indexNew].Item1, newPath,
                        _currentCollection.list[indexNew].Item3);
                }
            }

            var data = _listViewCollection.itemsSource as List<(string, string, string)>;
            if (data != null)
            {
                // Same rule as above: trust the stored index only if its path still matches, else
                // search by oldPath.
                int indexCollection = index >= 0 && index < data.Count && data[index].Item2 == oldPath
                    ? index
                    : data.FindIndex(x => x.Item2 == oldPath);
                if (indexCollection != -1)
                {
                    // Title and created are taken from the row's userData and not from the list
                    // entry, so the entry is rewritten as a whole.
                    data[indexCollection] = (title, newPath, created);
                    item.userData = (newPath, title, indexCollection, created);
                    BindTrackCollectionItem(item, indexCollection);
                    // RefreshItems rebinds the visible rows so every row reflects the changed
                    // data.
                    _listViewCollection.RefreshItems();
                    return;
                }
            }

            // If the displayed list has no entry with oldPath, only userData and the online marker
            // change, and the other labels keep their old text.
            item.userData = (newPath, title, index, created);
            var onlineLabelFallback = item.Q<Label>("online-label");
            if (onlineLabelFallback != null)
            {
                onlineLabelFallback.text = "";
            }
        }
        else
        {
            Debug.LogWarning("UpdateItemPath: unknown userData layout, skip");
        }
    }

    /// <summary>
    /// Works only on collection rows: the cast throws InvalidCastException for a five-part playlist
    /// tuple or any other userData.
    /// </summary>
    public void UpdateItem(VisualElement item)
    {
        var (oldPath, title, index, created) = ((string, string, int, string))item.userData;
        BindTrackCollectionItem(item, index);
    }

    /// <summary>
    /// Fills a row of the playlist view from (title, path, created, team). Both a select handler
    /// and the reorder handlers are attached, all removed first to avoid duplicates.
    /// </summary>
    private void BindTrackPlaylistItem(VisualElement item, int index)
    {
        item.UnregisterCallback<PointerDownEvent>(PlaylistItemOnPointerDownEvent);
        item.UnregisterCallback<PointerDownEvent>(PlaylistReorderOnPointerDown);
        item.UnregisterCallback<PointerMoveEvent>(PlaylistReorderOnPointerMove);
        item.UnregisterCallback<PointerUpEvent>(PlaylistReorderOnPointerUp);
        item.UnregisterCallback<PointerLeaveEvent>(PlaylistReorderOnPointerLeave);

        var data = _listViewPlaylist.itemsSource as List<(string, string, string, string)>;
        if (data == null || index < 0 || index >= data.Count)
        {
            return;
        }

        var (title, path, created, team) = data[index];
        item.Q<Label>("name-label").text = title;
        item.userData = (path, title, index, created, team);

        // In this layout back-label carries the team name rather than the file type.
        item.Q<Label>("back-label").text = team;

        if (path.Contains("http://") || path.Contains("https://"))
        {
            item.Q<Label>("online-label").text = "⇓";
        }
        else
        {
            item.Q<Label>("online-label").text = "";
        }

        // Q returns null when the row has no favourite-label, and the resulting exception is
        // swallowed here.
        try
        {
            item.Q<Label>("favourite-label").text = "";
        }
        catch (Exception)
        {
        }

        // Every bind of a web row starts a download. Forget discards the task, so binding never
        // waits for the download and its errors are not observed here.
        if (!string.IsNullOrEmpty(path) && path.StartsWith("http", StringComparison.OrdinalIgnoreCase))
        {
            DownloadFileAsync(path, item, true).Forget();
        }

        item.RegisterCallback<PointerDownEvent>(PlaylistItemOnPointerDownEvent);
        item.RegisterCallback<PointerDownEvent>(PlaylistReorderOnPointerDown);
        item.RegisterCallback<PointerMoveEvent>(PlaylistReorderOnPointerMove);
        item.RegisterCallback<PointerUpEvent>(PlaylistReorderOnPointerUp);
        item.RegisterCallback<PointerLeaveEvent>(PlaylistReorderOnPointerLeave);
    }

    /// <summary>
    /// Fills a track-order row. Only the select handler is attached, so these rows cannot be
    /// dragged to reorder.
    /// </summary>
    private void BindTrackOrderPlaylistItem(VisualElement item, int index)
    {
        item.UnregisterCallback<PointerDownEvent>(PlaylistItemOnPointerDownEvent);

        var data = _listViewPlaylist.itemsSource as List<(string, string, string, string)>;
        if (data == null || index < 0 || index >= data.Count)
        {
            return;
        }

        var (title, path, created, team) = data[index];
        item.Q<Label>("name-label").text = title;
        // The full path goes into the tooltip because the row itself shows only the title.
        item.tooltip = path;
        var teamOrderLabel = item.Q<Label>("team-label");
        if (teamOrderLabel != null)
        {
            teamOrderLabel.text = team ?? "";
        }

        item.userData = (path, title, index, created, team);

        if (path.Contains("http://") || path.Contains("https://"))
        {
            item.Q<Label>("back-label").text = "⇓";
        }
        else
        {
            // Shows the extension without its dot, upper-cased: "song.mp3" gives "MP3", and a path
            // with no extension gives an empty label.
            item.Q<Label>("back-label").text = System.IO.Path.GetExtension(path).TrimStart('.').ToUpperInvariant();
        }

        try
        {
            item.Q<Label>("favourite-label").text = "";
        }
        catch (Exception)
        {
        }

        item.RegisterCallback<PointerDownEvent>(PlaylistItemOnPointerDownEvent);
    }


    /// <summary>
    /// Downloaded web files are stored directly under ApplicationData.basePath.
    /// </summary>
    private static string TempDownloadWebFolder => ApplicationData.basePath;
}
