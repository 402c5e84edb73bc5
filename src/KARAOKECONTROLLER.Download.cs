using System;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Downloads of web tracks, asked for by the collection's menus and by StartKFN; the
/// download itself is CollectionController.DownloadFileAsync.
/// </summary>
public partial class KARAOKECONTROLLER : MonoBehaviour
{
    /// <summary>Error of the last download; null after a success.</summary>
    public string errorMessage;

    /// <summary>Downloads the web track of a collection row and shows the outcome in the status
    /// line; returns the local path, or null.</summary>
    public async Task<string> DownloadFile(string path, VisualElement item)
    {
        string localPath = await ApplicationData.collectionController.DownloadFileAsync(path, item, true);
        errorMessage = localPath == null ? ApplicationData.collectionController.errorMessage : null;
        if (ApplicationData.StringInfo != null)
            ApplicationData.StringInfo.text = errorMessage == null
                ? (ApplicationData.ENGLISH ? "Downloaded: " : "Скачано: ") + path
                : (ApplicationData.ENGLISH ? "Download error: " : "Ошибка скачивания: ") + path + "\n" + errorMessage;
        return localPath;
    }

    /// <summary>Downloads a web track.</summary>
    public async void DownloadKFN(string path)
    {
        await DownloadFile(path, null);
    }

    /// <summary>A web track is downloaded first, then played from the local file; the play log
    /// keys it by its URL.</summary>
    async void StartWebKFN(string url)
    {
        if (ApplicationData.StringInfo != null)
            ApplicationData.StringInfo.text = (ApplicationData.ENGLISH ? "Downloading: " : "Скачивание: ") + url;
        string localPath = await DownloadFile(url, null);
        if (localPath == null)
            return;
        _playUrl = url;
        PlayKaraokeFile(localPath, url);
    }
}
