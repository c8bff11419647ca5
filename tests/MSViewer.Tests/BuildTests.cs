/*
 * Builds one muscle mesh from three path points with MakeMuscle, checks its vertices and
 * triangles, then passes its polygons to STLExporter, writes an ASCII STL file to the temp
 * directory and reads the facets back to check their geometry.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using KoKohh.RuntimeSTLExporter.Scripts;
using MSViewerDLL;
using UnityEngine;
using Xunit;

public class BuildTests
{
    /// <summary>
    /// Fails unless the file opens and closes with the STL_write_test solid name; counts facet
    /// normal lines and parses every vertex line with invariant culture, so a comma locale cannot
    /// break the numbers.
    /// </summary>
    static List<Vector3> ReadAsciiStl(string path, out int facets)
    {
        var lines = File.ReadAllLines(path);
        Assert.Equal("solid STL_write_test", lines[0]);
        Assert.Equal("endsolid STL_write_test", lines[^1]);
        facets = lines.Count(l => l.StartsWith("facet normal"));
        return lines.Where(l => l.StartsWith("vertex ")).Select(l => l.Split(' ').Skip(1).Select(v => float.Parse(v, CultureInfo.InvariantCulture)).ToArray())
            .Select(v => new Vector3(v[0], v[1], v[2])).ToList();
    }

    [Fact]
    public void MuscleMeshFromPathPointsWrittenAsAsciiStl()
    {
        PlayerLoop.Reset();
        var go = new GameObject("Body");
        var exporter = go.AddComponent<STLExporter>();
        var muscle = go.AddComponent<MakeMuscle>();
        muscle.InitialLoad();
        var points = new[] { new Vector3(0, 0, 0), new Vector3(0, 1, 0), new Vector3(0.2f, 2, 0) }
            .Select(p => { var t = new GameObject("p").transform; t.SetParent(go.transform); t.position = p; return t; }).ToList();
        muscle.AddMuscle_1(points, "M");
        // The width of 0.05 is the bound the checks below use: vertices stay within 0.06 of the
        // path plane and the end joint within 0.0501 of its centre.
        muscle.AddMuscle_2_tri(1000, 0.05f, 3);
        muscle.Add_End_tri();

        var mesh = go.GetComponent<MeshFilter>().mesh;
        Assert.Equal(2, mesh.subMeshCount);
        // The mesh keeps the path points as its vertices, with the middle point repeated as a
        // fourth, in two triangles 0,1,2 and 1,2,3 spread over two submeshes.
        Assert.Equal(new[] { points[0].position, points[1].position, points[2].position, points[1].position }, mesh.vertices);
        Assert.Equal(new[] { 0, 1, 2, 1, 2, 3 }, mesh.triangles);

        exporter.Initialize();
        muscle.AddMusclePolygonsToSTLExporter(exporter);
        var path = Path.Combine(Path.GetTempPath(), "muscle.stl");
        exporter.WriteSTL(path, true, false);
        var vertices = ReadAsciiStl(path, out int facets);
        Assert.True(facets > 50);
        // Each facet carries exactly three vertex lines.
        Assert.Equal(3 * facets, vertices.Count);
        // z up: the muscle runs along y, written as z; every vertex lies within its width of the path
        Assert.All(vertices, v => Assert.InRange(v.z, -0.1f, 2.1f));
        Assert.All(vertices, v => Assert.True(Mathf.Abs(v.y) < 0.06f, v.ToString()));

        // the joint at the end: its rings keep within the width of the end, and its faces join neighbouring ring points
        var end = new Vector3(0.2f, 0, 2);
        // Facets with all three corners within 0.08 of the end are taken as the end joint.
        var joint = Enumerable.Range(0, facets).Select(f => vertices.GetRange(3 * f, 3)).Where(f => f.All(v => (v - end).magnitude < 0.08f)).ToList();
        Assert.All(joint.SelectMany(f => f), v => Assert.True((v - end).magnitude < 0.0501f, v.ToString()));
        // No joint edge is longer than 0.075, so its faces connect neighbouring ring points rather
        // than spanning the ring.
        Assert.All(joint, f => Assert.True(new[] { f[0] - f[1], f[1] - f[2], f[2] - f[0] }.Max(e => e.magnitude) < 0.075f));
    }
}
