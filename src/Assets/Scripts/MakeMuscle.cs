/*
 * Builds one Unity mesh of muscle and tendon paths that follow lists of Transforms, and separately
 * writes tube-shaped triangles for the muscles into an STLExporter. Callers run InitialLoad, then
 * register each muscle with AddMuscle_1 followed by AddMuscle_2_tri and each tendon with
 * AddTendons_1 followed by AddTendons_2_tri, and finish with Add_End_tri, which creates the mesh
 * and its components. Registration appends placeholder vertices to shared lists and records each
 * part's first vertex index. UpdateMuscles and UpdateTendons later overwrite those slots with the
 * Transforms' current local positions, and pack the per-muscle width and force or power values
 * into UV channels. The Set methods only change stored part state, so their effect shows after the
 * next update call.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using KoKohh.RuntimeSTLExporter.Scripts;

namespace MSViewerDLL
{

public class MakeMuscle : MonoBehaviour {

    /// <summary>
    /// Created in Add_End_tri; UpdateMuscles and UpdateTendons read and write its arrays, so both
    /// need Add_End_tri to have run first.
    /// </summary>
    private Mesh mesh;
    /// <summary>
    /// Assigned by Add_End_tri through AddComponent rather than looked up on the GameObject.
    /// </summary>
    public MeshRenderer meshrenderer;
    private MeshFilter meshfilter;
    /// <summary>
    /// Replaced by an empty list in InitialLoad; Add_End_tri appends the muscle material and then
    /// the tendon material, so index 0 pairs with submesh 0 and index 1 with submesh 1.
    /// </summary>
    [SerializeField]
    private List<Material> materials;

    /// <summary>
    /// One muscle path. divnum is how many of the points are used, voffset is the index of its
    /// first vertex in the shared vertex lists, and width, force, maxforce and power_rate feed the
    /// second UV channel in UpdateMuscles.
    /// </summary>
    private class MusclePart {
        public int divnum;
        public float ColorCode;
        public List<Transform> points = new List<Transform>();
        public string name = "null";
        public bool draw = true;
        public int voffset;
        public float width;
        public float maxforce;
        public float force;
        public float power_rate;
    }
    /// <summary>
    /// Same bookkeeping as MusclePart for a tendon, without force data; its vertices are indexed by
    /// the second submesh.
    /// </summary>
    private class TendonsPart {
        public int divnum;
        public List<Transform> points = new List<Transform>();
        public string name = "null";
        public bool draw = true;
        public int voffset;
    }

    /// <summary>
    /// Static, so only the first InitialLoad in the process creates muscle_tex; later instances
    /// share that texture.
    /// </summary>
    private static bool loadflag = false;

    /// <summary>
    /// Static cache keyed by shader name, so every MakeMuscle instance starts from the same
    /// Material object for each shader.
    /// </summary>
    private static Dictionary<string, Material> materials_dict
      = new Dictionary<string, Material>();

    private List<MusclePart> mps = new List<MusclePart>();
    private List<TendonsPart> tps = new List<TendonsPart>();

    /// <summary>
    /// Parallel per-vertex lists: index k in vertices, uv and uv2 describes the same vertex, so
    /// each Add call must append to all three equally.
    /// </summary>
    private List<Vector3> vertices = new List<Vector3>();
    private List<Vector2> uv = new List<Vector2>();
    private List<Vector2> uv2 = new List<Vector2>();
    /// <summary>
    /// Submesh 0 (muscles) and submesh 1 (tendons) both index into the one shared vertex list.
    /// </summary>
    private List<int> indices = new List<int>();
    private List<int> indices_t = new List<int>();
    /// <summary>
    /// Number of vertices appended so far, which becomes the voffset of the next part registered.
    /// </summary>
    private int vcount = 0;

    /// <summary>
    /// Part being built between AddMuscle_1 and AddMuscle_2_tri, or between AddTendons_1 and
    /// AddTendons_2_tri; the second call of each pair uses it, so the pair must run in that order.
    /// </summary>
    private MusclePart now_mp;
    private TendonsPart now_tp;

    StreamWriter sw;

    private static Texture2D muscle_tex;
    /// <summary>
    /// Radius at the tapered tube ends in STL export and the _Width value given to both materials;
    /// InitialLoad sets it to 0.003.
    /// </summary>
    [Range(0.0f, 1.0f)]
    public float end_width;
    [Range(0.0f, 511.0f)]
    public int muscle_color;
    /// <summary>
    /// Chooses the source of uv2.y in UpdateMuscles and is passed to the muscle shader as
    /// _ColorFlag.
    /// </summary>
    public bool PowerDraw;

    /// <summary>
    /// Channel values in 0–255, divided by 255 in Add_End_tri to form the tendon _Color.
    /// </summary>
    [Range(0.0f, 255.0f)]
    public int tendoncolor_r = 128;
    [Range(0.0f, 255.0f)]
    public int tendoncolor_g = 128;
    [Range(0.0f, 255.0f)]
    public int tendoncolor_b = 128;
    [Range(0.0f, 1.0f)]
    public float yellowrate = 0.7f;
    [Range(0.0f, 1.0f)]
    public float orangerate = 0.8f;
    /// <summary>
    /// Scales force/maxforce, or power_rate, into uv2.y in UpdateMuscles.
    /// </summary>
    [Range(1.0f, 100000.0f)]
    public float force_buff_rate = 15.0f;
    [Range(1.0f, 1000.0f)]
    public float power_buff_rate = 200.0f;

	

	void Start () {
	}

    void Update () { 
    }
    /// <summary>
    /// Resets the part lists, the material list and the vertex counter; the vertex, UV and index
    /// lists are left as they are. The texture is created only on the first call across all
    /// instances.
    /// </summary>
    public void InitialLoad () {
        mps = new List<MusclePart>();
        tps = new List<TendonsPart>();
        materials = new List<Material>();
        vcount = 0;
        end_width = 0.003f;
        tag = "MusclePolygon";
        if(loadflag) {
            return;
        }
        loadflag = true;
        muscle_tex = new Texture2D(512,4);
    }

    /// <summary>
    /// First half of registering a muscle. It keeps the caller's list reference, so later Transform
    /// moves are seen on update; the part joins mps only in AddMuscle_2_tri.
    /// </summary>
    public void AddMuscle_1 (List<Transform> _points, string _name) {
        now_mp = new MusclePart();
        now_mp.points = _points;
        now_mp.name = _name;
    }

    /// <summary>
    /// Appends placeholder vertices whose z values only keep them distinct, since UpdateMuscles
    /// overwrites their positions. Each triangle is a window of three consecutive path vertices,
    /// and uv.x runs 0..1 along the path with 2 on one trailing extra vertex. maxforce takes the
    /// force argument, while force itself stays 0 until a SetMuscleTension call.
    /// </summary>
    public void AddMuscle_2_tri (float force, float width, int divnum) {
        now_mp.divnum = divnum;
        now_mp.width = width;
        now_mp.voffset = vcount;
        now_mp.maxforce = force;
        Vector2 u1 = new Vector2(width,0.5f);
        // Two points: four vertices (start, midpoint, end, and the midpoint again once
        // UpdateMuscles places them) and two triangles, (0,1,2) and (1,2,3) relative to voffset.
        if(divnum == 2) {
            vertices.Add(new Vector3(0,0,0));
            vertices.Add(new Vector3(0,0,1));
            vertices.Add(new Vector3(0,0,2));
            vertices.Add(new Vector3(0,0,3));
            indices.Add(vcount);
            indices.Add(vcount+1);
            indices.Add(vcount+2);
            indices.Add(vcount+1);
            indices.Add(vcount+2);
            indices.Add(vcount+3);
            uv.Add(new Vector2(0,0));
            uv.Add(new Vector2(0.5f,0));
            uv.Add(new Vector2(1,0));
            uv.Add(new Vector2(2,0));
            uv2.Add(u1);
            uv2.Add(u1);
            uv2.Add(u1);
            uv2.Add(u1);
            vcount += 4;
        }
        else {
            // General case, e.g. divnum 4: five vertices with uv.x 0, 1/3, 2/3, 1, 2 and triangles
            // (0,1,2), (1,2,3), (2,3,4); the fifth vertex later repeats point divnum-2.
            vertices.Add(new Vector3(0,0,0));
            uv2.Add(u1);
            uv.Add(new Vector2(0,0));
            for (int i = 1; i < divnum; i++){
                vertices.Add(new Vector3(0,0,i));
                uv2.Add(u1);
                uv.Add(new Vector2((float)i/(divnum-1),0));
                indices.Add(vcount+i-1);
                indices.Add(vcount+i);
                indices.Add(vcount+i+1);
            }
            vertices.Add(new Vector3(0,0,divnum));
            uv2.Add(u1);
            uv.Add(new Vector2(2,0));           
            // divnum path points plus the one repeated vertex.
            vcount += divnum+1;     
        }
        mps.Add(now_mp);
    }

    public void AddTendons_1 (List<Transform> _points, string _name) {
        now_tp = new TendonsPart();
        now_tp.points = _points;
        now_tp.name = _name;
    }

    /// <summary>
    /// Like AddMuscle_2_tri but with no trailing extra vertex and uv2 left at zero. For divnum 4 it
    /// adds four vertices with uv.x 0, 1/3, 2/3, 1 and triangles (0,1,2), (1,2,3) in submesh 1.
    /// </summary>
    public void AddTendons_2_tri (int divnum) {
        now_tp.divnum = divnum;
        now_tp.voffset = vcount;
        Vector2 u0 = new Vector2(0,0);
        // Two points: three vertices, later placed at start, midpoint and end, forming one
        // triangle.
        if(divnum == 2) {
            vertices.Add(new Vector3(0,0,0));
            vertices.Add(new Vector3(0,0,1));
            vertices.Add(new Vector3(0,0,2));
            indices_t.Add(vcount);
            indices_t.Add(vcount+1);
            indices_t.Add(vcount+2);
            uv.Add(new Vector2(0,0));
            uv.Add(new Vector2(0.5f,0));
            uv.Add(new Vector2(1,0));
            uv2.Add(u0);
            uv2.Add(u0);
            uv2.Add(u0);
            vcount += 3;
        }
        else {
            vertices.Add(new Vector3(0,0,0));
            uv.Add(new Vector2(0,0));
            uv2.Add(u0);
            for (int i = 1; i < divnum; i++){
                vertices.Add(new Vector3(0,0,i));
                uv2.Add(u0);
                // The last loop step adds the end vertex with uv.x 1 but no triangle, because no
                // vertex follows it.
                if(i != divnum-1) {
                    uv.Add(new Vector2((float)i/(divnum-1),0));
                    indices_t.Add(vcount+i-1);
                    indices_t.Add(vcount+i);
                    indices_t.Add(vcount+i+1);
                }
                else {
                    uv.Add(new Vector2(1.0f,0));                    
                }
            }
            vcount += divnum;     
        }
        tps.Add(now_tp);
    }
    /// <summary>
    /// Call once after all parts are registered. It builds the mesh from the accumulated lists,
    /// adds a MeshFilter and a MeshRenderer to this GameObject, sets up both materials and places
    /// the muscle vertices. Tendon vertices stay at their placeholder positions until UpdateTendons
    /// runs.
    /// </summary>
    public void Add_End_tri () {
        meshfilter = gameObject.AddComponent<MeshFilter>();
        meshrenderer = gameObject.AddComponent<MeshRenderer>();
        mesh = new Mesh();
        mesh.vertices = vertices.ToArray();
        mesh.uv = uv.ToArray();
        mesh.uv2 = uv2.ToArray();
        // Submesh order must match the material order below: muscles first, tendons second.
        mesh.subMeshCount = 2;
        mesh.SetTriangles( indices.ToArray(), 0 );
        mesh.SetTriangles( indices_t.ToArray(), 1 );
        mesh.RecalculateBounds();
        meshfilter.mesh = mesh;
        string ShaderName = "Custom/MuscleGeom_interpolation";
        Material MuscleMaterial;
        // Reuses the cached material if any instance already created it; the texture and colour
        // set next go on that shared object.
        if(materials_dict.ContainsKey(ShaderName)) {
            MuscleMaterial = materials_dict[ShaderName];
        }
        else {
            MuscleMaterial = new Material(Shader.Find(ShaderName));
            materials_dict.Add(ShaderName, MuscleMaterial);
        }
        MuscleMaterial.mainTexture = muscle_tex;
        MuscleMaterial.color = Color.white;
        materials.Add(MuscleMaterial);
        ShaderName = "Custom/TendonShader";
        Material TendonMaterial;
        if(materials_dict.ContainsKey(ShaderName)) {
            TendonMaterial = materials_dict[ShaderName];
        }
        else {
            TendonMaterial = new Material(Shader.Find(ShaderName));
            materials_dict.Add(ShaderName, TendonMaterial);
        }
        TendonMaterial.color = Color.white;
        materials.Add(TendonMaterial);
        // Reading Renderer.materials yields per-renderer material instances, so the SetFloat and
        // SetColor calls below affect only this renderer.
        meshrenderer.materials = materials.ToArray();
        meshrenderer.materials[0].SetFloat("_Width",end_width);
        meshrenderer.materials[0].SetFloat("_YellowRate",yellowrate);
        meshrenderer.materials[0].SetFloat("_OrangeRate",orangerate);
        meshrenderer.materials[0].SetFloat("_ColorFlag",(PowerDraw ? 1 : 0));
        meshrenderer.materials[1].SetColor("_Color",new Color(tendoncolor_r/255.0f,tendoncolor_g/255.0f,tendoncolor_b/255.0f));
        meshrenderer.materials[1].SetFloat("_Width",end_width);
        UpdateMuscles();
    }

    public bool GetPowerDrawFlag () {
        return PowerDraw;
    }

    /// <summary>
    /// Copies the mesh arrays, rewrites each muscle's slots from voffset onward, and assigns them
    /// back. It needs Add_End_tri first and at least divnum Transforms per part. uv.x along the
    /// path is kept; only uv.y is replaced by the draw flag.
    /// </summary>
    public void UpdateMuscles () {
        Vector3[] _vertices = mesh.vertices;
        Vector2[] _uv2 = mesh.uv2;
        Vector2[] _uv = mesh.uv;
        foreach (var mp in mps) {  
            Vector2 u1;
            // uv2.y is power_rate*power_buff_rate in power mode, otherwise
            // |force_buff_rate*force/maxforce|; e.g. force 50, maxforce 200 and rate 15 give 3.75.
            if(PowerDraw)
                u1 = new Vector2(mp.width,mp.power_rate*power_buff_rate);
            else
                u1 = new Vector2(mp.width,Mathf.Abs(force_buff_rate*mp.force/mp.maxforce));
            int num = 0;
            
            if(mp.divnum == 2) {
                Vector3[] _vert = new Vector3[4];
                Vector2[] _uv2elem = Enumerable.Repeat(u1, 4).ToArray();    
                // Transforms are converted into this object's local space, because mesh vertices
                // are stored in local coordinates.
                Vector3 modelP0 = this.gameObject.transform.InverseTransformPoint(mp.points[0].position);
                Vector3 modelP1 = this.gameObject.transform.InverseTransformPoint(mp.points[1].position);
                _vert[0] = modelP0;
                _vert[1] = (modelP0+modelP1)*0.5f;
                _vert[2] = modelP1;
                // The fourth vertex repeats the midpoint, so the second triangle is (mid, end,
                // mid), the same shape the general case gives its last triangle.
                _vert[3] = _vert[1];
                num = 4;
                for (int i = 0; i < num; i++){
                    _vertices[mp.voffset+i] = _vert[i];
                }
                for (int i = 0; i < num; i++){
                    _uv2[mp.voffset+i] = _uv2elem[i];
                }
                for (int i = 0; i < num; i++){
                    _uv[mp.voffset+i].y = (mp.draw ? 1 : 0);
                }
            }
            else {
                Vector3[] _vert = new Vector3[mp.divnum+1];
                Vector2[] _uv2elem = Enumerable.Repeat(u1, mp.divnum+1).ToArray();
                for (int i = 0; i < mp.divnum; i++){
                    Vector3 modelP = this.gameObject.transform.InverseTransformPoint(mp.points[i].position);
                    _vert[i] = modelP;
                }
                // The extra vertex copies the second-to-last point; for divnum 4 the vertices
                // become p0, p1, p2, p3, p2 and the last triangle is (p2, p3, p2).
                _vert[mp.divnum] = _vert[mp.divnum-2];
                num = mp.divnum+1;
                for (int i = 0; i < num; i++){
                    _vertices[mp.voffset+i] = _vert[i];
                }
                for (int i = 0; i < num; i++){
                    _uv2[mp.voffset+i] = _uv2elem[i];
                }
                for (int i = 0; i < num; i++){
                    _uv[mp.voffset+i].y = (mp.draw ? 1 : 0);
                }
            }
        }
        // Mesh array properties return copies, so assigning the edited arrays back is what updates
        // the mesh.
        mesh.vertices = _vertices;
        mesh.uv = _uv;
        mesh.uv2 = _uv2;
        mesh.RecalculateBounds();
        meshfilter.mesh = mesh;
    }
    /// <summary>
    /// Same placement as UpdateMuscles for tendon parts, without the extra vertex and without
    /// touching uv2; uv.y again carries the draw flag.
    /// </summary>
    public void UpdateTendons () {
        Vector3[] _vertices = mesh.vertices;
        Vector2[] _uv = mesh.uv;
        foreach (var mp in tps) {  
            int num = 0;
            
            if(mp.divnum == 2) {
                Vector3[] _vert = new Vector3[3];
                Vector3 modelP0 = this.gameObject.transform.InverseTransformPoint(mp.points[0].position);
                Vector3 modelP1 = this.gameObject.transform.InverseTransformPoint(mp.points[1].position);
                _vert[0] = modelP0;
                _vert[1] = (modelP0+modelP1)*0.5f;
                _vert[2] = modelP1;
                num = 3;
                for (int i = 0; i < num; i++){
                    _vertices[mp.voffset+i] = _vert[i];
                }
                for (int i = 0; i < num; i++){
                    _uv[mp.voffset+i].y = (mp.draw ? 1 : 0);
                }
            }
            else {
                Vector3[] _vert = new Vector3[mp.divnum];
                for (int i = 0; i < mp.divnum; i++){
                    Vector3 modelP = this.gameObject.transform.InverseTransformPoint(mp.points[i].position);
                    _vert[i] = modelP;
                }
                num = mp.divnum;
                for (int i = 0; i < num; i++){
                    _vertices[mp.voffset+i] = _vert[i];
                }
                for (int i = 0; i < num; i++){
                    _uv[mp.voffset+i].y = (mp.draw ? 1 : 0);
                }
            }
        }
        mesh.vertices = _vertices;
        mesh.uv = _uv;
        mesh.RecalculateBounds();
        meshfilter.mesh = mesh;
    }

    /// <summary>
    /// Stores force, maxforce and power_rate for one muscle; nothing visible changes until
    /// UpdateMuscles. An index outside mps throws from the List indexer.
    /// </summary>
    public void SetMuscleTensions(int index,float force,float max_force,float power_rate) {
        MusclePart _mp = mps[index];
        _mp.force = force;
        _mp.maxforce = max_force;
        _mp.power_rate = power_rate;
        mps[index] = _mp;
    }
    public void SetMuscleDraw(int index,bool drawflag) {
        mps[index].draw = drawflag;
    }
    /// <summary>
    /// Applies to the first muscle with that name; an unknown name is ignored.
    /// </summary>
    public void SetMuscleDraw(string name,bool drawflag) {
        int index =  mps.FindIndex(t => t.name == name);
        if(index < 0){
            return ;
        }
        mps[index].draw = drawflag;
    }
    public void SetTendonDraw(int index,bool drawflag) {
        tps[index].draw = drawflag;
    }
    public void SetTendonDraw(string name,bool drawflag) {
        int index =  tps.FindIndex(t => t.name == name);
        if(index < 0){
            return ;
        }
        tps[index].draw = drawflag;
    }
    /// <summary>
    /// Sets flags only; the next UpdateMuscles and UpdateTendons write them into uv.y.
    /// </summary>
    public void SetAllDraw(bool drawflag) {
         foreach (var mp in mps) {
            mp.draw = drawflag;
        }
         foreach (var mp in tps) {
            mp.draw = drawflag;
        }
    }

    /// <summary>
    /// Like SetMuscleTensions but leaves power_rate unchanged.
    /// </summary>
    public void SetMuscleTension(int index,float force,float max_force) {
        MusclePart _mp = mps[index];
        _mp.force = force;
        _mp.maxforce = max_force;
        mps[index] = _mp;
    }

    /// <summary>
    /// Only affects the value read when PowerDraw is set.
    /// </summary>
    public void SetMusclePower(int index,float power_rate) {
        MusclePart _mp = mps[index];
        _mp.power_rate = power_rate;
        mps[index] = _mp;
    }

    public float GetMuscleTension(int index) {
        return mps[index].force;
    }
    /// <summary>
    /// Find yields null for an unknown name, so reading force then throws NullReferenceException.
    /// </summary>
    public float GetMuscleTension(string mname) {
        return mps.Find(mp => mp.name == mname).force;
    }

    /// <summary>
    /// Returns -1 when no muscle has the name.
    /// </summary>
    public int GetMuscleID(string name) {
        return mps.FindIndex(mp => mp.name == name);
    }

    /// <summary>
    /// Uses world positions, not local ones, and splits each path into three-point segments. The
    /// first segment gets a tapered start, the last a tapered end, and those between are straight
    /// cylinders of radius width. The point list is extended by its second-to-last point, as in
    /// UpdateMuscles.
    /// </summary>
    public void AddMusclePolygonsToSTLExporter(STLExporter stl_exporter) {
        foreach (var mp in mps) {
            float width = mp.width;
            // Two points: segments (p0, mid, p1) as start and (mid, p1, mid) as end.
            if (mp.divnum == 2) {
                Vector3 p0 = mp.points[0].position;
                Vector3 p1 = mp.points[1].position;
                Vector3 p1new = (p0 + p1) * 0.5f;
                AddMusclePartPolygons(stl_exporter, width, p0, p1new, p1, true, false);
                AddMusclePartPolygons(stl_exporter, width, p1new, p1, p1new, false, true);
            }
            else {
                List<Vector3> points = new List<Vector3>();
                for (int i = 0; i < mp.divnum; i++) {
                    points.Add(mp.points[i].position);                    
                }
                points.Add(points[mp.divnum-2]);
                // For divnum 4 the calls are (p0,p1,p2) as start, (p1,p2,p3) in the loop and
                // (p2,p3,p2) as end; with divnum 3 the loop runs zero times.
                AddMusclePartPolygons(stl_exporter, width, points[0], points[1], points[2], true, false);
                for (int i = 1; i < mp.divnum-2; i++) {    
                    AddMusclePartPolygons(stl_exporter, width, points[i], points[i+1], points[i+2], false, false);
                }
                AddMusclePartPolygons(stl_exporter, width, points[mp.divnum-2], points[mp.divnum-1], points[mp.divnum], false, true);            
            }
        }
    }

    /// <summary>
    /// Emits a tube from p0 to p1 with div_round vertices per ring, using dir1 and dir2 as the
    /// cosine and sine axes of its rings through RoundDir. p2 is read only for the joint at p1.
    /// When both flags are set the body takes the start branch, while the joint depends on p1isend
    /// alone.
    /// </summary>
    private void AddMusclePartPolygons(STLExporter stl_exporter,float width,Vector3 p0, Vector3 p1, Vector3 p2,
        bool p0isstart,bool p1isend, int div_round=10, int div_forward=4) {
        // Angle step between ring vertices: 36 degrees for div_round 10.
        float rate = 2.0f*Mathf.PI/div_round;
        UnitVec uvec = UnitVec.CalcUnitVec(p0,p1);
        Vector3 dir1 = uvec.u0;
        Vector3 dir2 = uvec.u1;
        // Start: a fan of div_round triangles of radius end_width around p0, with the normal
        // pointing away from p1, then rings toward p1 whose radius grows to width.
        if(p0isstart) {
            float len = (p1 - p0).magnitude*0.5f;
            Vector3 end0 = p0;
            Vector3 end1 = p1;
            Vector3 shutle_pos = end0;
            float now_width = end_width;
            Vector3 en1 = shutle_pos+now_width*dir1;
            Vector3 normal = (end0 - end1).normalized;
            Vector3 en0 = end0;
            for(int i=1;i<div_round;i++) {
                Vector3 shutle1 = shutle_pos+now_width*RoundDir(dir1,dir2,rate*i);
                stl_exporter.AddPolygon(en0,en1,shutle1,normal);
                en1 = shutle1;
            }
            Vector3 ring_start = shutle_pos+now_width*dir1;
            // Closing triangle of the fan, back to the first ring vertex.
            stl_exporter.AddPolygon(en0,ring_start,en1,normal);
            for(int i=1;i<div_forward;i++) {
                // With div_forward 4 the rings sit at 0.5, 0.75 and 1.0 of the way from p0 to p1,
                // with radii of 0.5625, about 0.879 and 1.0 times width (see GetShutleWidth).
                float rate_len = (float)(i+1)/div_forward;
                float new_width = GetShutleWidth(width, len, 1.0f-rate_len);
                Vector3 shutle = Vector3.Lerp(end0,end1,rate_len);
                Vector3 prev_start = ring_start;
                ring_start = shutle+new_width*dir1;
                // strip holds the last two emitted points; the calls alternate between the
                // previous ring and the new ring, giving two triangles per angle step.
                List<Vector3> strip = new List<Vector3>();
                strip.Add(prev_start);
                strip.Add(ring_start);
                for(int j=1;j<div_round;j++) {
                    Vector3 dir = RoundDir(dir1,dir2,rate*j);
                    AddStripPolygon(stl_exporter, strip, shutle_pos+now_width*dir);
                    AddStripPolygon(stl_exporter, strip, shutle+new_width*dir);
                }
                // Repeating the starting pair closes the band around the tube.
                AddStripPolygon(stl_exporter, strip, prev_start);
                AddStripPolygon(stl_exporter, strip, ring_start);
                now_width = new_width;
                shutle_pos = shutle;
            }
        }
        else if(p1isend) {
            // End: the same construction mirrored, with the end_width cap at p1 and rings stepping
            // back toward p0 until they reach width at p0; point orders are swapped, so the
            // winding is reversed relative to the start branch.
            float len = (p1 - p0).magnitude*0.5f;
            Vector3 end0 = p1;
            Vector3 end1 = p0;
            Vector3 shutle_pos = end0;
            float now_width = end_width;
            Vector3 en1 = shutle_pos+now_width*dir1;
            Vector3 normal = (end0 - end1).normalized;
            Vector3 en0 = end0;
            for(int i=1;i<div_round;i++) {
                Vector3 shutle1 = shutle_pos+now_width*RoundDir(dir1,dir2,rate*i);
                stl_exporter.AddPolygon(en0,shutle1,en1,normal);
                en1 = shutle1;
            }
            Vector3 ring_start = shutle_pos+now_width*dir1;
            stl_exporter.AddPolygon(en0,en1,ring_start,normal);
            for(int i=1;i<div_forward;i++) {
                float rate_len = (float)(i+1)/div_forward;
                float new_width = GetShutleWidth(width, len, 1.0f-rate_len);
                Vector3 shutle = Vector3.Lerp(end0,end1,rate_len);
                Vector3 prev_start = ring_start;
                ring_start = shutle+new_width*dir1;
                List<Vector3> strip = new List<Vector3>();
                strip.Add(ring_start);
                strip.Add(prev_start);
                for(int j=1;j<div_round;j++) {
                    Vector3 dir = RoundDir(dir1,dir2,rate*j);
                    AddStripPolygon(stl_exporter, strip, shutle+new_width*dir);
                    AddStripPolygon(stl_exporter, strip, shutle_pos+now_width*dir);
                }
                AddStripPolygon(stl_exporter, strip, ring_start);
                AddStripPolygon(stl_exporter, strip, prev_start);
                now_width = new_width;
                shutle_pos = shutle;
            }
        }
        else {
            // Plain cylinder of radius width from p0 to p1: one band of 2*div_round triangles.
            Vector3 en0 = p0 + width * dir1;
            Vector3 en1 = p1 + width * dir1;
            List<Vector3> strip = new List<Vector3>();
            strip.Add(en0);
            strip.Add(en1);
            for(int i = 1; i < div_round; i++) {
                Vector3 dir = RoundDir(dir1,dir2,rate*i);
                AddStripPolygon(stl_exporter, strip, p0 + width * dir);
                AddStripPolygon(stl_exporter, strip, p1 + width * dir);
            }
            AddStripPolygon(stl_exporter, strip, en0);
            AddStripPolygon(stl_exporter, strip, en1);
        }
        if(p1isend) {
            // Joint at p1 toward p2. l points from p1 back to p0 and m from p1 to p2; a dot
            // product below -0.5 means they are more than 120 degrees apart, so the path bends by
            // less than 60 degrees.
            Vector3 l = (p0-p1).normalized;
            Vector3 m = (p2-p1).normalized;
            if(Vector3.Dot(l,m) < -0.5f) {
                // Gentle bend: a single band joins the ring around p1 in this segment's frame to
                // the ring in the p2 frame, starting at the p2-frame vertex closest to this ring's
                // first vertex.
                UnitVec uvec2 = UnitVec.CalcUnitVec(p2,p1);
                Vector3 u3 = uvec2.u0;
                Vector3 u4 = uvec2.u1;
                Vector3 en0 = p1 + width * dir1;
                float min_len = float.MaxValue;
                int r_id = 0;
                for(int i = 0; i < div_round; i++) {
                    Vector3 shutle0 = p1 + width * RoundDir(u3,u4,i*rate);
                    float ltmp = (en0 - shutle0).magnitude;
                    if(ltmp < min_len){ r_id = i; min_len = ltmp; }
                }
                Vector3 shutle1 = p1 + width * RoundDir(u3,u4,r_id*rate);
                List<Vector3> strip = new List<Vector3>();
                strip.Add(en0);
                strip.Add(shutle1);
                for(int i = 1; i < div_round; i++) {
                    AddStripPolygon(stl_exporter, strip, p1 + width * RoundDir(dir1,dir2,i*rate));
                    AddStripPolygon(stl_exporter, strip, p1 + width * RoundDir(u3,u4,i*rate));
                }
                AddStripPolygon(stl_exporter, strip, en0);
                AddStripPolygon(stl_exporter, strip, shutle1);
            }
            else {
                // Sharp bend: an intermediate ring uses d1, the outward bisector, and d3, normal
                // to the bend plane, as axes, and each side is joined to it with AddRoundJoint.
                Vector3 d1 = (-l-m).normalized;
                Vector3 d3 = Vector3.Cross(l,m).normalized;
                AddRoundJoint(stl_exporter, p1, width, dir1, dir2, d1, d3, div_round, rate);
                UnitVec uvec2 = UnitVec.CalcUnitVec(p2,p1);
                AddRoundJoint(stl_exporter, p1, width, d1, d3, uvec2.u0, uvec2.u1, div_round, rate);
            }
        }
    }

    /// <summary>
    /// Joins two rings of radius width around the same center with one band of 2*div_round
    /// triangles. The closest vertex pair, found with div_round squared checks, is the starting
    /// pair, and the second ring is walked forward or backward to match the first.
    /// </summary>
    private static void AddRoundJoint(STLExporter stl_exporter, Vector3 center, float width,
        Vector3 u, Vector3 u2, Vector3 v3, Vector3 v4, int div_round, float rate) {
        float l = float.MaxValue;
        int id1 = 0;
        int id2 = 0;
        for(int i = 0; i < div_round; i++) {
            Vector3 end0 = center + width * RoundDir(u,u2,i*rate);
            for (int j = 0; j < div_round; j++) {
                Vector3 end1 = center + width * RoundDir(v3,v4,j*rate);
                float ltmp = (end0 - end1).magnitude;
                if(ltmp < l){ id1 = i; id2 = j; l = ltmp; }
            }
        }
        Vector3 next0 = center + width * RoundDir(u,u2,GetLoopID(id1+1,div_round)*rate);
        Vector3 next1 = center + width * RoundDir(v3,v4,GetLoopID(id2+1,div_round)*rate);
        l = (next0 - next1).magnitude;
        // Compares the next vertex of the first ring with both neighbours of id2; if id2-1 is
        // nearer, the second ring is walked with falling indices.
        next1 = center + width * RoundDir(v3,v4,GetLoopID(id2-1,div_round)*rate);
        int plus_flg;
        if((next0 - next1).magnitude < l)
            plus_flg = -1;
        else
            plus_flg = 1;

        Vector3 start0 = center + width * RoundDir(u,u2,id1*rate);
        Vector3 start1 = center + width * RoundDir(v3,v4,id2*rate);
        List<Vector3> strip = new List<Vector3>();
        strip.Add(start0);
        strip.Add(start1);
        for(int i = 1; i < div_round; i++) {
            int v1 = GetLoopID(id1+i,div_round);
            AddStripPolygon(stl_exporter, strip, center + width * RoundDir(u,u2,v1*rate));
            // id2+plus_flg*i can go negative, down to 1-div_round; GetLoopID keeps the sign, but
            // the angle still lands on the right vertex because cos and sin repeat every 2π.
            v1 = GetLoopID(id2+plus_flg*i,div_round);
            AddStripPolygon(stl_exporter, strip, center + width * RoundDir(v3,v4,v1*rate));
        }
        AddStripPolygon(stl_exporter, strip, start0);
        AddStripPolygon(stl_exporter, strip, start1);
    }

    /// <summary>
    /// Sliding window: it expects two points in strip, appends a third, emits that triangle and
    /// drops the oldest, so strip again holds two.
    /// </summary>
    private static void AddStripPolygon(STLExporter stl_exporter, List<Vector3> strip, Vector3 point) {
        strip.Add(point);
        stl_exporter.AddPolygon(strip[0], strip[1], strip[2]);
        strip.RemoveAt(0);
    }

    /// <summary>
    /// Point on the circle spanned by the two axes at the given angle: angle 0 gives axis0 and π/2
    /// gives axis1. It has unit length only when the axes are orthonormal.
    /// </summary>
    private static Vector3 RoundDir(Vector3 axis0, Vector3 axis1, float angle) {
        return Mathf.Cos(angle)*axis0 + Mathf.Sin(angle)*axis1;
    }

    public void AddTendonPolygonsToSTLExporter(STLExporter stl_exporter) {
    }    

    /// <summary>
    /// Reads a whole file into memory; FileMode.Open throws when the file does not exist, and the
    /// stream length is cast to int.
    /// </summary>
    static byte[] LoadBytes(string path) {
        var binaryReader = new BinaryReader(new FileStream(path, FileMode.Open));
        var bytes = binaryReader.ReadBytes((int)binaryReader.BaseStream.Length);
        binaryReader.Close();
        return bytes;
    }

    private static float GetNormOrig(float width, float len, float n_pos) {
        float R = 4.0f*width/Mathf.Pow(len,4);
        float d = len*n_pos;
        float R_X = R*d*(d*d-len*len);
        return (0.25f*R*R_X*Mathf.Pow(d*d-len*len,2)+d/R_X)/len;
    }
    /// <summary>
    /// Simplifies to width*(n_pos²−1)², so len cancels: n_pos 0 gives width, 0.5 gives 0.5625*width
    /// and 1 gives 0. Callers pass 1-rate_len, so the radius grows toward the segment's far point.
    /// </summary>
    private static float GetShutleWidth(float width, float len, float n_pos) {
        float R = 4.0f*width/Mathf.Pow(len,4);
        float d = len*n_pos;
        return 0.25f*R*Mathf.Pow(d*d-len*len,2);
    }
    /// <summary>
    /// Right-hand normal of the triangle in vertex order; collinear points give a zero vector,
    /// since normalized returns zero for a near-zero vector.
    /// </summary>
    private static Vector3 ConstructNormal(Vector3 v0, Vector3 v1, Vector3 v2)
    {
        var normal = Vector3.Cross(v1 - v0, v2 - v0).normalized;
        return normal;
    }

    /// <summary>
    /// C# % keeps the sign of the dividend, so -1 with maxid 10 returns -1, not 9; callers only use
    /// the result as an angle index, where the two are equivalent.
    /// </summary>
    private static int GetLoopID(int nowid,float maxid) {
        return nowid % (int)maxid;
    }

    /// <summary>
    /// Fractional part measured from the floor: 2.75 gives 0.75 and -0.25 gives 0.75.
    /// </summary>
    private static float Frac(float value)
    {
        return value - Mathf.FloorToInt(value);
    }
} // class MakeMuscle
} // namespace
