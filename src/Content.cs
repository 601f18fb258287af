/// <summary>
/// What a file of a layer's asset folder holds.
/// </summary>
public enum Content { Json, Preview, Diffuse, Albedo, Specular, Cavity, Gloss, Roughness, Normal, Displacement, AO, Metalness, Opacity, Asset }
