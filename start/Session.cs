using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using B83.Win32;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UIElements;
using UIButton = UnityEngine.UI.Button;
using UIText = UnityEngine.UI.Text;

/// <summary>
/// One run of the player: the engine stand-in's loop over the start's scene, driven by typed
/// commands, as the engine would deliver clicks and keys. Program's Main and the tests use it alike.
/// </summary>
public sealed class StartSession : IDisposable
{
    /// <summary>Frames the loop runs after each command, so that the engine reacts to it.</summary>
    public const int FramesPerCommand = 5;
    public readonly StartScene Scene;
    public bool Quit { get; private set; }

    public StartSession(string dataRoot, string[] settings = null)
    {
        StartSettings.Clear();
        StartSettings.Parse(settings);
        StartSettings.DataRoot = Path.GetFullPath(dataRoot ?? StartSettings.DataRoot);
        Directory.CreateDirectory(StartSettings.DataRoot);
        EngineLoop.Init(StartSettings.DataRoot);
        Scene = StartScene.Build();
        Frames(FramesPerCommand);
    }

    static void Frames(int n)
    {
        for (int i = 0; i < n; i++) EngineLoop.Step();
    }

    /// <summary>Runs one typed command and returns what it printed (lines ending in a newline).</summary>
    public string Command(string line)
    {
        var output = new StringBuilder();
        var words = Split(line);
        if (words.Count == 0) return "";
        string verb = words[0].ToLowerInvariant();
        try
        {
            switch (verb)
            {
                case "click": Need(words, 2); Click(words[1], output); break;
                case "pointer": Need(words, 3); Pointer(words, output); break;
                case "type": Need(words, 2); Type(words[1], Rest(line, 2), output); break;
                case "drop":
                    Need(words, 4);
                    var point = new POINT(int.Parse(words[1], CultureInfo.InvariantCulture), int.Parse(words[2], CultureInfo.InvariantCulture));
                    if (!UnityDragAndDropHook.Raise(words.Skip(3).ToList(), point)) output.AppendLine("error: no drop hook is installed");
                    break;
                case "key":
                    Need(words, 2);
                    if (!Enum.TryParse(words[1], true, out KeyCode key)) { output.AppendLine("error: no key " + words[1]); return output.ToString(); }
                    Input.Feed.KeyDown(key);
                    EngineLoop.Step();
                    Input.Feed.KeyUp(key);
                    break;
                case "pick": SFB.StandaloneFileBrowser.Pick(Rest(line, 1)); break;
                case "wait":
                    Need(words, 2);
                    EngineLoop.Run(float.Parse(words[1], CultureInfo.InvariantCulture));
                    return output.ToString();
                case "show": Show(output); return output.ToString();
                case "quit": Quit = true; PlayerPrefs.Save(); return output.ToString();
                default: output.AppendLine("error: unknown command " + verb); return output.ToString();
            }
        }
        catch (Exception e) when (e is FormatException || e is ArgumentException)
        {
            output.AppendLine("error: " + e.Message);
            return output.ToString();
        }
        Frames(FramesPerCommand);
        return output.ToString();
    }

    public void Dispose() => PlayerPrefs.Save();

    // ---- commands ----

