using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UIElements;

public partial class CollectionController : MonoBehaviour
{
    /// <summary>
    /// Downloads in flight and done, by URL: a queue row is bound again on every Rebuild, and each
    /// bind asks for its file; the second ask waits for the first download instead of starting
    /// another. A failed download is dropped, so the next ask tries again.
    /// </summary>
    private readonly Dictionary<string, Task<(string path, string error)>> _downloadsByUrl =
        new Dictionary<string, Task<(string path, string error)>>();

    /// <summary>
    /// Downloads a web track into TempDownloadWebFolder and returns the local path (null on
    /// failure, with errorMessage set: the server's JSON error, else the request's). With a row it
    /// calls UpdateItemPath. ownDownload is true for a download of its own (a row's, a menu's): only the
    /// queue's downloads (false) report through downloadedFilePath ("" on failure) and then
    /// downloadCompleted, so that another download ending meanwhile does not end the queue's wait.
    /// </summary>
    public async UniTask<string> DownloadFileAsync(string url, VisualElement item, bool ownDownload)
    {
        if (!_downloadsByUrl.TryGetValue(url, out var download))
            _downloadsByUrl[url] = download = FetchIntoDownloadFolderAsync(url);
        var (localPath, error) = await download;
        if (localPath == null)
        {
            _downloadsByUrl.Remove(url);
            errorMessage = error;
            Debug.LogWarning("Download failed: " + url + ": " + error);
        }
        else if (item != null)
            UpdateItemPath(item, localPath);
        if (!ownDownload)
        {
            downloadedFilePath = localPath ?? "";
            downloadCompleted = true;
        }
        return localPath;
    }

    private async Task<(string path, string error)> FetchIntoDownloadFolderAsync(string url)
    {
        using (UnityWebRequest request = UnityWebRequest.Get(url))
        {
            _activeRequest = request;
            await request.SendWebRequest();
            if (_activeRequest == request) _activeRequest = null;
            if (request.result != UnityWebRequest.Result.Success)
            {
                string error = request.error;
                try
                {
                    string serverError = JsonUtility.FromJson<ErrorResponse>(request.downloadHandler.text)?.error;
                    if (!string.IsNullOrEmpty(serverError)) error = serverError;
                }
                catch (Exception)
                {
                }
                return (null, error);
            }
            try
            {
                string localPath = Path.Combine(TempDownloadWebFolder, Path.GetFileName(Uri.UnescapeDataString(new Uri(url).AbsolutePath)));
                Directory.CreateDirectory(TempDownloadWebFolder);
                File.WriteAllBytes(localPath, request.downloadHandler.data);
                return (localPath, null);
            }
            catch (Exception e)
            {
                return (null, e.Message);
            }
        }
    }
}
