// Stand-in for the engine's UnityEngine.UI widgets and canvas types (see README.md): state holders that fire their events.
using System;
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    /// <summary>
    /// This stub's Canvas has no members, unlike Unity's Canvas, which carries render mode,
    /// sorting, scale factor and pixel settings.
    /// </summary>
    public sealed class Canvas : Behaviour
    {
    }

    public sealed class CanvasGroup : Behaviour
    {
        [field: SerializeField] public float alpha { get; set; } = 1f;
        [field: SerializeField] public bool interactable { get; set; } = true;
        [field: SerializeField] public bool blocksRaycasts { get; set; } = true;
    }

    public static class RectTransformUtility
    {
        // Every caller passes a null camera (screen-space overlay canvas): there the world point is the screen point.
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint)
        {
            return new Vector2(worldPoint.x, worldPoint.y);
        }

        /// <summary>
        /// This stub tests the axis-aligned box around the four world corners, so a rotated rect
        /// also contains points in that box's empty corners. Unity maps the point into the rect's
        /// local space and tests the rect itself.
        /// </summary>
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint)
        {
            var corners = new Vector3[4];
            rect.GetWorldCorners(corners);
            float xMin = float.MaxValue, xMax = float.MinValue, yMin = float.MaxValue, yMax = float.MinValue;
            foreach (Vector3 c in corners)
            {
                xMin = Mathf.Min(xMin, c.x);
                xMax = Mathf.Max(xMax, c.x);
                yMin = Mathf.Min(yMin, c.y);
                yMax = Mathf.Max(yMax, c.y);
            }
            return screenPoint.x >= xMin && screenPoint.x <= xMax && screenPoint.y >= yMin && screenPoint.y <= yMax;
        }
    }
}

namespace UnityEngine.UI
{
    public interface ILayoutController
    {
        void SetLayoutHorizontal();
        void SetLayoutVertical();
    }

    public abstract class Graphic : UIBehaviour
    {
        static Material s_DefaultMaterial;
        [SerializeField] protected Material m_Material;
        [SerializeField] Color m_Color = Color.white;
        Color fadeColor = Color.white; // the cross-fade tint, kept apart from color as on the engine's CanvasRenderer

        public virtual Color color
        {
            get { return m_Color; }
            set { m_Color = value; }
        }

        public virtual Material defaultMaterial
        {
            get
            {
                if (s_DefaultMaterial == null)
                {
                    s_DefaultMaterial = new Material(Shader.Find("UI/Default"));
                }
                return s_DefaultMaterial;
            }
        }

        public virtual Material material
        {
            get { return m_Material != null ? m_Material : defaultMaterial; }
            set { m_Material = value; }
        }

        public RectTransform rectTransform
        {
            get { return transform as RectTransform; }
        }

        // Fades land at once: there are no frames to tween over.
        public virtual void CrossFadeColor(Color targetColor, float duration, bool ignoreTimeScale, bool useAlpha)
        {
            if (!useAlpha)
            {
                targetColor.a = fadeColor.a;
            }
            fadeColor = targetColor;
        }

        public virtual void CrossFadeAlpha(float alpha, float duration, bool ignoreTimeScale)
        {
            fadeColor.a = alpha;
        }
    }

    public abstract class MaskableGraphic : Graphic
    {
    }

    public class Image : MaskableGraphic
    {
        [SerializeField] Sprite m_Sprite;
        [SerializeField] float m_FillAmount = 1f;
        [field: SerializeField] public bool fillClockwise { get; set; } = true;

        public Sprite sprite
        {
            get { return m_Sprite; }
            set { m_Sprite = value; }
        }

        public float fillAmount
        {
            get { return m_FillAmount; }
            set { m_FillAmount = Mathf.Clamp01(value); }
        }
    }

    public class Text : MaskableGraphic
    {
        [SerializeField] protected string m_Text = "";

        public virtual string text
        {
            get { return m_Text; }
            set { m_Text = value ?? ""; }
        }
    }

