/*
 * Renders thumbnails of a material, on a preview sphere or on a copy of a mesh, with a dedicated
 * camera. The image goes into a temporary render texture, is read back into a Texture2D and can
 * also be shown as a sprite. The export path builds a material from a global shader and samples
 * brightness from the work-resolution displacement. The import path picks a workflow from the
 * loaded maps and fills gaps with converted or flat textures, which it records in madeMaps. Both
 * go through SetMaterial, which destroys the previous material and its made maps, and then through
 * UpdateThumbWithHeight, which frames the sphere and renders. Awake must run first, since it
 * caches the shader IDs, the camera and the sphere's renderers.
 */
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.UI;

public class ThumbCamera : MonoBehaviour {

    /// <summary>
    /// Set in Awake, so it points to the most recently woken instance.
    /// </summary>
    public static ThumbCamera Instance;

    SkyboxController skyController;

    public Shader GlobalShaderMW, PrivateShaderMW;
    public Shader GlobalShader, PrivateShader;

    Camera cam;
    public Transform sphere, customMeshParent;
    /// <summary>
    /// The renderers SetMaterial assigns to: the sphere's at first, swapped to a mesh copy's by
    /// SetupCustomMesh and back by RevertToSphere.
    /// </summary>
    Renderer[] renderers;

    int invertSpecID, diffuseID, specularID, glossID, normalID, displaceID, occlusionID, metalnessID, albedoID;
    int heightMultiID;

    Material currentMat;
    // The flat and converted maps made for the import material; they go with it.
    List<Texture> madeMaps = new List<Texture>();

    /// <summary>
    /// The brightest red-channel value of the current displacement map, or 0.5 when none is
    /// sampled; FrameSphere reads it.
    /// </summary>
    float brightestSample;

    private void Awake() {
        Instance = this;
        skyController = FindObjectOfType<SkyboxController>();

        heightMultiID = Shader.PropertyToID("_HeightMultiplier");
        invertSpecID = Shader.PropertyToID("_UsingRoughness");

        diffuseID = Shader.PropertyToID("_Diffuse");
        specularID = Shader.PropertyToID("_Specular");

        glossID = Shader.PropertyToID("_Gloss");
        normalID = Shader.PropertyToID("_Normal");
        displaceID = Shader.PropertyToID("_Displacement");
        occlusionID = Shader.PropertyToID("_AO");

        albedoID = Shader.PropertyToID("_Albedo");
        metalnessID = Shader.PropertyToID("_Metalness");

        cam = GetComponent<Camera>();
        renderers = sphere.GetComponentsInChildren<Renderer>();

        transform.localPosition = new Vector3(transform.localPosition.x, 0, transform.localPosition.z);
    }

    /// <summary>
    /// Hides the sphere, copies meshGO under customMeshParent, then scales and places the parent
    /// from the copy's bounds. The copy stays until it is destroyed elsewhere, as SaveAssetThumb
    /// does.
    /// </summary>
    public void SetupCustomMesh(GameObject meshGO) {
        sphere.gameObject.SetActive(false);
        GameObject meshChildGO = Instantiate(meshGO, customMeshParent);

        // Each direct child of the copy is put on the sphere's layer, matching the layer of the
        // object this camera normally renders.
        foreach (Transform meshChild in meshChildGO.transform) {
            meshChild.gameObject.layer = sphere.gameObject.layer;
            CustomMeshLoader.DestroyChildren(meshChild.gameObject);
        }

        // The last copy's scale and place are undone first, as the bounds are measured in the world.
        customMeshParent.localScale = Vector3.one;
        customMeshParent.position = Vector3.zero;
        Bounds bounds = CustomMeshLoader.CalculateRendererBounds(customMeshParent.gameObject, false);
        Vector3 boundsSize = bounds.size;

        // A zero-size bounds makes longestSide 0, and the scale and position below become infinite
        // or NaN.
        float longestSide = Mathf.Max(boundsSize.x, boundsSize.y, boundsSize.z);

        Camera cam = GetComponent<Camera>();
        
        float pixRatio;
        // For a 200×100 pixel rect and a mesh deeper than it is tall, pixRatio is 1. Otherwise it
        // is shortest over longest, so 0.5 for 200×100 and 1 for a square, giving a targetSize of
        // 8 or 16.
        if (cam.pixelRect.width > cam.pixelRect.height && boundsSize.z > boundsSize.y) {
            pixRatio = 1f;
        }
        else {
            float longestPixelSide = Mathf.Max(cam.pixelRect.height, cam.pixelRect.width);
            float shortestPixelSide = Mathf.Min(cam.pixelRect.height, cam.pixelRect.width);

            pixRatio = shortestPixelSide/ longestPixelSide;
        }

        float targetSize = 16f* pixRatio;

        // Scales the longest side to targetSize: a longest side of 4 with a target of 16 gives a
        // scale of 4.
        var scale = 1f / longestSide * targetSize;
        customMeshParent.localScale = new Vector3(scale, scale, scale);

        // On each axis, size/2 + min is the bounds center, so this is center times scale, with y
        // negated and z pushed back by 10. A center of (1,2,0) at scale 4 gives (4,-8,-10).
        customMeshParent.position = new Vector3(
            boundsSize.x / longestSide* targetSize / 2f + bounds.min.x / longestSide * targetSize,
            -(boundsSize.y / longestSide * targetSize / 2f + bounds.min.y / longestSide * targetSize),
            -10f - (boundsSize.z / longestSide * targetSize / 2f + bounds.min.z / longestSide * targetSize)
        );
        // The copy's renderers now receive the next SetMaterial.
        renderers = customMeshParent.GetComponentsInChildren<Renderer>();
    }

