using System;
using UnityEngine;

/// <summary>
/// The second display (the singers' screen). Reached through ApplicationData.secondScreen.
/// </summary>
public class SecondScreen : MonoBehaviour
{
    public void ForceSecondDisplayOn()
    {
        throw new NotImplementedException("issue 7");
    }
}
