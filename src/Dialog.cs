using UnityEngine;
using TMPro;

/// <summary>
/// The modal dialog on the dialog prefab: a title, a text and, for a message, a close button.
/// </summary>
public class Dialog : MonoBehaviour
{
    [SerializeField] TextMeshProUGUI title;
    [SerializeField] TextMeshProUGUI content;
    [SerializeField] UnityEngine.UI.Button closeButton;

    /// <summary>
    /// TypeModal 2 is a message: the close button destroys the dialog.
    /// </summary>
    public void Setup(string title, string content, int TypeModal)
    {
        if (this.title != null)
            this.title.text = title;
        if (this.content != null)
            this.content.text = content;

        if (TypeModal == 2 && closeButton != null)
        {
            closeButton.gameObject.SetActive(true);
            closeButton.onClick.AddListener(() => Destroy(gameObject));
        }
    }
}
