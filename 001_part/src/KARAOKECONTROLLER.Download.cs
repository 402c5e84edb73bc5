using System;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Downloads of web tracks, asked for by the collection's menus (issue 6).
/// </summary>
public partial class KARAOKECONTROLLER : MonoBehaviour
{
    /// <summary>Error of the last download; null after a success.</summary>
    public string errorMessage;

    /// <summary>Downloads the web track of a collection row.</summary>
    public Task DownloadFile(string path, VisualElement item)
    {
        throw new NotImplementedException("issue 6");
    }

    /// <summary>Downloads a web track.</summary>
    public void DownloadKFN(string path)
    {
        throw new NotImplementedException("issue 6");
    }
}
