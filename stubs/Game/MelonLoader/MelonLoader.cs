// Stands in for MelonLoader, the game's mod loader: the mod base types with their overrides, the log, and the assembly attributes.
using System;
using System.Collections.Generic;

namespace MelonLoader
{
    /// <summary>What every loaded mod is; the loader calls these as the game starts and stops.</summary>
    public abstract class MelonBase
    {
        public virtual void OnInitializeMelon() { }

        public virtual void OnDeinitializeMelon() { }
    }

    /// <summary>A mod; the loader calls its updates once a frame and once a physics step.</summary>
    public abstract class MelonMod : MelonBase
    {
        public virtual void OnUpdate() { }

        public virtual void OnFixedUpdate() { }
    }

    /// <summary>The loader's log: every line goes to the console and is kept, so a host can show what a mod said.</summary>
    public static class MelonLogger
    {
        private static readonly List<string> lines = new List<string>();

        /// <summary>Raised with each line as it is written ("[Msg] ...", "[Warning] ...", "[Error] ...").</summary>
        public static event Action<string> Logged;

        /// <summary>A copy of every line written so far.</summary>
        public static List<string> Lines { get { lock (lines) return new List<string>(lines); } }

        public static void Msg(string txt) => Write("Msg", txt, ConsoleColor.Gray);

        public static void Warning(string txt) => Write("Warning", txt, ConsoleColor.Yellow);

        public static void Error(string txt) => Write("Error", txt, ConsoleColor.Red);

        private static void Write(string level, string txt, ConsoleColor color)
        {
            string line = "[" + level + "] " + txt;
            lock (lines)
            {
                lines.Add(line);
                ConsoleColor was = Console.ForegroundColor;
                Console.ForegroundColor = color;
                Console.WriteLine(line);
                Console.ForegroundColor = was;
            }
            Logged?.Invoke(line);
        }
    }

    /// <summary>Names a mod assembly's mod type, name, version and author for the loader.</summary>
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class MelonInfoAttribute : Attribute
    {
        public MelonInfoAttribute(Type type, string name, string version, string author, string downloadLink = null)
        {
            SystemType = type; Name = name; Version = version;
        }

        public Type SystemType { get; }
        public string Name { get; }
        public string Version { get; }
    }

    /// <summary>Names the game a mod assembly is for.</summary>
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class MelonGameAttribute : Attribute
    {
        public MelonGameAttribute(string developer = null, string name = null) { Developer = developer; Name = name; }

        public string Developer { get; }
        public string Name { get; }
    }

    /// <summary>Names assemblies a mod assembly needs loaded beside it.</summary>
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class MelonAdditionalDependenciesAttribute : Attribute
    {
        public MelonAdditionalDependenciesAttribute(params string[] assemblyNames) { AssemblyNames = assemblyNames; }

        public string[] AssemblyNames { get; }
    }
}
