/*
 * Builds and maintains the collection table's header row and column widths, and maps track paths
 * to the names of online lists. Five header cells sit above the list view, each clickable for
 * sorting and each with a drag handle on its right edge. Widths live in per-column fields that are
 * loaded from PlayerPrefs, applied identically to header cells and to visible row labels, changed
 * live while dragging, and saved only when the pointer is released. Load the widths before the
 * header is ensured so the first layout uses the stored values. A header click changes the sort
 * column or direction and then either re-runs the current search or re-sorts the items already
 * shown.
 */
using Cysharp.Threading.Tasks;
using SQL;
using UnityEngine;
using UnityEngine.UIElements;
using Cursor = UnityEngine.Cursor;

public partial class CollectionController
{
    /// <summary>
    /// Rebuilds _onlineCollectionNameByPath only while _onlineCollectionLookupDirty is set;
    /// otherwise the cached map is kept as is, so the flag has to be raised whenever the global
    /// lists change.
    /// </summary>
    private void EnsureOnlineCollectionLookup()
    {
        if (!_onlineCollectionLookupDirty)
            return;

        // Clearing first stops paths that no longer belong to any list from lingering in the map.
        _onlineCollectionNameByPath.Clear();
        var playlists = ApplicationData.globalKaraokeLists;
        if (playlists != null)
        {
            foreach (var playlist in playlists)
            {
                // Only playlists whose info Type equals 1 contribute; null playlists and playlists
                // without info are skipped.
                if (playlist?.playlistInfo == null || playlist.playlistInfo.Type != 1)
                    continue;

                // A null list name is stored as an empty string, so a looked-up path never maps to
                // null.
                var listName = playlist.playlistInfo.Name ?? "";
                var tracks = playlist.list;
                if (tracks == null)
                    continue;

                foreach (var track in tracks)
                {
                    if (string.IsNullOrEmpty(track.path))
                        continue;

                    // The indexer overwrites rather than throwing, so a path found in several
                    // lists keeps the name of the last list visited; a path in list A and then
                    // list B maps to B.
                    _onlineCollectionNameByPath[track.path] = listName;
                }
            }
        }

        // The flag is cleared even when there are no playlists, so an empty map stays cached until
        // the flag is raised again.
        _onlineCollectionLookupDirty = false;
    }

    private void LoadCollectionColumnWidths()
    {
        // Each read falls back to the field's current value when no key is stored, so the field
        // defaults must already be set; every result is then rounded and clamped.
        _collectionNameColumnWidth = NormalizeCollectionColumnWidth(PlayerPrefs.GetFloat(GetCollectionColumnPrefKey(CollectionSortColumn.Name), _collectionNameColumnWidth));
        _collectionSourceColumnWidth = NormalizeCollectionColumnWidth(PlayerPrefs.GetFloat(GetCollectionColumnPrefKey(CollectionSortColumn.Source), _collectionSourceColumnWidth));
        _collectionTypeColumnWidth = NormalizeCollectionColumnWidth(PlayerPrefs.GetFloat(GetCollectionColumnPrefKey(CollectionSortColumn.Type), _collectionTypeColumnWidth));
        _collectionOnlineColumnWidth = NormalizeCollectionColumnWidth(PlayerPrefs.GetFloat(GetCollectionColumnPrefKey(CollectionSortColumn.Online), _collectionOnlineColumnWidth));
        _collectionFavouriteColumnWidth = NormalizeCollectionColumnWidth(PlayerPrefs.GetFloat(GetCollectionColumnPrefKey(CollectionSortColumn.Favourite), _collectionFavouriteColumnWidth));
    }

    private float NormalizeCollectionColumnWidth(float width)
    {
        // Rounds to a whole pixel, then raises anything below the minimum; a raw 120.4 becomes
        // 120, and a negative drag result becomes CollectionColumnMinWidth.
        return Mathf.Max(CollectionColumnMinWidth, Mathf.Round(width));
    }

    private string GetCollectionColumnPrefKey(CollectionSortColumn column)
    {
        // The key is the prefix followed by the enum member's name, so renaming a member leaves
        // its saved width under the old key.
        return CollectionColumnPrefsPrefix + column.ToString();
    }

