// Stand-in for the game: saving and loading. A save is an XML file holding the maps' things (deep,
// pawns with their apparel, equipment and inventory) and the world's components, each written by
// its own ExposeData. Loading reads the things first, then runs every component's ExposeData in
// LoadingVars and again in ResolvingCrossRefs, when references are resolved by ThingID.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using RimWorld;
using RimWorld.Planet;
using UnityEngine;

namespace Verse
{
    public enum LoadSaveMode { Inactive, Saving, LoadingVars, ResolvingCrossRefs }
    public enum LookMode { Value, Deep }

    public static class Scribe
    {
        public static LoadSaveMode mode;
        internal static XElement curNode;
        private static readonly Dictionary<string, Thing> loadedThings = new Dictionary<string, Thing>();

        internal static XElement Child(string label) => curNode?.Element(label);

        internal static void Look(string label, Action expose)
        {
            XElement parent = curNode;
            if (mode == LoadSaveMode.Saving) { curNode = new XElement(label); parent.Add(curNode); }
            else curNode = parent?.Element(label);
            if (curNode != null || mode == LoadSaveMode.Saving) expose();
            curNode = parent;
        }

        internal static Thing ThingByID(string id) => id != null && loadedThings.TryGetValue(id, out Thing t) ? t : null;

        public static void SaveGame(Game game, string path)
        {
            mode = LoadSaveMode.Saving;
            var root = new XElement("savegame");
            curNode = root;
            var maps = new XElement("maps");
            root.Add(maps);
            foreach (Map map in game.Maps)
                maps.Add(new XElement("li", map.listerThings.AllThings.Select(t => WriteThing(t, "li"))));
            var comps = new XElement("worldComponents");
            root.Add(comps);
            foreach (WorldComponent c in game.World.components)
            {
                curNode = new XElement("li", new XAttribute("Class", c.GetType().FullName));
                comps.Add(curNode);
                c.ExposeData();
            }
            curNode = null;
            mode = LoadSaveMode.Inactive;
            root.Save(path);
        }

        /// <summary>Makes a new game from a save: components by reflection as for a new game, then the saved state.</summary>
        public static Game LoadGame(string path)
        {
            XElement root = XDocument.Load(path).Root;
            Game game = Game.StartNewGame();
            game.Maps.Clear();
            loadedThings.Clear();
            foreach (XElement mapEl in root.Element("maps").Elements("li"))
            {
                var map = new Map();
                game.Maps.Add(map);
                foreach (XElement t in mapEl.Elements("li")) GenSpawn.Spawn(ReadThing(t), ParseCell((string)t.Element("pos")), map);
            }
            foreach (LoadSaveMode pass in new[] { LoadSaveMode.LoadingVars, LoadSaveMode.ResolvingCrossRefs })
            {
                mode = pass;
                foreach (WorldComponent c in game.World.components)
                {
                    curNode = root.Element("worldComponents").Elements("li").FirstOrDefault(e => (string)e.Attribute("Class") == c.GetType().FullName);
                    if (curNode != null) c.ExposeData();
                }
            }
            curNode = null;
            mode = LoadSaveMode.Inactive;
            return game;
        }

        private static XElement WriteThing(Thing t, string label)
        {
            var el = new XElement(label, new XAttribute("Class", t.GetType().FullName),
                new XElement("def", t.def.defName), new XElement("id", t.thingIDNumber), new XElement("stackCount", t.stackCount),
                new XElement("health", t.HitPoints), new XElement("pos", t.Position.x + "," + t.Position.z));
            if (t.Stuff != null) el.Add(new XElement("stuff", t.Stuff.defName));
            if (t.TryGetComp<CompRottable>() is CompRottable rot) el.Add(new XElement("rotProg", rot.RotProgress.ToString(CultureInfo.InvariantCulture)));
            if (t.TryGetComp<CompQuality>() is CompQuality q) el.Add(new XElement("quality", q.Quality));
            if (t is Pawn p)
            {
                el.Add(new XElement("colonist", p.IsColonistPlayerControlled));
                el.Add(new XElement("apparel", p.apparel.WornApparel.Select(a => WriteThing(a, "li"))));
                el.Add(new XElement("equipment", p.equipment.AllEquipmentListForReading.Select(a => WriteThing(a, "li"))));
                el.Add(new XElement("inventory", p.inventory.innerContainer.Select(a => WriteThing(a, "li"))));
            }
            return el;
        }

        private static Thing ReadThing(XElement el)
        {
            ThingDef def = DefDatabase<ThingDef>.GetNamed((string)el.Element("def"));
            Thing t = ThingMaker.MakeThing(def, DefDatabase<ThingDef>.GetNamedSilentFail((string)el.Element("stuff")));
            t.thingIDNumber = (int)el.Element("id");
            t.stackCount = (int)el.Element("stackCount");
            t.HitPoints = (int)el.Element("health");
            if (t.TryGetComp<CompRottable>() is CompRottable rot) rot.RotProgress = (float)el.Element("rotProg");
            if (t.TryGetComp<CompQuality>() is CompQuality q) q.Quality = (QualityCategory)Enum.Parse(typeof(QualityCategory), (string)el.Element("quality"));
            if (t is Pawn p)
            {
                p.IsColonistPlayerControlled = (bool)el.Element("colonist");
                foreach (XElement a in el.Element("apparel").Elements()) p.apparel.wornApparel.TryAdd(ReadThing(a), false);
                foreach (XElement a in el.Element("equipment").Elements()) p.equipment.equipment.TryAdd(ReadThing(a), false);
                foreach (XElement a in el.Element("inventory").Elements()) p.inventory.innerContainer.TryAdd(ReadThing(a), false);
            }
            loadedThings[t.ThingID] = t;
            return t;
        }

