/*
 * Shows native open-file and choose-folder dialogs and returns the chosen path with forward
 * slashes. Public methods pick a branch from Application.platform: on Windows,
 * StandaloneFileBrowser panels run inside Task.Run, and on macOS an osascript process is started
 * and its standard output, the POSIX path, is read. Other platforms get an empty string. Extension
 * filters come either from one comma-separated string or from an array, and a cancelled dialog
 * gives an empty string rather than null.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using SFB;
using UnityEngine;
using Debug = UnityEngine.Debug;
using Encoding = System.Text.Encoding;

public static class FilePickerLandeBex
{
    public static async Task<string> OpenFileDialogAsync(string fileExt = "kfn")
    {
        // Backslashes are turned into forward slashes so callers get one path format on both
        // platforms; an empty result stays empty.
        return (await OpenSystemFileDialogAsync(false, fileExt))?.Replace("\\", "/");
    }

    /// <summary>
    /// fileExt is passed along but the folder branches never read it, so any value gives the same
    /// folder picker.
    /// </summary>
    public static async Task<string> OpenFolderDialogAsync(string fileExt = "kfn")
    {
        return (await OpenSystemFileDialogAsync(true, fileExt))?.Replace("\\", "/");
    }

    /// <summary>
    /// On platforms other than Windows or macOS this returns an empty string.
    /// </summary>
    public static async Task<string> OpenFileDialogAsync(string[] fileExts)
    {
        var result = string.Empty;
        // The editor and player of each platform share one branch, so the dialog behaves the same
        // in both.
        if (Application.platform == RuntimePlatform.WindowsEditor || Application.platform == RuntimePlatform.WindowsPlayer)
        {
            // Extensions are joined with commas because OpenWindowsFileDialog splits them on
            // commas again.
            result = await Task.Run(() => OpenWindowsFileDialog(false, string.Join(",", fileExts)));
        }
        else if (Application.platform == RuntimePlatform.OSXEditor || Application.platform == RuntimePlatform.OSXPlayer)
        {
            // Not wrapped in Task.Run like the other branches, because ExecuteAppleScriptAsync
            // already awaits the process output asynchronously.
            result = await ExecuteAppleScriptAsync(fileExts);
        }

        return result?.Replace("\\", "/");
    }

    private static async Task<string> OpenSystemFileDialogAsync(bool chooseFolder, string fileExt)
    {
        string result = string.Empty;

        if (Application.platform == RuntimePlatform.WindowsEditor || Application.platform == RuntimePlatform.WindowsPlayer)
        {
            // The panel call blocks until the user closes it, so it runs on a thread-pool thread
            // rather than the calling thread.
            result = await Task.Run(() => OpenWindowsFileDialog(chooseFolder, fileExt));
        }
        else if (Application.platform == RuntimePlatform.OSXEditor || Application.platform == RuntimePlatform.OSXPlayer)
        {
            result = await Task.Run(() => OpenMacFileDialog(chooseFolder, fileExt));
        }

        return result;
    }

    private static string OpenWindowsFileDialog(bool chooseFolder, string fileExt)
    {
        string[] paths;
        if (chooseFolder)
        {
            paths = StandaloneFileBrowser.OpenFolderPanel("Choose folder", "", false);
        }
        else if (fileExt.Contains("ttf"))
        {
            var extensions = new[] 
            {
                new ExtensionFilter("Font Files", "ttf", "otf"),
                new ExtensionFilter("All Files", "*")
            };
            paths = StandaloneFileBrowser.OpenFilePanel("Open File", "", extensions, false);
        }
        else
        {
            // For example, "kfn,mp3" becomes { "kfn", "mp3" } under one "Supported Files" filter,
            // with "All Files" offered as the second choice.
            string[] extArray = fileExt.Split(',');
            var extensions = new[] 
            { 
                new ExtensionFilter("Supported Files", extArray),
                new ExtensionFilter("All Files", "*")
            };
            paths = StandaloneFileBrowser.OpenFilePanel("Open File", "", extensions, false);
        }

        // Cancelling returns an empty string, not null.
        return paths.Length > 0 ? paths[0] : "";
    }

    private static string OpenMacFileDialog(bool chooseFolder, string fileExt)
    {
        string result = string.Empty;
        string script;

        // The result is read from osascript standard output; cancelling prints nothing, so the
        // trimmed result is empty.
        if (fileExt.Contains("ttf"))
        {
            script = chooseFolder
                ? "choose folder with prompt \"Выберите папку\""
                : "choose file with prompt \"Выберите файл шрифта\" of type {\"public.font\", \"ttf\", \"otf\"}";
        }
        else
        {
            // fileExt goes straight into single-quoted shell arguments, so an extension containing
            // a quote changes the script.
            script = chooseFolder
                ? "choose folder with prompt \"Выберите папку\""
                : "choose file with prompt \"Выберите файл ." + fileExt + "\" of type {\"" + fileExt + "\"}";
        }

        var startInfo = new ProcessStartInfo
        {
            FileName = "osascript",
            Arguments = "-e 'set theItem to " + script + "' -e 'POSIX path of theItem'",
            RedirectStandardOutput = true,
            UseShellExecute = false,
            CreateNoWindow = true,
            StandardOutputEncoding = Encoding.UTF8
        };

        try
        {
            // The process is never waited on explicitly; ReadToEnd returns once osascript closes
            // its output, which happens when the dialog is dismissed.
            using (var process = Process.Start(startInfo))
            using (var reader = process.StandardOutput)
            {
                // Trim strips the newline that osascript appends after the path.
                result = reader.ReadToEnd().Trim();
            }
        }
        catch (Exception ex)
        {
            // A failed launch is only logged, and the method still returns the empty result.
            Debug.LogError("Ошибка при открытии диалогового окна: " + ex.Message);
        }

        return result;
    }
    
    public static async Task<string> ExecuteAppleScriptAsync(string[] fileExts)
    {
        // For example, { "kfn", "mp3" } becomes {"kfn", "mp3"} in AppleScript list syntax.
        var extList = "{" + string.Join(", ", fileExts.Select(ext => $"\"{ext}\"")) + "}";
        // The whole multi-line script goes into a single -e argument, and its last line prints the
        // chosen file's POSIX path.
        var script = $@"
            choose file of type {extList} with prompt ""Выберите файл""
            set chosenFile to result
            POSIX path of chosenFile
        ";
        var startInfo = new ProcessStartInfo
        {
            FileName = "osascript",
            Arguments = $"-e '{script}'",
            RedirectStandardOutput = true,
            UseShellExecute = false,
            CreateNoWindow = true,
            StandardOutputEncoding = Encoding.UTF8
        };

        try
        {
            using var process = Process.Start(startInfo);
            using var reader = process.StandardOutput;
            return (await reader.ReadToEndAsync()).Trim();
        }
        catch
        {
            return string.Empty;
        }
    }
}
