// Stand-in for the game engine: the UI (canvas, graphics, selectables with their events, layout settings). No drawing
// and no layout pass: controls keep their values, and pointer events (see Events.cs) drive them as a user would.
using System;
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public sealed partial class Canvas : Behaviour
    {
        public RenderMode renderMode;
        public int sortingOrder;

        // The topmost canvas above this one, or this one.
        public Canvas rootCanvas
        {
            get
            {
                Canvas root = this;
                for (Transform t = transform.parent; t != null; t = t.parent)
                {
                    Canvas c = t.GetComponent<Canvas>();
                    if (c != null) root = c;
                }
                return root;
            }
        }
    }

    public sealed partial class CanvasGroup : Behaviour
    {
        public float alpha = 1f;
        public bool interactable = true;
        public bool ignoreParentGroups;
    }
}

namespace UnityEngine.UI
{
    public abstract partial class Graphic : UIBehaviour
    {
        private static Material s_default;
        public static Material defaultGraphicMaterial => s_default ?? (s_default = new Material((Shader)null) { name = "Default UI Material" });

        public Color color = Color.white;
        public bool raycastTarget = true;
        protected Material m_Material;

        public virtual Material material { get { return m_Material != null ? m_Material : defaultMaterial; } set { m_Material = value; } }
        public virtual Material defaultMaterial => defaultGraphicMaterial;
        public virtual Texture mainTexture => null;
        public RectTransform rectTransform => transform as RectTransform;
        public Canvas canvas => GetComponentInParent<Canvas>(true);
    }

    public abstract partial class MaskableGraphic : Graphic
    {
    }

    public partial class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }

        public Sprite sprite;
        public Sprite overrideSprite;
        public Type type;
        public bool preserveAspect;
        public bool fillCenter = true;
        public float pixelsPerUnitMultiplier = 1f;
        /// <summary>
        /// With no sprite this gives null, where Unity's Image falls back to its material's main
        /// texture or else a white texture.
        /// </summary>
        public override Texture mainTexture => (overrideSprite ?? sprite)?.texture;
    }

    public partial class RectMask2D : UIBehaviour { }

    public partial struct Navigation
    {
        [Flags]
        public enum Mode { None = 0, Horizontal = 1, Vertical = 2, Automatic = 3, Explicit = 4 }
        public Mode mode;
        public static Navigation defaultNavigation => new Navigation { mode = Mode.Automatic };
    }

    // A control the pointer and the pad can reach: interactable unless it or a canvas group above says no.
    public partial class Selectable : UIBehaviour, IPointerEnterHandler, IPointerExitHandler, ISelectHandler, IDeselectHandler
    {
        public enum Transition { None, ColorTint, SpriteSwap, Animation }

        private bool m_interactable = true;
        public Navigation navigation = Navigation.defaultNavigation;
        public Transition transition = Transition.ColorTint;
        public Graphic targetGraphic;
        [NonSerialized] private bool m_pointerInside, m_selected;

        public bool interactable
        {
            get { return m_interactable; }
            set
            {
                m_interactable = value;
                var es = EventSystem.current;
                if (!value && es != null && es.currentSelectedGameObject == gameObject) es.SetSelectedGameObject(null);
            }
        }
        public Image image { get { return targetGraphic as Image; } set { targetGraphic = value; } }

        public virtual bool IsInteractable()
        {
            if (!m_interactable) return false;
            for (Transform t = transform; t != null; t = t.parent)
            {
                CanvasGroup g = t.GetComponent<CanvasGroup>();
                if (g == null || !g.enabled) continue;
                if (!g.interactable) return false;
                if (g.ignoreParentGroups) break;
            }
            return true;
        }

        public virtual void Select()
        {
            var es = EventSystem.current;
            if (es == null || es.alreadySelecting) return;
            es.SetSelectedGameObject(gameObject);
        }

        /// <summary>
        /// Only a flag changes here; Unity's Selectable also moves to its highlighted or selected
        /// state and runs its transition (a color tint, sprite swap or animation) on targetGraphic.
        /// </summary>
        public virtual void OnPointerEnter(PointerEventData eventData) { m_pointerInside = true; }
        public virtual void OnPointerExit(PointerEventData eventData) { m_pointerInside = false; }
        public virtual void OnSelect(BaseEventData eventData) { m_selected = true; }
        public virtual void OnDeselect(BaseEventData eventData) { m_selected = false; }
    }

    public partial class Button : Selectable, IPointerClickHandler, ISubmitHandler
    {
        [Serializable] public partial class ButtonClickedEvent : UnityEvent { }

        public ButtonClickedEvent onClick = new ButtonClickedEvent();

        private void Press()
        {
            if (IsActive() && IsInteractable()) onClick.Invoke();
        }
        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left) Press();
        }
        public virtual void OnSubmit(BaseEventData eventData) { Press(); }
    }

    public partial class Toggle : Selectable, IPointerClickHandler, ISubmitHandler
    {
        [Serializable] public partial class ToggleEvent : UnityEvent<bool> { }

        public Graphic graphic;
        public ToggleEvent onValueChanged = new ToggleEvent();
        // Groups are not run: a toggle switches on its own.
        public ToggleGroup group;
        private bool m_isOn;

        public bool isOn { get { return m_isOn; } set { Set(value, true); } }
        public void SetIsOnWithoutNotify(bool value) { Set(value, false); }

        private void Set(bool value, bool notify)
        {
            if (m_isOn == value) return;
            m_isOn = value;
            // Unity's Toggle also fades graphic in or out to show the new state; this stub only
            // stores the value and sends the event.
            if (notify) onValueChanged.Invoke(m_isOn);
        }

        private void Flip() { if (IsActive() && IsInteractable()) isOn = !isOn; }
        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left) Flip();
        }
        public virtual void OnSubmit(BaseEventData eventData) { Flip(); }
    }

    public partial class ToggleGroup : UIBehaviour
    {
    }

    public partial class Slider : Selectable
    {
        [Serializable] public partial class SliderEvent : UnityEvent<float> { }

        /// <summary>
        /// Unlike Unity's Slider, this one handles no pointer-down, drag or move events, so only
        /// code changes its value, and fillRect and handleRect are never moved, where Unity
        /// repositions both on each change.
        /// </summary>
        public RectTransform fillRect, handleRect;
        public SliderEvent onValueChanged = new SliderEvent();
        private float m_min, m_max = 1f, m_value;
        private bool m_whole;

        /// <summary>
        /// In Unity a new bound, or turning wholeNumbers on, that moves the value sends
        /// onValueChanged; here these setters reclamp the value without the event.
        /// </summary>
        public float minValue { get { return m_min; } set { m_min = value; Set(m_value, false); } }
        public float maxValue { get { return m_max; } set { m_max = value; Set(m_value, false); } }
        public bool wholeNumbers { get { return m_whole; } set { m_whole = value; Set(m_value, false); } }
        public float value { get { return m_whole ? Mathf.Round(m_value) : m_value; } set { Set(value, true); } }
        public void SetValueWithoutNotify(float input) { Set(input, false); }

        // Clamped to the range and rounded for whole numbers; the event only on a change.
        private void Set(float input, bool notify)
        {
            float v = Mathf.Clamp(input, m_min, m_max);
            if (m_whole) v = Mathf.Round(v);
            if (m_value == v) return;
            m_value = v;
            if (notify) onValueChanged.Invoke(v);
        }
    }

    public partial class ContentSizeFitter : UIBehaviour
    {
    }

    public partial class LayoutElement : UIBehaviour
    {
    }
}
