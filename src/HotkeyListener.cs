/*
 * Routes keyboard input each frame. Awake registers every HotkeyItem that has keys and destroys
 * the rest. Unless a blocker is active, Update then dispatches hotkeys, the UI toggle, framing,
 * render-mode digit keys and skybox arrow keys. Instance holds the last listener to wake.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

public class HotkeyListener : MonoBehaviour
{
    public KeyCode HideUI = KeyCode.Space;
    List<HotkeyItem> hotkeyList = new List<HotkeyItem>();
    public static HotkeyListener Instance;
    public GameObject[] Blockers;
    MainCanvas mainCanvas;
    public Dropdown Rendermode;
    SkyboxController skyboxController;

    void Awake()
    {
        Instance = this;
        skyboxController = FindObjectOfType<SkyboxController>();
        mainCanvas = FindObjectOfType<MainCanvas>();
        // Only active objects are found here, so items activated or created later are never
        // registered.
        HotkeyItem[] foundItems = FindObjectsOfType<HotkeyItem>();
        for (int i = 0; i < foundItems.Length; i++)
        {
            if (foundItems[i].Keys.Length > 0)
            {
                foundItems[i].Initialize();
                hotkeyList.Add(foundItems[i]);
            }
            else
            {
                foundItems[i].KillMe();
            }
        }
    }

    void Update()
    {
        if (BlockHotkeys())
            return;

        if (Input.anyKeyDown)
        {
            // Hotkeys, the UI toggle and framing are all skipped while any UI element is selected.
            if (!EventSystem.current.currentSelectedGameObject)
            {
                foreach (HotkeyItem hotKey in hotkeyList)
                {
                    hotKey.CheckForHotkey();
                }
                if (Input.GetKeyDown(HideUI))
                {
                    mainCanvas.Toggle();
                }

                if (Input.GetKeyDown(KeyCode.F))
                {
                    // Holding either Shift key frames the objects with the default angle.
                    bool useDefaultAngle = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
                    StartCoroutine(CameraMovement2.Instance.FrameObjects(useDefaultAngle));
                }
            }
            
            // Digit keys also work while the render-mode dropdown or one of its children is
            // selected. Key 1 maps to option 0 and key 9 to option 8.
            if (!EventSystem.current.currentSelectedGameObject || EventSystem.current.currentSelectedGameObject == Rendermode.gameObject || EventSystem.current.currentSelectedGameObject.transform.IsChildOf(Rendermode.transform))
            {
                if (Input.GetKeyDown(KeyCode.Alpha1))
                {
                    SetRenderMode(0);
                }
                if (Input.GetKeyDown(KeyCode.Alpha2))
                {
                    SetRenderMode(1);
                }
                if (Input.GetKeyDown(KeyCode.Alpha3))
                {
                    SetRenderMode(2);
                }
                if (Input.GetKeyDown(KeyCode.Alpha4))
                {
                    SetRenderMode(3);
                }
                if (Input.GetKeyDown(KeyCode.Alpha5))
                {
                    SetRenderMode(4);
                }
                if (Input.GetKeyDown(KeyCode.Alpha6))
                {
                    SetRenderMode(5);
                }
                if (Input.GetKeyDown(KeyCode.Alpha7))
                {
                    SetRenderMode(6);
                }
                if (Input.GetKeyDown(KeyCode.Alpha8))
                {
                    SetRenderMode(7);
                }
                if (Input.GetKeyDown(KeyCode.Alpha9))
                {
                    SetRenderMode(8);
                }
            }
            // Arrow keys step the skybox even while UI is selected: Down passes true, Up passes
            // false. If both go down in one frame, only the Down step runs.
            if (Input.GetKeyDown(KeyCode.DownArrow))
            {
                skyboxController.Step(true);
            }
            else if (Input.GetKeyDown(KeyCode.UpArrow))
            {
                skyboxController.Step(false);
            }
        }
    }

    /// <summary>
    /// Sets the dropdown's selected index and closes its option list.
    /// </summary>
    void SetRenderMode(int index)
    {
        Rendermode.value = index;
        Rendermode.Hide();
    }

    /// <summary>
    /// Returns true if any non-null blocker is active in the hierarchy; an empty array never
    /// blocks.
    /// </summary>
    public bool BlockHotkeys()
    {
        for (int i = 0; i < Blockers.Length; i++)
        {
            if (Blockers[i] && Blockers[i].activeInHierarchy)
                return true;
        }
        return false;
    }
}
