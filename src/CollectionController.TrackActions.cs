/*
 * Handles track actions for the collection, the queue and the orders list: context menus built
 * from prefabs, moving and removing entries, adding to the queue or orders, and refreshing the
 * count labels on their buttons. The queue (_allTracksPlaylist) and the orders (_allTracksOrder)
 * are both shown through _listViewPlaylist, while the collection uses _listViewCollection over
 * _currentCollection. Each change follows one order: edit the list, clear and reassign
 * itemsSource, restore a selection in range, then, when the count changed, repaint the button
 * label. It also runs the collection search on the thread pool and applies the result only if it
 * is still current, creates a track table in SQLite, scans folders recursively for supported media
 * files, and reveals a file in the system file manager.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Mono.Data.Sqlite;
using SQL;
using TagLib;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using UnityEngine.UIElements;
using Vocalize;
using Vocalize.PackageEditor;
using Button = UnityEngine.UI.Button;
using Debug = UnityEngine.Debug;
using File = System.IO.File;
using Object = UnityEngine.Object;
using Path = System.IO.Path;

public partial class CollectionController : MonoBehaviour
{
    /// <summary>
    /// Builds the right-click menu for an entry in the orders list from a prefab and wires its
    /// buttons by position: 0 closes, 1 moves the order into the queue, 2 and 3 move it up or down,
    /// and 4 deletes it. Each binding is guarded by the button count, so a prefab with fewer
    /// buttons simply lacks the later actions. The name, path and index are captured when the menu
    /// opens, and every action destroys the menu afterwards.
    /// </summary>
    void ShowContextMenuOrderItem(Vector2 screenPosition, string name, string path, int index, string teamName)
    {
        GameObject menu = Object.Instantiate(playlistItemContextMenuPrefab, dialogTransform);
        menu.GetComponent<PrefabContextMenu>().SetTitle(ApplicationData.ENGLISH ? "Order" : "Заказ");
        RectTransform rectTransform = menu.GetComponent<RectTransform>();
        // The y is flipped against the screen height, so a y counted from the top becomes one
        // counted from the bottom, as RectTransform.position uses. With a 1080-pixel screen and a
        // click at y 200, the menu sits at 880 and is then shifted by a sixth of its own width and
        // height.
        float mY = Screen.height - screenPosition.y;
        Vector2 menuPosition = new Vector2(screenPosition.x + rectTransform.rect.width / 6, mY + rectTransform.rect.height / 6);
        rectTransform.position = menuPosition;

        Button[] buttons = menu.GetComponentsInChildren<Button>();
        if (buttons.Length > 1)
        {
            // The shared prefab's second button gets its label here to match the queue action
            // bound to it below.
            TextMeshProUGUI label = buttons[1].GetComponentInChildren<TextMeshProUGUI>();
            if (label != null)
            {
                label.text = ApplicationData.ENGLISH ? "Add to Queue" : "Добавить в очередь";
            }
        }
        if (buttons.Length > 0)
        {
            buttons[0].onClick.AddListener(() =>
            {
                Object.Destroy(menu);
            });
        }
        if (buttons.Length > 1)
        {
            buttons[1].onClick.AddListener(() =>
            {
                // The order is removed from orders by its captured index, then copied into the
                // queue with its team name and no creation time, so the queue is what stays shown.
                RemoveTrackFromOrder(name, path, index);
                AddToPlaylist(name, path, null, teamName);
                Object.Destroy(menu);
            });
        }
        if (buttons.Length > 2)
        {
            buttons[2].onClick.AddListener(() =>
            {
                MoveTrackOrderUp(name, path);
                Object.Destroy(menu);
            });
        }
        if (buttons.Length > 3)
        {
            buttons[3].onClick.AddListener(() =>
            {
                MoveTrackOrderDown(name, path);
                Object.Destroy(menu);
            });
        }
        if (buttons.Length > 4)
        {
            buttons[4].onClick.AddListener(() =>
            {
                // Removal goes by the index captured when the menu opened, so that index must
                // still point into _allTracksOrder when the button is clicked, or List.RemoveAt
                // throws.
                RemoveTrackFromOrder(name, path, index);
                Object.Destroy(menu);
            });
        }
    }

    /// <summary>
    /// Swaps the queue entry with its predecessor. The entry is the first tuple whose name and path
    /// both match, so among duplicates only the first moves. With [A, B, C], moving C finds index
    /// 2, swaps it with 1 to give [A, C, B], and selects row 1. The first row or an unknown track
    /// (index 0 or -1) is left alone.
    /// </summary>
    void MoveTrackUp(string name, string path)
    {
        int currentIndex = _allTracksPlaylist.FindIndex(track => track.name == name && track.path == path);
        if (currentIndex > 0)
        {
            var swap = _allTracksPlaylist[currentIndex - 1];
            _allTracksPlaylist[currentIndex - 1] = _allTracksPlaylist[currentIndex];
            _allTracksPlaylist[currentIndex] = swap;

            // Clearing itemsSource and assigning the same list again makes the ListView take the
            // reordered list afresh. The selection is set afterwards so that it follows the moved
            // row.
            _listViewPlaylist.itemsSource = null;
            _listViewPlaylist.itemsSource = _allTracksPlaylist;
            _listViewPlaylist.selectedIndex = currentIndex - 1;
        }
    }

    /// <summary>
    /// Same swap as MoveTrackUp, but on the orders list. The orders are shown through
    /// _listViewPlaylist too, so the view is pointed at _allTracksOrder.
    /// </summary>
    void MoveTrackOrderUp(string name, string path)
    {
        int currentIndex = _allTracksOrder.FindIndex(track => track.name == name && track.path == path);
        if (currentIndex > 0)
        {
            var swap = _allTracksOrder[currentIndex - 1];
            _allTracksOrder[currentIndex - 1] = _allTracksOrder[currentIndex];
            _allTracksOrder[currentIndex] = swap;

            _listViewPlaylist.itemsSource = null;
            _listViewPlaylist.itemsSource = _allTracksOrder;
            _listViewPlaylist.selectedIndex = currentIndex - 1;
        }
    }

    /// <summary>
    /// Mirror of MoveTrackUp towards the end. The guard excludes the last row and a missing track;
    /// with three entries, only indices 0 and 1 can move down, and the selection follows to index +
    /// 1.
    /// </summary>
    void MoveTrackDown(string name, string path)
    {
        int currentIndex = _allTracksPlaylist.FindIndex(track => track.name == name && track.path == path);
        if (currentIndex >= 0 && currentIndex < _allTracksPlaylist.Count - 1)
        {
            var swap = _allTracksPlaylist[currentIndex + 1];
            _allTracksPlaylist[currentIndex + 1] = _allTracksPlaylist[currentIndex];
            _allTracksPlaylist[currentIndex] = swap;

            _listViewPlaylist.itemsSource = null;
            _listViewPlaylist.itemsSource = _allTracksPlaylist;
            _listViewPlaylist.selectedIndex = currentIndex + 1;
        }
    }

    /// <summary>
    /// Orders counterpart of MoveTrackDown, again rebinding the shared playlist view to
    /// _allTracksOrder.
    /// </summary>
    void MoveTrackOrderDown(string name, string path)
    {
        int currentIndex = _allTracksOrder.FindIndex(track => track.name == name && track.path == path);
        if (currentIndex >= 0 && currentIndex < _allTracksOrder.Count - 1)
        {
            var swap = _allTracksOrder[currentIndex + 1];
            _allTracksOrder[currentIndex + 1] = _allTracksOrder[currentIndex];
            _allTracksOrder[currentIndex] = swap;

            _listViewPlaylist.itemsSource = null;
            _listViewPlaylist.itemsSource = _allTracksOrder;
            _listViewPlaylist.selectedIndex = currentIndex + 1;
        }
    }

    /// <summary>
    /// Builds the collection track menu. It positions the menu like the order menu, keeps the
    /// context in _trackMenu, and wires ten or twelve buttons by index. Buttons 0 to 9 are indexed
    /// without a length check, so the prefab must hold at least ten buttons, or an
    /// IndexOutOfRangeException stops the setup partway.
    /// </summary>
    void ShowContextMenu(Vector2 screenPosition, string name, string path, string created, VisualElement item)
    {
        GameObject menu = Object.Instantiate(contextMenuPrefab, dialogTransform);
        RectTransform rectTransform = menu.GetComponent<RectTransform>();
        float mY = Screen.height - screenPosition.y;
        Vector2 menuPosition = new Vector2(screenPosition.x + rectTransform.rect.width / 6, mY + rectTransform.rect.height / 6);
        rectTransform.position = menuPosition;

        Button[] buttons = menu.GetComponentsInChildren<Button>();
        // The menu's actions are TrackMenuContext's.
        TrackMenuContext context = new TrackMenuContext { owner = this, menu = menu, name = name, path = path, created = created, item = item, buttons = buttons };
        _trackMenu = context;

        // Favourite status is matched by path only, so the same file listed under another name
        // still counts as a favourite; FavChange shows that state on the menu.
        bool isFav = _allTracksFavourite.list.Any(i => i.path == path);

        PrefabContextMenu prefabContextMenu = menu.GetComponent<PrefabContextMenu>();
        prefabContextMenu.FavChange(isFav);
        buttons[7].gameObject.SetActive(true); // 8-я кнопка - Favorite

        buttons[0].onClick.AddListener(() => // Выключить
        {
            CloseTrackMenu();
        });

        buttons[1].onClick.AddListener(() => // Воспроизвести
        {
            context.PlayTrack();
        });

        buttons[2].onClick.AddListener(() => // Открыть папку
        {
            context.OpenTrackFolder();
        });

        buttons[3].onClick.AddListener(() => // Добавить в плейлист
        {
            context.AddTrackToPlaylist();
        });
        buttons[4].onClick.AddListener(() => // Редактировать текст
        {
            ApplicationData.KARAOKECONTROLLER.OpenEditorKaraoke(path);
        });

        buttons[5].onClick.AddListener(() => // Удалить со всех плейлистов
        {
            RemoveTrack(name, path);
        });

        // A path containing an http or https scheme anywhere is treated as remote: it gets the
        // download button (6) but loses the favourite toggle (7). Local paths hide the download
        // button instead.
        if (path.Contains("http://") || path.Contains("https://"))
        {
            buttons[7].gameObject.SetActive(false);
            buttons[6].onClick.AddListener(() => // Скачать
            {
                context.DownloadTrack(); // with its spinner on the row
            });
        }
        else
        {
            buttons[6].gameObject.SetActive(false);
        }

        // The favourite listener is added for remote tracks too, but there the button was hidden
        // above and cannot be clicked.
        buttons[7].onClick.AddListener(() => // Add/remove from favourite
        {
            ApplicationData.KARAOKECONTROLLER.FavouriteLogic(path);
        });

        // The LRC button (8) is shown only for paths ending in mp3, compared case-insensitively
        // and without checking for a dot. Its label changes only when the embedded lyrics carry
        // the marker.
        bool haveLRC = false;
        if (path.EndsWith("mp3", StringComparison.OrdinalIgnoreCase))
        {
            // TagLib reads the file's tags. Any read error is swallowed, which leaves haveLRC
            // false and the default label, so an unreadable file still gets a working menu.
            try
            {
                var fileTag = TagLib.File.Create(path);
                if (fileTag != null && fileTag.Tag != null)
                {
                    if (!string.IsNullOrEmpty(fileTag.Tag.Lyrics))
                    {
                        // Lyrics that start with this marker switch the button label to "Clear
                        // LRC"; only those are cleared by it.
                        if (fileTag.Tag.Lyrics.StartsWith("[Vocalize Encoding Lyrics]"))
                        {
                            haveLRC = true;
                            buttons[8].gameObject.GetComponentInChildren<TextMeshProUGUI>().text = ApplicationData.ENGLISH ? "Clear LRC" : "Очистить LRC";
                        }
                    }
                }
            }
            catch (Exception e)
            {
            }
        }
        else
        {
            buttons[8].gameObject.SetActive(false);
        }

        // The lambda reads haveLRC as set above; nothing later in this method changes it.
        buttons[8].onClick.AddListener(() => // Редактирование караоке
        {
            // The button is the LRC action; the editor is button 4's.
            NeuroLyrics(menu, item, null, path, haveLRC);
        });
        // Button 9 is always hidden in this menu.
        buttons[9].gameObject.SetActive(false);
        // Pre-listen and delete from the database, TrackMenuContext's other actions, follow.
        if (buttons.Length > 11)
        {
            // These two actions are bound only when the prefab has at least twelve buttons.
            buttons[10].onClick.AddListener(context.PreListen);
            buttons[11].onClick.AddListener(context.DeleteFromDatabase);
        }
    }

    /// <summary>
    /// Открыть редактор караоке для выбранного трека
    /// </summary>
    /// <param name="filePath">Путь к файлу mp3 или кфн</param>
    public void OpenKaraokeEditor(string filePath)
    {
        // Passing true finds the editor even when its GameObject is inactive. If no editor exists
        // at all, an error is logged and nothing is opened.
        var editor = Object.FindObjectOfType<VocalizePackageEditor>(true);
        if (editor == null)
        {
            Debug.LogError(ApplicationData.ProductName + "PackageEditor not found in scene.");
            return;
        }

        // Включаем сам редактор и его Canvas, если они были отключены
        editor.gameObject.SetActive(true);
        if (editor.canvas != null)
        {
            editor.canvas.gameObject.SetActive(true);
        }

        // The editor and its canvas are activated before this call, so the editor is visible when
        // it loads the file.
        editor.OpenFromPath(filePath);
    }

    /// <summary>
    /// This coroutine runs until it is stopped from outside; SmoothRotateStop only resets the
    /// rotation and does not stop it.
    /// </summary>
    IEnumerator SmoothRotate(Label label, float speed = 180f)
    {
        float angle = 0f;
        while (true)
        {
            // The angle advances by speed degrees per second of frame time and wraps at 360. At
            // the default 180 and 60 frames per second, that is 3 degrees a frame and one full
            // turn every two seconds.
            angle += speed * Time.deltaTime;
            angle %= 360f;

            label.transform.rotation = Quaternion.Euler(0, 0, angle);

            // Yielding null resumes the loop once per frame.
            yield return null;
        }
    }

    void SmoothRotateStop(Label label)
    {
        label.transform.rotation = Quaternion.identity;
    }

    /// <summary>
    /// Reveals a file in the system file manager. It throws ArgumentException on null or empty
    /// input and shows a "file not found" dialog for a missing file. Otherwise it starts explorer
    /// on Windows, open -R on macOS, or the shell on the containing folder elsewhere.
    /// </summary>
    public void OpenFolderAndSelectFile(string filePath)
    {
        if (string.IsNullOrEmpty(filePath))
            throw new ArgumentException("File path cannot be empty or null.", nameof(filePath));

        // --- Нормализуем путь в абсолютный, чтобы избежать проблем с двумя точками и пр. ---
        string safeFullPath = Path.GetFullPath(filePath.Replace('/', Path.DirectorySeparatorChar)
                                                   .Replace('\\', Path.DirectorySeparatorChar));

        // Both slash kinds were turned into the platform separator before GetFullPath, which also
        // resolves relative segments against the current directory. A mixed path such as
        // music/../songs\a.mp3 therefore becomes one absolute path.
        if (!File.Exists(safeFullPath))
        {
            // --- Если файл не найден, показываем диалоговое окно ---
            var dialog = Object.Instantiate(dialogPrefab, dialogTransform);
            if (ApplicationData.ENGLISH) dialog.GetComponent<Dialog>().Setup("Attention!", "File not found", 2);
            else dialog.GetComponent<Dialog>().Setup("Внимание!", "Файл не найден", 2);
            return;
        }

        // The folder is used only by the fallback branch, which opens the directory without
        // selecting the file.
        string folder = Path.GetDirectoryName(safeFullPath);

        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            // --- Windows ---
            // ВАЖНО: кавычки должны быть ВНУТРИ аргумента: /select,"C:\path\to\file.mp4"
            string args = $"/select,\"{safeFullPath}\"";

            // explorer.exe's /select switch opens the containing folder with the file highlighted.
            System.Diagnostics.Process.Start("explorer.exe", args);
        }
        else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            // macOS — выделить файл
            string args = $"-R \"{safeFullPath.Replace("\"", "\\\"")}\"";
            // Any double quote inside the path is backslash-escaped, so the quoted argument stays
            // one token for open -R, which reveals the file in Finder.
            System.Diagnostics.Process.Start("open", args);
        }
        else
        {
            // Другие ОС — просто открыть папку
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = folder,
                UseShellExecute = true
            });
        }
    }

    /// <summary>
    /// Removes every entry matching both name and path from _currentCollection.list only, so
    /// duplicates go together while the queue and orders lists keep their copies. The selection is
    /// restored by position. With five rows and row 4 selected, removing one leaves four rows;
    /// index 4 is then out of range, so row 3 is selected. An emptied list gets no selection.
    /// </summary>
    void RemoveTrack(string name, string path)
    {
        // Сохраняем текущий выбранный индекс до удаления
        int savedIndex = _listViewCollection.selectedIndex;

        _currentCollection.list.RemoveAll(track => track.name == name && track.path == path);
        _listViewCollection.itemsSource = null;
        _listViewCollection.itemsSource = _currentCollection.list;

        // Восстанавливаем выбранный индекс после обновления itemsSource
        // Используем сохраненный индекс, но проверяем, что он не выходит за границы
        if (savedIndex >= 0 && savedIndex < _currentCollection.list.Count)
        {
            _listViewCollection.selectedIndex = savedIndex;
        }
        else if (_currentCollection.list.Count > 0)
        {
            _listViewCollection.selectedIndex = _currentCollection.list.Count - 1;
        }
    }

    /// <summary>
    /// Removes by position, not by name or path, so index must point into _allTracksPlaylist at
    /// call time, or List.RemoveAt throws. The selection keeps its old index while that is still in
    /// range and otherwise moves to the new last row. The queue button's count is repainted
    /// afterwards.
    /// </summary>
    public void RemoveTrackFromPlaylist(string name, string path, int index)
    {
        // Сохраняем текущий выбранный индекс до удаления
        int savedIndex = _listViewPlaylist.selectedIndex;

        _allTracksPlaylist.RemoveAt(index);
        _listViewPlaylist.itemsSource = null;
        _listViewPlaylist.itemsSource = _allTracksPlaylist;

        // Восстанавливаем выбранный индекс после обновления itemsSource
        // Используем сохраненный индекс, но проверяем, что он не выходит за границы
        if (savedIndex >= 0 && savedIndex < _allTracksPlaylist.Count)
        {
            _listViewPlaylist.selectedIndex = savedIndex;
        }
        else if (_allTracksPlaylist.Count > 0)
        {
            _listViewPlaylist.selectedIndex = _allTracksPlaylist.Count - 1;
        }

        RepaintCountPlaylistBtn();
    }

    /// <summary>
    /// Orders counterpart of RemoveTrackFromPlaylist. It rebinds the shared playlist view to
    /// _allTracksOrder and refreshes the orders button count. ShowContextMenuOrderItem calls it
    /// both to delete an order and before moving an order into the queue.
    /// </summary>
    public void RemoveTrackFromOrder(string name, string path, int index)
    {
        // Сохраняем текущий выбранный индекс до удаления
        int savedIndex = _listViewPlaylist.selectedIndex;

        _allTracksOrder.RemoveAt(index);
        _listViewPlaylist.itemsSource = null;
        _listViewPlaylist.itemsSource = _allTracksOrder;

        // Восстанавливаем выбранный индекс после обновления itemsSource
        // Используем сохраненный индекс, но проверяем, что он не выходит за границы
        if (savedIndex >= 0 && savedIndex < _allTracksOrder.Count)
        {
            _listViewPlaylist.selectedIndex = savedIndex;
        }
        else if (_allTracksOrder.Count > 0)
        {
            _listViewPlaylist.selectedIndex = _allTracksOrder.Count - 1;
        }

        RepaintCountOrderBtn();
    }

    /// <summary>
    /// Playback is handed to the karaoke controller with the path only.
    /// </summary>
    void StartTrack(string path)
    {
        ApplicationData.KARAOKECONTROLLER.StartKFN(path);
    }

    /// <summary>
    /// Appends a (name, path, created, teamName) tuple to the queue, so duplicates are allowed. It
    /// then redraws the queue through ShowPlaylist and updates the count label. created defaults to
    /// null and teamName to empty, as when an order is moved into the queue.
    /// </summary>
    public void AddToPlaylist(string name, string path, string created = null, string teamName = "")
    {
        // A nameless or "._" entry is skipped before it is queued, so the queue, its view and
        // its counter stay in step.
        if (string.IsNullOrEmpty(name) || name.StartsWith("._"))
        {
            Debug.LogWarning("Пропущен файл: " + name);
            return;
        }

        _allTracksPlaylist.Add((name, path, created, teamName));

        Debug.Log(name);
        Debug.Log(path);

        ShowPlaylist();
        RepaintCountPlaylistBtn();
    }

    /// <summary>
    /// Stamps the order with the current UTC time in the round-trip "o" format, which ends in Z,
    /// before passing it to the shared insertion path.
    /// </summary>
    public void AddToOrder(string name, string path, string team_name)
    {
        string dbNow = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);

        AddToOrder_Internal(name, path, dbNow, team_name);
    }

    /// <summary>
    /// Always resolves to the player copy under StreamingAssets; the editor path helper is not used
    /// here.
    /// </summary>
    string GetFfmpegPath()
    {
        // Используем путь плеера
        return GetFfmpegPath_Player();
    }

    /// <summary>
    /// Looks for streamingAssetsPath/fftools/ffmpeg.exe and throws FileNotFoundException when it is
    /// missing. Callers therefore get either an existing path or an exception.
    /// </summary>
    string GetFfmpegPath_Player()
    {
        string exeName = "ffmpeg.exe";
        string ffmpegPathPlayer = Path.Combine(Application.streamingAssetsPath, "fftools", exeName);

        return EnsureExistsOrThrow(ffmpegPathPlayer, "ffmpeg (Player)");
    }

    // Редакторский путь (если нужен где-то явно)
    string GetFfmpegPath_Editor()
    {
        // Unlike the player path, this one has no .exe extension.
        string ffmpegPathEditor = Path.Combine(Application.dataPath, "Plugins", "FFTools", "ffmpeg");

        return EnsureExistsOrThrow(ffmpegPathEditor, "ffmpeg (Editor)");
    }

    /// <summary>
    /// Returns the path unchanged when the file exists; the label only names the tool in the
    /// exception message.
    /// </summary>
    string EnsureExistsOrThrow(string path, string label)
    {
        if (!File.Exists(path))
        {
            throw new FileNotFoundException($"{label} not found at: {path}");
        }
        return path;
    }

    /// <summary>
    /// Добавление заказа в список заказов `_allTracksOrder`.
    /// created — строка с датой заказа.
    /// </summary>
    void AddToOrder_Internal(string name, string path, string created, string team_name)
    {
        // As in AddToPlaylist, a skipped name is not stored.
        if (string.IsNullOrEmpty(name) || name.StartsWith("._"))
        {
            Debug.LogWarning("Пропущен файл: " + name);
            return;
        }

        _allTracksOrder.Add((name, path, created, team_name));

        Debug.Log(name);
        Debug.Log(path);

        // If the orders ListView has already been built, it is rebuilt so the new entry appears.
        // Before that, the orders button blinks instead. The count label below is updated either
        // way.
        if (_isListViewOrderInitialized)
        {
            InitializeListViewOrder(true);
        }
        else
        {
            InitUIToolkit.Instance.playlistOrderBtn.AddToClassList("blink");
            InitUIToolkit.Instance.playlistOrderBtn.StartBlink(this, 0.6f, 0.2f, 1f);
        }

        RepaintCountOrderBtn();
    }

    /// <summary>
    /// Sets the orders button text to the word followed by the count, e.g. "Orders 3", or to the
    /// word alone at zero, in English or Russian according to ApplicationData.ENGLISH. In this file
    /// it is called after each addition to or removal from _allTracksOrder.
    /// </summary>
    public void RepaintCountOrderBtn()
    {
        int count = _allTracksOrder.Count;
        if (ApplicationData.ENGLISH)
        {
            if (count != 0)
            {
                InitUIToolkit.Instance.playlistOrderBtn.text = "Orders " + count;
            }
            else
            {
                InitUIToolkit.Instance.playlistOrderBtn.text = "Orders";
            }
        }
        else
        {
            if (count != 0)
            {
                InitUIToolkit.Instance.playlistOrderBtn.text = "Заказы " + count;
            }
            else
            {
                InitUIToolkit.Instance.playlistOrderBtn.text = "Заказы";
            }
        }


    }

    /// <summary>
    /// Queue counterpart, e.g. "Queue 2" or "Очередь 2", with the plain word when the queue is
    /// empty.
    /// </summary>
    public void RepaintCountPlaylistBtn()
    {
        int count = _allTracksPlaylist.Count;
        if (ApplicationData.ENGLISH)
        {
            if (count != 0)
            {
                InitUIToolkit.Instance.playlistPlaylistBtn.text = "Queue " + count;
            }
            else
            {
                InitUIToolkit.Instance.playlistPlaylistBtn.text = "Queue";
            }
        }
        else
        {
            if (count != 0)
            {
                InitUIToolkit.Instance.playlistPlaylistBtn.text = "Очередь " + count;
            }
            else
            {
                InitUIToolkit.Instance.playlistPlaylistBtn.text = "Очередь";
            }
        }


    }

    /// <summary>
    /// Wraps the name in square brackets for use as an SQLite identifier. Any closing bracket is
    /// doubled so it cannot end the identifier early, and single quotes are doubled too: my]list
    /// becomes [my]]list] and Rock's becomes [Rock''s].
    /// </summary>
    internal static string EscapeTableName(string tableName)
    {
        return "[" + tableName.Replace("'", "''").Replace("]", "]]") + "]";
    }

    // Асинхронный поиск треков по введенному тексту
    private async Cysharp.Threading.Tasks.UniTask SearchTracksAsync(string searchText, int version, Playlist playlistOverride = null)
    {
        // Runs a search, or a plain reload when the text is blank. The lists are copied here on
        // the main thread, filtering and sorting run on the thread pool over those copies, and the
        // result is applied only if it is still current.
        _collectionOperationVersion++;
        // playlistOverride lets the search run over a given playlist. The result is still dropped
        // later unless that playlist is _currentCollection by then.
        var searchCollection = playlistOverride ?? _currentCollection;
        var currentSnapshot = searchCollection?.list != null
            ? new List<(string Name, string Path, string Created)>(searchCollection.list)
            : new List<(string Name, string Path, string Created)>();

        // With findAllTabs on, a non-empty search runs over the full collection plus every global
        // karaoke list, concatenated without removing duplicates. An empty search still shows only
        // the current collection.
        var findAllTabs = ApplicationData.findAllTabs;
        List<(string Name, string Path, string Created)> allTabsSnapshot = null;
        if (findAllTabs)
        {
            allTabsSnapshot = new List<(string Name, string Path, string Created)>();
            if (_allTracksCollection?.list != null)
            {
                allTabsSnapshot.AddRange(_allTracksCollection.list);
            }

            if (ApplicationData.globalKaraokeLists != null)
            {
                foreach (var playlist in ApplicationData.globalKaraokeLists)
                {
                    if (playlist?.list != null)
                    {
                        allTabsSnapshot.AddRange(playlist.list);
                    }
                }
            }
        }

        // Sort column, direction and sort context are captured on the main thread, so the
        // background sort uses the state at call time.
        var sortColumn = _collectionSortColumn;
        var ascending = _collectionSortAscending;
        var sortContext = CaptureCollectionSortContext(sortColumn);
        var trimmedSearchText = searchText?.Trim() ?? string.Empty;
        // The status texts depend on whether the trimmed text is empty: loading for a blank box,
        // searching otherwise, in both languages.
        var operationTokens = BeginCollectionFilterOperation(
            string.IsNullOrWhiteSpace(trimmedSearchText) ? "Loading collection..." : "Searching collection...",
            string.IsNullOrWhiteSpace(trimmedSearchText) ? "Загрузка коллекции..." : "Поиск по коллекции...");

        try
        {
            var filteredTracks = await Cysharp.Threading.Tasks.UniTask.RunOnThreadPool(() =>
            {
                List<(string Name, string Path, string Created)> results;

            if (string.IsNullOrWhiteSpace(searchText))
            {
                results = new List<(string Name, string Path, string Created)>(currentSnapshot);
            }
            else
            {
                // Делим строку поиска по пробелам и нормализуем каждое слово (нижний регистр + удаление диакритических знаков)
                string[] searchWords = searchText.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(w => RemoveDiacritics(w.Trim()).ToLowerInvariant())
                    .ToArray();

                var sourceList = findAllTabs && allTabsSnapshot != null ? allTabsSnapshot : currentSnapshot;
                // A track matches only if its normalized name contains every search word, in any
                // order. For example, "bjork hyper" matches "Hyperballad - Björk", which
                // normalizes to "hyperballad - bjork".
                results = sourceList.Where(track =>
                {
                    string normalizedName = RemoveDiacritics(track.Name ?? "").ToLowerInvariant();
                    return searchWords.All(word => normalizedName.Contains(word));
                }).ToList();
            }

                // Both branches are sorted here on the background thread, so a blank search
                // returns the snapshot in the current sort order.
                SortCollectionListInPlace(results, sortColumn, ascending, sortContext);
                return results;
            }, configureAwait: true, cancellationToken: default);

            // Control returns to the main thread before the ListView is touched.
            await Cysharp.Threading.Tasks.UniTask.SwitchToMainThread();

            // The result is dropped if the search version has moved on or the shown collection
            // changed while it ran. This keeps an older, slower search from overwriting a newer
            // one.
            if (version != _collectionSearchVersion || searchCollection != _currentCollection)
            {
                return;
            }

            // The view's itemsSource becomes the list built for this search, not
            // _currentCollection.list itself.
            _listViewCollection.itemsSource = filteredTracks;
            _listViewCollection.Rebuild();
            UpdateCollectionHeaderTitles();
            CompleteCollectionFilterOperation(
                operationTokens,
                string.IsNullOrWhiteSpace(trimmedSearchText)
                    ? $"Collection loaded: {filteredTracks.Count}"
                    : $"Search completed: {filteredTracks.Count}",
                string.IsNullOrWhiteSpace(trimmedSearchText)
                    ? $"Коллекция загружена: {filteredTracks.Count}"
                    : $"Поиск завершён: {filteredTracks.Count}");
        }
        finally
        {
            // Covers exits that skipped the counted completion above, such as the stale-result
            // return or an exception. If these tokens are still the latest filter operation and it
            // is still marked running, the status is closed with a message that has no count.
            if (operationTokens.filterVersion == _collectionFilterOperationVersion && _isCollectionFilterOperationRunning)
            {
                CompleteCollectionFilterOperation(
                    operationTokens,
                    string.IsNullOrWhiteSpace(trimmedSearchText) ? "Collection loaded" : "Search completed",
                    string.IsNullOrWhiteSpace(trimmedSearchText) ? "Коллекция загружена" : "Поиск завершён");
            }
        }
    }

    /// <summary>
    /// Strips combining accents. FormD splits "é" into "e" plus a combining acute, the
    /// NonSpacingMark filter drops the mark, and FormC recomposes what remains, so "Beyoncé"
    /// becomes "Beyonce". Letters with no decomposition, such as "ø", are kept. Null and empty
    /// input are returned as is.
    /// </summary>
    public static string RemoveDiacritics(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return text;
        }

        // Нормализуем строку в форму FormD, чтобы отделить базовые символы от диакритических знаков
        string normalizedString = text.Normalize(NormalizationForm.FormD);
        StringBuilder stringBuilder = new StringBuilder();

        foreach (char c in normalizedString)
        {
            // Отбрасываем все диакритические знаки (категорию NonSpacingMark)
            if (CharUnicodeInfo.GetUnicodeCategory(c) != System.Globalization.UnicodeCategory.NonSpacingMark)
            {
                stringBuilder.Append(c);
            }
        }

        // Возвращаем нормализованную обратно в форму FormC
        return stringBuilder.ToString().Normalize(NormalizationForm.FormC);
    }

    /// <summary>
    /// PlaylistStatic.CreateTable is this same job under another name and calls it, so it returns a
    /// Task that callers await. The created column is the one every track tuple carries.
    /// </summary>
    public async System.Threading.Tasks.Task CreateDatabase(string tableName = "Tracks")
    {
        // Opens a connection from connectionPath and creates the table only if it is missing, with
        // an autoincrement id, required name and path, and videopath and created defaulting to
        // empty text. An existing table of that name is left as it is, whatever its columns. The
        // name passes through EscapeTableName.
        using (SqliteConnection connection = new SqliteConnection(connectionPath))
        {
            await connection.OpenAsync();

            using (SqliteCommand command = connection.CreateCommand())
            {
                command.CommandText = @"
                        CREATE TABLE IF NOT EXISTS " + EscapeTableName(tableName) + @" (
                            id INTEGER PRIMARY KEY AUTOINCREMENT,
                            name TEXT NOT NULL,
                            path TEXT NOT NULL,
                            videopath TEXT DEFAULT '',
                            created TEXT DEFAULT ''
                        );";

                await command.ExecuteNonQueryAsync();
            }
        }
    }

    /// <summary>
    /// Collects full paths of files with the listed extensions: first in this folder, grouped by
    /// extension, then depth-first in each subfolder. Each level has its own catch-all, so a folder
    /// whose listing fails logs an error and contributes only what was found before the failure.
    /// The returned list is never null.
    /// </summary>
    public List<string> FindAllKfnFiles(string path)
    {
        List<string> kfnFiles = new List<string>();
        try
        {
            // Ищем поддерживаемые файлы в текущей директории
            string[] extensions = { "kfn", "vkz", "cdg", "mp4", "lrc", "mp3" };
            foreach (var extension in extensions)
            {
                foreach (var file in Directory.GetFiles(path, $"*.{extension}"))
                {
                    // Names starting with "._" are skipped, the same prefix that AddToPlaylist and
                    // AddToOrder_Internal refuse.
                    if (Path.GetFileName(file).StartsWith("._"))
                    {
                        Debug.LogWarning("Пропущен мусорный файл macOS: " + file);
                        continue;
                    }
                    kfnFiles.Add(Path.GetFullPath(file));
                }
            }

            // Рекурсивно ищем в подкаталогах
            foreach (string subDir in Directory.GetDirectories(path))
            {
                try
                {
                    // Each subfolder's files are appended after this folder's own. The access and
                    // read errors caught here show a dialog as well as logging a warning.
                    kfnFiles.AddRange(FindAllKfnFiles(subDir));
                }
                catch (UnauthorizedAccessException e)
                {
                    Debug.LogWarning($"Нет доступа к папке: {subDir} ({e.Message})");
                    var dialog = Object.Instantiate(dialogPrefab, dialogTransform);
                    if (ApplicationData.ENGLISH) dialog.GetComponent<Dialog>().Setup("Attention!", $"No access to folder: {subDir} ({e.Message})", 2);
                    else dialog.GetComponent<Dialog>().Setup("Внимание!", $"Нет доступа к папке: {subDir} ({e.Message})", 2);
                }
                catch (IOException ioEx)
                {
                    Debug.LogWarning($"Ошибка чтения папки: {subDir} ({ioEx.Message})");
                    var dialog = Object.Instantiate(dialogPrefab, dialogTransform);
                    if (ApplicationData.ENGLISH) dialog.GetComponent<Dialog>().Setup("Attention!", $"Error reading folder: {subDir} ({ioEx.Message})", 2);
                    else dialog.GetComponent<Dialog>().Setup("Внимание!", $"Ошибка чтения папки: {subDir} ({ioEx.Message})", 2);
                }
            }
        }
        catch (Exception ex)
        {
            Debug.LogError($"Ошибка при сканировании {path}: {ex.Message}");
        }

        return kfnFiles;
    }

}
