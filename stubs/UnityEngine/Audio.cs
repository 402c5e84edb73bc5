// Stands in for Unity's audio: AudioSource, AudioClip, AudioSettings, AudioType and UnityEngine.Audio's
// AudioMixer/AudioMixerGroup. No sound device: a playing source's time runs with the engine's simulated clock
// (AudioSettings.dspTime) and stops at the clip's end unless it loops. A clip's length is measured from its data
// (AudioClip.FromBytes, a stand-in factory, through TagLib# with a WAV-header fallback).
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine.Audio;

namespace UnityEngine
{
    public enum AudioType { UNKNOWN, ACC, AIFF, IT, MOD, MPEG, OGGVORBIS, S3M, WAV }

    public static class AudioSettings
    {
        /// <summary>The audio clock: the engine's simulated clock, in seconds.</summary>
        public static double dspTime => Time.unscaledTimeAsDouble;
    }

    public sealed class AudioClip : Object
    {
        double seconds;
        AudioClip() { }

        public float length => (float)seconds;
        internal double lengthD => seconds;
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (channels < 1 || frequency < 1 || lengthSamples < 0) throw new ArgumentException("AudioClip.Create: bad channels, frequency or length");
            return new AudioClip { name = name ?? "", samples = lengthSamples, channels = channels, frequency = frequency, seconds = (double)lengthSamples / frequency };
        }

        /// <summary>Stand-in: a clip over encoded audio (mp3, ogg, wav, flac, wma, m4a...). Its length, rate and
        /// channels are measured from the data with TagLib#, or from a WAV header; unreadable data gives length 0.</summary>
        public static AudioClip FromBytes(string name, byte[] data, AudioType type)
        {
            var clip = new AudioClip { name = name ?? "", channels = 2, frequency = 44100 };
            var m = Measure(name, data, type);
            if (m.ok)
            {
                clip.seconds = m.seconds;
                if (m.rate > 0) clip.frequency = m.rate;
                if (m.channels > 0) clip.channels = m.channels;
            }
            clip.samples = (int)Math.Round(clip.seconds * clip.frequency);
            return clip;
        }

        internal static (bool ok, double seconds, int rate, int channels) Measure(string name, byte[] data, AudioType type)
        {
            if (data == null || data.Length < 4) return default;
            string ext = Sniff(data) ?? Path.GetExtension(name ?? "").ToLowerInvariant();
            if (string.IsNullOrEmpty(ext)) ext = type switch
            {
                AudioType.MPEG => ".mp3", AudioType.OGGVORBIS => ".ogg", AudioType.WAV => ".wav",
                AudioType.AIFF => ".aiff", AudioType.ACC => ".m4a", _ => ""
            };
            try
            {
                using var stream = new MemoryStream(data, false);
                using var f = TagLib.File.Create(new BytesAbstraction("clip" + ext, stream));
                var p = f.Properties;
                if (p != null && p.Duration > TimeSpan.Zero) return (true, p.Duration.TotalSeconds, p.AudioSampleRate, p.AudioChannels);
            }
            catch (Exception) { /* not a format TagLib# reads: try the WAV header */ }
            return WavHeader(data);
        }

        /// <summary>TagLib#'s view of bytes in memory (2.3.0 has no stream abstraction of its own); the extension
        /// of the name picks the format.</summary>
        sealed class BytesAbstraction : TagLib.File.IFileAbstraction
        {
            public BytesAbstraction(string name, Stream s) { Name = name; ReadStream = s; }
            public string Name { get; }
            public Stream ReadStream { get; }
            public Stream WriteStream => throw new NotSupportedException("read only");
            public void CloseStream(Stream stream) { }
        }

        static string Sniff(byte[] d)
        {
            string Ascii(int at, int n) => d.Length >= at + n ? Encoding.ASCII.GetString(d, at, n) : "";
            if (Ascii(0, 3) == "ID3" || d[0] == 0xFF && (d[1] & 0xE0) == 0xE0) return ".mp3";
            if (Ascii(0, 4) == "OggS") return ".ogg";
            if (Ascii(0, 4) == "RIFF" && Ascii(8, 4) == "WAVE") return ".wav";
            if (Ascii(0, 4) == "fLaC") return ".flac";
            if (d[0] == 0x30 && d[1] == 0x26 && d[2] == 0xB2 && d[3] == 0x75) return ".wma";
            if (Ascii(4, 4) == "ftyp") return ".m4a";
            if (Ascii(0, 4) == "FORM") return ".aiff";
            return null;
        }

