// Stand-in for the game: Verse's defs, things, pawns, containers and map, doing plain real work.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using RimWorld.Planet;
using UnityEngine;
using Verse.AI;

namespace Verse
{
    [AttributeUsage(AttributeTargets.Class)]
    public class StaticConstructorOnStartup : Attribute { }

    public interface IExposable { void ExposeData(); }

    public class Def
    {
        public string defName;
        public string label;
        public string description;
    }

    public enum ThingCategory { Item, Pawn, Building }

    public class IngestibleProperties { public float nutrition; }
    public class GraphicData { public string texPath; public string graphicClass; }
    public class ApparelProperties { public List<string> bodyPartGroups; public List<string> layers; }

    public class ThingDef : Def
    {
        public Type thingClass = typeof(ThingWithComps);
        public ThingCategory category = ThingCategory.Item;
        public bool useHitPoints = true;
        public int stackLimit = 1;
        public string equipmentType;
        public IngestibleProperties ingestible;
        public ApparelProperties apparel;
        public GraphicData graphicData;
        public Dictionary<string, float> statBases = new Dictionary<string, float>();
        public List<CompProperties> comps = new List<CompProperties>();
        public bool IsApparel => apparel != null;
        public bool IsWeapon => equipmentType == "Primary";
        public bool IsIngestible => ingestible != null;
        public bool EverStorable(bool willMinifyIfPossible) => category == ThingCategory.Item;
    }
    public class HediffDef : Def { }
    public class JobDef : Def
    {
        public Type driverClass;
        public string reportString;
    }
    public class SoundDef : Def { }
    public class MessageTypeDef : Def { }

    public static class DefDatabase<T> where T : Def
    {
        private static readonly Dictionary<string, T> defs = new Dictionary<string, T>();
        public static IEnumerable<T> AllDefs => defs.Values;
        public static T Add(T def) { defs[def.defName] = def; return def; }
        public static T GetNamed(string defName)
        {
            T def = GetNamedSilentFail(defName);
            if (def == null) Log.Error("Failed to find " + typeof(T).Name + " named " + defName);
            return def;
        }
        public static T GetNamedSilentFail(string defName) => defName != null && defs.TryGetValue(defName, out T def) ? def : null;
    }

    public static class Log
    {
        public static readonly List<string> errors = new List<string>();
        /// <summary>
        /// Errors go to a list and to standard error rather than to the game's log window.
        /// </summary>
        public static void Error(string text) { errors.Add(text); Console.Error.WriteLine(text); }
    }

    public class Thing
    {
        private static int nextID = 1;
        public ThingDef def;
        public int thingIDNumber = nextID++;
        public int stackCount = 1;
        public bool Destroyed;
        public bool Spawned;
        public IntVec3 Position;
        public Map Map;
        public ThingDef Stuff;
        public int HitPoints { get; set; }
        public int MaxHitPoints = 100;
        public ThingOwner holdingOwner;
        public string ThingID => def.defName + thingIDNumber;
        public virtual string Label => stackCount > 1 ? def.label + " x" + stackCount : def.label;
        public virtual string LabelCap => string.IsNullOrEmpty(Label) ? Label : char.ToUpper(Label[0]) + Label.Substring(1);

        /// <summary>The map this thing is on, or that of the pawn holding it.</summary>
        public Map MapHeld => Spawned ? Map : holdingOwner?.OwnerPawn?.MapHeld;
        public IntVec3 PositionHeld => Spawned ? Position : holdingOwner?.OwnerPawn?.PositionHeld ?? IntVec3.Invalid;

        public virtual void PostMake() { HitPoints = MaxHitPoints; }

        public virtual void SpawnSetup(Map map)
        {
            Map = map;
            Spawned = true;
            map.listerThings.AllThings.Add(this);
        }

        public virtual Thing SplitOff(int count)
        {
            if (count >= stackCount)
            {
                if (Spawned) DeSpawn(DestroyMode.Vanish);
                holdingOwner?.Remove(this);
                return this;
            }
            Thing piece = ThingMaker.MakeThing(def, Stuff);
            piece.stackCount = count;
            piece.HitPoints = HitPoints;
            stackCount -= count;
            return piece;
        }

        public virtual void DeSpawn(DestroyMode mode)
        {
            Map.listerThings.AllThings.Remove(this);
            Map.reservations.Remove(this);
            Spawned = false;
            Map = null;
        }

