// The example that plays Unity's part: `dotnet run --project example -- MOTION.umsa [fps]`. Test.Start reads the
// command line itself, as the Unity player's. One frame a line of standard input, until Application.Quit or its end.
// With `TRC [LINKS] [fps]` (a .trc file first) it builds the TRC marker scene instead.
using System;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

public static class Program
{
    static string ThisFile([CallerFilePath] string file = "") => file;
    public static string RepoRoot => Path.GetDirectoryName(Path.GetDirectoryName(ThisFile()));

    public static void Main(string[] args)
    {
        Application.dataPath = Path.Combine(RepoRoot, "src", "Viz", "Assets");
        if (args.Length > 0 && args[0].EndsWith(".trc", StringComparison.OrdinalIgnoreCase)) Scene.BuildTrc(args);
        else Scene.Build();
        Run(Console.In);
    }

    public static void Run(TextReader input)
    {
        string line, shown = "";
        while (!Application.quitting && (line = input.ReadLine()) != null)
        {
            Apply(line.Trim());
            PlayerLoop.Frame();
            string labels = string.Join(" | ", GUI.labels);
            if (labels != shown) Console.WriteLine("[GUI] " + labels);
            shown = labels;
        }
    }

    /// <summary>One line's input: a KeyCode name, click PATH, type PATH TEXT, set PATH VALUE or mouse X Y.</summary>
    public static void Apply(string line)
    {
        var words = line.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return;
        if (words.Length == 1 && Enum.TryParse(words[0], out KeyCode key)) { Input.PressKey(key); return; }
        if (words[0] == "mouse" && words.Length == 3)
        {
            Input.mousePosition = new Vector3(float.Parse(words[1]), float.Parse(words[2]), 0);
            Input.PressMouseButton(0);
            return;
        }
        var target = words.Length > 1 ? GameObject.Find(words[1]) : null;
        if (target == null) { Console.WriteLine("no active object: " + line); return; }
        string value = words.Length > 2 ? words[2] : "";
        switch (words[0])
        {
            case "click" when target.GetComponent<Button>() is Button b:
                if (b.interactable) b.onClick.Invoke();
                break;
            case "click" when target.GetComponent<Toggle>() is Toggle t:
                if (t.interactable) t.isOn = !t.isOn;
                break;
            case "type" when target.GetComponent<InputField>() is InputField f:
                f.text = value;
                break;
            case "set" when target.GetComponent<Slider>() is Slider s:
                s.value = float.Parse(value);
                break;
            case "set" when target.GetComponent<Dropdown>() is Dropdown d:
                d.value = int.Parse(value);
                break;
            default:
                Console.WriteLine("not understood: " + line);
                break;
        }
    }
}
