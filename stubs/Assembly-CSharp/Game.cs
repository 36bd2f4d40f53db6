// Stand-in for the game: a game with its world, maps and components, the mod loader, the
// per-frame root and the translation table.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Xml.Linq;
using RimWorld;
using RimWorld.Planet;
using UnityEngine;
using Verse;

namespace Verse
{
    public class Game
    {
        public World World;
        public List<Map> Maps = new List<Map>();
        public Selector selector = new Selector();
        public List<GameComponent> components = new List<GameComponent>();

        /// <summary>Starts a new game as the game does: a world with its components, every GameComponent, one map.</summary>
        public static Game StartNewGame()
        {
            var game = new Game();
            Current.Game = game;
            game.World = new World();
            game.World.ConstructComponents();
            foreach (Type t in GenTypes.AllSubclassesNonAbstract(typeof(GameComponent)))
                game.components.Add((GameComponent)Activator.CreateInstance(t, game));
            game.Maps.Add(new Map());
            return game;
        }

        public T GetComponent<T>() where T : GameComponent => components.OfType<T>().FirstOrDefault();

        public void UpdatePlay()
        {
            foreach (GameComponent c in components) c.GameComponentUpdate();
        }
    }

    public abstract class GameComponent
    {
        public virtual void GameComponentUpdate() { }
    }

    public static class GenTypes
    {
        public static readonly List<Assembly> assemblies = new List<Assembly> { typeof(Game).Assembly };

        public static IEnumerable<Type> AllTypes => assemblies.SelectMany(a => a.GetTypes());

        public static IEnumerable<Type> AllSubclassesNonAbstract(Type baseType)
            => AllTypes.Where(t => baseType.IsAssignableFrom(t) && t != baseType && !t.IsAbstract && !t.IsInterface);

        /// <summary>Finds a type by full name, or by name in the game's namespaces.</summary>
        public static Type GetTypeInAnyAssembly(string name)
            => AllTypes.FirstOrDefault(t => t.FullName == name)
               ?? AllTypes.FirstOrDefault(t => t.Name == name && (t.Namespace == "Verse" || t.Namespace == "RimWorld" || t.Namespace == "Verse.AI"));
    }

    public class ModContentPack
    {
        public string RootDir;
        public string Name;
        public string PackageId;
        public List<Assembly> assemblies = new List<Assembly>();
    }

    /// <summary>Reads mod folders the way the game does: About, Assemblies, Defs, Keyed strings and Textures.</summary>
    public static class LoadedModManager
    {
        public static readonly List<ModContentPack> RunningMods = new List<ModContentPack>();

        public static ModContentPack LoadMod(string rootDir)
        {
            var mod = new ModContentPack { RootDir = rootDir };
            XElement about = XDocument.Load(Path.Combine(rootDir, "About", "About.xml")).Root;
            mod.Name = (string)about.Element("name");
            mod.PackageId = (string)about.Element("packageId");
            string asmDir = Path.Combine(rootDir, "Assemblies");
            if (Directory.Exists(asmDir))
                foreach (string file in Directory.GetFiles(asmDir, "*.dll"))
                    mod.assemblies.Add(LoadAssembly(file));
            GenTypes.assemblies.AddRange(mod.assemblies.Where(a => !GenTypes.assemblies.Contains(a)));
            LoadDefs(Path.Combine(rootDir, "Defs"));
            // Only the English Keyed folder is read here, while the game also reads the strings of
            // the active language.
            LanguageDatabase.LoadKeyed(Path.Combine(rootDir, "Languages", "English", "Keyed"));
            ContentFinder<Texture2D>.LoadFolder(Path.Combine(rootDir, "Textures"));
            RunningMods.Add(mod);
            return mod;
        }

        /// <summary>An assembly already loadable by name (one the host ships with) is taken as is, as the game skips duplicates.</summary>
        private static Assembly LoadAssembly(string file)
        {
            AssemblyName name = AssemblyName.GetAssemblyName(file);
            Assembly loaded = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name.Name);
            if (loaded != null) return loaded;
            try { return Assembly.Load(name); }
            catch (FileNotFoundException) { return Assembly.LoadFrom(file); }
        }

        private static void LoadDefs(string dir)
        {
            if (!Directory.Exists(dir)) return;
            foreach (string file in Directory.GetFiles(dir, "*.xml", SearchOption.AllDirectories))
                foreach (XElement el in XDocument.Load(file).Root.Elements())
                {
                    // Each element becomes a def from its own child fields only. ParentName and
                    // Abstract attributes are not read and no XML patches are applied here,
                    // whereas the game merges a def with its parent and keeps abstract defs out of
                    // the database.
                    Type type = GenTypes.GetTypeInAnyAssembly(el.Name.LocalName);
                    var def = (Def)DirectXmlToObject.ObjectFromXml(el, type);
                    typeof(DefDatabase<>).MakeGenericType(type).GetMethod("Add").Invoke(null, new object[] { def });
                }
        }

