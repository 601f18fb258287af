/*
 * Builds the ground from square GroundPlane pieces cloned from a template. CreateGroundPieces
 * splits the requested tessellation into pieces of at most 128 quads per side, initializes the
 * template once and clones it into a grid centered on the origin, then rebuilds the optional ring
 * of big tiles that copy the whole ground around it. Enabling and disabling the component create
 * and destroy the pieces. Changes to width, tessellation, backfaces or tiles all go through the
 * same rebuild, and UpdateBounds stretches the bounds of each piece to the displacement range.
 */
#pragma warning disable 0168
using UnityEngine;
using UnityEngine.UI;

public class GroundPlanes : Singleton<GroundPlanes>
{
    protected GroundPlanes() { }
    public GroundPlane TemplatePlane;
    GroundPlane[] myPlanes = new GroundPlane[0];
    GameObject[] projectionCopies = new GameObject[9];
    public float Width = 2f;
    public int Tesselation = 32;
    ScatterTileZone[] scatterTileZones;
    public Toggle TilesToggle;
    GameObject customMeshParent;
    GameObject _3dMeshParent;
    public CameraSettings CamSettings;
    public Transform TiledPlaneForPaint;
    GameObject tilesParent;
    GameObject[] tiles;
    /// <summary>
    /// The ring count passed to CreateBigTiles; 1 gives a 3 by 3 grid with the center cell left
    /// empty.
    /// </summary>
    const int bigTilesLevel = 1;

    public Dropdown RendermodeDropdown;
    public Shader CurrentShader;
    const string tagFrontFaces = "FrontFaces";
    const string tagFrontFacesNoFocus = "FrontFacesNoFocus";

    void Awake()
    {
        scatterTileZones = FindObjectsOfType<ScatterTileZone>();
        // These parents are read from CustomMeshLoader.Instance, so that instance has to be
        // available when this Awake runs.
        customMeshParent = CustomMeshLoader.Instance.customMeshParent;
        _3dMeshParent = CustomMeshLoader.Instance._3DMeshParent;
    }

    void Start()
    {

    }

    public void ToggleBackfaces(bool toggle)
    {
        if (gameObject.activeInHierarchy)
        {
            Debug.Log("Toggle plane backfaces " + toggle);
            if (toggle)
            {
                //if first piece doesnt have a bottom plane
                if (myPlanes.Length == 0 || !myPlanes[0].BottomPlane)
                {
                    // The pieces are rebuilt when there are none or the first has no bottom plane;
                    // CreateGroundPieces adds bottom planes only while CamSettings.DrawBackfaces
                    // is set.
                    CreateGroundPieces();
                }
            }
            else
            {
                // Turning backfaces off also rebuilds, and the rebuild destroys the bottom planes
                // when CamSettings.DrawBackfaces is off.
                KillBottomPlanes();
            }
        }
    }

    public void SetShader(Shader newShader)
    {
        CurrentShader = newShader;
        for (int i = 0; i < myPlanes.Length; i++)
        {
            myPlanes[i].SetShader(newShader);
        }

        //apply new shaders to custom meshes
        Renderer[] rends = customMeshParent.GetComponentsInChildren<Renderer>();
        foreach (Renderer r in rends)
        {
            // Only renderers tagged as front faces get the new shader; others under the same
            // parents keep theirs.
            if (r.CompareTag(tagFrontFaces) || r.CompareTag(tagFrontFacesNoFocus))
            {
                r.sharedMaterial.shader = newShader;
            }
        }

        Renderer[] _3drends = _3dMeshParent.GetComponentsInChildren<Renderer>();
        foreach (Renderer r in _3drends)
        {
            if (r.CompareTag(tagFrontFaces) || r.CompareTag(tagFrontFacesNoFocus))
            {
                r.sharedMaterial.shader = newShader;
            }
        }

    }

    public void ToggleTiles()
    {
        if (TilesToggle.isOn)
        {
            CreateBigTiles(bigTilesLevel);
        }
        else
        {
            KillBigTiles();
        }
    }

