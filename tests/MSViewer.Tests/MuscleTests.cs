/*
 * Checks the muscle draw modes, the area pages and their toggles, and drawing by area, all and
 * typed name. The helpers read MakeMuscle's mps and tps lists by field name: Part finds an element
 * by name among muscles then tendons, Drawn reads uv.y at the element's voffset and Uv2 reads
 * uv2.y there, the values the mesh passes on for drawing.
 */
using System;
using System.Collections;
using System.Linq;
using MSViewerDLL;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class MuscleTests
{
    static MakeMuscle Muscles(Scene scene) => scene.Body().GetComponent<MakeMuscle>();

    /// <summary>
    /// First throws when no element has the name, so a misspelt name fails the test.
    /// </summary>
    static object Part(Scene scene, string name) =>
        Viewer.Get<IList>(Muscles(scene), "mps").Cast<object>().Concat(Viewer.Get<IList>(Muscles(scene), "tps").Cast<object>())
            .First(p => Viewer.Get<string>(p, "name") == name);

    /// <summary>Drawn as the shader sees it: uv.y of the element's vertices.</summary>
    static bool Drawn(Scene scene, string name)
    {
        var uv = scene.Body().GetComponent<MeshFilter>().mesh.uv;
        return uv[Viewer.Get<int>(Part(scene, name), "voffset")].y == 1;
    }

    static float Uv2(Scene scene, string name) =>
        scene.Body().GetComponent<MeshFilter>().mesh.uv2[Viewer.Get<int>(Part(scene, name), "voffset")].y;

    [Fact]
    public void DrawSwitchStepsTensionPowerSkeletons()
    {
        var scene = Viewer.StartSample();
        Viewer.Run("Space", "");
        var data = scene.server.GetFrameData(scene.test.nowframe);
        int moffset = Viewer.Get<int>(scene.Body(), "moffset");
        // The floats at moffset + 16 and moffset + 20 are read as the maximum force and the power
        // that the tension and power modes scale by.
        float force = scene.server.GetMuscleTension(data, 1), max = BitConverter.ToSingle(data, moffset + 12 + 4);
        float power = BitConverter.ToSingle(data, moffset + 12 + 8);
        Assert.Equal(800, max);
        // Tension mode writes |15·force/max| into uv2.y; a force of 400 with the maximum of 800
        // would give 7.5.
        Assert.Equal(Mathf.Abs(15 * force / max), Uv2(scene, "R_Mus_Iliacus"), 4);
        Assert.Equal(force, Muscles(scene).GetMuscleTension(1));
        Assert.Equal(force, Muscles(scene).GetMuscleTension("R_Mus_Iliacus"));

        var label = Viewer.Find<Button>("MSSystem/MuscleDrawSwitcher").GetComponentInChildren<Text>();
        Viewer.Run("click MSSystem/MuscleDrawSwitcher", "");
        Assert.Equal("Muscle Power", label.text);
        // Power mode writes power·200 instead.
        Assert.Equal(power * 200, Uv2(scene, "R_Mus_Iliacus"), 4);

        Viewer.Run("click MSSystem/MuscleDrawSwitcher", "");
        Assert.Equal("Skeletons", label.text);
        // The third click hides the muscle mesh by disabling its renderer, and the fourth returns
        // to tension, showing it again with the same value.
        Assert.False(Muscles(scene).meshrenderer.enabled);

        Viewer.Run("click MSSystem/MuscleDrawSwitcher", "");
        Assert.Equal("Muscle Tension", label.text);
        Assert.True(Muscles(scene).meshrenderer.enabled);
        Assert.Equal(Mathf.Abs(15 * force / max), Uv2(scene, "R_Mus_Iliacus"), 4);
    }

    [Fact]
    public void AreaPagesAndToggles()
    {
        var scene = Viewer.StartSample();
        var pageText = Viewer.Find<Text>("MSSystem/PageText");
        // Page2 is inactive at first, so it is taken from GetComponentsInChildren with inactive
        // children included.
        var page2 = GameObject.Find("MSSystem/MuscleSelect/LeftLeg").GetComponentsInChildren<Transform>(true).First(t => t.name == "Page2").gameObject;
        Viewer.Run("click MSSystem/LeftLegTab");
        Assert.Equal("1/2", pageText.text);
        Viewer.Run("click MSSystem/PageUp", "click MSSystem/PageUp");
        // Two PageUp clicks stop at the last page, 2/2.
        Assert.Equal("2/2", pageText.text);
        Assert.True(page2.activeSelf);
        Assert.Null(GameObject.Find("MSSystem/MuscleSelect/LeftLeg/Page1"));
        // the area buttons' synchro sender takes the area, and shows it again
        var current = Viewer.Find<AreaNameSender>("MSSystem/current_area");
        Assert.Equal("LeftLeg", Viewer.Get<string>(current, "area_name"));
        Viewer.Run("click MSSystem/RightLegTab", "click MSSystem/current_area");
        Assert.Equal("RightLeg", Viewer.Get<string>(current, "area_name"));
        // Each area keeps its own page: RightLeg shows 1/2, and LeftLeg returns to its 2/2.
        Assert.Equal("1/2", pageText.text);
        Viewer.Run("click MSSystem/LeftLegTab");
        Assert.Equal("2/2", pageText.text);
        Viewer.Run("click MSSystem/PageDown", "click MSSystem/PageDown");
        Assert.Equal("1/2", pageText.text);
        Assert.False(page2.activeSelf);

        // Clicking a muscle's toggle stops drawing only that muscle; a second click draws it
        // again.
        Viewer.Run("click MSSystem/MuscleSelect/LeftLeg/Page1/L_Mus_Iliacus", "");
        Assert.False(Drawn(scene, "L_Mus_Iliacus"));
        Assert.True(Drawn(scene, "R_Mus_Iliacus"));
        Viewer.Run("click MSSystem/MuscleSelect/LeftLeg/Page1/L_Mus_Iliacus", "");
        Assert.True(Drawn(scene, "L_Mus_Iliacus"));

        // a second subject shares the pages
        scene.server.SetUpMSBodyBeforeLoadMotion();
        scene.server.LoadBinaryMotion(Viewer.Sample);
        scene.server.SetUpMSBodyAfterLoadMotion();
        scene.server.FinishSetUp();
        // Loading the sample again as a second subject keeps LeftLeg at the two pages it had.
        Assert.Equal(new[] { "Page1", "Page2" }, GameObject.Find("MSSystem/MuscleSelect/LeftLeg").transform.Cast<Transform>().Select(t => t.name));
    }

    [Fact]
    public void DrawAllPartAndTypedNames()
    {
        var scene = Viewer.StartSample();
        var names = scene.server.GetMuscleNames().Concat(scene.server.GetTendonNames()).Concat(scene.server.GetLigamentNames()).ToList();
        var toggle = Viewer.Find<Toggle>("MSSystem/MuscleSelect/Trunk/Page1/C_Mus_Abdominis");
        Viewer.Run("click MSSystem/DrawAllOff", "");
        Assert.All(names, n => Assert.False(Drawn(scene, n)));
        // DrawAllOff stops every element and turns its toggles off.
        Assert.False(toggle.isOn);

        Viewer.Run("click MSSystem/TrunkTab", "click MSSystem/DrawPartOn", "");
        // DrawPartOn in the Trunk area draws only that area's elements, here one muscle and one
        // ligament.
        Assert.Equal(new[] { "C_Mus_Abdominis", "C_Lig_Iliolumbar" }, names.Where(n => Drawn(scene, n)));
        Assert.True(toggle.isOn);
        Viewer.Run("click MSSystem/DrawPartOff", "click MSSystem/DrawAllOn", "");
        Assert.All(names, n => Assert.True(Drawn(scene, n)));

        Viewer.Run("type MSSystem/muscle_draw_on R_Ten_Achilles", "type MSSystem/muscle_draw_off L_Mus_Soleus", "click MSSystem/AddMuscle", "");
        // AddMuscle applies both typed names each click: with all drawn only L_Mus_Soleus goes
        // off, and after DrawAllOff only R_Ten_Achilles comes on.
        Assert.Equal(new[] { "L_Mus_Soleus" }, names.Where(n => !Drawn(scene, n)));
        Viewer.Run("click MSSystem/DrawAllOff", "click MSSystem/AddMuscle", "");
        Assert.Equal(new[] { "R_Ten_Achilles" }, names.Where(n => Drawn(scene, n)));
    }
}
