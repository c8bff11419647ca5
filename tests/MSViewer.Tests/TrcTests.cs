/*
 * Writes a small TRC marker file (four frames, three markers in millimetres) and a link file into
 * a temporary folder, then builds a TRCViewer from them. The test checks that one sphere per
 * marker follows the markers converted to metres in Unity axes, that playback loops after the last
 * frame, and that with links one line is drawn per child–parent pair.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

public class TrcTests
{
    // marker (X, Y, Z) in millimetres for frame f and marker m
    static float[] Marker(int f, int m) => new[] { 100f * m + 10 * f, 50f * m, 1000f + 20 * f };

    /// <summary>
    /// Converts millimetres to metres with Unity x = -Y, y = Z and z = X; for example, Marker(0, 1)
    /// = (100, 50, 1000) becomes (-0.05, 1, 0.1).
    /// </summary>
    static Vector3 Unity(float[] mm) => new Vector3(-mm[1], mm[2], mm[0]) * 0.001f;

    static TRCViewer Play(bool baseFix, bool linedraw)
    {
        PlayerLoop.Reset();
        var dir = Directory.CreateTempSubdirectory("trc").FullName;
        var rows = new[]
        {
            "PathFileType\t4\t(X/Y/Z)\twalk.trc",
            "DataRate\tCameraRate\tNumFrames\tNumMarkers\tUnits",
            "120\t120\t4\t3\tmm",
            "Frame#\tTime\tHead\t\t\tHand\t\t\tFoot",
            "\t\tX1\tY1\tZ1\tX2\tY2\tZ2\tX3\tY3\tZ3",
            "",
        }.Concat(Enumerable.Range(0, 4).Select(f => $"{f + 1}\t{f / 120.0}\t" + string.Join("\t", Enumerable.Range(0, 3).SelectMany(m =>
            f == 3 && m == 2 ? new[] { "", "", "" } : Marker(f, m).Select(v => v.ToString())))));   // the foot untracked in the last frame
        // Six header rows precede the data, and each frame row holds the frame number, the time
        // and nine coordinates; the foot's three cells are blank in frame 3.
        File.WriteAllLines(Path.Combine(dir, "walk.trc"), rows);
        // Declares two pairs, Head–Hand and Hand–Foot, which yield the two lines checked below.
        File.WriteAllLines(Path.Combine(dir, "walk.conf"), new[] { "links", "child\tparent", "Head\tHand", "Hand\tFoot" });

        string trc = Path.Combine(dir, "walk.trc"), links = Path.Combine(dir, "walk.conf");
        // Only the overload given the link file turns line drawing on.
        var viewer = linedraw ? Scene.BuildTrc(trc, links, "120") : Scene.BuildTrc(trc, "120");
        viewer.base_fix = baseFix;
        Scene.Serialize(viewer, "sphereColor", Color.green);
        // One frame shows frame 0.
        PlayerLoop.Frame();
        return viewer;
    }

    /// <summary>
    /// With base_fix, positions are taken relative to marker 0 (Head) and lifted by one unit, so
    /// Head always sits at (0, 1, 0).
    /// </summary>
    static Vector3 Expected(int f, int m, bool baseFix) =>
        baseFix ? Unity(Marker(f, m)) - Unity(Marker(f, 0)) + new Vector3(0, 1, 0) : Unity(Marker(f, m));

    [Theory]
    [InlineData(true, true)]
    [InlineData(false, false)]
    public void SpheresFollowTheMarkersAndLoop(bool baseFix, bool linedraw)
    {
        var viewer = Play(baseFix, linedraw);
        Assert.Equal((4, linedraw), (viewer.fnum, viewer.linedraw));
        Assert.Equal(new[] { "Head_TRCViewer", "Hand_TRCViewer", "Foot_TRCViewer" }, viewer.links.Select(l => l.name));
        Assert.Equal(Color.green, viewer.links[2].GetComponent<Renderer>().material.color);
        for (int m = 0; m < 3; m++) Viewer.Near(Expected(0, m, baseFix), viewer.links[m].transform.position);
        for (int i = 0; i < 5; i++) PlayerLoop.Frame();    // frames 1, 2, 3, then 0 and 1 again
        for (int m = 0; m < 3; m++) Viewer.Near(Expected(1, m, baseFix), viewer.links[m].transform.position);

        var lines = Viewer.Get<System.Collections.Generic.List<LineRenderer>>(viewer, "lrs");
        // There are two lines with links and none without.
        Assert.Equal(linedraw ? 2 : 0, lines.Count);
        if (!linedraw) return;
        // The first line runs from Head to Hand, and the second ends at Foot.
        Viewer.Near(Expected(1, 0, baseFix), lines[0].GetPosition(0));
        Viewer.Near(Expected(1, 1, baseFix), lines[0].GetPosition(1));
        Viewer.Near(Expected(1, 2, baseFix), lines[1].GetPosition(1));
    }
}
