/*
 * Opens the URL stored as the link ID of the TextMeshPro link under a click.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using TMPro;

public class TMP_LinkOpener : MonoBehaviour, IPointerClickHandler
{
    private TMP_Text text;

    void Awake()
    {
        text = GetComponent<TMP_Text>();
    }

    public void OnPointerClick(PointerEventData eventData)
    {
        // Returns -1 when the click misses every link.
        int linkIndex = TMP_TextUtilities.FindIntersectingLink(text, eventData.position, eventData.pressEventCamera);
        if (linkIndex != -1)
        {
            var linkInfo = text.textInfo.linkInfo[linkIndex];
            Application.OpenURL(linkInfo.GetLinkID());
        }
    }
}