    private float GetCollectionColumnWidth(CollectionSortColumn column)
    {
        // None, or any column without its own field, reports the minimum width.
        switch (column)
        {
            case CollectionSortColumn.Name:
                return _collectionNameColumnWidth;
            case CollectionSortColumn.Source:
                return _collectionSourceColumnWidth;
            case CollectionSortColumn.Type:
                return _collectionTypeColumnWidth;
            case CollectionSortColumn.Online:
                return _collectionOnlineColumnWidth;
            case CollectionSortColumn.Favourite:
                return _collectionFavouriteColumnWidth;
            default:
                return CollectionColumnMinWidth;
        }
    }

    /// <summary>
    /// Drag moves pass save false so PlayerPrefs are not written on every pointer move; only the
    /// release passes true.
    /// </summary>
    private void SetCollectionColumnWidth(CollectionSortColumn column, float width, bool save)
    {
        width = NormalizeCollectionColumnWidth(width);

        switch (column)
        {
            case CollectionSortColumn.Name:
                _collectionNameColumnWidth = width;
                break;
            case CollectionSortColumn.Source:
                _collectionSourceColumnWidth = width;
                break;
            case CollectionSortColumn.Type:
                _collectionTypeColumnWidth = width;
                break;
            case CollectionSortColumn.Online:
                _collectionOnlineColumnWidth = width;
                break;
            case CollectionSortColumn.Favourite:
                _collectionFavouriteColumnWidth = width;
                break;
        }

        if (save)
        {
            PlayerPrefs.SetFloat(GetCollectionColumnPrefKey(column), width);
            PlayerPrefs.Save();
        }
    }

    /// <summary>
    /// Does nothing while the list view is null; otherwise it creates the header once, attaches it
    /// if needed, and reapplies margins, borders and widths on every call.
    /// </summary>
    private void EnsureCollectionTableHeader()
    {
        if (_listViewCollection == null)
            return;

        if (_collectionTableHeader == null)
            _collectionTableHeader = CreateCollectionTableHeader();

        // Attaches only while the header is detached and the list view already has a parent;
        // before that, a later call has to attach it.
        if (_collectionTableHeader.parent == null && _listViewCollection.parent != null)
        {
            // Inserting at the list view's own index pushes the list view down one slot, so the
            // header sits directly above it.
            var index = _listViewCollection.parent.IndexOf(_listViewCollection);
            if (index >= 0)
                _listViewCollection.parent.Insert(index, _collectionTableHeader);
            else
                _listViewCollection.parent.Add(_collectionTableHeader);
        }

        ApplyCollectionTableLayoutChrome();
        ApplyCollectionHeaderColumnWidths();
    }

    private void ApplyCollectionTableLayoutChrome()
    {
        // The header and list share left and right margins and padding so their columns line up;
        // the list's top margin and the header's bottom margin are both zero so the two touch.
        if (_listViewCollection != null)
        {
            _listViewCollection.style.marginTop = 0f;
            _listViewCollection.style.marginRight = CollectionTableMarginRight;
            _listViewCollection.style.marginBottom = CollectionTableMarginBottom;
            _listViewCollection.style.marginLeft = CollectionTableMarginLeft;
            _listViewCollection.style.paddingTop = CollectionTablePaddingTop;
            _listViewCollection.style.paddingRight = CollectionTablePaddingRight;
            _listViewCollection.style.paddingBottom = CollectionTablePaddingBottom;
            _listViewCollection.style.paddingLeft = CollectionTablePaddingLeft;
            SetCollectionTableBorder(_listViewCollection, true, true, true, true);
        }

        if (_collectionTableHeader != null)
        {
            _collectionTableHeader.style.marginTop = CollectionTableMarginTop;
            _collectionTableHeader.style.marginRight = CollectionTableMarginRight;
            _collectionTableHeader.style.marginBottom = 0f;
            _collectionTableHeader.style.marginLeft = CollectionTableMarginLeft;
            _collectionTableHeader.style.paddingTop = CollectionTablePaddingTop;
            _collectionTableHeader.style.paddingRight = CollectionTablePaddingRight;
            _collectionTableHeader.style.paddingBottom = CollectionTablePaddingBottom;
            _collectionTableHeader.style.paddingLeft = CollectionTablePaddingLeft;
            SetCollectionTableBorder(_collectionTableHeader, true, true, true, true);
        }
    }

