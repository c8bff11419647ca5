/*
 * Checks what the viewer builds at startup from the sample motion file and the command line: the
 * frame count and fps, the muscle, tendon and ligament names, and the paging of the muscle
 * toggles. It also checks that a command-line fps overrides the file's, and that with no motion
 * file an error panel appears and the loop keeps running.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class StartTests
{
    [Fact]
    public void SampleLoads()
    {
        var scene = Viewer.StartSample();
        Assert.Equal(48, scene.server.GetAllFrameNum());
        Assert.Equal(30, scene.test.fps);
        Assert.Equal(15, scene.server.GetMuscleNames().Count);
        Assert.Equal("R_Mus_Gluteus", scene.server.GetMuscleNames()[0]);
        Assert.Contains("L_Mus_Soleus", scene.server.GetMuscleNames());
        Assert.Contains("C_Mus_Abdominis", scene.server.GetMuscleNames());
        Assert.Equal(new[] { "R_Ten_Achilles", "L_Ten_Achilles" }, scene.server.GetTendonNames());
        Assert.Equal(new[] { "C_Lig_Iliolumbar" }, scene.server.GetLigamentNames());
        // RightLeg has 8 muscles: a page of 3 x 2 toggles, then one of 2
        var pages = GameObject.Find("MSSystem/MuscleSelect/RightLeg").GetComponentsInChildren<Transform>(true)
            .Where(t => t.name.StartsWith("Page")).Select(t => t.gameObject).ToList();
        Assert.Equal(new[] { 6, 2 }, pages.Select(p => p.GetComponentsInChildren<Toggle>(true).Length));
        // Only the first page is shown at start.
        Assert.Equal(new[] { true, false }, pages.Select(p => p.activeSelf));
        // The first toggle on the first page is labelled with the first muscle name.
        Assert.Equal("R_Mus_Gluteus", pages[0].GetComponentsInChildren<Toggle>(true)[0].GetComponentInChildren<Text>().text);
    }

    [Fact]
    public void FpsOnTheCommandLineOverridesTheMotions()
    {
        // The argument after the motion file replaces the sample's 30 fps.
        Assert.Equal(12, Viewer.Start(Viewer.Sample, "12").test.fps);
    }

    [Fact]
    public void NoMotionFileShowsTheErrorPanelAndRunsOn()
    {
        // With no arguments there is no motion file, yet frames still run and the Close button
        // sets Application.quitting.
        Viewer.Start();
        Assert.True(GameObject.Find("MSSystem/ErrorNoUmsaFile").activeSelf);
        Viewer.Run("", "click MSSystem/Close");
        Assert.True(Application.quitting);
    }
}
