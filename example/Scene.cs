// Plays Unity's part: builds the scene the scripts look up or take as serialized fields, and wires each button to the
// handler the Unity scene calls.
using System.Collections.Generic;
using System.Reflection;
using MSViewerDLL;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Builds in code the object tree the viewer's scripts expect: a tagged main camera, one "Server"
/// object carrying both MSServer and Test, and a root named "MSSystem" whose named buttons and
/// widgets can be reached by paths such as "MSSystem/end_record". Serialize stands in for scene
/// loading by writing private fields through reflection, and each button gets its handler through
/// onClick. All of this happens before the first PlayerLoop.Frame, where Start runs, so every field
/// is in place when the scripts first read it. BuildTrc is the other entry: it makes only a sphere
/// template and one TRCViewer from the command-line words.
/// </summary>
public class Scene
{
    public MSServer server;
    public Test test;
    public CamControler cam;

    /// <summary>Sets a serialized field, as Unity does when it loads the scene.</summary>
    public static void Serialize(object target, string field, object value)
    {
        // Walks from the object's own type up through its base types, so a private field declared
        // on a base class is found too; a name found in none of them leaves f null, and SetValue
        // then throws.
        var t = target.GetType();
        FieldInfo f = null;
        for (; f == null && t != null; t = t.BaseType)
            f = t.GetField(field, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        // Enum fields take a plain number or an enum value: Serialize(sync, "listen_type", 1)
        // stores the member of that field's enum type whose value is 1.
        f.SetValue(target, f.FieldType.IsEnum ? System.Enum.ToObject(f.FieldType, value) : value);
    }

    /// <summary>
    /// With worldPositionStays false, the new object keeps its default local position, rotation and
    /// scale under the parent; a null parent leaves it at the root.
    /// </summary>
    static GameObject Make(string name, Transform parent)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        return go;
    }

    /// <summary>
    /// The RectTransform is added before the widget and replaces the plain Transform in the first
    /// component slot; a label becomes a child object named "Text" with a Text component.
    /// </summary>
    static T Widget<T>(string name, Transform parent, string label = null) where T : Component
    {
        var go = Make(name, parent);
        go.AddComponent<RectTransform>();
        var w = go.AddComponent<T>();
        if (label != null) Make("Text", go.transform).AddComponent<Text>().text = label;
        return w;
    }

    /// <summary>
    /// The label defaults to the object name. With a null onClick no listener is added, which fits
    /// the buttons whose handler is wired only after their own component is added.
    /// </summary>
    static Button Button(string name, Transform parent, UnityEngine.Events.UnityAction onClick, string label = null)
    {
        var b = Widget<Button>(name, parent, label ?? name);
        if (onClick != null) b.onClick.AddListener(onClick);
        return b;
    }

