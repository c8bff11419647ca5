/*
 * Drives the viewer's recording and rendering buttons with Viewer.Run, one frame per input line,
 * and checks three things: the buttons' interactable states, the numbered PNG frames written to
 * the images folder, and the server's render flag. Interactable reads the six buttons in the order
 * of Buttons, so every expected bool array follows that order. PngSize reads an image's dimensions
 * straight from the file bytes. Each test starts a fresh sample scene in a new temporary folder,
 * so Images sees only the files that test wrote.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class RenderTests
{
    /// <summary>
    /// The expected arrays in the tests are indexed by this order; for example, index 2 is
    /// end_record and index 3 is end_render.
    /// </summary>
    static readonly string[] Buttons = { "start_record", "start_render", "end_record", "end_render", "full_render", "full_mp4recorder" };

    /// <summary>
    /// Looks each button up by its path under MSSystem at call time, so the result reflects the
    /// state after the last frame run.
    /// </summary>
    static bool[] Interactable() => Buttons.Select(b => Viewer.Find<Button>("MSSystem/" + b).interactable).ToArray();

    /// <summary>
    /// Sorting by name puts the zero-padded frame numbers in frame order.
    /// </summary>
    static string[] Images() => Directory.GetFiles("images").Select(Path.GetFileName).OrderBy(f => f).ToArray();

    static (int, int) PngSize(string path)
    {
        var b = File.ReadAllBytes(path);
        // Fails the test unless the file starts with this fixed eight-byte signature.
        Assert.Equal(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }, b.Take(8));
        // Width and height are big-endian 32-bit integers at bytes 16–19 and 20–23; for example,
        // bytes 0,0,5,0 give 5 << 8 = 1280.
        return ((b[16] << 24) | (b[17] << 16) | (b[18] << 8) | b[19], (b[20] << 24) | (b[21] << 16) | (b[22] << 8) | b[23]);
    }

    [Fact]
    public void RecordThenRenderReplaysTheCameraAndEndsByItself()
    {
        var scene = Viewer.StartSample();
        var cam = scene.cam.transform;
        var recorded = new List<Vector3>();
        // Each line is one frame, and the position is taken after it, so recorded[0] is the camera
        // after the start_record click, followed by the positions after W, after D and after one
        // idle frame.
        foreach (var line in new[] { "click MSSystem/start_record", "W", "D", "" })
        {
            Viewer.Run(line);
            recorded.Add(cam.position);
        }
        // While recording, only end_record is enabled.
        Assert.Equal(new[] { false, false, true, false, false, false }, Interactable());
        // After start_render the camera must sit at the first recorded position, and each later
        // empty frame must move it to the next one.
        Viewer.Run("click MSSystem/end_record", "click MSSystem/start_render");
        Assert.Equal(new[] { false, false, false, true, false, false }, Interactable());
        Viewer.Near(recorded[0], cam.position);
        for (int i = 1; i < 4; i++)
        {
            Viewer.Run("");
            Viewer.Near(recorded[i], cam.position);
        }
        // Four recorded poses give four images, after which rendering stops without end_render:
        // the render flag clears and the start buttons come back.
        Assert.Equal(new[] { "0000.png", "0001.png", "0002.png", "0003.png" }, Images());
        Assert.Equal((1280, 640), PngSize("images/0000.png"));
        Assert.Equal(new[] { true, true, false, false, true, true }, Interactable());
        Assert.False(scene.server.GetRenderFlag());
    }

    [Fact]
    public void RenderWithNothingRecordedRunsUntilEndRender()
    {
        var scene = Viewer.StartSample();
        // With nothing recorded, the flag stays set through idle frames, and images keep being
        // written until end_render; four are expected over these six frames.
        Viewer.Run("click MSSystem/start_render", "", "");
        Assert.True(scene.server.GetRenderFlag());
        Viewer.Run("", "click MSSystem/end_render", "");
        Assert.Equal(new[] { "0000.png", "0001.png", "0002.png", "0003.png" }, Images());
        Assert.False(scene.server.GetRenderFlag());
    }

    [Fact]
    public void FullRenderWritesEveryFrameAndSetSizeChangesTheImages()
    {
        var scene = Viewer.StartSample();
        // Only the first two arguments are checked here, against the size of the last image.
        GameObject.Find("MainCam").GetComponent<GetCamTexture>().SetSize(64, 32, 24);
        Viewer.Run("click MSSystem/full_render");
        // Every one of the six buttons is disabled during a full render.
        Assert.Equal(new bool[6], Interactable());
        // The click frame plus 47 empty frames make 48 frames, the sample's frame count, giving
        // images 0000 to 0047.
        Viewer.Run(Enumerable.Repeat("", 47).ToArray());
        Assert.Equal(Enumerable.Range(0, 48).Select(i => $"{i:0000}.png"), Images());
        Assert.Equal((64, 32), PngSize("images/0047.png"));
        Assert.False(scene.server.GetRenderFlag());
        Assert.Equal(new[] { true, true, false, false, true, true }, Interactable());
    }

    [Fact]
    public void FullMp4RecordingStepsEveryFrameWithTheRenderFlag()
    {
        var scene = Viewer.StartSample();
        Viewer.Run("click MSSystem/full_mp4recorder");
        // knee[0] is taken right after the click, and each step checks that the flag is still set,
        // so knee[i] is the pose after i steps.
        var knee = new List<Quaternion> { scene.Link("RightKnee").localRotation };
        for (int i = 1; i < 48; i++)
        {
            Assert.True(scene.server.GetRenderFlag());
            Viewer.Run("");
            knee.Add(scene.Link("RightKnee").localRotation);
        }
        Assert.False(scene.server.GetRenderFlag());
        // This mode writes no PNG files.
        Assert.Empty(Images());
        // Jumping back to frames 47 and 3 reproduces the stored rotations, which shows that each
        // step advanced exactly one frame.
        scene.server.SetFrame(47);
        Assert.Equal(scene.Link("RightKnee").localRotation, knee[47]);
        scene.server.SetFrame(3);
        Assert.Equal(scene.Link("RightKnee").localRotation, knee[3]);
    }

    [Fact]
    public void TestFullRecordPlaysToTheEndInRenderMode()
    {
        var scene = Viewer.StartSample();
        // Six idle frames run first; the assertion below expects FullRecord to put nowframe back
        // to 0 and switch on the camera's render mode.
        Viewer.Run("", "", "", "", "", "", "click MSSystem/FullRecord");
        Assert.True(Viewer.Get<bool>(scene.cam, "rendermode"));
        // Frame stepping is disabled while in render mode.
        Assert.False(Viewer.Find<Button>("MSSystem/FrameUp").interactable);
        Assert.Equal(0, scene.test.nowframe);
        // Render mode is still on after 94 more frames and ends within the next two, leaving
        // nowframe at 0.
        Viewer.Run(Enumerable.Repeat("", 94).ToArray());
        Assert.True(Viewer.Get<bool>(scene.cam, "rendermode"));
        Viewer.Run("", "");
        Assert.False(Viewer.Get<bool>(scene.cam, "rendermode"));
        Assert.Equal(0, scene.test.nowframe);
    }

    [Fact]
    public void StlExportWritesEveryMuscleAtTheCurrentFrame()
    {
        var scene = Viewer.StartSample();
        var comma = (CultureInfo)CultureInfo.InvariantCulture.Clone();   // a locale that writes 0,5 for 0.5
        comma.NumberFormat.NumberDecimalSeparator = ",";
        // The export runs under a comma-decimal culture, yet the file is parsed with the invariant
        // culture below, so its numbers must be written with a point.
        var culture = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = comma;
        // The five frames before the click decide nowframe, which names the output file.
        try { Viewer.Run("", "", "", "", "Space", "click MSSystem/WriteSTL"); }
        finally { CultureInfo.CurrentCulture = culture; }
        var lines = File.ReadAllLines($"sample_{scene.test.nowframe}.stl");
        // Each "vertex x y z" line becomes a Vector3; y and z are swapped to return to Unity's
        // axes.
        var vertices = lines.Where(l => l.StartsWith("vertex ")).Select(l => l.Split(' ').Skip(1).Select(v => float.Parse(v, CultureInfo.InvariantCulture)).ToArray())
            .Select(v => new Vector3(v[0], v[2], v[1])).ToList();   // z up in the file
        // Each facet must carry exactly three vertices.
        Assert.Equal(3 * lines.Count(l => l.StartsWith("facet normal")), vertices.Count);
        var points = scene.Body().GetComponentsInChildren<Transform>(true);
        foreach (var muscle in scene.server.GetMuscleNames())
        {
            // A muscle's path points are the body transforms named with the muscle and an
            // underscore, sorted by name; the first and last must both be found among the mesh
            // vertices within 1e-4.
            var path = points.Where(t => t.name.StartsWith(muscle + "_")).OrderBy(t => t.name).ToList();
            foreach (var end in new[] { path[0], path[^1] })
                Assert.Contains(vertices, v => (v - end.position).magnitude < 1e-4f);
        }
    }
}
