// Stand-in for BepInEx: the chainloader that loads a plug-in assembly and starts its plug-in class.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Object = UnityEngine.Object;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        // The DLL path the plug-in being created reports as Info.Location (read by BaseUnityPlugin's constructor).
        internal static string PendingLocation;
        private static readonly Dictionary<string, BaseUnityPlugin> Started = new();

        public static BaseUnityPlugin LoadPlugin(string dllPath)
        {
            dllPath = Path.GetFullPath(dllPath);
            string name = AssemblyName.GetAssemblyName(dllPath).Name;
            // An assembly of that name already loaded (e.g. referenced by a test) is reused: the runtime can't load it twice.
            Assembly asm = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name)
                ?? Assembly.LoadFrom(dllPath);

            Type[] types;
            try { types = asm.GetTypes(); }
            catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
            Type type = types.FirstOrDefault(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract
                                                  && t.GetCustomAttribute<BepInPlugin>() != null)
                ?? throw new InvalidOperationException("No [BepInPlugin] class in " + dllPath);

            string guid = type.GetCustomAttribute<BepInPlugin>().GUID;
            // Loading a plug-in again stands for a new game process (a test's "next start"):
            // the old instance goes and LethalLib's registrations start over.
            if (Started.TryGetValue(guid, out var old))
            {
                if (old != null) Object.DestroyImmediate(old.gameObject);
                LethalLib.StandIn.Registry.Clear();
                new HarmonyLib.Harmony(guid).UnpatchAll(guid); // the patches of a plug-in that uses its GUID as Harmony id
            }

            var go = new GameObject(guid);
            Object.DontDestroyOnLoad(go);
            PendingLocation = dllPath;
            try { return Started[guid] = (BaseUnityPlugin)go.AddComponent(type); }
            finally { PendingLocation = null; }
        }
    }
}
