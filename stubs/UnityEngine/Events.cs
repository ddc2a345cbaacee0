// Stand-in for the game engine: UnityEvent with runtime listeners, and the event system's selection and pointer events.
//
// HOST-ONLY use: a host clicks or hovers a control as the pointer would through
// ExecuteEvents.ExecuteHierarchy(go, new PointerEventData(EventSystem.current), ExecuteEvents.pointerClickHandler)
// (pointerEnterHandler, pointerExitHandler, submitHandler, cancelHandler likewise). EventSystem.current is the first
// enabled EventSystem component: the host adds one to an object of its scene.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public delegate void UnityAction<T0>(T0 arg0);

    // A copy (Instantiate) keeps the listeners the original had.
    [Serializable]
    public abstract partial class UnityEventBase
    {
        [NonSerialized] internal List<Delegate> m_calls = new List<Delegate>();

        internal UnityEventBase CloneEvent()
        {
            var e = (UnityEventBase)Activator.CreateInstance(GetType(), true);
            // Only the listeners added through AddListener are copied here; Unity does not
            // serialize those runtime listeners, so its copies start without them.
            e.m_calls = new List<Delegate>(m_calls);
            return e;
        }
        protected void Add(Delegate d) { if (d != null) m_calls.Add(d); }
        protected void Remove(Delegate d) { m_calls.Remove(d); }
        protected Delegate[] Calls() => m_calls.ToArray();
    }

    [Serializable]
    public partial class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) { Add(call); }
        public void RemoveListener(UnityAction call) { Remove(call); }
        public void Invoke() { foreach (Delegate d in Calls()) ((UnityAction)d)(); }
    }

    [Serializable]
    public partial class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) { Add(call); }
        public void RemoveListener(UnityAction<T0> call) { Remove(call); }
        public void Invoke(T0 arg0) { foreach (Delegate d in Calls()) ((UnityAction<T0>)d)(arg0); }
    }
}

namespace UnityEngine.EventSystems
{
    public interface IEventSystemHandler { }
    public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData eventData); }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
    public interface ISelectHandler : IEventSystemHandler { void OnSelect(BaseEventData eventData); }
    public interface IDeselectHandler : IEventSystemHandler { void OnDeselect(BaseEventData eventData); }
    public interface ISubmitHandler : IEventSystemHandler { void OnSubmit(BaseEventData eventData); }
    public interface ICancelHandler : IEventSystemHandler { void OnCancel(BaseEventData eventData); }

    public partial class BaseEventData
    {
        public BaseEventData(EventSystem eventSystem) { this.eventSystem = eventSystem; }
        public EventSystem eventSystem { get; private set; }
        public GameObject selectedObject
        {
            get { return eventSystem != null ? eventSystem.currentSelectedGameObject : null; }
            set { if (eventSystem != null) eventSystem.SetSelectedGameObject(value, this); }
        }
    }

    public partial class PointerEventData : BaseEventData
    {
        public enum InputButton { Left, Right, Middle }
        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }
        public InputButton button;
        public Vector2 position, scrollDelta;
        public int clickCount = 1;
        public GameObject pointerEnter, pointerPress;
    }

    public static partial class ExecuteEvents
    {
        public delegate void EventFunction<T1>(T1 handler, BaseEventData eventData);

        public static EventFunction<IPointerEnterHandler> pointerEnterHandler => (h, d) => h.OnPointerEnter((PointerEventData)d);
        public static EventFunction<IPointerExitHandler> pointerExitHandler => (h, d) => h.OnPointerExit((PointerEventData)d);
        public static EventFunction<IPointerClickHandler> pointerClickHandler => (h, d) => h.OnPointerClick((PointerEventData)d);
        public static EventFunction<ISelectHandler> selectHandler => (h, d) => h.OnSelect(d);
        public static EventFunction<IDeselectHandler> deselectHandler => (h, d) => h.OnDeselect(d);
        public static EventFunction<ISubmitHandler> submitHandler => (h, d) => h.OnSubmit(d);
        public static EventFunction<ICancelHandler> cancelHandler => (h, d) => h.OnCancel(d);

        // Every enabled handler on the object receives the event.
        public static bool Execute<T>(GameObject target, BaseEventData data, EventFunction<T> functor) where T : IEventSystemHandler
        {
            if (target == null || !target.activeInHierarchy) return false;
            bool any = false;
            foreach (Component c in target.GetComponents<Component>())
            {
                if (!(c is T h) || (c is Behaviour b && !b.isActiveAndEnabled)) continue;
                // An exception from a handler goes up to the caller here, while Unity catches it,
                // logs it and goes on to the next handler.
                functor(h, data);
                any = true;
            }
            return any;
        }

        // The first object from the target upwards that handles the event gets it.
        public static GameObject ExecuteHierarchy<T>(GameObject root, BaseEventData data, EventFunction<T> functor) where T : IEventSystemHandler
        {
            for (Transform t = root != null ? root.transform : null; t != null; t = t.parent)
            {
                if (Execute(t.gameObject, data, functor)) return t.gameObject;
            }
            return null;
        }
    }

    public partial class UIBehaviour : MonoBehaviour
    {
        public virtual bool IsActive() => isActiveAndEnabled;
    }

    // The first enabled event system is the current one, as in the engine.
    public partial class EventSystem : UIBehaviour
    {
        private static readonly List<EventSystem> s_systems = new List<EventSystem>();
        [NonSerialized] private GameObject m_selected;

        public static EventSystem current
        {
            get { return s_systems.Count > 0 ? s_systems[0] : null; }
            set { if (value != null) { s_systems.Remove(value); s_systems.Insert(0, value); } }
        }
        public GameObject currentSelectedGameObject => m_selected != null ? m_selected : null;
        public bool alreadySelecting { get; private set; }

        public void SetSelectedGameObject(GameObject selected) { SetSelectedGameObject(selected, new BaseEventData(this)); }
        public void SetSelectedGameObject(GameObject selected, BaseEventData data)
        {
            // A call made during another selection is dropped silently in this stub, unlike Unity,
            // which also logs an error naming the object.
            if (alreadySelecting || selected == m_selected) return;
            alreadySelecting = true;
            try
            {
                ExecuteEvents.Execute(m_selected, data, ExecuteEvents.deselectHandler);
                m_selected = selected;
                ExecuteEvents.Execute(m_selected, data, ExecuteEvents.selectHandler);
            }
            finally
            {
                alreadySelecting = false;
            }
        }
        /// <summary>
        /// Always false in this stub, whatever the pointer position; Unity raycasts to report
        /// whether the pointer is over an object of the event system.
        /// </summary>
        public bool IsPointerOverGameObject() => false;
        public bool IsPointerOverGameObject(int pointerId) => false;
        internal override void OnEngineEnable() { if (!s_systems.Contains(this)) s_systems.Add(this); }
        internal override void OnEngineDisable() { s_systems.Remove(this); base.OnEngineDisable(); }
    }
}
