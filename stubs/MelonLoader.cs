/*
 * Stand-in for MelonLoader, the mod loader that runs the mod inside the game. Only the members that
 * the mod and the example call: the mod base class, its logger, the MelonInfo attribute that
 * registers a mod, and the user data folder.
 */
using System;
using System.Reflection;

namespace MelonLoader
{
    /// <summary>
    /// Names the mod type of an assembly, which the loader creates. The version and author are not kept.
    /// </summary>
    [AttributeUsage(AttributeTargets.Assembly)]
    public class MelonInfoAttribute : Attribute
    {
        public Type SystemType { get; }
        public string Name { get; }

        public MelonInfoAttribute(Type type, string name, string version, string author)
        {
            SystemType = type;
            Name = name;
        }
    }

    public abstract class MelonMod
    {
        public MelonLogger.Instance LoggerInstance { get; }

        protected MelonMod()
        {
            MelonInfoAttribute info = GetType().Assembly.GetCustomAttribute<MelonInfoAttribute>();
            LoggerInstance = new MelonLogger.Instance(info?.Name ?? GetType().Name);
        }

        public virtual void OnInitializeMelon() { }
        public virtual void OnLateInitializeMelon() { }
        public virtual void OnUpdate() { }
    }

    public static class MelonLogger
    {
        // Prints each line to the console, naming the mod.
        public class Instance
        {
            private readonly string _name;

            public Instance(string name) { _name = name; }

            public void Msg(string text) { Console.WriteLine("[" + _name + "] " + text); }
            public void Warning(string text) { Console.WriteLine("[" + _name + "] [Warning] " + text); }
            public void Error(string text) { Console.WriteLine("[" + _name + "] [Error] " + text); }
        }
    }
}

namespace MelonLoader.Utils
{
    public static class MelonEnvironment
    {
        // The loader keeps UserData beside the game; the host sets it.
        public static string UserDataDirectory { get; set; }
    }
}
