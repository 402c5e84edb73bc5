// Stands in for uGUI (the UnityEngine.UI package) and the UnityEngine canvas types it rests on: Canvas, CanvasGroup,
// Font, TextAnchor, FontStyle; Graphic, MaskableGraphic, Image, RawImage, Text, Selectable, Button, Toggle,
// ToggleGroup, LayoutElement. State only: nothing is drawn or laid out.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight }
    public enum FontStyle { Normal, Bold }

    public class Canvas : Behaviour
    {
    }

    public sealed class CanvasGroup : Behaviour
    {
        float currentAlpha = 1f;
        public float alpha { get => currentAlpha; set => currentAlpha = Mathf.Clamp01(value); }
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
        public bool ignoreParentGroups { get; set; }
    }

    /// <summary>A font by name. Stand-in: when the name is the path of an existing file (as FontLoader passes it),
    /// that file is the font's source (<see cref="sourcePath"/>), which TMP_FontAsset.CreateFontAsset reads.</summary>
    public class Font : Object
    {
        public string sourcePath { get; private set; }
        public Font() { }
        public Font(string name)
        {
            this.name = name ?? "";
            if (!string.IsNullOrEmpty(name) && File.Exists(name)) { sourcePath = Path.GetFullPath(name); this.name = Path.GetFileNameWithoutExtension(name); }
        }
    }
}

namespace UnityEngine.UI
{
    public abstract class Graphic : UIBehaviour
    {
        Color col = Color.white;
        public virtual Color color { get => col; set => col = value; }
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform;
    }

    public abstract class MaskableGraphic : Graphic
    {
    }

    public class Image : MaskableGraphic
    {
    }

    public class RawImage : MaskableGraphic
    {
        public Texture texture { get; set; }
    }

    public class Text : MaskableGraphic
    {
        string currentText = "";
        public virtual string text { get => currentText; set => currentText = value ?? ""; }
    }

    public class Selectable : UIBehaviour
    {
        Graphic target;
        public bool interactable { get; set; } = true;
        /// <summary>The graphic the selectable tints; when none was set it is the Graphic on the same object
        /// (what the editor fills in when the component is added).</summary>
        public Graphic targetGraphic { get => target ? target : (target = GetComponent<Graphic>()); set => target = value; }
        public Image image { get => targetGraphic as Image; set => targetGraphic = value; }

        /// <summary>interactable, and no CanvasGroup above (up to one that ignores its parents) forbids interaction.</summary>
        public virtual bool IsInteractable()
        {
            if (!interactable) return false;
            for (var t = transform; t != null; t = t.parent)
                foreach (var g in t.GetComponents<CanvasGroup>())
                {
                    if (!g.enabled) continue;
                    if (!g.interactable) return false;
                    if (g.ignoreParentGroups) return true;
                }
            return true;
        }
    }

    public class Button : Selectable, IPointerClickHandler
    {
        public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();

        /// <summary>A left click on an active, interactable button invokes onClick, as in Unity.</summary>
        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData != null && eventData.button != PointerEventData.InputButton.Left) return;
            if (!IsActive() || !IsInteractable()) return;
            onClick.Invoke();
        }
    }

    public class Toggle : Selectable, IPointerClickHandler
    {
        public class ToggleEvent : UnityEvent<bool> { }
        bool on;
        ToggleGroup grp;
        public ToggleEvent onValueChanged { get; set; } = new ToggleEvent();
        public bool isOn { get => on; set => Set(value, true); }
        public void SetIsOnWithoutNotify(bool value) => Set(value, false);

        void Set(bool value, bool notify)
        {
            if (on == value) return;
            // In a group that allows no empty state, the only toggle on stays on.
            if (!value && grp && !grp.allowSwitchOff && !grp.AnyOtherOn(this)) return;
            on = value;
            if (on && grp) grp.NotifyToggleOn(this, notify);
            if (notify) onValueChanged.Invoke(on);
        }

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData != null && eventData.button != PointerEventData.InputButton.Left) return;
            if (!IsActive() || !IsInteractable()) return;
            isOn = !isOn;
        }
    }

    public class ToggleGroup : UIBehaviour
    {
        readonly List<Toggle> toggles = new List<Toggle>();
        public bool allowSwitchOff { get; set; }
        internal bool AnyOtherOn(Toggle t) { foreach (var o in toggles) if (o != t && o && o.isOn) return true; return false; }
        public void NotifyToggleOn(Toggle t, bool sendCallback = true)
        {
            foreach (var o in toggles.ToArray())
                if (o != t && o && o.isOn)
                {
                    bool keep = allowSwitchOff; allowSwitchOff = true;
                    if (sendCallback) o.isOn = false; else o.SetIsOnWithoutNotify(false);
                    allowSwitchOff = keep;
                }
        }
    }

    /// <summary>Layout hints. Nothing lays out here; the values are kept for the code that reads them.</summary>
    public class LayoutElement : UIBehaviour
    {
        public bool ignoreLayout { get; set; }
    }
}
