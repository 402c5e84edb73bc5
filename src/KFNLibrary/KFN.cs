using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using KTypeClass;

namespace KFNLibrary
{
    /// <summary>
    /// A KFN package opened for playback: its resource list and each resource's bytes. It reads the
    /// layout KTypeKfn reads (header properties, resource table, data counted from the end of the
    /// table) with KTypeKfn's type names, bounds check and AES-ECB decryption; a file of the older
    /// variant goes through KTypeKfn.Decode. A broken file throws.
    /// </summary>
    public class KFN
    {
        public class Resource
        {
            public string FileName { get; set; }
            /// <summary>"Lyrics" for the Song.ini settings, else KTypeKfn's type name: "Audio", "Video", ...</summary>
            public string FileType { get; set; }
            internal long Offset;
            internal int Length;
            internal int StoredLength;
            internal bool Encrypted;
            internal byte[] Data; // already read (older variant)
        }

        private readonly KTypeKfn _kfn = new KTypeKfn();
        private readonly byte[] _data;
        private readonly long _dataStart;
        private byte[] _key;

        public List<Resource> Resources { get; } = new List<Resource>();

        public KFN(string path) : this(File.ReadAllBytes(path), path) { }

        public KFN(byte[] data, string path)
        {
            _data = data ?? throw new InvalidDataException("No KFN data: " + path);
            if (data.Length >= 4 && data[0] == 0xCA && Encoding.ASCII.GetString(data, 1, 3) == "FNB")
            {
                ReadOlderVariant(path);
                return;
            }
            if (data.Length < 4 || Encoding.ASCII.GetString(data, 0, 4) != "KFNB")
                throw new InvalidDataException("Unknown KFN signature: " + path);

            using (var stream = new MemoryStream(data))
            using (var reader = new BinaryReader(stream))
            {
                stream.Position = 4;
                // Properties: a 4-letter id and a type byte; type 1 holds its value in the next 4
                // bytes, type 2 is a 4-byte length and the payload. "ENDH" has type 1.
                string id;
                while ((id = Encoding.ASCII.GetString(reader.ReadBytes(4))) != "ENDH")
                {
                    var type = reader.ReadByte();
                    var len = reader.ReadInt32();
                    if (type == 2)
                    {
                        var value = reader.ReadBytes(len);
                        if (id == "FLID" && value.Any(b => b != 0))
                            _key = value;
                    }
                    else if (type != 1)
                        throw new InvalidDataException("Unknown property block type " + type + " of " + id + ": " + path);
                }
                reader.ReadBytes(5);

                // Resource entries: name length, name, type, length, offset, stored length, encrypted flag.
                for (var count = reader.ReadInt32(); count > 0; count--)
                {
                    var name = reader.ReadBytes(reader.ReadInt32());
                    var type = reader.ReadInt32();
                    var typeName = _kfn.GetResourceType(type);
                    Resources.Add(new Resource
                    {
                        FileName = KMTools.DetectEncoding(name).GetString(name),
                        FileType = typeName == "Config" ? "Lyrics" : typeName,
                        Length = reader.ReadInt32(),
                        Offset = reader.ReadInt32(),
                        StoredLength = reader.ReadInt32(),
                        Encrypted = reader.ReadInt32() > 0
                    });
                }
                _dataStart = stream.Position;
                foreach (var res in Resources)
                    if (!KTypeKfn.IsWithinStream(stream, _dataStart + res.Offset, res.Encrypted ? res.StoredLength : res.Length))
                        throw new InvalidDataException("Resource " + res.FileName + " exceeds file size: " + path);
            }
        }

        /// <summary>
        /// The resource's bytes, decrypted with the FLID key when the resource is flagged encrypted.
        /// </summary>
        public byte[] GetDataFromResource(Resource resource)
        {
            if (resource.Data != null)
                return resource.Data;
            var bytes = new byte[resource.Encrypted ? resource.StoredLength : resource.Length];
            Array.Copy(_data, _dataStart + resource.Offset, bytes, 0, bytes.Length);
            if (!resource.Encrypted)
                return bytes;
            if (_key == null)
                throw new InvalidDataException("Encrypted resource without a key: " + resource.FileName);
            // The cipher works on whole blocks, so the stored length is cut back to the length.
            bytes = _kfn.DecryptData(bytes, _key);
            Array.Resize(ref bytes, resource.Length);
            return bytes;
        }

        /// <summary>
        /// The older variant has no resource table: KTypeKfn.Decode finds its audio blocks, and its
        /// settings run from "[General]" to the end of the file.
        /// </summary>
        private void ReadOlderVariant(string path)
        {
            var temp = Path.GetTempFileName();
            KMKaraoke karaoke;
            try
            {
                File.WriteAllBytes(temp, _data);
                karaoke = _kfn.Decode(new FileInfo(temp), new KMCoreParams());
            }
            finally
            {
                File.Delete(temp);
            }
            if (karaoke.SourceError != null)
                throw new InvalidDataException(karaoke.SourceError + ": " + path);

            foreach (var media in new[] { karaoke.Audio }.Concat(karaoke.Media))
                Resources.Add(new Resource { FileName = media.FileName, FileType = "Audio", Data = media.Data });
            var configStart = _data.AsSpan().IndexOf(Encoding.ASCII.GetBytes("[General]"));
            // The settings are in code page 1251, as KTypeKfn reads them; the player reads UTF-8.
            Resources.Add(new Resource { FileName = "Song.ini", FileType = "Lyrics", Data = Encoding.UTF8.GetBytes(Encoding.GetEncoding(1251).GetString(_data, configStart, _data.Length - configStart)) });
        }
    }
}
