// Stands in for UnityEngine.Video: VideoPlayer, VideoClip and their enums. No picture: a playing player's time runs
// with the engine's simulated clock; its length is measured from the file (TagLib#); at the end loopPointReached
// fires, and it loops when isLooping. A file that cannot be read has length 0 and raises errorReceived on Play/Prepare.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine.Video
{
    public enum VideoSource { VideoClip = 0, Url = 1 }
    public enum VideoAudioOutputMode { None = 0, AudioSource = 1, Direct = 2, APIOnly = 3 }
    public enum VideoRenderMode { CameraFarPlane = 0, CameraNearPlane = 1, RenderTexture = 2, MaterialOverride = 3, APIOnly = 4 }
    public enum VideoAspectRatio { NoScaling = 0, FitVertically = 1, FitHorizontally = 2, FitInside = 3, FitOutside = 4, Stretch = 5 }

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

    public sealed class VideoClip : Object
    {
        VideoInfo info;
        /// <summary>Stand-in constructor: a clip over a video file, measured now.</summary>
        public VideoClip(string path) { originalPath = path ?? ""; name = Path.GetFileNameWithoutExtension(originalPath); info = VideoInfo.Of(originalPath); }
        public string originalPath { get; }
        public double length => info.length;
        public double frameRate => 30.0;
        public ulong frameCount => (ulong)(info.length * frameRate);
        public uint width => (uint)info.width;
        public uint height => (uint)info.height;
        internal VideoInfo Info => info;
    }

    public sealed class VideoPlayer : Behaviour
    {
        public delegate void EventHandler(VideoPlayer source);
        public delegate void ErrorEventHandler(VideoPlayer source, string message);
        public delegate void FrameReadyEventHandler(VideoPlayer source, long frameIdx);

        public event EventHandler prepareCompleted;
        public event EventHandler started;
        public event EventHandler loopPointReached;
        public event EventHandler seekCompleted;
        public event ErrorEventHandler errorReceived;

        string u = "";
        VideoClip clp;
        VideoInfo info;
        string measured; // the source the info was measured for
        bool playing, paused, prepared;
        double startClock, startPos, heldPos;
        float speed = 1f;
        readonly Dictionary<ushort, (bool enabled, bool mute, float volume, AudioSource target)> tracks = new Dictionary<ushort, (bool, bool, float, AudioSource)>();

        static double Now => AudioSettings.dspTime;

        public VideoSource source { get; set; } = VideoSource.VideoClip;
        public string url { get => u; set { value ??= ""; if (value == u) return; Stop(); u = value; } }
        public VideoClip clip { get => clp; set { if (value == clp) return; Stop(); clp = value; } }
        public bool playOnAwake { get; set; } = true;
        public bool isLooping { get; set; }
        public bool waitForFirstFrame { get; set; } = true;
        public bool skipOnDrop { get; set; } = true;
        public bool sendFrameReadyEvents { get; set; }
        public VideoAudioOutputMode audioOutputMode { get; set; } = VideoAudioOutputMode.Direct;
        public VideoRenderMode renderMode { get; set; } = VideoRenderMode.CameraFarPlane;
        public VideoAspectRatio aspectRatio { get; set; } = VideoAspectRatio.FitVertically;
        public RenderTexture targetTexture { get; set; }
        public Camera targetCamera { get; set; }
        public float targetCameraAlpha { get; set; } = 1f;
        public float playbackSpeed { get => speed; set { Rebase(); speed = Math.Max(0f, value); } }
        public bool canSetTime => true;
        public bool canSetPlaybackSpeed => true;

        /// <summary>The file played: the url when source is Url, the clip's file otherwise (the other one when that one is empty).</summary>
        string Target
        {
            get
            {
                string a = u, b = clp != null ? clp.originalPath : "";
                return source == VideoSource.Url ? (a != "" ? a : b) : (b != "" ? b : a);
            }
        }
        VideoInfo Info
        {
            get
            {
                string t = Target;
                if (measured != t) { info = clp != null && t == clp.originalPath ? clp.Info : VideoInfo.Of(t); measured = t; }
                return info;
            }
        }

        public bool isPrepared => prepared;
        public bool isPlaying => playing;
        public bool isPaused => paused;
        public double length => Info.length;
        public double frameRate => 30.0;
        public ulong frameCount => (ulong)(length * frameRate);
        public uint width => (uint)Info.width;
        public uint height => (uint)Info.height;
        public ushort audioTrackCount => (ushort)(Info.audio ? 1 : 0);
        public ushort controlledAudioTrackCount { get; set; } = 1;

        double Raw() => playing ? startPos + Math.Max(0, Now - startClock) * speed : heldPos;
        void Rebase() { if (playing) { startPos = Raw(); startClock = Now; } }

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
        public long frame { get => (long)(time * frameRate); set => time = value / frameRate; }
        public float clockTime => (float)time;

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
        public void StepForward() => time = time + 1.0 / frameRate;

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
        public void EnableAudioTrack(ushort trackIndex, bool enabled) { var t = Track(trackIndex); t.enabled = enabled; tracks[trackIndex] = t; }
        public bool IsAudioTrackEnabled(ushort trackIndex) => Track(trackIndex).enabled;
        public void SetDirectAudioMute(ushort trackIndex, bool mute) { var t = Track(trackIndex); t.mute = mute; tracks[trackIndex] = t; }
        public bool GetDirectAudioMute(ushort trackIndex) => Track(trackIndex).mute;
        public void SetDirectAudioVolume(ushort trackIndex, float volume) { var t = Track(trackIndex); t.volume = Mathf.Clamp01(volume); tracks[trackIndex] = t; }
        public float GetDirectAudioVolume(ushort trackIndex) => Track(trackIndex).volume;
        public void SetTargetAudioSource(ushort trackIndex, AudioSource source) { var t = Track(trackIndex); t.target = source; tracks[trackIndex] = t; }
        public AudioSource GetTargetAudioSource(ushort trackIndex) => Track(trackIndex).target;
    }
}
