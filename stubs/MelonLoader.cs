// Stand-in for MelonLoader: MelonMod and its info attributes, the logger, preferences kept in a plain
// "key = value" file, the registered melons, and coroutines that the host's frames run (MelonCoroutines.Tick).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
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
        /// <summary>
        /// This stub drops downloadLink, while MelonLoader's attribute keeps it as DownloadLink.
        /// </summary>
        public MelonInfoAttribute(Type type, string name, string version, string author, string downloadLink = null)
        { SystemType = type; Name = name; Version = version; Author = author; }
    }

    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class MelonGameAttribute : Attribute
    {
        public string Developer { get; }
        public string Name { get; }
        public MelonGameAttribute(string developer = null, string name = null) { Developer = developer; Name = name; }
    }

    public class MelonLogger
    {
        /// <summary>Stand-in only: every line logged, for the host to print or a test to read.</summary>
        public static readonly List<string> Lines = new List<string>();
        public static event Action<string> Written;
        public class Instance
        {
            private readonly string _name;
            public Instance(string name) { _name = name; }
            private void Write(string level, string s)
            {
                string line = level + "[" + _name + "] " + s;
                lock (Lines) Lines.Add(line);
                Written?.Invoke(line);
            }
            public void Msg(string s) => Write("", s);
            public void Msg(object o) => Write("", o?.ToString());
            public void Warning(string s) => Write("WARN ", s);
            public void Error(string s) => Write("ERROR ", s);
            public void Error(string s, Exception e) => Write("ERROR ", s + " " + e);
        }
    }

    public sealed class MelonAssembly
    {
        public Assembly Assembly { get; }
        public MelonAssembly(Assembly a) { Assembly = a; }
    }

    public sealed class MelonInfo
    {
        public string Name, Version, Author;
    }

    public abstract class MelonBase
    {
        public MelonInfo Info { get; internal set; }
        public MelonAssembly MelonAssembly { get; internal set; }
        public MelonLogger.Instance LoggerInstance { get; internal set; }
        public HarmonyLib.Harmony HarmonyInstance { get; internal set; }
    }

    public abstract class MelonTypeBase<T> : MelonBase where T : MelonTypeBase<T>
    {
        public static readonly List<T> RegisteredMelons = new List<T>();
    }

    public abstract class MelonMod : MelonTypeBase<MelonMod>
    {
        /// <summary>
        /// This stub sets Info, LoggerInstance and HarmonyInstance and joins RegisteredMelons
        /// inside the constructor. With no MelonInfo attribute it falls back to the type name and
        /// empty strings. In MelonLoader the loader sets these after construction.
        /// </summary>
        protected MelonMod()
        {
            var asm = GetType().Assembly;
            var info = asm.GetCustomAttribute<MelonInfoAttribute>();
            Info = new MelonInfo { Name = info?.Name ?? GetType().Name, Version = info?.Version ?? "", Author = info?.Author ?? "" };
            MelonAssembly = new MelonAssembly(asm);
            LoggerInstance = new MelonLogger.Instance(Info.Name);
            HarmonyInstance = new HarmonyLib.Harmony(asm.FullName);
            RegisteredMelons.Add(this);
        }
        public virtual void OnInitializeMelon() { }
        public virtual void OnSceneWasLoaded(int buildIndex, string sceneName) { }
        public virtual void OnSceneWasInitialized(int buildIndex, string sceneName) { }
        public virtual void OnSceneWasUnloaded(int buildIndex, string sceneName) { }
        public virtual void OnUpdate() { }
        public virtual void OnFixedUpdate() { }
        public virtual void OnLateUpdate() { }
        public virtual void OnDeinitializeMelon() { }
    }

    public static class MelonCoroutines
    {
        private sealed class Routine { public Stack<IEnumerator> Stack = new Stack<IEnumerator>(); public float WaitUntil; }
        private static readonly List<Routine> _running = new List<Routine>();
        public static object Start(IEnumerator e)
        {
            var r = new Routine(); r.Stack.Push(e);
            _running.Add(r);
            Step(r);
            return r;
        }
        public static void Stop(object token) { if (token is Routine r) _running.Remove(r); }
        /// <summary>Stand-in only: the host calls this once a frame, after Update, as the engine does.</summary>
        public static void Tick() { foreach (var r in _running.ToArray()) if (_running.Contains(r)) Step(r); }
        public static int Running => _running.Count;
        private static void Step(Routine r)
        {
            if (UnityEngine.Time.time < r.WaitUntil) return;
            while (r.Stack.Count > 0)
            {
                var top = r.Stack.Peek();
                if (!top.MoveNext()) { r.Stack.Pop(); continue; }
                switch (top.Current)
                {
                    case IEnumerator inner: r.Stack.Push(inner); continue;
                    case UnityEngine.WaitForSeconds w: r.WaitUntil = UnityEngine.Time.time + w.Seconds; return;
                    default: return;
                }
            }
            _running.Remove(r);
        }
    }

    public class MelonPreferences_Entry<T>
    {
        internal MelonPreferences_Category Category;
        public string Identifier { get; internal set; }
        public string DisplayName { get; internal set; }
        public string Description { get; internal set; }
        public T DefaultValue { get; internal set; }
        private T _value;
        public T Value { get => _value; set { _value = value; } }
        internal MelonPreferences_Entry(T value) { _value = value; }
    }

    public class MelonPreferences_Category
    {
        public string Identifier { get; }
        internal string File;
        internal readonly Dictionary<string, Func<string>> Writers = new Dictionary<string, Func<string>>();
        internal readonly Dictionary<string, string> Loaded = new Dictionary<string, string>();
        internal MelonPreferences_Category(string id) { Identifier = id; }
        public void SetFilePath(string path) => SetFilePath(path, true);
        public void SetFilePath(string path, bool autoload)
        {
            File = path;
            if (autoload) MelonPreferences.Read(this);
        }
        public MelonPreferences_Entry<T> CreateEntry<T>(string id, T defaultValue, string displayName = null, string description = null,
            bool isHidden = false, bool dontSaveDefault = false, object validator = null)
        {
            // This stub ignores isHidden, dontSaveDefault and validator, and a stored value that
            // does not convert is dropped silently. MelonLoader applies the validator and honours
            // dontSaveDefault.
            var e = new MelonPreferences_Entry<T>(defaultValue) { Category = this, Identifier = id, DisplayName = displayName, Description = description, DefaultValue = defaultValue };
            if (Loaded.TryGetValue(id, out var s))
            {
                try { e.Value = (T)Convert.ChangeType(s, typeof(T), CultureInfo.InvariantCulture); } catch (Exception) { }
            }
            Writers[id] = () => Convert.ToString(e.Value, CultureInfo.InvariantCulture);
            return e;
        }
        /// <summary>
        /// This stub ignores printmsg and logs nothing on save.
        /// </summary>
        public void SaveToFile(bool printmsg = true) => MelonPreferences.Write(this);
    }

    public static class MelonPreferences
    {
        private static readonly Dictionary<string, MelonPreferences_Category> _cats = new Dictionary<string, MelonPreferences_Category>();
        /// <summary>Stand-in only: where a category keeps its values unless SetFilePath points elsewhere.</summary>
        public static string DefaultFile = Path.Combine("UserData", "MelonPreferences.cfg");
        public static MelonPreferences_Category CreateCategory(string id, string displayName = null)
        {
            var c = new MelonPreferences_Category(id) { File = DefaultFile };
            _cats[id] = c;
            Read(c);
            return c;
        }
        public static MelonPreferences_Category GetCategory(string id) => _cats.TryGetValue(id, out var c) ? c : null;
        public static void Save() { foreach (var c in _cats.Values) Write(c); }

        // The file holds "[Category]" headers and "key = value" lines.
        internal static void Read(MelonPreferences_Category c)
        {
            c.Loaded.Clear();
            if (!System.IO.File.Exists(c.File)) return;
            string section = null;
            foreach (var raw in System.IO.File.ReadAllLines(c.File))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                int eq = line.IndexOf('=');
                // Lines split at the first '=' and lose surrounding double quotes, so a TOML array
                // or an escaped string reads back unlike MelonLoader, which parses the file as
                // TOML.
                if (section == c.Identifier && eq > 0) c.Loaded[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim().Trim('"');
            }
        }
        internal static void Write(MelonPreferences_Category c)
        {
            var others = new List<string>();
            if (System.IO.File.Exists(c.File))
            {
                string section = null;
                foreach (var raw in System.IO.File.ReadAllLines(c.File))
                {
                    string line = raw.Trim();
                    if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                    if (section != c.Identifier) others.Add(raw);
                }
            }
            others.Add("[" + c.Identifier + "]");
            others.AddRange(c.Writers.Select(w => w.Key + " = " + w.Value()));
            string dir = Path.GetDirectoryName(c.File);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            System.IO.File.WriteAllLines(c.File, others);
        }
    }
}
