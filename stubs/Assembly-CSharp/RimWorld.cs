// Stand-in for the game: the RimWorld types the mod uses (apparel, stats, rot, quality, float
// menus) and the game methods that the mod patches, each doing its plain real work.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using Verse;
using Verse.AI;

namespace RimWorld
{
    public class Apparel : ThingWithComps { }

    /// <summary>Worn apparel sits in a ThingOwner of the tracker; taking it out of that holder, by any path, takes it off.</summary>
    public class Pawn_ApparelTracker
    {
        public Pawn pawn;
        public ThingOwner<Apparel> wornApparel;
        public List<Apparel> WornApparel => wornApparel.ToList();
        public Pawn_ApparelTracker(Pawn pawn) { this.pawn = pawn; wornApparel = new ThingOwner<Apparel>(this); }

        public void Remove(Apparel ap) { wornApparel.Remove(ap); }

        public void Notify_ApparelRemoved(Apparel ap)
        {
            foreach (ThingComp comp in ap.comps.ToList()) comp.Notify_Unequipped(pawn);
        }

        public void Wear(Apparel newApparel, bool dropReplacedApparel = true)
        {
            // dropReplacedApparel is never read and nothing already worn is taken off here,
            // whereas the game's Wear removes worn apparel that conflicts with the new piece and
            // drops it when that flag is true.
            if (newApparel.Spawned) newApparel.DeSpawn(DestroyMode.Vanish);
            newApparel.holdingOwner?.Remove(newApparel);
            wornApparel.TryAdd(newApparel, false);
            foreach (ThingComp comp in newApparel.comps.ToList()) comp.Notify_Equipped(pawn);
        }
    }

    public class Selector
    {
        public readonly List<object> SelectedObjects = new List<object>();
        public Thing SingleSelectedThing => SelectedObjects.Count == 1 ? SelectedObjects[0] as Thing : null;
        public void Select(object obj) { SelectedObjects.Add(obj); }
        public void ClearSelection() { SelectedObjects.Clear(); }
    }

    public class StatDef : Def { }

    public static class StatExtension
    {
        /// <summary>
        /// Only the def's statBases entry is read, with 0 when it has none. The game's GetStatValue
        /// goes through the stat's worker, which applies stuff, quality and other factors and falls
        /// back to the stat's default base value.
        /// </summary>
        public static float GetStatValue(this Thing thing, StatDef stat)
            => thing.def.statBases != null && thing.def.statBases.TryGetValue(stat.defName, out float v) ? v : 0f;
    }

    public static class StatDefOf { public static StatDef Mass = DefDatabase<StatDef>.Add(new StatDef { defName = "Mass" }); }

    public static class MessageTypeDefOf
    {
        public static MessageTypeDef RejectInput = DefDatabase<MessageTypeDef>.Add(new MessageTypeDef { defName = "RejectInput" });
        public static MessageTypeDef TaskCompletion = DefDatabase<MessageTypeDef>.Add(new MessageTypeDef { defName = "TaskCompletion" });
        public static MessageTypeDef NeutralEvent = DefDatabase<MessageTypeDef>.Add(new MessageTypeDef { defName = "NeutralEvent" });
    }

    public static class JobDefOf { public static JobDef Ingest = DefDatabase<JobDef>.Add(new JobDef { defName = "Ingest", reportString = "eating TargetA." }); }

    public static class SoundDefOf
    {
        public static SoundDef FloatMenu_Open = DefDatabase<SoundDef>.Add(new SoundDef { defName = "FloatMenu_Open" });
        public static SoundDef FloatMenu_Cancel = DefDatabase<SoundDef>.Add(new SoundDef { defName = "FloatMenu_Cancel" });
    }

    public class CompProperties_Rottable : CompProperties
    {
        public float daysToRotStart = 2f;
        public CompProperties_Rottable() { compClass = typeof(CompRottable); }
        public int TicksToRotStart => (int)(daysToRotStart * 60000f);
    }

    public class CompRottable : ThingComp
    {
        public const int TickRareInterval = 250;
        public float RotProgress { get; set; }
        public CompProperties_Rottable PropsRot => (CompProperties_Rottable)props;

        private float RotRate => GenTemperature.RotRateAtTemperature(GenTemperature.GetTemperatureForCell(parent.PositionHeld, parent.MapHeld));

        public int TicksUntilRotAtCurrentTemp
        {
            get
            {
                float left = PropsRot.TicksToRotStart - RotProgress;
                if (left <= 0f) return 0;
                float rate = RotRate;
                return rate <= 0f ? int.MaxValue : (int)(left / rate);
            }
        }

        /// <summary>Adds 250 ticks of rot at the temperature where the thing is (or is held).</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void CompTickRare()
        {
            RotProgress += TickRareInterval * RotRate;
        }
    }

    public enum QualityCategory { Awful, Poor, Normal, Good, Excellent, Masterwork, Legendary }
    public enum ArtGenerationContext { Outsider, Colony }

    public class CompQuality : ThingComp
    {
        public QualityCategory Quality = QualityCategory.Normal;
        /// <summary>
        /// The source argument is ignored here, while in the game a given source also starts the
        /// art of a thing that has a CompArt.
        /// </summary>
        public void SetQuality(QualityCategory q, ArtGenerationContext? source) { Quality = q; }
    }

