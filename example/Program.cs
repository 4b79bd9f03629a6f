// The example host: it does the mod loader's and the game's part, so the plugin runs here as it runs in the game.
// It creates the plugin as the BepInEx loader does, loads the game stand-in's level and reads one player command a
// line from standard input (see README).
using System;
using System.Globalization;
using System.IO;
using System.Threading;
using BepInEx;
using UltimatePrediction;
using UnityEngine;

internal static class Program
{
    /// <summary>
    /// Each simulated frame advances a fixed 1/60 s; the "frames" command also sleeps (int)(16.67)
    /// = 16 ms of real time per frame.
    /// </summary>
    private const float FrameTime = 1f / 60f;

    private static int Main(string[] args)
    {
        // With no argument, the config folder is BepInEx/config under the program's base
        // directory; the printed path joins that folder with the plugin's config file name.
        Paths.ConfigPath = args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "BepInEx", "config");
        Console.WriteLine("config: " + Path.Combine(Paths.ConfigPath, "com.mimemex.peak.ultimateprediction.cfg"));
        // The plugin lives as a component on this object, so destroying the object at the end also
        // destroys the plugin.
        GameObject loader = new GameObject("BepInEx_Manager");
        loader.AddComponent<UltimatePredictionPlugin>();
        GameWorld.Load();
        // A first frame runs before any command is read. After that only the "frames" command runs
        // frames, so input set by other commands takes effect at the next "frames".
        Engine.RunFrame(FrameTime);

