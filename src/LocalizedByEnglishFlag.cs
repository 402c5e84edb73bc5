/*
 * Shows one of two texts on this object's label: the serialized English text when
 * ApplicationData.ENGLISH is set, otherwise the default text read from the label itself. Awake and
 * OnEnable find the label, cache its current text if nothing is stored yet, and apply it while
 * playing. Update checks the flag every frame and reapplies when it changes.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

[ExecuteAlways]
public class LocalizedByEnglishFlag : MonoBehaviour
{
    [SerializeField] private bool applyOnAwake = true;
    [SerializeField] private bool applyOnEnable = true;

    [TextArea]
    [SerializeField] private string englishText;
    [TextArea]
    [SerializeField] private string defaultTextCached;

    private TMP_Text tmpText;
    private Text uiText;
    private Button button;
	 /// <summary>
	 /// Taken from the flag when the component is created, so Update reapplies only once the flag
	 /// differs from that starting value.
	 /// </summary>
	 private bool appliedEnglishFlag = ApplicationData.ENGLISH;

    private void Awake()
    {
        CacheTargets();

        // The cache is filled only when it is empty, so a stored default is not replaced by text
        // that Apply has already written.
        if (string.IsNullOrEmpty(defaultTextCached))
            CacheDefaultText();

        if (Application.isPlaying && applyOnAwake)
            Apply();
    }
	private void Update(){
	if (ApplicationData.ENGLISH!=appliedEnglishFlag){
	appliedEnglishFlag =ApplicationData.ENGLISH;
	Apply();
	}
	}
    private void OnEnable()
    {
        CacheTargets();

        if (string.IsNullOrEmpty(defaultTextCached))
            CacheDefaultText();

        if (Application.isPlaying && applyOnEnable)
            Apply();
    }

    [ContextMenu("Apply")]
    public void Apply()
    {
        CacheTargets();

        // When the flag is true the label gets englishText, even if that string is empty;
        // otherwise it gets the cached original.
        SetText(ApplicationData.ENGLISH ? englishText : defaultTextCached);
    }

    [ContextMenu("Cache Default Text")]
    public void CacheDefaultText()
    {
        CacheTargets();
        defaultTextCached = GetCurrentText();
    }

    private void CacheTargets()
    {
        if (tmpText == null)
            tmpText = GetComponent<TMP_Text>();

        if (uiText == null)
            uiText = GetComponent<Text>();

        if (button == null)
            button = GetComponent<Button>();
    }

    /// <summary>
    /// Checks targets in the same order as SetText, so the cached and written text belong to the
    /// same label: TMP_Text on this object, then legacy Text, then the button's first TMP_Text or
    /// Text child, including inactive children. Returns an empty string when none of these exist.
    /// </summary>
    private string GetCurrentText()
    {
        if (tmpText != null)
            return tmpText.text;

        if (uiText != null)
            return uiText.text;

        if (button != null)
        {
            TMP_Text btnTmp = button.GetComponentInChildren<TMP_Text>(true);
            if (btnTmp != null)
                return btnTmp.text;

            Text btnText = button.GetComponentInChildren<Text>(true);
            if (btnText != null)
                return btnText.text;
        }

        return string.Empty;
    }

    private void SetText(string value)
    {
        if (tmpText != null)
        {
            tmpText.text = value;
            return;
        }

        if (uiText != null)
        {
            uiText.text = value;
            return;
        }

        if (button != null)
        {
            TMP_Text btnTmp = button.GetComponentInChildren<TMP_Text>(true);
            if (btnTmp != null)
            {
                btnTmp.text = value;
                return;
            }

            Text btnText = button.GetComponentInChildren<Text>(true);
            if (btnText != null)
                btnText.text = value;
        }
    }
}
