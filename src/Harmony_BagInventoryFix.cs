/*
 * Harmony patches applied at startup make items held in pawns' bags invisible to the vanilla gear
 * tab and keep them out of gear mass and out of the unused-inventory drop. They also make food in
 * a bag spoil at the bag's rate. Each patch is applied only if its target method is found. Bag
 * membership is decided by searching every bag's slots array in the world's PortableStorageManager
 * for the exact Thing instance.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using RimWorld;
using Verse;

namespace HotbarMod
{
    [StaticConstructorOnStartup]
    public static class Harmony_BagInventoryFix
    {
        static Harmony_BagInventoryFix()
        {
            Harmony harmony = new Harmony("HotbarMod.BagInventoryFix");

            var drawMethod = AccessTools.Method(typeof(ITab_Pawn_Gear), "DrawThingRow");
            if (drawMethod != null)
                harmony.Patch(drawMethod,
                    prefix: new HarmonyMethod(typeof(Harmony_BagInventoryFix), nameof(DrawThingRow_Prefix)));

            var gearMassMethod = AccessTools.Method(typeof(MassUtility), "GearMass");
            if (gearMassMethod != null)
                harmony.Patch(gearMassMethod,
                    postfix: new HarmonyMethod(typeof(Harmony_BagInventoryFix), nameof(GearMass_Postfix)));

            var rotMethod = AccessTools.Method(typeof(CompRottable), "CompTickRare");
            if (rotMethod != null)
            {
                var prefix = AccessTools.Method(typeof(Harmony_BagInventoryFix), nameof(RotTick_Prefix));
                var postfix = AccessTools.Method(typeof(Harmony_BagInventoryFix), nameof(RotTick_Postfix));
                harmony.Patch(rotMethod, prefix: new HarmonyMethod(prefix), postfix: new HarmonyMethod(postfix));
            }

            var dropMethod = AccessTools.Method(typeof(JobGiver_DropUnusedInventory), "Drop");
            if (dropMethod != null)
                harmony.Patch(dropMethod,
                    prefix: new HarmonyMethod(typeof(Harmony_BagInventoryFix), nameof(Drop_Prefix)));
        }

        /// <summary>
        /// Returning false skips the vanilla row drawing, so bag items get no row in the gear tab.
        /// </summary>
        public static bool DrawThingRow_Prefix(ref float y, float width, Thing thing, bool inventory)
        {
            return !IsBagItem(thing);
        }

        /// <summary>
        /// Subtracts each bag item's mass times its stack size from the result: gear mass 40 with 5
        /// items of 2 each in the bag gives 30.
        /// </summary>
        public static void GearMass_Postfix(Pawn p, ref float __result)
        {
            var manager = Find.World?.GetComponent<PortableStorageManager>();
            if (manager == null) return;
            var bag = manager.GetBag(p);
            if (bag?.slots == null) return;

            foreach (var item in bag.slots)
            {
                if (item != null)
                    __result -= item.GetStatValue(StatDefOf.Mass) * item.stackCount;
            }
        }

        /// <summary>
        /// Rot progress captured before each rare tick, keyed by component and removed by the
        /// postfix once it has been read.
        /// </summary>
        private static Dictionary<CompRottable, float> rotProgressBeforeTick = new Dictionary<CompRottable, float>();

        public static void RotTick_Prefix(CompRottable __instance)
        {
            rotProgressBeforeTick[__instance] = __instance.RotProgress;
        }

        public static void RotTick_Postfix(CompRottable __instance)
        {
            if (!rotProgressBeforeTick.TryGetValue(__instance, out float before))
                return;
            rotProgressBeforeTick.Remove(__instance);

            float multiplier = GetBagMultiplier(__instance.parent);
            if (multiplier == 1f) return;

            // Rescales only this tick's change. With 1000 before, 1250 after and a multiplier of
            // 0.5, delta is 250 and the final value is 1000 + 125 = 1125. Items outside a bag get
            // multiplier 1 and are left as they are.
            float delta = __instance.RotProgress - before;
            __instance.RotProgress -= delta;
            __instance.RotProgress += delta * multiplier;
        }

        /// <summary>
        /// Returning false keeps the vanilla drop routine from dropping an item that is in a bag.
        /// </summary>
        public static bool Drop_Prefix(Pawn pawn, Thing thing)
        {
            return !IsBagItem(thing);
        }

        /// <summary>
        /// Finds the bag whose slots hold this thing, then its owner. If the owner is not a spawned
        /// player-controlled colonist on any map, the search moves on to other bags and ends at 1.
        /// </summary>
        private static float GetBagMultiplier(Thing thing)
        {
            if (thing == null) return 1f;
            var manager = Find.World?.GetComponent<PortableStorageManager>();
            if (manager?.bags == null) return 1f;

            foreach (var bag in manager.bags.Values)
            {
                if (bag.slots != null && Array.IndexOf(bag.slots, thing) >= 0)
                {
                    var pawn = FindOwnerOfItemByBagId(bag.pawnID);
                    if (pawn != null)
                        return GetMultiplierFromPawn(pawn);
                }
            }
            return 1f;
        }

        private static Pawn FindOwnerOfItemByBagId(string pawnID)
        {
            foreach (var map in Find.Maps)
            {
                foreach (var pawn in map.mapPawns.AllPawnsSpawned)
                {
                    if (!pawn.IsColonistPlayerControlled) continue;
                    if (pawn.ThingID == pawnID) return pawn;
                }
            }
            return null;
        }

        /// <summary>
        /// Uses the rotRateMultiplier of the first worn apparel that has the bag comp.
        /// </summary>
        private static float GetMultiplierFromPawn(Pawn pawn)
        {
            if (pawn.apparel?.WornApparel != null)
                foreach (var apparel in pawn.apparel.WornApparel)
                {
                    var comp = apparel.GetComp<Comp_PortableStorageBag>();
                    if (comp != null)
                        return comp.Props.rotRateMultiplier;
                }
            return 1f;
        }

        private static bool IsBagItem(Thing thing)
        {
            var manager = Find.World?.GetComponent<PortableStorageManager>();
            if (manager?.bags == null) return false;

            foreach (var bag in manager.bags.Values)
            {
                if (bag.slots != null && Array.IndexOf(bag.slots, thing) >= 0)
                    return true;
            }
            return false;
        }
    }
}
