/*
 * Converts between PBR texture maps on the GPU. Each conversion sets textures and parameters on a
 * material built from an assigned shader, then blits into a new RenderTexture that is returned to
 * the caller. Awake publishes the static Instance, caches shader property IDs and creates every
 * material, so it must run before any conversion. Missing inputs are replaced by flat textures or
 * shortcuts, such as a black metalness map or a copy of the albedo used as diffuse. The temporary
 * texture inside CreateSpecularMap is the only one released here.
 */
using UnityEngine;
public class MapConverter : MonoBehaviour
{
    /// <summary>
    /// Assigned in Awake, so with several instances the last one to wake is used.
    /// </summary>
    public static MapConverter Instance;
    public Shader InvertShader;
    public Shader CreateSpecShader;
    public Shader CreateDiffuseShader;
    public Shader CreateMetalnessShader;
    public Shader CreateAlbedoShader;
    public Shader ExtractMetalShader;
    Material extractMetalsMat;
    Material roughnessToGlossMat;
    Material createSpecMat;
    Material createDiffuseMat;
    Material createMetalnessMat;
    Material createAlbedoMat;
    /// <summary>
    /// Property IDs are cached once so each conversion avoids string lookups.
    /// </summary>
    int diffuseShaderID;
    int albedoShaderID;
    int metalnessShaderID;
    int specularShaderID;
    int brightPointID;
    int darkPointID;
    float minMetalValue;
    /// <summary>
    /// Flat specular color used when metalness is present but no specular or albedo data is given.
    /// </summary>
    Color defaultMetalSpec = new Color(0.75f, 0.7578125f, 0.765625f);
    private void Awake()
    {
        Instance = this;
        diffuseShaderID = Shader.PropertyToID("_Diffuse");
        albedoShaderID = Shader.PropertyToID("_Albedo");
        metalnessShaderID = Shader.PropertyToID("_Metalness");
        specularShaderID = Shader.PropertyToID("_Specular");
        brightPointID = Shader.PropertyToID("_BrightPoint");
        darkPointID = Shader.PropertyToID("_DarkPoint");
        extractMetalsMat = new Material(ExtractMetalShader);
        roughnessToGlossMat = new Material(InvertShader);
        createSpecMat = new Material(CreateSpecShader);
        createDiffuseMat = new Material(CreateDiffuseShader);
        createMetalnessMat = new Material(CreateMetalnessShader);
        createAlbedoMat = new Material(CreateAlbedoShader);
        // The threshold is stored after ColorHelper.RemoveGamma, so both the comparison and the
        // shader's dark point use the converted value.
        minMetalValue = ColorHelper.RemoveGamma(0.25f);//to exclude any random bounces of reflections
    }
    /// <summary>
    /// Used to generate a metalness map from an input specular map
    /// </summary>
    /// <param name="specularInput">input specular</param>
    /// <returns>metalness</returns>
    public RenderTexture CreateMetalnessMap(RenderTexture specularInput = null)
    {
        //checking black input
        RenderTexture newMetalness;
        // A null specular yields a one-channel black map; newMetalness is assigned only on the
        // generated path.
        if(specularInput == null)
        {
            Debug.Log("Generating black Metalness");
            return TextureHelper.FlatRenderTexture(Color.black, RenderTextureFormat.R8, false, true, "Metalness - black");
        }
        //checking fake metalness maps
        var brightColor = TextureHelper.BrightestChannelValues(specularInput, true, true, true, false, false);
        // The single largest measured component decides between a flat black map and a remapped
        // one.
        float brightMaxChannel = Mathf.Max(brightColor.x, brightColor.y, brightColor.z, brightColor.w);
        // Example: a specular whose brightest component stays below minMetalValue is treated as
        // holding no metal, and the output is flat black.
        if (brightMaxChannel < minMetalValue)
        {
            Debug.Log("Generating black Metalness, specular was darker than "+minMetalValue+ " " + brightMaxChannel);
            return TextureHelper.FlatRenderTexture(Color.black, RenderTextureFormat.R8, false, true, "Metalness - black");
        } 
        Debug.Log("Generating Metalness values from specular brighter than " + minMetalValue + " " + brightMaxChannel);
        // The bright point is set to the measured maximum and the dark point to the threshold, so
        // the shader gets the range between them.
        createMetalnessMat.SetFloat(brightPointID, brightMaxChannel);
        createMetalnessMat.SetFloat(darkPointID, minMetalValue);
        createMetalnessMat.SetTexture(specularShaderID, specularInput);
        int bitDepth = TextureHelper.TextureFormatBitDepth(specularInput.format);
        // The output is one channel at the bit depth TextureHelper reports for the input format,
        // with the same size, linear color, mip setting copied from the input, and no depth
        // buffer.
        RenderTextureFormat rtFormat = TextureHelper.RenderTextureFormatFromChannels(1, bitDepth);
        newMetalness = new RenderTexture(new RenderTextureDescriptor(specularInput.width, specularInput.height, rtFormat, 0)
        {
            sRGB = false,
            useMipMap = specularInput.useMipMap
        });
        // A null source means the shader reads only the textures set on the material.
        Graphics.Blit(null, newMetalness, createMetalnessMat);
        newMetalness.name = "Metalness from specular";
        return newMetalness;
    }

