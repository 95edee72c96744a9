/*
 * Plain stand-in for MelonLoader: the mod base class with its logger, the assembly attributes,
 * preference categories, and the loader's part of the host: it reads the assembly's MelonInfo,
 * creates the mod, applies the assembly's Harmony patches, calls OnLateInitializeMelon, OnUpdate
 * once a frame and OnDeinitializeMelon when the mod is unloaded.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace MelonLoader
{
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class MelonInfoAttribute : Attribute
    {
        public Type SystemType { get; }
        public string Name { get; }
        public string Version { get; }
        public string Author { get; }
        public MelonInfoAttribute(Type type, string name, string version, string author)
        { SystemType = type; Name = name; Version = version; Author = author; }
    }

    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class MelonGameAttribute : Attribute
    {
        /// <summary>
        /// Both arguments are dropped here; MelonLoader's attribute keeps them as Developer and
        /// Name.
        /// </summary>
        public MelonGameAttribute(string developer, string name) { }
    }

    public sealed class MelonLogger
    {
        public sealed class Instance
        {
            private readonly string _name;
            public Instance(string name) { _name = name; }
            public void Msg(string text) => StandIn.Log.Line($"[{_name}] {text}");
            public void Warning(string text) => StandIn.Log.Line($"[{_name}] [Warning] {text}");
            public void Error(string text) => StandIn.Log.Line($"[{_name}] [Error] {text}");
        }
    }

    /// <summary>
    /// Only three callbacks exist here; MelonLoader's MelonMod has many more, such as
    /// OnInitializeMelon and OnSceneWasLoaded, which this host never calls.
    /// </summary>
    public abstract class MelonMod
    {
        public MelonInfoAttribute Info { get; internal set; }
        public MelonLogger.Instance LoggerInstance { get; internal set; }
        public virtual void OnLateInitializeMelon() { }
        public virtual void OnUpdate() { }
        public virtual void OnDeinitializeMelon() { }
    }

    /// <summary>
    /// Only the identifier and display name are kept; MelonLoader's category also holds entries
    /// made with CreateEntry and can save them to file.
    /// </summary>
    public sealed class MelonPreferences_Category
    {
        public string Identifier { get; }
        public string DisplayName { get; }
        internal MelonPreferences_Category(string id, string name) { Identifier = id; DisplayName = name; }
    }

    public static class MelonPreferences
    {
        private static readonly Dictionary<string, MelonPreferences_Category> Categories = new();
        public static MelonPreferences_Category CreateCategory(string identifier, string displayName)
        {
            if (!Categories.TryGetValue(identifier, out var category))
                Categories[identifier] = category = new MelonPreferences_Category(identifier, displayName);
            return category;
        }
    }

    /// <summary>The loader's part of the host, for one mod assembly.</summary>
    public sealed class Loader
    {
        private readonly HarmonyLib.Harmony _harmony;
        public MelonMod Mod { get; }

        public Loader(Assembly assembly)
        {
            var info = assembly.GetCustomAttribute<MelonInfoAttribute>() ?? throw new InvalidOperationException("No MelonInfo on " + assembly.GetName().Name);
            Mod = (MelonMod)Activator.CreateInstance(info.SystemType);
            Mod.Info = info;
            Mod.LoggerInstance = new MelonLogger.Instance(info.Name);
            _harmony = new HarmonyLib.Harmony(info.Author + "." + info.Name);
            _harmony.PatchAll(assembly);
            Mod.OnLateInitializeMelon();
        }

        public void Update() => Mod.OnUpdate();

        public void Unload()
        {
            Mod.OnDeinitializeMelon();
            _harmony.UnpatchAll(_harmony.Id);
        }
    }
}
