using System;
using System.IO;
using System.Linq;
using KTypeClass;
using UnityEngine;
using UnityEngine.UI;
using Debug = UnityEngine.Debug;
using Path = System.IO.Path;

namespace Vocalize.PackageEditor
{
    /// <summary>
    /// The karaoke package editor. OpenFromPath opens an .mp3 or .kfn file (a .kfn through
    /// KTypeKfn.Decode, an .mp3 through its ID3 tag) and shows the song's title and its first lyric
    /// lines on the canvas, in the texts named "Title" and "Lyrics" (made when the canvas has none).
    /// </summary>
    public class VocalizePackageEditor : MonoBehaviour
    {
        public Canvas canvas;

        public void OpenFromPath(string filePath)
        {
            string title;
            string lines;
            try
            {
                if (string.Equals(Path.GetExtension(filePath), ".kfn", StringComparison.OrdinalIgnoreCase))
                {
                    var karaoke = new KTypeKfn().Decode(new FileInfo(filePath), new KMCoreParams());
                    if (karaoke.SourceError != null)
                        throw new InvalidDataException(karaoke.SourceError);
                    title = karaoke.Lyric.Meta.title;
                    lines = karaoke.Lyric.Example;
                }
                else
                {
                    using (var file = TagLib.File.Create(filePath))
                    {
                        title = string.IsNullOrEmpty(file.Tag.Title) ? Path.GetFileNameWithoutExtension(filePath) : file.Tag.Title;
                        // The first 4 lines, as KMLyric.Example has them for a .kfn.
                        lines = string.Join("\n", (file.Tag.Lyrics ?? "").Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None).Take(4));
                    }
                }
            }
            catch (Exception e)
            {
                Debug.LogError("[Editor] Can't open " + filePath + ": " + e.Message);
                title = (ApplicationData.ENGLISH ? "Can't open " : "Не удалось открыть ") + Path.GetFileName(filePath);
                lines = e.Message;
            }

            ShowText("Title", title);
            ShowText("Lyrics", lines);
        }

        private void ShowText(string name, string value)
        {
            var parent = canvas != null ? canvas.transform : transform;
            var child = parent.Find(name);
            var text = child != null ? child.GetComponent<Text>() : null;
            if (text == null)
            {
                var go = new GameObject(name);
                go.transform.SetParent(parent, false);
                text = go.AddComponent<Text>();
            }
            text.text = value;
        }
    }
}
