using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using KTypeClass;
using TMPro;
using UnityEngine;

/// <summary>
/// Lyrics: the lyric texts, the parsed lines, the classic / duet / ticker views and the song time
/// they follow. Times are in centiseconds.
/// </summary>
public partial class KARAOKECONTROLLER : MonoBehaviour
{
    // --- Scene references ---

    /// <summary>The two lines of the classic view.</summary>
    public TextMeshProUGUI tmp1;
    public TextMeshProUGUI tmp2;
    /// <summary>The two lines of the duet panel.</summary>
    public TextMeshProUGUI tmp1_Duet;
    public TextMeshProUGUI tmp2_Duet;
    /// <summary>Renderers of the two classic slots.</summary>
    public TMPHardSplitLine line1Renderer;
    public TMPHardSplitLine line2Renderer;

    // --- Ticker settings ---

    /// <summary>Parent of the ticker lines; made next to tmp1 when unset.</summary>
    public RectTransform tickerContainer;
    /// <summary>Template of a ticker line; tmp1 when unset.</summary>
    public TextMeshProUGUI tickerTemplate;
    /// <summary>Number of ticker lines on screen.</summary>
    public int tickerVisibleLines = 5;
    public TickerDirection tickerDirection = TickerDirection.BottomUp;
    /// <summary>Vertical step between lines.</summary>
    public float tickerLineStep = 60f;
    /// <summary>Extra gap added when a recycled line enters.</summary>
    public float tickerLineGap = 8f;
    /// <summary>Scale drop at the edge, 0..1.</summary>
    public float tickerSizeSpread = 0.3f;
    /// <summary>Alpha at the edge, 0..1.</summary>
    public float tickerEdgeAlpha = 0.35f;
    /// <summary>Slide time of one line, in seconds.</summary>
    public float tickerSlideDuration = 0.35f;
    /// <summary>Fade time, in seconds.</summary>
    public float tickerFadeDuration = 0.25f;
    /// <summary>Easing of a slide; SmoothStep when null.</summary>
    public AnimationCurve tickerEase;

    // --- Ticker state ---

    private bool _tickerInited;
    private CanvasGroup _tickerRootCg;
    private List<TickerItem> _ticker = new List<TickerItem>();
    private int _tickerCurrentLine = -1;
    private int _tickerTargetLine = -1;
    private int _tickerCenterTargetLine = -1;
    private int _tickerCenterTargetEnd100 = -1;
    /// <summary>Current song time, in centiseconds.</summary>
    private int _tickerNow100 = -1;
    private Coroutine _tickerCo;

    /// <summary>One ticker line on screen.</summary>
    private class TickerItem
    {
        public RectTransform rt;
        public CanvasGroup cg;
        public TextMeshProUGUI tmp;
        public int lineIndex;
        public int plainKey;
        public string plainCached;
    }

    // --- Lyric state ---

    private List<KaraokeLine> karaokeLines;
    private bool showText;
    /// <summary>Time of the first syllable; 0 or less disables the first-words checks.</summary>
    private int _firstWordsAtCs;

    /// <summary>Window before the first syllable in which its text is previewed.</summary>
    private const int PRE_SHOW_BEFORE_START_CS = 200;

    /// <summary>Lyric streams drawn side by side: one per singer in duet mode, else all lines in one.</summary>
    private List<List<KaraokeLine>> _duetStreams = new List<List<KaraokeLine>>();
    /// <summary>Set by ApplyAutoDuetMode: the song has more than one lyric block.</summary>
    private bool _duetMode;
    // The main track and its song time of the last frame, to tell its end from a pause.
    private AudioSource _lastSongAudio;
    private float _lastSongTime100;

    private static readonly Regex LrcTimeRegex = new Regex(@"[\[<](\d+):(\d+(?:\.\d+)?)[\]>]", RegexOptions.Compiled);
    private static readonly Regex ChordRegex = new Regex(@"^[A-H][#b]?(m|maj|min|dim|aug|sus|add)?\d*(/[A-H][#b]?)?$", RegexOptions.Compiled);

    // --- Per-frame driver ---