        public virtual void Destroy(DestroyMode mode = DestroyMode.Vanish)
        {
            if (Destroyed) return;
            Map map = MapHeld;
            if (Spawned) DeSpawn(mode);
            Destroyed = true;
            // The comps hear of it while the thing is still held (a worn bag still worn); then it leaves its holder.
            PostDestroy(mode, map);
            holdingOwner?.Remove(this);
        }

        protected virtual void PostDestroy(DestroyMode mode, Map previousMap) { }

        public virtual IEnumerable<FloatMenuOption> GetFloatMenuOptions(Pawn selPawn) { yield break; }

        public override string ToString() => ThingID;
    }

    public class ThingWithComps : Thing
    {
        public List<ThingComp> comps = new List<ThingComp>();

        public void InitializeComps()
        {
            foreach (CompProperties props in def.comps)
            {
                var comp = (ThingComp)Activator.CreateInstance(props.compClass);
                comp.parent = this;
                comp.props = props;
                comps.Add(comp);
            }
        }

        public T GetComp<T>() where T : ThingComp => comps.OfType<T>().FirstOrDefault();

        protected override void PostDestroy(DestroyMode mode, Map previousMap)
        {
            foreach (ThingComp comp in comps.ToList()) comp.PostDestroy(mode, previousMap);
        }

        public override IEnumerable<FloatMenuOption> GetFloatMenuOptions(Pawn selPawn)
        {
            foreach (ThingComp comp in comps)
                foreach (FloatMenuOption option in comp.CompFloatMenuOptions(selPawn))
                    yield return option;
        }
    }

    public static class ThingCompUtility
    {
        public static T TryGetComp<T>(this Thing thing) where T : ThingComp => (thing as ThingWithComps)?.GetComp<T>();
    }

    public class ThingComp
    {
        public ThingWithComps parent;
        public CompProperties props;
        public virtual void Notify_Equipped(Pawn pawn) { }
        public virtual void Notify_Unequipped(Pawn pawn) { }
        public virtual void PostDestroy(DestroyMode mode, Map previousMap) { }
        public virtual void CompTickRare() { }
        public virtual IEnumerable<FloatMenuOption> CompFloatMenuOptions(Pawn selPawn) { yield break; }
    }

    public class CompProperties
    {
        public Type compClass = typeof(ThingComp);
    }

    public enum DestroyMode { Vanish, KillFinalize }

    public class Pawn : ThingWithComps
    {
        public Pawn_ApparelTracker apparel;
        public Pawn_InventoryTracker inventory;
        public Pawn_EquipmentTracker equipment;
        public Pawn_HealthTracker health;
        public Pawn_JobTracker jobs;
        public bool IsColonistPlayerControlled;

        public override void PostMake()
        {
            base.PostMake();
            apparel = new Pawn_ApparelTracker(this);
            inventory = new Pawn_InventoryTracker(this);
            equipment = new Pawn_EquipmentTracker(this);
            health = new Pawn_HealthTracker();
            jobs = new Pawn_JobTracker(this);
        }
    }

    public class Pawn_InventoryTracker
    {
        public Pawn pawn;
        public ThingOwner<Thing> innerContainer;
        public Pawn_InventoryTracker(Pawn pawn) { this.pawn = pawn; innerContainer = new ThingOwner<Thing>(pawn); }
    }

    public class Pawn_EquipmentTracker
    {
        public Pawn pawn;
        public ThingOwner<ThingWithComps> equipment;
        public Pawn_EquipmentTracker(Pawn pawn) { this.pawn = pawn; equipment = new ThingOwner<ThingWithComps>(this); }
        public List<ThingWithComps> AllEquipmentListForReading => equipment.ToList();
        /// <summary>
        /// The first piece of equipment counts as the primary here, while the game returns only
        /// equipment whose def is of the Primary equipment type.
        /// </summary>
        public ThingWithComps Primary => AllEquipmentListForReading.FirstOrDefault();

        public void Remove(ThingWithComps eq) { equipment.Remove(eq); }

        public void Notify_EquipmentRemoved(ThingWithComps eq)
        {
            foreach (ThingComp comp in eq.comps) comp.Notify_Unequipped(pawn);
        }

        public void AddEquipment(ThingWithComps newEq)
        {
            if (newEq.Spawned) newEq.DeSpawn(DestroyMode.Vanish);
            newEq.holdingOwner?.Remove(newEq);
            equipment.TryAdd(newEq, false);
            foreach (ThingComp comp in newEq.comps) comp.Notify_Equipped(pawn);
        }
    }

