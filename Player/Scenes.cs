// The two scenes that the code loads, as lists of GameObjects carrying the project's components, in the place of
// the engine's scene files. An entry is "Path: Component Component ...": "!" before the path starts the object
// inactive, "-" before a component starts it disabled, "#Tag" tags the object.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Player
{
    public static class Scenes
    {
        public const string Setup = "Setup", Main = "Mixer/Mixer";

        static readonly string[] SetupScene =
        {
            "EventSystem: EventSystem",
            "PopupCanvas: Canvas CanvasGroup CanvasFader",
            "PopupCanvas/!ErrorTemplate: ErrorPanel2",
            "PopupManager: PopupManager",
            "SetupPathsCanvas: Canvas",
            "SetupPathsCanvas/SetupPaths: PrefsMegascansLibrary InitialPathsSetup",
            "BrowseWrapper: BrowseWrapper",
        };

        static readonly string[] MainScene =
        {
            "EventSystem: EventSystem",
            "PopupCanvas: Canvas CanvasGroup CanvasFader",
            "PopupCanvas/!ErrorTemplate: ErrorPanel2",
            "PopupManager: PopupManager",
            "BusyCanvas: Canvas BusyCanvas",
            "MixerManager: MixerManager",
            "MixerMainCamera#MainCamera: Camera CameraMovement2",
            "StoredFrameQuad: MeshRenderer",
            "ViewportObjects:",
            "MainCanvas: Canvas MainCanvas CamRectController",
            "MainCanvas/ProjectName: Text",
            "MainCanvas/MoveLayerIndicator: RectTransform",
            "MainCanvas/ExportLocationInputField: InputField",
            "MainCanvas/ExportNameInputField: InputField",
            "MainCanvas/ExportResDropdown: Dropdown",
            "MainCanvas/ExportFormatDropdown: Dropdown",
            "Mixer: Mixer",
            "LayerDataLoader: LayerDataLoader",
            "LayerOrganizer: LayerOrganizer",
            "LayerControls: LayerControls",
            "BaseLayer: LayerStackItem ContextHolder BaseLayer",
            "TextureExporter: TextureExporter",
            "ChannelPacker: ChannelPacker",
            "LayerPrePacker: LayerPrePacker",
            "LayerBlitter: LayerBlitter",
            "MapConverter: MapConverter",
            "NoiseCreator: NoiseCreator",
            "WorkResLoop: BlitLoop",
            "TweakResLoop: BlitLoop",
            "ViewportFader: ViewportFader",
            "GroundPlanes: GroundPlanes",
            "PaintingManager: -PaintingManager",
            "PlanePainter: PlanePainter",
            "PaintCursor: PaintCursor",
            "PaintHistoryManager: PaintHistoryManager",
            "BrushManager: BrushManager",
            "ThumbCamera: Camera ThumbCamera",
            "ObjectCamera: Camera ObjectCamera",
            "RenderModeController: RenderModeController",
            "CameraSettings: ContextHolder CameraSettings",
            "SkyboxController: SkyboxController",
            "CustomMeshLoader: CustomMeshLoader",
            "HotkeyListener: HotkeyListener",
            "TopMenu: TopMenu",
            "MouseCursorManager: MouseCursorManager",
            "PivotBall: PivotBall",
            "HexaPlanarGizmo: HexaPlanarGizmo",
            "SimpleColorPicker: SimpleColorPicker",
            "FreeImageManager: FreeImageManager",
            "BrowseWrapper: BrowseWrapper",
            "ProjectsCanvas: Canvas CanvasGroup CanvasFader ProjectsCanvas",
            "!PopupNewProject: Canvas CanvasGroup CanvasFader PopupNewProject",
            "!PopupSaveAs: Canvas CanvasGroup CanvasFader PopupSaveAs",
            "!SaveAsSurface: Canvas CanvasGroup CanvasFader SaveAsSurface",
            "!ImportSurface: Canvas CanvasGroup CanvasFader ImportSurface",
            "!Preferences: Canvas Preferences PrefsMegascansLibrary PrefsUI PrefsGraphics",
            "!AboutCanvas: Canvas AboutCanvas",
            "LicenseWindow: Canvas LicenseWindow",
            "MegascansAPIManager: MegascansAPIManager",
            "!MegascansBrowser: Canvas MegascansBrowser",
            "AcquireAndDownloadManager: AcquireAndDownloadManager",
            "Updater2: Updater2",
            "AnalyticsManager: AnalyticsManager",
            "WindowChange: WindowChange",
            "RunInBackgroundController: RunInBackgroundController",
        };

        public static void Register()
        {
            Engine.RegisterScene(Setup, () => Build(SetupScene));
            Engine.RegisterScene(Main, () => Build(MainScene));
        }

        static readonly System.Reflection.Assembly[] Assemblies =
        {
            System.Reflection.Assembly.Load("Assembly-CSharp"), typeof(GameObject).Assembly, typeof(Slash.Unity.DataBind.Core.Data.Context).Assembly,
        };

        static Type Resolve(string name)
        {
            return Assemblies.SelectMany(a => a.GetTypes()).FirstOrDefault(t => t.Name == name && typeof(Component).IsAssignableFrom(t));
        }

        /// <summary>Makes the scene's objects, then fills their fields; the engine wakes them afterwards.</summary>
        static void Build(string[] entries)
        {
            var objects = new List<GameObject>();
            foreach (var entry in entries)
            {
                var parts = entry.Split(new[] { ':' }, 2);
                var path = parts[0].Split('/');
                var names = parts[1].Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                var types = names.Select(n => Resolve(n.TrimStart('-'))).ToArray();
                var missing = names.Where((n, i) => types[i] == null).ToArray();
                if (missing.Length > 0)
                {
                    Debug.LogWarning("Scene object " + parts[0] + ": not in the build yet: " + string.Join(", ", missing));
                    if (missing.Length == names.Length) continue;
                }
                string leaf = path.Last();
                bool inactive = leaf.StartsWith("!");
                var nameAndTag = leaf.TrimStart('!').Split('#');
                bool ui = types.Any(t => t != null && (t.Namespace == "UnityEngine.UI" || t == typeof(Canvas) || t == typeof(RectTransform)));
                var go = ui ? new GameObject(nameAndTag[0], typeof(RectTransform)) : new GameObject(nameAndTag[0]);
                if (nameAndTag.Length > 1) go.tag = nameAndTag[1];
                if (path.Length > 1)
                {
                    var parent = objects.First(o => o.name == path[path.Length - 2].TrimStart('!').Split('#')[0]);
                    go.transform.SetParent(parent.transform, false);
                }
                for (int i = 0; i < names.Length; i++)
                {
                    if (types[i] == null || types[i] == typeof(RectTransform)) continue;
                    var c = go.GetComponent(types[i]) ?? go.AddComponent(types[i]);
                    if (names[i].StartsWith("-")) ((Behaviour)c).enabled = false;
                }
                if (inactive) go.SetActive(false);
                objects.Add(go);
            }
            Host.FillFields(objects);
        }

        /// <summary>A TextAsset field's file: the file of that name in the project's Resources folder.</summary>
        public static TextAsset TextAssetNamed(string name)
        {
            var dir = Path.Combine(Path.GetDirectoryName(Application.streamingAssetsPath), "Resources");
            var file = Directory.Exists(dir) ? Directory.GetFiles(dir, name + ".*").FirstOrDefault() : null;
            return file == null ? null : new TextAsset(File.ReadAllText(file)) { name = name };
        }
    }
}