    /// <summary>
    /// Follows the main track: the song end, the timeline, the countdown before the first words and
    /// the lyrics (ticker, or the classic two lines and the duet panel).
    /// </summary>
    void Update()
    {
        AudioSource mainAudio = isPlaying ? _mainAudio : null;
        if (mainAudio == null || mainAudio.clip == null)
        {
            _lastSongAudio = null;
            return;
        }

        float cur = GetVisualCurTime100(mainAudio);

        // A finished clip stops and goes back to 0; a paused one keeps its place.
        if (_lastSongAudio == mainAudio && _lastSongTime100 > 0f && !mainAudio.isPlaying && mainAudio.time <= 0f)
        {
            _lastSongAudio = null;
            StopBtn(false, true);
            if (ApplicationData.playPlaylist)
                ApplicationData.playlistController.NextTrack(true);
            return;
        }
        _lastSongAudio = mainAudio;
        _lastSongTime100 = cur;
        _tickerNow100 = (int)cur;

        panelTimeline.GetComponent<CanvasGroup>().alpha = 1f;
        if (InitUIToolkit.Instance != null && InitUIToolkit.Instance.progressBar != null)
            InitUIToolkit.Instance.progressBar.value = mainAudio.clip.length > 0f
                ? InitUIToolkit.Instance.progressBar.highValue * Mathf.Clamp01(mainAudio.time / mainAudio.clip.length) : 0f;

        bool countdown = IsBeforeFirstWords(mainAudio);
        panelCountdown.GetComponent<CanvasGroup>().alpha = countdown ? 1f : 0f;
        textCountdown.text = countdown ? Mathf.CeilToInt((_firstWordsAtCs - cur) / 100f).ToString() : "";

        if (karaokeLines == null || karaokeLines.Count == 0) return;

        showText = ShowStreamAt(karaokeLines, cur);
        if (ApplicationData.useTickerMode && _tickerInited)
        {
            int li = FindLyricPosition(karaokeLines, cur, out int si, out float progress);
            // The slide to the next line ends at its first syllable.
            int center = li;
            int slideCs = Mathf.RoundToInt(tickerSlideDuration * 100f);
            if (li + 1 < karaokeLines.Count && cur >= GetLineFirstSyllableTime(karaokeLines[li + 1]) - slideCs)
                center = li + 1;
            Ticker_RequestCenter(center, Mathf.Max((int)cur, GetLineFirstSyllableTime(karaokeLines[center])));
            Ticker_UpdatePerFrame(li, si, progress, showText);
            return;
        }

        bool duet = _duetStreams.Count > 1;
        DrawLyricStream(duet ? _duetStreams[0] : karaokeLines, cur, line1Renderer, line2Renderer, tmp1, tmp2);
        if (duet)
            DrawLyricStream(_duetStreams[1], cur, null, null, tmp1_Duet, tmp2_Duet);
    }

    /// <summary>A stream is hidden before its first words, except in the preview window just before them.</summary>
    bool ShowStreamAt(List<KaraokeLine> lines, float curTime100)
    {
        return !IsBeforeFirstWords(lines, curTime100) || ShouldPreviewFirstWords(lines, curTime100);
    }

    void DrawLyricStream(List<KaraokeLine> lines, float curTime100, TMPHardSplitLine r1, TMPHardSplitLine r2,
        TextMeshProUGUI t1, TextMeshProUGUI t2)
    {
        int li = FindLyricPosition(lines, curTime100, out int si, out float progress);
        RenderClassicLyricsStream(lines, li, si, progress, curTime100, ShowStreamAt(lines, curTime100), r1, r2, t1, t2);
    }

    /// <summary>
    /// The current line (the last one begun, else the first), its current syllable and how far
    /// that syllable is sung (0..1, up to the next syllable's start).
    /// </summary>
    int FindLyricPosition(List<KaraokeLine> lines, float curTime100, out int si, out float progress)
    {
        int li = 0;
        for (int i = 1; i < lines.Count; i++)
            if (GetLineFirstSyllableTime(lines[i]) <= curTime100) li = i;

        var syl = lines[li].Syllables;
        si = 0;
        for (int i = 1; i < syl.Count; i++)
            if (syl[i].StartTime <= curTime100) si = i;

        progress = 0f;
        if (syl.Count > 0 && curTime100 >= syl[si].StartTime)
            progress = si + 1 < syl.Count
                ? Mathf.InverseLerp(syl[si].StartTime, syl[si + 1].StartTime, curTime100)
                : 1f;
        return li;
    }

