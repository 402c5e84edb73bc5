using System;
using UnityEngine;
using UnityEngine.UIElements;

public partial class CollectionController : MonoBehaviour
{
    #region Collection rows

    private void OnPointerDownEvent(PointerDownEvent evt)
    {
        throw new NotImplementedException("issue 5");
    }

    private void OnPointerMove(PointerMoveEvent evt)
    {
        throw new NotImplementedException("issue 5");
    }

    private void OnPointerUp(PointerUpEvent evt)
    {
        throw new NotImplementedException("issue 5");
    }

    private void OnPointerLeave(PointerLeaveEvent evt)
    {
        throw new NotImplementedException("issue 5");
    }

    #endregion

    #region Queue and order rows

    private void PlaylistItemOnPointerDownEvent(PointerDownEvent evt)
    {
        throw new NotImplementedException("issue 5");
    }

    private void PlaylistReorderOnPointerDown(PointerDownEvent evt)
    {
        throw new NotImplementedException("issue 5");
    }

    private void PlaylistReorderOnPointerMove(PointerMoveEvent evt)
    {
        throw new NotImplementedException("issue 5");
    }

    private void PlaylistReorderOnPointerUp(PointerUpEvent evt)
    {
        throw new NotImplementedException("issue 5");
    }

    private void PlaylistReorderOnPointerLeave(PointerLeaveEvent evt)
    {
        throw new NotImplementedException("issue 5");
    }

    #endregion

    #region Row menu

    /// <summary>
    /// Button 0 of the row menu: closes the menu, as TrackMenuContext.CloseMenu does.
    /// </summary>
    void Shutdown()
    {
        throw new NotImplementedException("issue 5");
    }

    #endregion

    /// <summary>
    /// Turns an OS drop position into UI Toolkit panel coordinates.
    /// </summary>
    private Vector2 ScreenToPanel(Vector2 position)
    {
        throw new NotImplementedException("issue 5");
    }

    private void ShowErrorDialog(string title, string message)
    {
        Instantiate(dialogPrefab, dialogTransform).GetComponent<Dialog>().Setup(title, message, 2);
    }
}

public static class BlinkExtensions
{
    /// <summary>
    /// Blinks the element (a new guest order has arrived) on host's coroutines until the orders
    /// view opens.
    /// </summary>
    public static void StartBlink(this VisualElement element, MonoBehaviour host, float period, float minOpacity, float maxOpacity)
    {
        throw new NotImplementedException("issue 5");
    }
}
