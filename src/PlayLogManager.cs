/*
 * Records each track play into a per-month JSON file under the app's persistent data folder and
 * uploads those files to a server. One instance lives across scene loads; the Instance getter or
 * Awake runs Initialize, which must set the folder and current path before plays are recorded.
 * IncrementPlayCount appends on a background task, reloading and rewriting the whole file each
 * time. SendLogToServer posts every monthly file on its own task and then trims what was sent.
 * Both paths take _fileLock around file access, so appends and trimming in this instance never
 * interleave.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using UnityEngine;

public class PlayLogManager : MonoBehaviour
{
    /// <summary>
    /// Single shared instance, set either by the Instance getter or by the first Awake.
    /// </summary>
    private static PlayLogManager _instance;
    /// <summary>
    /// Shared by the append tasks and the upload tasks, so only one of them touches a log file at a
    /// time.
    /// </summary>
    private readonly object _fileLock = new object();
    private string _logsFolder;
    /// <summary>
    /// Path of the month's file that new plays are appended to; it is re-checked inside the lock
    /// before each append.
    /// </summary>
    private string _currentLogPath;
    private string _deviceId;
    private string _appVersion;

    public static PlayLogManager Instance
    {
        get
        {
            // AddComponent runs Awake on the new component at once, so Initialize has already run
            // when the getter returns.
            if (_instance == null)
            {
                GameObject go = new GameObject("PlayLogManager");
                _instance = go.AddComponent<PlayLogManager>();
                DontDestroyOnLoad(go);
            }
            return _instance;
        }
    }

    private void Awake()
    {
        // A second copy destroys its own GameObject and leaves the first instance in charge.
        if (_instance != null && _instance != this)
        {
            Destroy(gameObject);
            return;
        }

        _instance = this;
        DontDestroyOnLoad(gameObject);
        Initialize();
    }

    private void Initialize()
    {
        _logsFolder = Path.Combine(Application.persistentDataPath, "PlayLogs");
        _deviceId = GetDeviceId();
        _appVersion = ApplicationData.CurrentVersion;

        Directory.CreateDirectory(_logsFolder);
        UpdateCurrentLogPath();
    }

    /// <summary>
    /// When Unity reports no identifier, a fresh GUID is returned; it is not stored here, so each
    /// call can give a different id.
    /// </summary>
    public static string GetDeviceId()
    {
        string deviceId = SystemInfo.deviceUniqueIdentifier;
        if (string.IsNullOrEmpty(deviceId))
        {
            deviceId = Guid.NewGuid().ToString();
        }
        return deviceId;
    }

    private void UpdateCurrentLogPath()
    {
        // Local time in "yyyy-MM" form, so each calendar month gets its own file, named "playlog_"
        // plus that key.
        string currentMonth = DateTime.Now.ToString("yyyy-MM");
        _currentLogPath = Path.Combine(_logsFolder, $"playlog_{currentMonth}.json");
    }

    private void CheckForNewMonth()
    {
        string currentMonth = DateTime.Now.ToString("yyyy-MM");
        // Recovers the month key by stripping the prefix from the file name; the two keys are
        // compared as plain strings.
        string logFileMonth = Path.GetFileNameWithoutExtension(_currentLogPath).Replace("playlog_", "");

        if (currentMonth != logFileMonth)
        {
            UpdateCurrentLogPath();
        }
    }

    public void IncrementPlayCount(string trackName, string trackPath)
    {
        if(string.IsNullOrEmpty(trackName) || string.IsNullOrEmpty(trackPath))
        {
            Debug.LogWarning("Track name or path is null or empty!");
            return;
        }

        // The caller returns at once. Concurrent plays are serialized by the lock, so each append
        // sees the previous write, but their order is not guaranteed.
        Task.Run(() =>
        {
            try
            {
                lock (_fileLock)
                {
                    // The month check sits inside the lock, so a play near a month boundary goes
                    // to the new file without racing another writer.
                    CheckForNewMonth();
                    PlayLog log = LoadOrCreateLog();
                    log.AddTrack(trackName, trackPath);
                    SaveLog(log);
                    Debug.Log($"Updated add track {trackName} - {trackPath}");
                }
            }
            catch (Exception ex)
            {
                Debug.LogError($"Error in IncrementPlayCount: {ex}");
            }
        });
    }

    /// <summary>
    /// Reads the whole current file. A new log is stamped with the device id, the app version and
    /// the day it was created.
    /// </summary>
    private PlayLog LoadOrCreateLog()
    {
        PlayLog log = null;

        if (File.Exists(_currentLogPath))
        {
            string existingJson = File.ReadAllText(_currentLogPath);
            // An empty or damaged file (an interrupted write) is started afresh below, so the
            // month's later plays are still kept.
            try { log = JsonUtility.FromJson<PlayLog>(existingJson); } catch (Exception) { }
            // A file without a tracks array would otherwise leave the list null and make AddTrack
            // throw.
            if (log != null && log.tracks == null) log.tracks = new System.Collections.Generic.List<TrackInfo>();
        }
        if (log == null)
        {
            log = new PlayLog
            {
                deviceId = _deviceId,
                appVersion = _appVersion,
                logDate = DateTime.Now.ToString("yyyy-MM-dd"),
                tracks = new System.Collections.Generic.List<TrackInfo>()
            };
        }

        return log;
    }

    /// <summary>
    /// The file is overwritten in full. Write errors are logged here and not rethrown, so the
    /// caller's catch never sees them.
    /// </summary>
    private void SaveLog(PlayLog log)
    {
        try
        {
            string newJson = JsonUtility.ToJson(log, true);
            File.WriteAllText(_currentLogPath, newJson);
            Debug.Log($"Successfully saved log to {_currentLogPath}");
        }
        catch (Exception ex)
        {
            Debug.LogError($"Failed to save log: {ex}");
        }
    }

    public void SendLogToServer()
    {
        // Every month's file is sent, so the plays of a month that ended before its upload are reported too.
        foreach (string logPath in Directory.GetFiles(_logsFolder, "playlog_*.json"))
        Task.Run(async () => 
        {
            try
            {
                string json;
                // Reading under the lock keeps this read from overlapping an append that is
                // rewriting the same file.
                lock (_fileLock)
                {
                    json = File.ReadAllText(logPath);
                }

                // Each file's task makes and disposes its own client, and the uploads run in
                // parallel.
                using var httpClient = new HttpClient();
                var content = new StringContent(json, Encoding.UTF8, "application/json");
                // The upload endpoint comes from the --log-server setting; with none the post fails and the log is kept.
                using var response = await httpClient.PostAsync(StartSettings.LogServer, content);

                if (response.IsSuccessStatusCode)
                {
                    string responseText = await response.Content.ReadAsStringAsync();
                    Debug.Log("Server response: " + responseText);

                    // The file is deleted only after a success status, so a failed upload keeps
                    // the data for a later attempt. Plays added after the read are kept for the
                    // next upload: only the tracks that were sent are taken off, in the file that was
                    // sent, even when the month changed during the upload.
                    lock (_fileLock)
                    {
                        // The file is re-read so that plays appended while the upload was in
                        // flight are included.
                        PlayLog log = JsonUtility.FromJson<PlayLog>(File.ReadAllText(logPath));
                        // If 5 tracks were sent and the file now holds 7, the first 5 are removed
                        // and 2 are written back. Min guards against a file that shrank in the
                        // meantime. This relies on new plays being added only at the end.
                        log.tracks.RemoveRange(0, Math.Min(JsonUtility.FromJson<PlayLog>(json).tracks.Count, log.tracks.Count));
                        if (log.tracks.Count == 0)
                            File.Delete(logPath);
                        else
                            File.WriteAllText(logPath, JsonUtility.ToJson(log, true));
                    }
                }
                else
                {
                    // The file is left untouched and is sent again on the next call.
                    Debug.LogWarning($"Server returned error: {response.StatusCode}");
                }
            }
            catch (Exception ex)
            {
                // Failures are logged as warnings only, so a failed upload never stops the game.
                Debug.LogWarning("Failed to send log: " + ex.Message);
            }
        });
    }
}

/// <summary>
/// The serialized shape of one month's log file.
/// </summary>
[Serializable]
public class PlayLog
{
    public string deviceId;
    public string appVersion;
    public string logDate;
    /// <summary>
    /// Entries are kept in play order; the trimming after an upload depends on this order.
    /// </summary>
    public System.Collections.Generic.List<TrackInfo> tracks = new();

    /// <summary>
    /// Each play adds its own entry, so a track's play count is the number of entries that carry
    /// it, and duplicates are expected.
    /// </summary>
    public void AddTrack(string _trackName, string _trackPath)
    {
        tracks.Add(new TrackInfo
        {
            trackName = _trackName,
            trackPath = _trackPath
        });
    }
}

[Serializable]
public class TrackInfo
{
    public string trackName;
    public string trackPath;
}
