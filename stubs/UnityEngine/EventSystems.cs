// Stands in for UnityEngine.EventSystems (uGUI's event system): UIBehaviour, EventSystem, BaseEventData,
// PointerEventData and the pointer handler interface the code implements. There is no raycaster: the start or a test
// hands a PointerEventData to the handler it means (e.g. button.OnPointerClick(new PointerEventData(EventSystem.current))).
using UnityEngine;

namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour
    {
        public virtual bool IsActive() => isActiveAndEnabled;
    }

    public class EventSystem : UIBehaviour
    {
        static EventSystem cur;
        /// <summary>The last enabled EventSystem (or the first one found in the scene).</summary>
        public static EventSystem current
        {
            get => cur ? cur : (cur = FindObjectOfType<EventSystem>());
            set => cur = value;
        }
        protected virtual void OnEnable() => cur = this;
        protected virtual void OnDisable() { if (cur == this) cur = null; }
    }

    public abstract class AbstractEventData
    {
        public bool used { get; private set; }
        public virtual void Reset() => used = false;
    }

    public class BaseEventData : AbstractEventData
    {
        public BaseEventData(EventSystem eventSystem) { currentInputModule = null; this.eventSystem = eventSystem; }
        public EventSystem eventSystem { get; }
        public object currentInputModule { get; }
    }

    public class PointerEventData : BaseEventData
    {
        public enum InputButton { Left = 0 }

        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }
        public Vector2 position { get; set; }
        public InputButton button { get; set; }
        public int clickCount { get; set; }
        public Camera pressEventCamera { get; set; }
    }

    public interface IEventSystemHandler { }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
}