    public static Scene Build()
    {
        var s = new Scene();
        var mainCam = new GameObject("MainCam") { tag = "MainCamera" };
        mainCam.transform.position = new Vector3(0, 1, -5);
        mainCam.AddComponent<Camera>();
        mainCam.AddComponent<GetCamTexture>();

        var ui = new GameObject("MSSystem").transform;
        var serverObj = new GameObject("Server");
        s.server = serverObj.AddComponent<MSServer>();
        // Start order follows the order in which components were added, not objects:
        // GetCamTexture, MSServer, Test, then CamControler, even though the camera object was made
        // first.
        s.test = serverObj.AddComponent<Test>();
        s.cam = mainCam.AddComponent<CamControler>();
        var server = s.server;
        var test = s.test;
        var cam = s.cam;

        // camera UI
        Serialize(cam, "trackingSwitcher", Button("TrackingSwitcher", ui, cam.SwitchCamControl, "Track Mode"));
        Serialize(cam, "test_cs", test);
        var dropdown = Widget<Dropdown>("ConstantTarget", ui);
        // The new index is dropped, so any change of selection calls SwitchConstantValue.
        dropdown.onValueChanged.AddListener(_ => cam.SwitchConstantValue());
        Serialize(cam, "constant_target", dropdown);

        // MSServer's buttons and fields, found by name in its Start
        Button("MuscleDrawSwitcher", ui, server.SwitchMuscleDraw, "Muscle Tension");
        Button("start_record", ui, server.StartRecordMotion);
        // Program.Apply ignores a click on a button that is not interactable, so "click
        // MSSystem/end_record" does nothing until other code enables it; end_render is the same.
        Button("end_record", ui, server.EndRecordMotion).interactable = false;
        Button("start_render", ui, server.StartRenderMotion);
        Button("end_render", ui, server.EndRenderMotion).interactable = false;
        Button("full_render", ui, server.StartFullRendering);
        Button("full_mp4recorder", ui, server.StartFullMP4Recording);
        Button("FullRecord", ui, test.StartFullRecord);
        Widget<InputField>("muscle_draw_on", ui);
        Widget<InputField>("muscle_draw_off", ui);
        Button("AddMuscle", ui, server.AddMuscleDraw);
        Button("WriteSTL", ui, server.WriteSTL);

        // muscle select UI: one area object per area of muscle_area_conf.xml, with its tab button
        var select = Make("MuscleSelect", ui).transform;
        var areas = new List<GameObject>();
        var tabs = new List<Button>();
        // This is the current-area button's sender, which is also handed to each tab's sender
        // below as its only synchro sender.
        var current = Button("current_area", ui, null).gameObject.AddComponent<AreaNameSender>();
        Serialize(current, "ms_server", server);
        current.GetComponent<Button>().onClick.AddListener(current.SendAreaNameToMSServer);
        // Each area gets an empty object under MuscleSelect and a tab button named after it, such
        // as "RightLegTab", whose label is the bare area name.
        foreach (var area in new[] { "RightLeg", "LeftLeg", "Trunk" })
        {
            areas.Add(Make(area, select));
            var tab = Button(area + "Tab", ui, null, area);
            var sender = tab.gameObject.AddComponent<AreaNameSender>();
            Serialize(sender, "ms_server", server);
            sender.SetAreaName(area);
            Serialize(sender, "synchro_senders", new List<AreaNameSender> { current });
            tab.onClick.AddListener(sender.SendAreaNameToMSServer);
            tabs.Add(tab);
        }
        // tabs and areas are filled in the same loop, so index i of tab_buttons and index i of
        // muscle_select_elements refer to the same area.
        Serialize(Make("Tabs", ui).AddComponent<TabController>(), "tab_buttons", tabs);
        Serialize(server, "muscle_select_elements", areas);
        var pageText = Widget<Text>("PageText", ui);
        Serialize(server, "page_text", pageText);
        Button("PageUp", ui, server.PageUp);
        Button("PageDown", ui, server.PageDown);
        Button("DrawAllOn", ui, server.DrawAllOn);
        Button("DrawAllOff", ui, server.DrawAllOff);
        Button("DrawPartOn", ui, server.DrawPartOn);
        Button("DrawPartOff", ui, server.DrawPartOff);
        var prefabs = new GameObject("Prefabs");
        // The Prefabs object is inactive, so the toggle template under it is skipped by Find and
        // its behaviours get no Start or Update; MSServer only receives it as the template to
        // copy.
        prefabs.SetActive(false);
        var toggle = Widget<Toggle>("MuscleToggle", prefabs.transform, "");
        Serialize(server, "muscle_select_toggle_prefab", toggle.gameObject);
        Serialize(server, "muscle_element_offset", new Vector2(10, -10));
        Serialize(server, "muscle_element_translate", new Vector2(160, -30));
        Serialize(server, "muscle_element_vertical_num", 3);
        Serialize(server, "muscle_element_horizontal_num", 2);

        // playback UI (Test)
        Serialize(test, "playSwitcher", Button("AutoPlaySwitch", ui, test.AutoPlaySwitch, "Auto Mode"));
        Button("InitialPose", ui, test.SwitchInitialPoseMode);
        Serialize(test, "frameUpButton", Button("FrameUp", ui, test.FrameUp));
        Serialize(test, "frameDownButton", Button("FrameDown", ui, test.FrameDown));
        // KeyCode values pass through Serialize's enum branch unchanged.
        Serialize(test, "frameUpKey", KeyCode.UpArrow);
        Serialize(test, "frameDownKey", KeyCode.DownArrow);
        Serialize(test, "frameSlider", Widget<Slider>("FrameSlider", ui));
        Serialize(test, "frameVis", Widget<Text>("FrameText", ui));
        Serialize(test, "cam_controller", cam);
        var error = Widget<Text>("ErrorNoUmsaFile", ui, "No .umsa file given: MSViewer.exe MOTION.umsa [fps]");
        // The error text is made inactive right away, so GameObject.Find does not see it until
        // something activates it.
        error.gameObject.SetActive(false);
        Serialize(test, "error_UI_no_umsa_file", error.gameObject);
        Button("Close", ui, test.CloseApplication);

        // recording indicator: shown while the end record button can be pressed
        var recording = Widget<Text>("RecordingLabel", ui, "Recording");
        var sync = Make("RecordingSync", ui).AddComponent<ButtonSyncronizer>();
        // This path lookup needs end_record to exist and be active, which holds because it was
        // built above under MSSystem.
        Serialize(sync, "target_button", GameObject.Find("MSSystem/end_record").GetComponent<Button>());
        // These plain numbers are turned into the fields' enum types by Serialize.
        Serialize(sync, "listen_type", 1);
        Serialize(sync, "visualize_type", 0);
        Serialize(sync, "target_object", recording.gameObject);

        // menu panel: opened and closed by UIController; the open button hidden while it is shown
        var open = Button("OpenMenu", ui, null);
        var menu = Make("MenuPanel", ui);
        var close = Button("CloseMenu", menu.transform, null);
        Serialize(menu.AddComponent<UIComponentVisualizer>(), "components", new List<GameObject> { open.gameObject });
        // The panel is turned off only after its UIComponentVisualizer is added, so that component
        // is enabled and then disabled; the CloseMenu button goes inactive with the panel.
        menu.SetActive(false);
        var controller = Make("MenuController", ui).AddComponent<UIController>();
        controller.UIObject = menu;
        // Program.Apply sends a lone word such as M or Escape as a key press for one frame.
        controller.open_key = KeyCode.M;
        controller.close_key = KeyCode.Escape;
        controller.open_buttons.Add(open);
        controller.close_buttons.Add(close);

        // link FK slider, link positions and grafana
        var fk = new GameObject("LinkFKSlider").AddComponent<LinkFKSlider>();
        var slider = Widget<Slider>("Slider", fk.transform);
        // The slider spans minus pi to pi.
        slider.minValue = -Mathf.PI;
        slider.maxValue = Mathf.PI;
        Serialize(fk, "slider", slider);
        Serialize(fk, "inputField", Widget<InputField>("InputField", fk.transform));
        Serialize(server, "linkFKSlider", fk);
        var outLinks = new GameObject("OutLinkPositions").AddComponent<OutLinkPositions>();
        Serialize(outLinks, "mSServer", server);
        Serialize(outLinks, "linkNames", new List<string> { "Pelvis", "RightKnee", "LeftKnee" });
        Button("LinkPositions", ui, outLinks.ObtainLinkPositions);
        var grafana = new GameObject("GrafanaCommunicator").AddComponent<GrafanaCommunicator>();
        Button("GrafanaPanel", ui, grafana.AddPanelSample);
        return s;
    }

    /// <summary>The TRC marker scene, from the example's command line: TRC [LINKS] [fps]. A sphere prefab and one TRCViewer.</summary>
    public static TRCViewer BuildTrc(params string[] args)
    {
        // The sphere template stays active in the scene with a MeshRenderer and is handed to the
        // viewer as its prefab.
        var sphere = new GameObject("Sphere");
        sphere.AddComponent<MeshRenderer>();
        var viewer = new GameObject("TRCViewer").AddComponent<TRCViewer>();
        viewer.sphereprefab = sphere;
        viewer.trcfile = args[0];
        // The second word is read as a links file only when it is not a number. With TRC LINKS 30,
        // linedraw is set, trcconf is LINKS and fps is 30. With TRC 30, fps is 30 and no lines are
        // drawn. With TRC alone or TRC LINKS, the last word cannot be parsed, so fps falls back to
        // 60.
        viewer.linedraw = args.Length > 1 && !int.TryParse(args[1], out _);
        if (viewer.linedraw) viewer.trcconf = args[1];
        viewer.fps = int.TryParse(args[^1], out int fps) ? fps : 60;
        return viewer;
    }
}
