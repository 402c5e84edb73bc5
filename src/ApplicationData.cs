using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SQL;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Application-wide state shared by the components: settings, the status line, the objects of the
/// scene that other components reach, and the external collections. Every member is a plain static
/// field (or a property with no side effects), so it can be read from a component's constructor
/// (LocalizedByEnglishFlag reads ENGLISH in a field initializer).
/// </summary>
public static class ApplicationData
{
    // --- Product ---

    /// <summary>Version string; also the PlayerPrefs key of the once-per-version welcome dialog.</summary>
    public static string CurrentVersion = "1.0.0";

    /// <summary>Product name, used as a log prefix ("VocalizePackageEditor not found").</summary>
    public static string ProductName = "Vocalize";

    /// <summary>UI language: true = English, false = Russian (the captions' default text).</summary>
    public static bool ENGLISH = false;

    /// <summary>The status line; the StringInfo component publishes its Text here in Start.</summary>
    public static Text StringInfo;

    // --- Scene objects ---

    public static KARAOKECONTROLLER KARAOKECONTROLLER;
    public static CollectionController collectionController;

    public static TextMeshProUGUI textCountdown;
    public static TextMeshProUGUI titleKaraoke;
    public static TextMeshProUGUI tmp1KaraokeLine;
    public static TextMeshProUGUI tmp2KaraokeLine;
    public static TextMeshProUGUI tmp1KaraokeLineDuet;
    public static TextMeshProUGUI tmp2KaraokeLineDuet;

    /// <summary>One mute toggle per audio track of the playing song.</summary>
    public static List<Toggle> togglesTrackMute = new List<Toggle>();

    public static AudioSourceBackground audioSourceBackground;
    public static VideoPlayerBackground videoPlayerBackground;
    public static VisualChanger visualChanger;
    public static SecondScreen secondScreen;
    public static PlaylistController playlistController;
    public static RenderTextureRecorderWithAudio renderTextureRecorderWithAudio;
    public static FmodInputRecorderScores fmodInputRecorderScores;
    public static AudioPlayerPreListener audioPlayerPreListener;
    public static VocalRemoverService VocalRemoverService = new VocalRemoverService();
    public static NeuroCreator NeuroCreator = new NeuroCreator();

    // --- Collections ---

    /// <summary>External collections (web and folder tabs); "Tracks" and "Favourites" are kept apart.</summary>
    public static List<Playlist> globalKaraokeLists = new List<Playlist>();

    private static string _basePath;

    /// <summary>Folder where downloaded web tracks are stored (default: Downloads under persistentDataPath).</summary>
    public static string basePath
    {
        get { return _basePath ?? Path.Combine(Application.persistentDataPath, "Downloads"); }
        set { _basePath = value; }
    }

    /// <summary>
    /// Every file under folder (recursively) whose extension is one of extensions; the scan is
    /// CollectionController.FindAllKfnFiles.
    /// </summary>
    public static List<string> FindAllExtFiles(string folder, string[] extensions)
    {
        if (collectionController == null)
            return new List<string>();
        List<string> files = collectionController.FindAllKfnFiles(folder);
        if (extensions == null || extensions.Length == 0)
            return files;
        return files
            .Where(f => extensions.Any(e => f.EndsWith("." + e.TrimStart('.'), StringComparison.OrdinalIgnoreCase)))
            .ToList();
    }

    // --- Settings ---

    public static bool resetFilter = false;
    public static bool updateTabsWhenStart = false;
    public static bool findAllTabs = false;
    public static bool DownloadWebPlaylist = false;
    public static bool nowInSettings = false;

    public static bool useTickerMode = false;
    public static bool playPlaylist = false;
    public static bool autoFullScreen = false;
    public static bool YndexTryDownloadClip = false;
    public static bool Recording = false;
    public static bool videoFromKFNPlaying = true;
    public static bool hideTittle = false;

    public static bool videoPhoneCoffeeBreakeToggle = false;
    public static bool videoPhoneAudioToggle = false;
    public static bool marqueeCoffeeBreakeToggle = false;
    public static bool logoCoffeeBreakeToggle = false;
    public static bool audioPhoneCoffeeBreakeToggle = false;
    public static bool audioPhonePauseToggleCoffee = false;
    public static string videoPhoneCoffeeBreakeFolder;
    public static List<string> backgroundCoffeeBreakeFiles = new List<string>();

    /// <summary>Fade-out time before the next track, in milliseconds.</summary>
    public static float GlobalFadeInput = 1000f;

    // --- Lyrics look ---

    public static float fontSize = 48f;
    public static TMP_FontAsset fontFont;
    /// <summary>Upcoming (not yet sung) lines.</summary>
    public static Color colorNext = new Color(1f, 1f, 1f, 0.6f);
    /// <summary>Sung syllables.</summary>
    public static Color colorPast = new Color(0.2f, 0.6f, 1f, 1f);
    /// <summary>Syllables of the current line not yet sung.</summary>
    public static Color colorFuture = new Color(1f, 1f, 1f, 1f);
}