    private void SetCollectionTableBorder(VisualElement element, bool top, bool right, bool bottom, bool left)
    {
        if (element == null)
            return;

        // Each side gets either the shared border width or zero, while all four colors are always
        // set.
        element.style.borderTopWidth = top ? CollectionTableBorderWidth : 0f;
        element.style.borderRightWidth = right ? CollectionTableBorderWidth : 0f;
        element.style.borderBottomWidth = bottom ? CollectionTableBorderWidth : 0f;
        element.style.borderLeftWidth = left ? CollectionTableBorderWidth : 0f;
        element.style.borderTopColor = CollectionTableBorderColor;
        element.style.borderRightColor = CollectionTableBorderColor;
        element.style.borderBottomColor = CollectionTableBorderColor;
        element.style.borderLeftColor = CollectionTableBorderColor;
    }

    private VisualElement CreateCollectionTableHeader()
    {
        // A fixed 32 px height with flexShrink 0 keeps the list from squeezing the header, and it
        // spans the full width.
        var header = new VisualElement
        {
            name = "collection-table-header",
            style =
            {
                flexDirection = FlexDirection.Row,
                alignItems = Align.Center,
                height = 32,
                minHeight = 32,
                flexShrink = 0,
                width = Length.Percent(100f),
                marginLeft = 0,
                marginRight = 0,
                marginTop = 0,
                marginBottom = 0,
                backgroundColor = new Color(0.12f, 0.12f, 0.12f, 0.95f)
            }
        };

        // The order of these cells is the visible column order, and it matches the label order
        // used for rows in ApplyCollectionRowColumnWidths.
        header.Add(CreateCollectionHeaderCell(CollectionSortColumn.Name));
        header.Add(CreateCollectionHeaderCell(CollectionSortColumn.Source));
        header.Add(CreateCollectionHeaderCell(CollectionSortColumn.Type));
        header.Add(CreateCollectionHeaderCell(CollectionSortColumn.Online));
        header.Add(CreateCollectionHeaderCell(CollectionSortColumn.Favourite));

        return header;
    }

