/*
 * Holds state for the collection table view and runs the background jobs for external collections.
 * The state covers column widths, cursor hotspots, case-insensitive path lookups and their dirty
 * flags. The jobs remove duplicate rows from a SQLite table by path, download the http entries of
 * the current collection one at a time, and refresh each web (type 1) or local-folder (type 2)
 * playlist in turn. The download job writes each new local path into both the database and the
 * in-memory list. The flags _downloadQueueRunning and _isUpdatingAllPlaylists stop either job from
 * starting twice and are cleared in finally blocks, while progress and errors go to
 * ApplicationData.StringInfo in English or Russian. A nested context class connects a track's
 * popup menu buttons to controller actions.
 */
using System.Collections.Generic;
using System; 
using System.Data;
using System.Data.Common;
using Mono.Data.Sqlite;
using SQL;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UIElements;
using UnityEngine.UI;
using UnityEngine.Video;
using Debug = UnityEngine.Debug;
using System.Linq;
using UnityEngine.EventSystems;
using System.Threading;

public partial class CollectionController : MonoBehaviour
{

    /// <summary>
    /// Four-part track tuples (name, path, created, team), whereas the download and refresh code
    /// below work on three-part (name, path, created) tuples.
    /// </summary>
    public List<(string name, string path, string created, string team)> _allTracksPlaylist = new List<(string name, string path, string created, string team)>();
    public List<(string name, string path, string created, string team)> _allTracksOrder = new List<(string name, string path, string created, string team)>();
    private bool _collectionSortAscending = true;
    /// <summary>
    /// Starting widths of the five table columns: name 360, source 360, type 70, online 80,
    /// favourite 46.
    /// </summary>
    private float _collectionNameColumnWidth = 360f;
    private float _collectionSourceColumnWidth = 360f;
    private float _collectionTypeColumnWidth = 70f;
    private float _collectionOnlineColumnWidth = 80f;
    private float _collectionFavouriteColumnWidth = 46f;
    /// <summary>
    /// Serialized so the Inspector can override each cursor's hotspot; all three start at (8, 8).
    /// </summary>
    [SerializeField] private Vector2 collectionColumnResizeCursorHotspot = new Vector2(8f, 8f);
    [SerializeField] private Vector2 collectionWaitCursorHotspot = new Vector2(8f, 8f);
    [SerializeField] private Vector2 collectionForbiddenCursorHotspot = new Vector2(8f, 8f);
    /// <summary>
    /// These lookups use OrdinalIgnoreCase, so "C:\A.kfn" and "c:\a.kfn" hit the same entry.
    /// </summary>
    private readonly Dictionary<string, string> _onlineCollectionNameByPath = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, string> _downloadedOnlineCollectionNameByPath = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _favouritePathSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, string> _trackTypeCacheByPath = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, bool> _mp3VocalizeLyricsCacheByPath = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// White border and divider colours that differ only in alpha: 0.24 for the border and 0.32 for
    /// the dividers.
    /// </summary>
    private static readonly Color CollectionTableBorderColor = new Color(1f, 1f, 1f, 0.24f);
    private static readonly Color CollectionColumnDividerColor = new Color(1f, 1f, 1f, 0.32f);
    /// <summary>
    /// Both flags start true; RefreshAllExternalPlaylistsAsync calls MarkCollectionLookupDirty
    /// after a refresh pass.
    /// </summary>
    private bool _onlineCollectionLookupDirty = true;
    private bool _favouriteLookupDirty = true;
    float uiScale = 1f;
    /// <summary>
    /// Runs on the thread pool with its own connection and keeps the lowest id for each path. For
    /// example, rows with ids 3, 7 and 9 sharing one path leave only id 3. The returned Task faults
    /// if the delete throws.
    /// </summary>
    public async Task RemoveDuplicatePathsAsync(string tableName = "Tracks")
    {
        await Task.Run(() =>
        {
            // The Timeout setting is appended to the shared connectionPath for this connection
            // only.
            using (SqliteConnection conn = new SqliteConnection(connectionPath + ";Timeout=300"))
            {
                conn.Open();

                // Шаг 1: Создаем временную таблицу с уникальными путями
                Debug.Log("Создаем временную таблицу...");
                using (var cmd = conn.CreateCommand())
                {
                    // A TEMPORARY table exists only on the connection that made it, so the count,
                    // the delete and the drop must all run on this same conn. The table name is
                    // spliced in through EscapeTableName because SQL parameters cannot name
                    // tables.
                    cmd.CommandText = @"
                CREATE TEMPORARY TABLE UniqueTracks AS
                SELECT MIN(id) as min_id, path
                FROM " + EscapeTableName(tableName) + @"
                GROUP BY path";
                    cmd.ExecuteNonQuery();
                }

                // Шаг 2: Проверяем, нужно ли что-то удалять
                int duplicatesCount;
                using (var cmd = conn.CreateCommand())
                {
                    // Counts the rows whose id is not the smallest id for their path, which are
                    // the rows the delete step would remove.
                    cmd.CommandText = @"
                SELECT COUNT(*) FROM " + EscapeTableName(tableName) + @" 
                WHERE id NOT IN (SELECT min_id FROM UniqueTracks)";
                    duplicatesCount = Convert.ToInt32(cmd.ExecuteScalar());
                }

                // Returning here skips the DROP, but SQLite discards temporary tables when their
                // connection closes at the end of the using block.
                if (duplicatesCount == 0)
                {
                    return;
                }

                // Шаг 3: Удаляем дубликаты
                using (var transaction = conn.BeginTransaction())
                {
                    // The transaction makes the delete all-or-nothing. On failure the error is
                    // logged and rethrown, so whoever awaits the method sees the exception.
                    try
                    {
                        using (var cmd = conn.CreateCommand())
                        {
                            cmd.Transaction = transaction;
                            cmd.CommandText = @"
                        DELETE FROM " + EscapeTableName(tableName) + @"
                        WHERE id NOT IN (SELECT min_id FROM UniqueTracks)";
                            cmd.ExecuteNonQuery();
                        }
                        transaction.Commit();
                    }
                    catch (Exception ex)
                    {
                        transaction.Rollback();
                        Debug.LogError("Ошибка: " + ex.Message);
                        throw;
                    }
            }

                // Шаг 4: Удаляем временную таблицу
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "DROP TABLE UniqueTracks";
                    cmd.ExecuteNonQuery();
                }
            }
        });
    }
    /// <summary>
    /// Each frame, releasing the left mouse button hides the drag ghost, and Escape clears the
    /// settings flag and hides the settings object.
    /// </summary>
    void Update()
    {
        if (Input.GetMouseButtonUp(0)) _currentDragGhost.SetActive(false);
        if (Input.GetKeyDown(KeyCode.Escape))
        {
            FlagCloseSettings();
            settingsGameObject.SetActive(false);
        }
    }

    public void FlagOpenSettings()
    {
        // Sets the global flag that marks the settings screen as open; FlagCloseSettings clears
        // it.
        ApplicationData.nowInSettings = true;
    }
    public void FlagCloseSettings()
    {
        ApplicationData.nowInSettings = false;
    }

    #region COLLECTIONS


    /// <summary>
    /// Set by the download code; the queue treats an empty or whitespace value as a failed
    /// download.
    /// </summary>
    string downloadedFilePath = "";

    /// <summary>
    /// Appended to the per-track error text in the download queue.
    /// </summary>
    public string errorMessage = "";
    public void AddExtFtp()
    {
        // Creates the add-external-collection form under dialogTransform and sets it up for FTP;
        // AddExtHttp does the same for HTTP.
        Instantiate(prefabFormAddExt,dialogTransform).GetComponent<AddExtCollectionFromPrefab>().SetupForFTP();
    }
    public void AddExtHttp()
    {
        Instantiate(prefabFormAddExt,dialogTransform).GetComponent<AddExtCollectionFromPrefab>().SetupForHTTP();
    }

    public void StartDownloadMissingWebTracks()
    {
        // Returns without starting if a queue is already running or web playlist downloading is
        // switched off. Otherwise the queue is launched fire-and-forget.
        if (_downloadQueueRunning) return;
        if (!ApplicationData.DownloadWebPlaylist) return;
        DownloadMissingWebTracksQueueAsync().Forget();
    }

    private async UniTaskVoid DownloadMissingWebTracksQueueAsync()
    {
        // Set before any await so that a second StartDownloadMissingWebTracks call during this run
        // returns at once.
        _downloadQueueRunning = true;
        try
        {
        string tableName = _currentCollection?.playlistInfo?.Name;
        var list = _currentCollection?.list;

        if (string.IsNullOrWhiteSpace(tableName) || list == null)
        {
            return;
        }

        // собираем только реальные web-ссылки для скачивания
        List<(string name, string url, string created)> toDownload = new List<(string, string, string)>();

        // Takes a snapshot of the entries whose path starts with "http", which also covers
        // "https". For example, a list of five tracks with two URLs gives total = 2.
        foreach (var t in list)
        {
            if (string.IsNullOrEmpty(t.path)) continue;
            if (!t.path.StartsWith("http", StringComparison.OrdinalIgnoreCase)) continue;

            toDownload.Add((t.name, t.path, t.created));
        }

        int total = toDownload.Count;
        if (total == 0)
        {
            await UniTask.SwitchToMainThread();
            if (ApplicationData.StringInfo != null)
                ApplicationData.StringInfo.text = ApplicationData.ENGLISH
                    ? "All web tracks are already downloaded"
                    : "Все web-треки уже скачаны";
            return;
        }

        for (int i = 0; i < total; i++)
        {
            // Re-checked before each file, so switching the option off stops between files and not
            // during one. At that point i files have been attempted, so stopping before the third
            // file shows "2/total".
            if (!ApplicationData.DownloadWebPlaylist)
            {
                await UniTask.SwitchToMainThread();
                if (ApplicationData.StringInfo != null)
                    ApplicationData.StringInfo.text = ApplicationData.ENGLISH
                        ? $"Download stopped ({i}/{total})"
                        : $"Скачивание остановлено ({i}/{total})";
                return;
            }

            var item = toDownload[i];
            string name = item.name;
            string url = item.url;

            await UniTask.SwitchToMainThread();
            if (ApplicationData.StringInfo != null)
                ApplicationData.StringInfo.text = ApplicationData.ENGLISH
                    ? $"Downloading web playlist: {i + 1}/{total}"
                    : $"Скачивание web плейлиста: {i + 1}/{total}";

            // The call is not awaited. Completion is signalled through the downloadCompleted
            // field, which the loop below polls once per frame while showing progress.
            DownloadFileAsync(url, null, false);

            while (!downloadCompleted)
            {
                await UniTask.SwitchToMainThread();
                if (ApplicationData.StringInfo != null)
                {
                    // Clamped to the range 0 to 1, then truncated to a percent; for example, p =
                    // 0.456 shows 45%.
                    float p = Mathf.Clamp01(ApplicationData.collectionController.GetCurrentDownloadProgress());
                    // The file's progress is shown with the count.
                    ApplicationData.StringInfo.text = ApplicationData.ENGLISH
                        ? $"Downloading web playlist: {i + 1}/{total} {(int)(p * 100)}%"
                        : $"Скачивание web плейлиста: {i + 1}/{total} {(int)(p * 100)}%";
                }
                await UniTask.Yield();

            }
            
            // Reset before the next item so the next wait loop does not pass at once on the old
            // signal.
            downloadCompleted = false;
            // A non-empty path counts as success. The database row's path changes from the URL to
            // the local file, and matching in-memory entries keep their name and created values.
            if (!string.IsNullOrWhiteSpace(downloadedFilePath))
            {
                await PlaylistStatic.UpdatePathByOldPath(
                    tableName: tableName,
                    oldPath: url,
                    newPath: downloadedFilePath
                );

                // sync в памяти
                for (int k = 0; k < list.Count; k++)
                {
                    if (string.Equals(list[k].path, url, StringComparison.OrdinalIgnoreCase))
                        list[k] = (list[k].name, downloadedFilePath, list[k].created);
                }

                // Rebuilds the list view after every tenth file (items 10, 20 and so on). With 25
                // files the view refreshes after 10 and 20, and once more after the loop.
                if ((i + 1) % 10 == 0)
                {
                    await UniTask.SwitchToMainThread();
                    InitializeListViewCollection();
                }

            }
            else
            {
                await UniTask.SwitchToMainThread();
                if (ApplicationData.StringInfo != null)
                    ApplicationData.StringInfo.text =
                        (ApplicationData.ENGLISH ? "Download error: " : "Ошибка скачивания: ") + name + "\n" + errorMessage;
            }

            await UniTask.Yield();

        }
        
        await UniTask.SwitchToMainThread();
        if (ApplicationData.StringInfo != null)
            ApplicationData.StringInfo.text = ApplicationData.ENGLISH
                ? $"Download completed: {total}/{total}"
                : $"Скачивание завершено: {total}/{total}";
        InitializeListViewCollection();

        }
        finally
        {
            _downloadQueueRunning = false;
        }
    }

    public float GetCurrentDownloadProgress()
    {
        // Reports 0 when no request is active, otherwise the active request's downloadProgress.
        if (_activeRequest == null)
        {
            return 0f;
        }

        return _activeRequest.downloadProgress;
    }

    /// <summary>
    /// Returns true only when the playlist's table and in-memory list were rebuilt. It returns
    /// false for a null playlist or info, a type other than 1 or 2, a failed web load, a missing
    /// folder, or an exception.
    /// </summary>
    private async UniTask<bool> RefreshSinglePlaylistAsync(Playlist playlist)
    {
        if (playlist == null || playlist.playlistInfo == null)
            return false;

        string tableName = playlist.playlistInfo.Name;
        int type = playlist.playlistInfo.Type;

        try
        {
            if (type == 1)
            {
                ApplicationData.StringInfo.text = (ApplicationData.ENGLISH
                    ? "[" + tableName + "] Authenticating and loading web collection..."
                    : "[" + tableName + "] Авторизация и загрузка web коллекции...");

                // Type 1: a new Playlist built from the stored Url, Login and Password logs in and
                // loads the remote track list.
                Playlist remotePlaylist = new Playlist(
                    playlist.playlistInfo.Url,
                    playlist.playlistInfo.Login,
                    playlist.playlistInfo.Password,
                    "_playlist");

                await remotePlaylist.LoginAndLoadDataAsync();

                if (remotePlaylist?.list == null)
                {
                    ApplicationData.StringInfo.text = (ApplicationData.ENGLISH
                        ? "[" + tableName + "] Error loading web collection"
                        : "[" + tableName + "] Ошибка загрузки web коллекции");
                    return false;
                }

                ApplicationData.StringInfo.text = (ApplicationData.ENGLISH
                    ? "[" + tableName + "] Synchronizing web collection..."
                    : "[" + tableName + "] Синхронизация web коллекции...");

                // Merges the remote tracks into the local table by created time. The in-memory
                // list is then reloaded from the table so it matches the database.
                await PlaylistStatic.UpsertIfNewerByCreated(tableName, remotePlaylist.list);

                var updatedTracks = await PlaylistStatic.GetTracksAsync(tableName);
                playlist.list.Clear();
                if (updatedTracks != null)
                    playlist.list.AddRange(updatedTracks);

                // The download queue works on _currentCollection, which need not be the playlist
                // refreshed here.
                if (ApplicationData.DownloadWebPlaylist)
                    ApplicationData.collectionController.StartDownloadMissingWebTracks();

                ApplicationData.StringInfo.text = (ApplicationData.ENGLISH
                    ? "[" + tableName + "] Web collection updated"
                    : "[" + tableName + "] Web коллекция обновлена");
                return true;
            }
            else if (type == 2)
            {
                // Type 2: Url holds a local folder path, and it must exist before any scan.
                string localPath = playlist.playlistInfo.Url;
                if (string.IsNullOrWhiteSpace(localPath) || !System.IO.Directory.Exists(localPath))
                {
                    ApplicationData.StringInfo.text = (ApplicationData.ENGLISH
                        ? "[" + tableName + "] Local base folder not found"
                        : "[" + tableName + "] Папка локальной базы не найдена");
                    return false;
                }

                ApplicationData.StringInfo.text = (ApplicationData.ENGLISH
                    ? "[" + tableName + "] Scaning local base..."
                    : "[" + tableName + "] Сканирование локальной базы...");

                // The folder scan and the conversion to track tuples run on a worker thread. The
                // code then returns to the main thread before touching the UI or the database.
                await UniTask.SwitchToThreadPool();
                List<string> localAllKFN = ApplicationData.collectionController.FindAllKfnFiles(localPath);
                List<(string name, string path, string created)> localTracks = PlaylistStatic.AtoListTrack(localAllKFN);

                await UniTask.SwitchToMainThread();

                ApplicationData.StringInfo.text = (ApplicationData.ENGLISH
                    ? "[" + tableName + "] Overwriting local database..."
                    : "[" + tableName + "] Перезапись локальной базы...");

                // Clears the table and refills it from the scan, so tracks no longer on disk drop
                // out of the table.
                await PlaylistStatic.ClearTable(tableName);
                await PlaylistStatic.AddTracks(tableName, localTracks);

                var updatedTracks = await PlaylistStatic.GetTracksAsync(tableName);
                playlist.list.Clear();
                if (updatedTracks != null)
                    playlist.list.AddRange(updatedTracks);

                ApplicationData.StringInfo.text = (ApplicationData.ENGLISH
                    ? "[" + tableName + "] Local base updated"
                    : "[" + tableName + "] Локальная база обновлена");
                return true;
            }

            return false;
        }
        catch (Exception ex)
        {
            Debug.LogError($"Ошибка обновления плейлиста '{tableName}': {ex}");
            // A failure in the folder scan lands here on the worker thread: the text is set on
            // the main thread.
            await UniTask.SwitchToMainThread();
            ApplicationData.StringInfo.text = (ApplicationData.ENGLISH
                ? "[" + tableName + "] Error updating"
                : "[" + tableName + "] Ошибка обновления");
            return false;
        }
    }

    /// <summary>
    /// Synchronous entry point that starts the refresh fire-and-forget.
    /// </summary>
    public void RefreshAllExternalPlaylists()
    {
        RefreshAllExternalPlaylistsAsync().Forget();
    }

    public async UniTask RefreshAllExternalPlaylistsAsync()
    {
        // A call made while a refresh is running only shows a message and returns.
        if (_isUpdatingAllPlaylists)
        {
            ApplicationData.StringInfo.text = ApplicationData.ENGLISH
                ? "Update is already in progress"
                : "Обновление уже выполняется";
            return;
        }

        _isUpdatingAllPlaylists = true;
        try
        {
            // Picks only the web and local-folder playlists and skips null entries or entries
            // without info.
            List<Playlist> playlistsToRefresh = ApplicationData.globalKaraokeLists
                .Where(x => x?.playlistInfo != null && (x.playlistInfo.Type == 1 || x.playlistInfo.Type == 2))
                .ToList();

            if (playlistsToRefresh.Count == 0)
            {
                ApplicationData.StringInfo.text = ApplicationData.ENGLISH
                    ? "No playlists to update"
                    : "Нет плейлистов для обновления";
                return;
            }

            int total = playlistsToRefresh.Count;
            int successCount = 0;
            int failCount = 0;

            // Playlists refresh one after another. For example, three playlists with one failure
            // end with "Successful: 2, Errors: 1, Total: 3".
            for (int i = 0; i < total; i++)
            {
                var playlist = playlistsToRefresh[i];
                string tableName = playlist.playlistInfo.Name;

                ApplicationData.StringInfo.text = ApplicationData.ENGLISH
                    ? $"Updating playlists {i + 1}/{total}: {tableName}"
                    : $"Обновление плейлистов {i + 1}/{total}: {tableName}";

                bool ok = await RefreshSinglePlaylistAsync(playlist);
                if (ok)
                    successCount++;
                else
                    failCount++;

                ApplicationData.StringInfo.text = ApplicationData.ENGLISH
                    ? $"Playlist {i + 1}/{total} processed: {tableName} | ok: {successCount}, errors: {failCount}"
                    : $"Плейлист {i + 1}/{total} обработан: {tableName} | ok: {successCount}, ошибок: {failCount}";
            }

            // The lookups are marked dirty and the view is rebuilt once, after all playlists are
            // done.
            ApplicationData.collectionController.MarkCollectionLookupDirty();
            ApplicationData.collectionController.InitializeListViewCollection();

            ApplicationData.StringInfo.text = ApplicationData.ENGLISH
                ? $"Update completed. Successful: {successCount}, Errors: {failCount}, Total: {total}"
                : $"Обновление коллекций завершено. Успешно: {successCount}, ошибок: {failCount}, всего: {total}";
        }
        finally
        {
            // Cleared even when a refresh throws, so later calls are not blocked.
            _isUpdatingAllPlaylists = false;
        }
    }
    #endregion

    #region Track Context Menu

    private sealed partial class TrackMenuContext
    {
        /// <summary>
        /// Data for one track's popup menu. Most actions call the owning controller and then
        /// destroy the menu object.
        /// </summary>
        public string path;
        public GameObject menu;
        public CollectionController owner;
        public string name;
        public string created;
        public VisualElement item;
        public UnityEngine.UI.Button[] buttons;
        public bool haveLRC;
        /// <summary>
        /// Compares paths exactly, so case matters here, unlike the OrdinalIgnoreCase lookups of
        /// the controller.
        /// </summary>
        internal bool MatchesPath((string name, string path, string created) t) => t.path == path;
        internal void CloseMenu() => UnityEngine.Object.Destroy(menu);
        internal void PlayTrack()
        {
            owner.StartTrack(path);
            UnityEngine.Object.Destroy(menu);
        }
        internal void AddTrackToPlaylist()
        {
            owner.AddToPlaylist(name, path, created);
            UnityEngine.Object.Destroy(menu);
        }
        internal async void DeleteFromDatabase()
        {
            // Removes the track from the view first, then deletes its row from the current
            // collection's table. The menu is destroyed only after the delete completes.
            owner.RemoveTrack(name, path);
            await PlaylistStatic.DeleteTrack(owner._currentCollection.playlistInfo.Name, path);
            ApplicationData.StringInfo.text = ApplicationData.ENGLISH
                ? "Track successfully removed from database"
                : "Трек успешно удалён из базы";
            UnityEngine.Object.Destroy(menu);
        }
        internal void OpenTrackFolder()
        {
            owner.OpenFolderAndSelectFile(path);
            UnityEngine.Object.Destroy(menu);
        }
        internal void AddToFavourites()
        {
            owner.AddTrackToFavourite(name, path, item);
            UnityEngine.Object.Destroy(menu);
        }
        internal async void DownloadTrack()
        {
            // Shows a rotating "↻" on the item's back-label and destroys the menu before the
            // await, so the menu closes as soon as the download starts.
            item.Q<Label>("back-label").text = "↻";
            Coroutine rotation = owner.StartCoroutine(owner.SmoothRotate(item.Q<Label>("back-label"), 180f));
            UnityEngine.Object.Destroy(menu);
            await ApplicationData.KARAOKECONTROLLER.DownloadFile(path, item);
            owner.StopCoroutine(rotation);
            owner.SmoothRotateStop(item.Q<Label>("back-label"));
            // A null errorMessage on the karaoke controller counts as success: the label becomes
            // "VKZ" and the seventh menu button is hidden. Otherwise the label shows "⇓" again.
            if (ApplicationData.KARAOKECONTROLLER.errorMessage == null)
            {
                item.Q<Label>("back-label").text = "VKZ";
                buttons[6].gameObject.SetActive(false);
            }
            else item.Q<Label>("back-label").text = "⇓";
        }
        internal void PreListen()
        {
            // Plays the track through the pre-listen player, then closes the menu.
            ApplicationData.audioPlayerPreListener.PlayFileHelper(path);
            UnityEngine.Object.Destroy(menu);
        }
        internal void OpenEditor()
        {
            Debug.Log("Opening Vocalize Package Editor for: " + path);
            owner.OpenKaraokeEditor(path);
            UnityEngine.Object.Destroy(menu);
        }
    }

    #endregion

    #region Launch tracks

    /// <summary>
    /// Starts at -1, which is not a valid list index.
    /// </summary>
    private int _playlistDragFromIndex = -1;

    #endregion

    /// <summary>
    /// Marked Serializable with a public field, so Unity serializers such as JsonUtility can fill
    /// error from a JSON object with an "error" key.
    /// </summary>
    [Serializable]
    private class ErrorResponse
    {
        public string error;
    }
}