        /// <summary>Runs the static constructor of every [StaticConstructorOnStartup] class, as the game does once all mods are loaded.</summary>
        public static void CallAllStaticConstructors()
        {
            foreach (Type t in GenTypes.AllTypes.Where(t => t.IsDefined(typeof(StaticConstructorOnStartup), false)))
                RuntimeHelpers.RunClassConstructor(t.TypeHandle);
        }
    }

    /// <summary>Fills an object's fields from XML: values, enums, types, lists of li (with Class="...") and dictionaries.</summary>
    public static class DirectXmlToObject
    {
        public static object ObjectFromXml(XElement el, Type type)
        {
            string className = (string)el.Attribute("Class");
            if (className != null) type = GenTypes.GetTypeInAnyAssembly(className);
            if (type == typeof(string)) return el.Value;
            if (type == typeof(Type)) return GenTypes.GetTypeInAnyAssembly(el.Value.Trim());
            if (type.IsEnum) return Enum.Parse(type, el.Value.Trim());
            if (type.IsPrimitive) return Convert.ChangeType(el.Value.Trim(), type, System.Globalization.CultureInfo.InvariantCulture);
            object obj = Activator.CreateInstance(type);
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                Type item = type.GetGenericArguments()[0];
                foreach (XElement li in el.Elements("li")) ((System.Collections.IList)obj).Add(ObjectFromXml(li, item));
                return obj;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Dictionary<,>))
            {
                Type value = type.GetGenericArguments()[1];
                foreach (XElement child in el.Elements()) ((System.Collections.IDictionary)obj)[child.Name.LocalName] = ObjectFromXml(child, value);
                return obj;
            }
            foreach (XElement child in el.Elements())
            {
                FieldInfo field = type.GetField(child.Name.LocalName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (field == null) { Log.Error("XML error: " + type.Name + " has no field " + child.Name.LocalName); continue; }
                field.SetValue(obj, ObjectFromXml(child, field.FieldType));
            }
            return obj;
        }
    }

    public static class LanguageDatabase
    {
        public static readonly Dictionary<string, string> keyed = new Dictionary<string, string>();

        public static void LoadKeyed(string dir)
        {
            if (!Directory.Exists(dir)) return;
            foreach (string file in Directory.GetFiles(dir, "*.xml"))
                foreach (XElement el in XDocument.Load(file).Root.Elements())
                    keyed[el.Name.LocalName] = el.Value;
        }
    }

    public struct TaggedString
    {
        private readonly string text;
        public TaggedString(string text) { this.text = text; }
        public static implicit operator string(TaggedString taggedString) => taggedString.text;
        public static implicit operator TaggedString(string str) => new TaggedString(str);
        public static string operator +(TaggedString a, string b) => a.text + b;
        public override string ToString() => text;
    }

    public struct NamedArgument
    {
        public object arg;
        public static implicit operator NamedArgument(string value) => new NamedArgument { arg = value };
    }

    public static class Translator
    {
        /// <summary>The keyed string, or the key itself when it has none (as the game shows a missing key).</summary>
        public static TaggedString Translate(this string key) => LanguageDatabase.keyed.TryGetValue(key, out string s) ? s : key;
    }

    public static class TranslatorFormattedStringExtensions
    {
        public static TaggedString Translate(this string key, NamedArgument arg1) => string.Format(key.Translate(), arg1.arg);
    }

    public static class ContentFinder<T> where T : class
    {
        private static readonly Dictionary<string, T> content = new Dictionary<string, T>();

        /// <summary>Registers each PNG under its path below Textures/ without extension, with its pixel size read from the header.</summary>
        public static void LoadFolder(string dir)
        {
            if (!Directory.Exists(dir) || typeof(T) != typeof(Texture2D)) return;
            foreach (string file in Directory.GetFiles(dir, "*.png", SearchOption.AllDirectories))
            {
                byte[] head = new byte[24];
                using (FileStream s = File.OpenRead(file)) s.Read(head, 0, 24);
                int w = (head[16] << 24) | (head[17] << 16) | (head[18] << 8) | head[19];
                int h = (head[20] << 24) | (head[21] << 16) | (head[22] << 8) | head[23];
                string path = file.Substring(dir.Length + 1).Replace('\\', '/');
                path = path.Substring(0, path.Length - 4);
                // Only the pixel size is read from the file, so this Texture2D holds no image
                // data, unlike a texture the game loads, which carries the PNG's pixels.
                content[path] = (T)(object)new Texture2D(w, h) { name = path };
            }
        }

        public static T Get(string itemPath, bool reportFailure = true)
        {
            if (content.TryGetValue(itemPath, out T item)) return item;
            if (reportFailure) Log.Error("Could not load " + typeof(T).Name + " at " + itemPath);
            return null;
        }
    }

    /// <summary>The per-frame loop: Update (game components, windows) then one OnGUI pass per GUI event.</summary>
    public static class Root
    {
        public static void Update()
        {
            Time.time += Time.deltaTime;
            Current.Game?.UpdatePlay();
            Find.WindowStack.WindowsUpdate();
        }

        public static void OnGUI(Event e)
        {
            Event.current = e;
            if (e.type == EventType.Repaint) GUI.drawn.Clear();
            Find.WindowStack.WindowStackOnGUI();
        }

        /// <summary>One frame: update, then the given events, then a repaint.</summary>
        public static void Frame(params Event[] events)
        {
            Update();
            foreach (Event e in events) OnGUI(e);
            OnGUI(new Event { type = EventType.Repaint, mousePosition = UI.MousePositionOnUIInverted });
            Input.EndFrame();
        }
    }
}

namespace RimWorld.Planet
{
    public class World
    {
        public List<WorldComponent> components = new List<WorldComponent>();

        public void ConstructComponents()
        {
            foreach (Type t in GenTypes.AllSubclassesNonAbstract(typeof(WorldComponent)))
                components.Add((WorldComponent)Activator.CreateInstance(t, this));
        }

        public T GetComponent<T>() where T : WorldComponent => components.OfType<T>().FirstOrDefault();
    }

    public abstract class WorldComponent
    {
        public World world;
        public WorldComponent(World world) { this.world = world; }
        public virtual void ExposeData() { }
    }

    public class WorldObject { }
}
