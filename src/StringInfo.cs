using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Holds a Text reference set in the inspector.
/// </summary>
public class StringInfo:MonoBehaviour{
[SerializeField] Text text;
	// Start is called before the first frame update
	void Start()
	{
		ApplicationData.StringInfo = text;
	}

}
