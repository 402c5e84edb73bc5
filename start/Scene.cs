using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Builds what the player's Unity scene would hold: the canvases and panels that the components'
/// serialized fields reference, the components with those fields set (by reflection where they are
/// private, as the scene file would), the buttons wired to their handlers as the scene's OnClick
/// would, and the prefabs. Every object has a stable name; the start's commands find objects by it.
/// As at a scene load, the roots are built inactive and activated together at the end, so every
/// field is set before the first Awake.
/// </summary>
public sealed class StartScene
{
    public KARAOKECONTROLLER Karaoke;
    public CollectionController Collection;
    public InitUIToolkit UI;
    public GameObject Canvas, DialogCanvas, Settings;
    /// <summary>Fields the scene sets that a component does not declare (reported once, as warnings).</summary>
    public readonly List<string> Missing = new List<string>();
    readonly List<GameObject> roots = new List<GameObject>();

    public static StartScene Build()
    {
        var s = new StartScene();
        s.BuildAll();
        return s;
    }

    void BuildAll()
    {
        // The settings view loads the kept settings in its Awake, so it comes before every component that reads them.
        var settingsView = Root("SettingsView").AddComponent<ViewPrefController.SettingsView>();
        // Then the UI Toolkit document: InitUIToolkit builds it in Awake, before the others start.
        UI = Root("UIDocument").AddComponent<InitUIToolkit>();

        Canvas = Root("Canvas", typeof(Canvas));
        var status = Text("StatusText", Canvas, "");
        Add<StringInfo>(status.gameObject, ("text", status));

        // Player panels; hidden (alpha 0) until a track plays, as KARAOKECONTROLLER.StopBtn leaves them.
        var logo = Node("LogoImage", Canvas, typeof(Image));
        var panelTitle = Panel("PanelTitle", Canvas, 0f);
        var title = Tmp("TitleText", panelTitle, "");
        var panelCountdown = Panel("PanelCountdown", Canvas, 0f);
        var countdown = Tmp("CountdownText", panelCountdown, "");
        var panelTimeline = Panel("PanelTimeline", Canvas, 0f);
        var panelText = Panel("PanelText", Canvas, 0f);
        var tmp1 = Tmp("LyricsLine1", panelText, "");
        var tmp2 = Tmp("LyricsLine2", panelText, "");
        var panelDuet = Panel("PanelLyricsDuet", Canvas, 0f);
        var duet1 = Tmp("DuetLine1", panelDuet, "");
        var duet2 = Tmp("DuetLine2", panelDuet, "");
        var ticker = Panel("TickerContainer", panelText, 1f);
        var tickerTemplate = Tmp("TickerTemplate", ticker, "");
        tickerTemplate.gameObject.SetActive(false);
        var marquee = Panel("MarqueeContainer", Canvas, 1f);
        var marqueeText = Tmp("MarqueeText", marquee, "Vocalise");
        Add<TextMarquee>(marqueeText.gameObject);
        var tracksPanel = Node("TracksPanel", Canvas);
        var cdgPanel = Node("CdgPanel", Canvas);
        var cdgImage = Node("CdgImage", cdgPanel, typeof(RawImage));
        cdgPanel.SetActive(false);

        DialogCanvas = Root("DialogCanvas", typeof(Canvas));

        // Prefabs: assets outside the scene, instantiated under DialogCanvas.
        var dialogPrefab = Prefab("Dialog");
        Add<Dialog>(dialogPrefab,
            ("title", Tmp("DialogTitle", dialogPrefab, "")),
            ("content", Tmp("DialogText", dialogPrefab, "")),
            ("closeButton", Button("DialogCloseButton", dialogPrefab, "Закрыть", "Close", null)));
        var contextMenu = Prefab("ContextMenu");
        var menuTitle = Tmp("ContextMenuTitle", contextMenu, "");
        // Indexes as ShowContextMenu uses them: 0 close … 9 (hidden), 10 pre-listen, 11 delete from the database.
        var rowButtons = new[] { ("MenuClose", "Закрыть", "Close"), ("MenuPlay", "Воспроизвести", "Play"),
            ("MenuOpenFolder", "Открыть папку", "Open folder"), ("MenuAddToQueue", "Добавить в очередь", "Add to queue"),
            ("MenuEditLyrics", "Редактировать текст", "Edit lyrics"), ("MenuRemove", "Удалить", "Remove"),
            ("MenuDownload", "Скачать", "Download"), ("MenuFavourite", "Добавить в избранное", "Add to favourites"),
            ("MenuLrc", "Создать LRC", "Create LRC"), ("MenuExtra", "Ещё", "More"),
            ("MenuPreListen", "Прослушать", "Pre-listen"), ("MenuDeleteFromDatabase", "Удалить из базы", "Delete from database") };
        Button favButton = null;
        foreach (var (name, ru, en) in rowButtons)
        {
            var b = Button(name, contextMenu, ru, en, null);
            if (name == "MenuFavourite") favButton = b;
        }
        Add<PrefabContextMenu>(contextMenu, ("title", menuTitle), ("favouriteLabel", favButton.GetComponentInChildren<TextMeshProUGUI>(true)));
        var itemMenu = Prefab("ItemMenu");
        var itemMenuTitle = Tmp("ItemMenuTitle", itemMenu, "");
        foreach (var (name, ru, en) in new[] { ("ItemMenuClose", "Закрыть", "Close"), ("ItemMenuAddToQueue", "Добавить в очередь", "Add to queue"),
            ("ItemMenuUp", "Вверх", "Up"), ("ItemMenuDown", "Вниз", "Down"), ("ItemMenuRemove", "Удалить", "Remove") })
            Button(name, itemMenu, ru, en, null);
        Add<PrefabContextMenu>(itemMenu, ("title", itemMenuTitle));
        var addExtForm = Prefab("AddExtForm");
        // The address field shows the web-collection server given by --web-server, if any.
        Add<AddExtCollectionFromPrefab>(addExtForm, ("title", Tmp("AddExtTitle", addExtForm, "")),
            ("nameField", Tmp("AddExtName", addExtForm, "")), ("addressField", Tmp("AddExtAddress", addExtForm, StartSettings.WebServer ?? "")),
            ("loginField", Tmp("AddExtLogin", addExtForm, "")), ("passwordField", Tmp("AddExtPassword", addExtForm, "")),
            ("confirmButton", Button("AddExtConfirm", addExtForm, "Добавить", "Add", null)),
            ("cancelButton", Button("AddExtCancel", addExtForm, "Отмена", "Cancel", null)));
        var dragGhost = Prefab("DragGhost", typeof(Image));
        Tmp("DragGhostName", dragGhost, "");
        Tmp("DragGhostSource", dragGhost, "");

        // Components.
        var cdg = Root("CdgPlayer").AddComponent<CDGPlayer>();
        Set(cdg, "displayImage", cdgImage);
        Set(cdg, "displayPanel", cdgPanel);
        var transposer = Root("AudioTransposer", typeof(AudioSource));
        // Its output goes to a mixer group whose mixer exposes "Speed" and "Transpose".
        transposer.GetComponent<AudioSource>().outputAudioMixerGroup = new UnityEngine.Audio.AudioMixer("TransposerMixer").FindMatchingGroups("Master")[0];
        transposer.AddComponent<AudioTransposer>();

        // The objects behind ApplicationData's members (background music and video, recorders, score…).
        Root("BackgroundMusic", typeof(AudioSource), typeof(AudioSourceBackground));
        var video = Root("BackgroundVideo", typeof(UnityEngine.Video.VideoPlayer), typeof(VideoPlayerBackground));
        Set(video.GetComponent<VideoPlayerBackground>(), "videoPlayer", video);
        foreach (var t in new[] { typeof(VisualChanger), typeof(SecondScreen), typeof(PlaylistController),
                     typeof(RenderTextureRecorderWithAudio), typeof(FmodInputRecorderScores) })
            Root(t.Name, t);
        Root("PreListener", typeof(AudioSource), typeof(AudioPlayerPreListener));
        var score = Root("ScoreKarManager", typeof(ScoreKarManager)).GetComponent<ScoreKarManager>();

        Karaoke = Root("KaraokeController").AddComponent<KARAOKECONTROLLER>();
        SetAll(Karaoke, ("tmp1", tmp1), ("tmp2", tmp2), ("tmp1_Duet", duet1), ("tmp2_Duet", duet2),
            ("titleKaraoke", title), ("textCountdown", countdown), ("panelTitle", panelTitle),
            ("panelCountdown", panelCountdown), ("panelTimeline", panelTimeline), ("panelText", panelText),
            ("panelLyrics_Duet", panelDuet), ("marqueeContainer", marquee), ("logoImage", logo),
            ("cdgOverlay", cdg), ("dialogPrefab", dialogPrefab), ("dialogContainer", DialogCanvas),
            ("tickerContainer", ticker), ("tickerTemplate", tickerTemplate), ("scoreKarManager", score),
            ("tracksContainer", tracksPanel));

        Settings = Root("Settings", typeof(Canvas));
        Collection = Root("CollectionController").AddComponent<CollectionController>();
        SetAll(Collection, ("_dragGhostPrefab", dragGhost), ("contextMenuPrefab", contextMenu),
            ("dialogTransform", DialogCanvas), ("playlistItemContextMenuPrefab", itemMenu), ("dialogPrefab", dialogPrefab),
            ("settingsGameObject", Settings), ("prefabFormAddExt", addExtForm), ("gameObjectUIDOC", UI.gameObject));
        Set(Root("DragDropReceiver").AddComponent<DragDropReceiver>(), "collectionController", Collection);
        Root("PlayLogManager").AddComponent<PlayLogManager>();
        SetAll(Root("CommandLine").AddComponent<CommandLine>(), ("dialogCanvas", DialogCanvas), ("dialogPrefab", dialogPrefab));

        // Settings: tab buttons paired by order with the tab canvases (TabsController).
        var tabButtons = Node("SettingsTabButtons", Settings);
        var tabs = Node("SettingsTabs", Settings, typeof(Canvas));
        foreach (var (name, ru, en) in new[] { ("General", "Общие", "General"), ("Collections", "Коллекции", "Collections"), ("About", "О программе", "About") })
        {
            Button(name + "TabButton", tabButtons, ru, en, null);
            var tab = Node(name + "Tab", tabs, typeof(Canvas), typeof(CanvasGroup));
            Caption(Tmp(name + "Caption", tab, ru).gameObject, en);
        }
        // The settings view: a toggle per kept bool setting, named after its ApplicationData field; the
        // score modes (6 scores with the live microphone); the lyrics font and the coffee-break video folder.
        var general = Find(tabs, "GeneralTab");
        var collections = Find(tabs, "CollectionsTab");
        var toggles = new List<Toggle>();
        foreach (var (name, tab, ru, en) in new[] {
            ("ENGLISHToggle", general, "Интерфейс на английском", "English interface"),
            ("useTickerModeToggle", general, "Текст бегущей строкой", "Ticker lyrics"),
            ("hideTittleToggle", general, "Скрывать название через 10 с", "Hide the title after 10 s"),
            ("videoFromKFNPlayingToggle", general, "Показывать видео из KFN", "Play the KFN's own video"),
            ("autoFullScreenToggle", general, "Включать второй экран", "Turn the second screen on"),
            ("RecordingToggle", general, "Записывать выступление", "Record the performance"),
            ("YndexTryDownloadClipToggle", general, "Искать клип к треку", "Search a video clip for the track"),
            ("marqueeCoffeeBreakeToggle", general, "Бегущая строка в перерыве", "Marquee between songs"),
            ("logoCoffeeBreakeToggle", general, "Логотип в перерыве", "Logo between songs"),
            ("audioPhoneCoffeeBreakeToggle", general, "Фоновая музыка в перерыве", "Background music between songs"),
            ("audioPhonePauseToggleCoffeeToggle", general, "Музыка продолжается с места паузы", "Music resumes where it paused"),
            ("videoPhoneCoffeeBreakeToggle", general, "Фоновое видео в перерыве", "Background video between songs"),
            ("videoPhoneAudioToggle", general, "Звук фонового видео", "Background video sound"),
            ("resetFilterToggle", collections, "Сбрасывать сортировку при смене вкладки", "Reset the sort on a tab switch"),
            ("updateTabsWhenStartToggle", collections, "Обновлять коллекции при запуске", "Refresh collections at start"),
            ("findAllTabsToggle", collections, "Искать во всех вкладках", "Search every tab"),
            ("DownloadWebPlaylistToggle", collections, "Скачивать треки web-коллекций", "Download web collection tracks") })
        {
            toggles.Add(Node(name, tab, typeof(Toggle)).GetComponent<Toggle>());
            Caption(Tmp(name + "Label", toggles.Last().gameObject, ru).gameObject, en);
        }
        Caption(Tmp("ScoreModeLabel", general, "Режим оценки (6: живой микрофон)").gameObject, "Score mode (6: live microphone)");
        score.modeDropdown = Node("ScoreModeDropdown", general, typeof(TMP_Dropdown)).GetComponent<TMP_Dropdown>();
        score.modeDropdown.AddOptions(Enumerable.Range(0, 7).Select(i => i.ToString()).ToList());
        Button("FontButton", general, "Шрифт текста", "Lyrics font", settingsView.ChooseFont);
        var fontText = Tmp("FontText", general, "");
        Button("VideoFolderButton", general, "Папка фонового видео", "Background video folder", settingsView.ChooseVideoFolder);
        SetAll(settingsView, ("toggles", toggles.ToArray()), ("modeDropdown", score.modeDropdown), ("fontText", fontText),
            ("videoFolderText", Tmp("VideoFolderText", general, "")));
        var link = Tmp("AboutLink", Find(tabs, "AboutTab"), "<link=\"https://example.org/\">example.org</link>");
        Add<TMP_LinkOpener>(link.gameObject);
        SetAll(Add<TabsController>(Settings), ("canvasOfTabs", tabs.GetComponent<Canvas>()), ("canvasOfButtons", tabButtons));
        Button("SettingsCloseButton", Settings, "Закрыть", "Close", () => { Collection.FlagCloseSettings(); Settings.SetActive(false); });

        // The package editor, found (inactive) by CollectionController.OpenKaraokeEditor.
        var editor = Root("PackageEditor", typeof(Canvas));
        Set(editor.AddComponent<Vocalize.PackageEditor.VocalizePackageEditor>(), "canvas", editor);
        Button("PackageEditorCloseButton", editor, "Закрыть", "Close", () => editor.SetActive(false));

        // The buttons of the main screen, each wired to its handler as the scene's OnClick.
        var toolbar = Node("Toolbar", Canvas);
        var k = Karaoke; var c = Collection;
        foreach (var (name, ru, en, handler) in new (string, string, string, Action)[] {
            ("OpenButton", "Открыть", "Open", k.pushbtnopenFIle),
            ("OpenTestButton", "Открыть (тест)", "Open (test)", k.pushbtnopenFIleTest),
            ("StopButton", "Стоп", "Stop", () => k.StopBtn(true)),
            ("TracksButton", "Треки", "Tracks", c.LoadLocalCollection),
            ("FavouritesButton", "Избранное", "Favourites", c.LoadFavouriteCollection),
            ("AddFolderButton", "Добавить папку", "Add folder", c.AddFolderKaraoke),
            ("CleanDuplicatesButton", "Удалить повторы", "Remove duplicates", c.CleanDuplicateKaraoke),
            ("ClearCollectionButton", "Очистить коллекцию", "Clear collection", c.ClearCurrentCollection),
            ("AddFtpButton", "Добавить FTP-коллекцию", "Add FTP collection", c.AddExtFtp),
            ("AddHttpButton", "Добавить веб-коллекцию", "Add web collection", c.AddExtHttp),
            ("RefreshCollectionsButton", "Обновить коллекции", "Refresh collections", c.RefreshAllExternalPlaylists),
            ("DownloadMissingButton", "Скачать недостающие", "Download missing", c.StartDownloadMissingWebTracks),
            ("QueueButton", "Очередь", "Queue", c.ShowPlaylist),
            ("OrdersButton", "Заказы", "Orders", c.ShowOrder),
            ("ClearQueueButton", "Очистить очередь", "Clear queue", c.ClearPlaylist),
            ("PlayQueueButton", "Играть очередь", "Play queue", () => ApplicationData.playlistController.PlayPlaylist()),
            ("ClearOrdersButton", "Очистить заказы", "Clear orders", c.ClearOrder),
            ("SettingsButton", "Настройки", "Settings", () => { Settings.SetActive(true); c.FlagOpenSettings(); }),
        })
            Button(name, toolbar, ru, en, handler);

        foreach (var m in Missing) Debug.LogWarning("start: " + m);
        // The scene is loaded: every root but the settings panel becomes active, in build order.
        foreach (var r in roots)
            if (r != Settings && r != editor) r.SetActive(true);
        // The stand-in lays nothing out: the two lists get the places the document gives them (the
        // collection 70% of the width, the queue 30%), where drags and OS drops are tested.
        UI.collectionList.SetWorldBound(new Rect(0f, 60f, Screen.width * 0.7f, Screen.height - 100f));
        UI.playlistList.SetWorldBound(new Rect(Screen.width * 0.7f, 90f, Screen.width * 0.3f, Screen.height - 130f));
    }