    private VisualElement CreateCollectionHeaderCell(CollectionSortColumn column)
    {
        // The name comes from the column so ApplyCollectionHeaderColumnWidths can find the cell
        // again with Q.
        var cell = new VisualElement
        {
            name = GetCollectionHeaderCellName(column)
        };
        cell.style.flexDirection = FlexDirection.Row;
        cell.style.alignItems = Align.Center;
        cell.style.position = Position.Relative;
        cell.style.flexShrink = 0;
        cell.style.height = Length.Percent(100f);
        cell.style.marginLeft = 0;
        cell.style.marginRight = 0;
        cell.style.marginTop = 0;
        cell.style.marginBottom = 0;
        var isResizable = true;
        cell.style.paddingLeft = 6;
        // The wider right padding keeps the label text clear of the 12 px resize handle at the
        // cell's right edge.
        cell.style.paddingRight = isResizable ? 14 : 6;
        cell.style.paddingTop = 0;
        cell.style.paddingBottom = 0;
        cell.style.borderLeftWidth = 0;
        cell.style.borderRightWidth = 0;
        cell.style.borderTopWidth = 0;
        cell.style.borderBottomWidth = 0;
        // Position picking lets the cell itself receive hover and click events.
        cell.pickingMode = PickingMode.Position;
        cell.tooltip = isResizable
            ? (ApplicationData.ENGLISH ? "Click to sort. Drag the right edge to resize." : "Клик — сортировка. Тяните правую границу — ресайз.")
            : (ApplicationData.ENGLISH ? "Click to sort." : "Клик — сортировка.");

        var label = new Label
        {
            name = GetCollectionHeaderLabelName(column)
        };
        label.style.unityFontStyleAndWeight = FontStyle.Bold;
        label.style.unityTextAlign = GetCollectionHeaderTextAlign(column);
        label.style.overflow = Overflow.Hidden;
        label.style.whiteSpace = WhiteSpace.NoWrap;
        label.style.textOverflow = TextOverflow.Ellipsis;
        label.style.marginLeft = 0;
        label.style.marginRight = 0;
        label.style.marginTop = 0;
        label.style.marginBottom = 0;
        label.style.paddingLeft = 0;
        label.style.paddingRight = 0;
        label.style.paddingTop = 0;
        label.style.paddingBottom = 0;
        // The label fills the fixed-width cell and is cut with an ellipsis when its text is
        // longer.
        label.style.flexGrow = 1;
        label.style.flexShrink = 1;
        cell.Add(label);

        if (isResizable)
        {
            var handle = new VisualElement
            {
                name = "resize-handle"
            };
            handle.AddToClassList("column-resize-handle");
            handle.style.position = Position.Absolute;
            // With a width of 12 and right set to -5.5 px, the handle straddles the cell's right
            // edge, 6.5 px inside and 5.5 px outside, so its centered line falls near the border.
            handle.style.right = new Length(-5.5f, LengthUnit.Pixel);
            handle.style.top = 0;
            handle.style.bottom = 0;
            handle.style.width = 12;
            handle.style.flexDirection = FlexDirection.Row;
            handle.style.justifyContent = Justify.Center;
            handle.style.alignItems = Align.Stretch;
            handle.pickingMode = PickingMode.Position;
            handle.tooltip = ApplicationData.ENGLISH
                ? "Drag to resize column"
                : "Тянуть для изменения ширины столбца";

            var visibleLine = new VisualElement
            {
                name = "resize-visible-line"
            };
            visibleLine.style.width = 1;
            visibleLine.style.minWidth = 1;
            visibleLine.style.maxWidth = 1;
            visibleLine.style.backgroundColor = new Color(1f, 1f, 1f, 0.55f);
            visibleLine.style.marginTop = 0;
            // The negative bottom margin lets the line reach 4 px below the handle.
            visibleLine.style.marginBottom = -4;
            // Ignoring picking sends pointer events to the handle rather than to the 1 px line.
            visibleLine.pickingMode = PickingMode.Ignore;
            handle.Add(visibleLine);

            handle.RegisterCallback<PointerEnterEvent>(OnCollectionColumnResizeHandleEnter);
            handle.RegisterCallback<PointerLeaveEvent>(OnCollectionColumnResizeHandleLeave);
            // Each lambda captures this cell's column, so the shared handlers can ignore events
            // that belong to another column's drag.
            handle.RegisterCallback<PointerDownEvent>(evt => BeginCollectionColumnResize(evt, column));
            handle.RegisterCallback<PointerMoveEvent>(evt => ContinueCollectionColumnResize(evt, column));
            handle.RegisterCallback<PointerUpEvent>(evt => EndCollectionColumnResize(evt, column));
            handle.RegisterCallback<PointerCancelEvent>(evt => CancelCollectionColumnResize(evt, column));
            cell.Add(handle);
        }

        cell.RegisterCallback<PointerEnterEvent>(OnCollectionHeaderCellEnter);
        cell.RegisterCallback<PointerLeaveEvent>(OnCollectionHeaderCellLeave);
        // Clicks inside the short window that opens when a drag ends are dropped, so releasing a
        // resize over the header does not also sort.
        cell.RegisterCallback<ClickEvent>(evt =>
        {
            if (Time.unscaledTime < _suppressHeaderClickUntil)
                return;

            SortCollectionBy(column);
            evt.StopPropagation();
        });
        return cell;
    }

    private string GetCollectionHeaderCellName(CollectionSortColumn column)
    {
        return "collection-header-cell-" + column.ToString();
    }

    private string GetCollectionHeaderLabelName(CollectionSortColumn column)
    {
        return "collection-header-label-" + column.ToString();
    }

    private TextAnchor GetCollectionHeaderTextAlign(CollectionSortColumn column)
    {
        // Name and Source align left, Favourite aligns right, and Type and Online are centered.
        if (column == CollectionSortColumn.Name || column == CollectionSortColumn.Source)
            return TextAnchor.MiddleLeft;
        if (column == CollectionSortColumn.Favourite)
            return TextAnchor.MiddleRight;
        return TextAnchor.MiddleCenter;
    }

    private void ApplyCollectionHeaderColumnWidths()
    {
        if (_collectionTableHeader == null)
            return;

        // Cells are found by the names set in CreateCollectionHeaderCell; a missing cell is
        // skipped by ApplyFixedWidth.
        ApplyFixedWidth(_collectionTableHeader.Q<VisualElement>(GetCollectionHeaderCellName(CollectionSortColumn.Name)), _collectionNameColumnWidth);
        ApplyFixedWidth(_collectionTableHeader.Q<VisualElement>(GetCollectionHeaderCellName(CollectionSortColumn.Source)), _collectionSourceColumnWidth);
        ApplyFixedWidth(_collectionTableHeader.Q<VisualElement>(GetCollectionHeaderCellName(CollectionSortColumn.Type)), _collectionTypeColumnWidth);
        ApplyFixedWidth(_collectionTableHeader.Q<VisualElement>(GetCollectionHeaderCellName(CollectionSortColumn.Online)), _collectionOnlineColumnWidth);
        ApplyFixedWidth(_collectionTableHeader.Q<VisualElement>(GetCollectionHeaderCellName(CollectionSortColumn.Favourite)), _collectionFavouriteColumnWidth);
    }

