// Stands in for UnityEngine.Video: VideoPlayer, VideoClip and their enums. No picture: a playing player's time runs
// with the engine's simulated clock; its length is measured from the file (TagLib#); at the end loopPointReached
// fires, and it loops when isLooping. A file that cannot be read has length 0 and raises errorReceived on Play/Prepare.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine.Video
{
    public enum VideoSource { VideoClip = 0, Url = 1 }
    /// <summary>
    /// Unity's VideoAudioOutputMode also has None, AudioSource and APIOnly; this stub defines only
    /// Direct, with Unity's value of 2.
    /// </summary>
    public enum VideoAudioOutputMode { Direct = 2 }
    /// <summary>
    /// Unity's VideoAspectRatio has six values, from NoScaling to Stretch; this stub keeps only
    /// FitVertically and FitOutside, with Unity's numbers 1 and 4.
    /// </summary>
    public enum VideoAspectRatio { FitVertically = 1, FitOutside = 4 }

    internal readonly struct VideoInfo
    {
        public readonly bool ok; public readonly double length; public readonly int width, height; public readonly bool audio; public readonly string error;
        public VideoInfo(bool ok, double length, int width, int height, bool audio, string error) { this.ok = ok; this.length = length; this.width = width; this.height = height; this.audio = audio; this.error = error; }

        /// <summary>Reads the file behind a path or a file:// URL with TagLib#.</summary>
        public static VideoInfo Of(string pathOrUrl)
        {
            if (string.IsNullOrEmpty(pathOrUrl)) return new VideoInfo(false, 0, 0, 0, false, "No video source set");
            string path = pathOrUrl;
            if (Uri.TryCreate(pathOrUrl, UriKind.Absolute, out var u) && !Path.IsPathRooted(pathOrUrl))
            {
                if (!u.IsFile) return new VideoInfo(false, 0, 0, 0, false, $"Cannot read the video at {pathOrUrl}: only local files are read");
                path = u.LocalPath;
            }
            else if (pathOrUrl.StartsWith("file://", StringComparison.OrdinalIgnoreCase)) path = new Uri(pathOrUrl).LocalPath;
            if (!File.Exists(path)) return new VideoInfo(false, 0, 0, 0, false, $"Cannot read file {path}: it does not exist");
            try
            {
                using var f = TagLib.File.Create(path);
                var p = f.Properties;
                if (p == null || p.Duration <= TimeSpan.Zero) return new VideoInfo(false, 0, 0, 0, false, $"Cannot read the duration of {path}");
                return new VideoInfo(true, p.Duration.TotalSeconds, p.VideoWidth, p.VideoHeight, p.AudioChannels > 0 || p.AudioSampleRate > 0, null);
            }
            catch (Exception e) { return new VideoInfo(false, 0, 0, 0, false, $"Cannot read {path}: {e.Message}"); }
        }
    }

    /// <summary>
    /// Unity's VideoClip also exposes length, width, height and frame rate; this stub's clip shows
    /// only originalPath publicly.
    /// </summary>
    public sealed class VideoClip : Object
    {
        VideoInfo info;
        public string originalPath { get; }
        internal VideoInfo Info => info;
    }

    public sealed class VideoPlayer : Behaviour
    {
        public delegate void EventHandler(VideoPlayer source);
        public delegate void ErrorEventHandler(VideoPlayer source, string message);

        public event EventHandler prepareCompleted;
        public event EventHandler started;
        public event EventHandler loopPointReached;
        public event EventHandler seekCompleted;
        public event ErrorEventHandler errorReceived;

        string currentUrl = "";
        VideoClip currentClip;
        VideoInfo info;
        string measured; // the source the info was measured for
        bool playing, paused, prepared;
        double startClock, startPos, heldPos;
        float speed = 1f;
        readonly Dictionary<ushort, (bool enabled, bool mute, float volume, AudioSource target)> tracks = new Dictionary<ushort, (bool, bool, float, AudioSource)>();

        static double Now => AudioSettings.dspTime;

        public VideoSource source { get; set; } = VideoSource.VideoClip;
        public string url { get => currentUrl; set { value ??= ""; if (value == currentUrl) return; Stop(); currentUrl = value; } }
        public bool playOnAwake { get; set; } = true;
        public bool isLooping { get; set; }
        public VideoAudioOutputMode audioOutputMode { get; set; } = VideoAudioOutputMode.Direct;
        public VideoAspectRatio aspectRatio { get; set; } = VideoAspectRatio.FitVertically;

        /// <summary>The file played: the url when source is Url, the clip's file otherwise (the other one when that one is empty).</summary>
        string Target
        {
            get
            {
                string a = currentUrl, b = currentClip != null ? currentClip.originalPath : "";
                return source == VideoSource.Url ? (a != "" ? a : b) : (b != "" ? b : a);
            }
        }
        VideoInfo Info
        {
            get
            {
                string t = Target;
                if (measured != t) { info = currentClip != null && t == currentClip.originalPath ? currentClip.Info : VideoInfo.Of(t); measured = t; }
                return info;
            }
        }

        public bool isPrepared => prepared;
        public bool isPlaying => playing;
        public double length => Info.length;

        double Raw() => playing ? startPos + Math.Max(0, Now - startClock) * speed : heldPos;

        public double time
        {
            get
            {
                double t = Raw(), len = length;
                if (len <= 0) return t;
                return isLooping ? t % len : Math.Min(t, len);
            }
            set
            {
                double v = Math.Max(0, length > 0 ? Math.Min(value, length) : value);
                if (playing) { startPos = v; startClock = Now; } else heldPos = v;
                Fire(seekCompleted);
            }
        }

        bool Check(string what)
        {
            if (Info.ok) return true;
            string msg = Info.error;
            Debug.LogWarning($"VideoPlayer {what}: {msg}");
            EngineLoop.Post(() => { try { errorReceived?.Invoke(this, msg); } catch (Exception e) { Debug.LogException(e); } });
            return false;
        }

        public void Prepare()
        {
            if (!Check("Prepare")) return;
            prepared = true;
            Fire(prepareCompleted);
        }

        /// <summary>Prepares when needed, then plays from the current time (the paused place, or 0).</summary>
        public void Play()
        {
            if (!isActiveAndEnabled) { Debug.LogWarning("Cannot Play a disabled VideoPlayer"); return; }
            if (playing) return;
            if (!prepared)
            {
                if (!Check("Play")) return;
                prepared = true;
                Fire(prepareCompleted);
            }
            startPos = heldPos; startClock = Now;
            playing = true; paused = false;
            Fire(started);
        }
        public void Pause()
        {
            if (!prepared && !playing) { if (!Check("Pause")) return; prepared = true; }
            if (playing) heldPos = Raw();
            playing = false; paused = true;
        }
        public void Stop() { playing = false; paused = false; prepared = false; heldPos = 0; }

        void Fire(EventHandler h) => EngineLoop.Post(() => { try { h?.Invoke(this); } catch (Exception e) { Debug.LogException(e); } });

        // The end of the video: loopPointReached, then it starts over (isLooping) or stops.
        void Update()
        {
            if (!playing) return;
            double len = length;
            if (len <= 0 || Raw() < len) return;
            if (isLooping) { startPos = (Raw() - len) % len; startClock = Now; }
            else { playing = false; heldPos = 0; }
            try { loopPointReached?.Invoke(this); } catch (Exception e) { Debug.LogException(e); }
        }
        void OnEnable() { if (playOnAwake && Target != "") Play(); }
        void OnDisable() => Stop();

        (bool enabled, bool mute, float volume, AudioSource target) Track(ushort i) => tracks.TryGetValue(i, out var t) ? t : (true, false, 1f, null);
        public void SetDirectAudioMute(ushort trackIndex, bool mute) { var t = Track(trackIndex); t.mute = mute; tracks[trackIndex] = t; }
        public bool GetDirectAudioMute(ushort trackIndex) => Track(trackIndex).mute;
        public void SetDirectAudioVolume(ushort trackIndex, float volume) { var t = Track(trackIndex); t.volume = Mathf.Clamp01(volume); tracks[trackIndex] = t; }
    }
}
