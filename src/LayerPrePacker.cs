/*
 * Rebuilds each scan layer's "tweaked" render textures from its source textures, which the rest of
 * the program reads after this pass. SetupTweakTextures first frees or allocates targets by layer
 * type, workflow and clipping links. AdjustLayerTextures then fills them either by planar UV
 * adjustment with channel packing (AO into the colour texture's alpha, gloss into the normal map's
 * alpha) or by hexaplanar projection onto the viewport meshes. It finishes with colour, gloss and
 * frequency tweaks and blits linked clipping layers onto the layer. Awake must run first, since it
 * caches shader property IDs and builds the shared materials. The hexaplanar paths also need
 * UpdateViewportMeshInfo to have filled the mesh list, the matrices and the world-position and
 * world-normal masks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

#pragma warning disable 0414

/// <summary>
/// Scene component used as a singleton. The layer-processing methods all share the materials,
/// property IDs and mask textures that Awake and UpdateViewportMeshInfo set up.
/// </summary>
public class LayerPrePacker : MonoBehaviour {
    public bool FrequencyNormalsPushedByDisplacement = false;
    /// <summary>
    /// Assigned in Awake; if several instances exist, the one whose Awake ran last is the one other
    /// code reaches.
    /// </summary>
    public static LayerPrePacker Instance;
    public Shader AdjustUV;
    public Shader AdjustUVNormals;
    public Shader AdjustUVDisplacement;
    public Shader ShiftColor;
    public Shader ShiftAlpha;
    public Shader PackRedIntoAlpha;
    public Shader PackGlossInNormalAlpha;
    /// <summary>
    /// Chooses the dilation mode in DoDilate: extrapolated bleeding towards a background colour, or
    /// bleeding limited by the base layer's UV mask.
    /// </summary>
    public bool UseExtrapolatedDilation;
    /// <summary>
    /// Shader property IDs, resolved once in Awake through Shader.PropertyToID so that each
    /// material property set uses an integer ID rather than a string.
    /// </summary>
    private int opacityID;
    private int scaleOffsetUVID;
    private int uvRotateID;
    private int alphaTexture;
    private int colorOffset;
    private int alphaOffset;
    private int metalnessID;
    private int frequencyLow;
    private int frequencyHigh;
    private int frequencyBalance;
    private int frequencyFlatVector;
    private int heightMultiplier;
    private int hexaplanarSourceMeters;
    private int dilationSteps;
    private int hexaplanarRadius;
    private int hexaplanarHeightInfluence;
    private int hexaplanarScale;
    private int hexaplanarRotPosX;
    private int hexaplanarRotNegX;
    private int hexaplanarRotPosY;
    private int hexaplanarRotNegY;
    private int hexaplanarRotPosZ;
    private int hexaplanarRotNegZ;
    private int hexaplanarOffsetX;
    private int hexaplanarOffsetY;
    private int hexaplanarOffsetZ;
    private int hexaplanarWorldNormals;
    private int hexaplanarWorldPosition;
    private int displacementID;
    private int centerID;
    private int clampMaskXID;
    private int clampMaskYID;

    /// <summary>
    /// Shared materials built once in Awake and reused for every layer. Each call sets its own
    /// properties on them before blitting, so values left over from an earlier layer remain until
    /// overwritten.
    /// </summary>
    private Material shiftColorMat;
    private Material shiftAlphaMat;
    private Material packAlphaMat;
    private Material packAlphaMatNormals;
    private Material adjustUVMat;
    /// <summary>
    /// Normal-map variant of the UV adjustment material; ApplyStandardTweaksAndPacking uses it only
    /// for the packed normals and gloss texture.
    /// </summary>
    private Material adjutUVMatNormals;
    private Material adjustUVMatDisplacement;
    private Material displacementDiffMaterial;
    public Shader HexaplanarWorldNormals;
    public Shader HexaplanarWorldPos;
    public Shader HexaplanarMapUnwrapped;
    public Shader HexaplanarNormalsUnwrapped;
    public Shader HexaplanarDisplacementUnwrapped;
    /// <summary>
    /// Projection materials; PreDilatedHexaplanarProject configures them per call and then unbinds
    /// the world textures from them.
    /// </summary>
    private Material hexWorldNormalsMat;
    private Material hexWorldPosMat;
    private Material hexMapMat;
    private Material hexNormalsMat;
    private Material hexDisplacementMat;
    /// <summary>
    /// Per-texel world position and world normal of the viewport meshes, stored as float textures
    /// at working resolution. Created lazily and refreshed by UpdateHexaplanarMasks; every
    /// hexaplanar projection samples them.
    /// </summary>
    private RenderTexture worldPos;
    private RenderTexture worldNormals;
    /// <summary>
    /// Filled by UpdateViewportMeshInfo. Meshes and matrices are paired by index when the meshes
    /// are drawn, so both arrays must list the objects in the same order.
    /// </summary>
    private Mesh[] viewportMeshes;
    private Transform[] viewPortObjectTransforms;
    private Matrix4x4[] viewportMatrices;

    public enum ProjectionPlane { None, Top, Bottom, Left, Right, Front, Back };
    /// <summary>
    /// Divides the displacement scale in both strength helpers, so with 0.1 a DisplacementScale of
    /// 1 gives a factor of 10. It is also sent to shaders as a global in Awake.
    /// </summary>
    public static float StandardHeight = .1f;
    /// <summary>
    /// Bleeding steps passed to the dilation helpers; at zero or below, DoDilate leaves the texture
    /// unchanged.
    /// </summary>
    public int DilationBleeding = 10;

    /// <summary>
    /// Resolves every shader property ID before any material is built, so later methods can use the
    /// IDs on any material. The shader fields must be assigned before this runs.
    /// </summary>
    void Awake () {
        Instance = this;

        opacityID = Shader.PropertyToID("_Opacity");
        clampMaskXID = Shader.PropertyToID("_ClampMaskX");
        clampMaskYID = Shader.PropertyToID("_ClampMaskY");
        displacementID = Shader.PropertyToID("_Displacement");
        dilationSteps = Shader.PropertyToID("_Steps");
        scaleOffsetUVID = Shader.PropertyToID("_ScaleOffsetUV");
        uvRotateID = Shader.PropertyToID("_RotateUV");
        alphaTexture = Shader.PropertyToID("_ATex");
        metalnessID = Shader.PropertyToID("_Metalness");
        colorOffset = Shader.PropertyToID("_ColorOffset");
        alphaOffset = Shader.PropertyToID("_AlphaOffset");
        frequencyHigh = Shader.PropertyToID("_FreqHigh");
        frequencyLow = Shader.PropertyToID("_FreqLow");
        frequencyBalance = Shader.PropertyToID("_FreqBalance");
        frequencyFlatVector = Shader.PropertyToID("_FlatVector");
        heightMultiplier = Shader.PropertyToID("_HeightMultiplier");
        centerID = Shader.PropertyToID("_Center");
        hexaplanarRadius = Shader.PropertyToID("_Radius");
        hexaplanarHeightInfluence = Shader.PropertyToID("_HeightInfluence");
        hexaplanarScale = Shader.PropertyToID("_ScaleUV");
        hexaplanarSourceMeters = Shader.PropertyToID("_SourceMeters");
        hexaplanarRotPosX = Shader.PropertyToID("_xPosRotation");
        hexaplanarRotNegX = Shader.PropertyToID("_xNegRotation");
        hexaplanarRotPosY = Shader.PropertyToID("_yPosRotation");
        hexaplanarRotNegY = Shader.PropertyToID("_yNegRotation");
        hexaplanarRotPosZ = Shader.PropertyToID("_zPosRotation");
        hexaplanarRotNegZ = Shader.PropertyToID("_zNegRotation");
        hexaplanarOffsetX = Shader.PropertyToID("_OffsetXPlane");
        hexaplanarOffsetY = Shader.PropertyToID("_OffsetYPlane");
        hexaplanarOffsetZ = Shader.PropertyToID("_OffsetZPlane");
        hexaplanarWorldNormals = Shader.PropertyToID("_WorldNormals");
        hexaplanarWorldPosition = Shader.PropertyToID("_WorldPosition");
        // Set only here, so changing StandardHeight at runtime changes the C# strength factors but
        // leaves the shader global at its Awake value.
        Shader.SetGlobalFloat("_StandardHeightMulti", StandardHeight);

        // Materials created here live for the component's lifetime and are shared by all layers.
        shiftAlphaMat = new Material(ShiftAlpha);
        shiftColorMat = new Material(ShiftColor);
        packAlphaMat = new Material(PackRedIntoAlpha);
        packAlphaMatNormals = new Material(PackGlossInNormalAlpha);

        adjustUVMat = new Material(AdjustUV);
        adjutUVMatNormals = new Material(AdjustUVNormals);
        adjustUVMatDisplacement = new Material(AdjustUVDisplacement);
        hexMapMat = new Material(HexaplanarMapUnwrapped);
        hexNormalsMat = new Material(HexaplanarNormalsUnwrapped);
        hexDisplacementMat = new Material(HexaplanarDisplacementUnwrapped);
        hexWorldNormalsMat = new Material(HexaplanarWorldNormals);
        hexWorldPosMat = new Material(HexaplanarWorldPos);
    }

    /// <summary>
    /// Rebuilds one layer's tweaked textures. It ensures targets exist via SetupTweakTextures,
    /// fills them by the path for the layer type and base type, then blends linked clipping layers
    /// in. exporting only affects blur quality, through PerformanceSettings.
    /// </summary>
    public void AdjustLayerTextures (ScanLayer layer, bool exporting = false) {
        if (layer == null) {
            Debug.LogError("Layer is null");
            return;
        }
        // Must run before any branch below, because those branches write into the Tweaked textures
        // and SetupTweakTextures is what allocates, reallocates or destroys them.
        SetupTweakTextures(layer);

        // FoldoutShow and HexaplanarMapped are set to match the path taken, true for hexaplanar
        // projection and false for planar. The Object branch sets neither of them.
        switch (layer.Settings.Type) {
            case ScanLayer.LayerType.Surface:
                // On a Plane base the layer is UV-adjusted in texture space; on any other base
                // type it is projected onto the viewport meshes.
                if (BaseLayer.CurrentBaseType == BaseLayer.BaseType.Plane) {
                    ApplyStandardTweaksAndPacking(layer, exporting);
                    layer.Settings.FoldoutShow = false;
                    layer.HexaplanarMapped = false;
                } else {
                    ApplyHexaplanarTweaksAndPacking(layer);
                    layer.Settings.FoldoutShow = true;
                    layer.HexaplanarMapped = true;
                }
                break;
            case ScanLayer.LayerType.Atlas:
                if (BaseLayer.CurrentBaseType == BaseLayer.BaseType.Plane) {
                    ApplyStandardTweaksAndPacking(layer, exporting);
                    layer.Settings.FoldoutShow = false;
                    layer.HexaplanarMapped = false;
                } else {
                    ApplyHexaplanarTweaksAndPacking(layer);
                    layer.Settings.FoldoutShow = true;
                    layer.HexaplanarMapped = true;
                }
                break;
            case ScanLayer.LayerType.Object:
                // Object layers always take the planar path, whatever the base type.
                ApplyStandardTweaksAndPacking(layer, exporting);
                break;
            case ScanLayer.LayerType.Solid:
            case ScanLayer.LayerType.Liquid:
                // Solid and Liquid layers project only when the base is not a plane and the layer
                // has clipping layers. Without clipping layers SetupTweakTextures gives them 1 x 1
                // textures, so the cheap planar path is used.
                if (BaseLayer.CurrentBaseType == BaseLayer.BaseType.Plane || layer.LinkedClippingLayers.Count == 0) {
                    ApplyStandardTweaksAndPacking(layer, exporting);
                    layer.Settings.FoldoutShow = false;
                    layer.HexaplanarMapped = false;
                } else {
                    ApplyHexaplanarTweaksAndPacking(layer);
                    layer.Settings.FoldoutShow = true;
                    layer.HexaplanarMapped = true;
                }
                break;
            // Scatter and GenerateMap layers get no texture work here, though the clipping-layer
            // blend at the end of the method still runs for them.
            case ScanLayer.LayerType.Scatter:
                break;
            case ScanLayer.LayerType.Paint:
                // Paint copies are straight, unmodified blits of the sources. Each is written only
                // when both the source and its copy exist, and copies exist only while the layer
                // has clipping layers.
                if (layer.SourceNormals && layer.TweakedNormalsPaint) {
                    Graphics.Blit(layer.SourceNormals, layer.TweakedNormalsPaint);
                }
                if (layer.SourceDisplacement && layer.TweakedDisplacementPaint) {
                    Graphics.Blit(layer.SourceDisplacement, layer.TweakedDisplacementPaint);
                }
                if (layer.SourceDiffuse && layer.TweakedDiffusePaint) {
                    Graphics.Blit(layer.SourceDiffuse, layer.TweakedDiffusePaint);
                }
                if (layer.SourceGloss && layer.TweakedGlossPaint) {
                    Graphics.Blit(layer.SourceGloss, layer.TweakedGlossPaint);
                }
                if (layer.SourceSpecular && layer.TweakedSpecularPaint) {
                    Graphics.Blit(layer.SourceSpecular, layer.TweakedSpecularPaint);
                }
                break;
            case ScanLayer.LayerType.Noise:
                // On a non-plane base, noise is projected: displacement first, with a null source
                // so the projection material reads only the displacement input, then the normals.
                // Default hexaplanar settings are created when missing because the projection
                // reads them.
                if (BaseLayer.CurrentBaseType != BaseLayer.BaseType.Plane) {
                    if (layer.Settings.Hexaplanar == null) {
                        layer.Settings.Hexaplanar = new HexaplanarProjectionSettings();
                    }
                    Debug.Log("Hexaplanar mapping " + layer.Settings.Label);
                    layer.Settings.FoldoutShow = true;
                    layer.HexaplanarMapped = true;
                    float displacementForce = ProjectionDisplacementStrength(layer);
                    PreDilatedHexaplanarProject(layer, null, layer.TweakedDisplacement, layer.SourceDisplacement, displacementForce, worldPos, worldNormals, ref hexDisplacementMat, Color.gray);
                    PreDilatedHexaplanarProject(layer, layer.SourceNormals, layer.TweakedNormalsGloss, layer.SourceDisplacement, displacementForce, worldPos, worldNormals, ref hexNormalsMat, new Color(.5f, .5f, 1f), true);
                }
                else if (layer.LinkedClippingLayers.Count > 0 && layer.SourceDisplacement) {
                    layer.Settings.FoldoutShow = false;
                    layer.HexaplanarMapped = false;
                    TextureHelper.NormalsFromDisplacement(layer.SourceDisplacement, ref layer.TweakedNormalsGloss, 1f, true);
                    Graphics.Blit(layer.SourceDisplacement, layer.TweakedDisplacement);
                } else {
                    layer.Settings.FoldoutShow = false;
                    layer.HexaplanarMapped = false;
                }
                break;
            case ScanLayer.LayerType.GenerateMap:
                break;
            default:
                break;
        }

        // StackIndex is compared with the last index of ScanLayers, which the inline comment
        // treats as the bottom layer. The clipping blend is skipped only for that layer.
        int index = layer.StackIndex();
        if (index != LayerOrganizer.Instance.ScanLayers.Count - 1) {    //If it's not the bottom layer
            foreach (ScanLayer clipperLayer in layer.LinkedClippingLayers) {
                // Each visible clipping layer is blitted onto this one, but only while this
                // layer's own opacity is above zero.
                if (clipperLayer.Settings.Visible && layer.Settings.Opacity > 0f) {
                    LayerBlitter.Instance.LayerToLayerBlit(clipperLayer, layer, PerformanceSettings.Instance.UseHighQualityBlur(exporting));
                }
            }
        }
    }

    /// <summary>
    /// Projects each source through the hexaplanar shaders into the tweaked targets. Temporaries
    /// are used wherever two projections must be packed into one texture, and reflectance offsets
    /// are applied at the end.
    /// </summary>
    private void ApplyHexaplanarTweaksAndPacking(ScanLayer layer) {
        if (layer.Settings.Hexaplanar == null) {
            layer.Settings.Hexaplanar = new HexaplanarProjectionSettings();
        }
        // Displacement strength taken from the hexaplanar Scale, shared by every projection below
        // so the displacement-driven shifts match across all maps.
        float displacementForce = ProjectionDisplacementStrength(layer);
        // Local pack material, destroyed once both packing blits are done; the shared packAlphaMat
        // is left untouched by this path.
        Material packRedIntoAlpha = new Material(PackRedIntoAlpha);
        if (layer.TweakedDiffuseAO) {
            // Temporaries copy the target's descriptor so that size and format match for the
            // packing blit. Repeat wrap lets the projection sample across texture edges.
            RenderTexture tempTarget = RenderTexture.GetTemporary(layer.TweakedDiffuseAO.descriptor);
            tempTarget.wrapMode = TextureWrapMode.Repeat;
            RenderTexture tempAOTarget = RenderTexture.GetTemporary(layer.TweakedDiffuseAO.descriptor);
            tempAOTarget.wrapMode = TextureWrapMode.Repeat;
            // Background colours fill texels that receive no projection: the diffuse channel's
            // average colour for diffuse, and white for AO.
            PreDilatedHexaplanarProject(layer, layer.SourceDiffuse, tempTarget, layer.SourceDisplacement, displacementForce, worldPos, worldNormals, ref hexMapMat, layer.Settings.DiffuseChannel.AverageColor);
            PreDilatedHexaplanarProject(layer, layer.SourceAO, tempAOTarget, layer.SourceDisplacement, displacementForce, worldPos, worldNormals, ref hexMapMat, Color.white);

            // Packs the projected AO with the projected diffuse into TweakedDiffuseAO, using AO as
            // _ATex. Both temporaries are released right after, so nothing else may keep a
            // reference to them.
            packRedIntoAlpha.SetTexture(alphaTexture, tempAOTarget);
            Graphics.Blit(tempTarget, layer.TweakedDiffuseAO, packRedIntoAlpha);
            RenderTexture.ReleaseTemporary(tempAOTarget);
            RenderTexture.ReleaseTemporary(tempTarget);
        }

        if (layer.TweakedSpecular) {
            // Specular is projected straight into its target, with a mid-dark grey as the fallback
            // colour.
            PreDilatedHexaplanarProject(layer, layer.SourceSpecular, layer.TweakedSpecular, layer.SourceDisplacement, displacementForce, worldPos, worldNormals, ref hexMapMat, new Color(.2f, .2f, .2f));
        }

        if (layer.TweakedNormalsGloss) {
            RenderTexture tempTarget = RenderTexture.GetTemporary(layer.TweakedNormalsGloss.descriptor);
            tempTarget.wrapMode = TextureWrapMode.Repeat;
            RenderTexture tempGlossTarget = RenderTexture.GetTemporary(layer.TweakedNormalsGloss.descriptor);
            tempGlossTarget.wrapMode = TextureWrapMode.Repeat;
            // tempTarget receives the projected gloss and tempGlossTarget the projected normals.
            // The normals use the normal-map path, which draws the meshes and dilates, and falls
            // back to a flat normal colour.
            PreDilatedHexaplanarProject(layer, layer.SourceGloss, tempTarget, layer.SourceDisplacement, displacementForce, worldPos, worldNormals, ref hexMapMat, new Color(.3f, .3f, .3f));
            PreDilatedHexaplanarProject(layer, layer.SourceNormals, tempGlossTarget, layer.SourceDisplacement, displacementForce, worldPos, worldNormals, ref hexNormalsMat, new Color(.5f, .5f, 1f), true);

            // The blit writes the normals with the gloss result bound as _ATex, giving the packed
            // normals and gloss texture.
            packRedIntoAlpha.SetTexture(alphaTexture, tempTarget);
            Graphics.Blit(tempGlossTarget, layer.TweakedNormalsGloss, packRedIntoAlpha);
            RenderTexture.ReleaseTemporary(tempGlossTarget);
            RenderTexture.ReleaseTemporary(tempTarget);
        }
        Destroy(packRedIntoAlpha);

        if (layer.TweakedDisplacement) {
            // Displacement is projected from the layer's own displacement input only, with grey as
            // the neutral height fallback.
            PreDilatedHexaplanarProject(layer, null, layer.TweakedDisplacement, layer.SourceDisplacement, displacementForce, worldPos, worldNormals, ref hexDisplacementMat, Color.gray);
        }

        // Colour and gloss offsets are applied in place after projection, so they act on the
        // projected result.
        ApplyReflectanceTweaks(layer);
    }

    /// <summary>
    /// Refreshes mesh and transform data for projection and then redraws the world masks. World
    /// matrices are captured at call time, so this must be called again after viewport objects move
    /// or change.
    /// </summary>
    public void UpdateViewportMeshInfo() {
        viewportMeshes = BaseLayer.Instance.FrontfaceMeshes();
        viewPortObjectTransforms = FontfaceTransforms();
        viewportMatrices = new Matrix4x4[viewPortObjectTransforms.Length];
        for (int i = 0; i < viewPortObjectTransforms.Length; i++) {
            viewportMatrices[i] = viewPortObjectTransforms[i].localToWorldMatrix;
        }
        // A count mismatch is only logged; execution continues with the arrays as they are.
        if (viewportMeshes.Length != viewPortObjectTransforms.Length) {
            Debug.LogError("mesh count is mot matching the transform count");
        }
        // The masks are redrawn from the arrays just filled, so this call must come last.
        UpdateHexaplanarMasks();
    }

    /// <summary>
    /// Collects the transforms tagged "FrontFaces" under the viewport root, in
    /// GetComponentsInChildren order, which by default skips inactive objects.
    /// UpdateViewportMeshInfo pairs these transforms by index with BaseLayer's front-face meshes.
    /// </summary>
    public Transform[] FontfaceTransforms() {
        List<Quaternion> initialRotations = new List<Quaternion>();
        List<Transform> transforms = new List<Transform>();
        Transform[] allTransforms = BaseLayer.Instance.ViewportObjects.transform.GetComponentsInChildren<Transform>();
        for (int i = 0; i < allTransforms.Length; i++) {
            if (allTransforms[i].CompareTag("FrontFaces")) {
                transforms.Add(allTransforms[i]);
                initialRotations.Add(allTransforms[i].transform.rotation);
            }
        }
        Debug.Log("Found " + transforms.Count + " relevant objects in viewport.");
        return transforms.ToArray();
    }

    /// <summary>
    /// Builds a new material with the same projection parameters that PreDilatedHexaplanarProject
    /// sets, but without the world textures or displacement. The caller owns the returned material
    /// and must destroy it.
    /// </summary>
    private Material HexaplanarMaterial (ScanLayer layer, Shader projectionShader) {
        Material material = new Material(projectionShader);
        material.SetFloat(hexaplanarSourceMeters, layer.BiggestScanAreaSide);
        HexaplanarProjectionSettings hexSetting = layer.Settings.Hexaplanar;
        material.SetFloat(hexaplanarRadius, hexSetting.Radius);
        material.SetFloat(hexaplanarHeightInfluence, hexSetting.HeightInfluence);
        material.SetFloat(hexaplanarRotPosX, hexSetting.RightPlane.Rotation);
        material.SetFloat(hexaplanarRotNegX, hexSetting.LeftPlane.Rotation);
        material.SetFloat(hexaplanarRotPosY, hexSetting.TopPlane.Rotation);
        material.SetFloat(hexaplanarRotNegY, hexSetting.BottomPlane.Rotation);
        material.SetFloat(hexaplanarRotPosZ, hexSetting.FrontPlane.Rotation);
        material.SetFloat(hexaplanarRotNegZ, hexSetting.BackPlane.Rotation);
        // The shader receives the reciprocal of Scale, so a Scale of 2 becomes 0.5.
        material.SetFloat(hexaplanarScale, 1f / hexSetting.Scale);
        // Each vector packs two opposing planes: x and y hold the positive-axis plane's offsets, z
        // and w the negative-axis plane's.
        material.SetVector(hexaplanarOffsetX, new Vector4(hexSetting.RightPlane.OffsetX, hexSetting.RightPlane.OffsetY, hexSetting.LeftPlane.OffsetX, hexSetting.LeftPlane.OffsetY));
        material.SetVector(hexaplanarOffsetY, new Vector4(hexSetting.TopPlane.OffsetX, hexSetting.TopPlane.OffsetY, hexSetting.BottomPlane.OffsetX, hexSetting.BottomPlane.OffsetY));
        material.SetVector(hexaplanarOffsetZ, new Vector4(hexSetting.FrontPlane.OffsetX, hexSetting.FrontPlane.OffsetY, hexSetting.BackPlane.OffsetX, hexSetting.BackPlane.OffsetY));
        return material;
    }
    
    /// <summary>
    /// UV-adjusts source into target. Opacity masks handle clamping inside the shader through the
    /// _ClampMask flags, where 1 means clamp. Other maps get clamping from the source's sampler
    /// wrap modes and set both flags to 0.
    /// </summary>
    private void AdjustUVBlit(RenderTexture source, RenderTexture target, Material mat, Vector2 offset, Vector2 scale, float rotate, bool twoStepBlit, bool tileX, bool tileY, bool isOpMask = false) {        
        if (isOpMask) {
            mat.SetFloat(clampMaskXID, tileX ? 0 : 1);
            mat.SetFloat(clampMaskYID, tileY ? 0 : 1);
        } else {
            // This changes the wrap mode on the source texture itself, and the change persists
            // after the call.
            source.wrapModeU = tileX ? TextureWrapMode.Repeat : TextureWrapMode.Clamp;
            source.wrapModeV = tileY ? TextureWrapMode.Repeat : TextureWrapMode.Clamp;

            mat.SetFloat(clampMaskXID, 0);
            mat.SetFloat(clampMaskYID, 0);
        }
        // The two-step path is chosen by the caller whenever at least one axis does not tile.
        if (twoStepBlit) {
            AdjustUVBlitTwoStep(source, target, mat, offset, scale, rotate);
        } else {
            AdjustUVBlitDirect(source, target, mat, offset, scale, rotate, false);
        }
    }

    /// <summary>
    /// Single blit: scale goes into xy and offset into zw of one vector. Rotation is in radians,
    /// and center selects whether the shader applies the transform about the centre.
    /// </summary>
    private void AdjustUVBlitDirect(RenderTexture source, RenderTexture target, Material mat, Vector2 offset, Vector2 scale, float rotate, bool center) {        
        Debug.Log("Direct UV adjust");
        mat.SetVector(scaleOffsetUVID, new Vector4(scale.x, scale.y, offset.x, offset.y));
        mat.SetFloat(uvRotateID, rotate);
        mat.SetInt(centerID, center ? 1 : 0);
        Graphics.Blit(source, target, mat);
    }

    /// <summary>
    /// Scales and rotates about the centre with no offset into a temporary, then applies the offset
    /// in a separate Blit with Repeat wrap. The offset therefore wraps the result instead of moving
    /// it against clamped edges.
    /// </summary>
    private void AdjustUVBlitTwoStep(RenderTexture source, RenderTexture target, Material mat, Vector2 offset, Vector2 scale, float rotate) {
        Debug.Log("Two step UV adjust");
        // The temporary copies the target's descriptor, so its size matches the target and not the
        // source.
        RenderTexture temporary = RenderTexture.GetTemporary(target.descriptor);
        AdjustUVBlitDirect(source, temporary, mat, Vector2.zero, scale, rotate, true);
        temporary.wrapMode = TextureWrapMode.Repeat;
        Graphics.Blit(temporary, target, Vector2.one, offset);
        RenderTexture.ReleaseTemporary(temporary);
    }

    /// <summary>
    /// Planar path: derives UV scale, offset and rotation from the layer's UV settings, packs
    /// channel pairs into temporaries, UV-adjusts every map into its tweaked target, then runs the
    /// frequency and reflectance tweaks.
    /// </summary>
    private void ApplyStandardTweaksAndPacking (ScanLayer layer, bool exporting) {
        Debug.Log("Applying standard tweaks to " + layer.Settings.Label);
        // Without UV settings the defaults are tiling on both axes, no rotation or offset, one
        // repetition and scale 1.
        bool uvShown = layer.Settings.UV != null;
        bool tileX = uvShown ? layer.Settings.UV.TilingX : true;
        bool tileY = uvShown ? layer.Settings.UV.TilingY : true;
        // RotateUV counts quarter turns, turned into negative radians; for example RotateUV 1
        // gives -π/2 and RotateUV 2 gives -π.
        float rotate = uvShown ? (layer.Settings.UV.RotateUV * Mathf.PI * (-1f) * (1f / 2f)) : 0;
        float offsetU = uvShown ? -layer.Settings.UV.OffsetU : 0;
        float offsetV = uvShown ? -layer.Settings.UV.OffsetV : 0;
        int stretchFactor = uvShown ? layer.Settings.UV.Repetitions : 1;
        float tileScale = uvShown ? layer.Settings.UV.Scale : 1;

        Vector2 offset = new Vector2(offsetU, offsetV);

        bool tileAny = tileX || tileY;
        // True when at least one axis clamps; it selects the two-step blit, which applies the
        // offset separately from the scale and rotation.
        bool halfRepeatOffset = !tileX || !tileY;
        Vector2 resultMultiply;
        float dispScale = PlaneDisplacementStrength(layer);
        // With tiling, the scan area is normalised by ScaleToMinPoint, multiplied by Repetitions
        // and rounded, and its components are swapped into resultMultiply.
        if (tileAny) {
            Vector2 roundedAreaVector = VectorHelper.ScaleToMinPoint(layer.ScanAreaVector, 1f);
            Vector2 endGridVector = VectorHelper.RoundPoints(roundedAreaVector * stretchFactor);
            resultMultiply = new Vector2(endGridVector.y, endGridVector.x);
            // When only one axis tiles and it lies along the shorter side, the scale is divided by
            // the aspect ratio and displacement strength is multiplied by it. For example, area
            // (4, 2) with only Y tiling gives ratio 2: resultMultiply halves and dispScale
            // doubles.
            if (tileX != tileY) {
                float xAmt = layer.ScanAreaVector.x;
                float yAmt = layer.ScanAreaVector.y;
                if ((xAmt > yAmt && tileY) || (xAmt < yAmt && tileX)) {
                    float smaller = Mathf.Min(xAmt, yAmt);
                    float bigger = Mathf.Max(xAmt, yAmt);
                    float difference = bigger / smaller;
                    resultMultiply = resultMultiply * 1f / difference;
                    dispScale *= difference;
                }
            }
        } else {
            // Without tiling, the scale is 1 / (Scale × area / plane width). For example, area (2,
            // 4), width 4 and Scale 1 give (2, 1).
            Vector2 planeScaledMeasure = layer.ScanAreaVector / Singleton<GroundPlanes>.Instance.Width;
            float newX = 1f / (tileScale * planeScaledMeasure.x);
            float newY = 1f / (tileScale * planeScaledMeasure.y);
            resultMultiply = new Vector2(newX, newY);
        }
        // The metalness workflow fills albedo with AO and metalness; the specular workflow fills
        // diffuse with AO and specular. Textures from the other workflow were already freed in
        // SetupTweakTextures.
        if (Mixer.UsingMetalnessWorkflow) {
            if (layer.SourceAlbedo || layer.SourceAO) {
                if (layer.TweakedAlbedoAO) {
                    RenderTexture packedAlphaTemporary = RenderTexture.GetTemporary(layer.TweakedAlbedoAO.descriptor);
                    packedAlphaTemporary.wrapMode = TextureWrapMode.Repeat;
                    // AO is bound as _ATex while albedo is the blit source, so the pair is packed
                    // into one temporary before a single UV adjustment. Both channels therefore
                    // get exactly the same transform.
                    packAlphaMat.SetTexture(alphaTexture, layer.SourceAO);
                    Graphics.Blit(layer.SourceAlbedo, packedAlphaTemporary, packAlphaMat);
                    AdjustUVBlit(packedAlphaTemporary, layer.TweakedAlbedoAO, adjustUVMat, offset, resultMultiply, rotate, halfRepeatOffset, tileX, tileY);
                    RenderTexture.ReleaseTemporary(packedAlphaTemporary);
                }
            }
            if (layer.SourceMetalness) {
                if (layer.TweakedMetalness) {
                    AdjustUVBlit(layer.SourceMetalness, layer.TweakedMetalness, adjustUVMat, offset, resultMultiply, rotate, halfRepeatOffset, tileX, tileY);
                }
            }
        } else {
            if (layer.SourceDiffuse || layer.SourceAO) {
                if (layer.TweakedDiffuseAO) {
                    RenderTexture packedAlphaTemporary = RenderTexture.GetTemporary(layer.TweakedDiffuseAO.descriptor);
                    packedAlphaTemporary.wrapMode = TextureWrapMode.Repeat;
                    packAlphaMat.SetTexture(alphaTexture, layer.SourceAO);
                    Graphics.Blit(layer.SourceDiffuse, packedAlphaTemporary, packAlphaMat);
                    AdjustUVBlit(packedAlphaTemporary, layer.TweakedDiffuseAO, adjustUVMat, offset, resultMultiply, rotate, halfRepeatOffset, tileX, tileY);
                    RenderTexture.ReleaseTemporary(packedAlphaTemporary);
                }
            }
            if (layer.SourceSpecular) {
                if (layer.TweakedSpecular) {
                    AdjustUVBlit(layer.SourceSpecular, layer.TweakedSpecular, adjustUVMat, offset, resultMultiply, rotate, halfRepeatOffset, tileX, tileY);
                }
            }
        }

        // Gloss is packed into the normal map with the normal-specific pack material before the UV
        // adjustment, using the normal-specific UV material.
        if (layer.SourceNormals || layer.SourceGloss) {
            if (layer.TweakedNormalsGloss) {
                RenderTexture packedAlphaTemporary = RenderTexture.GetTemporary(layer.TweakedNormalsGloss.descriptor);
                packedAlphaTemporary.wrapMode = TextureWrapMode.Repeat;
                packAlphaMatNormals.SetTexture(alphaTexture, layer.SourceGloss);
                Graphics.Blit(layer.SourceNormals, packedAlphaTemporary, packAlphaMatNormals);
                AdjustUVBlit(packedAlphaTemporary, layer.TweakedNormalsGloss, adjutUVMatNormals, offset, resultMultiply, rotate, halfRepeatOffset, tileX, tileY);
                RenderTexture.ReleaseTemporary(packedAlphaTemporary);
            }
        }

        if (layer.SourceDisplacement) {
            if (layer.TweakedDisplacement) {
                // Displacement strength is set on the material before the blit; it includes the
                // aspect-ratio factor worked out above.
                adjustUVMatDisplacement.SetFloat(heightMultiplier, dispScale);
                AdjustUVBlit(layer.SourceDisplacement, layer.TweakedDisplacement, adjustUVMatDisplacement, offset, resultMultiply, rotate, halfRepeatOffset, tileX, tileY);
            }
        }
        // Frequency filtering works in place on the tweaked displacement and normals, so it must
        // run after they have been written above.
        bool useFrequency = !(layer.Settings.Blend == null);
        if (useFrequency)
            ApplyFrequencyTweaks(layer, exporting);

        if (layer.SourceOpacity) {
            if (layer.TweakedOpacity) {
                // Opacity passes isOpMask, so clamping is done by the shader flags and the
                // source's wrap modes are left unchanged.
                AdjustUVBlit(layer.SourceOpacity, layer.TweakedOpacity, adjustUVMat, offset, resultMultiply, rotate, halfRepeatOffset, tileX, tileY, true);
            }
        }

        // Colour offsets run last, so they act on the UV-adjusted, packed textures.
        ApplyReflectanceTweaks(layer);
    }

    /// <summary>
    /// Requires layer.Settings.Blend to be non-null. A 1 x 1 displacement is treated as a
    /// placeholder and cleared to a constant colour; in that case the normals are not filtered
    /// either.
    /// </summary>
    public void ApplyFrequencyTweaks(ScanLayer layer, bool exporting) {
        if (layer.TweakedDisplacement && layer.TweakedDisplacement.width == 1) {
            TextureHelper.ClearRenderTexture(layer.TweakedDisplacement, new Color(.5f, 0f, 1, 1));
        } else {
            bool useHighQuality = PerformanceSettings.Instance.UseHighQualityBlur(exporting);
            Debug.Log("Adjusting displacement frequencies");
            if (layer.TweakedDisplacement)
                TextureHelper.AdjustRenderTextureFrequencies(layer.TweakedDisplacement, layer.TweakedDisplacement, layer.Settings.Blend.FrequencyHigh, layer.Settings.Blend.FrequencyLow, layer.Settings.Blend.FrequencyBalance, useHighQuality, false);
            // The normal map is filtered only when a high or low frequency value differs from 1.
            // Displacement, where the layer has one, is always filtered on this path.
            if (layer.Settings.Blend.FrequencyHigh != 1f || layer.Settings.Blend.FrequencyLow != 1f) {
                Debug.Log("Adjusting normalmap frequencies");
                TextureHelper.AdjustRenderTextureFrequencies(layer.TweakedNormalsGloss, layer.TweakedNormalsGloss, layer.Settings.Blend.FrequencyHigh, layer.Settings.Blend.FrequencyLow, layer.Settings.Blend.FrequencyBalance, useHighQuality, true);
            }
        }
    }

    /// <summary>
    /// Shifts colours of already-written tweaked textures in place, by each channel's offset from
    /// its original average. Gloss lives in the normal map's alpha, so it is shifted with the
    /// alpha-shift material.
    /// </summary>
    private void ApplyReflectanceTweaks (ScanLayer targetLayer) {
        if (Mixer.UsingMetalnessWorkflow) {
            if (targetLayer.Settings.MetalnessChannel.IsColorTweaked() && targetLayer.TweakedMetalness) {
                shiftColorMat.SetVector(colorOffset, targetLayer.Settings.MetalnessChannel.AverageColorOffset());
                TextureHelper.BlitToSelf(targetLayer.TweakedMetalness, shiftColorMat, false);
            }
            if (targetLayer.Settings.SpecularChannel != null && targetLayer.Settings.DiffuseChannel != null && targetLayer.TweakedAlbedoAO) {
                shiftColorMat.SetVector(colorOffset, targetLayer.Settings.AlbedoChannel.AverageColorOffset());
                TextureHelper.BlitToSelf(targetLayer.TweakedAlbedoAO, shiftColorMat, false);
            }
        } else {
            if (targetLayer.Settings.DiffuseChannel != null && targetLayer.Settings.DiffuseChannel.IsColorTweaked() && targetLayer.TweakedDiffuseAO) {
                shiftColorMat.SetVector(colorOffset, targetLayer.Settings.DiffuseChannel.AverageColorOffset());
                TextureHelper.BlitToSelf(targetLayer.TweakedDiffuseAO, shiftColorMat, false);
            }
            if (targetLayer.Settings.SpecularChannel != null && targetLayer.Settings.SpecularChannel.IsColorTweaked() && targetLayer.TweakedSpecular) {
                shiftColorMat.SetVector(colorOffset, targetLayer.Settings.SpecularChannel.AverageColorOffset());
                TextureHelper.BlitToSelf(targetLayer.TweakedSpecular, shiftColorMat, false);
            }
        }
        if (targetLayer.Settings.GlossChannel.IsColorTweaked() && targetLayer.TweakedNormalsGloss) {
            // Gloss offset is the current average red minus the original average red; for example
            // 0.6 − 0.4 shifts alpha by +0.2.
            float amt = targetLayer.Settings.GlossChannel.AverageColorOriginal.r * -1f + targetLayer.Settings.GlossChannel.AverageColor.r;
            shiftAlphaMat.SetFloat(alphaOffset, amt);
            TextureHelper.BlitToSelf(targetLayer.TweakedNormalsGloss, shiftAlphaMat, false);
        }
    }

    /// <summary>
    /// Allocates tweaked textures at res × res. Paint layers get full copies of their sources;
    /// other types get empty targets whose formats follow the source bit depths.
    /// </summary>
    private void CreateTweakedTextures (ScanLayer layer, int res) {
        if (layer.Settings.Type == ScanLayer.LayerType.Paint) {
            if (layer.SourceDiffuse) {
                layer.TweakedDiffusePaint = TextureHelper.CopyRenderTexture(layer.SourceDiffuse, false, false, false);
            }
            if (layer.SourceDisplacement) {
                layer.TweakedDisplacementPaint = TextureHelper.CopyRenderTexture(layer.SourceDisplacement, false, false, false);
            }
            if (layer.SourceGloss) {
                layer.TweakedGlossPaint = TextureHelper.CopyRenderTexture(layer.SourceGloss, false, false, false);
            }
            if (layer.SourceNormals) {
                layer.TweakedNormalsPaint = TextureHelper.CopyRenderTexture(layer.SourceNormals, false, false, false);
            }
            if (layer.SourceSpecular) {
                layer.TweakedSpecularPaint = TextureHelper.CopyRenderTexture(layer.SourceSpecular, false, false, false);
            }
        } else {
            if (Mixer.UsingMetalnessWorkflow) {
                if (layer.SourceAlbedo || layer.SourceAO) {
                    // Packed textures use the larger bit depth of the two sources; for example
                    // 8-bit albedo with 16-bit AO gives a 16-bit, 4-channel target.
                    int copyBitDepth = layer.SourceAlbedo ? TextureHelper.TextureFormatBitDepth(layer.SourceAlbedo.format) : 0;
                    if (layer.SourceAO) {
                        int bits = TextureHelper.TextureFormatBitDepth(layer.SourceAO.format);
                        copyBitDepth = Mathf.Max(copyBitDepth, bits);
                    }
                    RenderTextureFormat copyFormat = TextureHelper.RenderTextureFormatFromChannels(4, copyBitDepth);
                    layer.TweakedAlbedoAO = new RenderTexture(res, res, 0, copyFormat, RenderTextureReadWrite.Linear);
                }
                if (layer.SourceMetalness) {
                    int copyBitDepth = TextureHelper.TextureFormatBitDepth(layer.SourceMetalness.format);
                    RenderTextureFormat copyFormat = TextureHelper.RenderTextureFormatFromChannels(1, copyBitDepth);
                    layer.TweakedMetalness = new RenderTexture(res, res, 0, copyFormat, RenderTextureReadWrite.Linear);
                }
            } else {
                if (layer.SourceDiffuse || layer.SourceAO) {
                    int copyBitDepth = layer.SourceDiffuse ? TextureHelper.TextureFormatBitDepth(layer.SourceDiffuse.format) : 0;
                    if (layer.SourceAO) {
                        int bits = TextureHelper.TextureFormatBitDepth(layer.SourceAO.format);
                        copyBitDepth = Mathf.Max(copyBitDepth, bits);
                    }
                    RenderTextureFormat copyFormat = TextureHelper.RenderTextureFormatFromChannels(4, copyBitDepth);
                    layer.TweakedDiffuseAO = new RenderTexture(res, res, 0, copyFormat, RenderTextureReadWrite.Linear);
                }
                if (layer.SourceSpecular) {
                    int copyBitDepth = TextureHelper.TextureFormatBitDepth(layer.SourceSpecular.format);
                    RenderTextureFormat copyFormat = TextureHelper.RenderTextureFormatFromChannels(3, copyBitDepth);
                    layer.TweakedSpecular = new RenderTexture(res, res, 0, copyFormat, RenderTextureReadWrite.Linear);
                }
            }
            if (layer.SourceNormals || layer.SourceGloss) {
                int copyBitDepth = layer.SourceNormals ? TextureHelper.TextureFormatBitDepth(layer.SourceNormals.format) : 0;
                if (layer.SourceGloss) {
                    int bits = TextureHelper.TextureFormatBitDepth(layer.SourceGloss.format);
                    copyBitDepth = Mathf.Max(copyBitDepth, bits);
                }
                RenderTextureFormat copyFormat = TextureHelper.RenderTextureFormatFromChannels(4, copyBitDepth);
                // Normals and gloss get mipmaps and linear (non-sRGB) data because they hold
                // vectors and scalars rather than colours.
                RenderTextureDescriptor desc = new RenderTextureDescriptor(res, res, copyFormat, 0) {
                    sRGB = false, useMipMap = true
                };
                layer.TweakedNormalsGloss = new RenderTexture(desc);
            }
            if (layer.SourceDisplacement) {
                // Solid and Liquid displacement uses a single float channel; all other types use
                // two float channels.
                RenderTextureFormat displacementFormat = layer.Settings.Type == ScanLayer.LayerType.Solid || layer.Settings.Type == ScanLayer.LayerType.Liquid ? RenderTextureFormat.RFloat : RenderTextureFormat.RGFloat;
                RenderTextureDescriptor desc = new RenderTextureDescriptor(res, res, displacementFormat, 0) {
                    sRGB = false, useMipMap = true
                };
                layer.TweakedDisplacement = new RenderTexture(desc);
            }
            if (layer.SourceOpacity) {
                // Opacity keeps the source's own format and, unlike the textures above, gets no
                // mipmaps.
                RenderTextureFormat copyFormat = layer.SourceOpacity.format;
                RenderTextureDescriptor desc = new RenderTextureDescriptor(res, res, copyFormat, 0) {
                    sRGB = false
                };
                layer.TweakedOpacity = new RenderTexture(desc);
            }
        }
    }

    /// <summary>
    /// Frees textures that belong to the workflow not in use, then decides per layer type whether
    /// targets must be allocated. Returns true only when CreateTweakedTextures ran.
    /// </summary>
    public bool SetupTweakTextures (ScanLayer layer) {
        bool newTextureNeeded = false;
        if (Mixer.UsingMetalnessWorkflow) {
            if (layer.TweakedDiffuseAO)
                Destroy(layer.TweakedDiffuseAO);
            if (layer.TweakedDiffusePaint)
                Destroy(layer.TweakedDiffusePaint);
            if (layer.TweakedSpecular)
                Destroy(layer.TweakedSpecular);
            if (layer.TweakedSpecularPaint)
                Destroy(layer.TweakedSpecularPaint);
            layer.TweakedDiffuseAO = null;
            layer.TweakedDiffusePaint = null;
            layer.TweakedSpecular = null;
            layer.TweakedSpecularPaint = null;
        } else {
            if (layer.TweakedAlbedoAO)
                Destroy(layer.TweakedAlbedoAO);
            if (layer.TweakedAlbedoPaint)
                Destroy(layer.TweakedAlbedoPaint);
            if (layer.TweakedMetalness)
                Destroy(layer.TweakedMetalness);
            if (layer.TweakedMetalnessPaint)
                Destroy(layer.TweakedMetalnessPaint);
            layer.TweakedMetalnessPaint = null;
            layer.TweakedMetalness = null;
            layer.TweakedAlbedoAO = null;
            layer.TweakedAlbedoPaint = null;
        }
        switch (layer.Settings.Type) {
            // For Surface, Object and Atlas, the packed colour and normal targets must always
            // exist, even with no source, because the planar and projection paths write them
            // unconditionally whenever they exist.
            case ScanLayer.LayerType.Surface:
            case ScanLayer.LayerType.Object:
            case ScanLayer.LayerType.Atlas:
                if (Mixer.UsingMetalnessWorkflow) {
                    // If any required texture is missing, the whole set is reallocated, including
                    // textures that already exist. Displacement, metalness, specular and opacity
                    // are required only when their source exists.
                    newTextureNeeded = ((!layer.TweakedDisplacement && layer.SourceDisplacement) || !layer.TweakedAlbedoAO || !layer.TweakedNormalsGloss || (!layer.TweakedMetalness && layer.SourceMetalness) || (!layer.TweakedOpacity && layer.SourceOpacity));
                } else {
                    newTextureNeeded = ((!layer.TweakedDisplacement && layer.SourceDisplacement) || !layer.TweakedDiffuseAO || !layer.TweakedNormalsGloss || (!layer.TweakedSpecular && layer.SourceSpecular) || (!layer.TweakedOpacity && layer.SourceOpacity));
                }
                if (newTextureNeeded) {
                    CreateTweakedTextures(layer, Mixer.Instance.WorkingResolution);
                }
                break;
            case ScanLayer.LayerType.Solid:
            case ScanLayer.LayerType.Liquid:
                // Solid and Liquid require every target of the active workflow regardless of which
                // sources exist, and they also reallocate whenever the clipping state changes.
                bool sizeMismatch;
                if (Mixer.UsingMetalnessWorkflow) {
                    // sizeMismatch is true when "a full working-resolution texture exists"
                    // disagrees with "the layer has clipping layers". That mismatch forces
                    // reallocation, whenever clipping layers are added or removed.
                    sizeMismatch = !(((layer.TweakedAlbedoAO && layer.TweakedAlbedoAO.width == Mixer.Instance.WorkingResolution) == layer.LinkedClippingLayers.Count > 0));
                    newTextureNeeded = (!layer.TweakedDisplacement || !layer.TweakedAlbedoAO || !layer.TweakedNormalsGloss);
                } else {
                    sizeMismatch = !(((layer.TweakedDiffuseAO && layer.TweakedDiffuseAO.width == Mixer.Instance.WorkingResolution) == layer.LinkedClippingLayers.Count > 0));
                    newTextureNeeded = (!layer.TweakedDisplacement || !layer.TweakedDiffuseAO || !layer.TweakedNormalsGloss || !layer.TweakedSpecular);
                }
                newTextureNeeded = newTextureNeeded || sizeMismatch;
                if (newTextureNeeded) {
                    // Solid and Liquid textures are allocated at working resolution only when
                    // clipping layers exist. Otherwise they get 1 x 1 placeholders.
                    int res = layer.LinkedClippingLayers.Count > 0 ? Mixer.Instance.WorkingResolution : 1;
                    CreateTweakedTextures(layer, res);
                }
                break;
            case ScanLayer.LayerType.Paint:
                newTextureNeeded = false;
                bool hasClippingLayers = layer.LinkedClippingLayers.Count > 0;
                if (hasClippingLayers) {
                    // A Paint layer keeps paint copies only while it has clipping layers. It
                    // reallocates when any source lacks its copy; without clipping layers it
                    // destroys every paint copy.
                    newTextureNeeded = !layer.TweakedDiffusePaint && layer.SourceDiffuse || !layer.TweakedDisplacementPaint && layer.SourceDisplacement || !layer.TweakedGlossPaint && layer.SourceGloss || !layer.TweakedNormalsPaint && layer.SourceNormals || !layer.TweakedSpecularPaint && layer.SourceSpecular;
                }
                if (newTextureNeeded) {
                    CreateTweakedTextures(layer, Mixer.Instance.WorkingResolution);
                } else if (!hasClippingLayers) {
                    if (layer.TweakedDiffusePaint) {
                        Destroy(layer.TweakedDiffusePaint);
                        layer.TweakedDiffusePaint = null;
                    }
                    if (layer.TweakedDisplacementPaint) {
                        Destroy(layer.TweakedDisplacementPaint);
                        layer.TweakedDisplacementPaint = null;
                    }
                    if (layer.TweakedNormalsPaint) {
                        Destroy(layer.TweakedNormalsPaint);
                        layer.TweakedNormalsPaint = null;
                    }
                    if (layer.TweakedSpecularPaint) {
                        Destroy(layer.TweakedSpecularPaint);
                        layer.TweakedSpecularPaint = null;
                    }
                    if (layer.TweakedGlossPaint) {
                        Destroy(layer.TweakedGlossPaint);
                        layer.TweakedGlossPaint = null;
                    }
                }
                break;
            case ScanLayer.LayerType.Noise:
                // Noise allocation depends on amplitude, clipping and base type, and never on
                // which sources exist.
                bool texturesExist = layer.TweakedDisplacement && layer.TweakedNormalsGloss;
                bool layerAmplifies = layer.Settings.Noise.Amplitude > 0;
                bool isClipping = layer.LinkedClippingLayers.Count > 0;
                bool isProjected = BaseLayer.CurrentBaseType != BaseLayer.BaseType.Plane;
                // Noise textures are allocated only when the amplitude is positive, either texture
                // is missing, and the base is projected or the layer clips.
                newTextureNeeded = layerAmplifies && !texturesExist && (isClipping || isProjected);
                if (newTextureNeeded) {
                    CreateTweakedTextures(layer, Mixer.Instance.WorkingResolution);
                } else {
                    // Existing noise textures are destroyed when the layer does not clip and is
                    // not a positive-amplitude projected layer, so they occupy memory only while
                    // one of those two paths can use them.
                    if (texturesExist && !isClipping && !(layerAmplifies && isProjected)) {
                        if (layer.TweakedNormalsGloss)
                            Destroy(layer.TweakedNormalsGloss);
                        if (layer.TweakedDisplacement)
                            Destroy(layer.TweakedDisplacement);
                    }
                }
                break;
            case ScanLayer.LayerType.GenerateMap:
                newTextureNeeded = false;
                break;
            default:
                Debug.LogWarning("Layer type unimplemented when determining need for pre-packed tweak textures.");
                newTextureNeeded = false;
                break;
        }
        return newTextureNeeded;
    }

    /// <summary>
    /// (1 / StandardHeight) × DisplacementScale × CurrentlyUsedScale; for example 0.1, 0.5 and 2
    /// give 10 × 0.5 × 2 = 10.
    /// </summary>
    private float PlaneDisplacementStrength (ScanLayer layer) {
        float lengthFactor = (1f / StandardHeight) * layer.DisplacementScale;
        return lengthFactor * layer.CurrentlyUsedScale;
    }
    /// <summary>
    /// Same factor but scaled by the hexaplanar Scale; Settings.Hexaplanar must be non-null, which
    /// each caller ensures beforehand.
    /// </summary>
    private float ProjectionDisplacementStrength(ScanLayer layer) {
        float lengthFactor = (1f / StandardHeight) * layer.DisplacementScale;
        return lengthFactor * layer.Settings.Hexaplanar.Scale;
    }


    /// <summary>
    /// Processes ScanLayers from the last entry to the first, so the layer treated as the bottom
    /// comes first. An optional full mixer update follows once every layer is done.
    /// </summary>
    public void PrepackAllLayers(bool totalUpdate, bool exporting = false) {
        Debug.Log("Reverse prepacking of all layers.");
        List<ScanLayer> layers = new List<ScanLayer>(LayerOrganizer.Instance.ScanLayers);
        layers.Reverse();
        for (int i = 0; i < layers.Count; i++) {
            AdjustLayerTextures(layers[i], exporting);
        }
        if (totalUpdate)
            Mixer.Instance.TotalUpdate();
    }
    /// <summary>
    /// Reprocesses only layers whose Blend changes frequency (high or low not 1), passing exporting
    /// true so that blur quality follows PerformanceSettings' export choice.
    /// </summary>
    public void PrepackFrequencyTweakedLayers() {
        Debug.Log("Reverse prepacking of frequency tweaked layers.");
        List<ScanLayer> layers = new List<ScanLayer>(LayerOrganizer.Instance.ScanLayers);
        layers.Reverse();
        foreach (ScanLayer layer in layers) {
            if (layer.Settings.Blend != null) {
                if (layer.Settings.Blend.FrequencyHigh != 1 || layer.Settings.Blend.FrequencyLow != 1) {
                    AdjustLayerTextures(layer, true);
                }
            }
        }
    }

    /// <summary>
    /// Extends texels outward to hide seams. The extrapolated mode uses backgroundColor; the mask
    /// mode ignores it and uses BaseLayer's uvMask instead.
    /// </summary>
    private void DoDilate (RenderTexture tex, Color backgroundColor) {
        if (UseExtrapolatedDilation && DilationBleeding > 0) {
            TextureHelper.BleedExtrapolated(tex, DilationBleeding, backgroundColor);
        } else {
            if (DilationBleeding > 0) {
                TextureHelper.BleedWithTextureMask(tex, BaseLayer.Instance.uvMask, DilationBleeding);
            }
        }
    }

    /// <summary>
    /// Draws the viewport meshes with the world-position and world-normal materials into the two
    /// masks, then dilates them with grey. The masks are only created when missing, so they keep
    /// the working resolution they had at first creation.
    /// </summary>
    public void UpdateHexaplanarMasks() {
        if (!worldNormals || !worldPos) {
            CreateHexaplanarMasks();
        }
        // Clearing first ensures texels no mesh covers hold the cleared value rather than data
        // from an earlier draw.
        TextureHelper.ClearRenderTexture(worldPos);
        TextureHelper.ClearRenderTexture(worldNormals);
        GraphicsExt.Blit(worldPos, hexWorldPosMat, viewportMeshes, viewportMatrices, -1);
        GraphicsExt.Blit(worldNormals, hexWorldNormalsMat, viewportMeshes, viewportMatrices, -1);
        DoDilate(worldPos, Color.gray);
        DoDilate(worldNormals, Color.gray);
    }

    private void CreateHexaplanarMasks () {
        int res = Mixer.Instance.WorkingResolution;
        // Float formats keep world positions and normals beyond the 0 to 1 range at full
        // precision.
        worldPos = new RenderTexture(res, res, 0, RenderTextureFormat.ARGBFloat, RenderTextureReadWrite.Linear);
        worldNormals = new RenderTexture(res, res, 0, RenderTextureFormat.ARGBFloat, RenderTextureReadWrite.Linear);
    }

    /// <summary>
    /// Sets the projection inputs and hexaplanar parameters on projectionMat, then renders source
    /// into target. The world textures are unbound afterwards so the shared material keeps no
    /// references to them.
    /// </summary>
    private void PreDilatedHexaplanarProject (ScanLayer layer, RenderTexture source, RenderTexture target, RenderTexture displacement, float heightMulti, RenderTexture worldPos, RenderTexture worldNormals, ref Material projectionMat, Color backgroundColor, bool isNormalMap = false) {

        HexaplanarProjectionSettings hexSetting = layer.Settings.Hexaplanar;
        projectionMat.SetTexture(hexaplanarWorldNormals, worldNormals);
        projectionMat.SetTexture(hexaplanarWorldPosition, worldPos);
        projectionMat.SetTexture(displacementID, displacement);
        projectionMat.SetFloat(heightMultiplier, heightMulti);
        projectionMat.SetFloat(hexaplanarSourceMeters, layer.BiggestScanAreaSide);
        projectionMat.SetFloat(hexaplanarRadius, hexSetting.Radius);
        projectionMat.SetFloat(hexaplanarHeightInfluence, hexSetting.HeightInfluence);
        projectionMat.SetFloat(hexaplanarRotPosX, hexSetting.RightPlane.Rotation);
        projectionMat.SetFloat(hexaplanarRotNegX, hexSetting.LeftPlane.Rotation);
        projectionMat.SetFloat(hexaplanarRotPosY, hexSetting.TopPlane.Rotation);
        projectionMat.SetFloat(hexaplanarRotNegY, hexSetting.BottomPlane.Rotation);
        projectionMat.SetFloat(hexaplanarRotPosZ, hexSetting.FrontPlane.Rotation);
        projectionMat.SetFloat(hexaplanarRotNegZ, hexSetting.BackPlane.Rotation);
        projectionMat.SetFloat(hexaplanarScale, 1f / hexSetting.Scale);
        projectionMat.SetVector(hexaplanarOffsetX, new Vector4(hexSetting.RightPlane.OffsetX, hexSetting.RightPlane.OffsetY, hexSetting.LeftPlane.OffsetX, hexSetting.LeftPlane.OffsetY));
        projectionMat.SetVector(hexaplanarOffsetY, new Vector4(hexSetting.TopPlane.OffsetX, hexSetting.TopPlane.OffsetY, hexSetting.BottomPlane.OffsetX, hexSetting.BottomPlane.OffsetY));
        projectionMat.SetVector(hexaplanarOffsetZ, new Vector4(hexSetting.FrontPlane.OffsetX, hexSetting.FrontPlane.OffsetY, hexSetting.BackPlane.OffsetX, hexSetting.BackPlane.OffsetY));

        // Normal maps are drawn through the viewport meshes into a cleared target and then dilated
        // using the flat-normal background colour.
        if (isNormalMap) {
            projectionMat.mainTexture = source;
            TextureHelper.ClearRenderTexture(target);
            GraphicsExt.Blit(target, projectionMat, viewportMeshes, viewportMatrices, -1);
            DoDilate(target, backgroundColor);
        } else {
            // Other maps use a full-screen blit of the source. The background colour goes into the
            // material colour, and these maps are not dilated.
            projectionMat.color = backgroundColor;
            Graphics.Blit(source, target, projectionMat);
        }
        projectionMat.SetTexture(hexaplanarWorldNormals, null);
        projectionMat.SetTexture(hexaplanarWorldPosition, null);
    }
}
