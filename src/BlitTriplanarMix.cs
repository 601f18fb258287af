using UnityEngine;

/// <summary>
/// Renders MeshF's mesh with mat into a fresh square texture and shows it on DisplayRend; the gizmo
/// matrices are pushed every frame so the material stays current.
/// </summary>
public class BlitTriplanarMix : MonoBehaviour
{
    public Renderer DisplayRend;

    private RenderTexture tex;
    public Material mat;
    public MeshFilter MeshF;
    private Mesh mesh;

    public Transform Gizmo;

    //produce a RenderTexture out of the meshpaint result, so we can modify it with Blit
    public int res = 1024;

    // Start is called before the first frame update
    void Start()
    {
        mesh = MeshF.mesh;
        Sample();
    }

    // Update is called once per frame
    void Update()
    {
        mat.SetMatrix("GizmoMatrix", Gizmo.localToWorldMatrix);
        mat.SetMatrix("MeshMatrix", MeshF.transform.localToWorldMatrix.inverse);
        mat.SetVector("_GizmoPosition", Gizmo.position);
        if (Input.GetKeyDown(KeyCode.M))
        {
            Sample();
        }
    }

    void Sample() {
        Debug.Log("Sample now!");
        // A new texture is made on every sample and the previous one is destroyed; size is res by
        // res with no depth buffer.
        if (tex != null)
            Destroy(tex);
        tex = new RenderTexture(res, res, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear);
        // The mesh is drawn with its world matrix so the material's MeshMatrix inverse can map
        // back to mesh space.
        GraphicsExt.Blit(tex, mat, mesh, MeshF.transform.localToWorldMatrix, -1);
        DisplayRend.material.mainTexture = tex;
    }
}