        /// <summary>Reads a RIFF/WAVE header: the fmt chunk's byte rate and the data chunk's size.</summary>
        static (bool, double, int, int) WavHeader(byte[] d)
        {
            if (d.Length < 12 || Encoding.ASCII.GetString(d, 0, 4) != "RIFF" || Encoding.ASCII.GetString(d, 8, 4) != "WAVE") return default;
            int rate = 0, ch = 0, byteRate = 0;
            long pos = 12;
            while (pos + 8 <= d.Length)
            {
                string id = Encoding.ASCII.GetString(d, (int)pos, 4);
                long size = BitConverter.ToUInt32(d, (int)pos + 4);
                if (id == "fmt " && pos + 24 <= d.Length)
                {
                    ch = BitConverter.ToUInt16(d, (int)pos + 10);
                    rate = (int)BitConverter.ToUInt32(d, (int)pos + 12);
                    byteRate = (int)BitConverter.ToUInt32(d, (int)pos + 16);
                }
                else if (id == "data" && byteRate > 0)
                {
                    long avail = Math.Min(size, d.Length - pos - 8); // a header written before the data was complete
                    return (true, (double)avail / byteRate, rate, ch);
                }
                pos += 8 + size + (size & 1);
            }
            return default;
        }
    }

    /// <summary>Plays a clip on the simulated clock. time = the position it started from + (dspTime - start) × pitch;
    /// past the clip's end it stops (time back to 0) unless loop is set.</summary>
    public sealed class AudioSource : Behaviour
    {
        AudioClip currentClip;
        bool playing, paused;
        double startDsp, startPos, heldPos;
        float currentVolume = 1f, currentPitch = 1f;

        static double Now => AudioSettings.dspTime;
        double Length => currentClip != null ? currentClip.lengthD : 0;

        public AudioClip clip { get => currentClip; set { if (currentClip != value) { Stop(); currentClip = value; } } }
        public float volume { get => currentVolume; set => currentVolume = Mathf.Clamp01(value); }
        public float pitch { get => currentPitch; set { Rebase(); currentPitch = Mathf.Clamp(value, -3f, 3f); } }
        public bool mute { get; set; }
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public AudioMixerGroup outputAudioMixerGroup { get; set; }

        double Pos()
        {
            if (!playing) return heldPos;
            double p = startPos + Math.Max(0, Now - startDsp) * Math.Max(0f, currentPitch), len = Length;
            if (loop && len > 0) return p % len;
            if (p >= len) { playing = false; heldPos = 0; return 0; }
            return p;
        }
        void Rebase()
        {
            if (!playing) return;
            double p = Pos();
            if (playing && Now >= startDsp) { startPos = p; startDsp = Now; }
        }

        public bool isPlaying { get { Pos(); return playing; } }
        public float time
        {
            get => (float)Pos();
            set
            {
                double v = Math.Max(0, Length > 0 ? Math.Min(value, Length) : value);
                Pos();
                if (playing) { startPos = v; if (Now > startDsp) startDsp = Now; } else heldPos = v;
            }
        }

        /// <summary>Starts from the current time (0 after Stop or the clip's end, the paused place after Pause);
        /// Play on a playing source starts it again from 0.</summary>
        public void Play() => PlayScheduled(Now);
        public void PlayScheduled(double time)
        {
            if (!isActiveAndEnabled) { Debug.LogWarning("Can not play a disabled audio source"); return; }
            if (currentClip == null) return;
            startPos = isPlaying ? 0 : heldPos;
            startDsp = Math.Max(time, Now);
            playing = true; paused = false;
        }
        public void Stop() { playing = false; paused = false; heldPos = 0; }
        public void Pause() { if (!isPlaying) return; heldPos = Pos(); playing = false; paused = true; }
        public void UnPause() { if (!paused) return; paused = false; startPos = heldPos; startDsp = Now; playing = true; }

        void OnEnable() { if (playOnAwake && currentClip != null && !playing) Play(); }
        void OnDisable() => Stop();
    }
}

namespace UnityEngine.Audio
{
    /// <summary>Keeps exposed parameters in a dictionary: SetFloat keeps any name, GetFloat reads what was set.</summary>
    public class AudioMixer : Object
    {
        readonly Dictionary<string, float> values = new Dictionary<string, float>();
        readonly List<AudioMixerGroup> groups = new List<AudioMixerGroup>();
        /// <summary>Stand-in constructor: a mixer with a "Master" group.</summary>
        public AudioMixer(string name = "Mixer") { this.name = name; new AudioMixerGroup(this, "Master"); }
        public bool SetFloat(string name, float value) { if (name == null) return false; values[name] = value; return true; }
        public bool GetFloat(string name, out float value) => values.TryGetValue(name ?? "", out value);
        public AudioMixerGroup[] FindMatchingGroups(string subPath)
            => groups.FindAll(g => string.IsNullOrEmpty(subPath) || g.name.Contains(subPath)).ToArray();
        internal void AddGroup(AudioMixerGroup g) { if (!groups.Contains(g)) groups.Add(g); }
    }

    public class AudioMixerGroup : Object
    {
        /// <summary>Stand-in constructor: a group of the given mixer.</summary>
        public AudioMixerGroup(AudioMixer mixer, string name) { audioMixer = mixer; this.name = name; mixer?.AddGroup(this); }
        public AudioMixer audioMixer { get; }
    }
}
