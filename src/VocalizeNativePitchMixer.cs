/*
 * Turns tempo and key choices into values for the exposed parameters of an AudioMixer pitch
 * effect. GetNativePitchRatio combines the semitone shift with tempo compensation. Apply writes
 * the ratio, mix, gain, window and bypass, each clamped. Bypass and Reset write a subset of these.
 * Every method returns without effect when the mixer is null.
 */
using UnityEngine;
using UnityEngine.Audio;

public static class VocalizeNativePitchMixer
{
    /// <summary>
    /// These names must match the names exposed on the mixer asset; SetFloat reports a missing name
    /// only through its ignored return value.
    /// </summary>
    public const string PitchRatioParam = "MyExposedParam";
    public const string MixParam = "MyExposedParam 1";
    public const string GainDbParam = "MyExposedParam 2";
    public const string BypassParam = "MyExposedParam 3";
    public const string WindowMsParam = "MyExposedParam 4";

    public const float MinTempo = 0.5f;
    public const float MaxTempo = 1.5f;
    public const float MinPitchRatio = 0.5f;
    public const float MaxPitchRatio = 2f;

    /// <summary>
    /// Equal temperament: +12 gives 2.0, -12 gives 0.5 and 0 gives 1.0.
    /// </summary>
    public static float SemitonesToRatio(float semitones)
    {
        return Mathf.Pow(2f, semitones / 12f);
    }

    public static float GetNativePitchRatio(float tempo, float semitones)
    {
        tempo = Mathf.Clamp(tempo, MinTempo, MaxTempo);

        // Change key to chosen semitones, then compensate only the remaining tempo speed-up.
        return Mathf.Clamp(SemitonesToRatio(semitones) / Mathf.Max(0.001f, tempo), MinPitchRatio, MaxPitchRatio);
    }

    public static void Apply(
        AudioMixer mixer,
        float tempo,
        float semitones,
        float mix = 1f,
        float gainDb = 0f,
        float windowMs = 80f,
        bool forceBypass = false)
    {
        if (mixer == null)
        {
            return;
        }

        float pitchRatio = GetNativePitchRatio(tempo, semitones);
        // The effect is bypassed when the ratio is within 0.0005 of 1, for example at tempo 1 with
        // 0 semitones.
        bool bypass = forceBypass || Mathf.Abs(pitchRatio - 1f) < 0.0005f;

        mixer.SetFloat(PitchRatioParam, pitchRatio);
        mixer.SetFloat(MixParam, Mathf.Clamp01(mix));
        mixer.SetFloat(GainDbParam, Mathf.Clamp(gainDb, -24f, 12f));
        mixer.SetFloat(WindowMsParam, Mathf.Clamp(windowMs, 30f, 160f));
        mixer.SetFloat(BypassParam, bypass ? 1f : 0f);
    }

    public static void Bypass(AudioMixer mixer, bool bypass)
    {
        if (mixer == null)
        {
            return;
        }

        mixer.SetFloat(BypassParam, bypass ? 1f : 0f);
    }

    public static void Reset(AudioMixer mixer)
    {
        if (mixer == null)
        {
            return;
        }

        mixer.SetFloat(PitchRatioParam, 1f);
        mixer.SetFloat(MixParam, 1f);
        mixer.SetFloat(GainDbParam, 0f);
        mixer.SetFloat(WindowMsParam, 80f);
        // Neutral values are written, but the effect is left bypassed.
        mixer.SetFloat(BypassParam, 1f);
    }
}
