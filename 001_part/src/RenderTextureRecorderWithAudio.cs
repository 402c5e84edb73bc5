using System;
using UnityEngine;

/// <summary>
/// Records the performance (picture and sound). Reached through
/// ApplicationData.renderTextureRecorderWithAudio.
/// </summary>
public class RenderTextureRecorderWithAudio : MonoBehaviour
{
    public void StartRecording()
    {
        throw new NotImplementedException("issue 7");
    }
}
