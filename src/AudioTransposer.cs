/*
 * Stores a playback speed and a semitone shift, and sends each one to the audio mixer behind the
 * attached AudioSource's output group as the float parameters Speed and Transpose. Start caches
 * the AudioSource and applies both values, and edits made in the inspector apply them again
 * through OnValidate.
 */
using UnityEngine;

/// <summary>
/// A simple audio transposer that can change the pitch of an audio source by a number of semitones.
/// </summary>
[RequireComponent(typeof(AudioSource))]
public class AudioTransposer : MonoBehaviour
{
    private AudioSource audioSource;

    [Range(0.1f, 3f)]
    [Header("Audio Effects")]
    [SerializeField]
    private float speed = 1f;

    [Range(-12f, 12f)]
    [SerializeField]
    private float semitones = 0f;

    private void Start()
    {
        audioSource = GetComponent<AudioSource>();
        UpdateAudioEffects();
    }

    private void OnValidate()
    {
        // audioSource is set only in Start, so edits made before then only keep the serialized
        // values, which Start applies later.
        if (audioSource != null && audioSource.outputAudioMixerGroup != null)
        {
            UpdateAudioEffects();
        }
    }

    private void UpdateAudioEffects()
    {
        SetSpeed(speed);
        SetTranspose(semitones);
    }

    public void SetSpeed(float speed)
    {
        // Without a mixer group, the value is only stored.
        this.speed = speed;
        if (audioSource.outputAudioMixerGroup != null)
        {
            audioSource.outputAudioMixerGroup.audioMixer.SetFloat(
                "Speed",
                speed
            );
        }
    }

    public void SetTranspose(float semitones)
    {
        this.semitones = semitones;
        if (audioSource.outputAudioMixerGroup != null)
        {
            audioSource.outputAudioMixerGroup.audioMixer.SetFloat(
                "Transpose",
                semitones
            );
        }
    }
}
