/*
 * Builds and maintains one flat, square, tessellated ground mesh on its GameObject. Initialize
 * replaces the mesh with a grid centered on the origin, recalculates normals and then derives
 * tangents from the UVs. SetupConnections caches the renderer and the filter's mesh, which the
 * other methods rely on. SetMaterialTile tells the shared material how many pieces lie along each
 * side and which piece this is, and SetBounds stretches the mesh bounds vertically to cover
 * displaced heights.
 */
using UnityEngine;

public class GroundPlane : MonoBehaviour
{
    MeshFilter groundFilter;
    public GameObject BottomPlane;
    Mesh groundMesh;
    MeshRenderer rend;
    float planeWidth = 1f;
    int planeTesselation = 128;

    void SetupConnections()
    {
        // SetShader uses rend, so SetupConnections must already have run through SetMaterialTile
        // or Initialize.
        rend = GetComponent<MeshRenderer>();
        groundFilter = GetComponent<MeshFilter>();
        if (groundFilter)
        {
            // MeshFilter.mesh gives this filter its own mesh instance, so the edits below don't
            // reach other objects that use the same asset.
            groundMesh = groundFilter.mesh;
        }
    }

    public void SetShader(Shader newShader)
    {
        rend.sharedMaterial.shader = newShader;

    }

    public void SetMaterialTile(int sidePlanes, int planeIndex)
    {
        SetupConnections();
        rend.sharedMaterial.SetFloat("_Repetitions", sidePlanes);
        rend.sharedMaterial.SetFloat("_Tile", planeIndex);

        // Both sets of property names get the same values.
        rend.sharedMaterial.SetFloat("_WDT", sidePlanes);
        rend.sharedMaterial.SetFloat("_HGT", sidePlanes);
        rend.sharedMaterial.SetFloat("_TILE", planeIndex);

    }

    public void SetBounds(float newBottom, float newTop)
    {
        // Only the vertical range changes; the x and z extents stay as the mesh computed them,
        // since the grid lies flat at y = 0.
        Bounds b = groundMesh.bounds;
        Vector3 maxVert = groundMesh.bounds.max;
        maxVert = new Vector3(maxVert.x, newTop, maxVert.z);

        Vector3 minVert = groundMesh.bounds.min;
        minVert = new Vector3(minVert.x, newBottom, minVert.z);

        b.SetMinMax(minVert, maxVert);
        groundMesh.bounds = b;
    }

    public void Initialize(int tesselation, float width)
    {
        planeWidth = width;
        planeTesselation = tesselation;
        SetupConnections();
        if (groundMesh)
        {
            TesselatePlane(groundMesh, planeWidth, planeTesselation);
            // SolveTangents reads the normals, so they are recalculated first.
            groundMesh.RecalculateNormals();
            SolveTangents(groundMesh);
        }
    }

    void TesselatePlane(Mesh meshObject, float planeWidth, int tesselation)
    {
        Debug.Log(name + " updating " + meshObject.name + " tesselation to " + tesselation);
        // The width is baked into the vertices, so the transform scale is reset to one.
        transform.localScale = Vector3.one;
        float tesselationInterval = planeWidth / tesselation;
        // A grid of (t+1)² vertices centered on the origin, e.g. t 2 and width 1 put x and z at
        // -0.5, 0 and 0.5; UVs run from 1 down to 0 along each axis.
        Vector3[] vertices = new Vector3[(tesselation + 1) * (tesselation + 1)];
        Vector2[] uvs = new Vector2[vertices.Length];
        int index = 0;
        for (int u = 0; u <= tesselation; u++)
        {
            for (int v = 0; v <= tesselation; v++)
            {
                uvs[index] = new Vector2(1f - (float)v / tesselation, 1f - (float)u / tesselation);
                vertices[index] = new Vector3(v * tesselationInterval - this.planeWidth / 2f, 0, u * tesselationInterval - this.planeWidth / 2f);
                index++;
            }
        }

        int[] tri = new int[tesselation * tesselation * 6];
        int vertIndex = 0;
        int intex = 0;
        for (int i = 0; i < tesselation; i++)
        {
            for (int j = 0; j < tesselation; j++)
            {
                // Each quad becomes two triangles, (a, a+t+1, a+1) and (a+1, a+t+1, a+t+2); for t
                // 2 the first quad is 0,3,1 and 1,3,4.
                tri[vertIndex] = intex;
                tri[vertIndex + 3] = tri[vertIndex + 2] = intex + 1;
                tri[vertIndex + 4] = tri[vertIndex + 1] = intex + tesselation + 1;
                tri[vertIndex + 5] = intex + tesselation + 1 + 1;
                vertIndex += 6;
                intex++;
            }
            // A row has t+1 vertices but only t quads, so the last vertex of each row is skipped.
            intex++;
        }

        // Clearing first means no old triangle indices point past the new vertex array; vertices
        // must also be set before triangles.
        meshObject.Clear();
        meshObject.vertices = vertices;
        meshObject.uv = uvs;
        meshObject.triangles = tri;
    }

