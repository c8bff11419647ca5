/*
 * Checks automatic playback at the motion's rate with looping and Space pausing, slider mode's
 * single-frame steps within the motion, and the initial-pose switch. Frames runs player loop
 * frames with no input set.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class PlaybackTests
{
    static void Frames(int n) { for (int i = 0; i < n; i++) PlayerLoop.Frame(); }

    [Fact]
    public void AutoPlayAtTheMotionsFpsLoopsAndPausesOnSpace()
    {
        var scene = Viewer.StartSample();
        // The 30 fps motion advances half a frame per loop frame at 60 a second, so 19 frames land
        // on motion frame 10.
        Frames(19);                       // 30 fps motion, 60 frames a second
        Assert.Equal(10, scene.test.nowframe);
        var knee = scene.Link("RightKnee").localRotation;
        Frames(2);
        Assert.NotEqual(knee, scene.Link("RightKnee").localRotation);

        Frames(75);
        // 96 loop frames in all cover the 48 motion frames and wrap back to 0.
        Assert.Equal(0, scene.test.nowframe);    // 48 frames, then back to the start

        Viewer.Run("Space", "", "", "");
        int paused = scene.test.nowframe;
        Viewer.Run("", "", "");
        Assert.Equal(paused, scene.test.nowframe);
        Viewer.Run("Space", "", "", "", "");
        Assert.True(scene.test.nowframe > paused);
    }

    [Fact]
    public void SliderModeStepsOneFrameWithinTheMotion()
    {
        var scene = Viewer.StartSample();
        Viewer.Run("click MSSystem/AutoPlaySwitch");
        Assert.Equal("Slider Mode", Viewer.Find<Button>("MSSystem/AutoPlaySwitch").GetComponentInChildren<Text>().text);
        int start = scene.test.nowframe;
        Viewer.Run("", "", "");
        Assert.Equal(start, scene.test.nowframe);
        Viewer.Run("click MSSystem/FrameUp", "UpArrow", "");
        // The FrameUp click and the UpArrow key each step one frame, and the slider and FrameText
        // follow.
        Assert.Equal(start + 2, scene.test.nowframe);
        Assert.Equal(start + 2, (int)Viewer.Find<Slider>("MSSystem/FrameSlider").value);
        Assert.Equal((start + 2).ToString(), Viewer.Find<Text>("MSSystem/FrameText").text);

        Viewer.Run(Enumerable.Repeat("DownArrow", start + 5).ToArray());
        // More DownArrow presses than frames stop at 0.
        Assert.Equal(0, scene.test.nowframe);

        // a held key repeats every frame after 50 frames, and stops at the last frame
        for (int i = 0; i < 100; i++) { Input.HoldKey(KeyCode.UpArrow); PlayerLoop.Frame(); }
        Assert.Equal(47, scene.test.nowframe);
        // At frame 47, the last of 48, FrameUp stays interactable; leaving slider mode below
        // disables it.
        Assert.True(Viewer.Find<Button>("MSSystem/FrameUp").interactable);

        Viewer.Run("click MSSystem/AutoPlaySwitch", "");
        Assert.Equal("Auto Mode", Viewer.Find<Button>("MSSystem/AutoPlaySwitch").GetComponentInChildren<Text>().text);
        Assert.False(Viewer.Find<Button>("MSSystem/FrameUp").interactable);
    }

    [Fact]
    public void InitialPoseSwitchShowsTheInitialPose()
    {
        var scene = Viewer.StartSample();
        Viewer.Run("", "", "", "", "");
        Assert.NotEqual(Quaternion.identity, scene.Link("RightKnee").localRotation);
        Viewer.Run("click MSSystem/InitialPose");
        // InitialPose shows the identity pose, and a second click brings back the motion's pose.
        Assert.Equal(Quaternion.identity, scene.Link("RightKnee").localRotation);
        Viewer.Run("click MSSystem/InitialPose");
        Assert.NotEqual(Quaternion.identity, scene.Link("RightKnee").localRotation);
    }
}
