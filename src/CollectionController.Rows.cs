using System;
using System.Collections;
using UnityEngine;
using UnityEngine.UIElements;

public partial class CollectionController : MonoBehaviour
{
    /// <summary>
    /// A press becomes a drag only after the pointer has moved this far (panel pixels).
    /// </summary>
    private const float DragThreshold = 5f;
    /// <summary>
    /// The row menu on show; its button 0 closes it.
    /// </summary>
    private TrackMenuContext _trackMenu;

    #region Collection rows

    private void OnPointerDownEvent(PointerDownEvent evt)
    {
        VisualElement item = evt.currentTarget as VisualElement;
        if (!(item?.userData is ValueTuple<string, string, int, string> data)) return;
        var (path, title, index, created) = data;
        if (evt.button == 1)
        {
            // The new menu takes the place of one still open.
            CloseTrackMenu();
            ShowContextMenu(evt.position, title, path, created, item);
            return;
        }
        if (evt.button != 0) return;
        // A press on the star toggles the favourite and starts nothing else.
        if (evt.target == item.Q<Label>("favourite-label"))
        {
            AddTrackToFavourite(title, path, item);
            return;
        }
        if (IsDoubleClick(evt.clickCount, (title, index)))
        {
            StartTrack(path);
            return;
        }
        // A press may become a drag onto the queue; the row keeps the pointer until it is released.
        _draggedItem = item;
        _dragStartPos = evt.position;
        _isDragging = false;
        item.CaptureMouse();
    }

    private void OnPointerMove(PointerMoveEvent evt)
    {
        if (_draggedItem == null) return;
        if (!_isDragging)
        {
            if (Vector2.Distance(evt.position, _dragStartPos) < DragThreshold) return;
            _isDragging = true;
            var (path, title, _, _) = ((string, string, int, string))_draggedItem.userData;
            if (_currentDragGhost != null)
            {
                _dragGhostTexts[0].text = title;
                if (_dragGhostTexts.Length > 1) _dragGhostTexts[1].text = path;
                _currentDragGhost.SetActive(true);
            }
        }
        // The ghost is a UGUI object: its y counts from the bottom of the screen.
        if (_currentDragGhost != null)
            _currentDragGhost.transform.position = new Vector2(evt.position.x, Screen.height - evt.position.y);
    }

    private void OnPointerUp(PointerUpEvent evt)
    {
        if (_draggedItem == null) return;
        var (path, title, _, created) = ((string, string, int, string))_draggedItem.userData;
        bool onQueue = _isDragging && _listViewPlaylist.worldBound.Contains(evt.position);
        EndDrag();
        // Update hides the ghost on the release.
        if (onQueue) AddToPlaylist(title, path, created);
    }

    private void OnPointerLeave(PointerLeaveEvent evt)
    {
        // Leaving the row ends a press that has not become a drag; a drag goes on to the queue.
        if (_draggedItem != null && !_isDragging) EndDrag();
    }

    private void EndDrag()
    {
        _draggedItem.ReleaseMouse();
        _draggedItem = null;
        _isDragging = false;
    }

    /// <summary>
    /// A second press on the same row within DoubleClickTime (or one the system counts as double).
    /// </summary>
    private bool IsDoubleClick(int clickCount, (string title, int index) data)
    {
        bool isDouble = clickCount > 1 || (_lastClickedData == data && Time.unscaledTime - _lastClickTime <= DoubleClickTime);
        _lastClickTime = Time.unscaledTime;
        _lastClickedData = isDouble ? null : data;
        return isDouble;
    }

    #endregion

    #region Queue and order rows

    private void PlaylistItemOnPointerDownEvent(PointerDownEvent evt)
    {
        VisualElement item = evt.currentTarget as VisualElement;
        if (!(item?.userData is ValueTuple<string, string, int, string, string> data)) return;
        var (path, title, index, _, team) = data;
        if (evt.button == 1)
        {
            if (_listViewPlaylist.itemsSource == _allTracksOrder)
                ShowContextMenuOrderItem(evt.position, title, path, index, team);
            else
                ShowContextMenuPlaylistItem(evt.position, title, path, index);
        }
        else if (evt.button == 0 && IsDoubleClick(evt.clickCount, (title, index)))
        {
            StartTrack(path);
        }
    }

    private void PlaylistReorderOnPointerDown(PointerDownEvent evt)
    {
        VisualElement item = evt.currentTarget as VisualElement;
        if (evt.button != 0 || !(item?.userData is ValueTuple<string, string, int, string, string> data)) return;
        _playlistDraggedItem = item;
        _playlistDragStartPos = evt.position;
        _playlistDragFromIndex = data.Item3;
        _isPlaylistReorderDragging = false;
        item.CaptureMouse();
    }

    private void PlaylistReorderOnPointerMove(PointerMoveEvent evt)
    {
        if (_playlistDraggedItem != null && Vector2.Distance(evt.position, _playlistDragStartPos) >= DragThreshold)
            _isPlaylistReorderDragging = true;
    }