    // --- Ticker layout ---

    /// <summary>Ticker lines before the centre line in slot order; the upcoming side gets the larger half.</summary>
    private int AboveCount
    {
        get
        {
            int n = Mathf.Max(1, tickerVisibleLines);
            return FutureSign < 0 ? n / 2 : n - 1 - n / 2;
        }
    }

    /// <summary>Ticker lines after the centre line in slot order.</summary>
    private int BelowCount
    {
        get { return Mathf.Max(1, tickerVisibleLines) - 1 - AboveCount; }
    }

    /// <summary>
    /// +1 or -1: the side of the centre that holds the upcoming lines. Slots run from the top down,
    /// so bottom-up reading has the upcoming lines on top (-1), top-down below (+1).
    /// </summary>
    private int FutureSign
    {
        get { return tickerDirection == TickerDirection.TopDown ? 1 : -1; }
    }

    /// <summary>Resting Y of each slot: the centre slot at 0, one line step apart, top slot first.</summary>
    float[] Ticker_ComputeTargetYs()
    {
        float[] ys = new float[_ticker.Count];
        int above = AboveCount;
        for (int i = 0; i < ys.Length; i++)
            ys[i] = (above - i) * tickerLineStep;
        return ys;
    }

    float Ticker_BaseLineHeight()
    {
        return tickerLineStep;
    }

    float Ticker_ScaleForIndex(int slot)
    {
        float denom = Mathf.Max(1, Mathf.Max(AboveCount, BelowCount));
        return Mathf.Lerp(1f, 1f - tickerSizeSpread, Mathf.Abs(slot - AboveCount) / denom);
    }

    void SetTickerPlain(TickerItem item, int lineIdx)
    {
        string text = GetPlainLineText(lineIdx);
        item.tmp.text = text;
        item.lineIndex = lineIdx;
        item.plainCached = NormPlain(text);
        item.plainKey = PlainKey(item.plainCached);
    }

    string NormPlain(string s)
    {
        return Regex.Replace(s ?? "", @"\s+", " ").Trim();
    }

    int PlainKey(string normalizedPlain)
    {
        return (normalizedPlain ?? "").GetHashCode();
    }

    void Ticker_ResetState()
    {
        if (_tickerCo != null)
        {
            StopCoroutine(_tickerCo);
            _tickerCo = null;
        }
        _tickerCurrentLine = -1;
        _tickerTargetLine = -1;
        _tickerCenterTargetLine = -1;
        _tickerCenterTargetEnd100 = -1;
        _tickerNow100 = -1;
        if (_tickerRootCg != null) _tickerRootCg.alpha = 0f;
        foreach (var item in _ticker)
            item.tmp.text = "";
    }

    // --- Classic view ---

    /// <summary>The text a slot writes to: the renderer's own text when it has one, else t.</summary>
    static TextMeshProUGUI SlotText(TMPHardSplitLine r, TextMeshProUGUI t)
    {
        TextMeshProUGUI own = r ? r.GetComponent<TextMeshProUGUI>() : null;
        return own ? own : t;
    }

    void ClearSlot(TMPHardSplitLine r, TextMeshProUGUI t)
    {
        TextMeshProUGUI text = SlotText(r, t);
        if (text) text.text = "";
    }

    void SetActiveSlot(TMPHardSplitLine r, TextMeshProUGUI t, KaraokeLine line, int si, float progress)
    {
        TextMeshProUGUI text = SlotText(r, t);
        if (text) text.text = BuildKaraokeTMP(line, si, progress, ApplicationData.colorPast, ApplicationData.colorFuture);
    }

