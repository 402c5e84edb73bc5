using System;
using UnityEngine;

/// <summary>
/// The "add external collection" form on prefabFormAddExt: it takes what the kind of collection
/// needs (name, address, login, password) and registers the collection on confirm.
/// </summary>
public class AddExtCollectionFromPrefab : MonoBehaviour
{
    public void SetupForFTP()
    {
        throw new NotImplementedException("issue 6");
    }

    public void SetupForHTTP()
    {
        throw new NotImplementedException("issue 6");
    }
}