        private static IntVec3 ParseCell(string s)
        {
            string[] p = s.Split(',');
            return new IntVec3(int.Parse(p[0]), 0, int.Parse(p[1]));
        }

        internal static string ToText(object value)
            => value is Vector2 v ? v.x.ToString(CultureInfo.InvariantCulture) + "," + v.y.ToString(CultureInfo.InvariantCulture)
             : Convert.ToString(value, CultureInfo.InvariantCulture);

        internal static object FromText(string text, Type type)
        {
            if (type == typeof(Vector2))
            {
                string[] p = text.Split(',');
                return new Vector2(float.Parse(p[0], CultureInfo.InvariantCulture), float.Parse(p[1], CultureInfo.InvariantCulture));
            }
            if (type == typeof(string)) return text;
            if (type.IsEnum) return Enum.Parse(type, text);
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }

    public static class Scribe_Values
    {
        /// <summary>Writes the value under label; loading reads it back, or the default when the key is missing.</summary>
        public static void Look<T>(ref T value, string label, T defaultValue = default)
        {
            if (Scribe.mode == LoadSaveMode.Saving)
            {
                // Here a value equal to defaultValue is still written, while the game's
                // Scribe_Values leaves such a value out unless forceSave is set.
                if (value != null) Scribe.curNode.Add(new XElement(label, Scribe.ToText(value)));
            }
            else if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                XElement el = Scribe.Child(label);
                value = el == null ? defaultValue : (T)Scribe.FromText(el.Value, typeof(T));
            }
        }
    }

    public static class Scribe_References
    {
        /// <summary>Writes the thing's ThingID; the reference is set when cross-references are resolved.</summary>
        public static void Look<T>(ref T refee, string label) where T : class
        {
            // Only things read from the save's maps can be resolved, including worn, equipped and
            // carried ones, and any other reference loads as null. The game resolves any
            // ILoadReferenceable it has loaded.
            if (Scribe.mode == LoadSaveMode.Saving)
            {
                if (refee is Thing t) Scribe.curNode.Add(new XElement(label, t.ThingID));
            }
            else if (Scribe.mode == LoadSaveMode.LoadingVars) refee = null;
            else if (Scribe.mode == LoadSaveMode.ResolvingCrossRefs) refee = Scribe.ThingByID((string)Scribe.Child(label)) as T;
        }
    }

    public static class Scribe_Collections
    {
        /// <summary>keys/li and values/li; Deep values run their own ExposeData inside their li. A missing key loads null.</summary>
        public static void Look<K, V>(ref Dictionary<K, V> dict, string label, LookMode keyLookMode, LookMode valueLookMode)
        {
            // keyLookMode is never read, so keys are always written and read as text, while the
            // game also accepts Deep and Reference keys.
            LoadSaveMode mode = Scribe.mode;
            if (mode == LoadSaveMode.LoadingVars) dict = Scribe.Child(label) == null ? null : new Dictionary<K, V>();
            if (dict == null) return;
            Dictionary<K, V> d = dict;
            Scribe.Look(label, () =>
            {
                if (mode == LoadSaveMode.Saving)
                {
                    Scribe.curNode.Add(new XElement("keys", d.Keys.Select(k => new XElement("li", Scribe.ToText(k)))));
                    var values = new XElement("values");
                    Scribe.curNode.Add(values);
                    foreach (V v in d.Values)
                    {
                        var li = new XElement("li");
                        values.Add(li);
                        if (valueLookMode == LookMode.Deep) { XElement parent = Scribe.curNode; Scribe.curNode = li; ((IExposable)v).ExposeData(); Scribe.curNode = parent; }
                        else li.Value = Scribe.ToText(v);
                    }
                    return;
                }
                List<XElement> keyEls = Scribe.Child("keys").Elements("li").ToList();
                List<XElement> valueEls = Scribe.Child("values").Elements("li").ToList();
                List<V> existing = d.Values.ToList();
                for (int i = 0; i < keyEls.Count; i++)
                {
                    XElement parent = Scribe.curNode;
                    if (mode == LoadSaveMode.LoadingVars)
                    {
                        V v;
                        if (valueLookMode == LookMode.Deep)
                        {
                            v = Activator.CreateInstance<V>();
                            Scribe.curNode = valueEls[i];
                            ((IExposable)v).ExposeData();
                        }
                        else v = (V)Scribe.FromText(valueEls[i].Value, typeof(V));
                        d[(K)Scribe.FromText(keyEls[i].Value, typeof(K))] = v;
                    }
                    else if (valueLookMode == LookMode.Deep && i < existing.Count)
                    {
                        Scribe.curNode = valueEls[i];
                        ((IExposable)existing[i]).ExposeData();
                    }
                    Scribe.curNode = parent;
                }
            });
        }
    }
}