    void SetFutureSlot(TMPHardSplitLine r, TextMeshProUGUI t, string plainText)
    {
        TextMeshProUGUI text = SlotText(r, t);
        if (!text) return;
        text.text = plainText;
        text.color = ApplicationData.colorNext;
    }

    string GetPlainLineTextLocal(KaraokeLine line)
    {
        return string.Concat(line.Syllables.Select(s => s.Text));
    }

    /// <summary>The current line stays on screen until its end, the time of its last syllable mark.</summary>
    int GetContentSwitchTime(List<KaraokeLine> lines, int li)
    {
        return GetLineLastSyllableTime(lines[li]);
    }

    int GetLineFirstSyllableTime(KaraokeLine line)
    {
        return line.Syllables.Count > 0 ? line.Syllables[0].StartTime : 0;
    }

    /// <summary>The last syllable's time: the line's end mark when the parser gave one.</summary>
    int GetLineLastSyllableTime(KaraokeLine line)
    {
        return line.Syllables.Count > 0 ? line.Syllables[line.Syllables.Count - 1].StartTime : 0;
    }

    /// <summary>
    /// TMP rich text of the line: syllables before si in past, syllable si filled by progress, the
    /// rest in future. A chord line is never filled: it stays whole in past.
    /// </summary>
    string BuildKaraokeTMP(KaraokeLine line, int si, float progress, Color past, Color future)
    {
        string p = "<color=#" + ColorUtility.ToHtmlStringRGBA(past) + ">";
        string f = "<color=#" + ColorUtility.ToHtmlStringRGBA(future) + ">";
        if (line.IsChordLine)
            return p + GetPlainLineTextLocal(line) + "</color>";

        var sung = new StringBuilder();
        var rest = new StringBuilder();
        for (int i = 0; i < line.Syllables.Count; i++)
        {
            string s = line.Syllables[i].Text ?? "";
            if (i < si) sung.Append(s);
            else if (i > si) rest.Append(s);
            else
            {
                int n = Mathf.RoundToInt(s.Length * Mathf.Clamp01(progress));
                sung.Append(s, 0, n);
                rest.Append(s, n, s.Length - n);
            }
        }
        return p + sung + "</color>" + f + rest + "</color>";
    }

    // --- Song time ---

    /// <summary>True while the main track waits for its scheduled start (the artificial start delay).</summary>
    bool IsTrackStartDelayActive()
    {
        if (_trackStartDelayCs <= 0) return false;
        if (_scheduledStartDsp >= 0d) return AudioSettings.dspTime < _scheduledStartDsp;
        return _scheduledStartRealtime >= 0f && Time.realtimeSinceStartup < _scheduledStartRealtime;
    }

    /// <summary>Song time in centiseconds; during the start delay it counts (below 0) from the virtual zero.</summary>
    float GetVisualCurTime100(AudioSource mainAudio)
    {
        if (IsTrackStartDelayActive())
        {
            if (_virtualZeroDsp >= 0d) return (float)((AudioSettings.dspTime - _virtualZeroDsp) * 100d);
            if (_virtualZeroRealtime >= 0f) return (Time.realtimeSinceStartup - _virtualZeroRealtime) * 100f;
        }
        return mainAudio != null ? mainAudio.time * 100f : 0f;
    }

    // --- Parsing, duets and mode ---

    /// <summary>Duet mode is on when the Song.ini text holds more than one lyric block.</summary>
    void ApplyAutoDuetMode(string[] lyricsLines)
    {
        _duetMode = ReadKfnLyricBlocks(lyricsLines).Count > 1;
    }

    /// <summary>
    /// Every lyric [EffN] block (a section with Sync0), its lines merged in order of time; a line's
    /// SingerId is its block's number among the lyric blocks, SourceOffsetY the block's OffsetY.
    /// </summary>
    public static List<KaraokeLine> ParseKfnLyricsMergedBySyncChronology(string[] lyricsLines)
    {
        var lines = new List<KaraokeLine>();
        var blocks = ReadKfnLyricBlocks(lyricsLines);
        for (int b = 0; b < blocks.Count; b++)
        {
            string text = "Sync0=" + string.Join(",", blocks[b].Syncs) + "\n";
            for (int i = 0; i < blocks[b].TextLines.Count; i++)
                text += "Text" + i + "=" + blocks[b].TextLines[i] + "\n";
            lines.AddRange(KfnWordsToLines(KTypeKfn.ParseLyric(text), b, blocks[b].OffsetY));
        }
        // OrderBy is stable: lines starting together keep the block order.
        return lines.OrderBy(l => l.Syllables[0].StartTime).ToList();
    }

