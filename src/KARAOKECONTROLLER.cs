/*
 * Drives the on-screen lyrics of a karaoke player and its open-file and stop controls. Classic
 * mode redraws two text slots each frame: it decides from syllable times whether to show the
 * current line, a lead-in preview of the next line, or nothing, and lines alternate between the
 * slots by index parity. Ticker mode clones a text template into a column of slots, keeps slot i
 * mapped to the line at the centre plus the slot's offset, and slides the column one step per line
 * change. The slide runs either on frame time or on the playback clock, while per-frame code
 * paints the active line in past and future colours and sets scale and alpha by distance from the
 * centre. The ticker state lives in _ticker, _tickerCo, _tickerCurrentLine and the centre-target
 * fields, and only one slide coroutine is tracked at a time. StopBtn tears down playback and UI
 * and ends with StopAllCoroutines, and FadeOutAllAndStop_Coroutine lowers every audio volume
 * before calling it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Security.Cryptography;
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.UIElements;
using UnityEngine.Video;
using ViewPrefController;
using Mono.Data.Sqlite;
using TMPro;
using System.Linq;
using IDataReader = System.Data.IDataReader;
using Debug = UnityEngine.Debug;

public partial class KARAOKECONTROLLER : MonoBehaviour
{

    /// <summary>
    /// Returns true when at least one slot was filled, and false when both slots were left empty.
    /// li, si and progress describe the playing line, syllable and fill fraction, and the method
    /// may swap them for the next line during a gap.
    /// </summary>
    private bool RenderClassicLyricsStream(
        List<KaraokeLine> lines,
        int li,
        int si,
        float progress,
        float curTime100,
        bool showStream,
        TMPHardSplitLine renderer1,
        TMPHardSplitLine renderer2,
        TextMeshProUGUI text1,
        TextMeshProUGUI text2,
        bool allowLeadPreview = true)
    {
        // Any invalid index, an empty list or a hidden stream empties both slots, so no stale text
        // stays on screen.
        if (lines == null || lines.Count == 0 || li < 0 || li >= lines.Count || !showStream)
        {
            ClearSlot(renderer1, text1);
            ClearSlot(renderer2, text2);
            return false;
        }

        int shownLi = li;
        int shownSi = si;
        float shownProgress = progress;
        bool leadPreview = false;

        // Между строками первое слово/заметное пение не должно ждать полностью
        // отданного StartTime. Заливка строки начинается примерно за 2 с до
        // первого слога, но сам стриминг оставляет текущую строку до ее ContentEndTime.
        if (li + 1 < lines.Count)
        {
            // The gap runs from the point where line li's content is done until the next line's
            // first syllable. Inside it, the current line is no longer drawn as active.
            int transitionStart = GetContentSwitchTime(lines, li);
            int nextFirst = GetLineFirstSyllableTime(lines[li + 1]);
            bool inGap = curTime100 >= transitionStart && curTime100 < nextFirst;

            if (inGap)
            {
                // During the gap, text appears only in the final PRE_SHOW_BEFORE_START_CS before
                // the next line starts. Earlier in the gap, or with previews turned off, the
                // screen stays blank.
                if (!allowLeadPreview || curTime100 < (nextFirst - PRE_SHOW_BEFORE_START_CS))
                {
                    ClearSlot(renderer1, text1);
                    ClearSlot(renderer2, text2);
                    return false;
                }

                // The next line is shown unfilled (si 0, progress 0) and drawn as plain future
                // text, not as a partly sung line.
                shownLi = li + 1;
                shownSi = 0;
                shownProgress = 0f;
                leadPreview = true;
            }
        }
        else
        {
            // The last line has nothing to preview, so once its content switch time passes the
            // display simply empties.
            int transitionStart = GetContentSwitchTime(lines, li);
            if (curTime100 >= transitionStart)
            {
                ClearSlot(renderer1, text1);
                ClearSlot(renderer2, text2);
                return false;
            }
        }

        // Both slots are cleared before repainting, so a slot that gets nothing this frame does
        // not keep last frame's text.
        ClearSlot(renderer1, text1);
        ClearSlot(renderer2, text2);

        bool currentInSlot2 = (shownLi % 2 == 0);

        if (currentInSlot2)
        {
            if (leadPreview)
                SetFutureSlot(renderer2, text2, GetPlainLineTextLocal(lines[shownLi]));
            else
                SetActiveSlot(renderer2, text2, lines[shownLi], shownSi, shownProgress);
        }
        else
        {
            if (leadPreview)
                SetFutureSlot(renderer1, text1, GetPlainLineTextLocal(lines[shownLi]));
            else
                SetActiveSlot(renderer1, text1, lines[shownLi], shownSi, shownProgress);
        }

        if (shownLi + 1 < lines.Count)
        {
            int currentLastEnd = GetLineLastSyllableTime(lines[shownLi]);
            int nextFirstStart = GetLineFirstSyllableTime(lines[shownLi + 1]);
            // This is the silence between the end of the shown line and the start of the next one,
            // in the same hundredths-of-a-second units as curTime100.
            int pauseSize = nextFirstStart - currentLastEnd;

            // The next line is previewed in the other slot when we are already in lead-in, when
            // the pause is at most 500 (5 s), or when the next line starts within
            // PRE_SHOW_BEFORE_START_CS.
            bool showNextPreview =
                leadPreview ||
                pauseSize <= 500 ||
                (allowLeadPreview && (nextFirstStart - curTime100) <= PRE_SHOW_BEFORE_START_CS);

            if (showNextPreview)
            {
                string futureText = GetPlainLineTextLocal(lines[shownLi + 1]);
                if (currentInSlot2)
                    SetFutureSlot(renderer1, text1, futureText);
                else
                    SetFutureSlot(renderer2, text2, futureText);
            }
        }

        return true;
    }
    /// <summary>
    /// Builds the ticker once, and only when ticker mode is on. If no parent can be found, it turns
    /// ticker mode off instead of failing later.
    /// </summary>
    private void Ticker_InitIfNeeded()
    {
        if (_tickerInited) return;
        if (!ApplicationData.useTickerMode) return;

        // With no container assigned, one is created under tmp1's parent. It is centred and given
        // the template's size so that the slot Y offsets are measured from the middle.
        if (tickerContainer == null)
        {
            RectTransform parent = tmp1 ? (RectTransform)tmp1.rectTransform.parent : null;
            if (parent == null)
            {
                ApplicationData.useTickerMode = false;
                return;
            }

            GameObject go = new GameObject(
                "TickerContainer",
                typeof(RectTransform),
                typeof(CanvasGroup)
            );

            RectTransform c = (RectTransform)go.transform;
            // worldPositionStays is false, so the new object takes its local layout from the
            // parent rather than keeping a world position.
            c.SetParent(parent, false);

            c.anchorMin = new Vector2(0.5f, 0.5f);
            c.anchorMax = new Vector2(0.5f, 0.5f);
            c.pivot = new Vector2(0.5f, 0.5f);
            c.anchoredPosition = Vector2.zero;
            c.localRotation = Quaternion.identity;

            // ВАЖНО: не давать Layout управлять transform-ами тикера.
            // The template falls back to tmp1 here as it does below, so an unset template does not
            // throw.
            c.sizeDelta = (tickerTemplate != null ? tickerTemplate : tmp1).rectTransform.sizeDelta;

            var le = go.GetComponent<LayoutElement>();
            if (!le) le = go.AddComponent<LayoutElement>();
            le.ignoreLayout = true;

            tickerContainer = c;
        }

        if (tickerTemplate == null)
            tickerTemplate = tmp1;

        // This is reached only if tmp1 is also missing, since the template falls back to tmp1.
        if (tickerContainer == null || tickerTemplate == null)
        {
            Debug.LogWarning("[Ticker] Не задан tickerContainer/tickerTemplate");
            ApplicationData.useTickerMode = false;
            return;
        }

        // The root starts fully transparent. Ticker_UpdatePerFrame fades it in only while text
        // should be shown.
        _tickerRootCg = tickerContainer.GetComponent<CanvasGroup>();
        if (_tickerRootCg == null)
            _tickerRootCg = tickerContainer.gameObject.AddComponent<CanvasGroup>();
        _tickerRootCg.alpha = 0f;

        // The template is deactivated before cloning, so every clone is created inactive and is
        // switched on explicitly. If the template is tmp1, the next line hides it too.
        tickerTemplate.gameObject.SetActive(false);
        if (tmp1) tmp1.gameObject.SetActive(false);
        if (tmp2) tmp2.gameObject.SetActive(false);
        if (line1Renderer) line1Renderer.gameObject.SetActive(false);
        if (line2Renderer) line2Renderer.gameObject.SetActive(false);

        // One clone is made per visible line. List order is the slot order that AboveCount, the
        // target Ys and the line offsets all index into.
        _ticker.Clear();
        for (int i = 0; i < tickerVisibleLines; i++)
        {
            var go = UnityEngine.Object.Instantiate(
                tickerTemplate.gameObject,
                tickerContainer
            );

            go.name = $"TickerLine_{i:D2}";
            go.SetActive(true);

            var tmp = go.GetComponent<TextMeshProUGUI>();
            tmp.raycastTarget = false;
            tmp.alignment = TextAlignmentOptions.Center;
            tmp.fontSize = ApplicationData.fontSize;
            tmp.font = ApplicationData.fontFont;

            var rt = go.GetComponent<RectTransform>();
            var cg = go.GetComponent<CanvasGroup>();
            if (cg == null) cg = go.AddComponent<CanvasGroup>();

            // -999999 is a sentinel that matches no real line until content is assigned.
            _ticker.Add(new TickerItem
            {
                rt = rt,
                cg = cg,
                tmp = tmp,
                lineIndex = -999999
            });
        }

        Ticker_SnapLayout();
        _tickerInited = true;
    }
    /// <summary>
    /// Places every slot at its target Y instantly and sets scale and alpha directly, with no fade.
    /// </summary>
    void Ticker_SnapLayout()
    {
        float[] targetY = Ticker_ComputeTargetYs();
        int above = AboveCount;
        float denom = Mathf.Max(1, Mathf.Max(above, BelowCount));

        for (int i = 0; i < _ticker.Count; i++)
        {
            _ticker[i].rt.anchoredPosition = new Vector2(0f, targetY[i]);

            // The slot at index AboveCount is the centre. With 2 above and 2 below, slot 0 gets
            // dist01 = 1 (full shrink and edge alpha), slot 1 gets 0.5, and slot 2 gets 0 (scale
            // 1, alpha 1).
            float dist01 = Mathf.Abs(i - above) / denom;
            float sc = Mathf.Lerp(1f, 1f - tickerSizeSpread, dist01);
            _ticker[i].rt.localScale = new Vector3(sc, sc, 1f);

            _ticker[i].cg.alpha = Mathf.Lerp(1f, tickerEdgeAlpha, dist01);
        }
    }

    /// <summary>
    /// Returns an empty string for an index outside karaokeLines or when there are no lines, so
    /// callers can pass neighbour indices without checking them.
    /// </summary>
    string GetPlainLineText(int lineIdx)
    {
        if (lineIdx < 0 || karaokeLines == null || lineIdx >= karaokeLines.Count) return "";
        return GetPlainLineTextLocal(karaokeLines[lineIdx]);
    }

    /// <summary>
    /// Reassigns every slot's text without moving anything. This also sets _tickerCurrentLine,
    /// which other code uses to decide whether a change is a one-step slide.
    /// </summary>
    void Ticker_RebuildContent(int currentLine)
    {
        _tickerCurrentLine = currentLine;
        int above = AboveCount;

        for (int i = 0; i < _ticker.Count; i++)
        {
            int offset = i - above;
            int lineIdx = _tickerCurrentLine + offset * FutureSign;

            _ticker[i].lineIndex = lineIdx;
            SetTickerPlain(_ticker[i], lineIdx);
            _ticker[i].tmp.color = ApplicationData.colorNext; // thin color
        }
    }

    /// <summary>
    /// A line change of exactly one step animates. Any other jump, or a retarget while a slide is
    /// running, snaps straight to the new layout.
    /// </summary>
    void Ticker_OnLineChanged(int newLine)
    {
        // беглый переход: перезапускаем анимацию к новой линии
        if (_tickerCo != null)
        {
            // If a slide toward this same line is already running, it is left to finish.
            if (_tickerTargetLine == newLine) return;
            StopCoroutine(_tickerCo);
            _tickerCo = null;
            _tickerTargetLine = newLine;

            // _tickerCurrentLine is only updated when a slide completes, so an interrupted slide
            // is replaced by a full rebuild and snap rather than by another relative step.
            Ticker_RebuildContent(newLine);
            Ticker_SnapLayout();
            return;
        }

        _tickerTargetLine = newLine;

        int delta = newLine - _tickerCurrentLine;
        if (delta == 0) return;

        if (Mathf.Abs(delta) != 1)
        {
            Ticker_RebuildContent(newLine);
            Ticker_SnapLayout();
            return;
        }

        _tickerCo = StartCoroutine(Ticker_ShiftOneStep(newLine, delta));
    }

    /// <summary>
    /// Slides the column one slot over frame time. The slot that leaves one end is reused as the
    /// slot that enters at the other end.
    /// </summary>
    IEnumerator Ticker_ShiftOneStep(int newLine, int delta)
    {
        int above = AboveCount;
        int below = BelowCount;

        // 1) Переназначение содержимого "без потери индекса"
        bool moveDownInserted = ((tickerDirection == TickerDirection.TopDown ? tickerLineStep : -tickerLineStep) * Mathf.Sign(delta)) > 0;

        // Если слой уходит вверх (позиции убывают) — верхний слот становится уехавшим: убираем 0 и добавляем в конец.
        // Если слой уходит вниз (позиции растут) — нижний слот становится уехавшим: убираем last и добавляем в начало.
        int removedSlot = moveDownInserted ? 0 : (_ticker.Count - 1);

        // The list is rotated rather than rebuilt. The other items keep their objects and their
        // current on-screen positions, which become the start points of the slide.
        TickerItem recycled = _ticker[removedSlot];
        _ticker.RemoveAt(removedSlot);

        if (moveDownInserted) _ticker.Add(recycled);
        else _ticker.Insert(0, recycled);

        // Text is reassigned at the start, so lines already carry their new content while they
        // move.
        for (int i = 0; i < _ticker.Count; i++)
        {
            int offset = i - above;
            int lineIdx = newLine + offset * FutureSign;
            _ticker[i].lineIndex = lineIdx;
            SetTickerPlain(_ticker[i], lineIdx);
            _ticker[i].tmp.color = ApplicationData.colorNext;
        }

        // 2) Временная позиция для переиспользуемого слота
        float baseY = -(moveDownInserted ? (below + 1) : -(above + 1)) * tickerLineStep;
        recycled.rt.anchoredPosition = new Vector2(0f, baseY);

        int recycledIndex = (tickerDirection == TickerDirection.TopDown) ? below : -above;
        int recycledLine = newLine + recycledIndex * FutureSign;

        recycled.lineIndex = recycledLine;
        SetTickerPlain(recycled, recycledLine);
        recycled.tmp.color = ApplicationData.colorNext;

        // 3) Без анимации выцветания
        recycled.cg.alpha = 0f;

        // 4) Целевые Y для всех слотов (текущая мишень для this frame)
        float[] targetY = Ticker_ComputeTargetYs();

        // 5) Убираем "прыжок по телепортации":
        // recycled позиционируем так, чтобы его слот-субъект (под которым пойдет общий сдвиг)
        // начинал уже стоять на своей целевой Y, а не проваливался через жёсткую расстановку.
        int recycledSlot = moveDownInserted ? (_ticker.Count - 1) : 0;
        float recycledSlotHeight = Ticker_BaseLineHeight() * Ticker_ScaleForIndex(recycledSlot);
        float dirWorld = (tickerDirection == TickerDirection.TopDown ? 1f : -1f) * Mathf.Sign(delta);
        // The reused slot starts one slot height plus tickerLineGap beyond its target, on the side
        // it enters from, so it slides in and does not appear in place.
        baseY = targetY[recycledSlot] - Mathf.Sign(dirWorld) * (recycledSlotHeight + tickerLineGap);
        recycled.rt.anchoredPosition = new Vector2(0f, baseY);

        // Снимаем начальные Y для плавного добега в целевую позицию
        float[] startY = new float[_ticker.Count];
        // Start positions are captured after the reused slot is placed, because each slot
        // interpolates from here to its target.
        for (int i = 0; i < _ticker.Count; i++) startY[i] = _ticker[i].rt.anchoredPosition.y;

        float tt = 0f;
        // The 0.001 floor avoids dividing by zero. A zero duration finishes in the first frame.
        float dur = Mathf.Max(0.001f, tickerSlideDuration);

        while (tt < 1f)
        {
            // tt is the normalised progress from 0 to 1. The curve, or SmoothStep when no curve is
            // set, maps it to the interpolation factor.
            tt += Time.deltaTime / dur;
            float s = tickerEase != null
                ? tickerEase.Evaluate(Mathf.Clamp01(tt))
                : Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(tt));

            for (int i = 0; i < _ticker.Count; i++)
            {
                float y = Mathf.Lerp(startY[i], targetY[i], s);
                _ticker[i].rt.anchoredPosition = new Vector2(0f, y);
            }

            // Scale and alpha follow the actual Y during the move, not the slot index.
            Ticker_UpdateVisualByY();
            yield return null;
        }

        // The final snap corrects any overshoot from the curve. Clearing _tickerCo marks the
        // ticker as idle for Ticker_OnLineChanged and Ticker_RequestCenter.
        _tickerCurrentLine = newLine;
        Ticker_SnapLayout();

        for (int i = 0; i < _ticker.Count; i++)
        {
            int offset = i - above;
            int lineIdx = _tickerCurrentLine + offset * FutureSign;
            _ticker[i].lineIndex = lineIdx;
            SetTickerPlain(_ticker[i], lineIdx);
            _ticker[i].tmp.color = ApplicationData.colorNext;
        }

        _tickerCo = null;
    }
    /// <summary>
    /// Derives each slot's scale and alpha from how far its current Y is from 0, measured in line
    /// steps. Alpha eases toward its target at a rate of 1 per tickerFadeDuration, which is how the
    /// reused slot fades in from 0.
    /// </summary>
    void Ticker_UpdateVisualByY()
    {
        int above = AboveCount;
        float denom = Mathf.Max(1, Mathf.Max(above, BelowCount));
        float lineH = Mathf.Max(1f, tickerLineStep);

        for (int i = 0; i < _ticker.Count; i++)
        {
            // For example, with a tickerLineStep of 60, y = -120 and a denom of 2, dist01 is 1,
            // giving the minimum scale and the edge alpha. The line step is floored at 1 so the
            // division stays finite.
            float dist01 = Mathf.Clamp01(Mathf.Abs(-_ticker[i].rt.anchoredPosition.y / lineH) / denom);

            float sc = Mathf.Lerp(1f, 1f - tickerSizeSpread, dist01);
            _ticker[i].rt.localScale = new Vector3(sc, sc, 1f);

            float targetA = Mathf.Lerp(1f, tickerEdgeAlpha, dist01);
            _ticker[i].cg.alpha = Mathf.MoveTowards(
                _ticker[i].cg.alpha,
                targetA,
                Time.deltaTime / Mathf.Max(0.001f, tickerFadeDuration)
            );
        }
    }

    /// <summary>
    /// Fades the whole ticker toward visible or hidden, then repaints the slot holding the sung
    /// line with karaoke colouring.
    /// </summary>
    void Ticker_UpdatePerFrame(int li, int si, float progress, bool showText)
    {
        if (!_tickerInited) return;

        float targetAlpha = showText ? 1f : 0f;
        _tickerRootCg.alpha = Mathf.MoveTowards(
            _tickerRootCg.alpha,
            targetAlpha,
            Time.deltaTime / Mathf.Max(0.001f, tickerFadeDuration)
        );

        // Fading still happens when li is out of range; only the repaint is skipped.
        if (karaokeLines == null || li < 0 || li >= karaokeLines.Count) return;

        string plain = NormPlain(GetPlainLineText(li));
        int key = PlainKey(plain);

        // Ищем видимые слоты, где лежит текущая строка li.
        TickerItem best = null;
        float bestAbsY = float.MaxValue;

        for (int i = 0; i < _ticker.Count; i++)
        {
            // Slots are matched by a key of the normalised text, not by lineIndex, so text still
            // matches during a slide. When several slots share the text (a repeated line), the one
            // closest to the centre wins.
            if (_ticker[i].plainKey != key) continue;

            float abs = Mathf.Abs(_ticker[i].rt.anchoredPosition.y);
            if (abs < bestAbsY)
            {
                bestAbsY = abs;
                best = _ticker[i];
            }
        }

        // If no slot holds this text, for example while content is being reassigned, nothing is
        // painted this frame.
        if (best == null) return;

        best.plainCached = plain;
        best.plainKey = key;
        best.lineIndex = li;

        // The coloured markup replaces the slot's plain text. The slot's cached text and key are
        // updated to stay consistent with it.
        best.tmp.text = BuildKaraokeTMP(
            karaokeLines[li],
            si,
            progress,
            ApplicationData.colorPast,
            ApplicationData.colorFuture
        );
    }

    /// <summary>
    /// Asks the ticker to centre newCenterLine so that the slide finishes at endTime100 on the
    /// playback clock.
    /// </summary>
    void Ticker_RequestCenter(int newCenterLine, int endTime100)
    {
        if (!_tickerInited) return;

        // When the line is already centred, only the target is recorded and no animation starts.
        if (newCenterLine == _tickerCurrentLine)
        {
            _tickerCenterTargetLine = newCenterLine;
            _tickerCenterTargetEnd100 = endTime100;
            return;
        }

        // Если уже идёт корутина к той же строке — просто обновляем endtime
        if (_tickerCo != null && _tickerCenterTargetLine == newCenterLine)
        {
            // A running slide toward this line reads the deadline from _tickerCenterTargetEnd100
            // every frame, so updating the field is enough.
            _tickerCenterTargetEnd100 = endTime100;
            return;
        }

        if (_tickerCo != null)
        {
            StopCoroutine(_tickerCo);
            _tickerCo = null;
        }

        _tickerCenterTargetLine = newCenterLine;
        _tickerCenterTargetEnd100 = endTime100;

        // delta is measured from _tickerCurrentLine, which a stopped slide has not updated. A
        // stopped slide therefore often falls into the snap path below.
        int delta = newCenterLine - _tickerCurrentLine;

        if (Mathf.Abs(delta) != 1)
        {
            Ticker_RebuildContent(newCenterLine);
            Ticker_SnapLayout();
            _tickerCurrentLine = newCenterLine;
            return;
        }

        _tickerCo = StartCoroutine(Ticker_ShiftOneStep_Timed(newCenterLine, delta, endTime100));
    }

    /// <summary>
    /// Works like Ticker_ShiftOneStep, but progress comes from the playback clock _tickerNow100, so
    /// the move stays in step with the song rather than with frame time.
    /// </summary>
    IEnumerator Ticker_ShiftOneStep_Timed(int newLine, int delta, int endTime100)
    {
        int above = AboveCount;

        // tickerSlideDuration is in seconds and is converted to hundredths. With 0.35 s and an
        // endTime100 of 1200, durCs is 35 and the slide spans 1165 to 1200. At 1182 the factor is
        // about 0.49.
        int durCs = Mathf.Max(1, Mathf.RoundToInt(tickerSlideDuration * 100f));
        int startTime100 = endTime100 - durCs;

        // LinesUp: верхний уходит -> удаляем first, добавляем в конец
        bool moveDownInserted = ((tickerDirection == TickerDirection.TopDown ? tickerLineStep : -tickerLineStep) * Mathf.Sign(delta)) > 0;
        int removedSlot = moveDownInserted ? 0 : (_ticker.Count - 1);

        TickerItem recycled = _ticker[removedSlot];
        _ticker.RemoveAt(removedSlot);

        if (moveDownInserted) _ticker.Add(recycled);
        else _ticker.Insert(0, recycled);

        // Сразу переназначаем content всех слотов
        for (int i = 0; i < _ticker.Count; i++)
        {
            int offset = i - above;
            int lineIdx = newLine + offset * FutureSign;
            SetTickerPlain(_ticker[i], lineIdx);
            _ticker[i].tmp.color = ApplicationData.colorNext;
        }

        // Прыжок только для обертного слота
        // IMPORTANT: стартовая позиция должна учитывать текущую мишень (на случай перезапуска),
        // иначе поднимается слот целиком и возможен заезд на соседние блоки.
        int recycledSlot = moveDownInserted ? (_ticker.Count - 1) : 0;
        float[] targetY = Ticker_ComputeTargetYs();
        float recycledSlotHeight = Ticker_BaseLineHeight() * Ticker_ScaleForIndex(recycledSlot);
        float dirWorld = (tickerDirection == TickerDirection.TopDown ? 1f : -1f) * Mathf.Sign(delta);
        float baseY = targetY[recycledSlot] - Mathf.Sign(dirWorld) * (recycledSlotHeight + tickerLineGap);

        recycled.rt.anchoredPosition = new Vector2(0f, baseY);
        recycled.cg.alpha = 0f;

        float[] startY = new float[_ticker.Count];
        for (int i = 0; i < _ticker.Count; i++) startY[i] = _ticker[i].rt.anchoredPosition.y;

        // If the clock is already at or past the deadline, the loop is skipped and the layout
        // snaps at once. The loop ends only when _tickerNow100 reaches the deadline, so that field
        // must keep advancing.
        while (_tickerNow100 < endTime100)
        {
            // InverseLerp clamps, so before startTime100 the slots wait at their start positions
            // with a factor of 0.
            float local = Mathf.InverseLerp(startTime100, endTime100, _tickerNow100);
            float s = tickerEase != null
                ? tickerEase.Evaluate(Mathf.Clamp01(local))
                : Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(local));

            for (int i = 0; i < _ticker.Count; i++)
            {
                float y = Mathf.Lerp(startY[i], targetY[i], s);
                _ticker[i].rt.anchoredPosition = new Vector2(0f, y);
            }

            Ticker_UpdateVisualByY();
            yield return null;

            // Ticker_RequestCenter moves the deadline of a running slide through this field.
            endTime100 = _tickerCenterTargetEnd100;
            startTime100 = endTime100 - durCs;
        }

        // On finishing, the centre target is set equal to the current line, so a later request for
        // this line takes the no-op path.
        _tickerCurrentLine = newLine;
        Ticker_SnapLayout();

        _tickerCenterTargetLine = _tickerCurrentLine;
        _tickerCenterTargetEnd100 = endTime100;
        _tickerCo = null;
    }
    /// <summary>
    /// Opens the platform file picker filtered to the listed extensions. A picker exception becomes
    /// a localised status message instead of escaping this async void handler.
    /// </summary>
    public async void pushbtnopenFIle()
    {
        string filePath;
        try
        {
            filePath = await FilePickerLandeBex.OpenFileDialogAsync(new[] { "kfn", "vkz", "cdg", "mp4", "lrc", "mp3" });
        }
        catch
        {
            ApplicationData.StringInfo.text = ApplicationData.ENGLISH ? "Can't start file" : "Не удалось запустить файл";
            return;
        }

        // An empty or null path is treated as a cancelled dialog.
        if (string.IsNullOrEmpty(filePath))
            return;
        StartKFN(filePath);
    }
    /// <summary>
    /// Uses the same error handling as pushbtnopenFIle, but with a single extension filter.
    /// </summary>
    public async void pushbtnopenFIleTest()
    {
        string filePath;

        try
        {
            filePath = await FilePickerLandeBex.OpenFileDialogAsync("emp");
        }
        catch
        {
            ApplicationData.StringInfo.text = ApplicationData.ENGLISH ? "Can't start file" : "Не удалось запустить файл";
            return;
        }

        StartKFN(filePath);
    }

    // --- Пред-вывод текста до появления первого слога ---
    private bool IsBeforeFirstWords(AudioSource mainAudio)
    {
        if (!isPlaying)
            return false;

        if (mainAudio == null)
            return false;

        // A value of 0 or less means no first-word time is known, so this never reports a lead-in.
        if (_firstWordsAtCs <= 0)
            return false;

        // ВАЖНО: во время искусственной задержки запуска mainAudio еще может считаться
        // неиграющим. Нельзя закрывать караоке-блок в этот момент.
        if (!IsTrackStartDelayActive())
        {
            if (!mainAudio.isPlaying)
                return false;
        }

        // Визуальное время, включая задержку старта.
        return (int)GetVisualCurTime100(mainAudio) < _firstWordsAtCs;
    }

    // КАРАОКЕ: есть слоги в первой строке И реальное время меньше старта первой строки
    private bool IsBeforeFirstWords(List<KaraokeLine> lines, float curTime100)
    {
        if (lines == null || lines.Count == 0)
            return false;

        if (lines[0].Syllables == null || lines[0].Syllables.Count == 0)
            return false;

        // Только если текущее время реально раньше первого слога.
        return curTime100 < lines[0].Syllables[0].StartTime;
    }

    /// <summary>
    /// True only within PRE_SHOW_BEFORE_START_CS before the first syllable. Once the first syllable
    /// time has passed, csToFirst is negative and this returns false.
    /// </summary>
    private bool ShouldPreviewFirstWords(List<KaraokeLine> lines, float curTime100)
    {
        if (lines == null || lines.Count == 0)
            return false;

        if (lines[0].Syllables == null || lines[0].Syllables.Count == 0)
            return false;

        int csToFirst = lines[0].Syllables[0].StartTime - (int)curTime100;

        return csToFirst >= 0 && csToFirst <= PRE_SHOW_BEFORE_START_CS;
    }

    /// <summary>
    /// Publishes this controller and its text fields through ApplicationData's static fields so
    /// other components can reach them.
    /// </summary>
    void Start()
    {
        ApplicationData.textCountdown = textCountdown;
        ApplicationData.playPlaylist = false; // После команды Next сбрасывается в false
        ApplicationData.KARAOKECONTROLLER = this;

        // A fresh list is created each time, so toggles registered earlier are dropped.
        ApplicationData.togglesTrackMute = new List<UnityEngine.UI.Toggle>();

        ApplicationData.tmp1KaraokeLine = tmp1;
        ApplicationData.tmp2KaraokeLine = tmp2;

        ApplicationData.titleKaraoke = titleKaraoke;

        ApplicationData.tmp1KaraokeLineDuet = tmp1_Duet;
        ApplicationData.tmp2KaraokeLineDuet = tmp2_Duet;

        VocalRemoverService = ApplicationData.VocalRemoverService;
    }


    /// <summary>
    /// Stops any running title fade first, so two fades never fight over the same alpha.
    /// </summary>
    public void FadePanelTitle(float targetAlpha, float duration = 0.2f)
    {
        if (panelTitleFadeCoroutine != null)
            StopCoroutine(panelTitleFadeCoroutine);

        panelTitleFadeCoroutine = StartCoroutine(FadePanelTitleCoroutine(targetAlpha, duration));
    }

    private IEnumerator FadePanelTitleCoroutine(float targetAlpha, float duration)
    {
        CanvasGroup cg = panelTitle.GetComponent<CanvasGroup>();

        float startAlpha = cg.alpha;
        float elapsed = 0f;

        // Mathf.Lerp clamps factors above 1. The final assignment makes the alpha exact even on a
        // zero duration, when the loop never runs.
        while (elapsed < duration)
        {
            elapsed += Time.deltaTime;
            cg.alpha = Mathf.Lerp(startAlpha, targetAlpha, elapsed / duration);
            yield return null;
        }
        cg.alpha = targetAlpha;
    }

    /// <summary>
    /// The delayed fade uses its own coroutine field, so restarting it resets the delay without
    /// cancelling an immediate fade.
    /// </summary>
    public void FadeOutPanelTitleDelayed(float delay = 10f, float fadeDuration = 0.2f)
    {
        if (panelTitleFadeCoroutineDelay != null)
            StopCoroutine(panelTitleFadeCoroutineDelay);

        panelTitleFadeCoroutineDelay = StartCoroutine(FadeOutPanelTitleDelayedCoroutine(delay, fadeDuration));
    }

    private IEnumerator FadeOutPanelTitleDelayedCoroutine(float delay, float fadeDuration)
    {
        // WaitForSeconds counts scaled time, so the delay stretches when Time.timeScale is below
        // 1.
        yield return new WaitForSeconds(delay);
        yield return FadePanelTitleCoroutine(0f, fadeDuration);
    }

    // При тапе справа (язык не меняется)
    public void StopBtn(bool button = false, bool nextTrack = false)
    {
        // An active score recording is released before anything else is torn down.
        if (ApplicationData.fmodInputRecorderScores != null &&
            ApplicationData.fmodInputRecorderScores._isRecording)
        {
            ApplicationData.fmodInputRecorderScores.SafeStopRecordingAndRelease();
        }

        // Отменяем отложенный старт видео, иначе после Stop видео вернётся.
        if (_kfnVideoDelayedStartCo != null)
        {
            StopCoroutine(_kfnVideoDelayedStartCo);
            _kfnVideoDelayedStartCo = null;
        }

        // Countdown, timeline and title are hidden before the isPlaying check, so pressing Stop
        // clears them even when nothing is playing.
        ApplicationData.visualChanger.RestoreMode();
        panelCountdown.GetComponent<CanvasGroup>().alpha = 0f;
        textCountdown.text = "";
        panelTimeline.GetComponent<CanvasGroup>().alpha = 0f;
        panelTitle.GetComponent<CanvasGroup>().alpha = 0f;
        titleKaraoke.text = "";

        playVideoFromKFN = false;

        if (!isPlaying) return;

        HideKaraokeTextImmediate();
        panelText.GetComponent<CanvasGroup>().alpha = 0f;
        panelLyrics_Duet.GetComponent<CanvasGroup>().alpha = 0f; // На всякий случай

        // PlayPause(true) runs while isPlaying is still true, before the flag is cleared.
        PlayPause(true);
        isPlaying = false;

        if (_vkActive)
        {
            try
            {
                if (ApplicationData.videoPlayerBackground?.videoPlayer != null)
                {
                    var vp = ApplicationData.videoPlayerBackground.videoPlayer;
                    // The end handler is detached before stopping, so stopping the video does not
                    // trigger OnVideoKaraokeEnded.
                    vp.loopPointReached -= OnVideoKaraokeEnded;
                    vp.Stop();
                }
            }
            catch { /* ignore */ }

            // The saved preference is read again here. When the key is missing it defaults to
            // false.
            ApplicationData.videoPhoneCoffeeBreakeToggle = PlayerPrefs.HasKey("videoPhoneCoffeeBreakeToggle") ? ViewPrefController.PlayerPrefsHelper.GetBool("videoPhoneCoffeeBreakeToggle", false) : false;
            if (ApplicationData.videoPhoneCoffeeBreakeToggle && ApplicationData.videoPhoneCoffeeBreakeFolder != null && ApplicationData.backgroundCoffeeBreakeFiles.Count > 0)
            {
                ApplicationData.videoPlayerBackground.PlayCoffeeBreakeFolder();
            }

            // В STOP, когда видео выключается — вернуть звук, как в OnVideoKaraokeEnded
            ApplicationData.videoPhoneAudioToggle = PlayerPrefs.HasKey("videoPhoneAudioToggle") ? ViewPrefController.PlayerPrefsHelper.GetBool("videoPhoneAudioToggle", false) : false;
            if (ApplicationData.videoPhoneAudioToggle)
            {
                ApplicationData.videoPlayerBackground.ForceUnmute();
                ApplicationData.videoPlayerBackground.FadeIn(LYRICS_PANEL_FADE_SEC, 0.8f);
                ApplicationData.audioSourceBackground.ForceMute();
                ApplicationData.audioSourceBackground.FadeOut(LYRICS_PANEL_FADE_SEC);
            }
            ApplicationData.videoPlayerBackground.initPlayer();
            _vkActive = false;
        }
        if (_cdgActive && cdgOverlay != null)
        {
            try { cdgOverlay.Stop(); } catch { /* ignore */ }
            _cdgActive = false;
        }
        if (_mp3Active)
        {
            _mp3Active = false;
        }

        if (_vkActive && ApplicationData.videoPlayerBackground != null && ApplicationData.videoPlayerBackground.videoPlayer != null)
        {
            var vp = ApplicationData.videoPlayerBackground.videoPlayer;
            try
            {
                vp.loopPointReached -= OnVideoKaraokeEnded; vp.Stop();
            }
            catch
            {
                /* ignore */
            }

            _vkActive = false;
        }

        if (ApplicationData.marqueeCoffeeBreakeToggle)
        {
            marqueeContainer.GetComponent<CanvasGroup>().alpha = 1f;
        }

        if (ApplicationData.logoCoffeeBreakeToggle)
        {
            logoImage.color = new Color(1f, 1f, 1f, 1f);
            // With the logo shown, the title panel is moved into a band near the top of the
            // screen: 18%–80% across and 82%–95% up.
            panelTitle.GetComponent<RectTransform>().anchorMin = new Vector2(0.18f, 0.82f);
            panelTitle.GetComponent<RectTransform>().anchorMax = new Vector2(0.8f, 0.95f);
            panelTitle.GetComponent<RectTransform>().anchoredPosition = new Vector3(0f, 0f, 0f);
        }

        panelCountdown.GetComponent<CanvasGroup>().alpha = 0f;
        textCountdown.text = "";
        panelTimeline.GetComponent<CanvasGroup>().alpha = 0f;

        OnEndTrackBackground();

        if (nextTrack && ApplicationData.audioPhoneCoffeeBreakeToggle)
        {
            ApplicationData.audioSourceBackground.WaitAndUnmuteIfNotPlaying();
            if (!ApplicationData.audioPhonePauseToggleCoffee)
                ApplicationData.audioSourceBackground.NextTrack();
        }

        ResetToneTempoValues();

        if (button) ApplicationData.audioSourceBackground.FadeIn(1f, 0.8f); // Громкость включения фоновая когда нажата кнопка Стоп

        tmp1.text = "";
        tmp2.text = "";
        Ticker_ResetState();
        // The -1 values and the 0 delay mark that no delayed or scheduled start is pending.
        _trackStartDelayCs = 0;
        _scheduledStartRealtime = -1f;
        _virtualZeroRealtime = -1f;
        _scheduledStartDsp = -1d;
        _virtualZeroDsp = -1d;
        
        // This stops every coroutine on this component, including ticker slides and the title
        // fades.
        StopAllCoroutines();

        InitUIToolkit.Instance.progressBar.value = 0f;
        titleKaraoke.text = "";

        // Убедимся, что панель таймлайна скрыта
        panelTimeline.GetComponent<CanvasGroup>().alpha = 0f;

        ResetAudioObjects();

        panelText.GetComponent<CanvasGroup>().alpha = 0f;

        // The title fade starts after StopAllCoroutines; started any earlier, it would be stopped
        // immediately.
        FadePanelTitle(0f, 0.2f);

    }

    /// <summary>
    /// Fades every tracked AudioSource to silence, then runs StopBtn and the callback.
    /// </summary>
    IEnumerator FadeOutAllAndStop_Coroutine(bool button, bool nextTrack, Action onDone)
    {
        // GlobalFadeInput is in milliseconds. A value of 500 gives a 0.5 s fade.
        float duration = Mathf.Max(0f, ApplicationData.GlobalFadeInput / 1000f);

        // With nothing to fade or a near-zero duration, the volumes are zeroed at once and the
        // stop happens in the same frame.
        if (_allAudioObjects == null || _allAudioObjects.Count == 0 || duration <= 0.0001f)
        {
            // быстрый путь — без плавного затухания
            if (_allAudioObjects != null)
                for (int i = 0; i < _allAudioObjects.Count; i++)
                    if (_allAudioObjects[i]) _allAudioObjects[i].volume = 0f;

            StopBtn(button, nextTrack);
            onDone?.Invoke();
            yield break;
        }

        int n = _allAudioObjects.Count;
        float[] startVolumes = new float[n];

        // Each source fades from its own starting volume, so relative levels are kept during the
        // fade.
        for (int i = 0; i < n; i++)
            startVolumes[i] = _allAudioObjects[i] ? _allAudioObjects[i].volume : 0f;

        float t = 0f;
        while (t < duration)
        {
            // unscaled: не зависит от Time.timeScale и паузы игры
            t += Time.unscaledDeltaTime;
            // The factor falls linearly from 1 to 0. At t = 0.25 s of 0.5 s, a source that started
            // at 0.8 plays at 0.4.
            float k = 1f - Mathf.Clamp01(t / duration);

            for (int i = 0; i < n; i++)
            {
                var a = _allAudioObjects[i];
                if (!a) continue;
                a.volume = startVolumes[i] * k;
            }

            yield return null;
        }

        // Every source is set to exactly zero before stopping, and destroyed sources are skipped.
        for (int i = 0; i < n; i++)
        {
            var a = _allAudioObjects[i];
            if (a) a.volume = 0f;
        }

        StopBtn(button, nextTrack);
        onDone?.Invoke();
    }


}
