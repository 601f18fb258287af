// Stand-in for the engine's input and attributes (see README.md): keys and the pointer are fed by the host.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127, UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt, RightCommand, LeftCommand,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6
    }

    public static class Input
    {
        static readonly HashSet<KeyCode> s_Held = new HashSet<KeyCode>(), s_Down = new HashSet<KeyCode>(), s_Up = new HashSet<KeyCode>();
        static readonly List<KeyCode> s_ReleaseNext = new List<KeyCode>();
        static Vector3 s_Mouse, s_LastMouse;
        static float s_Scroll;

        public static Vector3 mousePosition { get { return s_Mouse; } }
        public static bool anyKey { get { return s_Held.Count > 0; } }
        public static bool anyKeyDown { get { return s_Down.Count > 0; } }
        public static bool GetKey(KeyCode key) { return s_Held.Contains(key); }
        public static bool GetKeyDown(KeyCode key) { return s_Down.Contains(key); }
        public static bool GetKeyUp(KeyCode key) { return s_Up.Contains(key); }
        public static bool GetMouseButton(int button) { return GetKey(KeyCode.Mouse0 + button); }
        public static bool GetMouseButtonDown(int button) { return GetKeyDown(KeyCode.Mouse0 + button); }
        public static bool GetMouseButtonUp(int button) { return GetKeyUp(KeyCode.Mouse0 + button); }
        public static float GetAxis(string axisName)
        {
            switch (axisName)
            {
                case "Mouse X": return (s_Mouse.x - s_LastMouse.x) * 0.1f;
                case "Mouse Y": return (s_Mouse.y - s_LastMouse.y) * 0.1f;
                case "Mouse ScrollWheel": return s_Scroll;
                // Any axis but these three reads 0 in this stub, Horizontal and Vertical included;
                // Unity drives its configured axes from keys and throws ArgumentException for a
                // name that is not set up.
                default: return 0f;
            }
        }

        // The host's side.
        /// <summary>Presses a key (or mouse button) and holds it until Release.</summary>
        public static void Press(KeyCode key) { if (s_Held.Add(key)) s_Down.Add(key); }
        public static void Release(KeyCode key) { if (s_Held.Remove(key)) s_Up.Add(key); }
        /// <summary>A key pressed for one frame.</summary>
        public static void Tap(KeyCode key) { Press(key); s_ReleaseNext.Add(key); }
        public static void MoveMouse(Vector3 position) { s_Mouse = position; }
        public static void Scroll(float amount) { s_Scroll = amount; }
        internal static void EndFrame()
        {
            s_Down.Clear(); s_Up.Clear();
            s_LastMouse = s_Mouse; s_Scroll = 0f;
            foreach (var k in s_ReleaseNext) Release(k);
            s_ReleaseNext.Clear();
        }
    }

    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public sealed class HideInInspector : Attribute { }
    public abstract class PropertyAttribute : Attribute { }
    /// <summary>
    /// Header, Space, Range and Tooltip drop their arguments here; Unity keeps them in public
    /// fields (header, height, min and max, tooltip).
    /// </summary>
    public sealed class HeaderAttribute : PropertyAttribute { public HeaderAttribute(string header) { } }
    public sealed class SpaceAttribute : PropertyAttribute { public SpaceAttribute() { } public SpaceAttribute(float height) { } }
    public sealed class RangeAttribute : PropertyAttribute { public RangeAttribute(float min, float max) { } }
    public sealed class TooltipAttribute : PropertyAttribute { public TooltipAttribute(string tooltip) { } }
    public sealed class AddComponentMenu : Attribute { public AddComponentMenu(string menuName) { } public AddComponentMenu(string menuName, int order) { } }
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        internal readonly Type m_Type0, m_Type1;
        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
        public RequireComponent(Type requiredComponent, Type requiredComponent2) { m_Type0 = requiredComponent; m_Type1 = requiredComponent2; }
    }
}