    /// <summary>
    /// Shows the sphere again but leaves any mesh copy in place under customMeshParent.
    /// </summary>
    public void RevertToSphere() {
        sphere.gameObject.SetActive(true);
        renderers = sphere.GetComponentsInChildren<Renderer>();
    }

    /// <summary>
    /// Moves the sphere along local forward so that a sphere of the displaced radius fits in the
    /// view cone. Brightness 0.5 always gives an offset of 0.5; brightness 1 with scale 2 gives
    /// 1.5. The radius is 0.5 plus offset times StandardHeight, and dist = radius / sin(fov/2), so
    /// a 60° fov gives twice the radius.
    /// </summary>
    void FrameSphere(float brightestSample, float dispacementScale) {
        float sampleOffset = (brightestSample - 0.5F) * dispacementScale + 0.5F;
        float sampleBrightness = sampleOffset * LayerPrePacker.StandardHeight;
        float sphereRAdius = 0.5f + sampleBrightness;

        float halfFov = cam.fieldOfView / 2f;
        float dist = sphereRAdius / Mathf.Sin(halfFov* Mathf.Deg2Rad);

        Vector3 newPos = Vector3.forward * dist;

        sphere.localPosition = newPos;
    }

    public Texture2D UpdateThumbWithHeight(Image displayImage, int resolution, float heightMulti, bool import) {
        // There is no material before the first SetMaterial or after Finished, so nothing is
        // rendered.
        if(currentMat == null) {
            return null;
        }

        if (import) {
            float standardSceneDisplacement = LayerPrePacker.StandardHeight * 100f;

            // If heightMulti equals StandardHeight × 100, the multiplier is 1. Export passes
            // false, so its heightMulti is ignored and the sphere is framed with scale 1.
            float displacementMultiplier = 1f / standardSceneDisplacement * heightMulti;

            currentMat.SetFloat(heightMultiID, displacementMultiplier);

            FrameSphere(brightestSample, displacementMultiplier);
        }
        else {
            FrameSphere(brightestSample, 1f);
        }

        // Square temporary target with a 24-bit depth buffer and 8× MSAA, released after readback.
        RenderTexture rt = RenderTexture.GetTemporary(resolution, resolution, 24, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB, 8);

        Texture2D newTex = new Texture2D(resolution, resolution, TextureFormat.ARGB32, false);
        cam.targetTexture = rt;
        // Skybox and light are saved, forced to skybox 0, intensity 1 and rotation 0 for the
        // render, then restored. The thumbnail therefore does not depend on the user's current
        // scene settings.
        int oldskybox = skyController.EnabledSkybox();

        float oldIntensity = CameraSettings.Instance.LightIntensity;
        float oldRotation = CameraSettings.Instance.LightRotation;
        skyController.EnableSkybox(0);

        CameraSettings.Instance.LightIntensity = 1f;
        CameraSettings.Instance.LightRotation = 0f;

        cam.Render();

        skyController.EnableSkybox(oldskybox);

        CameraSettings.Instance.LightIntensity = oldIntensity;
        CameraSettings.Instance.LightRotation = oldRotation;

        // ReadPixels copies from the active render texture, so rt must be active during the read;
        // clearing it afterwards restores the default target.
        RenderTexture.active = rt;
        newTex.ReadPixels(new Rect(0, 0, resolution, resolution), 0, 0);
        RenderTexture.active = null;

        // Apply uploads the read pixels to the GPU copy of the texture.
        newTex.Apply();

        // A sprite is made on every call, even when no image is given to show it. The caller owns
        // the returned texture.
        Sprite newSprite = Sprite.Create(newTex, new Rect(0, 0, resolution, resolution), new Vector2(0.5f, 0.5f));
        if (displayImage) displayImage.sprite = newSprite;
        RenderTexture.ReleaseTemporary(rt);

        return newTex;
    }

