using System;
using System.IO;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;

/// <summary>
/// Client of the lyrics service: SendFile sends an mp3 and writes the LRC answer into its lyrics
/// tag. errorMessage is null after a success. Reached through ApplicationData.NeuroCreator.
/// </summary>
public class NeuroCreator
{
    /// <summary>Marks lyrics that the service made; the collection shows such mp3s as "+LRC".</summary>
    const string Marker = "[Vocalize Encoding Lyrics]";

    public string errorMessage;

    public async Task SendFile(string path)
    {
        errorMessage = null;
        // The service's address is a setting of the start (--lyrics-server URL).
        string server = StartSettings.LyricsServer;
        if (string.IsNullOrEmpty(server))
        {
            errorMessage = "no lyrics service set";
            return;
        }
        byte[] data;
        try
        {
            data = File.ReadAllBytes(path);
        }
        catch (Exception e)
        {
            errorMessage = e.Message;
            return;
        }
        using (var request = new UnityWebRequest(server, UnityWebRequest.kHttpVerbPOST, new DownloadHandlerBuffer(), new UploadHandlerRaw(data)))
        {
            request.SetRequestHeader("Content-Type", "audio/mpeg");
            await request.SendWebRequest();
            if (request.result != UnityWebRequest.Result.Success)
            {
                // The service answers a refusal with {"error": "..."}.
                string text = request.downloadHandler?.text;
                errorMessage = request.error + (string.IsNullOrEmpty(text) ? "" : " " + text);
                return;
            }
            try
            {
                TagLib.File file = TagLib.File.Create(path);
                file.Tag.Lyrics = Marker + "\n" + request.downloadHandler.text;
                file.Save();
            }
            catch (Exception e)
            {
                errorMessage = e.Message;
            }
        }
    }

    /// <summary>A user-facing text for the last error.</summary>
    public string GetUserErrorMessage()
    {
        return (ApplicationData.ENGLISH ? "Could not create the lyrics: " : "Не удалось создать текст песни: ") + errorMessage;
    }
}
