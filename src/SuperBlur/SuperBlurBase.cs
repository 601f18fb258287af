using UnityEngine;

namespace SuperBlur
{
    /// <summary>
    /// Settings and the blur loop shared by the blur effects. Pass 0 of blurMaterial copies, pass 1
    /// blurs horizontally and pass 2 vertically; the blurred image is also handed to UIMaterial
    /// for UI backgrounds.
    /// </summary>
    public class SuperBlurBase : MonoBehaviour
    {
        public enum RenderMode
        {
            Normal,     // the blur replaces the camera image
            UI,         // the camera image stays sharp, the blur goes only to UIMaterial
            OnlyUI      // the blur goes to UIMaterial and nothing is written to the destination
        }

        protected static class Uniforms
        {
            public static readonly int _Radius = Shader.PropertyToID("_Radius");
            public static readonly int _BackgroundTexture = Shader.PropertyToID("_SuperBlurTexture");
        }

        public RenderMode renderMode = RenderMode.Normal;

        [Range(0f, 1f)]
        public float interpolation = 1f;

        // Each step halves the working size: 2 turns 1920 into 480.
        [Range(0, 4)]
        public int downsample = 1;

        [Range(1, 8)]
        public int iterations = 1;

        public Material blurMaterial;
        public Material UIMaterial;

        /// <summary>
        /// Runs the blur passes iterations times, the radius growing by interpolation each time, and
        /// writes the last pass into destination (null is the screen). source may be destination; it
        /// is overwritten between iterations.
        /// </summary>
        protected void Blur(RenderTexture source, RenderTexture destination)
        {
            RenderTexture temp = RenderTexture.GetTemporary(source.width, source.height, 0, source.format);
            for (int i = 0; i < iterations; i++)
            {
                // Radius 1, 2, 3 ... at full interpolation; 0.5, 1, 1.5 ... at half.
                blurMaterial.SetFloat(Uniforms._Radius, (i + 1) * interpolation);
                Graphics.Blit(source, temp, blurMaterial, 1);
                Graphics.Blit(temp, i == iterations - 1 ? destination : source, blurMaterial, 2);
            }
            RenderTexture.ReleaseTemporary(temp);
        }
    }
}
