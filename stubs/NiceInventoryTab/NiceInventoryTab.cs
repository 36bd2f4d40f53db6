// Stand-in for the optional NiceInventoryTab mod: the parts of its gear tab that the bag mod
// patches by name, doing their plain work (the worn lists it shows and the mass it sums).
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using RimWorld;
using Verse;

namespace NiceInventoryTab
{
    public static class ITab_Pawn_Gear_Patch
    {
        public static List<Thing> wornInventory = new List<Thing>();
        public static List<Thing> wornEquipment = new List<Thing>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void InspectWornInventory(Pawn pawn)
        {
            wornInventory.Clear();
            wornInventory.AddRange(pawn.inventory.innerContainer);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void InspectWornEquipment(Pawn pawn)
        {
            wornEquipment.Clear();
            wornEquipment.AddRange(pawn.equipment.AllEquipmentListForReading);
            wornEquipment.AddRange(pawn.apparel.WornApparel);
        }
    }

    public static class MassStatUtility
    {
        /// <summary>Mass times stack count over what the pawn carries, wears and holds.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static float AllMass(Pawn p, object statBar)
        {
            return p.equipment.AllEquipmentListForReading.Cast<Thing>().Concat(p.apparel.WornApparel).Concat(p.inventory.innerContainer)
                .Sum(t => t.GetStatValue(StatDefOf.Mass) * t.stackCount);
        }
    }
}
