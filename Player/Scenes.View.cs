namespace Player
{
    public static partial class Scenes
    {
        /// <summary>The main scene's objects for the view, camera, base layer, hotkeys, preferences and menus (entries as in Scenes.cs), after its core objects.</summary>
        static readonly string[] ViewObjects =
        {
            "CameraRig/focusTransform:",
            "ViewportObjects/customMeshParent:",
            "ViewportObjects/_3DMeshParent:",
            // What each base type shows: the ground, the 3D asset's mesh or the custom mesh.
            "=BaseLayer.PlaneObjects: GroundPlanes",
            "=BaseLayer.MeshAssetObjects: _3DMeshParent",
            "=BaseLayer.MeshCustomObjects: customMeshParent",
            "Sun: Light",
            "MainCanvas/LeftPanelEdge: Image ResizePanel",
            "MainCanvas/CustomMeshScale: InputField MeshScaleListener",
            // One render-mode dropdown: its options name the modes of the workflow, a choice (or keys 1-9) picks one.
            "MainCanvas/RendermodeDropdown: Dropdown",
            "=HotkeyListener.Rendermode: RendermodeDropdown",
            "=RenderModeController.renderDropdown: RendermodeDropdown",
            "+RendermodeDropdown.onValueChanged: RenderModeController.SelectShader",
            "=RenderModeController.NamesSpecular: Lit Albedo Specular Gloss Normal Displacement Occlusion",
            "=RenderModeController.ShadersSpecular: Lit Albedo Specular Gloss Normal Displacement Occlusion",
            "=RenderModeController.NamesMetalness: Lit Albedo Metalness Roughness Normal Displacement Occlusion",
            "=RenderModeController.ShadersMetalness: Lit Albedo Metalness Roughness Normal Displacement Occlusion",
            // The top menu: File with New (Ctrl+N), Preferences, About and Quit.
            "TopMenu/File: Image TopMenuButton",
            "File/FoldoutRect: VerticalLayoutGroup",
            "FoldoutRect/MenuNew: Image Button LayoutElement HotkeyItem",
            "=HotkeyItem.Keys: LeftControl N",
            "=HotkeyItem.NotifyObjects: File",
            "+MenuNew.onClick: PopupNewProject.SetActive true",
            "+MenuNew.onClick: File.ItemClicked",
            "FoldoutRect/MenuPreferences: Image Button LayoutElement",
            "+MenuPreferences.onClick: Preferences.SetActive true",
            "+MenuPreferences.onClick: Preferences.PrefsMegascansLibrary.Initialize",
            "+MenuPreferences.onClick: Preferences.PrefsUI.Initialize",
            "+MenuPreferences.onClick: File.ItemClicked",
            "FoldoutRect/MenuAbout: Image Button LayoutElement",
            "+MenuAbout.onClick: AboutCanvas.SetActive true",
            "+MenuAbout.onClick: File.ItemClicked",
            "FoldoutRect/MenuQuit: Image Button LayoutElement",
            "+MenuQuit.onClick: TopMenu.ExitApplication",
            // The About window: the terms link, and a close button that Esc clicks.
            "AboutCanvas/AboutTerms: Image Button",
            "+AboutTerms.onClick: AboutCanvas.OpenTOS",
            "AboutCanvas/AboutClose@400,300,0: Image Button HotkeyButtonSimple",
            "+AboutClose.onClick: AboutCanvas.SetActive false",
            // Return confirms the new project window.
            "PopupNewProject/NewProjectReturn: HotkeyActions",
            "=HotkeyActions.Hotkeys: Return",
            "+NewProjectReturn.Action: PopupNewProject.PressedOK",
        };
    }
}
