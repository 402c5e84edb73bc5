using System;
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.UIElements;

public partial class CollectionController : MonoBehaviour
{
    /// <summary>
    /// Downloads a web track into TempDownloadWebFolder. While it runs _activeRequest gives the
    /// progress; at the end it sets downloadedFilePath ("" on failure), errorMessage and then
    /// downloadCompleted. With a row it calls UpdateItemPath.
    /// </summary>
    public UniTask DownloadFileAsync(string url, VisualElement item, bool flag)
    {
        throw new NotImplementedException("issue 6");
    }
}