    /// <summary>
    /// The material is destroyed by Finished right after rendering; the returned texture stays
    /// valid.
    /// </summary>
    public Texture2D CreateThumbForExport(Image displayImage, int resolution, float heightMulti) {
        SetMaterial(new Material(Mixer.UsingMetalnessWorkflow ? GlobalShaderMW : GlobalShader));
        BlitLoop preppingLoop = BlitLoop.WorkResLoop;
        // Brightness comes from the red channel of the loop's displacement, or 0.5 when that loop
        // has none.
        brightestSample = preppingLoop.DisplaceRT != null ? preppingLoop.DisplaceRT.BrightestChannelValues(true, false, false, false, false).x : .5f;
        Texture2D newTex = UpdateThumbWithHeight(displayImage, resolution, heightMulti, false);
        Finished();
        return newTex;
    }

    public Texture2D CreateThumbForImport(Image displayImage, int resolution, ImportSurface impSurf, float heightMulti) {
        int metalnessMapCount = 0;
        int specularMapCount = 0;
        // These count the loaded maps of each workflow. The metalness workflow wins only when it
        // has strictly more; a tie, including no maps at all, uses specular.
        if (impSurf.Metalness.LoadedMap != null) metalnessMapCount++;
        if (impSurf.Albedo.LoadedMap != null) metalnessMapCount++;

        if (impSurf.Diffuse.LoadedMap != null) specularMapCount++;
        if (impSurf.Specular.LoadedMap != null) specularMapCount++;

        bool useMW = metalnessMapCount > specularMapCount;

        Debug.LogWarning("Make thumb, metalness workflow: " + useMW);

        Material mat = new Material(useMW ? PrivateShaderMW : PrivateShader);

        Texture diffuse = null, specular = null, albedo = null, metalness = null;
        Texture gloss = null, AO = null, normal = null;
        RenderTexture displace = null;

        if (useMW) {
            // Albedo uses the loaded map, or a conversion when diffuse or metalness exists, and is
            // otherwise left null. Metalness uses the loaded map, or a conversion from specular,
            // and is otherwise null.
            if (impSurf.Albedo.LoadedMap) {
                albedo = impSurf.Albedo.LoadedMap;
            }
            else if (impSurf.Diffuse.LoadedMap || impSurf.Metalness.LoadedMap) {
                albedo = MapConverter.Instance.CreateAlbedoMap(impSurf.Diffuse.LoadedMap, impSurf.Specular.LoadedMap, impSurf.Metalness.LoadedMap);
            }
            if (impSurf.Metalness.LoadedMap) {
                metalness = impSurf.Metalness.LoadedMap;
            }
            else if (impSurf.Specular.LoadedMap) {
                metalness = MapConverter.Instance.CreateMetalnessMap(impSurf.Specular.LoadedMap);
            }
        }
        else {
            if (impSurf.Diffuse.LoadedMap) {
                diffuse = impSurf.Diffuse.LoadedMap;
            }
            else if (impSurf.Albedo.LoadedMap) {
                diffuse = MapConverter.Instance.CreateDiffuseMap(impSurf.Albedo.LoadedMap, impSurf.Metalness.LoadedMap);
            }
            if (impSurf.Specular.LoadedMap) {
                specular = impSurf.Specular.LoadedMap;
            }
            else {
                // Unlike diffuse, specular always falls back to a conversion, even when albedo and
                // metalness are both missing.
                specular = MapConverter.Instance.CreateSpecularMap(impSurf.Albedo.LoadedMap, impSurf.Metalness.LoadedMap);
            }
        }
        if (impSurf.Gloss.LoadedMap) {
            gloss = impSurf.Gloss.LoadedMap;
        }
        else if (impSurf.Roughness.LoadedMap) {
            gloss = impSurf.Roughness.LoadedMap;
            mat.SetFloat(invertSpecID, 1f);
        }
        else {
            gloss = TextureHelper.FlatTexture2D(new Color(0.22f, 0.22f, 0.22f, 1.0f),
                TextureFormat.RGB24, false, true);
        }

        if (impSurf.AO.LoadedMap) {
            AO = impSurf.AO.LoadedMap;
        }
        else {
            AO = TextureHelper.FlatTexture2D(Color.white, TextureFormat.RGB24);
        }

        if (impSurf.Normal.LoadedMap) {
            normal = impSurf.Normal.LoadedMap;
        }
        else {
            // Flat tangent-space normal, pointing straight out of the surface.
            normal = TextureHelper.FlatTexture2D(new Color(0.5f, 0.5f, 1f, 1f), TextureFormat.RGB24, false, true);
        }

        if (impSurf.Displacement.LoadedMap) {
            displace = impSurf.Displacement.LoadedMap;
        }
        else {
            displace = TextureHelper.FlatRenderTexture(Color.gray, RenderTextureFormat.R8, false, true, null);
        }

        if (useMW) {
            mat.SetTexture(albedoID, albedo);
            mat.SetTexture(metalnessID, metalness);
        }
        else {
            mat.SetTexture(diffuseID, diffuse);
            mat.SetTexture(specularID, specular);
        }
        mat.SetTexture(glossID, gloss);
        mat.SetTexture(occlusionID, AO);
        mat.SetTexture(normalID, normal);
        mat.SetTexture(displaceID, displace);

        SetMaterial(mat);
        // Any map that is not the LoadedMap of one of the surface's maps was made here and is
        // recorded for destruction by the next SetMaterial. Loaded maps are never recorded. This
        // must follow SetMaterial(mat), which clears the list; recording first would destroy the
        // new maps.
        foreach (Texture map in new Texture[] { diffuse, specular, albedo, metalness, gloss, AO, normal, displace })
            if (map != null && !impSurf.AllMaps.Exists(m => m.LoadedMap == map)) madeMaps.Add(map);

        brightestSample = displace != null ? displace.BrightestChannelValues(true, false, false, false, false).x : .5f;

        // Import passes true, so heightMulti is applied. The material stays current after return,
        // unlike the export path, until the next SetMaterial or Finished.
        Texture2D newTex = UpdateThumbWithHeight(displayImage, resolution, heightMulti, true);
        diffuse = null;
        specular = null;
        albedo = null;
        metalness = null;
        gloss = null;
        AO = null;
        normal = null;
        displace = null;
        return newTex;
    }

