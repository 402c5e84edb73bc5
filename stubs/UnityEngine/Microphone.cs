// Stands in for UnityEngine.Microphone: one input device, "Stand-in microphone", that records silence into
// the clip Start returns; recording state is kept per device.
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Microphone
    {
        static readonly Dictionary<string, AudioClip> recording = new Dictionary<string, AudioClip>();
        public static string[] devices => new[] { "Stand-in microphone" };

        /// <summary>Starts recording a clip of lengthSec seconds (silence); null for a device that does not exist.</summary>
        public static AudioClip Start(string deviceName, bool loop, int lengthSec, int frequency)
        {
            string name = string.IsNullOrEmpty(deviceName) ? devices[0] : deviceName;
            if (System.Array.IndexOf(devices, name) < 0) { Debug.LogError("Microphone: no device " + deviceName); return null; }
            var clip = AudioClip.Create("Microphone", lengthSec * frequency, 1, frequency, false);
            recording[name] = clip;
            return clip;
        }
        public static void End(string deviceName) => recording.Remove(string.IsNullOrEmpty(deviceName) ? devices[0] : deviceName);
    }
}