    public class Pawn_HealthTracker
    {
        public HediffSet hediffSet = new HediffSet();
        public Hediff AddHediff(HediffDef def)
        {
            var hediff = new Hediff { def = def };
            hediffSet.hediffs.Add(hediff);
            return hediff;
        }
        public void RemoveHediff(Hediff hediff) { hediffSet.hediffs.Remove(hediff); }
    }

    public class HediffSet
    {
        public List<Hediff> hediffs = new List<Hediff>();
        public bool HasHediff(HediffDef def) => GetFirstHediffOfDef(def) != null;
        public Hediff GetFirstHediffOfDef(HediffDef def) => hediffs.FirstOrDefault(h => h.def == def);
    }

    public class Hediff { public HediffDef def; }

    /// <summary>Holds things for an owner (a pawn's inventory); a thing sits in one holder at a time.</summary>
    public class ThingOwner
    {
        protected readonly List<Thing> things = new List<Thing>();
        public object Owner;
        public int maxStacks = 99999;
        public int Count => things.Count;

        public bool TryAdd(Thing item, bool canMergeWithExistingStacks = true)
        {
            if (item == null || item.Destroyed || item.Spawned || item.holdingOwner != null) return false;
            // The whole stack must fit under stackLimit or the item becomes a new stack, while the
            // game first fills the existing stack and adds only the rest. Any thing with
            // CompQuality is never merged here, while the game merges things of equal quality.
            if (canMergeWithExistingStacks)
                foreach (Thing t in things)
                    if (t.def == item.def && t.Stuff == item.Stuff && t.stackCount + item.stackCount <= t.def.stackLimit && t.TryGetComp<CompQuality>() == null)
                    {
                        t.stackCount += item.stackCount;
                        item.Destroyed = true;
                        return true;
                    }
            if (things.Count >= maxStacks) return false;
            things.Add(item);
            item.holdingOwner = this;
            return true;
        }

        /// <summary>The pawn whose inventory, apparel or equipment this is.</summary>
        public Pawn OwnerPawn => Owner as Pawn ?? (Owner as Pawn_ApparelTracker)?.pawn ?? (Owner as Pawn_EquipmentTracker)?.pawn;

        /// <summary>Taking a thing out of a pawn's apparel or equipment takes it off the pawn.</summary>
        public bool Remove(Thing item)
        {
            if (!things.Remove(item)) return false;
            item.holdingOwner = null;
            (Owner as Pawn_ApparelTracker)?.Notify_ApparelRemoved((Apparel)item);
            (Owner as Pawn_EquipmentTracker)?.Notify_EquipmentRemoved((ThingWithComps)item);
            return true;
        }

        public bool Contains(Thing item) => things.Contains(item);
    }

    public class ThingOwner<T> : ThingOwner, IEnumerable<T> where T : Thing
    {
        public ThingOwner(object owner) { Owner = owner; }
        public IEnumerator<T> GetEnumerator() => things.Cast<T>().ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public struct IntVec3
    {
        public int x;
        public int y;
        public int z;
        public IntVec3(int x, int y, int z) { this.x = x; this.y = y; this.z = z; }
        public static IntVec3 Invalid => new IntVec3(-1000, -1000, -1000);
        public bool IsValid => y >= 0;
        public bool InBounds(Map map) => x >= 0 && z >= 0 && x < map.Size.x && z < map.Size.z;
        public static bool operator ==(IntVec3 a, IntVec3 b) => a.x == b.x && a.y == b.y && a.z == b.z;
        public static bool operator !=(IntVec3 a, IntVec3 b) => !(a == b);
        public override bool Equals(object o) => o is IntVec3 v && v == this;
        public override int GetHashCode() => (x * 397) ^ z;
        public override string ToString() => "(" + x + ", " + y + ", " + z + ")";
    }

    public class ListerThings { public List<Thing> AllThings = new List<Thing>(); }

    public class Map
    {
        public IntVec3 Size = new IntVec3(100, 1, 100);
        public float temperature = 21f;
        public ListerThings listerThings = new ListerThings();
        public MapPawns mapPawns;
        internal readonly Dictionary<Thing, Pawn> reservations = new Dictionary<Thing, Pawn>();
        public Map() { mapPawns = new MapPawns(this); }
        public IEnumerable<Thing> ThingsAt(IntVec3 c) => listerThings.AllThings.Where(t => t.Position == c).ToList();
    }