    public void UpdateBounds()
    {
        if (BlitLoop.WorkResLoop.DisplaceRT && BlitLoop.WorkResLoop.DisplaceRT.IsCreated())
        {
            float lowest = 0f;
            float highest = 0f;
            TextureHelper.DisplacementRange(BlitLoop.WorkResLoop.DisplaceRT, ref lowest, ref highest);
            // The range is shifted so 0.5 maps to zero height, then scaled to world units.
            // Arguments are passed to SetBounds as (lowest, highest), which is bottom then top.
            lowest -= 0.5f;
            // For example, a range of 0.2 to 0.9 becomes -0.3 to 0.4 before scaling; the flat grid
            // alone has bounds of zero height.
            highest -= 0.5f;
            lowest *= LayerPrePacker.StandardHeight;
            highest *= LayerPrePacker.StandardHeight;

            for (int i = 0; i < myPlanes.Length; i++)
            {
                myPlanes[i].SetBounds(lowest, highest);
            }
        }
        else
        {
            Debug.LogWarning("No displacement available for plane bounds updating");
        }
    }

    void UpdateTesselation(int tesselation)
    {
        CreateGroundPieces(tesselation, Width);
        UpdateBounds();
    }

    public void UpdateWidth(float width)
    {
        ViewportFader.Instance.ShowStoredFrame(false, true);
        // The scatter tile zones are updated after the rebuild so they pick up the new width.
        CreateGroundPieces(Tesselation, width);  
        for (int i = 0; i < scatterTileZones.Length; i++)
        {
            scatterTileZones[i].UpdatePositions();
        }
    }

    public float MetersFromGroundSizeIndex(int index)
    {
        float newSize;
        // Indices below 10 map to index + 1 meters, so 0 gives 1 and 9 gives 10; 10 and above give
        // 100.
        if (index < 10)
        {
            newSize = index + 1;
        }
        else
        {
            newSize = 100;
        }
        return newSize;
    }

    void CreateGroundPieces()
    {
        CreateGroundPieces(Tesselation, Width);
    }

    void CreateGroundPieces(int tesselation, float width)
    {
        Transform meParent = transform.parent;
        // The root is detached and unrotated while the pieces are placed so their world positions
        // come out axis-aligned; afterwards it is reparented and unrotated again.
        transform.SetParent(null);
        transform.localEulerAngles = Vector3.zero;
        Debug.Log("Create plane pieces " + tesselation + " ," + width);
        // Publishes the ground width to every shader.
        Shader.SetGlobalFloat("_Meters", width);
        Tesselation = tesselation;
        Width = width;
        if (myPlanes.Length > 0)
        {
            KillInstancedPieces();
        }

        //caluclate # of pieces
        int sidePlanes = Mathf.CeilToInt(tesselation / 128f);
        myPlanes = new GroundPlane[sidePlanes * sidePlanes];

        float onePieceWidth = width / sidePlanes;
        int onePieceTesselation = tesselation / sidePlanes;
        // Only the template is tessellated, and each piece is a clone of it.
        TemplatePlane.Initialize(onePieceTesselation, onePieceWidth);
        Debug.Log("Creating " + myPlanes.Length + " ground pieces, width " + onePieceWidth + "m each.");
        // The template is active while it is cloned so the clones start active, and it is hidden
        // again at the end.
        TemplatePlane.gameObject.SetActive(true);
        for (int i = 0; i < myPlanes.Length; i++)
        {
            myPlanes[i] = Instantiate(TemplatePlane);
            myPlanes[i].transform.SetParent(transform);
            myPlanes[i].name = "GroundPiece " + i;
            myPlanes[i].SetMaterialTile(sidePlanes, i);
            myPlanes[i].SetShader(CurrentShader);
            
            //enable backface mesh if needed
            if (CamSettings.DrawBackfaces)
            {
                myPlanes[i].CreateBottomPlane();
            }
            else if (myPlanes[i].BottomPlane)
            {
                Destroy(myPlanes[i].BottomPlane);
            }

            myPlanes[i].gameObject.AddComponent<BoxCollider>();
        }

        //scale down tile, to use for material space painting
        TiledPlaneForPaint.localScale = Vector3.one * Width;

        // Equals width × (1 + 1/sidePlanes) / 2, which centers the grid; e.g. width 2 with 2
        // pieces per side gives an offset of 1.5 and piece centers at 0.5 and -0.5 on each axis.
        float offset = (1f + (1f / sidePlanes)) / (2f / width);
        //set positions
        int index = 0;
        for (int j = 1; j <= sidePlanes; j++)
        {
            for (int k = 1; k <= sidePlanes; k++)
            {
                myPlanes[index].transform.position = new Vector3(-k * onePieceWidth + offset, 0f, -j * onePieceWidth + offset);
                index++;
            }
        }

        transform.SetParent(meParent);
        transform.localEulerAngles = Vector3.zero;

        //toggled big tiles
        TemplatePlane.gameObject.SetActive(false);
        // The big tiles copy the pieces, so they are rebuilt after any change to the pieces.
        KillBigTiles();
        if (TilesToggle.isOn)
        {
            CreateBigTiles(bigTilesLevel);
        }
    }

