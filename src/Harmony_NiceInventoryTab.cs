/*
 * Provides optional compatibility with another assembly's gear tab, whose methods and static
 * fields are looked up by name at startup. If none of the three targets exists, no Harmony
 * instance is made and nothing is patched. The postfixes run after that tab's own code. They
 * remove bag items from its static worn-item lists and subtract their mass from its total,
 * mirroring the vanilla gear patches.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using RimWorld;
using Verse;

namespace HotbarMod
{
    [StaticConstructorOnStartup]
    public static class Harmony_NiceInventoryTab
    {
        static Harmony_NiceInventoryTab()
        {
            var wornInventoryMethod = AccessTools.Method("NiceInventoryTab.ITab_Pawn_Gear_Patch:InspectWornInventory");
            var wornEquipmentMethod = AccessTools.Method("NiceInventoryTab.ITab_Pawn_Gear_Patch:InspectWornEquipment");
            // The names are strings, so this assembly needs no reference to the other one; a
            // missing target resolves to null.
            var massUtilityMethod = AccessTools.Method("NiceInventoryTab.MassStatUtility:AllMass");

            if (wornInventoryMethod == null && wornEquipmentMethod == null && massUtilityMethod == null) return;

            Harmony harmony = new Harmony("HotbarMod.NiceInventoryTab");

            if (wornInventoryMethod != null)
            {
                var postfix = AccessTools.Method(typeof(Harmony_NiceInventoryTab), nameof(InspectWornInventory_Postfix));
                harmony.Patch(wornInventoryMethod, postfix: new HarmonyMethod(postfix));
            }
            if (wornEquipmentMethod != null)
            {
                var postfix = AccessTools.Method(typeof(Harmony_NiceInventoryTab), nameof(InspectWornEquipment_Postfix));
                harmony.Patch(wornEquipmentMethod, postfix: new HarmonyMethod(postfix));
            }
            if (massUtilityMethod != null)
            {
                var postfix = AccessTools.Method(typeof(Harmony_NiceInventoryTab), nameof(AllMass_Postfix));
                harmony.Patch(massUtilityMethod, postfix: new HarmonyMethod(postfix));
            }
        }

        /// <summary>
        /// Filters the list that the patched method has just filled.
        /// </summary>
        public static void InspectWornInventory_Postfix()
        {
            RemoveBagItemsFromList("wornInventory");
        }

        public static void InspectWornEquipment_Postfix()
        {
            RemoveBagItemsFromList("wornEquipment");
        }

        /// <summary>
        /// Subtracts mass times stack count for every non-null slot of the pawn's bag, as the
        /// vanilla gear-mass postfix does.
        /// </summary>
        public static void AllMass_Postfix(Pawn p, object statBar, ref float __result)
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
        /// Reads a static field by reflection with GetValue(null). If the type, the field or a
        /// List&lt;Thing&gt; value is missing, it returns without changes; otherwise the list is
        /// edited in place.
        /// </summary>
        private static void RemoveBagItemsFromList(string fieldName)
        {
            Type tabType = AccessTools.TypeByName("NiceInventoryTab.ITab_Pawn_Gear_Patch");
            if (tabType == null) return;

            var field = AccessTools.Field(tabType, fieldName);
            if (field == null) return;

            var list = field.GetValue(null) as List<Thing>;
            if (list == null) return;

            // RemoveAll runs the world-wide bag search once for each listed thing.
            list.RemoveAll(t => IsBagItem(t));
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
