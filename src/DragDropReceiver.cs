/*
 * Connects the Win32 file-drop hook to the collection view, forwarding dropped file paths and the
 * drop point to CollectionController while this component is enabled.
 */
using System.Collections.Generic;
using B83.Win32;
using UnityEngine;

public class DragDropReceiver : MonoBehaviour
{
    [SerializeField] CollectionController collectionController;
    
    void OnEnable()
    {
        UnityDragAndDropHook.InstallHook();
        UnityDragAndDropHook.OnDroppedFiles += OnFiles;
    }
    void OnDisable()
    {
        UnityDragAndDropHook.OnDroppedFiles -= OnFiles;
        UnityDragAndDropHook.UninstallHook();
    }
    
    void OnFiles(List<string> aFiles, POINT aPos)
    {
        try
        {
            collectionController.OnDragDrop(aFiles, new Vector3(aPos.x, aPos.y));
        }
        catch (System.Exception ex)
        {
            // Errors are logged here so they do not propagate back into the hook callback.
            UnityEngine.Debug.LogError("Drag&Drop Error: " + ex.Message);
        }
    }
    void OnDestroy()
    {}
}