    [Serializable]
    public struct ColorBlock
    {
        public Color normalColor;
        public Color highlightedColor;
        public Color pressedColor;
        public Color disabledColor;
        public float colorMultiplier;
        public float fadeDuration;

        public static ColorBlock defaultColorBlock
        {
            get
            {
                return new ColorBlock
                {
                    normalColor = new Color(1f, 1f, 1f, 1f),
                    highlightedColor = new Color(0.9607843f, 0.9607843f, 0.9607843f, 1f),
                    pressedColor = new Color(0.78431374f, 0.78431374f, 0.78431374f, 1f),
                    disabledColor = new Color(0.78431374f, 0.78431374f, 0.78431374f, 0.5f),
                    colorMultiplier = 1f,
                    fadeDuration = 0.1f
                };
            }
        }
    }

    [Serializable]
    public struct Navigation
    {
        [Flags]
        public enum Mode
        {
            None = 0,
            Horizontal = 1,
            Vertical = 2,
            Automatic = 3,
            Explicit = 4
        }

        public Mode mode;

        public static Navigation defaultNavigation
        {
            get { return new Navigation { mode = Mode.Automatic }; }
        }
    }

    public class Selectable : UIBehaviour, IPointerDownHandler, IPointerEnterHandler, IPointerExitHandler, ISelectHandler, IDeselectHandler
    {
        public enum Transition
        {
            None,
            ColorTint,
            SpriteSwap,
            Animation
        }

        protected enum SelectionState
        {
            Normal,
            Highlighted,
            Pressed,
            Disabled
        }

        [SerializeField] Navigation m_Navigation = Navigation.defaultNavigation;
        [SerializeField] Transition m_Transition = Transition.ColorTint;
        [SerializeField] ColorBlock m_Colors = ColorBlock.defaultColorBlock;
        [SerializeField] bool m_Interactable = true;
        [SerializeField] Graphic m_TargetGraphic;
        bool pointerInside, pointerDown, hasSelection; // runtime state: not copied

        public Navigation navigation
        {
            get { return m_Navigation; }
            set { m_Navigation = value; }
        }

        public Transition transition
        {
            get { return m_Transition; }
            set { m_Transition = value; Transit(false); }
        }

        public ColorBlock colors
        {
            get { return m_Colors; }
            set { m_Colors = value; Transit(false); }
        }

        public Graphic targetGraphic
        {
            get { return m_TargetGraphic; }
            set { m_TargetGraphic = value; Transit(false); }
        }

        public bool interactable
        {
            get { return m_Interactable; }
            set
            {
                if (m_Interactable == value)
                {
                    return;
                }
                m_Interactable = value;
                EventSystem es = EventSystem.current;
                if (!value && es != null && es.currentSelectedGameObject == gameObject)
                {
                    es.SetSelectedGameObject(null);
                }
                Transit(false);
            }
        }

        // Not interactable when it or a CanvasGroup above it says so.
        public virtual bool IsInteractable()
        {
            if (!m_Interactable)
            {
                return false;
            }
            // This walk never stops at a CanvasGroup with ignoreParentGroups set, so any
            // non-interactable group above can disable the control. Unity's Selectable stops at
            // such a group.
            for (Transform t = transform; t != null; t = t.parent)
            {
                CanvasGroup g = t.GetComponent<CanvasGroup>();
                if (g != null && g.enabled && !g.interactable)
                {
                    return false;
                }
            }
            return true;
        }

        SelectionState currentSelectionState
        {
            get
            {
                if (!IsInteractable())
                {
                    return SelectionState.Disabled;
                }
                if (pointerDown)
                {
                    return SelectionState.Pressed;
                }
                return hasSelection || pointerInside ? SelectionState.Highlighted : SelectionState.Normal;
            }
        }

        void Transit(bool instant)
        {
            DoStateTransition(currentSelectionState, instant);
        }

        void Evaluate()
        {
            if (IsActive())
            {
                Transit(false);
            }
        }

        protected override void Awake()
        {
            if (m_TargetGraphic == null)
            {
                m_TargetGraphic = GetComponent<Graphic>();
            }
        }

