using System.Collections.Generic;
using System.Linq;
using SQL;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The "add external collection" form on prefabFormAddExt: it takes what the kind of collection
/// needs (name, address, login, password) and registers the collection on confirm.
/// The kinds are those RefreshSinglePlaylistAsync refreshes: the web form makes a type 1
/// collection (a web address behind a login), the FTP form a type 2 one (a folder, local or
/// mounted: name and address only).
/// </summary>
public class AddExtCollectionFromPrefab : MonoBehaviour
{
    [SerializeField] TMP_Text title;
    [SerializeField] TMP_Text nameField;
    [SerializeField] TMP_Text addressField;
    [SerializeField] TMP_Text loginField;
    [SerializeField] TMP_Text passwordField;
    [SerializeField] Button confirmButton;
    [SerializeField] Button cancelButton;

    int type;

    public void SetupForFTP()
    {
        Setup(2, ApplicationData.ENGLISH ? "Add FTP collection (folder)" : "Добавить FTP-коллекцию (папка)");
    }

    public void SetupForHTTP()
    {
        Setup(1, ApplicationData.ENGLISH ? "Add web collection" : "Добавить веб-коллекцию");
    }

    void Setup(int collectionType, string caption)
    {
        type = collectionType;
        title.text = caption;
        loginField.gameObject.SetActive(type == 1);
        passwordField.gameObject.SetActive(type == 1);
        confirmButton.onClick.AddListener(Confirm);
        cancelButton.onClick.AddListener(() => Destroy(gameObject));
    }

    async void Confirm()
    {
        string name = nameField.text.Trim();
        string address = addressField.text.Trim();
        // A collection's name is also its table's name, so it must be new.
        bool taken = name == "Tracks" || name == "Favourites" ||
                     ApplicationData.globalKaraokeLists.Any(p => p?.playlistInfo?.Name == name);
        if (name == "" || address == "" || taken)
        {
            ApplicationData.StringInfo.text = taken
                ? (ApplicationData.ENGLISH ? "A collection with this name already exists" : "Коллекция с таким именем уже есть")
                : (ApplicationData.ENGLISH ? "Enter the name and the address" : "Введите имя и адрес");
            return;
        }
        PlaylistInfo info = new PlaylistInfo(name, type)
        {
            Url = address,
            Login = type == 1 ? loginField.text.Trim() : null,
            Password = type == 1 ? passwordField.text : null
        };
        await PlaylistStatic.CreateTable(name);
        await PlaylistsInfo.AddPlaylistInfo(name, type, info.Url, info.Login, info.Password);
        ApplicationData.globalKaraokeLists.Add(new Playlist(info, new List<(string name, string path, string created)>()));
        InitUIToolkit.Instance.UpdateViewFromExternalCollections();
        ApplicationData.StringInfo.text = (ApplicationData.ENGLISH ? "Collection added: " : "Коллекция добавлена: ") + name;
        Destroy(gameObject);
    }
}
