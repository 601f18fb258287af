/*
 * Scripts the player through the camera, render modes, base-layer meshes, preferences and menus,
 * and asserts on the text it logs, mostly the camera lines that ViewLine picks. Tests that restart
 * call Start again on the same PlayerRun, so a kept setting shows up in the second log. Tests that
 * need no full player start build their own scene through RunScene. It resets the engine before
 * and after, and it collects logged errors and exceptions while the given command lines and a
 * follow-up action run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Player;
using UnityEngine;
using Xunit;

public class ViewTests
{
    /// <summary>
    /// Eight corners of a unit cube standing on y = 0, running from -0.5 to 0.5 in x and z, and six
    /// four-sided faces that use the 1-based vertex indices of the Wavefront format.
    /// </summary>
    const string Cube = "o Cube\nv -0.5 0 -0.5\nv 0.5 0 -0.5\nv 0.5 1 -0.5\nv -0.5 1 -0.5\nv -0.5 0 0.5\nv 0.5 0 0.5\nv 0.5 1 0.5\nv -0.5 1 0.5\n"
        + "f 1 2 3 4\nf 5 8 7 6\nf 1 5 6 2\nf 4 3 7 8\nf 1 4 8 5\nf 2 6 7 3\n";

    /// <summary>
    /// Picks the n-th line, counting from zero, that starts with the camera's tag. Each show of
    /// CameraMovement2 adds one such line, so n counts those shows in the order they ran. ElementAt
    /// throws if there are fewer lines, and that fails the test.
    /// </summary>
    static string ViewLine(string log, int n)
    {
        return log.Split('\n').Where(l => l.StartsWith("[MixerMainCamera]")).ElementAt(n);
    }

    [Fact]
    public void TheCameraFramesOrbitsPansZoomsAndTheUiHidesWithSpace()
    {
        using (var run = new PlayerRun())
        {
            // A new mix closes the mixes window, under which the camera stays still.
            var log = run.FirstStart("key LeftControl+N", "frames 3", "set PopupNewProject.ProjectName View", "key Return", "frames 5",
                "show CameraMovement2", "key F", "frames 40", "show CameraMovement2",
                "down LeftAlt", "mouse 960 500", "down 0", "mouse 1060 500", "up 0", "up LeftAlt", "show CameraMovement2",
                "mouse 900 500", "scroll 0.5", "show CameraMovement2", "down 2", "mouse 1000 600", "up 2", "show CameraMovement2",
                "key Space", "show CameraMovement2", "key Space", "show CameraMovement2",
                "down LeftAlt", "mouse 960 500", "down 1", "mouse 960 300", "up 1", "up LeftAlt", "show CameraMovement2");
            // F frames the 2 m ground, whose bounds are flat in y.
            Assert.Contains("Viewport object bounds = (2.00, 0.00, 2.00)", log);
            // A 2 m ground seen at 40 degrees: 2 / sin 40 = 3.11 m away, along the starting direction.
            Assert.Contains("at (0.00, 1.73, -2.59) facing (0.00, -0.55, 0.83) on 1820x969", ViewLine(log, 1));
            // The 100 px Alt drag orbits the camera: its height and depth stay the same, and only
            // x and the facing turn.
            Assert.Contains("at (-0.14, 1.73, -2.59) facing (0.05, -0.55, 0.83)", ViewLine(log, 2));
            // A scroll of 0.5 halves each coordinate of the previous position, from (-0.14, 1.73,
            // -2.59) to (-0.07, 0.86, -1.29), so the camera moves halfway towards the origin.
            Assert.Contains("at (-0.07, 0.86, -1.29)", ViewLine(log, 3));
            // The middle-button drag pans, so the next line must have moved from that position.
            Assert.DoesNotContain("at (-0.07, 0.86, -1.29)", ViewLine(log, 4));
            // Space hides the UI and gives the view the whole 1920x1080 window; a second Space
            // brings back the 1820x969 view.
            Assert.Contains("on 1920x1080", ViewLine(log, 5));
            Assert.Contains("on 1820x969", ViewLine(log, 6));
            // A fast zoom (200 px down with Alt and the right button) stops short of the orbit point, above the ground.
            Assert.Contains("at (-0.05, 0.02, -0.17)", ViewLine(log, 7));
        }
    }

    [Fact]
    public void RenderModesSwitchAndSceneSettingsAreKeptAcrossARestart()
    {
        using (var run = new PlayerRun())
        {
            var log = run.FirstStart("key LeftControl+N", "frames 3", "set PopupNewProject.ProjectName View", "key Return", "frames 5",
                "key Alpha3", "show CameraMovement2", "key Alpha1", "show CameraMovement2",
                "call CameraSettings.set_BackgroundType 2", "call CameraSettings.set_LightIntensity 1.5", "call CameraSettings.set_Tessellation 3",
                "down LeftShift", "mouse 500 500", "down 1", "mouse 564 500", "up 1", "up LeftShift",
                "key DownArrow", "show CameraMovement2");
            Assert.Contains("showing flat", ViewLine(log, 0));
            Assert.Contains("showing GradientMaterial reflecting Skyboxes0 lit by Sun 1 from (0.00, 0.00, 1.00)", ViewLine(log, 1));
            // Shift and a 64 px drag with the right button turn the light by 6 degrees.
            Assert.Contains("showing SkyMaterial reflecting Skyboxes1 lit by Sun 1.5 from (0.10, 0.00, 0.99)", ViewLine(log, 2));

            // The restart on the same run must read back the tessellation, background, light
            // intensity and light direction.
            log = run.Start("frames 3", "show CameraMovement2");
            Assert.Contains("GPU tesselation set to 4", log);
            Assert.Contains("showing SkyMaterial reflecting Skyboxes1 lit by Sun 1.5 from (0.10, 0.00, 0.99)", ViewLine(log, 0));
        }
    }

    [Fact]
    public void TheBaseLayerTakesAPlaneSizeACustomMeshAndA3DAssetsLods()
    {
        using (var run = new PlayerRun())
        {
            string asset = run.PathOf("Rock");
            Directory.CreateDirectory(asset);
            File.WriteAllText(run.PathOf("cube.obj"), Cube);
            File.WriteAllText(Path.Combine(asset, "rock_LOD0.obj"), Cube);
            File.WriteAllText(Path.Combine(asset, "rock_LOD1.obj"), Cube.Replace("0.5", "0.25"));
            // Each F reframes the view, so each bounds line measures the base layer's object as it
            // is at that point.
            var log = run.FirstStart("call BaseLayer.SelectGroundSize 4", "show BaseLayer", "key F",
                "call BaseLayer.set_MeshType 2", "call BaseLayer.LoadCustomMesh", "browse " + run.PathOf("cube.obj"), "show BaseLayer", "key F",
                "call BaseLayer.set_MeshType 1", "call BaseLayer.Load3DAsset " + asset, "key F",
                "set CustomMeshLoader.LODDropdown LOD1", "key F");
            Assert.Contains("Create plane pieces 32 ,5", log);
            Assert.Contains("[BaseLayer] Plane - 5x5 m", log);
            Assert.Contains("Viewport object bounds = (5.00, 0.00, 5.00)", log);
            Assert.Contains("Loaded 1 mesh parts from " + run.PathOf("cube.obj"), log);
            Assert.Contains("[BaseLayer] Custom Mesh", log);
            // The cube spans 1 m on every axis.
            Assert.Contains("Viewport object bounds = (1.00, 1.00, 1.00)", log);
            Assert.Contains("Loaded 1 mesh parts from " + Path.Combine(asset, "rock_LOD0.obj"), log);
            Assert.Contains("Loaded 1 mesh parts from " + Path.Combine(asset, "rock_LOD1.obj"), log);
            // The Replace in LOD1 turns each ±0.5 into ±0.25, so x and z span 0.5 m while y still
            // runs from 0 to 1.
            Assert.Contains("Viewport object bounds = (0.50, 1.00, 0.50)", log);
        }
    }

    [Fact]
    public void MeshFilesThatCannotBeLoadedGiveTheirMessages()
    {
        using (var run = new PlayerRun())
        {
            // One vertex, then a face naming 1, 2 and 3, so index 2 is the first one with no
            // vertex read.
            File.WriteAllText(run.PathOf("broken.obj"), "v 0 0 0\nf 1 2 3\n");
            // The file is empty; the expected message is about its format, not its content.
            File.WriteAllText(run.PathOf("cube.fbx"), "");
            var log = run.FirstStart("call BaseLayer.set_MeshType 2",
                "call BaseLayer.LoadCustomMesh", "browse " + run.PathOf("none.obj"), "show ErrorPanel2",
                "call BaseLayer.LoadCustomMesh", "browse " + run.PathOf("cube.fbx"), "show ErrorPanel2",
                "call BaseLayer.LoadCustomMesh", "browse " + run.PathOf("broken.obj"), "show ErrorPanel2");
            // Three failed loads, each followed by its own error popup, and none may log a loaded
            // mesh.
            Assert.Contains("[Mesh not found] " + run.PathOf("none.obj"), log);
            Assert.Contains("[Unsupported mesh format] cube.fbx is not a Wavefront .obj file", log);
            Assert.Contains("[Mesh not loaded] broken.obj: line 2: index 2 refers to none of the 1 read so far", log);
            Assert.DoesNotContain("Loaded 1 mesh parts", log);
        }
    }

    [Fact]
    public void PreferencesAreKeptAcrossARestart()
    {
        using (var run = new PlayerRun())
        {
            var log = run.FirstStart("click File", "click MenuPreferences", "frames 2", "show Preferences",
                "call PrefsUI.SetBigUI true", "call PerformanceSettings.set_BlurQualitySetting 2", "call PerformanceSettings.set_TweakingDownsample 1",
                "call Preferences.ApplyAllPreferences", "frames 20", "show Preferences");
            // After applying, the panel's show line has nothing after its tag, and no step may log
            // an exception.
            Assert.Contains("Max texture size: ", log);
            Assert.Contains("[Preferences] \n", log);
            Assert.DoesNotContain("Exception", log);

            // The restart reads back the downsample and blur settings and the smaller view left by
            // the big UI.
            log = run.Start("frames 3", "show CameraMovement2");
            Assert.Contains("Tweaking Downsample 1", log);
            Assert.Contains("Blur Quality: Low", log);
            // The big UI takes twice the top bar and the right panel from the view.
            Assert.Contains("on 1720x858", ViewLine(log, 0));
        }
    }

    [Fact]
    public void HotkeysAndTheTopMenuDoWhatTheyName()
    {
        using (var run = new PlayerRun())
        {
            var log = run.FirstStart("key LeftControl+N", "frames 3", "set PopupNewProject.ProjectName", "key Return", "frames 2", "show ErrorPanel2",
                "click Popup.ButtonOK", "click File", "click MenuAbout", "show AboutCanvas", "click AboutTerms", "key Escape", "frames 5", "show AboutCanvas",
                "click File", "click MenuQuit", "frames 3", "show AboutCanvas");
            // Return with an empty name gives this popup, and its OK closes it before the menu is
            // used.
            Assert.Contains("[No Project Name] Please name your project", log);
            Assert.Contains("[AboutCanvas] Mixer 1.0.0 — Beta", log);
            Assert.Contains("OpenURL: https://vendor.example/terms#privacy-policy", log);
            // After Escape, the About window's show line has nothing after its tag.
            Assert.Contains("[AboutCanvas] \n", log);
            // Quit from the menu: the line after it is the last one read.
            Assert.EndsWith("> click MenuQuit\n> frames 3\n", log);
        }
    }

    /// <summary>Runs a scene of its own, built and filled as Player builds scenes, and returns the errors it logged.</summary>
    static List<string> RunScene(Func<List<GameObject>> build, Action then, params string[] lines)
    {
        var errors = new List<string>();
        // Only errors and exceptions are kept; warnings and plain log lines are ignored.
        Action<LogType, string> logged = (type, text) => { if (type == LogType.Error || type == LogType.Exception) errors.Add(text); };
        // Subscribing before the first reset lets errors from resetting and building the scene
        // count too.
        Engine.Logged += logged;
        try
        {
            Engine.Reset();
            // The objects from build are handed to FillFields inside BuildScene.
            Engine.BuildScene(() => Host.FillFields(build()));
            new Host().Run(lines);
            // then runs after every line, in the same scene, so it can read and change what the
            // lines left.
            then();
        }
        finally
        {
            // Unsubscribing in finally, even when a step throws, stops this list from gathering
            // errors of later tests, and the second reset leaves the engine reset for them.
            Engine.Logged -= logged;
            Engine.Reset();
        }
        return errors;
    }

    [Fact]
    public void RunningInTheBackgroundLastsASecondPastItsObject()
    {
        var states = new List<bool>();
        var errors = RunScene(() => new List<GameObject> { new GameObject("Downloading", typeof(RunInBackgroundController)) }, () =>
        {
            // Background running is on while the object is active.
            states.Add(Application.runInBackground);
            GameObject.Find("Downloading").SetActive(false);
            // One frame after the object is deactivated, background running is still on.
            Engine.Frame();
            states.Add(Application.runInBackground);
            // Frames are stepped until 1.1 s of game time pass, which relies on Engine.Frame
            // advancing Time.time.
            for (float until = Time.time + 1.1f; Time.time < until; ) Engine.Frame();
            states.Add(Application.runInBackground);
        }, "frames 1");
        Assert.Empty(errors);
        Assert.Equal(new[] { true, true, false }, states);
    }

    [Fact]
    public void ThePointerIsReadAndPlacedThroughTheWindowSystem()
    {
        MouseCursorManager.Position = new Vector2(120.4f, 80.6f);
        // Positions land on whole pixels: 120.4 becomes 120 and 80.6 becomes 81.
        Assert.Equal(new Vector2(120, 81), MouseCursorManager.Position);
        MouseCursorManager.Position = new Vector2(30, 40);
        Assert.Equal(new Vector2(30, 40), MouseCursorManager.Position);
    }

    [Fact]
    public void TheTestBehavioursAndImageEffectsRunInASceneOfTheirOwn()
    {
        // A unique temp name keeps runs from sharing the sky image, and finally deletes the file
        // even if the scene fails.
        string sky = Path.Combine(Path.GetTempPath(), "view-sky-" + Guid.NewGuid().ToString("N") + ".png");
        // An 8x4 image with one white pixel at (6, 1), written as a PNG for the browse command to
        // load.
        var image = new Texture2D(8, 4);
        image.SetPixel(6, 1, Color.white);
        File.WriteAllBytes(sky, image.EncodeToPNG());
        var effects = new List<MonoBehaviour>();
        try
        {
            var errors = RunScene(() =>
            {
                // A scene's lighting holds a sky material, which FindSunDirection gives the chosen sky.
                RenderSettings.skybox = new Material(Shader.Find("Skybox/Procedural"));
                var types = new[] { typeof(BlurTest), typeof(DilationTest), typeof(TempMipsTest), typeof(BrushCurveTest), typeof(FindSunDirection),
                    typeof(Downsample), typeof(Upsample), typeof(DownsampleBlur), typeof(Edges) };
                return types.Select(t =>
                {
                    // Each sits on a quad with a textured material, as a test object of a scene does.
                    var go = new GameObject(t.Name);
                    go.AddComponent<MeshFilter>().sharedMesh = new Mesh
                    {
                        vertices = new[] { new Vector3(-1, -1, 0), new Vector3(1, -1, 0), new Vector3(1, 1, 0), new Vector3(-1, 1, 0) },
                        uv = new[] { new Vector2(0, 0), new Vector2(1, 0), new Vector2(1, 1), new Vector2(0, 1) },
                        triangles = new[] { 0, 2, 1, 0, 3, 2 },
                    };
                    // Shader.Find looks up a shader named after the type, so each object gets a
                    // material of its own kind with a 16x16 texture.
                    go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find(t.Name)) { mainTexture = new Texture2D(16, 16) };
                    // The component is added last, after the mesh and material are in place, and
                    // the list keeps it for the follow-up action.
                    effects.Add((MonoBehaviour)go.AddComponent(t));
                    return go;
                }).ToList();
            }, () =>
            {
                // The image effects' pass, as their camera runs it on each frame.
                var source = new RenderTexture(64, 32, 0);
                // Only effects whose type has an OnRenderImage found by GetMethod are run, each
                // with the 64x32 source and a new 64x32 destination.
                foreach (var effect in effects.Where(e => e.GetType().GetMethod("OnRenderImage") != null))
                    effect.GetType().GetMethod("OnRenderImage").Invoke(effect, new object[] { source, new RenderTexture(64, 32, 0) });
            }, "frames 2", "browse " + sky, "key B", "key UpArrow", "key D", "key Y", "key U", "frames 2");
            // An error or exception logged during the frames, the browse, the keys or the pass
            // fails the test.
            Assert.Empty(errors);
        }
        finally
        {
            File.Delete(sky);
        }
    }

    [Fact]
    public void AFieldGivesItsSliderTheNumberTypedAndNoneForADecimalComma()
    {
        UnityEngine.UI.Slider slider = null;
        // A decimal comma is refused, not read as a thousands separator (0,5 as 5): the slider keeps 0.5.
        RunScene(() =>
        {
            slider = new GameObject("my_slider", typeof(UnityEngine.UI.Slider)).GetComponent<UnityEngine.UI.Slider>();
            // A maximum of 10 lets a misread 5 show as 5 instead of being clamped to the default
            // maximum of 1.
            slider.maxValue = 10;
            return new List<GameObject> { new GameObject("Field", typeof(UnityEngine.UI.InputField), typeof(ForwardInputToSlider)), slider.gameObject };
        }, () => Assert.Equal(0.5f, slider.value), "frames 1", "set ForwardInputToSlider.my_field 0.5", "set ForwardInputToSlider.my_field 0,5");
    }

    [Fact]
    public void TheCameraStaysUnderTheMixesWindowAndAPressInTheViewEndsAMenuItemsSelection()
    {
        using (var run = new PlayerRun())
        {
            var log = run.FirstStart("down LeftAlt", "mouse 960 500", "down 0", "mouse 1060 500", "up 0", "up LeftAlt", "show CameraMovement2",
                "click File", "click MenuAbout", "down 0", "up 0", "key LeftControl+N", "frames 3", "key Return", "frames 2", "show ErrorPanel2");
            // The position is still the start one after the Alt drag, because the mixes window
            // held the camera still.
            Assert.Contains("at (0.00, 2.00, -3.00) facing (0.00, -0.55, 0.83)", ViewLine(log, 0));
            // Ctrl+N opened the new-mix window, which Return confirms without a name.
            Assert.Contains("[No Project Name] Please name your project", log);
        }
    }

    [Fact]
    public void A3DAssetsLodsAreListedInNameOrderAndEachBringsItsNormalMap()
    {
        using (var run = new PlayerRun())
        {
            string asset = run.PathOf("Stone");
            Directory.CreateDirectory(asset);
            // The files are written with LOD1 and High before LOD0, so the order of writing cannot
            // give the expected load order.
            foreach (var lod in new[] { "LOD1", "High", "LOD0" })
            {
                File.WriteAllText(Path.Combine(asset, "stone_" + lod + ".obj"), Cube);
                File.WriteAllBytes(Path.Combine(asset, "stone_Normal_" + lod + ".png"), new Texture2D(4, 4).EncodeToPNG());
            }
            var log = run.FirstStart(MixTests.NewMix.Concat(new[] { "call BaseLayer.set_MeshType 1", "call BaseLayer.Load3DAsset " + asset, "frames 5",
                "set CustomMeshLoader.LODDropdown LOD1", "frames 3" }).ToArray());
            // Whatever order the folder lists them in, High comes first by name and is skipped, so LOD0 loads first.
            string lod0 = "Loaded 1 mesh parts from " + Path.Combine(asset, "stone_LOD0.obj");
            // The load line for LOD0 must come before any mention of the LOD1 mesh.
            Assert.True(log.Contains(lod0) && log.IndexOf(lod0) < log.IndexOf("stone_LOD1.obj"), log);
            // Choosing LOD1 also loads the normal map with the same suffix.
            Assert.Contains("UpdateNormalLOD::NormalMapLODPath = " + Path.Combine(asset, "stone_Normal_LOD1.png"), log);
        }
    }
}