        protected override void OnEnable()
        {
            EventSystem es = EventSystem.current;
            hasSelection = es != null && es.currentSelectedGameObject == gameObject;
            pointerDown = false;
            Transit(true);
        }

        protected override void OnDisable()
        {
            pointerInside = pointerDown = hasSelection = false;
            if (m_Transition == Transition.ColorTint && m_TargetGraphic != null)
            {
                m_TargetGraphic.CrossFadeColor(Color.white, 0f, true, true);
            }
        }

        protected virtual void DoStateTransition(SelectionState state, bool instant)
        {
            // This stub handles only ColorTint; SpriteSwap and Animation change nothing. Unity
            // swaps the target Image's sprite or fires Animator triggers for those modes.
            if (!gameObject.activeInHierarchy || m_Transition != Transition.ColorTint || m_TargetGraphic == null)
            {
                return;
            }
            Color tint = state == SelectionState.Highlighted ? m_Colors.highlightedColor
                : state == SelectionState.Pressed ? m_Colors.pressedColor
                : state == SelectionState.Disabled ? m_Colors.disabledColor : m_Colors.normalColor;
            m_TargetGraphic.CrossFadeColor(tint * m_Colors.colorMultiplier, instant ? 0f : m_Colors.fadeDuration, true, true);
        }

        public virtual void Select()
        {
            EventSystem es = EventSystem.current;
            if (es != null && !es.alreadySelecting)
            {
                es.SetSelectedGameObject(gameObject);
            }
        }

        public virtual void OnSelect(BaseEventData eventData)
        {
            hasSelection = true;
            Evaluate();
        }

        public virtual void OnDeselect(BaseEventData eventData)
        {
            hasSelection = false;
            Evaluate();
        }

        /// <summary>
        /// No pointer-up handler exists in this stub, so pointerDown stays true and the tint stays
        /// Pressed until OnEnable runs again. Unity's Selectable clears it on pointer up.
        /// </summary>
        public virtual void OnPointerDown(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left)
            {
                return;
            }
            EventSystem es = EventSystem.current;
            if (IsInteractable() && m_Navigation.mode != Navigation.Mode.None && es != null)
            {
                es.SetSelectedGameObject(gameObject);
            }
            pointerDown = true;
            Evaluate();
        }

        public virtual void OnPointerEnter(PointerEventData eventData)
        {
            pointerInside = true;
            Evaluate();
        }

