// Stand-in for the BepInEx loader's chain loader (BepInEx.Bootstrap): sets the game's folders, sends log lines
// to the console and to BepInEx/LogOutput.log, loads the plug-in assemblies of BepInEx/plugins and creates
// their plug-ins as components, dependencies first, filling PluginInfos as each plug-in is created.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        private sealed class Candidate
        {
            public Type Type;
            public BepInPlugin Metadata;
            public BepInDependency[] Dependencies;
            public string Location;
        }

        private sealed class ConsoleListener : ILogListener
        {
            public void LogEvent(object sender, LogEventArgs eventArgs) => Console.Out.WriteLine(eventArgs.ToString());
        }

        private sealed class DiskListener : ILogListener, IDisposable
        {
            private readonly StreamWriter m_writer;

            public DiskListener(string path)
            {
                m_writer = new StreamWriter(new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.ReadWrite)) { AutoFlush = true };
            }

            public void LogEvent(object sender, LogEventArgs eventArgs) => m_writer.WriteLine(eventArgs.ToString());
            public void Dispose() => m_writer.Dispose();
        }

        private static readonly ManualLogSource Log = Logging.Logger.CreateLogSource("BepInEx");
        private static ConsoleListener s_console;
        private static DiskListener s_disk;

        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        public static void Initialize(string gameRootPath)
        {
            Paths.SetGameRootPath(Path.GetFullPath(gameRootPath));
            Directory.CreateDirectory(Paths.ConfigPath);
            lock (Logging.Logger.Listeners)
            {
                if (s_console == null) Logging.Logger.Listeners.Add(s_console = new ConsoleListener());
                if (s_disk != null)
                {
                    Logging.Logger.Listeners.Remove(s_disk);
                    s_disk.Dispose();
                }
                s_disk = new DiskListener(Path.Combine(Paths.BepInExRootPath, "LogOutput.log"));
                Logging.Logger.Listeners.Add(s_disk);
            }
        }

        public static void Start()
        {
            var candidates = new SortedDictionary<string, Candidate>(StringComparer.Ordinal);
            if (Paths.PluginPath != null && Directory.Exists(Paths.PluginPath))
            {
                string[] files = Directory.GetFiles(Paths.PluginPath, "*.dll", SearchOption.AllDirectories);
                Array.Sort(files, StringComparer.Ordinal);
                foreach (string file in files) FindPlugins(file, candidates);
            }
            Log.LogInfo(candidates.Count + " plugins to load");

            var order = new List<Candidate>();
            var visited = new HashSet<string>(StringComparer.Ordinal);
            foreach (string guid in candidates.Keys) Visit(guid, candidates, visited, order);

            // This manager object is not passed to DontDestroyOnLoad, so unlike BepInEx, whose
            // manager object survives scene loads, its plug-in components go away when the scene
            // they were created in unloads.
            var manager = new GameObject("BepInEx_Manager");
            foreach (Candidate c in order)
            {
                string title = "[" + c.Metadata.Name + " " + c.Metadata.Version + "]";
                // Only whether a hard dependency's GUID has loaded is checked here; BepInEx also
                // checks a dependency's minimum version and honours BepInIncompatibility and
                // BepInProcess, which this stub lacks.
                BepInDependency missing = c.Dependencies.FirstOrDefault(d =>
                    (d.Flags & BepInDependency.DependencyFlags.HardDependency) != 0 && !PluginInfos.ContainsKey(d.DependencyGUID));
                if (missing != null)
                {
                    Log.LogError("Could not load " + title + " because it is missing the hard dependency " + missing.DependencyGUID);
                    continue;
                }
                if (PluginInfos.ContainsKey(c.Metadata.GUID))
                {
                    Log.LogWarning("Skipping " + title + " because a plugin with GUID " + c.Metadata.GUID + " is already loaded");
                    continue;
                }
                Log.LogInfo("Loading " + title);
                var info = new PluginInfo { Metadata = c.Metadata, Location = c.Location };
                PluginInfos[c.Metadata.GUID] = info;
                try
                {
                    info.Instance = (BaseUnityPlugin)manager.AddComponent(c.Type);
                }
                catch (Exception ex)
                {
                    PluginInfos.Remove(c.Metadata.GUID);
                    Log.LogError("Error loading " + title + ": " + ((ex as TargetInvocationException)?.InnerException ?? ex));
                }
            }
            Log.LogMessage("Chainloader startup complete");
        }

        private static void FindPlugins(string file, SortedDictionary<string, Candidate> candidates)
        {
            Type[] types;
            try
            {
                string name = AssemblyName.GetAssemblyName(file).Name;
                // Each assembly is loaded with reflection to look for plug-in types, whereas
                // BepInEx reads assemblies with Mono.Cecil first and loads only those that hold a
                // plug-in it will load.
                Assembly assembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name)
                    ?? Assembly.LoadFrom(file);
                try
                {
                    types = assembly.GetTypes();
                }
                catch (ReflectionTypeLoadException ex)
                {
                    types = ex.Types.Where(t => t != null).ToArray();
                }
            }
            catch (Exception ex)
            {
                Log.LogError("Could not load " + file + ": " + ex.Message);
                return;
            }
            foreach (Type type in types)
            {
                if (type.IsAbstract || !typeof(BaseUnityPlugin).IsAssignableFrom(type)) continue;
                BepInPlugin metadata = type.GetCustomAttribute<BepInPlugin>();
                if (metadata == null) continue;
                // Of two plug-ins with one GUID, this stub keeps the type found first, in ordinal
                // order of file path, unlike BepInEx 5, which keeps the one with the highest
                // version.
                if (candidates.ContainsKey(metadata.GUID))
                {
                    Log.LogWarning("Skipping " + type.FullName + " in " + file + ": GUID " + metadata.GUID + " is already taken");
                    continue;
                }
                candidates[metadata.GUID] = new Candidate
                {
                    Type = type,
                    Metadata = metadata,
                    Dependencies = type.GetCustomAttributes<BepInDependency>().ToArray(),
                    Location = file
                };
            }
        }

        private static void Visit(string guid, SortedDictionary<string, Candidate> candidates, HashSet<string> visited, List<Candidate> order)
        {
            if (!visited.Add(guid)) return;
            Candidate c = candidates[guid];
            foreach (string dep in c.Dependencies.Select(d => d.DependencyGUID).OrderBy(g => g, StringComparer.Ordinal))
                if (candidates.ContainsKey(dep)) Visit(dep, candidates, visited, order);
            order.Add(c);
        }
    }
}
