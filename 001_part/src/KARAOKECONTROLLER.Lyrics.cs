using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;

/// <summary>
/// Lyrics: the lyric texts, the parsed lines, the classic / duet / ticker views and the song time
/// they follow (issue 8). Times are in centiseconds.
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

    // --- Ticker layout ---

    /// <summary>Ticker lines above the centre line.</summary>
    private int AboveCount
    {
        get { throw new NotImplementedException("issue 8"); }
    }

    /// <summary>Ticker lines below the centre line.</summary>
    private int BelowCount
    {
        get { throw new NotImplementedException("issue 8"); }
    }

    /// <summary>+1 or -1: the side of the centre that holds the upcoming lines.</summary>
    private int FutureSign
    {
        get { throw new NotImplementedException("issue 8"); }
    }

    float[] Ticker_ComputeTargetYs()
    {
        throw new NotImplementedException("issue 8");
    }

    float Ticker_BaseLineHeight()
    {
        throw new NotImplementedException("issue 8");
    }

    float Ticker_ScaleForIndex(int slot)
    {
        throw new NotImplementedException("issue 8");
    }

    void SetTickerPlain(TickerItem item, int lineIdx)
    {
        throw new NotImplementedException("issue 8");
    }

    string NormPlain(string s)
    {
        throw new NotImplementedException("issue 8");
    }

    int PlainKey(string normalizedPlain)
    {
        throw new NotImplementedException("issue 8");
    }

    void Ticker_ResetState()
    {
        throw new NotImplementedException("issue 8");
    }

    // --- Classic view ---

    void ClearSlot(TMPHardSplitLine r, TextMeshProUGUI t)
    {
        throw new NotImplementedException("issue 8");
    }

    void SetActiveSlot(TMPHardSplitLine r, TextMeshProUGUI t, KaraokeLine line, int si, float progress)
    {
        throw new NotImplementedException("issue 8");
    }

    void SetFutureSlot(TMPHardSplitLine r, TextMeshProUGUI t, string plainText)
    {
        throw new NotImplementedException("issue 8");
    }

    string GetPlainLineTextLocal(KaraokeLine line)
    {
        throw new NotImplementedException("issue 8");
    }

    int GetContentSwitchTime(List<KaraokeLine> lines, int li)
    {
        throw new NotImplementedException("issue 8");
    }

    int GetLineFirstSyllableTime(KaraokeLine line)
    {
        throw new NotImplementedException("issue 8");
    }

    int GetLineLastSyllableTime(KaraokeLine line)
    {
        throw new NotImplementedException("issue 8");
    }

    string BuildKaraokeTMP(KaraokeLine line, int si, float progress, Color past, Color future)
    {
        throw new NotImplementedException("issue 8");
    }

    // --- Song time ---

    bool IsTrackStartDelayActive()
    {
        throw new NotImplementedException("issue 8");
    }

    float GetVisualCurTime100(AudioSource mainAudio)
    {
        throw new NotImplementedException("issue 8");
    }

    // --- Parsing, duets and mode ---

    void ApplyAutoDuetMode(string[] lyricsLines)
    {
        throw new NotImplementedException("issue 8");
    }

    List<KaraokeLine> ParseKfnLyricsMergedBySyncChronology(string[] lyricsLines)
    {
        throw new NotImplementedException("issue 8");
    }

    List<KaraokeLine> ParseKfnLyrics(string[] lyricsLines)
    {
        throw new NotImplementedException("issue 8");
    }

    void RebuildDuetStreams()
    {
        throw new NotImplementedException("issue 8");
    }

    void UpdateKaraokeMode()
    {
        throw new NotImplementedException("issue 8");
    }
}
