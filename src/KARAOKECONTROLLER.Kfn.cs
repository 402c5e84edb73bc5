using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using SharpCompress.Archives;
using UnityEngine;
using Debug = UnityEngine.Debug;
using Path = System.IO.Path;

public partial class KARAOKECONTROLLER : MonoBehaviour
{
    /// <summary>The audio track and the Song.ini text of a ZIP or 7z KFN package.</summary>
    public class ZipKFNData
    {
        public byte[] AudioData;
        public string LyricsText;
    }

    private static readonly string[] ZipKfnAudioExtensions = { ".mp3", ".ogg", ".wav", ".flac", ".wma" };

    public static KFNFormatType DetectKFNType(string path)
    {
        if (string.IsNullOrEmpty(path) || !File.Exists(path))
            return KFNFormatType.Unknown;
        var head = new byte[6];
        using (var file = File.OpenRead(path))
            Array.Resize(ref head, file.Read(head, 0, head.Length));
        return DetectKFNType(head);
    }

    /// <summary>
    /// "KFNB", or 0xCA + "FNB" of the older variant, is Binary; a ZIP or 7z signature is Zip;
    /// anything else, or no data, is Unknown.
    /// </summary>
    public static KFNFormatType DetectKFNType(byte[] data)
    {
        if (data == null || data.Length < 4)
            return KFNFormatType.Unknown;
        if ((data[0] == 'K' || data[0] == 0xCA) && data[1] == 'F' && data[2] == 'N' && data[3] == 'B')
            return KFNFormatType.Binary;
        if (data[0] == 'P' && data[1] == 'K' && data[2] == 3 && data[3] == 4)
            return KFNFormatType.Zip;
        if (data.Length >= 6 && data.Take(6).SequenceEqual(new byte[] { 0x37, 0x7A, 0xBC, 0xAF, 0x27, 0x1C }))
            return KFNFormatType.Zip;
        return KFNFormatType.Unknown;
    }

    /// <summary>
    /// Reads a ZIP or 7z KFN package: LyricsText is its Song.ini, AudioData the file that the
    /// "Source=1,I," line names, or else the first audio file. A missing part stays null; an
    /// unreadable archive throws.
    /// </summary>
    public static ZipKFNData ReadZipKFN(string path)
    {
        var data = new ZipKFNData();
        using (var archive = ArchiveFactory.OpenArchive(path))
        {
            var files = archive.Entries.Where(e => !e.IsDirectory).ToList();
            var ini = files.FirstOrDefault(e => Path.GetFileName(e.Key).Equals("Song.ini", StringComparison.OrdinalIgnoreCase));
            if (ini != null)
                using (var reader = new StreamReader(ini.OpenEntryStream()))
                    data.LyricsText = reader.ReadToEnd();

            var source = data.LyricsText?.Split('\r', '\n').FirstOrDefault(l => l.StartsWith("Source=1,I,"))?.Substring("Source=1,I,".Length);
            var audio = files.FirstOrDefault(e => Path.GetFileName(e.Key) == source)
                ?? files.FirstOrDefault(e => ZipKfnAudioExtensions.Contains(Path.GetExtension(e.Key).ToLowerInvariant()));
            if (audio != null)
                using (var stream = audio.OpenEntryStream())
                using (var copy = new MemoryStream())
                {
                    stream.CopyTo(copy);
                    data.AudioData = copy.ToArray();
                }
        }
        return data;
    }

    /// <summary>
    /// VKZ is the product's own protected package, and its format and key are not in the code, so
    /// nothing is decoded: the null result makes DetectKFNType answer Unknown, and the player shows
    /// its "Failed to start track" dialog.
    /// </summary>
    public static Task<byte[]> DecodeVKZtoKFNBytes(string path)
    {
        Debug.LogWarning("[VKZ] No decoder for VKZ packages: " + path);
        return Task.FromResult<byte[]>(null);
    }
}
