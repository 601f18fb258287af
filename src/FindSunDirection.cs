/*
 * Opens a file browser for a skybox image and, once one is picked, sets it as an equirectangular
 * skybox and as this object's texture. It then bakes a 2048 cubemap from this object's position
 * for custom reflections. It finds the brightest UV in the image and maps it to points on this
 * object's mesh. A directional light is placed at the first of those points, facing the object.
 */
using UnityEngine;

public class FindSunDirection : MonoBehaviour {

    public const int FACE_FRONT = 0;
    public const int FACE_BACK = 1;
    public const int FACE_LEFT = 2;
    public const int FACE_RIGHT = 3;
    public const int FACE_UP = 4;
    public const int FACE_DOWN = 5;

    private Texture2D m_srcTexture;
    private float m_direction;
    // Use this for initialization
    void Start () {
        // LoadCustomSkybox is the callback, so nothing below runs until a path is chosen.
        Singleton<BrowseWrapper>.Instance.Browse(LoadCustomSkybox, BrowseWrapper.Type.FileOpen, "Custom", string.Empty, BrowseWrapper.ExtensionFilterPreset.Skyboxes, null, false);

    }

    private void LoadCustomSkybox(string path)
    {
        MeshFilter mf = GetComponent<MeshFilter>();
        MeshRenderer renderer = GetComponent<MeshRenderer>();
        RenderTexture tex = Singleton<FreeImageManager>.Instance.LoadImage(path, false, false, true, false, false);
        m_srcTexture = TextureHelper.RenderTextureToTexture2D(tex, FreeImageManager.ChannelsPerMap.RGBA, 32, true);

        RenderSettings.skybox.shader = Shader.Find("Skybox/Equirectangular");
        RenderSettings.skybox.SetTexture("_Tex", tex);
        m_direction = 180f;

        // Mipmapped float cubemap rendered by a throwaway camera at this object's position with no
        // rotation, which is destroyed straight after.
        Cubemap cubemap = new Cubemap(2048, TextureFormat.RGBAFloat, true);

        GameObject go = new GameObject("CubemapCamera");
        go.AddComponent<Camera>();
        go.transform.position = this.transform.position;
        go.transform.rotation = Quaternion.identity;
        go.GetComponent<Camera>().RenderToCubemap(cubemap);

        DestroyImmediate(go);

        RenderSettings.defaultReflectionMode = UnityEngine.Rendering.DefaultReflectionMode.Custom;
        RenderSettings.customReflection = cubemap;
        // Matches the cubemap's face size.
        RenderSettings.defaultReflectionResolution = 2048;


        renderer.sharedMaterial.mainTexture = tex;
        Vector2 brightest = TextureHelper.BrightestUV(tex);
        Vector3[] points = mf.mesh.GetMappedPoints(brightest);
        Debug.Log("Num of points returned: " + points.Length);
        Debug.Log("Brightest UV: " + brightest);
        // points[0] assumes the mesh mapping returned at least one point.
        Debug.Log("worldPos: " + points[0]);
        Vector3 dir = points[0] - transform.position;
        GameObject light = new GameObject("Light");
        light.transform.SetPositionAndRotation(points[0], Quaternion.identity);
        // For a directional light only the rotation counts, so this makes it shine from the
        // brightest point toward the object's origin.
        light.transform.LookAt(this.transform);
        Light l = light.AddComponent<Light>();
        l.type = LightType.Directional;
    }
}
