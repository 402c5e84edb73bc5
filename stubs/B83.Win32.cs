// Stand-in for B83.Win32 (Bunny83's UnityWindowsFileDrag-Drop, the OS drag-and-drop hook).
// No OS hook is installed: the start's `drop` command calls UnityDragAndDropHook.Raise(files, point),
// which calls the OnDroppedFiles handlers while the hook is installed.
using System.Collections.Generic;

namespace B83.Win32
{
    public delegate void DroppedFilesEvent(List<string> aPathNames, POINT aDropPoint);

    public struct POINT
    {
        public int x, y;
        public POINT(int aX, int aY) { x = aX; y = aY; }
        public override string ToString() { return "(" + x + ", " + y + ")"; }
    }

    public static class UnityDragAndDropHook
    {
        public static event DroppedFilesEvent OnDroppedFiles;

        // Stand-in only: true between InstallHook and UninstallHook.
        public static bool Installed { get; private set; }

        public static void InstallHook() { Installed = true; }

        public static void UninstallHook() { Installed = false; }

        // Stand-in only: delivers a drop as the OS hook would (window coordinates, y from the top).
        // Returns false (nothing called) when the hook is not installed.
        public static bool Raise(List<string> files, POINT point)
        {
            if (!Installed) return false;
            OnDroppedFiles?.Invoke(files, point);
            return true;
        }
    }
}