    /// <summary>The single-stream fallback: every SyncN=/TextN= line of the text, sections ignored.</summary>
    public static List<KaraokeLine> ParseKfnLyrics(string[] lyricsLines)
    {
        if (lyricsLines == null) return new List<KaraokeLine>();
        string text = string.Concat(lyricsLines.Select(l => l.Trim())
            .Where(l => Regex.IsMatch(l, @"^([Ss]ync|[Tt]ext)[0-9]+=")).Select(l => l + "\n"));
        return KfnWordsToLines(KTypeKfn.ParseLyric(text), 0, 0);
    }

    /// <summary>
    /// The lyric blocks of a Song.ini text: sections holding Sync0, with their OffsetY, the sync
    /// values of all SyncN lines and the TextN lines in order.
    /// </summary>
    static List<EffBlock> ReadKfnLyricBlocks(string[] lyricsLines)
    {
        var blocks = new List<EffBlock>();
        EffBlock block = null;
        bool lyric = false;
        foreach (string raw in lyricsLines ?? new string[0])
        {
            string line = raw.Trim();
            if (line.StartsWith("["))
            {
                if (lyric) blocks.Add(block);
                block = new EffBlock();
                lyric = false;
                continue;
            }
            int eq = line.IndexOf('=');
            if (block == null || eq <= 0) continue;
            string key = line.Substring(0, eq).ToLowerInvariant(), value = line.Substring(eq + 1);
            if (key == "offsety") int.TryParse(value, out block.OffsetY);
            else if (Regex.IsMatch(key, @"^sync[0-9]+$"))
            {
                lyric |= key == "sync0";
                block.Syncs.AddRange(value.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(v => int.TryParse(v, out int n) ? n : 0));
            }
            else if (Regex.IsMatch(key, @"^text[0-9]+$")) block.TextLines.Add(value);
        }
        if (lyric) blocks.Add(block);
        return blocks;
    }

    /// <summary>
    /// KTypeKfn's words (times in ms) as lines in centiseconds: a new line after each end of line,
    /// which closes with an empty syllable at the word's end time.
    /// </summary>
    static List<KaraokeLine> KfnWordsToLines(List<KMLyric.LyricWord> words, int singerId, int offsetY)
    {
        var lines = new List<KaraokeLine>();
        KaraokeLine line = null;
        foreach (var w in words)
        {
            if (line == null)
            {
                line = new KaraokeLine { SingerId = singerId, SourceOffsetY = offsetY };
                lines.Add(line);
            }
            line.Syllables.Add(new Syllable { Text = w.word ?? "", StartTime = (int)(w.stime / 10) });
            if (!w.eol) continue;
            int end = (int)((w.etime ?? w.stime) / 10);
            line.Syllables.Add(new Syllable { Text = "", StartTime = Math.Max(end, (int)(w.stime / 10)) });
            line.IsChordLine = IsChordText(string.Concat(line.Syllables.Select(s => s.Text)));
            line = null;
        }
        return lines;
    }

    /// <summary>A line is a chord line when every word of it is a chord name (Am, C#m7, G/B…).</summary>
    static bool IsChordText(string text)
    {
        var words = text.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        return words.Length > 0 && words.All(w => ChordRegex.IsMatch(w));
    }