    void Click(string name, StringBuilder output)
    {
        var go = FindObject(name, o => o.GetComponent<IPointerClickHandler>() != null);
        if (go != null)
        {
            // A CanvasGroup that doesn't block raycasts (a hidden tab's) lets no click through to it.
            if (!go.activeInHierarchy || go.GetComponentsInParent<CanvasGroup>(true).Any(g => g.enabled && !g.blocksRaycasts)) { output.AppendLine("error: " + name + " is not shown"); return; }
            var data = new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Left, clickCount = 1, position = Centre(go) };
            // As the EventSystem does, an exception from a click handler is logged and the run goes on.
            foreach (var handler in go.GetComponents<IPointerClickHandler>())
                try { handler.OnPointerClick(data); } catch (Exception e) { Debug.LogException(e); }
            return;
        }
        var element = FindElement(name);
        if (element == null) { output.AppendLine("error: nothing named " + name); return; }
        UiToolkit.Click(element);
    }

    void Pointer(List<string> words, StringBuilder output)
    {
        var element = FindElement(words[1]);
        if (element == null) { output.AppendLine("error: no element " + words[1]); return; }
        string kind = words[2].ToLowerInvariant();
        if (kind != "down" && kind != "up" && kind != "move") { output.AppendLine("error: pointer takes down, up or move"); return; }
        bool right = words.Skip(3).Contains("right", StringComparer.OrdinalIgnoreCase);
        bool twice = words.Skip(3).Contains("double", StringComparer.OrdinalIgnoreCase);
        UiToolkit.Pointer(element, kind, right ? 1 : 0, twice ? 2 : 1);
    }

    void Type(string name, string text, StringBuilder output)
    {
        var element = FindElement(name);
        if (element is TextField field) { field.value = text; return; }
        var go = FindObject(name, o => o.GetComponent<TMP_Text>() != null || o.GetComponent<UIText>() != null || o.GetComponent<TMP_Dropdown>() != null);
        if (go == null) { output.AppendLine("error: no text field " + name); return; }
        var tmp = go.GetComponent<TMP_Text>();
        var dropdown = go.GetComponent<TMP_Dropdown>();
        // A dropdown takes the index of its entry.
        if (dropdown != null) dropdown.value = int.Parse(text, CultureInfo.InvariantCulture);
        else if (tmp != null) tmp.text = text; else go.GetComponent<UIText>().text = text;
    }

    /// <summary>What the screen would show: each shown text, the rows of each list, the status line.</summary>
    void Show(StringBuilder output)
    {
        var status = ApplicationData.StringInfo;
        foreach (var go in SceneObjects())
        {
            if (!go.activeInHierarchy || Hidden(go)) continue;
            foreach (var c in go.GetComponents<Component>())
            {
                string text = c is TMP_Text t ? t.text : c is UIText u && !ReferenceEquals(u, status) ? u.text
                    : c is UnityEngine.UI.Toggle tg ? (tg.isOn ? "on" : "off")
                    : c is TMP_Dropdown d && d.value < d.options.Count ? d.options[d.value].text : null;
                if (!string.IsNullOrEmpty(text) && ((Behaviour)c).enabled) output.AppendLine(go.name + ": " + OneLine(text));
            }
        }
        var root = InitUIToolkit.Instance != null ? InitUIToolkit.Instance.root : null;
        if (root != null)
            foreach (var list in UiToolkit.Descendants(root).OfType<ListView>().Where(l => l.IsShownInHierarchy()))
            {
                var rows = UiToolkit.Rows(list);
                output.AppendLine("list " + list.name + ": " + rows.Count + " rows");
                for (int i = 0; i < rows.Count; i++)
                    output.AppendLine(list.name + "/" + i + ": " + string.Join(" | ", UiToolkit.Descendants(rows[i]).OfType<Label>()
                        .Where(l => !string.IsNullOrEmpty(l.text)).Select(l => OneLine(l.text))));
            }
        // Where a moving text stands, and the timeline's progress bar, while they are shown.
        foreach (var go in SceneObjects().Where(g => g.activeInHierarchy && !Hidden(g) && g.GetComponent<TextMarquee>() != null))
            output.AppendLine(go.name + " x: " + ((RectTransform)go.transform).anchoredPosition.x.ToString("0.#", CultureInfo.InvariantCulture));
        var bar = InitUIToolkit.Instance != null ? InitUIToolkit.Instance.progressBar : null;
        if (bar != null && bar.IsShownInHierarchy())
            output.AppendLine("progress: " + bar.value.ToString("0.#", CultureInfo.InvariantCulture) + " of " + bar.highValue.ToString("0.#", CultureInfo.InvariantCulture));
        // What is heard and played: each sounding audio source (with its volume) and each running video (muted or not).
        foreach (var a in SceneObjects().SelectMany(g => g.GetComponents<AudioSource>()).Where(a => a.isPlaying && a.clip != null))
            output.AppendLine("audio " + a.gameObject.name + ": " + a.clip.name + (a.mute ? " (muted)" : " (volume " + a.volume.ToString("0.##", CultureInfo.InvariantCulture) + ")"));
        foreach (var v in SceneObjects().SelectMany(g => g.GetComponents<UnityEngine.Video.VideoPlayer>()).Where(v => v.isPlaying))
            output.AppendLine("video " + v.gameObject.name + ": " + Path.GetFileName(v.url) + (v.GetDirectAudioMute(0) ? " (muted)" : ""));
        // The CD+G picture while it is shown, coarsely: one palette index (hex digit) per 6x12 tile.
        var cdg = Scene.Karaoke != null ? Scene.Karaoke.cdgOverlay : null;
        var cdgImage = SceneObjects().FirstOrDefault(g => g.name == "CdgImage");
        if (cdg != null && cdgImage != null && cdgImage.activeInHierarchy && !Hidden(cdgImage))
        {
            var screen = (byte[])typeof(CDGPlayer).GetField("screenBuffer", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(cdg);
            for (int y = 6; y < 216; y += 12)
                output.AppendLine("cdg: " + string.Concat(Enumerable.Range(0, 50).Select(x => "0123456789ABCDEF"[screen[y * 300 + x * 6 + 3] & 15])));
        }
        output.AppendLine("status: " + OneLine(status != null ? status.text : ""));
    }

    // ---- finding things by name ----

    /// <summary>Every GameObject of the scene, depth first, parents before children.</summary>
    static IEnumerable<GameObject> SceneObjects()
    {
        var stack = new Stack<Transform>(EngineLoop.SceneRoots.Select(g => g.transform).Reverse());
        while (stack.Count > 0)
        {
            var t = stack.Pop();
            yield return t.gameObject;
            for (int i = t.childCount - 1; i >= 0; i--) stack.Push(t.GetChild(i));
        }
    }

    /// <summary>The last shown object of that name that fits (the newest dialog is on top), else the last one.</summary>
    static GameObject FindObject(string name, Func<GameObject, bool> fits)
    {
        var all = SceneObjects().Where(g => g.name == name && fits(g)).ToList();
        return all.LastOrDefault(g => g.activeInHierarchy && !Hidden(g)) ?? all.LastOrDefault();
    }

    /// <summary>A UI Toolkit element by name; "LIST/INDEX" is the INDEX-th row of the ListView named LIST.</summary>
    static VisualElement FindElement(string name)
    {
        var root = InitUIToolkit.Instance != null ? InitUIToolkit.Instance.root : null;
        if (root == null) return null;
        int slash = name.LastIndexOf('/');
        // "LIST/INDEX/NAME" is the element NAME inside that row (e.g. a collection row's star).
        if (slash > 0 && !int.TryParse(name.Substring(slash + 1), out _) && FindElement(name.Substring(0, slash)) is VisualElement row)
            return UiToolkit.Descendants(row).FirstOrDefault(e => e.name == name.Substring(slash + 1));
        if (slash > 0 && int.TryParse(name.Substring(slash + 1), out int index))
        {
            var list = UiToolkit.Descendants(root).OfType<ListView>().FirstOrDefault(l => l.name == name.Substring(0, slash));
            var rows = list != null ? UiToolkit.Rows(list) : null;
            return rows != null && index >= 0 && index < rows.Count ? rows[index] : null;
        }
        return UiToolkit.Descendants(root).FirstOrDefault(e => e.name == name);
    }

    /// <summary>True when a CanvasGroup on the object or above it has alpha 0.</summary>
    static bool Hidden(GameObject go) => go.GetComponentsInParent<CanvasGroup>(true).Any(g => g.enabled && g.alpha <= 0f);

    static Vector2 Centre(GameObject go)
    {
        if (!(go.transform is RectTransform rt)) return Vector2.zero;
        var c = new Vector3[4];
        rt.GetWorldCorners(c);
        return new Vector2((c[0].x + c[2].x) / 2f, (c[0].y + c[2].y) / 2f);
    }

    // ---- parsing ----

    static string OneLine(string s) => s.Replace("\r", "").Replace("\n", "\\n");

    static void Need(List<string> words, int n)
    {
        if (words.Count < n) throw new ArgumentException(words[0] + " needs " + (n - 1) + " argument(s)");
    }

    /// <summary>Words of a line; "double quotes" keep spaces inside one word.</summary>
    static List<string> Split(string line)
    {
        var words = new List<string>();
        var word = new StringBuilder();
        bool quoted = false, any = false;
        foreach (char ch in line ?? "")
        {
            if (ch == '"') { quoted = !quoted; any = true; }
            else if (char.IsWhiteSpace(ch) && !quoted) { if (any) words.Add(word.ToString()); word.Clear(); any = false; }
            else { word.Append(ch); any = true; }
        }
        if (any) words.Add(word.ToString());
        return words;
    }

    /// <summary>The rest of the line after its first n words, unquoted when it is one quoted word.</summary>
    static string Rest(string line, int n)
    {
        string rest = line.TrimStart();
        for (int i = 0; i < n; i++)
        {
            int end = 0;
            while (end < rest.Length && !char.IsWhiteSpace(rest[end])) end++;
            rest = rest.Substring(end).TrimStart();
        }
        rest = rest.TrimEnd();
        return rest.Length >= 2 && rest[0] == '"' && rest[rest.Length - 1] == '"' ? rest.Substring(1, rest.Length - 2) : rest;
    }
}