    void KillInstancedPieces()
    {
        for (int i = 0; i < myPlanes.Length; i++)
        {
            Destroy(myPlanes[i].gameObject);
        }
        myPlanes = new GroundPlane[0];
        // The big tiles hold copies of the destroyed pieces, so they are destroyed too.
        KillBigTiles();
    }

    void CreateBigTiles(int levels = 1)
    {
        KillBigTiles();
        // Makes levels rings around the center; levels 1 gives a gridWidth of 3 and 8 tiles.
        int gridWidth = (levels * 2) + 1;
        int bigTileCount = (gridWidth * gridWidth) - 1;
        Debug.Log("Creating " + bigTileCount + " big tiles.");
        tiles = new GameObject[bigTileCount];
        tilesParent = new GameObject();
        tilesParent.name = "BigTiles";
        tilesParent.transform.SetParent(transform);
        int index = 0;
        for (int j = 1; j <= gridWidth; j++)
        {
            for (int k = 1; k <= gridWidth; k++)
            {
                // The center cell, where k and j both equal (gridWidth+1)/2, holds the real ground
                // and is skipped.
                bool isCenterTile = (k == gridWidth / 2f + 0.5f && j == gridWidth / 2f + 0.5f);
                if (isCenterTile == false)
                {
                    tiles[index] = new GameObject("BigTile_" + (index + 1).ToString());
                    for (int i = 0; i < myPlanes.Length; i++)
                    {
                        // Each big tile copies every current piece, so the tiles must be created
                        // after the pieces.
                        GameObject newTilePart = Instantiate(myPlanes[i].gameObject);
                        newTilePart.transform.SetParent(tiles[index].transform);
                        newTilePart.tag = tagFrontFacesNoFocus;
                    }
                    tiles[index].transform.SetParent(tilesParent.transform);
                    // Tiles are offset by whole ground widths; for levels 1, k values of 1, 2 and
                    // 3 give -Width, 0 and +Width.
                    tiles[index].transform.localPosition = new Vector3((k * Width) - ((levels + 1) * Width), 0f, (j * Width) - ((levels + 1) * Width));
                    index++;
                }

            }
        }
        tilesParent.transform.localEulerAngles = Vector3.zero;
    }

   public void NewProject()
    {
        TilesToggle.isOn = false;
        KillInstancedPieces();
        CreateGroundPieces();
    }

    void KillBigTiles()
    {
        if (tilesParent)
        {
            // Destroy takes effect at the end of the frame, and CreateBigTiles replaces the
            // reference right away.
            Destroy(tilesParent);
        }
    }

    void OnDisable()
    {
        KillInstancedPieces();
    }

    void OnEnable()
    {
        CreateGroundPieces();  
    }

    public void KillBottomPlanes()
    {
        KillInstancedPieces();
        // Removes the bottom planes by rebuilding; whether they come back depends on
        // CamSettings.DrawBackfaces.
        CreateGroundPieces();
    }
}
