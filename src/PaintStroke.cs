/*
 * Mouse points reach the stroke through AddMousePos and wait in a buffer until the next Update,
 * which lays dabs along them at the brush spacing. The first dab calls Prepare, which fixes the
 * mask size, reads the brush alpha and copies the viewport's front-face meshes into world space;
 * every later dab reuses that snapshot. Stamp culls triangles by bounds and facing, and
 * StampTriangle walks each remaining triangle's texels in UV space, projecting its surface point
 * onto the brush axes. The mask, maskStamp and dabCount are shared by these steps; UploadMask
 * copies the mask into one temporary render texture, and Finish sends it as final before releasing
 * it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// One mesh-painting stroke. It stamps brush dabs along the mouse path into a stroke mask laid out
/// in the layer's UV space, hands the mask to PaintingManager.AddStrokeToMaps on every frame it
/// changed, and reports itself finished once the mouse button is released.
/// </summary>
public class PaintStroke : MonoBehaviour
{
    // PaintingManager scales its cursor to brushSize / 350 world units.
    private const float BRUSH_CURSOR_RATIO = 350f;

    /// <summary>
    /// Where the last stroke on each plane ended (key: plane name, empty without a plane), in the
    /// space of the painting manager's parent. Shift-click draws a line from there.
    /// </summary>
    public static Dictionary<string, Vector3> StrokeEndPos = new Dictionary<string, Vector3>();

    /// <summary>
    /// Raised from Finish only, after the stroke texture has been released.
    /// </summary>
    public event Action<PaintStroke> OnStrokeFinished;

    public Vector3 initialDirection;
    public float cameraZoom;
    public MeshRenderer brushQuad;
    public Projector projector;
    public Camera projectionCam;
    public GameObject plane;
    public Camera mainCam;
    public int planeIndex;
    public int phaseIndex;
    public ScanLayer output;
    /// <summary>
    /// Side of the square mask in texels. Prepare reads it on the first dab and raises it to at
    /// least 1, so it has to be set before painting starts.
    /// </summary>
    public int resolution;
    public float controlCursorWidth;

    /// <summary>
    /// In cursor units: dividing by BRUSH_CURSOR_RATIO gives the dab width in world units, so 70
    /// gives 0.2.
    /// </summary>
    public float brushSize;
    public int minBrushSize;
    public int brushSizeJitter;
    /// <summary>
    /// Percent by which transferToggle may lower a dab's fill.
    /// </summary>
    public int fillJitter;
    public int angleJitter;
    public int brushAngle;
    public float brushFill;
    public float brushOpacity;
    /// <summary>
    /// Height-to-width ratio of the dab, from 0 to 1; Stamp keeps at least 0.01.
    /// </summary>
    public float brushRoundness;
    public int roundnessJitter;
    public int minRoundness;
    public bool bFlipX;
    public bool bFlipY;
    public bool bFlipYJitter;
    public bool bFlipXJitter;
    /// <summary>
    /// Percent of the dab width between dabs; values below 1 count as 1.
    /// </summary>
    public int brushSpacing;
    public float brushUpdateFreq;
    public Color paintValue;
    public bool bNormalAlignedBrush;
    public bool bBackfacePainting;
    public bool bAirBrushMode;
    public bool transferToggle;
    public bool shapeDynamicsToggle;
    public PaintingManager.ControlValue angleControl;
    public PaintingManager.ControlValue sizeControl;
    public PaintingManager.ControlValue roundnessControl;
    public PaintingManager.ControlValue flowControl;
    /// <summary>
    /// Depth reach along the projection direction; Stamp uses the largest of this, the dab radius
    /// and half the cursor size.
    /// </summary>
    public float proximityTolerance;

    // A mesh in world space: what the projector would reach, unwrapped by its UVs.
    private class MeshPart
    {
        public Vector3[] Vertices;
        public Vector2[] UVs;
        public int[] Triangles;
        /// <summary>
        /// One entry per triangle in this array and FaceNormals; both are empty when the mesh has
        /// not exactly one UV per vertex, so such a mesh is never painted.
        /// </summary>
        public Bounds[] TriangleBounds;
        public Vector3[] FaceNormals;
    }

    private readonly List<Vector3> pendingPoints = new List<Vector3>();
    /// <summary>
    /// Only the latest cursor size is kept; it feeds the depth reach of every dab.
    /// </summary>
    private float pendingCursorSize;
    private bool skipFirstDot;
    /// <summary>
    /// Becomes true on the first point even when that point is not stamped; it gates airbrush dabs
    /// and the final upload in Finish.
    /// </summary>
    private bool hasLastDab;
    /// <summary>
    /// Position of the last dab along the path; it trails the latest mouse point by less than one
    /// spacing step.
    /// </summary>
    private Vector3 lastDab;
    private Vector3 lastPoint;
    private bool finished;
    private bool maskChanged;

    private List<MeshPart> meshParts;
    /// <summary>
    /// resolution squared values in 0..1, row by row at y * resolution + x.
    /// </summary>
    private float[] mask;
    /// <summary>
    /// For each texel, the number of the dab that last wrote it. dabCount is raised before a dab
    /// stamps, so the first dab is 1 and the zeroed entries never match.
    /// </summary>
    private int[] maskStamp;
    private int dabCount;
    /// <summary>
    /// Red channel of the brush texture, brushWidth by brushHeight, row by row.
    /// </summary>
    private float[] brushAlpha;
    private int brushWidth, brushHeight;
    private RenderTexture strokeRT;
    private Texture2D uploadTexture;

    public void AddMousePos(Vector3 worldPos, float cursorSize)
    {
        pendingPoints.Add(worldPos);
        pendingCursorSize = cursorSize;
    }

    /// <summary>
    /// The first point only starts the line: no dab is stamped on it.
    /// </summary>
    public void IgnoreFirstDot()
    {
        skipFirstDot = true;
    }

    void Update()
    {
        if (finished)
        {
            return;
        }

        bool held = Input.GetMouseButton(0);
        // Only in a frame without new points; the zero direction keeps Direction angle control
        // from turning the dab.
        if (pendingPoints.Count == 0 && bAirBrushMode && held && hasLastDab)
        {
            // The airbrush keeps building up while the mouse rests.
            Stamp(lastDab, Vector3.zero);
        }
        StampPendingPoints();

        // Release is checked after this frame's points are stamped, so they reach the final mask.
        if (!held)
        {
            Finish();
        }
        else if (maskChanged)
        {
            // false marks an intermediate upload; the same texture object comes back on every
            // call.
            Singleton<PaintingManager>.Instance.AddStrokeToMaps(UploadMask(), false);
        }
    }

    void OnDestroy()
    {
        // Frees the textures when the component goes before its stroke finished.
        ReleaseTextures();
    }

    private void Finish()
    {
        finished = true;

        // A stroke that never got a point uploads nothing and leaves StrokeEndPos as it was.
        if (hasLastDab)
        {
            Singleton<PaintingManager>.Instance.AddStrokeToMaps(UploadMask(), true);

            Transform space = Singleton<PaintingManager>.Instance.transform.parent;
            string key = plane != null ? plane.name : string.Empty;
            // Without a parent the world position is stored.
            StrokeEndPos[key] = space != null ? space.InverseTransformPoint(lastPoint) : lastPoint;
        }
        // The stroke texture goes back to the temporary pool right after the final AddStrokeToMaps
        // call.
        ReleaseTextures();

        if (OnStrokeFinished != null)
        {
            OnStrokeFinished(this);
        }
    }

    private void ReleaseTextures()
    {
        if (strokeRT != null)
        {
            RenderTexture.ReleaseTemporary(strokeRT);
            strokeRT = null;
        }
        if (uploadTexture != null)
        {
            Destroy(uploadTexture);
            uploadTexture = null;
        }
    }

    /// <summary>
    /// Dabs are laid brushSpacing percent of the brush width apart along the path.
    /// </summary>
    private void StampPendingPoints()
    {
        // World distance between dabs: brushSize 70 and brushSpacing 25 give 0.2 * 0.25 = 0.05.
        float step = brushSize / BRUSH_CURSOR_RATIO * Mathf.Max(brushSpacing, 1) / 100f;
        foreach (Vector3 point in pendingPoints)
        {
            lastPoint = point;
            if (!hasLastDab)
            {
                hasLastDab = true;
                lastDab = point;
                if (!skipFirstDot)
                {
                    Stamp(point, initialDirection);
                }
                continue;
            }

            Vector3 delta = point - lastDab;
            float distance = delta.magnitude;
            Vector3 direction = delta.normalized;
            // The leftover distance carries into the next point: from lastDab 0 to a point 0.12
            // away with step 0.05, dabs land at 0.05 and 0.10, and the next point is measured from
            // 0.10.
            while (distance >= step)
            {
                lastDab += direction * step;
                distance -= step;
                Stamp(lastDab, direction);
            }
        }
        pendingPoints.Clear();
    }

    /// <summary>
    /// Stamps one dab: every texel whose surface point lies under the brush, seen along the
    /// projection direction and within reach of the dab's depth, takes the brush alpha there.
    /// Within a stroke the mask builds up towards one; opacity is applied when it is composited.
    /// </summary>
    private void Stamp(Vector3 center, Vector3 moveDirection)
    {
        Prepare();
        dabCount++;

        Camera cam = mainCam != null ? mainCam : Camera.main;
        Vector3 dir = (center - cam.transform.position).normalized;
        RaycastHit hit;
        // Casts from the camera through the dab on the Default layer; a hit turns the projection
        // into the hit surface.
        if (bNormalAlignedBrush && Physics.Raycast(new Ray(cam.transform.position, dir), out hit, Mathf.Infinity, 1 << LayerMask.NameToLayer("Default")))
        {
            dir = -hit.normal;
        }

        // Brush axes across the projection, upright to the camera.
        Vector3 up = cam.transform.up - dir * Vector3.Dot(cam.transform.up, dir);
        // When the camera's up runs along the projection its remainder vanishes, so the camera's
        // forward gives the upright axis.
        if (up.magnitude < 1e-4f)
        {
            up = cam.transform.forward - dir * Vector3.Dot(cam.transform.forward, dir);
        }
        up = up.normalized;
        Vector3 right = Vector3.Cross(up, dir).normalized;

        float size = brushSize;
        float angle = brushAngle;
        float roundness = brushRoundness;
        // Flow is a percent: brushFill 0.8 at flow 50 gives 0.4.
        float fill = brushFill * BrushManager.Instance.Settings.Flow / 100f;
        bool flipX = bFlipX ^ (bFlipXJitter && UnityEngine.Random.value < 0.5f);
        bool flipY = bFlipY ^ (bFlipYJitter && UnityEngine.Random.value < 0.5f);
        if (shapeDynamicsToggle)
        {
            // Jitter only shrinks the dab: size 100, jitter 30 and minimum 50 give a size between
            // 70 and 100.
            size = Mathf.Max(minBrushSize, size - UnityEngine.Random.Range(0f, brushSizeJitter));
            angle += UnityEngine.Random.Range(-angleJitter, angleJitter);
            // minRoundness and roundnessJitter are percents, brushRoundness a 0..1 ratio.
            roundness = Mathf.Max(minRoundness / 100f, roundness - UnityEngine.Random.Range(0f, roundnessJitter / 100f));
        }
        if (transferToggle)
        {
            fill *= 1f - UnityEngine.Random.Range(0f, fillJitter / 100f);
        }
        if (angleControl == PaintingManager.ControlValue.Direction && moveDirection != Vector3.zero)
        {
            // Adds the angle of the movement measured in the brush plane, from right towards up.
            angle += (float)(Math.Atan2(Vector3.Dot(moveDirection, up), Vector3.Dot(moveDirection, right)) * Mathf.Rad2Deg);
        }
        else if (angleControl == PaintingManager.ControlValue.InitialDirection && initialDirection != Vector3.zero)
        {
            // Only the x and y of initialDirection are used here.
            angle += (float)(Math.Atan2(initialDirection.y, initialDirection.x) * Mathf.Rad2Deg);
        }

        float radians = angle * Mathf.Deg2Rad;
        float cos = (float)Math.Cos(radians), sin = (float)Math.Sin(radians);
        Vector3 axisX = right * cos + up * sin;
        Vector3 axisY = up * cos - right * sin;

        float width = size / BRUSH_CURSOR_RATIO;
        float height = width * Mathf.Max(roundness, 0.01f);
        float radius = width / 2f;
        float reach = Mathf.Max(radius, pendingCursorSize / 2f, proximityTolerance);
        // Cube around the dab wide enough for the brush and its depth reach; it is a coarse cull
        // before the per-texel tests.
        Bounds dabBounds = new Bounds(center, Vector3.one * 2f * (radius + reach));

        foreach (MeshPart part in meshParts)
        {
            for (int t = 0; t < part.TriangleBounds.Length; t++)
            {
                if (!Overlaps(part.TriangleBounds[t], dabBounds))
                {
                    continue;
                }
                // Faces turned away from the brush are only painted with backface painting on.
                if (!bBackfacePainting && Vector3.Dot(part.FaceNormals[t], dir) >= 0f)
                {
                    continue;
                }
                StampTriangle(part, t, center, dir, axisX, axisY, width, height, reach, fill, flipX, flipY);
            }
        }
    }

    private void StampTriangle(MeshPart part, int t, Vector3 center, Vector3 dir, Vector3 axisX, Vector3 axisY,
        float width, float height, float reach, float fill, bool flipX, bool flipY)
    {
        int i0 = part.Triangles[t * 3], i1 = part.Triangles[t * 3 + 1], i2 = part.Triangles[t * 3 + 2];
        Vector2 a = part.UVs[i0] * resolution, b = part.UVs[i1] * resolution, c = part.UVs[i2] * resolution;
        Vector3 pa = part.Vertices[i0], pb = part.Vertices[i1], pc = part.Vertices[i2];

        // Twice the signed area of the UV triangle in texels; the sign makes the weights below
        // right for either winding.
        float area = (b.x - a.x) * (c.y - a.y) - (c.x - a.x) * (b.y - a.y);
        if (Mathf.Abs(area) < 1e-9f)
        {
            return;
        }

        // Texel rectangle around the UV triangle; it may run past 0..resolution, and Wrap folds
        // those texels back in.
        int minX = (int)Math.Floor(Mathf.Min(a.x, b.x, c.x)), maxX = Mathf.CeilToInt(Mathf.Max(a.x, b.x, c.x));
        int minY = (int)Math.Floor(Mathf.Min(a.y, b.y, c.y)), maxY = Mathf.CeilToInt(Mathf.Max(a.y, b.y, c.y));
        for (int y = minY; y < maxY; y++)
        {
            for (int x = minX; x < maxX; x++)
            {
                // Barycentric weights of the texel centre; UVs outside 0..1 wrap, as tiled maps do.
                float px = x + 0.5f, py = y + 0.5f;
                float w1 = ((px - a.x) * (c.y - a.y) - (c.x - a.x) * (py - a.y)) / area;
                float w2 = ((b.x - a.x) * (py - a.y) - (px - a.x) * (b.y - a.y)) / area;
                float w0 = 1f - w1 - w2;
                if (w0 < -1e-4f || w1 < -1e-4f || w2 < -1e-4f)
                {
                    continue;
                }

                Vector3 offset = pa * w0 + pb * w1 + pc * w2 - center;
                // Surface points too far in front of or behind the dab along the projection are
                // skipped.
                if (Mathf.Abs(Vector3.Dot(offset, dir)) > reach)
                {
                    continue;
                }
                // Brush coordinates from 0 to 1 across the dab's width and height; texels outside
                // that rectangle are skipped.
                float u = Vector3.Dot(offset, axisX) / width + 0.5f;
                float v = Vector3.Dot(offset, axisY) / height + 0.5f;
                if (u < 0f || u > 1f || v < 0f || v > 1f)
                {
                    continue;
                }

                int index = Wrap(y) * resolution + Wrap(x);
                // Triangles sharing an edge reach the same texel; one dab counts it once.
                if (maskStamp[index] == dabCount)
                {
                    continue;
                }
                maskStamp[index] = dabCount;

                float strength = BrushAlpha(flipX ? 1f - u : u, flipY ? 1f - v : v) * fill;
                // Builds towards 1 without passing it: two dabs of strength 0.5 give 0.5, then
                // 0.75.
                mask[index] += strength * (1f - mask[index]);
                maskChanged = true;
            }
        }
    }

    /// <summary>
    /// Bounds that only touch count as overlapping.
    /// </summary>
    private static bool Overlaps(Bounds a, Bounds b)
    {
        Vector3 aMin = a.min, aMax = a.max, bMin = b.min, bMax = b.max;
        return aMin.x <= bMax.x && aMax.x >= bMin.x && aMin.y <= bMax.y && aMax.y >= bMin.y && aMin.z <= bMax.z && aMax.z >= bMin.z;
    }

    private int Wrap(int i)
    {
        // The remainder keeps the sign of i, so -1 becomes resolution - 1.
        i %= resolution;
        return i < 0 ? i + resolution : i;
    }

    private float BrushAlpha(float u, float v)
    {
        // Nearest brush texel; the clamp maps u = 1 to the last column.
        int x = Mathf.Clamp((int)(u * brushWidth), 0, brushWidth - 1);
        int y = Mathf.Clamp((int)(v * brushHeight), 0, brushHeight - 1);
        return brushAlpha[y * brushWidth + x];
    }

    /// <summary>
    /// On the first dab: reads the brush alpha (its red channel) and the front-face meshes of the
    /// viewport, and makes the mask.
    /// </summary>
    private void Prepare()
    {
        if (mask != null)
        {
            return;
        }

        resolution = Mathf.Max(resolution, 1);
        mask = new float[resolution * resolution];
        maskStamp = new int[resolution * resolution];

        // The brush is read once per stroke; later brush changes do not reach this stroke.
        RenderTexture alpha = BrushManager.Instance.CurrentBrushTexture;
        if (alpha != null)
        {
            brushWidth = alpha.width;
            brushHeight = alpha.height;
            Texture2D read = new Texture2D(brushWidth, brushHeight, TextureFormat.RGBAFloat, false, true);
            RenderTexture previous = RenderTexture.active;
            RenderTexture.active = alpha;
            read.ReadPixels(new Rect(0, 0, brushWidth, brushHeight), 0, 0);
            // The previously active render texture is put back after the read.
            RenderTexture.active = previous;
            Color[] pixels = read.GetPixels();
            Destroy(read);
            brushAlpha = new float[pixels.Length];
            for (int i = 0; i < pixels.Length; i++)
            {
                brushAlpha[i] = pixels[i].r;
            }
        }
        else
        {
            // Without a brush texture the dab is a solid rectangle of alpha 1.
            brushWidth = brushHeight = 1;
            brushAlpha = new float[] { 1f };
        }

        meshParts = new List<MeshPart>();
        foreach (MeshFilter filter in BaseLayer.Instance.ViewportObjects.GetComponentsInChildren<MeshFilter>())
        {
            // Only meshes tagged FrontFaces are painted, as they were when the first dab landed.
            if (!filter.CompareTag("FrontFaces") || filter.sharedMesh == null)
            {
                continue;
            }
            meshParts.Add(ToWorld(filter));
        }
    }

    private static MeshPart ToWorld(MeshFilter filter)
    {
        Mesh mesh = filter.sharedMesh;
        Matrix4x4 toWorld = filter.transform.localToWorldMatrix;
        MeshPart part = new MeshPart { Vertices = mesh.vertices, UVs = mesh.uv, Triangles = mesh.triangles };
        for (int i = 0; i < part.Vertices.Length; i++)
        {
            part.Vertices[i] = toWorld.MultiplyPoint3x4(part.Vertices[i]);
        }

        int count = part.UVs.Length == part.Vertices.Length ? part.Triangles.Length / 3 : 0;
        part.TriangleBounds = new Bounds[count];
        part.FaceNormals = new Vector3[count];
        for (int t = 0; t < count; t++)
        {
            Vector3 a = part.Vertices[part.Triangles[t * 3]], b = part.Vertices[part.Triangles[t * 3 + 1]], c = part.Vertices[part.Triangles[t * 3 + 2]];
            Bounds bounds = new Bounds(a, Vector3.zero);
            bounds.Encapsulate(b);
            bounds.Encapsulate(c);
            part.TriangleBounds[t] = bounds;
            // The normal follows the vertex winding, which the backface test relies on.
            part.FaceNormals[t] = Vector3.Cross(b - a, c - a).normalized;
        }
        return part;
    }

    /// <summary>
    /// Writes the mask into the stroke texture, grey in every channel.
    /// </summary>
    private RenderTexture UploadMask()
    {
        // Makes the mask even when no dab was stamped yet.
        Prepare();
        maskChanged = false;

        if (strokeRT == null)
        {
            // Created once per stroke and reused by every upload until ReleaseTextures.
            strokeRT = RenderTexture.GetTemporary(resolution, resolution, 0, RenderTextureFormat.ARGBHalf, RenderTextureReadWrite.Linear);
            uploadTexture = new Texture2D(resolution, resolution, TextureFormat.RGBAFloat, false, true);
        }

        // Every upload copies the whole mask, so its cost grows with resolution squared whatever
        // the dab size.
        Color[] pixels = new Color[mask.Length];
        for (int i = 0; i < mask.Length; i++)
        {
            float m = mask[i];
            pixels[i] = new Color(m, m, m, m);
        }
        uploadTexture.SetPixels(pixels);
        uploadTexture.Apply();
        Graphics.Blit(uploadTexture, strokeRT);
        RenderTexture.active = null;
        return strokeRT;
    }
}