    // ---- building helpers ----

    /// <summary>A scene root, inactive until the scene is loaded; a Canvas root gets a RectTransform.</summary>
    GameObject Root(string name, params Type[] components)
    {
        var go = components.Contains(typeof(Canvas)) ? new GameObject(name, typeof(RectTransform)) : new GameObject(name);
        go.SetActive(false);
        roots.Add(go);
        foreach (var t in components) go.AddComponent(t);
        return go;
    }

    static GameObject Prefab(string name, params Type[] components)
    {
        var go = new GameObject(name, typeof(RectTransform));
        EngineLoop.MarkAsPrefab(go);
        foreach (var t in components) go.AddComponent(t);
        return go;
    }

    /// <summary>A UI object (RectTransform) under parent, its components added once it is in place.</summary>
    static GameObject Node(string name, GameObject parent, params Type[] components)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent.transform, false);
        foreach (var t in components) go.AddComponent(t);
        return go;
    }

    static GameObject Panel(string name, GameObject parent, float alpha)
    {
        var go = Node(name, parent, typeof(CanvasGroup));
        go.GetComponent<CanvasGroup>().alpha = alpha;
        return go;
    }

    static TextMeshProUGUI Tmp(string name, GameObject parent, string text)
    {
        var t = Node(name, parent).AddComponent<TextMeshProUGUI>();
        t.text = text;
        return t;
    }

    static Text Text(string name, GameObject parent, string text)
    {
        var t = Node(name, parent).AddComponent<Text>();
        t.text = text;
        return t;
    }

    /// <summary>A UGUI button with an Image and a TMP label (a caption in Russian, English when ENGLISH is set).</summary>
    static Button Button(string name, GameObject parent, string ru, string en, Action onClick)
    {
        var go = Node(name, parent, typeof(Image));
        var b = go.AddComponent<Button>();
        b.image = go.GetComponent<Image>();
        Tmp(name + "Label", go, ru);
        Caption(go, en);
        if (onClick != null) b.onClick.AddListener(() => onClick());
        return b;
    }

    static void Caption(GameObject go, string english)
    {
        Add<LocalizedByEnglishFlag>(go, ("englishText", english));
    }

    static GameObject Find(GameObject parent, string name)
    {
        foreach (var t in parent.GetComponentsInChildren<Transform>(true))
            if (t.name == name) return t.gameObject;
        return null;
    }

    /// <summary>Adds a component with its fields set before its Awake (the object is inactive meanwhile).</summary>
    static T Add<T>(GameObject go, params (string field, object value)[] fields) where T : Component
    {
        bool active = go.activeSelf;
        go.SetActive(false);
        var c = go.AddComponent<T>();
        foreach (var (field, value) in fields) SetField(c, field, value, null);
        go.SetActive(active);
        return c;
    }

    void SetAll(object target, params (string field, object value)[] fields)
    {
        foreach (var (field, value) in fields) SetField(target, field, value, Missing);
    }

    void Set(object target, string field, object value) => SetField(target, field, value, Missing);

    /// <summary>
    /// Sets a field or property, public or not, as the scene file would; a GameObject value is turned
    /// into the field's type (the object's Transform or component), a component into its GameObject.
    /// </summary>
    public static bool SetField(object target, string name, object value, List<string> missing)
    {
        const BindingFlags all = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        for (var type = target.GetType(); type != null; type = type.BaseType)
        {
            var f = type.GetField(name, all | BindingFlags.DeclaredOnly);
            var p = f == null ? type.GetProperty(name, all | BindingFlags.DeclaredOnly) : null;
            if (f == null && (p == null || !p.CanWrite)) continue;
            var fieldType = f != null ? f.FieldType : p.PropertyType;
            object v = Convert(value, fieldType);
            if (f != null) f.SetValue(target, v); else p.SetValue(target, v);
            return true;
        }
        missing?.Add(target.GetType().Name + " has no field " + name);
        return false;
    }

    static object Convert(object value, Type to)
    {
        if (value == null || to.IsInstanceOfType(value)) return value;
        GameObject go = value as GameObject ?? (value as Component)?.gameObject;
        if (go == null) return value;
        if (to == typeof(GameObject)) return go;
        if (typeof(Component).IsAssignableFrom(to)) return go.GetComponent(to) ?? go.AddComponent(to);
        return value;
    }
}
