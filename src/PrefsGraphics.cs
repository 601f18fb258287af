/*
 * Fills labels with the graphics device, rendering API, shader level, texture limit, memory and
 * operating system from Unity's SystemInfo each time the panel is enabled.
 */
using UnityEngine;
using UnityEngine.UI;

public class PrefsGraphics : MonoBehaviour {
    public Text CardVRAM, CardName, CardVersion, MaxTextureSize, ShaderLevel, Multithreaded, OS, RenderingApi, RAM;

    void OnEnable()
    {
        CardName.text = SystemInfo.graphicsDeviceName;
        CardVersion.text = "Version: " + SystemInfo.graphicsDeviceVersion;
        MaxTextureSize.text = "Max texture size: " + SystemInfo.maxTextureSize;
        ShaderLevel.text = "Shader level: " + SystemInfo.graphicsShaderLevel;
        Multithreaded.text = "Multithreaded: " + SystemInfo.graphicsMultiThreaded;
        // SystemInfo reports both memory sizes in megabytes, hence the MB suffix.
        CardVRAM.text = "Estimated VRAM : " + SystemInfo.graphicsMemorySize + " MB";
        OS.text = SystemInfo.operatingSystem;
        RAM.text = "RAM: " + SystemInfo.systemMemorySize.ToString() + " MB";
        RenderingApi.text = "Running API: " + SystemInfo.graphicsDeviceType.ToString();
    }
}
