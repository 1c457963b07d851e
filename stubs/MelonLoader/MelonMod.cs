// Stand-in for MelonLoader (not the real mod loader): the mod base class, its loader attributes and the user-data folder.
using System;
using System.IO;
using System.Reflection;

namespace MelonLoader
{
    /// <summary>A mod; the host creates it from <see cref="MelonInfoAttribute"/> and calls the callbacks.</summary>
    public abstract class MelonMod
    {
        MelonLogger.Instance? _logger;

        /// <summary>Named after the assembly's MelonInfo name (the type name when there is none).</summary>
        public MelonLogger.Instance LoggerInstance => _logger ??= new MelonLogger.Instance(
            GetType().Assembly.GetCustomAttribute<MelonInfoAttribute>()?.Name ?? GetType().Name);

        public virtual void OnInitializeMelon() { }
        public virtual void OnUpdate() { }
        public virtual void OnFixedUpdate() { }
        public virtual void OnLateUpdate() { }
        public virtual void OnApplicationQuit() { }
        public virtual void OnDeinitializeMelon() { }
    }

    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class MelonInfoAttribute : Attribute
    {
        public MelonInfoAttribute(Type type, string name, string version, string author, string? downloadLink = null)
        {
            SystemType = type;
            Name = name;
            Version = version;
        }

        public Type SystemType { get; }
        public string Name { get; }
        public string Version { get; }
    }

    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class MelonGameAttribute : Attribute
    {
        public MelonGameAttribute(string? developer = null, string? name = null) { }
    }
}

namespace MelonLoader.Utils
{
    public static class MelonEnvironment
    {
        /// <summary>The loader's UserData folder; the host sets it (default ./UserData).</summary>
        public static string UserDataDirectory { get; set; } = Path.Combine(Environment.CurrentDirectory, "UserData");
    }
}