    public void CreateBottomPlane()
    {
        MeshFilter bottomMesh = BottomPlane.GetComponent<MeshFilter>();
        // The bottom plane shares this mesh rather than getting a copy.
        bottomMesh.mesh = groundMesh;
    }

    public void SolveTangents(Mesh theMesh)
    {
        int vCount = theMesh.vertexCount;
        Vector3[] vertices = theMesh.vertices;
        Vector3[] normals = theMesh.normals;
        Vector2[] texcoords = theMesh.uv;
        int[] triangles = theMesh.triangles;
        int triangleCount = triangles.Length / 3;

        Vector4[] tangents = new Vector4[vCount];
        Vector3[] tan1 = new Vector3[vCount];
        Vector3[] tan2 = new Vector3[vCount];

        int tri = 0;

        for (int i = 0; i < triangleCount; i++)
        {
            int i1 = triangles[tri];
            int i2 = triangles[tri + 1];
            int i3 = triangles[tri + 2];

            Vector3 v1 = vertices[i1];
            Vector3 v2 = vertices[i2];
            Vector3 v3 = vertices[i3];

            Vector2 w1 = texcoords[i1];
            Vector2 w2 = texcoords[i2];
            Vector2 w3 = texcoords[i3];

            float x1 = v2.x - v1.x;
            float x2 = v3.x - v1.x;
            float y1 = v2.y - v1.y;
            float y2 = v3.y - v1.y;
            float z1 = v2.z - v1.z;
            float z2 = v3.z - v1.z;

            float s1 = w2.x - w1.x;
            float s2 = w3.x - w1.x;
            float t1 = w2.y - w1.y;
            float t2 = w3.y - w1.y;

            // The inverse of the UV-delta determinant, which turns the position deltas into the
            // directions of increasing u (sdir) and increasing v (tdir).
            float r = 1.0f / (s1 * t2 - s2 * t1);

            Vector3 sdir = new Vector3((t2 * x1 - t1 * x2) * r, (t2 * y1 - t1 * y2) * r, (t2 * z1 - t1 * z2) * r);
            Vector3 tdir = new Vector3((s1 * x2 - s2 * x1) * r, (s1 * y2 - s2 * y1) * r, (s1 * z2 - s2 * z1) * r);

            // The directions are summed at every corner, so a shared vertex averages the
            // contributions of all the triangles that touch it.
            tan1[i1] += sdir;
            tan1[i2] += sdir;
            tan1[i3] += sdir;

            tan2[i1] += tdir;
            tan2[i2] += tdir;
            tan2[i3] += tdir;

            tri += 3;
        }


        for (int i = 0; i < vCount; i++)
        {
            Vector3 n = normals[i];
            Vector3 t = tan1[i];

            // Gram-Schmidt orthogonalize
            Vector3.OrthoNormalize(ref n, ref t);
            // The tangent is the summed u direction made perpendicular to the normal; w is -1 when
            // normal × tangent points away from the summed v direction, which tells shaders to
            // flip the bitangent.
            tangents[i].x = t.x;
            tangents[i].y = t.y;
            tangents[i].z = t.z;

            // Calculate handedness
            tangents[i].w = (Vector3.Dot(Vector3.Cross(n, t), tan2[i]) < 0.0F) ? -1.0F : 1.0F;
        }

        theMesh.tangents = tangents;
    }
}
