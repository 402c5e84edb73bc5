/*
 * Forwards two public display calls to private methods whose bodies only log that the action is
 * unsupported in the Editor.
 */
using UnityEngine;

public static class NativeDisplayController
{
    private static void HideSecondDisplayWindow() {
        Debug.Log("Not supported in Editor");
    }

    private static void ShowAllDisplays() {
        Debug.Log("Not supported in Editor");
    }

    // Обертки для Unity C#
    public static void HideSecondDisplayUnity() {
        HideSecondDisplayWindow();
    }

    public static void ShowAllDisplaysUnity() {
        ShowAllDisplays();
    }
}