    private void PlaylistReorderOnPointerUp(PointerUpEvent evt)
    {
        if (_playlistDraggedItem == null) return;
        bool moved = _isPlaylistReorderDragging;
        EndPlaylistReorder();
        if (moved) MovePlaylistTrack(_playlistDragFromIndex, PlaylistIndexAt(evt.position));
    }

    private void PlaylistReorderOnPointerLeave(PointerLeaveEvent evt)
    {
        if (_playlistDraggedItem != null && !_isPlaylistReorderDragging) EndPlaylistReorder();
    }

    private void EndPlaylistReorder()
    {
        _playlistDraggedItem.ReleaseMouse();
        _playlistDraggedItem = null;
        _isPlaylistReorderDragging = false;
    }

    /// <summary>
    /// The queue index of the row under the pointer, or -1 off the rows.
    /// </summary>
    private int PlaylistIndexAt(Vector2 position)
    {
        foreach (VisualElement row in _listViewPlaylist.Query<VisualElement>(className: "playlist-item").ToList())
        {
            if (row.worldBound.Contains(position) && row.userData is ValueTuple<string, string, int, string, string> data)
                return data.Item3;
        }
        return -1;
    }

    /// <summary>
    /// Moves the queue entry at from to index to; the others close up behind it.
    /// </summary>
    private void MovePlaylistTrack(int from, int to)
    {
        if (from < 0 || to < 0 || from == to || from >= _allTracksPlaylist.Count || to >= _allTracksPlaylist.Count) return;
        var track = _allTracksPlaylist[from];
        _allTracksPlaylist.RemoveAt(from);
        _allTracksPlaylist.Insert(to, track);
        _listViewPlaylist.itemsSource = null;
        _listViewPlaylist.itemsSource = _allTracksPlaylist;
        _listViewPlaylist.selectedIndex = to;
    }

    /// <summary>
    /// The queue row's menu, on the prefab of the order menu: close, play, up, down, remove.
    /// </summary>
    void ShowContextMenuPlaylistItem(Vector2 screenPosition, string name, string path, int index)
    {
        GameObject menu = Instantiate(playlistItemContextMenuPrefab, dialogTransform);
        menu.GetComponent<PrefabContextMenu>().SetTitle(ApplicationData.ENGLISH ? "Queue" : "Очередь");
        RectTransform rectTransform = menu.GetComponent<RectTransform>();
        rectTransform.position = new Vector2(screenPosition.x + rectTransform.rect.width / 6, Screen.height - screenPosition.y + rectTransform.rect.height / 6);

        UnityEngine.UI.Button[] buttons = menu.GetComponentsInChildren<UnityEngine.UI.Button>();
        if (buttons.Length > 1)
            buttons[1].GetComponentInChildren<TMPro.TextMeshProUGUI>().text = ApplicationData.ENGLISH ? "Play" : "Воспроизвести";
        Action[] actions =
        {
            null,
            () => StartTrack(path),
            () => MoveTrackUp(name, path),
            () => MoveTrackDown(name, path),
            () => RemoveTrackFromPlaylist(name, path, index)
        };
        for (int i = 0; i < buttons.Length && i < actions.Length; i++)
        {
            Action action = actions[i];
            buttons[i].onClick.AddListener(() =>
            {
                action?.Invoke();
                Destroy(menu);
            });
        }
    }

    #endregion

    #region Row menu

    /// <summary>
    /// Button 0 of the row menu: closes the menu, as TrackMenuContext.CloseMenu does.
    /// </summary>
    void CloseTrackMenu()
    {
        _trackMenu?.CloseMenu();
    }

    #endregion

    /// <summary>
    /// Turns an OS drop position into UI Toolkit panel coordinates.
    /// </summary>
    private Vector2 ScreenToPanel(Vector2 position)
    {
        // The OS counts physical pixels; the panel counts them at 96 dpi.
        return uiScale > 0f ? position / uiScale : position;
    }

    private void ShowErrorDialog(string title, string message)
    {
        Instantiate(dialogPrefab, dialogTransform).GetComponent<Dialog>().Setup(title, message, 2);
    }
}

public static class BlinkExtensions
{
    /// <summary>
    /// Blinks the element (a new guest order has arrived) on host's coroutines until the orders
    /// view opens.
    /// </summary>
    public static void StartBlink(this VisualElement element, MonoBehaviour host, float period, float minOpacity, float maxOpacity)
    {
        // One blink at a time: each new order calls this again.
        if (element.ClassListContains("blinking")) return;
        element.AddToClassList("blinking");
        host.StartCoroutine(Blink(element, period, minOpacity, maxOpacity));
    }

    /// <summary>
    /// Opacity swings between maxOpacity and minOpacity once a period while the element keeps its
    /// "blink" class (ShowOrder takes it away).
    /// </summary>
    static IEnumerator Blink(VisualElement element, float period, float minOpacity, float maxOpacity)
    {
        float start = Time.unscaledTime;
        while (element.ClassListContains("blink"))
        {
            element.style.opacity = Mathf.Lerp(maxOpacity, minOpacity, Mathf.PingPong((Time.unscaledTime - start) * 2f / period, 1f));
            yield return null;
        }
        element.style.opacity = maxOpacity;
        element.RemoveFromClassList("blinking");
    }
}