    public class MapPawns
    {
        private readonly Map map;
        public MapPawns(Map map) { this.map = map; }
        public IReadOnlyList<Pawn> AllPawnsSpawned => map.listerThings.AllThings.OfType<Pawn>().ToList();
    }

    public enum ThingPlaceMode { Direct, Near }

    public static class GenSpawn
    {
        public static Thing Spawn(Thing thing, IntVec3 loc, Map map)
        {
            thing.holdingOwner?.Remove(thing);
            thing.Position = loc;
            thing.SpawnSetup(map);
            return thing;
        }
    }

    public static class GenPlace
    {
        /// <summary>Near: the closest in-bounds cell holding no item, searched ring by ring out to 10 cells.</summary>
        public static bool TryPlaceThing(Thing thing, IntVec3 center, Map map, ThingPlaceMode mode)
        {
            if (thing == null || thing.Destroyed || map == null || !center.IsValid) return false;
            for (int r = 0; r <= (mode == ThingPlaceMode.Near ? 10 : 0); r++)
                for (int dx = -r; dx <= r; dx++)
                    for (int dz = -r; dz <= r; dz++)
                    {
                        if (Math.Max(Math.Abs(dx), Math.Abs(dz)) != r) continue;
                        var c = new IntVec3(center.x + dx, 0, center.z + dz);
                        // A cell holding any item is skipped, and the thing is never merged onto
                        // an existing stack there, while the game's Near placement can absorb it
                        // into a matching stack.
                        if (!c.InBounds(map) || map.ThingsAt(c).Any(t => t.def.category == ThingCategory.Item)) continue;
                        if (thing.Spawned) thing.DeSpawn(DestroyMode.Vanish);
                        GenSpawn.Spawn(thing, c, map);
                        return true;
                    }
            return false;
        }
    }

    public static class ThingMaker
    {
        public static Thing MakeThing(ThingDef def, ThingDef stuff = null)
        {
            var thing = (Thing)Activator.CreateInstance(def.thingClass);
            thing.def = def;
            thing.Stuff = stuff;
            if (thing is ThingWithComps twc) twc.InitializeComps();
            thing.PostMake();
            return thing;
        }
    }

    public struct LocalTargetInfo
    {
        public Thing Thing;
        public static implicit operator LocalTargetInfo(Thing t) => new LocalTargetInfo { Thing = t };
    }

    public static class GenCollection
    {
        public static TValue TryGetValue<TKey, TValue>(this IDictionary<TKey, TValue> dict, TKey key, TValue fallback)
            => dict.TryGetValue(key, out TValue value) ? value : fallback;
        public static bool Any<T>(this List<T> list, Predicate<T> predicate) => list.Exists(predicate);
    }

    public static class Current
    {
        public static Game Game;
    }

    public static class Find
    {
        public static World World => Current.Game?.World;
        public static Selector Selector => Current.Game?.selector;
        public static WindowStack WindowStack = new WindowStack();
        public static List<Map> Maps => Current.Game?.Maps;
        /// <summary>
        /// The first map counts as the current one here, while the game returns the map the player
        /// is viewing.
        /// </summary>
        public static Map CurrentMap => Current.Game?.Maps.FirstOrDefault();
    }

    public static class Messages
    {
        /// <summary>Every message shown, oldest first, as "type: text".</summary>
        public static readonly List<string> history = new List<string>();
        public static void Message(string text, MessageTypeDef def, bool historical) { history.Add(def?.defName + ": " + text); }
    }
}

namespace Verse.Sound
{
    public static class SoundStarter
    {
        /// <summary>There is no audio device; a played sound is only recorded.</summary>
        public static readonly List<string> played = new List<string>();
        public static void PlayOneShotOnCamera(this SoundDef soundDef) { played.Add(soundDef?.defName); }
    }
}

namespace Verse
{
    public static class PawnGenerator
    {
        /// <summary>A human with empty trackers; the game's own Human def is made on first use.</summary>
        public static Pawn GeneratePawn(bool colonist)
        {
            ThingDef human = DefDatabase<ThingDef>.GetNamedSilentFail("Human")
                ?? DefDatabase<ThingDef>.Add(new ThingDef { defName = "Human", label = "colonist", thingClass = typeof(Pawn), category = ThingCategory.Pawn, statBases = { ["Mass"] = 60f } });
            var pawn = (Pawn)ThingMaker.MakeThing(human);
            pawn.IsColonistPlayerControlled = colonist;
            return pawn;
        }
    }
}
