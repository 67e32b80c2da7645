/*
 * A plain stand-in for the MelonLoader mod loader, which can't be had here: only the members that
 * the mod calls. The loggers write to the console. The game's stand-in (stubs/Game) sets the
 * game's folder and loads the mod.
 */
using System;
using System.IO;

namespace MelonLoader
{
    // Names the mod's class in its assembly, for the loader to create.
    [AttributeUsage(AttributeTargets.Assembly)]
    public class MelonInfoAttribute : Attribute
    {
        public readonly Type SystemType;
        public readonly string Name, Version;

        public MelonInfoAttribute(Type type, string name, string version, string author)
        {
            SystemType = type; Name = name; Version = version;
        }
    }

    public abstract class MelonMod
    {
        public readonly MelonLogger.Instance LoggerInstance = new MelonLogger.Instance();
        public readonly HarmonyLib.Harmony HarmonyInstance;

        protected MelonMod() { HarmonyInstance = new HarmonyLib.Harmony(GetType().FullName); }

        public virtual void OnInitializeMelon() { }
    }

    public static class MelonLogger
    {
        public static void Msg(string text) { Console.WriteLine(text); }
        public static void Warning(string text) { Console.WriteLine("[Warning] " + text); }
        public static void Error(string text) { Console.WriteLine("[Error] " + text); }

        // A mod's own logger.
        public class Instance
        {
            public void Msg(string text) { MelonLogger.Msg(text); }
            public void Warning(string text) { MelonLogger.Warning(text); }
            public void Error(string text) { MelonLogger.Error(text); }
        }
    }
}

namespace MelonLoader.Utils
{
    public static class MelonEnvironment
    {
        // The game's folder, which the host sets before it loads the mods.
        public static string GameRootDirectory = Directory.GetCurrentDirectory();
        public static string UserDataDirectory { get { return Path.Combine(GameRootDirectory, "UserData"); } }
    }
}
