// Test helpers: the viewer started in-process as the Unity player starts it, with its command line, in a fresh folder.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using MSViewerDLL;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Engine state, console output, working folder and command line are process-wide, so tests run one
/// at a time.
/// </summary>
public static class Viewer
{
    public static readonly string Sample = Path.Combine(Program.RepoRoot, "example", "sample.umsa");

    /// <summary>Resets the engine, builds the example's scene in a new working folder, and runs the first frame with this command line.</summary>
    public static Scene Start(params string[] args)
    {
        PlayerLoop.Reset();
        Application.dataPath = Path.Combine(Program.RepoRoot, "src", "Viz", "Assets");
        var dir = Directory.CreateTempSubdirectory("msviewer").FullName;
        Directory.CreateDirectory(Path.Combine(dir, "images"));
        Environment.CurrentDirectory = dir;
        // Sets the runtime's private field so Environment.GetCommandLineArgs returns this list,
        // with the executable name first as in a real start.
        typeof(Environment).GetField("s_commandLineArgs", BindingFlags.Static | BindingFlags.NonPublic)
            .SetValue(null, new[] { "MSViewer.exe" }.Concat(args).ToArray());
        var scene = Scene.Build();
        PlayerLoop.Frame();
        return scene;
    }

    public static Scene StartSample() => Start(Sample);

    public static MSBody Body(this Scene scene) => scene.server.GetMSBodies()[0];

    /// <summary>Runs one frame a line, as the example does, and returns what was logged.</summary>
    public static string Run(params string[] lines) => Log(() => Program.Run(new StringReader(string.Join("\n", lines) + "\n")));

    public static string Log(Action action)
    {
        var old = Console.Out;
        var sw = new StringWriter();
        Console.SetOut(sw);
        // The console is restored even when the action throws, so a failed assert doesn't capture
        // later output.
        try { action(); }
        finally { Console.SetOut(old); }
        return sw.ToString();
    }

    public static T Get<T>(object target, string field)
    {
        // Walks base types, because GetField does not return private fields declared in a base
        // class.
        for (var t = target.GetType(); t != null; t = t.BaseType)
        {
            var f = t.GetField(field, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (f != null) return (T)f.GetValue(target);
        }
        throw new MissingFieldException(field);
    }

    public static T Find<T>(string path) => GameObject.Find(path).GetComponent<T>();

    public static Transform Link(this Scene scene, string name) =>
        scene.Body().GetComponentsInChildren<Transform>(true).First(t => t.name == name);

    /// <summary>
    /// Compares the distance between the two points, in scene units.
    /// </summary>
    public static void Near(Vector3 expected, Vector3 actual, float tolerance = 1e-4f) =>
        Assert.True((expected - actual).magnitude < tolerance, $"expected {expected}, got {actual}");
}
