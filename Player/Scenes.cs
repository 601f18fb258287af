// The two scenes that the code loads, as lists of GameObjects carrying the project's components, in the place of
// the engine's scene files. An entry is "Path: Component Component ...": "!" before the path starts the object
// inactive, "-" before a component starts it disabled, "#Tag" tags the object, "@x,y,z" places it (local
// position), "ContextHolder=Type" gives a
// data-binding holder the context type it makes when it wakes. A renderer gets a material of the object's name.
// An entry "=Type.field: Object Object ..." sets that field of the scene's component (Type#Name: the one on the object
// of that name, as in Host.Find; "=Object/Type.field: ..." that field, public or not, of the component on that listed
// object) to those listed objects; a field of values (an enum, a number, a list or array of them; shaders by name)
// takes the values instead, e.g. "=LayerStackItem#Diffuse.PaintMap: Diffuse", an event field "Type.Method ..."
// listeners (e.g. "=PresetMenu.SelectedPathEvent: LayerControls.LoadMaterialPreset"), and
// "+Object: A|B|C" gives the dropdown on that listed object its options. An entry "+Object.event: Object.Method [value]"
// is a listener wired in the scene: the event of a component on the first object calls the method of the second
// object (of one of its components, "Object.Type.Method" of that one, or of the object itself, as SetActive), with
// that value or else the event's own. An entry "=Type.field:" with nothing listed leaves that field empty.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Player
{
    public static partial class Scenes
    {
        /// <summary>
        /// The names under which Register hands the two scenes to the engine.
        /// </summary>
        public const string Setup = "Setup", Main = "Mixer/Mixer";

        /// <summary>
        /// The setup scene's objects, then the library and data path fields that PathFields makes
        /// under SetupPathsCanvas/SetupPaths. Build reads entries in order, and an entry's parent
        /// and any object it names must come from an earlier entry.
        /// </summary>
        static readonly string[] SetupScene = new[]
        {
            "EventSystem: EventSystem",
            "PopupCanvas: Canvas CanvasScaler RetinaConroller CanvasGroup CanvasFader",
            "PopupCanvas/!ErrorTemplate: ErrorPanel2",
            "PopupCanvas/PopupManager: PopupManager",
            "PopupCanvas/PopupManager/!PopupTemplate: Popup",
            "PopupCanvas/PopupManager/!PopupTemplate/UserInputRow: RectTransform",
            "PopupCanvas/PopupManager/!PopupTemplate/UserInputRow/UserInputField: InputField",
            "SetupPathsCanvas: Canvas CanvasScaler RetinaConroller",
            "SetupPathsCanvas/SetupPaths: PrefsMegascansLibrary InitialPathsSetup",
            "BrowseWrapper: BrowseWrapper",
        }.Concat(PathFields("SetupPathsCanvas/SetupPaths")).ToArray();

        /// <summary>
        /// The main scene's core objects, ending with the path fields of the Preferences window.
        /// MainEntries puts the other groups after these, so their entries can name any object made
        /// here.
        /// </summary>
        static readonly string[] MainScene = new[]
        {
            "EventSystem: EventSystem",
            "PopupCanvas: Canvas CanvasScaler RetinaConroller CanvasGroup CanvasFader",
            "PopupCanvas/!ErrorTemplate: ErrorPanel2",
            "PopupCanvas/PopupManager: PopupManager",
            "BusyCanvas: Canvas CanvasScaler RetinaConroller BusyCanvas",
            "MixerManager: MixerManager",
            "CameraRig:",
            "CameraRig/MixerMainCamera#MainCamera@0,2,-3: Camera CameraMovement2",
            "StoredFrameQuad: MeshFilter MeshRenderer",
            "ViewportObjects:",
            "MainCanvas: Canvas CanvasScaler RetinaConroller MainCanvas CamRectController",
            "MainCanvas/ProjectName: Text",
            "MainCanvas/MoveLayerIndicator: RectTransform",
            "MainCanvas/ExportLocationInputField: InputField",
            "MainCanvas/ExportNameInputField: InputField",
            "MainCanvas/ExportResDropdown: Dropdown",
            "MainCanvas/ExportFormatDropdown: Dropdown",
            "Mixer: Mixer",
            "LayerDataLoader: LayerDataLoader",
            "LayerOrganizer: LayerOrganizer",
            "LayerControls: RectTransform LayerControls",
            "BaseLayer: RectTransform LayerStackItem ContextHolder=BaseLayerUIContext BaseLayer CustomMeshLoader",
            "TextureExporter: TextureExporter",
            "ChannelPacker: ChannelPacker",
            "LayerPrePacker: LayerPrePacker",
            "LayerBlitter: LayerBlitter",
            "MapConverter: MapConverter",
            "NoiseCreator: NoiseCreator",
            "WorkResLoop: BlitLoop",
            "TweakResLoop: BlitLoop",
            "ViewportFader: ViewportFader",
            "ViewportObjects/GroundPlanes: GroundPlanes",
            "GroundPlanes/!TemplatePlane#FrontFaces: MeshFilter MeshRenderer GroundPlane",
            "GroundPlanes/!TemplatePlane/BottomPlane: MeshFilter MeshRenderer",
            "ViewportObjects/PaintingManager: -PaintingManager",
            "PlanePainter: PlanePainter",
            "PaintCursor: PaintCursor",
            "PaintHistoryManager: PaintHistoryManager",
            "BrushManager: BrushManager",
            "ThumbCamera: Camera ThumbCamera",
            // The thumbnail camera copies the viewport's mesh into a parent of its own.
            "ThumbCamera/ThumbMeshParent:", "=ThumbCamera.customMeshParent: ThumbMeshParent",
            "ObjectCamera: Camera ObjectCamera",
            "RenderModeController: RenderModeController",
            "CameraSettings: ContextHolder=CameraUIContext CameraSettings",
            "CameraSettings/BackgroundDropdown: Dropdown DropdownTab",
            "SkyboxController: SkyboxController",
            "HotkeyListener: HotkeyListener",
            "TopMenu: TopMenu",
            "MouseCursorManager: MouseCursorManager",
            "PivotBall: MeshFilter MeshRenderer PivotBall",
            "HexaPlanarGizmo: HexaPlanarGizmo",
            "SimpleColorPicker: RectTransform SimpleColorPicker",
            "FreeImageManager: FreeImageManager",
            "BridgeBrowser: BridgeBrowser",
            "BrowseWrapper: BrowseWrapper",
            "ProjectsCanvas: Canvas CanvasScaler RetinaConroller CamToggle CanvasGroup CanvasFader ProjectsCanvas",
            "!PopupNewProject: Canvas CanvasScaler RetinaConroller CanvasGroup CanvasFader PopupNewProject",
            "!PopupSaveAs: Canvas CanvasScaler RetinaConroller CanvasGroup CanvasFader PopupSaveAs",
            "!SaveAsSurface: Canvas CanvasScaler RetinaConroller CamToggle CanvasGroup CanvasFader SaveAsSurface",
            "!ImportSurface: Canvas CanvasScaler RetinaConroller CamToggle CanvasGroup CanvasFader ImportSurface",
            "!Preferences: Canvas CanvasScaler RetinaConroller CamToggle CanvasGroup CanvasFader Preferences PrefsMegascansLibrary PrefsUI PrefsGraphics",
            "!AboutCanvas: Canvas CanvasScaler RetinaConroller AboutCanvas",
            "LicenseWindow: Canvas CanvasScaler RetinaConroller CanvasGroup CanvasFader LicenseWindow",
            "MegascansAPIManager: MegascansAPIManager",
            "!MegascansBrowser: Canvas CanvasScaler RetinaConroller ScrollRect MegascansBrowser",
            "!MegascansBrowser/Grid: RectTransform GridLayoutScaler",
            "!MegascansBrowser/DownloadSettingsSurface: ContextHolder=DownloadSettingsUIContext",
            "!MegascansBrowser/DownloadSettingsBrush: ContextHolder=DownloadSettingsUIContext",
            "!MegascansBrowser/DownloadSettingsAtlas: ContextHolder=DownloadSettingsUIContext",
            "=MegascansBrowser.DownloadSettingsContextHolders: DownloadSettingsSurface DownloadSettingsBrush DownloadSettingsAtlas",
            "AcquireAndDownloadManager: AcquireAndDownloadManager",
            "Updater2: Updater2",
            "Updater2/Canvas: Canvas CanvasScaler RetinaConroller CanvasGroup CanvasFader",
            "AnalyticsManager: AnalyticsManager",
            "WindowChange: WindowChange",
            "RunInBackgroundController: RunInBackgroundController",
            "PerformanceSettings: ContextHolder=PerformanceSettings",
        }.Concat(PathFields("Preferences")).ToArray();

        /// <summary>A window's library and data path fields, with their labels: each warns of a missing folder and passes Tab to the other.</summary>
        static string[] PathFields(string window)
        {
            // The two field names. The lambdas below pair each one with the other.
            var fields = new[] { "LibraryPathField", "DataPathField" };
            // Both field objects come first, and then the label and assignments of each field.
            // This order matters because LibraryPathField's nextField names DataPathField, which
            // must already exist. For "Preferences" the result starts with
            // "Preferences/LibraryPathField: InputField InputFieldExtras" and
            // "Preferences/DataPathField: ...", and then gives
            // "Preferences/LibraryPathField/LibraryPathFieldLabel: Text" and three
            // "=LibraryPathField/..." entries.
            return fields.Select(f => window + "/" + f + ": InputField InputFieldExtras").Concat(fields.SelectMany(f => new[]
            {
                window + "/" + f + "/" + f + "Label: Text", "=" + f + "/InputField.m_TextComponent: " + f + "Label",
                "=" + f + "/InputFieldExtras.NoPathWarning: true", "=" + f + "/InputFieldExtras.nextField: " + fields.First(other => other != f),
            })).ToArray();
        }

        /// <summary>The classes that a scene holds as objects of its own: a field of such a type is only ever one of those.</summary>
        public static HashSet<string> SceneLevel
        {
            // A new set is built on each read.
            get
            {
                // Skips "=" and "+" entries, takes the words after the first colon, and drops a
                // leading "-" and any "=Context" suffix. "BaseLayer: RectTransform LayerStackItem
                // ContextHolder=BaseLayerUIContext BaseLayer CustomMeshLoader" gives
                // RectTransform, LayerStackItem, ContextHolder, BaseLayer and CustomMeshLoader. An
                // entry such as "CameraRig:" adds nothing.
                return new HashSet<string>(SetupScene.Concat(MainEntries()).Where(e => !e.StartsWith("=") && !e.StartsWith("+"))
                    .SelectMany(e => e.Split(new[] { ':' }, 2)[1].Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                    .Select(n => n.TrimStart('-').Split('=')[0]));
            }
        }

        /// <summary>
        /// The main scene as one list: the core objects, then the groups in the fixed order below.
        /// </summary>
        static string[] MainEntries()
        {
            // An entry can only refer to objects made by entries before it, so a group that names
            // another group's objects must come after that group.
            return MainScene.Concat(MixObjects).Concat(LibraryObjects).Concat(PaintObjects).Concat(ViewObjects).Concat(OnlineObjects).ToArray();
        }

        /// <summary>
        /// Sets one field from an "=" entry. Any failure here reaches Build, which rethrows it with
        /// the entry's text.
        /// </summary>
        static void Assign(string entry, List<GameObject> objects)
        {
            // Drops the "=" and splits at the first colon only, so the left side is "Who.field"
            // and the right side is the list of words.
            var parts = entry.Substring(1).Split(new[] { ':' }, 2);
            // Everything before the last dot, such as "LayerStackItem#Diffuse" or
            // "LibraryPathField/InputField".
            string who = parts[0].Substring(0, parts[0].LastIndexOf('.'));
            var owner = who.Split('/');
            // With a slash and no "#", the component is looked up on the earliest object with that
            // name. For "=SubscriptionPopup/Popup.UserInputField: SubscriptionInput" this is the
            // Popup on SubscriptionPopup. Every other form goes through Host.Find.
            var target = owner.Length > 1 && !who.Contains("#") ? objects.First(o => o.name == owner[0]).GetComponent(Resolve(owner[1])) : Host.Find(who);
            // Non-public instance fields are found too, such as InputField.m_TextComponent. An
            // unknown name leaves field null, and the next lines then throw.
            var field = target.GetType().GetField(parts[0].Substring(parts[0].LastIndexOf('.') + 1), System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
            bool list = field.FieldType.IsGenericType && field.FieldType.GetGenericTypeDefinition() == typeof(List<>);
            // For an array or List<T> this is the element type, which each word is turned into.
            // Otherwise it is the field's own type.
            var type = field.FieldType.IsArray ? field.FieldType.GetElementType() : list ? field.FieldType.GetGenericArguments()[0] : field.FieldType;
            var words = parts[1].Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            // A reference-type field with nothing listed is not set. The pair is recorded in
            // Host.LeftEmpty instead.
            if (words.Length == 0 && !field.FieldType.IsValueType) { Host.LeftEmpty.Add(new KeyValuePair<Component, System.Reflection.FieldInfo>(target, field)); return; }
            if (typeof(UnityEngine.Events.UnityEventBase).IsAssignableFrom(field.FieldType))
            {
                // An event calls Type.Method on the scene's component, as a scene's persistent listener does.
                var e = (UnityEngine.Events.UnityEventBase)(field.GetValue(target) ?? Activator.CreateInstance(field.FieldType));
                // Each word is "Object.Method", split at its last dot. The object is looked up
                // through Host.Find, so Type#Name forms work here as well.
                foreach (var w in words) e.AddPersistentListener(Host.Find(w.Substring(0, w.LastIndexOf('.'))), w.Substring(w.LastIndexOf('.') + 1));
                // Stored back so that an event made on the line above is kept on the component.
                field.SetValue(target, e);
                return;
            }
            // Plain values (numbers, enums, strings, bools) and shaders are parsed from text. Any
            // other UnityEngine.Object is looked up among the scene's objects by name.
            bool value = !typeof(UnityEngine.Object).IsAssignableFrom(type) || type == typeof(Shader);
            // A single value parses the whole trimmed text, so "=...NoPathWarning: true" sets
            // true.
            if (value && !field.FieldType.IsArray && !list) { field.SetValue(target, Parse(parts[1].Trim(), type)); return; }
            // For object fields, each word names an object, and the field gets that object or its
            // component of the element type. In "=MegascansBrowser/ScrollRect.m_Content: Grid",
            // the Grid object's RectTransform is the one found.
            var values = value ? words.Select(w => Parse(w, type)).ToArray() : words
                .Select(n => objects.First(o => o.name == n))
                .Select(o => type == typeof(GameObject) ? (object)o : o.GetComponent(type)).ToArray();
            if (list)
            {
                // A new list of the field's own type replaces whatever list the field held.
                var l = (System.Collections.IList)Activator.CreateInstance(field.FieldType);
                foreach (var v in values) l.Add(v);
                field.SetValue(target, l);
                return;
            }
            // A single object field gets the first listed object, and any further words are
            // ignored.
            if (!field.FieldType.IsArray) { field.SetValue(target, values[0]); return; }
            // The array is made with the element type, so that it matches the field's type.
            // Array.Copy then casts each boxed value into it.
            var array = Array.CreateInstance(type, values.Length);
            Array.Copy(values, array, values.Length);
            field.SetValue(target, array);
        }

        static object Parse(string s, Type t)
        {
            // A shader is found by its name.
            if (t == typeof(Shader)) return Shader.Find(s);
            // Enum names match regardless of case. Other values use the invariant culture, so
            // "0.5" parses the same under any locale.
            return t.IsEnum ? Enum.Parse(t, s, true) : System.Convert.ChangeType(s, t, System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Adds one listener from a "+Object.event: Object.Method [value]" entry.
        /// </summary>
        static void Wire(string entry, List<GameObject> objects)
        {
            var parts = entry.Substring(1).Split(new[] { ':' }, 2);
            // "PopupNewProject.SetActive true" splits into the target "PopupNewProject.SetActive"
            // and the value "true". Without a value, call has one element.
            var call = parts[1].Trim().Split(new[] { ' ' }, 2);
            // Both sides split at their last dot: dot divides the source object from its event,
            // and to divides the target from its method.
            int dot = parts[0].LastIndexOf('.'), to = call[0].LastIndexOf('.');
            // The earliest object with that name, giving its components and then the GameObject
            // itself. The GameObject is included so that methods such as SetActive can be found.
            Func<string, IEnumerable<UnityEngine.Object>> on = name =>
            {
                var go = objects.First(o => o.name == name);
                return go.GetComponents<Component>().Cast<UnityEngine.Object>().Concat(new[] { go });
            };
            string member = parts[0].Substring(dot + 1);
            // On each component the member is tried first as a property (Button.onClick and
            // Dropdown.onValueChanged are properties), then as an event field through Event. The
            // first UnityEventBase found wins. For "+MegascansBrowser.onValueChanged", this is the
            // ScrollRect's event. If no component has it, First throws.
            var ev = on(parts[0].Substring(0, dot)).OfType<Component>().Select(c => c.GetType().GetProperty(member)?.GetValue(c) ?? Event(c, c.GetType().GetField(member)))
                .OfType<UnityEngine.Events.UnityEventBase>().First();
            string method = call[0].Substring(to + 1), owner = call[0].Substring(0, to), type = null;
            // "Preferences.PrefsMegascansLibrary.Initialize" becomes owner "Preferences", type
            // "PrefsMegascansLibrary" and method "Initialize".
            if (owner.Contains(".")) { type = owner.Substring(owner.IndexOf('.') + 1); owner = owner.Substring(0, owner.IndexOf('.')); }
            // Takes the first component, or the GameObject last, that has a public method of that
            // name and, when a type was given, has that exact type name.
            var target = on(owner).First(o => (type == null || o.GetType().Name == type) && o.GetType().GetMethods().Any(m => m.Name == method));
            // Passes null when no value was written, which leaves the call to use the event's own
            // value.
            ev.AddPersistentListener(target, method, call.Length > 1 ? call[1] : null);
        }

        /// <summary>An event field, made now if the scene's filling has not made it yet.</summary>
        static object Event(Component c, System.Reflection.FieldInfo f)
        {
            // Null means the member is missing or is not an event, so Wire's filter moves on to
            // the next component.
            if (f == null || !typeof(UnityEngine.Events.UnityEventBase).IsAssignableFrom(f.FieldType)) return null;
            if (f.GetValue(c) == null) f.SetValue(c, Activator.CreateInstance(f.FieldType));
            return f.GetValue(c);
        }

        public static void Register()
        {
            // Registers builders rather than objects, so each call to a builder runs Build and
            // makes a new set of GameObjects.
            Engine.RegisterScene(Setup, () => Build(SetupScene));
            Engine.RegisterScene(Main, () => Build(MainEntries()));
        }

        /// <summary>
        /// The assemblies Resolve searches, in this order. The first type found with a matching
        /// name wins.
        /// </summary>
        static readonly System.Reflection.Assembly[] Assemblies =
        {
            System.Reflection.Assembly.Load("Assembly-CSharp"), typeof(GameObject).Assembly, typeof(Slash.Unity.DataBind.Core.Data.Context).Assembly,
        };

        static Type Resolve(string name)
        {
            // Scans every type of each assembly on each call. Only Component types count. The
            // result is null when nothing matches, and Build reports that name as missing.
            return Assemblies.SelectMany(a => a.GetTypes()).FirstOrDefault(t => t.Name == name && typeof(Component).IsAssignableFrom(t));
        }

        /// <summary>Makes the scene's objects, then fills their fields; the engine wakes them afterwards.</summary>
        static void Build(string[] entries)
        {
            // Objects in the order they were made. Every lookup by name takes the earliest match.
            var objects = new List<GameObject>();
            foreach (var entry in entries)
            {
                // Rethrown with the entry's text, so a failing assignment shows which entry caused
                // it.
                if (entry.StartsWith("=")) { try { Assign(entry, objects); } catch (Exception e) { throw new ArgumentException("Scene entry " + entry, e); } continue; }
                // A dot before the first colon marks a listener. "+TypesDropdown: All Types|..."
                // has no such dot and gives options instead.
                if (entry.StartsWith("+") && entry.Split(':')[0].Contains(".")) { Wire(entry, objects); continue; }
                if (entry.StartsWith("+"))
                {
                    var list = entry.Substring(1).Split(new[] { ':' }, 2);
                    // Replaces the dropdown's options, one for each "|" piece. Spaces inside a
                    // piece are kept, so "All Types" is a single option.
                    objects.First(o => o.name == list[0]).GetComponent<UnityEngine.UI.Dropdown>().options = list[1].Trim().Split('|').Select(t => new UnityEngine.UI.Dropdown.OptionData(t)).ToList();
                    continue;
                }
                var parts = entry.Split(new[] { ':' }, 2);
                var path = parts[0].Split('/');
                var names = parts[1].Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                var types = names.Select(n => Resolve(n.TrimStart('-').Split('=')[0])).ToArray();
                // Names that match no component type.
                var missing = names.Where((n, i) => types[i] == null).ToArray();
                if (missing.Length > 0)
                {
                    Debug.LogWarning("Scene object " + parts[0] + ": not in the build yet: " + string.Join(", ", missing));
                    // The object is skipped only when none of its names resolve. An entry with no
                    // components, such as "CameraRig:", has nothing missing and is still made.
                    if (missing.Length == names.Length) continue;
                }
                string leaf = path.Last();
                bool inactive = leaf.StartsWith("!");
                // The position is split off first, so a tag must come before it.
                // "MixerMainCamera#MainCamera@0,2,-3" gives the name MixerMainCamera, the tag
                // MainCamera and the position 0,2,-3.
                var at = leaf.Split('@');
                var nameAndTag = at[0].TrimStart('!').Split('#');
                // Each ancestor is cleaned of "!", "#tag" and "@pos", so
                // "CameraRig/MixerMainCamera..." gives "/CameraRig".
                var parentPath = string.Concat(path.Take(path.Length - 1).Select(p => "/" + p.TrimStart('!').Split('#', '@')[0]));
                // The full path is tried first against Host.PathOf. Failing that, only the nearest
                // ancestor's name is used, which lets "GroundPlanes/!TemplatePlane" find
                // GroundPlanes although it was made under ViewportObjects.
                var parentObject = path.Length > 1 ? objects.FirstOrDefault(o => Host.PathOf(o.transform) == parentPath)
                    ?? objects.First(o => o.name == path[path.Length - 2].TrimStart('!').Split('#', '@')[0]) : null;
                // An object is made with a RectTransform when its parent has one, or when any of
                // its components is a UnityEngine.UI type, a Canvas or a RectTransform. So
                // "MainCanvas/ProjectName: Text" gets one.
                bool ui = (parentObject != null && parentObject.transform is RectTransform)
                    || types.Any(t => t != null && (t.Namespace == "UnityEngine.UI" || t == typeof(Canvas) || t == typeof(RectTransform)));
                var go = ui ? new GameObject(nameAndTag[0], typeof(RectTransform)) : new GameObject(nameAndTag[0]);
                if (nameAndTag.Length > 1) go.tag = nameAndTag[1];
                // Parented without keeping its world position, so the local position set next is
                // relative to the parent.
                if (parentObject != null) go.transform.SetParent(parentObject.transform, false);
                if (at.Length > 1) go.transform.localPosition = Vector3Of(at[1]);
                for (int i = 0; i < names.Length; i++)
                {
                    // A RectTransform was already given when the object was made.
                    if (types[i] == null || types[i] == typeof(RectTransform)) continue;
                    // Reuses a component already on the object, for example one added earlier as a
                    // required component, instead of adding a second one.
                    var c = go.GetComponent(types[i]) ?? go.AddComponent(types[i]);
                    if (names[i].StartsWith("-")) ((Behaviour)c).enabled = false;
                    // Each renderer gets its own new material, built from the shader whose name is
                    // the object's name.
                    if (c is Renderer) ((Renderer)c).sharedMaterial = new Material(Shader.Find(go.name)) { name = go.name };
                    // "ContextHolder=CameraUIContext" sets ContextType to "CameraUIContext".
                    if (names[i].Contains("=")) ((Slash.Unity.DataBind.Core.Presentation.ContextHolder)c).ContextType = names[i].Split('=')[1];
                }
                // Deactivated only after its components, tag and position are set.
                if (inactive) go.SetActive(false);
                objects.Add(go);
            }
            Host.FillFields(objects);
        }

        static Vector3 Vector3Of(string xyz)
        {
            // Parsed with the invariant culture, so "0,2,-3" gives (0, 2, -3). Only the first
            // three numbers are used.
            var v = xyz.Split(',').Select(n => float.Parse(n, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
            return new Vector3(v[0], v[1], v[2]);
        }

        /// <summary>A TextAsset field's file: the file of that name in the project's Resources folder.</summary>
        public static TextAsset TextAssetNamed(string name)
        {
            // The Resources folder sits beside the StreamingAssets folder, in its parent
            // directory.
            var dir = Path.Combine(Path.GetDirectoryName(Application.streamingAssetsPath), "Resources");
            // Takes the first file with that name and any extension. It is null when the folder or
            // the file is missing.
            var file = Directory.Exists(dir) ? Directory.GetFiles(dir, name + ".*").FirstOrDefault() : null;
            // The file's whole text becomes a TextAsset named after the name that was asked for.
            return file == null ? null : new TextAsset(File.ReadAllText(file)) { name = name };
        }
    }
}
