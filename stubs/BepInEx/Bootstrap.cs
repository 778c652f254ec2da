// Stand-in for BepInEx's loader (the chainloader): it loads the plug-in DLLs and starts each plug-in.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static GameObject ManagerObject { get; private set; }

        /// <summary>
        /// Sets the paths under the game folder, finds every [BepInPlugin] class in the given DLLs
        /// and adds each to one GameObject, which runs its Awake.
        /// </summary>
        public static void Start(string gameRoot, params string[] pluginDlls)
        {
            Paths.GameRootPath = Path.GetFullPath(gameRoot);
            Console.WriteLine("[Message:   BepInEx] Chainloader started, " + pluginDlls.Length + " plug-in file(s)");
            ManagerObject = new GameObject("BepInEx_Manager");
            foreach (string dll in pluginDlls)
            {
                var asm = Assembly.LoadFrom(dll);
                foreach (var t in asm.GetTypes().Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract))
                {
                    var meta = t.GetCustomAttribute<BepInPlugin>();
                    if (meta == null) continue;
                    BaseUnityPlugin.Pending[t] = new PluginInfo { Metadata = meta, Location = Path.GetFullPath(dll) };
                    Console.WriteLine("[Info   :   BepInEx] Loading [" + meta.Name + " " + meta.Version + "]");
                    ManagerObject.AddComponent(t);
                }
            }
        }
    }
}
