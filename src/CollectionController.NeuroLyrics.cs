/*
 * Handles the neural lyrics action from a track's context menu. If the file already has lyrics, it
 * clears them in place; otherwise it sends the file to the NeuroCreator service and awaits the
 * result. The track row's "online-label" serves as the status indicator, showing a spinning arrow,
 * then "+LRC" or "Error", while the shared StringInfo text reports progress.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlTypes;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UIElements;
using TMPro;
using SFB;
using Cysharp.Threading.Tasks;
using SQL;


public partial class CollectionController : MonoBehaviour
{
    private enum CollectionSortColumn
    {
        None,
        Name,
        Source,
        Type,
        Online,
        Favourite
    }
    
    private struct CollectionSortContext
    {
        public string CurrentCollectionName;
        public int CurrentCollectionType;
        public List<Playlist> GlobalCollections;
        public List<(string Name, string Path, string Date)> FavouriteTracks;
        public Dictionary<string, string> TrackTypeCacheSnapshot;
        public Dictionary<string, bool> Mp3VocalizeLyricsCacheSnapshot;
        public Dictionary<string, string> DownloadedOnlineCollectionNameSnapshot;
    }


    /// <summary>
    /// haveLRC chooses the branch. The menu is destroyed on both paths; in the send branch this
    /// happens before the upload starts, so the menu closes while the request is in flight.
    /// </summary>
    private async void NeuroLyrics(GameObject menu, VisualElement item, XDocument xmlDoc, string path, bool haveLRC)
    {
        //удалить LRC
        if (haveLRC)
        {
            try
            {
                TagLib.File file = TagLib.File.Create(path);
                if (file != null && file.Tag != null)
                {
                    // An empty string overwrites the embedded lyrics tag, and Save writes the
                    // change back to the file at path.
                    file.Tag.Lyrics = "";
                    file.Save();

                    ApplicationData.StringInfo.text = ApplicationData.ENGLISH ? "LRC cleared from file" : "LRC очищен из файла";
                    item.Q<Label>("online-label").text = "";
                    // Passing true includes inactive buttons, so index 8 counts every button in
                    // hierarchy order; reordering the menu prefab changes which button is hidden.
                    menu.GetComponentsInChildren<UnityEngine.UI.Button>(true)[8].gameObject.SetActive(false);
                }
            }
            catch (Exception ex)
            {
                // TagLib failures, such as an unreadable file, only produce a status message, and
                // the menu is still destroyed below.
                ApplicationData.StringInfo.text = ApplicationData.ENGLISH ? 
                    $"Error clearing LRC: {ex.Message}" : 
                    $"Ошибка при очистке LRC: {ex.Message}";
            }
            Destroy(menu);
            return;
        }
        
        item.Q<Label>("online-label").text = "↻";
        ApplicationData.StringInfo.text = ApplicationData.ENGLISH ? "Processing file by NeuroCreator..." : "Обработка файла в NeuroCreator...";
        
        Coroutine coroutine = StartCoroutine(this.SmoothRotate(item.Q<Label>("online-label"), 180f));
        Destroy(menu);

        await ApplicationData.NeuroCreator.SendFile(path);

        // The spinner is stopped and its rotation reset before the result is checked, so the label
        // stops turning after both success and failure.
        StopCoroutine(coroutine);
        this.SmoothRotateStop(item.Q<Label>("online-label"));
        // A null errorMessage after SendFile returns is the only success signal checked here.
        if (ApplicationData.NeuroCreator.errorMessage == null)
        {
            item.Q<Label>("online-label").text = "+LRC";
            ApplicationData.StringInfo.text = ApplicationData.ENGLISH ? "Lyric was successfully created by NeuroCreator!" : "Текст песни успешно создан NeuroCreator";
        }
        else
        {
            item.Q<Label>("online-label").text = "Error";
            string userMessage = ApplicationData.NeuroCreator.GetUserErrorMessage();
            GameObject dialog = Instantiate(dialogPrefab, dialogTransform);
            dialog.GetComponent<Dialog>().Setup(ApplicationData.ENGLISH ? "Error!" : "Ошибка!", userMessage, 2);
            
            ApplicationData.StringInfo.text = userMessage;
            UnityEngine.Debug.LogError("NeuroCreator error: " + ApplicationData.NeuroCreator.errorMessage);
        }
        
        Destroy(menu);

    }
}
