using UnityEngine;

/// <summary>
/// The second display (the singers' screen). Reached through ApplicationData.secondScreen.
/// </summary>
public class SecondScreen : MonoBehaviour
{
    /// <summary>The second display is shown.</summary>
    public bool isOn;

    void Awake()
    {
        ApplicationData.secondScreen = this;
    }

    /// <summary>Shows every display, the second one too (NativeDisplayController).</summary>
    public void ForceSecondDisplayOn()
    {
        NativeDisplayController.ShowAllDisplaysUnity();
        isOn = true;
    }
}
