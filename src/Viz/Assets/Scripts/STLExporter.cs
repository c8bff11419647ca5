/*
 * Collects triangles in memory and writes them as an STL file in ASCII or binary. Callers clear
 * the list with Initialize, add single triangles or whole meshes, then call WriteSTL, which picks
 * the writer. Each stored triangle keeps its three corners and a normal. With zup set, both
 * writers exchange the y and z components of every vector on output and leave the stored data as
 * it is.
 */
using System;
using System.IO;
using System.Collections.Generic;
using UnityEngine;

namespace KoKohh.RuntimeSTLExporter.Scripts;

public class STLExporter : MonoBehaviour
{
    /// <summary>
    /// One stored triangle: three corners in the order given and a facet normal, written out
    /// exactly as stored.
    /// </summary>
    class PolygonInfo
    {
        public Vector3 pos0, pos1, pos2;
        public Vector3 norm;

        public PolygonInfo(Vector3 p0, Vector3 p1, Vector3 p2, Vector3 n)
        {
            pos0 = p0;
            pos1 = p1;
            pos2 = p2;
            norm = n;
        }
    };

    private bool initialized = false;
    private List<PolygonInfo> polygons = new List<PolygonInfo>();

    [SerializeField]
    private MeshFilter test_mesh_filter;

    // Start is called before the first frame update
    void Start()
    {

    }

    // Update is called once per frame
    void Update()
    {

    }

    public void Initialize()
    {
        initialized = false;
        polygons.Clear();
        initialized = true;
    }

    /// <summary>
    /// Stores the normal as supplied, with no check that it matches the corner order or has unit
    /// length.
    /// </summary>
    public void AddPolygon(Vector3 pos0, Vector3 pos1, Vector3 pos2, Vector3 norm)
    {
        PolygonInfo p = new PolygonInfo(pos0, pos1, pos2, norm);
        this.polygons.Add(p);
    }

    public void AddPolygon(Vector3 pos0, Vector3 pos1, Vector3 pos2)
    {
        // normal vector
        Vector3 nvec = Vector3.Cross(pos1 - pos0, pos2 - pos1);

        PolygonInfo p = new PolygonInfo(pos0, pos1, pos2, nvec);
        this.polygons.Add(p);
    }

    public void AddMeshPolygon(Mesh mesh)
    {
        Vector3[] vs = mesh.vertices;
        int[] idxes = mesh.triangles;
        int index_cnt = mesh.vertexCount;
        // Every three entries of the triangle index array name one triangle's vertices, so 6
        // indices give 2 triangles. Corners stay in mesh-local coordinates here.
        int tri_num = idxes.Length / 3;

        for (int i = 0; i < tri_num; i++)
        {
            var pos0 = vs[idxes[3 * i ]];
            var pos1 = vs[idxes[3 * i + 1]];
            var pos2 = vs[idxes[3 * i + 2]];
            Vector3 v01 = pos1 - pos0;
            Vector3 v12 = pos2 - pos1;
            Vector3 nor = Vector3.Cross(v01, v12);
            PolygonInfo p = new PolygonInfo(pos0, pos1, pos2, nor);
            this.polygons.Add(p);
        }
    }

    public void AddMeshPolygon(Mesh mesh, Transform trans)
    {
        Vector3[] vs = mesh.vertices;
        int[] idxes = mesh.triangles;
        int index_cnt = mesh.vertexCount;
        int tri_num = idxes.Length / 3;

        for (int i = 0; i < tri_num; i++)
        {

            // TransformPoint maps each corner from the mesh's local space to world space, applying
            // position, rotation and scale. The normal is then taken from the transformed corners.
            var pos0 = trans.TransformPoint(vs[idxes[3 * i]]);
            var pos1 = trans.TransformPoint(vs[idxes[3 * i + 1]]);
            var pos2 = trans.TransformPoint(vs[idxes[3 * i + 2]]);
            Vector3 v01 = pos1 - pos0;
            Vector3 v12 = pos2 - pos1;
            Vector3 nor = Vector3.Cross(v01, v12);
            PolygonInfo p = new PolygonInfo(pos0, pos1, pos2, nor);
            this.polygons.Add(p);
        }
    }

