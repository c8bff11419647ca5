/*
 * Accumulates strip mesh data for muscles. AddMuscle_1 registers a muscle with its path points and
 * name, then AddMuscle_2_tri records its parameters and appends a strip of vertices, UVs and
 * triangle indices to lists shared by every muscle in this component. vcount tracks the next free
 * vertex index so each strip's indices point into the shared vertex list, and voffset remembers
 * where each strip starts. The two calls must come in that order, since the second fills in and
 * stores the part created by the first.
 */
using System.Collections.Generic;
using UnityEngine;

public class MakeNonGeometryMuscle : MonoBehaviour
{



    //materialの直打ちを防ぎたい
    private static Dictionary<string, Material> materials_dict = new Dictionary<string, Material>();
    /// <summary>
    /// Static, so only the first instance to run Start creates muscle_tex; later instances return
    /// early.
    /// </summary>
    private static bool loadflag = false;

    private class MusclePart
    {

        public int                   divnum;
        public float                 ColorCode;
        public int                   voffset;
        public float                 width;
        public float                 maxforce;
        public float                 force;
        public float                 power_rate;
        public List<Transform> points = new List<Transform>();
        public string                name = "null";

        public bool draw = true;

    }

    private class TendonPart
    {
        public int                   divnum;
        public int                   voffset;
        public List<Transform> points = new List<Transform>();
        public string                name = "null";
        public bool                  draw = true;
    }

    /// <summary>
    /// Next vertex index in the shared lists; each new strip's vertices start here.
    /// </summary>
    private int             vcount = 0;
    private List<MusclePart> mps    = new List<MusclePart>();
    private List<TendonPart> tps    = new List<TendonPart>();


    public MeshRenderer meshrenderer;
    Mesh                mesh;

    MeshFilter meshfilter;

    [SerializeField]
    private List<Material> materials;

    [SerializeField]
    [Range(3, 20)]
    int vert_round_div_num = 6;

    [SerializeField]
    [Range(2, 4)]
    int vert_for_div_num = 3;

    List<Vector3> vertices  = new List<Vector3>();
    List<Vector2> uv        = new List<Vector2>();
    List<Vector2> uv2       = new List<Vector2>();
    List<int>     indices   = new List<int>();
    List<int>     indices_t = new List<int>();

    [Range(0, 255)]
    public int tendoncolor_r = 128;

    [Range(0, 255)]
    public int tendoncolor_g = 128;

    [Range(0, 255)]
    public int tendoncolor_b = 128;

    [Range(0.0f, 1.0f)]
    public float yellowrate = 0.7f;

    [Range(0.0f, 1.0f)]
    public float orangerate = 0.8f;

    [Range(1f, 100000f)]
    public float force_buff_rate = 15f;

    [Range(1f, 1000f)]
    public float power_buff_rate = 200f;


    static Texture2D muscle_tex;

    [Range(0, 511)]
    public int muscle_color;

    public bool PowerDraw;

    [Range(0f, 1f)]
    public float end_width;

    // Start is called before the first frame update
    void Start()
    {
        // Start resets these lists, replacing any materials list set in the Inspector.
        mps       = new List<MusclePart>();
        tps       = new List<TendonPart>();
        materials = new List<Material>();

        vcount    = 0;
        end_width = 0.003f;


        if (loadflag) {
            return;
        }

        loadflag = true;

        muscle_tex = new Texture2D (512, 4);
    }

    public void AddMuscle_1( List<Transform> _points, string _name)
    {


        // Held in now_mp until AddMuscle_2_tri adds it to mps; calling AddMuscle_1 again before
        // that replaces it.
        now_mp = new MusclePart();

        now_mp.points = _points;
        now_mp.name   = _name;

    }

    MusclePart now_mp;
    TendonPart now_tp;

    public void AddMuscle_2_tri(float force, float width, int divnum) { 
        now_mp.divnum = divnum;

        now_mp.width = width;
        // Records the strip's first vertex index before vcount advances.
        now_mp.voffset = vcount;
        now_mp.maxforce = force;

        // Every vertex of the strip carries the width and a fixed 0.5 in uv2.
        Vector2 width_and_muscleMask = new Vector2 (width, 0.5f);

        int i = 0;

        if (divnum == 2) {

            // Vertex z holds the vertex's index within the strip; divnum 2 makes 4 vertices and
            // two triangles, (0,1,2) and (1,2,3), with uv.x of 0, 0.5, 1 and 2.
            vertices.Add (new Vector3 (0, 0, 0));
            vertices.Add (new Vector3 (0, 0, 1));
            vertices.Add (new Vector3 (0, 0, 2));
            vertices.Add (new Vector3 (0, 0, 3));

            indices.Add (vcount);
            indices.Add (vcount + 1);
            indices.Add (vcount + 2);
            indices.Add (vcount + 1);
            indices.Add (vcount + 2);
            indices.Add (vcount + 3);

            uv.Add (new Vector2 (0, 0));
            uv.Add (new Vector2 (0.5f, 0));
            uv.Add (new Vector2 (1, 0));
            uv.Add (new Vector2 (2, 0));

            uv2.Add(width_and_muscleMask);
            uv2.Add(width_and_muscleMask);
            uv2.Add(width_and_muscleMask);
            uv2.Add(width_and_muscleMask);

            vcount += 4;

        } else {

            vertices.Add (new Vector3 (0, 0, 0)); uv2.Add(width_and_muscleMask); uv.Add (new Vector2 (0, 0));

            // Otherwise the strip has divnum+1 vertices and divnum-1 overlapping triangles (i-1,
            // i, i+1). uv.x spreads from 0 to 1 over the first divnum vertices, and the last
            // vertex gets 2; for divnum 4 that is 0, 1/3, 2/3, 1 and 2, with three triangles.
            for (i = 1; i < divnum; i++) {
                vertices.Add (new Vector3 (0, 0, i));
                uv2.Add(width_and_muscleMask);
                uv.Add (new Vector2 ((float)i / (divnum - 1), 0));

                indices.Add (vcount +  i - 1);
                indices.Add (vcount +  i);
                indices.Add (vcount +  i + 1);
            }

            vertices.Add (new Vector3 (0, 0, divnum)); uv2.Add(width_and_muscleMask); uv.Add (new Vector2 (2, 0));

            // Advances past the divnum+1 vertices just added.
            vcount = vcount + divnum + 1;

        }

        mps.Add (now_mp);
    }




    // Update is called once per frame
    void Update()
    {
    }


    public void InitialLoad()
    {
    }
}
