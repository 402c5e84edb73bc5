using UnityEngine;

/// <summary>
/// Switches the visual mode of the screen; RestoreMode brings back the normal mode after a track.
/// Reached through ApplicationData.visualChanger.
/// </summary>
public class VisualChanger : MonoBehaviour
{
    /// <summary>The visual mode shown; 0 is the normal one.</summary>
    public int mode;

    void Awake()
    {
        ApplicationData.visualChanger = this;
    }

    public void RestoreMode()
    {
        mode = 0;
    }
}