    /// <summary>
    /// LRC text as lines: [mm:ss.xx] line times (several on one line repeat it), &lt;mm:ss.xx&gt;
    /// word times. A line ends at its last word time when that has no text, else at the next
    /// line's start (the last line after 500 cs); an empty timed line only ends the one before.
    /// Tags that are not times ([ar:…], the [Vocalize Encoding Lyrics] mark) are skipped.
    /// </summary>
    public static List<KaraokeLine> ParseLrcLyrics(string text)
    {
        var lines = new List<KaraokeLine>();
        foreach (string raw in (text ?? "").Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None))
        {
            var lineTimes = new List<int>();
            string rest = raw.Trim();
            Match m;
            while ((m = LrcTimeRegex.Match(rest)).Success && m.Index == 0 && rest[0] == '[')
            {
                lineTimes.Add(LrcCs(m));
                rest = rest.Substring(m.Length);
            }
            if (lineTimes.Count == 0) continue;

            // Word times; text before the first one starts with the line.
            var syllables = new List<Syllable>();
            int at = 0, time = lineTimes[0];
            foreach (Match w in LrcTimeRegex.Matches(rest))
            {
                if (w.Index > at)
                    syllables.Add(new Syllable { Text = rest.Substring(at, w.Index - at), StartTime = time });
                time = LrcCs(w);
                at = w.Index + w.Length;
            }
            syllables.Add(new Syllable { Text = rest.Substring(at), StartTime = time });
            syllables.RemoveAll(s => s.Text.Length == 0 && s != syllables[syllables.Count - 1]);

            foreach (int t in lineTimes)
            {
                var line = new KaraokeLine();
                foreach (var s in syllables)
                    line.Syllables.Add(new Syllable { Text = s.Text, StartTime = s.StartTime + t - lineTimes[0] });
                lines.Add(line);
            }
        }

        lines = lines.OrderBy(l => l.Syllables[0].StartTime).ToList();
        for (int i = 0; i < lines.Count; i++)
        {
            var syl = lines[i].Syllables;
            bool ended = syl.Count > 1 && syl[syl.Count - 1].Text.Length == 0;
            if (!ended)
                syl.Add(new Syllable { Text = "", StartTime = i + 1 < lines.Count ? lines[i + 1].Syllables[0].StartTime : syl[syl.Count - 1].StartTime + 500 });
        }
        // An empty timed line has marked the end of the line before it.
        lines.RemoveAll(l => l.Syllables.All(s => s.Text.Length == 0));
        for (int i = 0; i < lines.Count; i++)
            lines[i].IsChordLine = IsChordText(string.Concat(lines[i].Syllables.Select(s => s.Text)));
        return lines;
    }

    static int LrcCs(Match m)
    {
        return int.Parse(m.Groups[1].Value) * 6000
            + (int)Math.Round(double.Parse(m.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture) * 100d);
    }

    /// <summary>One stream per singer in duet mode (SingerId order), else all lines as one stream.</summary>
    void RebuildDuetStreams()
    {
        _duetStreams = new List<List<KaraokeLine>>();
        if (karaokeLines == null || karaokeLines.Count == 0) return;
        if (!_duetMode)
        {
            _duetStreams.Add(karaokeLines);
            return;
        }
        foreach (var singer in karaokeLines.GroupBy(l => l.SingerId).OrderBy(g => g.Key))
            _duetStreams.Add(singer.ToList());
    }

    /// <summary>
    /// Ticker when useTickerMode is set (it is switched off when the ticker can't be built), else
    /// the classic lines, with the duet panel's lines shown only for a duet.
    /// </summary>
    void UpdateKaraokeMode()
    {
        if (ApplicationData.useTickerMode && karaokeLines != null && karaokeLines.Count > 0)
            Ticker_InitIfNeeded();

        bool ticker = ApplicationData.useTickerMode && _tickerInited;
        if (!ticker && _tickerInited)
        {
            if (tmp1) tmp1.gameObject.SetActive(true);
            if (tmp2) tmp2.gameObject.SetActive(true);
            if (line1Renderer) line1Renderer.gameObject.SetActive(true);
            if (line2Renderer) line2Renderer.gameObject.SetActive(true);
            _tickerRootCg.alpha = 0f;
        }

        bool duet = !ticker && _duetStreams.Count > 1;
        if (tmp1_Duet) tmp1_Duet.gameObject.SetActive(duet);
        if (tmp2_Duet) tmp2_Duet.gameObject.SetActive(duet);
    }
}