    /// <summary>
    /// Used to generate a ~diffuse map from albedo and metalness
    /// </summary>
    /// <param name="albedoInput"></param>
    /// <param name="metalnessInput"></param>
    /// <returns></returns>
    public RenderTexture CreateDiffuseMap(RenderTexture albedoInput, RenderTexture metalnessInput = null)
    {
        if (metalnessInput == null)
        {
            Debug.Log("Returning albedo as diffuse since there is no metalness input");
            //still want to copy the albedo properties
            return TextureHelper.CopyRenderTexture(albedoInput, false);
        }
        Debug.Log("Generating new diffuse from albedo and metalness inputs");
        createDiffuseMat.SetTexture(albedoShaderID, albedoInput);
        createDiffuseMat.SetTexture(metalnessShaderID, metalnessInput);
        // The output takes the albedo descriptor (size, format, color space, mips); the metalness
        // resolution does not affect it.
        RenderTexture diffuseOutput = new RenderTexture(albedoInput.descriptor);
        Graphics.Blit(null, diffuseOutput, createDiffuseMat);
        return diffuseOutput;
    }
    /// <summary>
    /// Used to generate a ~albedo map from ~diffuse, ~specular and metalness
    /// </summary>
    /// <param name="diffuseInput"></param>
    /// <param name="specularInput"></param>
    /// <param name="metalnessInput"></param>
    /// <returns></returns>
    public RenderTexture CreateAlbedoMap(RenderTexture diffuseInput, RenderTexture specularInput, RenderTexture metalnessInput)
    {
        // if we have a metalness map, but no specular map, we create a new specular map using default metal:
        if ((metalnessInput != null)&&(specularInput == null))
        {
            specularInput = TextureHelper.FlatRenderTexture(defaultMetalSpec, RenderTextureFormat.ARGBHalf,false,false);
        }
        // Any of the three textures may be null here and is passed to the shader as is.
        createAlbedoMat.SetTexture(diffuseShaderID, diffuseInput);
        createAlbedoMat.SetTexture(specularShaderID, specularInput);
        createAlbedoMat.SetTexture(metalnessShaderID, metalnessInput);
        //create input
        RenderTexture albedoOutput;
        // Size and format come from the first input present, in the order diffuse, specular,
        // metalness; a call with only metalness takes the descriptor of the flat specular made
        // above, and a call with no inputs renders a 1x1 ARGB32 texture.
        if (diffuseInput != null)
        {
            albedoOutput = new RenderTexture(diffuseInput.descriptor);
        }
        else if (specularInput!= null)
        {
            albedoOutput = new RenderTexture(specularInput.descriptor);
        }
        else if (metalnessInput != null)
        {
            albedoOutput = new RenderTexture(metalnessInput.width, metalnessInput.height, 0, TextureHelper.RenderTextureFormatFromChannels(3, TextureHelper.TextureFormatBitDepth(metalnessInput.format)));
        }
        else
        {
            albedoOutput = new RenderTexture(1, 1, 0,RenderTextureFormat.ARGB32);
        }
        Graphics.Blit(null, albedoOutput, createAlbedoMat);
        albedoOutput.name = "Albedo from diffuse";
        return albedoOutput;
    }
    /// <summary>
    /// Used to generate a specular map from ~albedo and metalness
    /// </summary>
    /// <param name="albedoInput"></param>
    /// <param name="metalnessInput"></param>
    /// <returns></returns>
    public RenderTexture CreateSpecularMap(RenderTexture albedoInput = null, RenderTexture metalnessInput = null)
    {

        string outputLogString = "Generating specular from ";
        if (albedoInput != null)
        {
            outputLogString += "albedo ";
        }
        if (metalnessInput != null)
        {
            outputLogString += "metalness ";
        }
        if (albedoInput == null && metalnessInput == null)
        {
            outputLogString += "default gray value";
        }
        Debug.Log(outputLogString);
        // extracting metal from albedo, if both given:
        if (albedoInput != null && metalnessInput != null)
        {
            extractMetalsMat.SetTexture(metalnessShaderID, metalnessInput);
            RenderTexture metalAlbedo = RenderTexture.GetTemporary(albedoInput.width, albedoInput.height, 0, //no need for depth here
 albedoInput.format, albedoInput.sRGB ? RenderTextureReadWrite.sRGB : RenderTextureReadWrite.Linear);
            Graphics.Blit(albedoInput, metalAlbedo, extractMetalsMat);
            var brightColor = TextureHelper.BrightestChannelValues(metalAlbedo, true, true, true, false, false);
            albedoInput = TextureHelper.FlatRenderTexture(brightColor, RenderTextureFormat.ARGBHalf, false, false);
            // Released only after the brightest values have been read from it.
            RenderTexture.ReleaseTemporary(metalAlbedo);
        }
        // Metalness without albedo falls back to the default metal color as a flat albedo.
        if (albedoInput == null && metalnessInput != null)
        {
            albedoInput = TextureHelper.FlatRenderTexture(defaultMetalSpec, RenderTextureFormat.ARGBHalf, false, false);
        }

        // Each output dimension is the larger of the two inputs, with a missing input counting as
        // 1; for example, albedo 2048x1024 and metalness 1024x2048 give 2048x2048, and no inputs
        // give 1x1.
        int albedoWidth = albedoInput != null ? albedoInput.width : 1;
        int metalnessWidth = metalnessInput != null ? metalnessInput.width : 1;
        int maxWidth = Mathf.Max(albedoWidth, metalnessWidth);
        int maxHeight = Mathf.Max(albedoInput != null ? albedoInput.height : 1, metalnessInput != null ? metalnessInput.height : 1);

        // A missing input counts as 8-bit, and the output is three channels at the larger depth;
        // for example, 8-bit albedo with 16-bit metalness gives a three-channel format at 16 bits.
        int albedoBitDepth = albedoInput != null ? TextureHelper.TextureFormatBitDepth(albedoInput.format) : 8;
        int metalnessBitDepth = metalnessInput != null ? TextureHelper.TextureFormatBitDepth(metalnessInput.format) : 8;
        int maxBitDepth = Mathf.Max(albedoBitDepth, metalnessBitDepth);
        var format = TextureHelper.RenderTextureFormatFromChannels(3, maxBitDepth);
        var descriptor = new RenderTextureDescriptor(maxWidth, maxHeight, format);
        RenderTexture newSpec = new RenderTexture(descriptor);
        createSpecMat.SetTexture(albedoShaderID, albedoInput);
        createSpecMat.SetTexture(metalnessShaderID, metalnessInput);

        Graphics.Blit(null, newSpec, createSpecMat);

        return newSpec;
    }
    /// <summary>
    /// Used to generate a glossmap by inverting roughness
    /// </summary>
    /// <param name="roughnessInput"></param>
    /// <returns></returns>
    public RenderTexture RoughnessToGloss(RenderTexture roughnessInput)
    {
        Debug.Log("Generating gloss from roughness");
        // The new texture copies the input's settings but not its contents; the blit then fills it
        // with the inverted values, and a null input fails here.
        RenderTexture gloss = new RenderTexture(roughnessInput);
        Graphics.Blit(roughnessInput, gloss, roughnessToGlossMat);
        gloss.name = "Inverted roughness";
        return gloss;
    }
}
