// Stand-in for UnityEngine's engine services (Unity is not rebuilt): Debug prints to the console; Application, Screen and
// Time are set by the host; Input is the device stand-in, its state set by the host for one frame; GUI keeps the labels
// drawn this frame; Resources loads blank placeholder meshes; Physics is a plain ray pick over the active colliders.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message ?? "Null");
        public static void LogWarning(object message) => Console.WriteLine("[Warning] " + message);
        public static void LogError(object message) => Console.WriteLine("[Error] " + message);
        public static void LogFormat(string format, params object[] args) => Log(string.Format(format, args));
        public static void LogErrorFormat(string format, params object[] args) => LogError(string.Format(format, args));
    }

    public static class Application
    {
        public static string dataPath { get; set; } = "Assets";
        public static string streamingAssetsPath => dataPath + "/StreamingAssets";
        /// <summary>Set by Quit: the host ends its loop.</summary>
        public static bool quitting { get; internal set; }
        public static void Quit() => quitting = true;
    }

    public static class Screen
    {
        public static int width { get; set; } = 1280;
        public static int height { get; set; } = 720;
    }

    public static class Time
    {
        public static float deltaTime { get; set; } = 1f / 60f;
    }

    public enum KeyCode
    {
        None, Backspace, Tab, Return, Escape, Space, PageUp, PageDown, UpArrow, DownArrow, RightArrow, LeftArrow,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
    }

    public static class Input
    {
        static readonly HashSet<KeyCode> held = new HashSet<KeyCode>(), down = new HashSet<KeyCode>();
        static readonly HashSet<int> buttons = new HashSet<int>(), buttonsDown = new HashSet<int>();
        static readonly Dictionary<string, float> axes = new Dictionary<string, float>();

        public static Vector3 mousePosition { get; set; }
        public static bool GetKeyDown(KeyCode key) => down.Contains(key);
        public static bool GetKey(KeyCode key) => held.Contains(key);
        public static bool GetMouseButtonDown(int button) => buttonsDown.Contains(button);
        public static bool GetMouseButton(int button) => buttons.Contains(button);
        public static float GetAxis(string axisName) => axes.TryGetValue(axisName, out var v) ? v : 0f;

        /// <summary>Host: the key goes down this frame (and is held).</summary>
        public static void PressKey(KeyCode key) { down.Add(key); held.Add(key); }
        /// <summary>Host: the key is held this frame.</summary>
        public static void HoldKey(KeyCode key) => held.Add(key);
        public static void PressMouseButton(int button) { buttonsDown.Add(button); buttons.Add(button); }
        public static void HoldMouseButton(int button) => buttons.Add(button);
        public static void SetAxis(string axisName, float value) => axes[axisName] = value;

        internal static void Clear()
        {
            held.Clear(); down.Clear(); buttons.Clear(); buttonsDown.Clear(); axes.Clear();
        }
    }

    public static class GUI
    {
        /// <summary>The labels drawn in this frame's OnGUI.</summary>
        public static readonly List<string> labels = new List<string>();
        public static Color color { get; set; } = Color.white;
        public static void Label(Rect position, string text) => labels.Add(text);
    }

    public static class Resources
    {
        /// <summary>A GameObject with a blank mesh where a placeholder file of that name exists under Assets/Resources.</summary>
        public static Object Load(string path)
        {
            path = path.Replace('\\', '/');
            var dir = Path.Combine(Application.dataPath, "Resources", Path.GetDirectoryName(path) ?? "");
            var name = Path.GetFileName(path);
            if (!Directory.Exists(dir) || !Directory.EnumerateFiles(dir).Any(f => Path.GetFileNameWithoutExtension(f) == name))
                return null;
            var go = new GameObject(name, false);
            go.AddComponent<MeshFilter>().mesh = new Mesh();
            go.AddComponent<MeshRenderer>();
            return go;
        }
    }

    public class Collider : Component { }
    public class MeshCollider : Collider { }

    public struct RaycastHit
    {
        public Collider collider { get; internal set; }
    }

    public static class Physics
    {
        /// <summary>Hits the active collider whose position lies nearest the ray, in front of its origin.</summary>
        public static bool Raycast(Ray ray, out RaycastHit hit)
        {
            hit = default;
            float best = float.MaxValue;
            foreach (var go in GameObject.scene.Where(g => g.activeInHierarchy))
                foreach (var c in go.components.OfType<Collider>())
                {
                    var p = c.transform.position - ray.origin;
                    float t = Vector3.Dot(p, ray.direction);
                    float d = (p - ray.direction * t).magnitude;
                    if (t > 0 && d < best) { best = d; hit.collider = c; }
                }
            return hit.collider != null;
        }
    }
}
