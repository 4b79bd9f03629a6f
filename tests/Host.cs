using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;
using Xunit;

// The engine stand-in is one process-wide scene, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace UltimatePrediction.Tests
{
    /// <summary>
    /// The host's part, as the example does it: the plugin created as the BepInEx loader does, the game stand-in's
    /// level loaded, the player's input set and frames run; results are read from the scene.
    /// </summary>
    internal static class Host
    {
        internal static readonly string ConfigDir = Path.Combine(Path.GetTempPath(), "up-tests-" + System.Environment.ProcessId);
        internal static string ConfigFile => Path.Combine(ConfigDir, "com.mimemex.peak.ultimateprediction.cfg");
        private static GameObject _loader;

        private static readonly KeyCode[] Keys =
        {
            KeyCode.Mouse0, KeyCode.Mouse1, KeyCode.RightAlt, KeyCode.LeftArrow, KeyCode.RightArrow,
            KeyCode.UpArrow, KeyCode.DownArrow, KeyCode.Equals, KeyCode.Minus
        };

        /// <summary>A fresh plugin on a fresh config file and level, nothing held, no key down.</summary>
        internal static void Start()
        {
            Stop();
            Paths.ConfigPath = ConfigDir;
            if (File.Exists(ConfigFile)) File.Delete(ConfigFile);
            foreach (KeyCode k in Keys) Input.SetKey(k, false);
            GameWorld.Load();
            _loader = new GameObject("BepInEx_Manager");
            _loader.AddComponent<UltimatePredictionPlugin>();
            Frames(2);
        }

        internal static void Stop()
        {
            if (_loader != null) Object.DestroyImmediate(_loader);
            _loader = null;
            Frames(1);
        }

        internal static void Frames(int n)
        {
            for (int i = 0; i < n; i++) Engine.RunFrame(1f / 60f);
        }

        internal static Character Player => Character.localCharacter;

        internal static Item Hold(string item, float yaw = 0f, float pitch = 0f)
        {
            Item held = GameWorld.Hold(item);
            Player.data.lookValues = new Vector2(yaw, pitch);
            return held;
        }

        internal static void Charge(float level)
        {
            Player.refs.items.throwChargeLevel = level;
            Player.input.dropIsPressed = level > 0f;
        }

        internal static void Key(KeyCode key, bool down)
        {
            Input.SetKey(key, down);
            if (key == KeyCode.Mouse1) Player.input.useSecondaryIsPressed = down;
        }

        internal static Transform Root =>
            Object.FindObjectsByType<Transform>(FindObjectsSortMode.None).FirstOrDefault(t => t.name == "UltimatePrediction.PreviewRoot");

        /// <summary>The active preview object of that name under the preview root, or null.</summary>
        internal static GameObject Shown(string name)
        {
            Transform root = Root;
            if (root == null) return null;
            for (int i = 0; i < root.childCount; i++)
            {
                GameObject go = root.GetChild(i).gameObject;
                if (go.activeSelf && go.name == name) return go;
            }
            return null;
        }

        /// <summary>The world points of a line.</summary>
        internal static Vector3[] Points(LineRenderer lr)
        {
            Vector3[] p = new Vector3[lr.positionCount];
            lr.GetPositions(p);
            return lr.useWorldSpace ? p : p.Select(lr.transform.TransformPoint).ToArray();
        }

        /// <summary>The trajectory's real points (its padding repeats the last one).</summary>
        internal static Vector3[] Trajectory()
        {
            GameObject go = Shown("UP_Trajectory");
            if (go == null) return new Vector3[0];
            Vector3[] p = Points(go.GetComponent<LineRenderer>());
            int n = p.Length;
            while (n > 1 && p[n - 1] == p[n - 2]) n--;
            return p.Take(n).ToArray();
        }

        internal static Vector3 MarkerPoint => Shown("UP_Marker").transform.position;
    }
}
