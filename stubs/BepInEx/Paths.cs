// Stand-in for BepInEx (BepInEx.dll): Paths, the folder that holds plugin config files. Not the real mod loader.
using System;
using System.IO;

namespace BepInEx
{
    public static class Paths
    {
        // <game folder>/BepInEx/config; the host (example, tests) may point it elsewhere.
        public static string ConfigPath { get; set; } = Path.Combine(AppContext.BaseDirectory, "BepInEx", "config");
    }
}
