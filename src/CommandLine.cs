/*
 * Runs startup tasks for the application: it sets the default thread culture, reads the -mode
 * command-line value for logging, shows a one-time welcome dialog for each application version,
 * and sends the play log to the server. Two helpers scan the raw argument array
 * case-insensitively.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net.NetworkInformation;
using Cysharp.Threading.Tasks;
using SQL;
using TMPro;
using UnityEngine;
using Debug = UnityEngine.Debug;
using TagLib;
using File = TagLib.File;

public class CommandLine : MonoBehaviour
{
    [SerializeField] Transform dialogCanvas;
    [SerializeField] GameObject dialogPrefab;
    [SerializeField] private GameObject _logoChooseBtn;
    [SerializeField] private GameObject _logoTooggle;
    [SerializeField] private GameObject _marqueeTooggle;
    [SerializeField] private GameObject _marqueeText;
    private List<GameObject> gameObjects;

    private void Start()
    {
        // Threads without an explicitly set culture then format numbers and dates with Russian
        // conventions, for example a comma as the decimal separator.
        CultureInfo.DefaultThreadCurrentCulture = new CultureInfo("ru-RU");
        CultureInfo.DefaultThreadCurrentUICulture = new CultureInfo("ru-RU");
        string[] args = Environment.GetCommandLineArgs();
        string mode = GetArgumentValue(args, "-mode");
        Debug.Log("Selected mode: " + mode);



        // The version string itself is the PlayerPrefs key, so the dialog appears once after each
        // version change and not again for that version.
        if (!PlayerPrefs.HasKey(ApplicationData.CurrentVersion))
        {
            var dialog = Instantiate(dialogPrefab, dialogCanvas);
            if (ApplicationData.ENGLISH)
            {
                dialog.GetComponent<Dialog>()
                    .Setup(title: "Welcome to Vocalise " + ApplicationData.CurrentVersion, content: "One-time intrusive invitation to support the author\n\rEnjoy!" , TypeModal:2);
            }
            else
            {
                dialog.GetComponent<Dialog>()
                    .Setup(title: "Добро пожаловать в Vocalise " + ApplicationData.CurrentVersion, content: "Однократное навязчивое приглашаение поддержать автора\n\rПриятного пользования!" , TypeModal:2);
            }
            PlayerPrefs.SetInt(ApplicationData.CurrentVersion, 1);
        }
        
        PlayLogManager.Instance.SendLogToServer();
    }

    private bool ContainsArgument(string[] args, string argName)
    {
        foreach (var arg in args)
        {
            // Only whole arguments match, so "-mode=x" does not count as "-mode".
            if (arg.Equals(argName, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    private string GetArgumentValue(string[] args, string argName)
    {
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i].Equals(argName, StringComparison.OrdinalIgnoreCase))
            {
                // A flag in the last position has no value, so the loop keeps looking for a later
                // match and otherwise returns null; for example, ["app.exe","-MODE"] gives null
                // while ["app.exe","-mode","x"] gives "x".
                if (i + 1 < args.Length)
                {
                    return args[i+1];
                }
            }
        }

        return null;
    }
}
