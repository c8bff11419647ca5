/*
 * Checks camera control in Manual Mode, in the free and constant-distance tracking modes, the
 * Space switch with its timed message, and following CamTarget. Drag presses a mouse button at one
 * position for one frame and holds it at another on the next, so the movement is the difference
 * between them; Wheel sets the scroll axis for one frame. Input set by the test lasts only the
 * frame it is run in.
 */
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class CameraTests
{
    /// <summary>
    /// 2 units per second times the default deltaTime of 1/60 s gives about 0.0333 per frame a key
    /// is pressed.
    /// </summary>
    const float Step = 2f / 60f;   // _positionStep * deltaTime

    static void Drag(int button, Vector3 from, Vector3 to)
    {
        Input.mousePosition = from;
        Input.PressMouseButton(button);
        PlayerLoop.Frame();
        Input.mousePosition = to;
        Input.HoldMouseButton(button);
        PlayerLoop.Frame();
    }

    static void Wheel(float delta)
    {
        Input.SetAxis("Mouse ScrollWheel", delta);
        PlayerLoop.Frame();
    }

    [Fact]
    public void ManualModeKeysMouseAndReset()
    {
        var scene = Viewer.StartSample();
        var cam = scene.cam.transform;
        Viewer.Run("click MSSystem/TrackingSwitcher");
        Assert.Equal("Manual Mode", Viewer.Find<Button>("MSSystem/TrackingSwitcher").GetComponentInChildren<Text>().text);
        var start = cam.position;
        Viewer.Run("W", "D", "E");
        // W, D and E each move one step along forward, right and up, and S, A and Q undo them.
        Viewer.Near(start + (cam.forward + cam.right + cam.up) * Step, cam.position);
        Viewer.Run("S", "A", "Q");
        Viewer.Near(start, cam.position);
        Wheel(0.1f);
        // A scroll of 0.1 moves 0.3 forward, three units per wheel unit.
        Viewer.Near(start + cam.forward * 0.3f, cam.position);
        Drag(2, new Vector3(640, 360, 0), new Vector3(640 - 128, 360, 0));
        // Dragging the middle button 128 pixels left moves the camera right by 0.1·2·3 = 0.6.
        Viewer.Near(start + cam.forward * 0.3f + cam.right * (0.1f * 2 * 3), cam.position);

        float yaw = cam.eulerAngles.y;
        Drag(1, new Vector3(640, 360, 0), new Vector3(768, 360, 0));
        // Dragging the right button 128 pixels right lowers the yaw by 9 degrees, wrapped into 0
        // to 360.
        Assert.Equal((yaw - 9 + 360) % 360, cam.eulerAngles.y, 2);
        Viewer.Run("P");
        // P resets the rotation to identity.
        Assert.Equal(Quaternion.identity, cam.rotation);
        Viewer.Run("click MSSystem/TrackingSwitcher");
        Assert.Equal("Track Mode", Viewer.Find<Button>("MSSystem/TrackingSwitcher").GetComponentInChildren<Text>().text);
    }

    [Fact]
    public void FreeAndConstantDistanceModes()
    {
        var scene = Viewer.StartSample();
        // target2cam holds the distance in x and two angles in y and z, as the formula at the end
        // of the file shows.
        Vector3 T2C() => Viewer.Get<Vector3>(scene.cam, "target2cam");
        var t2c = T2C();
        Viewer.Run("W", "D", "E");
        // In free mode W shortens the distance by a step, while D and E change the two angles.
        Viewer.Near(t2c + new Vector3(-Step, Step, Step), T2C());
        Wheel(0.1f);
        // A scroll of 0.1 takes another 0.9 off the distance.
        Assert.Equal(t2c.x - Step - 0.9f, T2C().x, 4);
        t2c = T2C();
        Drag(1, new Vector3(640, 360, 0), new Vector3(768, 432, 0));
        Viewer.Near(t2c + new Vector3(0, -0.3f, 0.3f), T2C());
        Wheel(10);
        // A scroll of 10 would pass the target, but the distance stops at 0.1.
        Assert.Equal(0.1f, T2C().x, 4);

        Program.Apply("set MSSystem/ConstantTarget 0");
        var target = GameObject.Find("CamTarget").transform;
        float distance = Viewer.Get<float>(scene.cam, "distance2target");
        // In constant-distance mode distance2target starts at the actual distance to CamTarget,
        // and W shortens it by one step.
        Assert.Equal((scene.cam.transform.position - target.position).magnitude, distance, 3);
        Viewer.Run("W");
        Assert.Equal(distance - Step, Viewer.Get<float>(scene.cam, "distance2target"), 4);

        // scrolled in past the target, the camera stays in front of it, looking at it
        for (int i = 0; i < 8; i++) Wheel(0.1f);
        // 300 frames let the camera settle before it is checked.
        Viewer.Run("Space");    // the motion paused, the target still
        for (int i = 0; i < 300; i++) PlayerLoop.Frame();
        var toTarget = target.position - scene.cam.transform.position;
        Assert.True(toTarget.magnitude > 0.08f, toTarget.ToString());
        Assert.True(Vector3.Dot(toTarget.normalized, scene.cam.transform.forward) > 0.9f, scene.cam.transform.forward.ToString());
    }

    [Fact]
    public void SpaceTurnsControlOffWithATwoSecondMessage()
    {
        var scene = Viewer.StartSample();
        Viewer.Run("click MSSystem/TrackingSwitcher", "Space");
        // The label is drawn only while the message is shown, so GUI.labels holds it alone.
        Assert.Equal(new[] { "カメラ操作 無効" }, GUI.labels);
        var at = scene.cam.transform.position;
        Viewer.Run("W", "D");
        Assert.Equal(at, scene.cam.transform.position);
        // At 1/60 s a frame, these 118 frames added to those already run pass the two seconds of
        // the message.
        for (int i = 0; i < 118; i++) PlayerLoop.Frame();
        Assert.Empty(GUI.labels);
        Viewer.Run("Space", "W");
        Assert.Equal(new[] { "カメラ操作 有効" }, GUI.labels);
        // The second Space turns control back on, shows the other message, and W moves the camera
        // again.
        Assert.NotEqual(at, scene.cam.transform.position);
    }

    [Fact]
    public void CameraFollowsTheTargetMovedWithTheRoot()
    {
        var scene = Viewer.StartSample();
        Viewer.Run("Space");
        for (int i = 0; i < 400; i++) PlayerLoop.Frame();
        var target = GameObject.Find("CamTarget").transform;
        // After 400 paused frames the target sits at the root position turned -90 degrees about x.
        Viewer.Near(Quaternion.Euler(-90, 0, 0) * scene.Body().GetRootPos(scene.test.nowframe), target.position);
        var s = Viewer.Get<Vector3>(scene.cam, "target2cam");
        // Spherical to Cartesian: x is the radius, z the angle from +y and y the angle in the xz
        // plane; the camera sits at target plus this vector and looks back along it.
        var direction = new Vector3(s.x * Mathf.Sin(s.z) * Mathf.Cos(s.y), s.x * Mathf.Cos(s.z), s.x * Mathf.Sin(s.z) * Mathf.Sin(s.y));
        Viewer.Near(target.position + direction, scene.cam.transform.position, 1e-3f);
        Viewer.Near(-direction.normalized, scene.cam.transform.forward, 1e-3f);
    }
}
