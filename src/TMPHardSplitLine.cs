using UnityEngine;

/// <summary>
/// Renders one lyric line of the classic view in TMP with explicit line splitting; the slot that
/// KARAOKECONTROLLER's ClearSlot / SetActiveSlot / SetFutureSlot fill.
/// </summary>
public class TMPHardSplitLine : MonoBehaviour
{
}