    private void ApplyCollectionRowColumnWidths(VisualElement row)
    {
        if (row == null)
            return;

        // Row labels are found by fixed names, and the Type column uses "back-label"; because
        // header and rows read the same fields, their columns line up.
        ApplyFixedWidth(row.Q<Label>("name-label"), _collectionNameColumnWidth);
        ApplyFixedWidth(row.Q<Label>("source-label"), _collectionSourceColumnWidth);
        ApplyFixedWidth(row.Q<Label>("back-label"), _collectionTypeColumnWidth);
        ApplyFixedWidth(row.Q<Label>("online-label"), _collectionOnlineColumnWidth);
        ApplyFixedWidth(row.Q<Label>("favourite-label"), _collectionFavouriteColumnWidth);
    }

    /// <summary>
    /// Width, min, max and flex basis all get the same value and shrink is off, so flex layout can
    /// neither stretch nor squash the column; the value is normalized again so any caller gets
    /// rounded, clamped widths.
    /// </summary>
    private void ApplyFixedWidth(VisualElement element, float width)
    {
        if (element == null)
            return;

        width = NormalizeCollectionColumnWidth(width);
        element.style.marginLeft = 0;
        element.style.marginRight = 0;
        element.style.marginTop = 0;
        element.style.marginBottom = 0;
        element.style.width = width;
        element.style.minWidth = width;
        element.style.maxWidth = width;
        element.style.flexBasis = width;
        element.style.flexShrink = 0;
    }

    private void OnCollectionColumnResizeHandleEnter(PointerEnterEvent evt)
    {
        // The custom cursor is applied only when one is assigned; otherwise the cursor stays as it
        // is.
        if (collectionColumnResizeCursor != null)
        {
            Cursor.SetCursor(
                collectionColumnResizeCursor,
                collectionColumnResizeCursorHotspot,
                CursorMode.Auto
            );
        }

        var handle = evt.currentTarget as VisualElement;
        SetResizeHandleHighlight(handle, true);
    }

    private void OnCollectionColumnResizeHandleLeave(PointerLeaveEvent evt)
    {
        // During a drag the pointer can leave the thin handle, so the resize cursor is kept until
        // the drag ends.
        if (!_isCollectionColumnResizing)
        {
            ResetCollectionColumnResizeCursor();
        }

        var handle = evt.currentTarget as VisualElement;
        SetResizeHandleHighlight(handle, false);
    }

    /// <summary>
    /// Resetting goes through RefreshCollectionFilterBusyCursor instead of setting a default cursor
    /// here.
    /// </summary>
    private void ResetCollectionColumnResizeCursor()
    {
        RefreshCollectionFilterBusyCursor();
    }

    private void SetResizeHandleHighlight(VisualElement handle, bool highlighted)
    {
        // The null-conditional covers a current target that is not a VisualElement.
        var visibleLine = handle?.Q<VisualElement>("resize-visible-line");
        if (visibleLine == null)
            return;

        visibleLine.style.backgroundColor = highlighted
            ? new Color(1f, 1f, 1f, 0.95f)
            : new Color(1f, 1f, 1f, 0.55f);
    }

    /// <summary>
    /// The start pointer x and start width are recorded so each move computes the width from the
    /// start, and per-move rounding does not build up.
    /// </summary>
    private void BeginCollectionColumnResize(PointerDownEvent evt, CollectionSortColumn column)
    {
        _isCollectionColumnResizing = true;
        _resizingCollectionColumn = column;
        _resizeStartMouseX = evt.position.x;
        _resizeStartColumnWidth = GetCollectionColumnWidth(column);

        var handle = evt.currentTarget as VisualElement;
        if (handle != null)
        {
            // Capturing the mouse keeps move and up events coming to this handle after the pointer
            // leaves it.
            handle.CaptureMouse();
            SetResizeHandleHighlight(handle, true);
        }

        if (collectionColumnResizeCursor != null)
        {
            Cursor.SetCursor(
                collectionColumnResizeCursor,
                collectionColumnResizeCursorHotspot,
                CursorMode.Auto
            );
        }
        // Stops the pointer-down from reaching any other handler, including ones on this same
        // element.
        evt.StopImmediatePropagation();
    }