    /// <summary>
    /// Assigns sharedMaterial, so every renderer in the current list shares this one material
    /// instance. The material it replaces is destroyed, with the maps made for it.
    /// </summary>
    void SetMaterial(Material mat) {
        Destroy(currentMat);
        foreach (Texture made in madeMaps) Destroy(made);
        madeMaps.Clear();
        currentMat = mat;
        foreach (Renderer renderer in renderers)
            renderer.sharedMaterial = mat;
    }

    /// <summary>
    /// Builds the preview for the current base type, renders an export thumbnail and writes it as
    /// PNG, overwriting any file already at thumbPath.
    /// </summary>
    public void SaveAssetThumb(string thumbPath, int resolution) {
        // DestroyImmediate removes the old copy at once. A deferred Destroy would leave it under
        // customMeshParent, and its bounds would be measured with the new copy's.
        if (customMeshParent.childCount > 0) {
            DestroyImmediate(customMeshParent.GetChild(0).gameObject);
        }
        // Base types with no case keep the current preview as it is.
        switch (BaseLayer.CurrentBaseType) {
            case BaseLayer.BaseType.Plane:
                RevertToSphere();
                break;
            case BaseLayer.BaseType.MeshAsset:
                //Add 3D asset
                SetupCustomMesh(CustomMeshLoader.Instance._3DMeshParent.transform.GetChild(0).gameObject);
                break;
            case BaseLayer.BaseType.MeshCustom:
                //Add custom mesh
                SetupCustomMesh(CustomMeshLoader.Instance.customMeshParent.transform.GetChild(0).gameObject);
                break;
        }

        // The mesh must be set up before this call, so its renderers are the ones that receive the
        // new material.
        Texture2D newTex = CreateThumbForExport(null, resolution, LayerPrePacker.StandardHeight);

        byte[] bytes = newTex.EncodeToPNG();
        File.WriteAllBytes(thumbPath, bytes);

        // The material made by CreateThumbForExport went with Finished.
        Destroy(newTex);
    }

    /// <summary>
    /// Destroys the current material and its made maps; every current renderer's sharedMaterial
    /// becomes null.
    /// </summary>
    public void Finished() {
        SetMaterial(null);
    }
}
