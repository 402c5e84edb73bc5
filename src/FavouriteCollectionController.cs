/*
 * Defines a component whose Start and Update callbacks return immediately, so adding it to a
 * GameObject produces no runtime behaviour.
 */
using System.Resources;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using SQL;
using Cysharp.Threading.Tasks;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using UnityEngine.UIElements;
using File = TagLib.File;
using TextAsset = UnityEngine.TextAsset;


public class FavouriteCollectionController : MonoBehaviour
{
    private void Start()
    {
        return;
    }
    
    private void Update()
    {
        return;
    }
    
}