    private void ContinueCollectionColumnResize(PointerMoveEvent evt, CollectionSortColumn column)
    {
        if (!_isCollectionColumnResizing || _resizingCollectionColumn != column)
            return;

        // Starting at x 300 with a width of 150, a pointer at 340 gives 190, and a pointer at 100
        // gives -50, which is clamped to the minimum.
        var delta = evt.position.x - _resizeStartMouseX;
        // The field changes without saving, then the header and the rows currently shown are
        // re-laid-out on each move.
        SetCollectionColumnWidth(column, _resizeStartColumnWidth + delta, false);
        ApplyCollectionHeaderColumnWidths();
        RefreshVisibleCollectionColumnWidths();
        evt.StopImmediatePropagation();
    }

    private void EndCollectionColumnResize(PointerUpEvent evt, CollectionSortColumn column)
    {
        if (!_isCollectionColumnResizing || _resizingCollectionColumn != column)
            return;

        // Writing the current width back with save true is what makes the dragged width persist,
        // and it happens only on release.
        SetCollectionColumnWidth(column, GetCollectionColumnWidth(column), true);
        _isCollectionColumnResizing = false;
        _resizingCollectionColumn = CollectionSortColumn.None;
        // Opens a 0.1 s window in unscaled time during which the header click handler ignores
        // clicks.
        _suppressHeaderClickUntil = Time.unscaledTime + 0.10f;

        var handle = evt.currentTarget as VisualElement;
        if (handle != null)
            handle.ReleaseMouse();

        ResetCollectionColumnResizeCursor();
        evt.StopImmediatePropagation();
    }

    /// <summary>
    /// Ends the drag like a release but skips the save, so the dragged width stays in the field for
    /// this session and is not written to PlayerPrefs.
    /// </summary>
    private void CancelCollectionColumnResize(PointerCancelEvent evt, CollectionSortColumn column)
    {
        if (!_isCollectionColumnResizing || _resizingCollectionColumn != column)
            return;

        _isCollectionColumnResizing = false;
        _resizingCollectionColumn = CollectionSortColumn.None;
        _suppressHeaderClickUntil = Time.unscaledTime + 0.10f;

        var handle = evt.currentTarget as VisualElement;
        if (handle != null)
            handle.ReleaseMouse();

        ResetCollectionColumnResizeCursor();
        evt.StopImmediatePropagation();
    }

    private void RefreshVisibleCollectionColumnWidths()
    {
        if (_listViewCollection == null)
            return;

        // Only row elements in the list view's hierarchy with the playlist-item class are updated;
        // ToList takes a snapshot before iterating.
        var rows = _listViewCollection.Query<VisualElement>(className: "playlist-item").ToList();
        foreach (var row in rows)
        {
            ApplyCollectionRowColumnWidths(row);
        }
    }

    private void SortCollectionBy(CollectionSortColumn column)
    {
        // While a filter operation is busy, the request is refused with feedback and the sort
        // state does not change.
        if (IsCollectionFilterOperationBusy())
        {
            ShowCollectionFilterBusyFeedback();
            return;
        }

        // Clicking the same column flips the direction, while a new column starts ascending: Name
        // ascending, click Name gives descending, then click Type gives Type ascending.
        if (_collectionSortColumn == column)
        {
            _collectionSortAscending = !_collectionSortAscending;
        }
        else
        {
            _collectionSortColumn = column;
            _collectionSortAscending = true;
        }

        UpdateCollectionHeaderTitles();

        // User explicitly changed sorting — run one full search/load pass.
        var text = _searchField != null ? _searchField.value : "";
        if (!string.IsNullOrWhiteSpace(text))
        {
            // The version is incremented before the search starts, and the new value is passed to
            // it so this search is tied to the latest version.
            var searchVersion = ++_collectionSearchVersion;
            SearchTracksAsync(text, searchVersion).Forget();
        }
        else
        {
            // An empty or whitespace-only search re-sorts the current items source instead of
            // running a new search.
            ApplyCollectionSortToCurrentItemsSourceAsync(true).Forget();
        }
    }
}
