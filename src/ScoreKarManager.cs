using TMPro;
using UnityEngine;

/// <summary>
/// The scoring settings: modeDropdown picks the score mode (6 = score with the live microphone).
/// </summary>
public class ScoreKarManager : MonoBehaviour
{
    public TMP_Dropdown modeDropdown;
}