        string line;
        while ((line = Console.ReadLine()) != null)
        {
            // Words are split on spaces and tabs with empty entries dropped, so "look  10\t20"
            // gives look, 10, 20; blank lines and lines whose first word starts with # are
            // skipped.
            string[] w = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (w.Length == 0 || w[0].StartsWith("#")) continue;
            // A missing word raises IndexOutOfRangeException, a bad number FormatException, and an
            // unknown key name or a wrong on/off/mouse word ArgumentException. These print the
            // line and reading goes on, while any other exception propagates out of Main.
            try
            {
                // Run returns false only for "quit"; the end of input leaves the loop in the same
                // way.
                if (!Run(w)) break;
            }
            catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException || e is ArgumentException)
            {
                Console.WriteLine("bad arguments: " + line);
            }
        }
        UnityEngine.Object.DestroyImmediate(loader);
        Engine.RunFrame(FrameTime);
        // The exit code is 0 on every path that returns.
        return 0;
    }

    private static bool Run(string[] w)
    {
        // Read for every command, including those that never use it.
        Character ch = Character.localCharacter;
        switch (w[0])
        {
            case "item":
                if (GameWorld.Hold(w[1]) == null) Console.WriteLine("unknown item: " + w[1]);
                return true;
            case "look":
                // Look values are stored as given, with no range check.
                ch.data.lookValues = new Vector2(Number(w[1]), Number(w[2]));
                return true;
            case "charge":
                // The charge is clamped to 0..1, so "charge 1.5" stores 1 and "charge -2" stores
                // 0; any charge above zero also holds the drop input, and "charge 0" releases it.
                ch.refs.items.throwChargeLevel = Mathf.Clamp01(Number(w[1]));
                ch.input.dropIsPressed = ch.refs.items.throwChargeLevel > 0f;
                return true;
            case "use":
                ch.input.usePrimaryIsPressed = OnOff(w[1]);
                return true;
            case "key":
                // Key names match KeyCode members regardless of case, so "key mouse1 down" gives
                // KeyCode.Mouse1; any third word other than "down" counts as up.
                KeyCode key = (KeyCode)Enum.Parse(typeof(KeyCode), w[1], true);
                bool down = w[2] == "down";
                Input.SetKey(key, down);
                // The game reads the right mouse button as the secondary use.
                if (key == KeyCode.Mouse1) ch.input.useSecondaryIsPressed = down;
                return true;
            case "mouse":
                // Only down, drag and up are accepted. The left button is held for down and drag
                // and released on up, and the event is queued with the given point.
                EventType type = w[1] == "down" ? EventType.MouseDown : w[1] == "drag" ? EventType.MouseDrag : w[1] == "up" ? EventType.MouseUp : throw new ArgumentException();
                Input.SetKey(KeyCode.Mouse0, type != EventType.MouseUp);
                Engine.QueueMouseEvent(type, 0, new Vector2(Number(w[2]), Number(w[3])));
                return true;
            case "teammate":
                GameWorld.SetTeammate(OnOff(w[1]));
                return true;
            case "frames":
                // A count of zero or less runs no frames.
                int n = int.Parse(w[1], CultureInfo.InvariantCulture);
                for (int i = 0; i < n; i++)
                {
                    Engine.RunFrame(FrameTime);
                    Thread.Sleep((int)(FrameTime * 1000f));
                }
                return true;
            case "show":
                Show();
                return true;
            case "quit":
                return false;
            default:
                Console.WriteLine("unknown command: " + w[0]);
                return true;
        }
    }

    /// <summary>
    /// Parsed with the invariant culture, so the decimal separator is always "." whatever the
    /// machine's locale.
    /// </summary>
    private static float Number(string s) { return float.Parse(s, CultureInfo.InvariantCulture); }

    /// <summary>
    /// Only the exact lowercase words are accepted; "On" throws ArgumentException.
    /// </summary>
    private static bool OnOff(string s) { return s == "on" ? true : s == "off" ? false : throw new ArgumentException(); }

    /// <summary>Prints what the player sees, read from the scene itself.</summary>
    private static void Show()
    {
        Console.WriteLine("--- frame " + Time.frameCount);
        // Every Transform in the scene is checked for the preview root by exact name. This
        // overload skips inactive objects, so an inactive root is never printed.
        foreach (Transform t in UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsSortMode.None))
        {
            if (t.name != "UltimatePrediction.PreviewRoot") continue;
            for (int i = 0; i < t.childCount; i++)
            {
                Transform c = t.GetChild(i);
                // activeSelf checks only the child's own flag, not whether the root is active.
                if (c.gameObject.activeSelf) Console.WriteLine("preview " + c.name + " at " + c.position.ToString("F2") + " (" + c.childCount + " parts)");
            }
            // Without includeInactive, components under inactive children are skipped, so a hidden
            // preview prints no lines or meshes.
            foreach (LineRenderer lr in t.GetComponentsInChildren<LineRenderer>())
            {
                // Disabled, forced-off and empty lines are skipped; the first and last points are
                // printed in world space through World.
                if (!lr.enabled || lr.forceRenderingOff || lr.positionCount == 0) continue;
                Console.WriteLine("  line " + lr.name + ": " + lr.positionCount + " points " + World(lr, 0).ToString("F2") + " .. "
                    + World(lr, lr.positionCount - 1).ToString("F2") + " colour " + lr.startColor);
            }
            foreach (MeshRenderer r in t.GetComponentsInChildren<MeshRenderer>())
            {
                if (!r.enabled || r.forceRenderingOff) continue;
                // The colour is the material's _BaseColor, or "-" when there is no material or the
                // material lacks that property.
                Material m = r.sharedMaterial;
                Console.WriteLine("  mesh " + r.name + ": bounds " + r.bounds.center.ToString("F2") + " size " + r.bounds.size.ToString("F2")
                    + " colour " + (m != null && m.HasProperty("_BaseColor") ? m.GetColor("_BaseColor").ToString() : "-"));
            }
        }
        foreach (Camera cam in UnityEngine.Object.FindObjectsByType<Camera>(FindObjectsSortMode.None))
            if (cam.name == "UltimatePrediction.ObserverCamera")
                Console.WriteLine("observer camera at " + cam.transform.position.ToString("F2") + " looking " + cam.transform.forward.ToString("F2"));
        foreach (GUI.DrawRecord d in GUI.Draws)
            Console.WriteLine("gui " + d.rect + " colour " + d.color);
        Item held = Character.localCharacter.data.currentItem;
        if (held != null)
        {
            bool hidden = true;
            // hidden starts true and is ANDed over every renderer, inactive ones included, so it
            // stays true only if all of them are forced off; an item with no renderers also counts
            // as hidden.
            foreach (Renderer r in held.GetComponentsInChildren<Renderer>(true)) hidden &= r.forceRenderingOff;
            Console.WriteLine("held " + held.name + (hidden ? " (model hidden)" : ""));
        }
    }

    private static Vector3 World(LineRenderer lr, int i)
    {
        Vector3 p = lr.GetPosition(i);
        // Local positions go through the line's transform, so every printed point is in world
        // space.
        return lr.useWorldSpace ? p : lr.transform.TransformPoint(p);
    }
}