        public virtual void OnPointerExit(PointerEventData eventData)
        {
            pointerInside = false;
            Evaluate();
        }
    }

    public class Button : Selectable, IPointerClickHandler
    {
        [Serializable]
        public class ButtonClickedEvent : UnityEvent
        {
        }

        [SerializeField] ButtonClickedEvent m_OnClick = new ButtonClickedEvent();

        public ButtonClickedEvent onClick
        {
            get { return m_OnClick; }
            set { m_OnClick = value; }
        }

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left && IsActive() && IsInteractable())
            {
                m_OnClick.Invoke();
            }
        }
    }

    public class Toggle : Selectable, IPointerClickHandler
    {
        [Serializable]
        public class ToggleEvent : UnityEvent<bool>
        {
        }

        [SerializeField] ToggleGroup m_Group;
        [SerializeField] bool m_IsOn;
        public ToggleEvent onValueChanged = new ToggleEvent();

        // As in the engine, joining a group does not switch the others off; turning this one on does.
        public ToggleGroup group
        {
            get { return m_Group; }
            set
            {
                if (m_Group != null)
                {
                    m_Group.UnregisterToggle(this);
                }
                m_Group = value;
                if (value != null && IsActive())
                {
                    value.RegisterToggle(this);
                }
            }
        }

        public bool isOn
        {
            get { return m_IsOn; }
            set
            {
                if (m_IsOn == value)
                {
                    return;
                }
                m_IsOn = value;
                // This stub checks only that the toggle is active, not that its group is active
                // and enabled, which Unity also requires before enforcing the group.
                if (m_Group != null && IsActive() && (m_IsOn || (!m_Group.AnyTogglesOn() && !m_Group.allowSwitchOff)))
                {
                    m_IsOn = true;
                    m_Group.NotifyToggleOn(this);
                }
                onValueChanged.Invoke(m_IsOn);
            }
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            if (m_Group != null)
            {
                m_Group.RegisterToggle(this);
            }
        }

        protected override void OnDisable()
        {
            if (m_Group != null)
            {
                m_Group.UnregisterToggle(this);
            }
            base.OnDisable();
        }

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left && IsActive() && IsInteractable())
            {
                isOn = !isOn;
            }
        }
    }

    public class ToggleGroup : UIBehaviour
    {
        [field: SerializeField] public bool allowSwitchOff { get; set; }
        readonly List<Toggle> m_Toggles = new List<Toggle>();

        internal void RegisterToggle(Toggle toggle)
        {
            if (!m_Toggles.Contains(toggle))
            {
                m_Toggles.Add(toggle);
            }
        }

        internal void UnregisterToggle(Toggle toggle)
        {
            m_Toggles.Remove(toggle);
        }

        internal bool AnyTogglesOn()
        {
            return m_Toggles.Exists(t => t.isOn);
        }

        /// <summary>
        /// This stub accepts a toggle that was never registered and still turns every registered
        /// toggle off. Unity's ToggleGroup throws an ArgumentException for a toggle that is not in
        /// the group.
        /// </summary>
        internal void NotifyToggleOn(Toggle toggle)
        {
            foreach (Toggle t in m_Toggles.ToArray())
            {
                if (t != toggle)
                {
                    t.isOn = false;
                }
            }
        }
    }

    public class Slider : Selectable
    {
        [Serializable]
        public class SliderEvent : UnityEvent<float>
        {
        }

        [SerializeField] float m_MinValue;
        [SerializeField] float m_MaxValue = 1f;
        [SerializeField] bool m_WholeNumbers;
        [SerializeField] float m_Value;
        [SerializeField] SliderEvent m_OnValueChanged = new SliderEvent();

        public float minValue
        {
            get { return m_MinValue; }
            set { if (m_MinValue != value) { m_MinValue = value; Set(m_Value); } }
        }

        public float maxValue
        {
            get { return m_MaxValue; }
            set { if (m_MaxValue != value) { m_MaxValue = value; Set(m_Value); } }
        }

        public bool wholeNumbers
        {
            get { return m_WholeNumbers; }
            set { if (m_WholeNumbers != value) { m_WholeNumbers = value; Set(m_Value); } }
        }

        public virtual float value
        {
            get { return m_WholeNumbers ? Mathf.Round(m_Value) : m_Value; }
            set { Set(value); }
        }

        public SliderEvent onValueChanged
        {
            get { return m_OnValueChanged; }
            set { m_OnValueChanged = value; }
        }

        void Set(float input)
        {
            float v = Mathf.Clamp(input, m_MinValue, m_MaxValue);
            if (m_WholeNumbers)
            {
                v = Mathf.Round(v);
            }
            if (m_Value == v)
            {
                return;
            }
            m_Value = v;
            m_OnValueChanged.Invoke(v);
        }
    }

    public class Scrollbar : Selectable
    {
    }

    public class ScrollRect : UIBehaviour, ILayoutController
    {
        [Serializable]
        public class ScrollRectEvent : UnityEvent<Vector2>
        {
        }

        [SerializeField] RectTransform m_Content;
        [SerializeField] Scrollbar m_VerticalScrollbar;
        [SerializeField] ScrollRectEvent m_OnValueChanged = new ScrollRectEvent();

        public RectTransform content
        {
            get { return m_Content; }
            set { m_Content = value; }
        }

        public Scrollbar verticalScrollbar
        {
            get { return m_VerticalScrollbar; }
            set { m_VerticalScrollbar = value; }
        }

        public ScrollRectEvent onValueChanged
        {
            get { return m_OnValueChanged; }
            set { m_OnValueChanged = value; }
        }

        // How much of the (top-anchored) content the view, this object's rect, does not show.
        float HiddenHeight
        {
            get { return m_Content.rect.height - ((RectTransform)transform).rect.height; }
        }

        // 1 shows the top of the content, 0 its bottom.
        public float verticalNormalizedPosition
        {
            get
            {
                float hidden = HiddenHeight, y = m_Content.anchoredPosition.y;
                if (hidden <= 0f)
                {
                    return y - m_Content.rect.height < -((RectTransform)transform).rect.height ? 1f : 0f;
                }
                return 1f - y / hidden;
            }
            set
            {
                Vector2 p = m_Content.anchoredPosition;
                float y = (1f - value) * HiddenHeight;
                if (Mathf.Abs(p.y - y) <= 0.01f)
                {
                    return;
                }
                m_Content.anchoredPosition = new Vector2(p.x, y);
                m_OnValueChanged.Invoke(new Vector2(0f, verticalNormalizedPosition));
            }
        }

        // The mouse wheel over the view scrolls its content a pixel a unit, within bounds (the engine's OnScroll).
        void Update()
        {
            float wheel = Input.GetAxis("Mouse ScrollWheel");
            if (wheel != 0f && m_Content != null && HiddenHeight > 0f && RectTransformUtility.RectangleContainsScreenPoint((RectTransform)transform, Input.mousePosition))
            {
                verticalNormalizedPosition = Mathf.Clamp01(verticalNormalizedPosition + wheel / HiddenHeight);
            }
        }

        // Bounds are read when needed, so there is nothing to lay out horizontally.
        public virtual void SetLayoutHorizontal()
        {
        }

        // The vertical bar is shown only while the content is taller than the view (auto-hide).
        public virtual void SetLayoutVertical()
        {
            if (m_VerticalScrollbar != null && m_Content != null)
            {
                m_VerticalScrollbar.gameObject.SetActive(HiddenHeight > 0.01f);
            }
        }
    }

    public class Dropdown : Selectable
    {
        [Serializable]
        public class OptionData
        {
            [SerializeField] string m_Text;

            public OptionData()
            {
            }

            public OptionData(string text)
            {
                m_Text = text;
            }

            public string text
            {
                get { return m_Text; }
                set { m_Text = value; }
            }
        }

        [Serializable]
        public class DropdownEvent : UnityEvent<int>
        {
        }

        [SerializeField] List<OptionData> m_Options = new List<OptionData>();
        [SerializeField] int m_Value;
        [SerializeField] DropdownEvent m_OnValueChanged = new DropdownEvent();

        public List<OptionData> options
        {
            get { return m_Options; }
            set { m_Options = value; }
        }

        public DropdownEvent onValueChanged
        {
            get { return m_OnValueChanged; }
            set { m_OnValueChanged = value; }
        }

        // As in the engine: a new value is clamped to the options and always announced.
        public int value
        {
            get { return m_Value; }
            set
            {
                if (value == m_Value || m_Options.Count == 0)
                {
                    return;
                }
                m_Value = Mathf.Clamp(value, 0, m_Options.Count - 1);
                m_OnValueChanged.Invoke(m_Value);
            }
        }

        public void AddOptions(List<OptionData> options)
        {
            m_Options.AddRange(options);
        }

        public void ClearOptions()
        {
            m_Options.Clear();
            m_Value = 0;
        }

        // The option list is never shown by the stand-in, so there is nothing to close.
        public void Hide()
        {
        }
    }

    public class InputField : Selectable, IPointerClickHandler
    {
        [Serializable]
        public class SubmitEvent : UnityEvent<string>
        {
        }

        [Serializable]
        public class OnChangeEvent : UnityEvent<string>
        {
        }

        [SerializeField] protected Text m_TextComponent;
        [SerializeField] protected string m_Text = "";
        [SerializeField] Color m_SelectionColor = new Color(0.65882355f, 0.80784315f, 1f, 0.7529412f);
        [SerializeField] SubmitEvent m_OnEndEdit = new SubmitEvent();
        [SerializeField] OnChangeEvent m_OnValueChanged = new OnChangeEvent();
        bool allowInput, activateNextUpdate;

        public string text
        {
            get { return m_Text; }
            set
            {
                // This stub applies no character limit, content validation or single-line
                // stripping of newlines and tabs. Unity's InputField filters and truncates the
                // text before storing it.
                value = value ?? "";
                if (m_Text == value)
                {
                    return;
                }
                m_Text = value;
                if (m_TextComponent != null)
                {
                    m_TextComponent.text = value;
                }
                m_OnValueChanged.Invoke(value);
            }
        }

        public Text textComponent
        {
            get { return m_TextComponent; }
            set { m_TextComponent = value; }
        }

        public Color selectionColor
        {
            get { return m_SelectionColor; }
            set { m_SelectionColor = value; }
        }

        public SubmitEvent onEndEdit
        {
            get { return m_OnEndEdit; }
            set { m_OnEndEdit = value; }
        }

        public OnChangeEvent onValueChanged
        {
            get { return m_OnValueChanged; }
            set { m_OnValueChanged = value; }
        }

        public bool isFocused
        {
            get { return allowInput; }
        }

        // As in the engine, the field takes the focus on the next update, not at once.
        public void ActivateInputField()
        {
            if (IsActive() && IsInteractable())
            {
                activateNextUpdate = true;
            }
        }

        /// <summary>
        /// Focus here only sets allowInput; no keystrokes are read, so the text changes only
        /// through the text property. Unity's LateUpdate processes typing, caret movement and
        /// submit keys.
        /// </summary>
        protected virtual void LateUpdate()
        {
            if (activateNextUpdate)
            {
                activateNextUpdate = false;
                allowInput = true;
            }
        }

        // Ending the edit announces the text, as Enter or leaving the field does in the engine.
        public void DeactivateInputField()
        {
            if (!allowInput)
            {
                return;
            }
            allowInput = false;
            m_OnEndEdit.Invoke(m_Text);
        }

        public override void OnSelect(BaseEventData eventData)
        {
            base.OnSelect(eventData);
            ActivateInputField();
        }

        public override void OnDeselect(BaseEventData eventData)
        {
            DeactivateInputField();
            base.OnDeselect(eventData);
        }

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left)
            {
                ActivateInputField();
            }
        }

        protected override void OnDisable()
        {
            DeactivateInputField();
            base.OnDisable();
        }
    }

    public abstract class LayoutGroup : UIBehaviour
    {
        [SerializeField] protected RectOffset m_Padding = new RectOffset();
        readonly List<RectTransform> m_RectChildren = new List<RectTransform>();

        public RectOffset padding
        {
            get { return m_Padding; }
            set { m_Padding = value; }
        }

        // The active children that the group lays out.
        protected List<RectTransform> rectChildren
        {
            get
            {
                m_RectChildren.Clear();
                for (int i = 0; i < transform.childCount; i++)
                {
                    var child = transform.GetChild(i) as RectTransform;
                    if (child != null && child.gameObject.activeInHierarchy)
                    {
                        m_RectChildren.Add(child);
                    }
                }
                return m_RectChildren;
            }
        }

        protected virtual void OnTransformChildrenChanged()
        {
        }

        // The layout pass that gathers the children: rectChildren gathers them on each read, so nothing is left to do.
        public virtual void CalculateLayoutInputHorizontal()
        {
        }
    }

    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        [SerializeField] protected float m_Spacing;

        public float spacing
        {
            get { return m_Spacing; }
            set { m_Spacing = value; }
        }
    }

    /// <summary>
    /// This stub positions no children, unlike Unity's VerticalLayoutGroup, which stacks them top
    /// to bottom using padding and spacing.
    /// </summary>
    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
    }

    public class LayoutElement : UIBehaviour
    {
        [field: SerializeField] public float minHeight { get; set; } = -1f;
    }

    public class CanvasScaler : UIBehaviour
    {
        [field: SerializeField] public float scaleFactor { get; set; } = 1f;
    }
}
