// The engine's part of a scene file and of the user's hands: fills the components' fields as a scene does, and
// carries out the input lines (call, set, click, key, mouse, down, up, scroll, frames, quit).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace Player
{
    public class Host
    {
        int framesToWait;
        string waitFor;
        bool seen;
        DateTime waitUntil;

        public Host() { Engine.Logged += (type, text) => { if (waitFor != null && text.Contains(waitFor)) seen = true; }; }

        public bool Waiting { get { return framesToWait > 0 || waitFor != null; } }

        /// <summary>One frame has passed: counts down `frames N`, or ends `wait TEXT` once seen (or after a minute).</summary>
        public void Tick()
        {
            if (framesToWait > 0) { framesToWait--; return; }
            if (!seen && DateTime.Now < waitUntil) return;
            if (!seen) Debug.LogWarning("Waited in vain for: " + waitFor);
            waitFor = null;
        }

        /// <summary>Carries out one input line, echoing it.</summary>
        public void Execute(string line)
        {
            line = line.Trim();
            if (line.Length == 0 || line.StartsWith("#")) return;
            Console.WriteLine("> " + line);
            var parts = line.Split(new[] { ' ' }, 2);
            string rest = parts.Length > 1 ? parts[1].Trim() : "";
            try
            {
                switch (parts[0])
                {
                    case "call": Call(rest); break;
                    case "set": Set(rest); break;
                    case "click": Click(rest); break;
                    case "show": Show(rest); break;
                    case "browse": NativeDialog.Answer(rest); break;
                    case "key":
                        var keyed = rest.Split(new[] { ' ' }, 2);
                        foreach (var k in keyed[0].Split('+')) Input.Tap((KeyCode)Enum.Parse(typeof(KeyCode), k, true));
                        if (keyed.Length > 1) Execute(keyed[1]); // a line carried out while the keys are down
                        break;
                    case "mouse": var xy = rest.Split(' '); Input.MoveMouse(new Vector3(Number(xy[0]), Number(xy[1]), 0f)); break;
                    case "down":
                        var pressed = KeyOf(rest);
                        if (pressed >= KeyCode.Mouse0 && pressed <= KeyCode.Mouse6) Press(Under(Input.mousePosition));
                        Input.Press(pressed);
                        break;
                    case "up": Input.Release(KeyOf(rest)); break;
                    case "scroll": Input.Scroll(Number(rest)); break;
                    case "frames": framesToWait = int.Parse(rest); break;
                    case "wait": waitFor = rest; seen = false; waitUntil = DateTime.Now.AddMinutes(1); break;
                    case "quit": Engine.Quit(); break;
                    default: Debug.LogError("Unknown input line: " + line); break;
                }
            }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
            catch (Exception e) { Debug.LogError(e.Message); }
        }

        static float Number(string s) { return float.Parse(s, CultureInfo.InvariantCulture); }

        /// <summary>A mouse button by number (none: the left one), or a key held by name.</summary>
        static KeyCode KeyOf(string s)
        {
            int n;
            if (s.Length == 0) return KeyCode.Mouse0;
            return int.TryParse(s, out n) ? KeyCode.Mouse0 + n : (KeyCode)Enum.Parse(typeof(KeyCode), s, true);
        }

        /// <summary>Runs lines and frames without a clock: what the tests use.</summary>
        public void Run(params string[] lines)
        {
            foreach (var l in lines)
            {
                Execute(l);
                do { Engine.Frame(); if (Waiting) Tick(); } while (Waiting);
            }
        }

        /// <summary>
        /// The scene's component of that type: the newest active one, else the newest. "Type#N" is the one at index N of
        /// that type's active components (oldest first), "Type#Name" the one on the object of that name (or path end).
        /// </summary>
        public static Component Find(string typeName)
        {
            string key = typeName.Contains("#") ? typeName.Substring(typeName.IndexOf('#') + 1) : null;
            if (key != null) typeName = typeName.Substring(0, typeName.IndexOf('#'));
            var all = Engine.FindAllComponents().Where(c => c.GetType().Name == typeName || c.GetType().FullName == typeName).ToList();
            int index;
            if (key != null && int.TryParse(key, out index)) all = all.Where(c => c.gameObject.activeInHierarchy).Skip(index).Take(1).ToList();
            else if (key != null) all = all.Where(c => PathOf(c.transform).EndsWith("/" + key)).ToList();
            var found = all.LastOrDefault(c => c.gameObject.activeInHierarchy) ?? all.LastOrDefault();
            if (found == null) throw new ArgumentException("No " + typeName + " in the scene");
            return found;
        }

        public static string PathOf(Transform t) { return t == null ? "" : PathOf(t.parent) + "/" + t.name; }

        static void Split(string target, out Component component, out string member)
        {
            int dot = target.LastIndexOf('.');
            component = Find(target.Substring(0, dot));
            member = target.Substring(dot + 1);
        }

        void Call(string rest)
        {
            var words = rest.Split(new[] { ' ' }, 2);
            // A data context held in the scene, or one within it (what its bound widgets set), "Type#Name" by its holder's
            // name; else the scene's component of that type.
            string type = words[0].Substring(0, words[0].LastIndexOf('.')), name = words[0].Substring(type.Length + 1);
            string holder = type.Contains("#") ? type.Substring(type.IndexOf('#') + 1) : null, bare = holder == null ? type : type.Remove(type.IndexOf('#'));
            object c = Engine.FindAllComponents().OfType<Slash.Unity.DataBind.Core.Presentation.ContextHolder>()
                .Where(h => h.Context != null && (holder == null || PathOf(h.transform).EndsWith("/" + holder)))
                .SelectMany(h => new[] { h.Context }.Concat(h.Context.GetType().GetProperties().Where(p => typeof(Slash.Unity.DataBind.Core.Data.Context).IsAssignableFrom(p.PropertyType)).Select(p => p.GetValue(h.Context, null))))
                .LastOrDefault(x => x != null && x.GetType().Name == bare) ?? Find(type);
            var methods = c.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public).Where(m => m.Name == name).ToList();
            int given = words.Length > 1 ? 1 : 0;
            // A button passes at most one argument; the method's other parameters take their defaults, and a pointer
            // handler's event data is the pointer's.
            Func<ParameterInfo, bool> pointer = p => typeof(BaseEventData).IsAssignableFrom(p.ParameterType);
            var method = methods.OrderBy(m => m.GetParameters().Length).FirstOrDefault(m =>
                m.GetParameters().Length >= given && m.GetParameters().Skip(given).All(p => p.IsOptional || pointer(p)));
            if (method == null) throw new ArgumentException("No public method " + name + " on " + c.GetType().Name);
            var args = method.GetParameters().Select((p, i) => i < given ? Convert(words[1], p.ParameterType)
                : pointer(p) ? new PointerEventData(EventSystem.current) { position = Input.mousePosition } : p.DefaultValue).ToArray();
            var result = method.Invoke(method.IsStatic ? null : c, args);
            if (result is IEnumerator && c is MonoBehaviour) ((MonoBehaviour)c).StartCoroutine((IEnumerator)result);
        }

        static object FieldValue(string target)
        {
            Component c; string name;
            Split(target, out c, out name);
            // A field of the component, else of another component on its object (the window it belongs to).
            foreach (var other in new[] { c }.Concat(c.GetComponents<Component>()))
            {
                var f = other.GetType().GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (f != null) return f.GetValue(other);
            }
            throw new ArgumentException("No field " + name + " on " + c.GetType().Name);
        }

        /// <summary>Typing into, toggling or choosing in the widget that the field holds, firing its events.</summary>
        void Set(string rest)
        {
            var words = rest.Split(new[] { ' ' }, 2);
            string value = words.Length > 1 ? words[1] : "";
            var widget = FieldValue(words[0]);
            // A field holding one widget a panel (e.g. LayerControls.OpacitySliderInput) means the one the user sees.
            if (widget is Array) widget = ((Array)widget).OfType<Component>().FirstOrDefault(x => x.gameObject.activeInHierarchy);
            // A field holding a widget's helper component (e.g. a DatabaseDropdown beside its Dropdown) means that widget.
            if (widget is Component && !(widget is Selectable)) widget = ((Component)widget).GetComponent<Selectable>() ?? widget;
            if (widget is InputField) { var f = (InputField)widget; f.text = value; f.onEndEdit.Invoke(value); }
            else if (widget is Toggle) ((Toggle)widget).isOn = bool.Parse(value);
            else if (widget is Slider) ((Slider)widget).value = float.Parse(value, CultureInfo.InvariantCulture);
            else if (widget is Dropdown)
            {
                var d = (Dropdown)widget;
                int index = d.options.FindIndex(o => o.text == value);
                d.value = index >= 0 ? index : int.Parse(value);
            }
            else throw new ArgumentException(words[0] + " holds no widget that takes a value");
        }

        void Click(string rest)
        {
            if (!rest.Contains("."))
            {
                // A click on the scene's object of that name (a menu item, a menu's title): what the pointer does there.
                var target = GameObject.Find(rest);
                if (target == null) throw new ArgumentException("No active " + rest + " in the scene");
                var data = new UnityEngine.EventSystems.PointerEventData(UnityEngine.EventSystems.EventSystem.current) { position = Input.mousePosition };
                Press(target);
                UnityEngine.EventSystems.ExecuteEvents.Execute(target, data, UnityEngine.EventSystems.ExecuteEvents.pointerDownHandler);
                UnityEngine.EventSystems.ExecuteEvents.Execute(target, data, UnityEngine.EventSystems.ExecuteEvents.pointerClickHandler);
                return;
            }
            var button = FieldValue(rest) as Button;
            if (button == null) throw new ArgumentException(rest + " holds no button");
            if (button.interactable) button.onClick.Invoke();
        }

        /// <summary>
        /// A pointer press on that object (null: on nothing): as the engine's event system does, it clears the selection
        /// unless the press lands on the selected object; a selectable pressed then selects itself.
        /// </summary>
        static void Press(GameObject over)
        {
            var es = EventSystem.current;
            var selectable = over != null ? over.GetComponentInParent<Selectable>() : null;
            if (es != null && (selectable != null ? selectable.gameObject : null) != es.currentSelectedGameObject) es.SetSelectedGameObject(null);
        }

        /// <summary>The topmost graphic under a screen point, as the engine's event system finds it.</summary>
        static GameObject Under(Vector2 point)
        {
            var hits = new List<RaycastResult>();
            if (EventSystem.current != null) EventSystem.current.RaycastAll(new PointerEventData(EventSystem.current) { position = point }, hits);
            return hits.Count > 0 ? hits[0].gameObject : null;
        }

        /// <summary>What the user sees of a window: the texts shown under the newest active component of that type.</summary>
        static void Show(string typeName)
        {
            var c = Find(typeName);
            var texts = c.GetComponentsInChildren<Text>().Select(t => t.text).Where(t => !string.IsNullOrEmpty(t));
            var cam = c.GetComponent<Camera>();
            if (cam != null) texts = texts.Concat(new[] { View(cam) });
            Console.WriteLine("[" + c.name + "] " + string.Join(" | ", texts.ToArray()));
        }

        /// <summary>What a camera shows: where it stands and looks, the part of the screen it fills, its background, the sky and the lights.</summary>
        static string View(Camera cam)
        {
            var r = cam.pixelRect;
            string background = cam.clearFlags == CameraClearFlags.Skybox && RenderSettings.skybox != null ? RenderSettings.skybox.name : "flat " + cam.backgroundColor;
            var lights = Object.FindObjectsOfType<Light>().Select(l => l.name + " " + l.intensity.ToString("0.##", CultureInfo.InvariantCulture) + " from " + l.transform.forward);
            return "at " + cam.transform.position + " facing " + cam.transform.forward + " on " + r.width + "x" + r.height + " showing " + background
                + (RenderSettings.customReflection != null ? " reflecting " + RenderSettings.customReflection.name : "") + " lit by " + string.Join(", ", lights.ToArray());
        }

        static object Convert(string s, Type t)
        {
            if (t == typeof(string)) return s;
            if (t.IsEnum) return Enum.Parse(t, s, true);
            if (t == typeof(bool)) return bool.Parse(s);
            return System.Convert.ChangeType(s, t, CultureInfo.InvariantCulture);
        }

        // ---- the scene file's part ------------------------------------------------------------------------------

        static readonly Assembly Project = Assembly.Load("Assembly-CSharp");

        /// <summary>Fields a scene entry leaves empty ("=Type.field:" with nothing listed): not filled.</summary>
        public static readonly HashSet<KeyValuePair<Component, FieldInfo>> LeftEmpty = new HashSet<KeyValuePair<Component, FieldInfo>>();

        /// <summary>
        /// Fills each component's null public and [SerializeField] fields as a scene file would: the scene's own
        /// object of that type or name where there is one, else a new child named after the field.
        /// </summary>
        public static void FillFields(IList<GameObject> sceneObjects)
        {
            var sceneLevel = Scenes.SceneLevel;
            var queue = new Queue<Component>(sceneObjects.SelectMany(g => g.GetComponentsInChildren<Component>(true)));
            var seen = new HashSet<Component>();
            while (queue.Count > 0)
            {
                var c = queue.Dequeue();
                if (!seen.Add(c) || c.GetType().Assembly != Project) continue;
                for (var t = c.GetType(); t != null && t.Assembly == Project; t = t.BaseType)
                    foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (f.IsInitOnly || f.IsNotSerialized || !(f.IsPublic || f.IsDefined(typeof(SerializeField), true))) continue;
                        if (f.GetValue(c) != null || LeftEmpty.Contains(new KeyValuePair<Component, FieldInfo>(c, f))) continue;
                        var v = Fill(c, f, sceneObjects, sceneLevel);
                        if (v == null) continue;
                        f.SetValue(c, v);
                        var made = v as Component ?? (v is GameObject ? ((GameObject)v).transform : null);
                        if (made != null) foreach (var cc in made.GetComponentsInChildren<Component>(true)) queue.Enqueue(cc);
                    }
            }
        }

        static object Fill(Component owner, FieldInfo f, IList<GameObject> sceneObjects, HashSet<string> sceneLevel)
        {
            var t = f.FieldType;
            if (t == typeof(string)) return "";
            // Missing art: skies are two blank cubes.
            if (t == typeof(Cubemap[])) return new[] { new Cubemap(4, TextureFormat.RGBA32, false) { name = f.Name + "0" }, new Cubemap(4, TextureFormat.RGBA32, false) { name = f.Name + "1" } };
            if (t.IsArray) return Array.CreateInstance(t.GetElementType(), 0);
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return Activator.CreateInstance(t);
            if (t == typeof(Shader)) return Shader.Find(f.Name);
            if (t == typeof(Material)) return new Material(Shader.Find(f.Name)) { name = f.Name };
            if (t == typeof(Sprite)) return Sprite.Create(Blank(), new Rect(0, 0, 4, 4), new Vector2(0.5f, 0.5f));
            if (t == typeof(RenderTexture)) return new RenderTexture(4, 4, 0) { name = f.Name };
            if (typeof(Texture).IsAssignableFrom(t) && t.IsAssignableFrom(typeof(Texture2D))) return Blank();
            if (t == typeof(Mesh)) return new Mesh { name = f.Name };
            if (t == typeof(TextAsset)) return Scenes.TextAssetNamed(f.Name);
            if (!typeof(Object).IsAssignableFrom(t))
                return t.IsClass && t.IsSerializable && t.GetConstructor(Type.EmptyTypes) != null ? Activator.CreateInstance(t) : null;

            // Only the scene's own (listed) objects are found by name, not the children made for other fields; a prefab's
            // listed insides only from within that prefab, the owner's own children first (a prefab by type not at all).
            var prefab = PrefabOf(owner.transform);
            Func<Transform, bool> visible = x => PrefabOf(x.parent) == null || PrefabOf(x.parent) == prefab;
            var named = sceneObjects.Where(g => g).Select(g => g.transform).Where(x => x.name == f.Name && visible(x))
                .OrderBy(x => x.IsChildOf(owner.transform) ? 0 : 1).FirstOrDefault();
            if (t == typeof(GameObject)) return named != null ? named.gameObject : Child(owner, f.Name, null);
            if (typeof(Transform).IsAssignableFrom(t))
                return named != null && t.IsInstanceOfType(named) ? named : Child(owner, f.Name, t == typeof(RectTransform) ? typeof(RectTransform) : null).transform;
            if (!typeof(Component).IsAssignableFrom(t)) return null;
            var concrete = Concrete(t);
            if (concrete == null) return null;
            if (named != null && named.GetComponent(t) != null) return named.GetComponent(t);
            if (!IsUi(t) && owner.GetComponent(t) != null) return owner.GetComponent(t);
            if (t.Assembly == Project || t == typeof(Camera))
            {
                var own = sceneObjects.SelectMany(g => g.GetComponentsInChildren<Component>(true)).FirstOrDefault(x => t.IsInstanceOfType(x) && (PrefabOf(x.transform) == null || PrefabOf(x.transform) == prefab));
                if (own != null || sceneLevel.Contains(t.Name)) return own;
            }
            return Widget(Child(owner, f.Name, concrete), concrete);
        }

        static Transform PrefabOf(Transform t) { return t == null || t.name.Contains("Prefab") ? t : PrefabOf(t.parent); }

        static Texture2D Blank() { return new Texture2D(4, 4); }

        static Type Concrete(Type t)
        {
            if (!t.IsAbstract) return t;
            if (t == typeof(Graphic)) return typeof(Image);
            return t.Assembly.GetTypes().FirstOrDefault(x => t.IsAssignableFrom(x) && !x.IsAbstract && !x.IsGenericType);
        }

        static bool IsUi(Type t) { return t != null && (t.Namespace == "UnityEngine.UI" || typeof(RectTransform) == t); }

        /// <summary>
        /// A new object for a field: a child of the field's owner; a template starts inactive; a prefab is kept
        /// active under an inactive holder, as a prefab lies outside the scene and its copies start active.
        /// </summary>
        static GameObject Child(Component owner, string name, Type component)
        {
            bool rect = IsUi(component) || owner.transform is RectTransform;
            var go = rect ? new GameObject(name, typeof(RectTransform)) : new GameObject(name);
            bool prefab = name.Contains("Prefab");
            if (prefab)
            {
                var holder = Engine.FindAllComponents().OfType<Transform>().Select(t => t.gameObject).FirstOrDefault(g => g.name == "Prefabs");
                if (holder == null) { holder = new GameObject("Prefabs"); holder.SetActive(false); }
                go.transform.SetParent(holder.transform, false);
            }
            else go.transform.SetParent(owner.transform, false);
            if (name.Contains("Template")) go.SetActive(false);
            return go;
        }

        /// <summary>A new widget carries the parts that the engine's own widget of that kind has (its label).</summary>
        static Component Widget(GameObject go, Type type)
        {
            var c = go.GetComponent(type) ?? go.AddComponent(type);
            if (c is Renderer) ((Renderer)c).sharedMaterial = new Material(Shader.Find(go.name)) { name = go.name };
            if (c is Button || c is Toggle || c is InputField || c is Dropdown)
            {
                var label = new GameObject("Text", typeof(RectTransform)).AddComponent<Text>();
                label.transform.SetParent(go.transform, false);
                if (c is InputField) ((InputField)c).textComponent = label;
            }
            return c;
        }
    }
}