    public static class GenTemperature
    {
        public static float GetTemperatureForCell(IntVec3 c, Map map) => map?.temperature ?? 21f;

        /// <summary>No rot at or below 0 C, full rate from 10 C, linear between.</summary>
        public static float RotRateAtTemperature(float temperature) => Mathf.Clamp01(temperature / 10f);
    }

    public class FloatMenuContext
    {
        public Pawn FirstSelectedPawn;
        public IntVec3 ClickedCell;
    }

    public abstract class FloatMenuOptionProvider
    {
        protected abstract bool Drafted { get; }
        protected abstract bool Undrafted { get; }
        protected abstract bool Multiselect { get; }
        public virtual bool SelectedPawnValid(Pawn pawn, FloatMenuContext context) => true;
        public virtual bool TargetPawnValid(Pawn pawn, FloatMenuContext context) => true;
        public virtual IEnumerable<FloatMenuOption> GetOptionsFor(Thing clickedThing, FloatMenuContext context) { yield break; }
        public virtual IEnumerable<FloatMenuOption> GetOptionsFor(Pawn clickedPawn, FloatMenuContext context) { yield break; }

        /// <summary>Pawns here are never drafted; a provider that skips undrafted pawns or multiselect is left out.</summary>
        internal bool Applies(int selectedCount) => Undrafted && (selectedCount == 1 || Multiselect);
    }

    /// <summary>Builds the right-click menu on a map cell from every FloatMenuOptionProvider subclass.</summary>
    public static class FloatMenuMakerMap
    {
        private static List<FloatMenuOptionProvider> providers;

        public static List<FloatMenuOption> GetOptions(Pawn pawn, IntVec3 cell)
        {
            if (providers == null)
                providers = GenTypes.AllSubclassesNonAbstract(typeof(FloatMenuOptionProvider)).Select(t => (FloatMenuOptionProvider)Activator.CreateInstance(t)).ToList();
            var context = new FloatMenuContext { FirstSelectedPawn = pawn, ClickedCell = cell };
            var options = new List<FloatMenuOption>();
            foreach (FloatMenuOptionProvider provider in providers)
            {
                if (!provider.Applies(Find.Selector.SelectedObjects.Count) || !provider.SelectedPawnValid(pawn, context)) continue;
                foreach (Thing t in pawn.Map.ThingsAt(cell))
                {
                    if (t is Pawn target)
                    {
                        if (provider.TargetPawnValid(target, context)) options.AddRange(provider.GetOptionsFor(target, context));
                    }
                    else options.AddRange(provider.GetOptionsFor(t, context));
                }
            }
            return options;
        }

        /// <summary>A right click on a cell with a pawn selected opens the menu when it has options.</summary>
        public static FloatMenu TryMakeFloatMenu(Pawn pawn, IntVec3 cell)
        {
            List<FloatMenuOption> options = GetOptions(pawn, cell);
            if (options.Count == 0) return null;
            var menu = new FloatMenu(options);
            Find.WindowStack.Add(menu);
            return menu;
        }
    }

    // Game methods that the mod patches with Harmony.
    public class ITab_Pawn_Gear
    {
        public Pawn SelPawn;
        /// <summary>The rows drawn by the last FillTab, by thing.</summary>
        public readonly List<Thing> drawnRows = new List<Thing>();

        public void FillTab()
        {
            drawnRows.Clear();
            float y = 0f;
            foreach (ThingWithComps eq in SelPawn.equipment.AllEquipmentListForReading) DrawThingRow(ref y, 400f, eq);
            foreach (Apparel ap in SelPawn.apparel.WornApparel) DrawThingRow(ref y, 400f, ap);
            foreach (Thing t in SelPawn.inventory.innerContainer) DrawThingRow(ref y, 400f, t, true);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void DrawThingRow(ref float y, float width, Thing thing, bool inventory = false)
        {
            // Only the label is drawn here, while the game's row also draws the thing's icon and
            // its buttons.
            Widgets.Label(new Rect(36f, y, width - 36f, 28f), thing.LabelCap);
            drawnRows.Add(thing);
            y += 28f;
        }
    }

    public static class MassUtility
    {
        /// <summary>Mass times stack count over equipment, apparel and inventory.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static float GearMass(Pawn p)
        {
            float mass = 0f;
            foreach (Thing t in p.equipment.AllEquipmentListForReading.Cast<Thing>().Concat(p.apparel.WornApparel).Concat(p.inventory.innerContainer))
                mass += t.GetStatValue(StatDefOf.Mass) * t.stackCount;
            return mass;
        }
    }

    public class JobGiver_DropUnusedInventory
    {
        /// <summary>Drops every inventory item that is not food.</summary>
        public void TryGiveJob(Pawn pawn)
        {
            // Here every non-food item is dropped at once and nothing is returned, while the
            // game's job giver returns a Job for the pawn to carry out.
            foreach (Thing t in pawn.inventory.innerContainer.ToList())
                if (!t.def.IsIngestible) Drop(pawn, t);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Drop(Pawn pawn, Thing thing)
        {
            pawn.inventory.innerContainer.Remove(thing);
            GenPlace.TryPlaceThing(thing, pawn.Position, pawn.Map, ThingPlaceMode.Near);
        }
    }
}