    /// <summary>
    /// Returns the chosen writer's result. Both writers open the path with FileMode.Create, so an
    /// existing file is overwritten.
    /// </summary>
    public bool WriteSTL(string file_path, bool zup=false, bool binary=false)
    {
        if (binary) { return WriteSTLBinary(file_path, zup); }
        else { return WriteSTLASCII(file_path, zup); }
    }

    private bool WriteSTLASCII(string file_path, bool zup)
    {
        FileStream file = new FileStream(file_path, FileMode.Create);
        var sw = new StreamWriter(file);
        // ASCII STL opens with a solid line. Each triangle then gets a facet normal line, an outer
        // loop of three vertex lines, endloop and endfacet, and endsolid closes the file.
        // Invariant formatting keeps a dot as the decimal separator under any culture.
        sw.WriteLine("solid STL_write_test");

        foreach(PolygonInfo p in polygons)
        {
            if (zup)
            {
                sw.WriteLine(FormattableString.Invariant($"facet normal {p.norm.x} {p.norm.z} {p.norm.y}"));
                sw.WriteLine("outer loop");
                sw.WriteLine(FormattableString.Invariant($"vertex {p.pos0.x} {p.pos0.z} {p.pos0.y}"));
                sw.WriteLine(FormattableString.Invariant($"vertex {p.pos1.x} {p.pos1.z} {p.pos1.y}"));
                sw.WriteLine(FormattableString.Invariant($"vertex {p.pos2.x} {p.pos2.z} {p.pos2.y}"));
                sw.WriteLine("endloop");
                sw.WriteLine("endfacet");
            }
            else
            {
                sw.WriteLine(FormattableString.Invariant($"facet normal {p.norm.x} {p.norm.y} {p.norm.z}"));
                sw.WriteLine("outer loop");
                sw.WriteLine(FormattableString.Invariant($"vertex {p.pos0.x} {p.pos0.y} {p.pos0.z}"));
                sw.WriteLine(FormattableString.Invariant($"vertex {p.pos1.x} {p.pos1.y} {p.pos1.z}"));
                sw.WriteLine(FormattableString.Invariant($"vertex {p.pos2.x} {p.pos2.y} {p.pos2.z}"));
                sw.WriteLine("endloop");
                sw.WriteLine("endfacet");
            }
        }

        sw.WriteLine("endsolid STL_write_test");
        sw.Close();

        return true;
    }

    private bool WriteSTLBinary(string file_path, bool zup)
    {
        FileStream file = new FileStream(file_path, FileMode.Create);
        BinaryWriter writer = new BinaryWriter(file);

        // The binary header is 80 bytes. The short text is copied into a zero-filled 80-char
        // array, and since every char is single-byte in the writer's default UTF-8 encoding, each
        // char takes one byte.
        char[] head = new char[80];
        char[] header = "stl_exporter_test".ToCharArray();
        Array.Copy(header, head, header.Length);

        writer.Write(head);
        // The triangle count is written as a 32-bit unsigned integer. Each triangle then takes 50
        // bytes: twelve little-endian floats (the normal, then three corners) and two zero
        // attribute bytes.
        writer.Write((uint)polygons.Count);
        foreach(PolygonInfo p in polygons)
        {
            if (zup)
            {
                writer.Write(p.norm.x);
                writer.Write(p.norm.z);
                writer.Write(p.norm.y);
                writer.Write(p.pos0.x);
                writer.Write(p.pos0.z);
                writer.Write(p.pos0.y);
                writer.Write(p.pos1.x);
                writer.Write(p.pos1.z);
                writer.Write(p.pos1.y);
                writer.Write(p.pos2.x);
                writer.Write(p.pos2.z);
                writer.Write(p.pos2.y);
            }
            else
            {
                writer.Write(p.norm.x);
                writer.Write(p.norm.y);
                writer.Write(p.norm.z);
                writer.Write(p.pos0.x);
                writer.Write(p.pos0.y);
                writer.Write(p.pos0.z);
                writer.Write(p.pos1.x);
                writer.Write(p.pos1.y);
                writer.Write(p.pos1.z);
                writer.Write(p.pos2.x);
                writer.Write(p.pos2.y);
                writer.Write(p.pos2.z);

            }
            byte[] attribute = new byte[2];
            writer.Write(attribute);

        }

        writer.Close();

        return true;
    }
}
