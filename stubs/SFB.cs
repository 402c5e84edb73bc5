// Stand-in for SFB (UnityStandaloneFileBrowser, the native file dialog plugin).
// No dialog is shown: each call answers with the next path handed over by the start's `pick PATH`
// command (StandaloneFileBrowser.Pick); with none queued the dialog counts as cancelled
// and returns an empty array.
using System.Collections.Concurrent;

namespace SFB
{
    public struct ExtensionFilter
    {
        public string Name;
        public string[] Extensions;

        public ExtensionFilter(string filterName, params string[] filterExtensions)
        {
            Name = filterName;
            Extensions = filterExtensions;
        }
    }

    public static class StandaloneFileBrowser
    {
        // Stand-in only: paths queued for the next dialogs, one path per dialog.
        public static readonly ConcurrentQueue<string> Picks = new ConcurrentQueue<string>();

        // Stand-in only: the kind and title of the last dialog asked for, e.g. "OpenFilePanel: Open File".
        public static volatile string LastDialog;
        public static int DialogCount;

        public static void Pick(string path) { Picks.Enqueue(path); }

        public static string[] OpenFilePanel(string title, string directory, ExtensionFilter[] extensions, bool multiselect)
        {
            return Answer("OpenFilePanel", title);
        }

        public static string[] OpenFolderPanel(string title, string directory, bool multiselect)
        {
            return Answer("OpenFolderPanel", title);
        }

        static string[] Answer(string kind, string title)
        {
            LastDialog = kind + ": " + title;
            System.Threading.Interlocked.Increment(ref DialogCount);
            return Picks.TryDequeue(out var p) && !string.IsNullOrEmpty(p) ? new[] { p } : new string[0];
        }
    }
}
