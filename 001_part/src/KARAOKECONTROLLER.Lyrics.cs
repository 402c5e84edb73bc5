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

