using System;
using UnityEngine;

/// <summary>
/// Switches the visual mode of the screen; RestoreMode brings back the normal mode after a track.
/// Reached through ApplicationData.visualChanger.
/// </summary>
public class VisualChanger : MonoBehaviour
{
    public void RestoreMode()
    {
        throw new NotImplementedException("issue 7");
    }
}
