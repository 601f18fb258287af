// Stand-in for the engine's UnityEngine.EventSystems (see README.md): selection, event data, handlers and UIBehaviour.
using System;
using System.Collections.Generic;

namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour
    {
        protected virtual void Awake() { }
        protected virtual void OnEnable() { }
        protected virtual void Start() { }
        protected virtual void OnDisable() { }
        protected virtual void OnDestroy() { }
        protected virtual void OnRectTransformDimensionsChange() { }

        public virtual bool IsActive()
        {
            return isActiveAndEnabled;
        }
    }

    public class EventSystem : UIBehaviour
    {
        static readonly List<EventSystem> s_Systems = new List<EventSystem>();
        GameObject currentSelected;
        bool selectionGuard;

        public static EventSystem current
        {
            get { return s_Systems.Count > 0 ? s_Systems[0] : null; }
        }

        public GameObject currentSelectedGameObject
        {
            get { return currentSelected; }
        }

        public bool alreadySelecting
        {
            get { return selectionGuard; }
        }

        protected override void OnEnable()
        {
            s_Systems.Add(this);
        }

        protected override void OnDisable()
        {
            s_Systems.Remove(this);
        }

        public void SetSelectedGameObject(GameObject selected)
        {
            if (selectionGuard)
            {
                Debug.LogError("Attempting to select " + selected + " while already selecting an object.");
                return;
            }
            if (selected == currentSelected)
            {
                return;
            }
            selectionGuard = true;
            var data = new BaseEventData(this);
            try
            {
                ExecuteEvents.Execute(currentSelected, data, ExecuteEvents.deselectHandler);
                currentSelected = selected;
                ExecuteEvents.Execute(currentSelected, data, ExecuteEvents.selectHandler);
            }
            finally
            {
                selectionGuard = false;
            }
        }

        // The stand-in draws no UI, so the pointer is never over it.
        public bool IsPointerOverGameObject()
        {
            return false;
        }

        // The graphics of enabled canvases whose rects hold the point, the last drawn (latest in the hierarchy) first.
        public void RaycastAll(PointerEventData eventData, List<RaycastResult> raycastResults)
        {
            raycastResults.Clear();
            var drawn = new List<UI.Graphic>();
            foreach (var go in Engine.s_Objects.ToArray())
                if (go && go.transform.parent == null && go.activeInHierarchy) drawn.AddRange(go.GetComponentsInChildren<UI.Graphic>());
            for (int i = drawn.Count - 1; i >= 0; i--)
            {
                var canvas = drawn[i].GetComponentInParent<Canvas>();
                var rect = drawn[i].transform as RectTransform;
                if ((canvas == null || canvas.enabled) && rect != null && RectTransformUtility.RectangleContainsScreenPoint(rect, eventData.position))
                    raycastResults.Add(new RaycastResult { gameObject = drawn[i].gameObject });
            }
        }
    }

    /// <summary>
    /// Unlike Unity's, this event data has no used flag or Use(), so a handler cannot mark the
    /// event as consumed.
    /// </summary>
    public class BaseEventData
    {
        protected readonly EventSystem m_EventSystem;

        public BaseEventData(EventSystem eventSystem)
        {
            m_EventSystem = eventSystem;
        }
    }

    /// <summary>
    /// Only position, delta and button are carried here; Unity's pointer data also holds the press
    /// position, click count, the pressed and hovered objects and more.
    /// </summary>
    public class PointerEventData : BaseEventData
    {
        public enum InputButton
        {
            Left = 0,
            Right = 1,
            Middle = 2
        }

        public PointerEventData(EventSystem eventSystem) : base(eventSystem)
        {
        }

        public Vector2 position { get; set; }
        public Vector2 delta { get; set; }
        public InputButton button { get; set; }
    }

    public struct RaycastResult
    {
        public GameObject gameObject { get; set; }
    }

    public interface IEventSystemHandler { }
    public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData eventData); }
    public interface IPointerDownHandler : IEventSystemHandler { void OnPointerDown(PointerEventData eventData); }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
    public interface IBeginDragHandler : IEventSystemHandler { void OnBeginDrag(PointerEventData eventData); }
    public interface IDragHandler : IEventSystemHandler { void OnDrag(PointerEventData eventData); }
    public interface IEndDragHandler : IEventSystemHandler { void OnEndDrag(PointerEventData eventData); }
    public interface ISelectHandler : IEventSystemHandler { void OnSelect(BaseEventData eventData); }
    public interface IDeselectHandler : IEventSystemHandler { void OnDeselect(BaseEventData eventData); }

    public static class ExecuteEvents
    {
        public delegate void EventFunction<T1>(T1 handler, BaseEventData eventData);

        static readonly EventFunction<IPointerEnterHandler> s_PointerEnter = (h, d) => h.OnPointerEnter((PointerEventData)d);
        static readonly EventFunction<IPointerExitHandler> s_PointerExit = (h, d) => h.OnPointerExit((PointerEventData)d);
        static readonly EventFunction<IPointerDownHandler> s_PointerDown = (h, d) => h.OnPointerDown((PointerEventData)d);
        static readonly EventFunction<IPointerClickHandler> s_PointerClick = (h, d) => h.OnPointerClick((PointerEventData)d);
        static readonly EventFunction<ISelectHandler> s_Select = (h, d) => h.OnSelect(d);
        static readonly EventFunction<IDeselectHandler> s_Deselect = (h, d) => h.OnDeselect(d);

        public static EventFunction<IPointerEnterHandler> pointerEnterHandler { get { return s_PointerEnter; } }
        public static EventFunction<IPointerExitHandler> pointerExitHandler { get { return s_PointerExit; } }
        public static EventFunction<IPointerDownHandler> pointerDownHandler { get { return s_PointerDown; } }
        public static EventFunction<IPointerClickHandler> pointerClickHandler { get { return s_PointerClick; } }
        public static EventFunction<ISelectHandler> selectHandler { get { return s_Select; } }
        public static EventFunction<IDeselectHandler> deselectHandler { get { return s_Deselect; } }

        // Calls the handler on every component of target implementing T (behaviours only when active and enabled);
        // a handler's exception is logged and the others still run, as in the engine.
        public static bool Execute<T>(GameObject target, BaseEventData eventData, EventFunction<T> functor)
            where T : IEventSystemHandler
        {
            if (target == null)
            {
                return false;
            }
            var handlers = new List<T>();
            foreach (Component c in target.GetComponents<Component>())
            {
                var b = c as Behaviour;
                if (c is T && (b == null || b.isActiveAndEnabled))
                {
                    handlers.Add((T)(object)c);
                }
            }
            foreach (T h in handlers)
            {
                try
                {
                    functor(h, eventData);
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
            return handlers.Count > 0;
        }
    }
}
