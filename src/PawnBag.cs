/*
 * Holds one pawn's bag as a fixed-length array of item references, with a slot count and a mass
 * limit tied to the bag type. CurrentMass and UsedSlots are recomputed from the array on every
 * read. On load, the saved type sets the slot count and limit, the array is rebuilt at that size,
 * and each slot reference is read back by index.
 */
using System.Linq;
using RimWorld;
using Verse;

namespace HotbarMod
{
    public class PawnBag : IExposable
    {
        public string pawnID;
        public float maxCapacity = 50f; // Default Fool
        public Thing[] slots;
        public int maxSlots = 10;
        public string bagType = "Fool"; // Fool, Chariot, Hunter, Magic

        /// <summary>
        /// Sums mass times stack count over filled slots, so a stack of 20 weighing 0.5 each adds
        /// 10.
        /// </summary>
        public float CurrentMass => slots?.Sum(t => t == null ? 0f : t.GetStatValue(StatDefOf.Mass) * t.stackCount) ?? 0f;
        public int UsedSlots => slots?.Count(t => t != null) ?? 0;

        public PawnBag() { } // Needed for Scribe
        public PawnBag(string id, int slotCount = 10)
        {
            pawnID = id;
            maxSlots = slotCount;
            slots = new Thing[maxSlots];
        }

        public void ExposeData()
        {
            Scribe_Values.Look(ref pawnID, "pawnID");
            Scribe_Values.Look(ref maxCapacity, "maxCapacity", 50f);
            Scribe_Values.Look(ref bagType, "bagType", "Fool");
            Scribe_Values.Look(ref maxSlots, "maxSlots", 10);

            // The saved maxSlots and maxCapacity are overwritten here from bagType, so the type
            // alone fixes the loaded size and limit.
            if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                switch (bagType)
                {
                    case "Fool": maxSlots = 9; maxCapacity = 50f; break;
                    case "Chariot": maxSlots = 12; maxCapacity = 100f; break;
                    case "Hunter": maxSlots = 20; maxCapacity = 50f; break;
                    case "Magic": maxSlots = 999; maxCapacity = 50f; break;
                    case "Surgical": maxSlots = 10; maxCapacity = 25f; break;
                    case "Scripture": maxSlots = 1; maxCapacity = 5f; break;
                    case "HiveCyst": maxSlots = 25; maxCapacity = 100f; break;
                    default: maxSlots = 10; maxCapacity = 50f; break;
                }
                slots = new Thing[maxSlots];
            }

            // Runs in every scribe mode: saving writes keys slot_0, slot_1 and so on, and loading
            // reads them back into the rebuilt array.
            for (int x = 0; x < maxSlots; x++)
            {
                Thing item = slots?[x];
                Scribe_References.Look(ref item, "slot_" + x);
                if (slots != null && x < slots.Length) slots[x] = item;
            }
        }
    }
}
