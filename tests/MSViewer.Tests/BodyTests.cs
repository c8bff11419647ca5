/*
 * Starts the sample scene, drives it with input lines in the form Program.Apply reads (key names,
 * click, type, set, mouse) and checks the body's links, DOF ids, frame data, tensions and scales
 * against numbers derived from the sample motion. Most tests send Space first, which the playback
 * tests show pauses the automatic playback, so the pose stays fixed while it is checked. The
 * ScaleTest-style checks at the end separate stored scale values from the transforms they are
 * later applied to.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

public class BodyTests
{
    [Fact]
    public void LinkPositionsAreLoggedTabSeparated()
    {
        var scene = Viewer.StartSample();
        var log = Viewer.Run("Space", "click MSSystem/LinkPositions");
        foreach (var name in new[] { "Pelvis", "RightKnee", "LeftKnee" })
        {
            var p = scene.Link(name).position;
            // The log must hold one line per link: its name, then x, y and z joined by tabs and
            // ended by a newline. The expected text is built with the same default float
            // formatting, so the two strings match exactly.
            Assert.Contains($"{name}\t{p.x}\t{p.y}\t{p.z}\n", log);
        }
        // A name with no link is dropped and causes no error, so of Pelvis and Nope only Pelvis
        // comes back.
        Assert.Equal(new[] { "Pelvis" }, scene.Body().GetLinkPositions(new List<string> { "Pelvis", "Nope" }).Select(l => l.Item1));
    }

    [Fact]
    public void FkSliderTurnsARotateJointOnly()
    {
        var scene = Viewer.StartSample();
        Viewer.Run("Space", "type LinkFKSlider/InputField RightKnee", "set LinkFKSlider/Slider 0.5");
        // the angle turns the joint against its parent, which the body's rotation turns too
        var q = scene.Link("RightKnee").localRotation;
        // A vector part of (sin 0.25, 0, 0) with w = cos 0.25 is a turn of 0.5 rad about x, so the
        // slider value is the joint angle in radians.
        Viewer.Near(new Vector3(Mathf.Sin(0.25f), 0, 0), new Vector3(q.x, q.y, q.z));
        Assert.Equal(Mathf.Cos(0.25f), q.w, 4);
        // The knee's world rotation is the hip's world rotation times its local one, so the knee
        // hangs below RightHip.
        Assert.Equal(scene.Link("RightHip").rotation * q, scene.Link("RightKnee").rotation);

        var hip = scene.Link("RightHip").localRotation;
        // With RightHip named, a slider value of 1 must leave the hip's local rotation unchanged;
        // naming an unknown link and running an empty frame must not change it either.
        Viewer.Run("type LinkFKSlider/InputField RightHip", "set LinkFKSlider/Slider 1", "type LinkFKSlider/InputField Nope", "");
        Assert.Equal(hip, scene.Link("RightHip").localRotation);
    }

    [Fact]
    public void ClickedBoneGivesItsJointsDofIds()
    {
        var scene = Viewer.StartSample();
        // The camera is switched to Manual Mode, as CameraTests confirms by the button label,
        // before it is placed by hand below.
        Viewer.Run("Space", "click MSSystem/TrackingSwitcher");
        var bone = scene.Link("LeftKnee");
        // The camera sits 3 units behind the bone looking along +z, and mouse 640 360 is the
        // centre of the 1280 by 720 screen, so the click ray passes through the bone;
        // Physics.Raycast takes the collider nearest that ray.
        scene.cam.transform.position = bone.position - new Vector3(0, 0, 3);
        scene.cam.transform.rotation = Quaternion.identity;
        var log = Viewer.Run("mouse 640 360");
        Assert.Contains("LeftKnee is clicked", log);
        // LeftKnee's DOF id is 14, logged as an id list with a trailing comma.
        Assert.Contains("id list :14,", log);
        Assert.Equal(new[] { 14 }, Viewer.Get<List<int>>(scene.Body(), "clicked_dof_ids"));
        Assert.Equal(new[] { "LeftKnee" }, Viewer.Get<List<string>>(scene.Body(), "clicked_dof_names"));

        // a fixed joint has no DOF ids
        scene.cam.transform.position = scene.Link("Chest_X").position - new Vector3(0, 0, 3);
        log = Viewer.Run("mouse 640 360");
        Assert.Contains("Chest_X is clicked", log);
        // Clicking the fixed Chest_X logs the click but adds no id, so 14 from the earlier click
        // remains: ids build up across clicks until ResetClickedDOFs empties both the id and name
        // lists.
        Assert.Equal(new[] { 14 }, Viewer.Get<List<int>>(scene.Body(), "clicked_dof_ids"));
        scene.Body().ResetClickedDOFs();
        Assert.Empty(Viewer.Get<List<int>>(scene.Body(), "clicked_dof_ids"));
        Assert.Empty(Viewer.Get<List<string>>(scene.Body(), "clicked_dof_names"));
    }

    [Fact]
    public void FrameDataAndTensions()
    {
        var scene = Viewer.StartSample();
        var data = scene.server.GetFrameData(12);           // a quarter of the motion's cycle
        Assert.Equal(scene.Body().blength, data.Length);
        // Frame 12 of 48 is phase 2π·12/48 = π/2, and muscle index 14 adds 14 rad, giving 600·(0.5
        // + 0.4·sin(π/2 + 14)). Tendon 1 reads 600 and ligament 0 reads 60 at this frame.
        Assert.Equal(600 * (0.5f + 0.4f * Mathf.Sin(Mathf.PI / 2 + 14)), scene.server.GetMuscleTension(data, 14), 3);
        Assert.Equal(600, scene.server.GetTendonTension(data, 1), 3);
        Assert.Equal(60, scene.server.GetLigamentTension(data, 0), 3);

        scene.server.SetFrame(10);
        // The root moves with the 48-frame cycle: x stays at -0.2, y swings once per cycle with
        // 0.02 amplitude, z twice per cycle around 0.9.
        Viewer.Near(new Vector3(-0.2f, 0.02f * Mathf.Sin(2 * Mathf.PI * 10 / 48), 0.9f + 0.02f * Mathf.Cos(4 * Mathf.PI * 10 / 48)), scene.Body().GetRootPos(10));
        // After SetFrame(10) the Pelvis local position equals the root position of that frame.
        Viewer.Near(scene.Body().GetRootPos(10), scene.Link("Pelvis").localPosition);
    }

    [Fact]
    public void FrameAndSubjectRangeErrors()
    {
        var scene = Viewer.StartSample();
        // The knee rotation at frame 7 shows below that the failing calls leave the pose
        // untouched.
        scene.server.SetFrame(7);
        var knee = scene.Link("RightKnee").localRotation;
        // Only subject 0 exists, with frames 0 to 47: subject 1 returns -1 and logs, frame 48 is
        // one past the end, and frame -1 yields the single byte 0 with an error logged.
        Assert.Equal(48, scene.server.GetAllFrameNum(0));
        Assert.Contains("Subject ID range error", Viewer.Log(() => Assert.Equal(-1, scene.server.GetAllFrameNum(1))));
        Assert.Contains("Subject ID range error", Viewer.Log(() => scene.server.SetFrame(3, 1)));
        Assert.Contains("Frame range error.", Viewer.Log(() => scene.server.SetFrame(48)));
        Assert.Contains("Frame range error.", Viewer.Log(() => Assert.Equal(new byte[] { 0 }, scene.server.GetFrameData(-1))));
        Assert.Equal(knee, scene.Link("RightKnee").localRotation);
        scene.server.SetFrame(3, 0);
        // A valid SetFrame with subject 0 named does move the knee.
        Assert.NotEqual(knee, scene.Link("RightKnee").localRotation);
    }

    [Fact]
    public void LinkScalesChangedAndAttached()
    {
        var scene = Viewer.StartSample();
        var body = scene.Body();
        // the motion scales Chest_X by 1.05; the server takes the square root of its x and z
        Assert.Equal(Mathf.Sqrt(1.05f), body.GetLinkLocalScale("Chest_X", 0), 5);
        // Axis 1 keeps the full 1.05, matching the y of the local scale vector.
        Assert.Equal(1.05f, body.GetLinkLossyScale("Chest_X", 1), 5);
        Viewer.Near(new Vector3(Mathf.Sqrt(1.05f), 1.05f, Mathf.Sqrt(1.05f)), scene.Link("Chest_X").localScale);

        // The ...Locally calls only store values that the getters return; the transforms stay at
        // scale 1 until AttachScale applies them.
        body.ChangeLinkLocalScaleLocally("RightKnee", 1, 2);
        body.ChangeLinkLossyScaleLocally("RightHip", 2, 3);
        Assert.Equal(2, body.GetLinkLocalScale("RightKnee", 1));
        Assert.Equal(3, body.GetLinkLossyScale("RightHip", 2));
        Assert.Equal(new Vector3(1, 1, 1), scene.Link("RightKnee").localScale);
        body.AttachScale();
        // The values act as world scales: the knee's lossy scale has z 1 although its parent hip
        // has z 3, and the ankle stays at 1.
        Viewer.Near(new Vector3(1, 1, 3), scene.Link("RightHip").lossyScale);
        Viewer.Near(new Vector3(1, 2, 1), scene.Link("RightKnee").lossyScale);
        Viewer.Near(new Vector3(1, 1, 1), scene.Link("RightAnkle").lossyScale);
    }
}