/// <summary>The start's reach into the UI Toolkit stand-in: its tree, list rows and pointer events.</summary>
static class UiToolkit
{
    /// <summary>The element and everything below it (list rows too), parents first.</summary>
    public static IEnumerable<VisualElement> Descendants(VisualElement e)
    {
        yield return e;
        foreach (var child in e.hierarchy.Children())
            foreach (var d in Descendants(child)) yield return d;
    }

    public static IReadOnlyList<VisualElement> Rows(ListView list) => list.Rows;

    public static void Click(VisualElement e) => e.SimulateClick();

    /// <summary>
    /// A pointer event at the element's centre, as the engine delivers one: the UI Toolkit event,
    /// and the same press, release or position in Input (screen y counts from the bottom).
    /// </summary>
    public static void Pointer(VisualElement e, string kind, int button, int clickCount)
    {
        Vector2 at = e.worldBound.center;
        Input.mousePosition = new Vector3(at.x, Screen.height - at.y, 0f);
        if (kind == "down") Input.Feed.Mouse(button, true);
        if (kind == "up") Input.Feed.Mouse(button, false);
        EventBase evt = kind == "down" ? PointerDownEvent.Make(at, button, clickCount)
            : kind == "up" ? (EventBase)PointerUpEvent.Make(at, button, clickCount)
            : PointerMoveEvent.Make(at, button, clickCount);
        e.SendEvent(evt);
    }
}
