/*
 * Makes a wearable item act as the character's single storage bag. Equipping moves any other worn
 * bag to the inventory or the ground, adds a health effect for two bag types, and tells the
 * world's PortableStorageManager the new bag type. Unequipping empties the bag's slots back to the
 * inventory or the ground, sets the type to "Fool" and removes the effect. The wearer field links
 * these events: it is set on equip, cleared on unequip, and read by PostDestroy to spill stored
 * items when the bag is destroyed while worn.
 */
using System.Linq;
using RimWorld;
using Verse;

namespace HotbarMod
{
    /// <summary>
    /// bagType defaults to "Fool". It is compared with string literals to pick the equip effects
    /// and is passed to the manager as the pawn's bag type.
    /// </summary>
    public class CompProperties_PortableStorageBag : CompProperties
    {
        public string bagType = "Fool";
        public float rotRateMultiplier = 1f;

        public CompProperties_PortableStorageBag()
        {
            compClass = typeof(Comp_PortableStorageBag);
        }
    }

    public class Comp_PortableStorageBag : ThingComp
    {
        private Pawn wearer;

        public CompProperties_PortableStorageBag Props => (CompProperties_PortableStorageBag)props;

        public override void Notify_Equipped(Pawn pawn)
        {
            base.Notify_Equipped(pawn);
            wearer = pawn;
            if (pawn.apparel != null)
            {
                // The parent is excluded so the bag being equipped is not removed. Only the first
                // other bag found is taken off.
                Apparel existingBag = pawn.apparel.WornApparel
                    .FirstOrDefault(a => a != parent && a.GetComp<Comp_PortableStorageBag>() != null);
                if (existingBag != null)
                {
                    pawn.apparel.Remove(existingBag);
                    // If the inventory refuses the removed bag, it is placed near the pawn on its
                    // current map.
                    if (!pawn.inventory.innerContainer.TryAdd(existingBag))
                    {
                        GenPlace.TryPlaceThing(existingBag, pawn.Position, pawn.Map, ThingPlaceMode.Near);
                    }
                }

                if (Props.bagType == "Surgical")
                {
                    // GetNamedSilentFail returns null for a missing def, so the effect is skipped
                    // rather than raising an error. The HasHediff check stops a second copy from
                    // being added when the bag is equipped again.
                    HediffDef surgicalHediff = DefDatabase<HediffDef>.GetNamedSilentFail("SurgicalCaseAnxiety");
                    if (surgicalHediff != null && !pawn.health.hediffSet.HasHediff(surgicalHediff))
                    {
                        pawn.health.AddHediff(surgicalHediff);
                    }
                }
                else if (Props.bagType == "Scripture")
                {
                    HediffDef calmHediff = DefDatabase<HediffDef>.GetNamedSilentFail("ScriptureCalm");
                    if (calmHediff != null && !pawn.health.hediffSet.HasHediff(calmHediff))
                    {
                        pawn.health.AddHediff(calmHediff);
                    }
                }
            }

            // This runs after the old bag is removed, so the manager is left holding this bag's
            // type.
            PortableStorageManager manager = Find.World.GetComponent<PortableStorageManager>();
            if (manager != null)
            {
                manager.SetBagType(pawn, Props.bagType);
            }
        }

        public override void Notify_Unequipped(Pawn pawn)
        {
            base.Notify_Unequipped(pawn);
            wearer = null;
            PortableStorageManager manager = Find.World.GetComponent<PortableStorageManager>();
            if (manager != null)
            {
                PawnBag bag = manager.GetBag(pawn);
                if (bag != null && bag.slots != null)
                {
                    for (int i = 0; i < bag.slots.Length; i++)
                    {
                        Thing item = bag.slots[i];
                        if (item != null)
                        {
                            // The slot is cleared before the item moves, so the bag no longer
                            // holds it. An item already in the inventory container stays there;
                            // otherwise TryAdd is tried, and if that fails the item is placed near
                            // the pawn.
                            bag.slots[i] = null;
                            if (!(pawn.inventory?.innerContainer?.Contains(item) ?? false) &&
                                !(pawn.inventory?.innerContainer?.TryAdd(item) ?? false))
                            {
                                GenPlace.TryPlaceThing(item, pawn.Position, pawn.Map, ThingPlaceMode.Near);
                            }
                        }
                    }
                }
                // "Fool" is the type recorded once no bag is worn.
                manager.SetBagType(pawn, "Fool");
            }

            if (Props.bagType == "Surgical")
            {
                HediffDef surgicalHediff = DefDatabase<HediffDef>.GetNamedSilentFail("SurgicalCaseAnxiety");
                if (surgicalHediff != null)
                {
                    Hediff existing = pawn.health.hediffSet.GetFirstHediffOfDef(surgicalHediff);
                    if (existing != null)
                        pawn.health.RemoveHediff(existing);
                }
            }
            else if (Props.bagType == "Scripture")
            {
                HediffDef calmHediff = DefDatabase<HediffDef>.GetNamedSilentFail("ScriptureCalm");
                if (calmHediff != null)
                {
                    Hediff existing = pawn.health.hediffSet.GetFirstHediffOfDef(calmHediff);
                    if (existing != null)
                        pawn.health.RemoveHediff(existing);
                }
            }
        }

        /// <summary>
        /// wearer is non-null only when the bag is destroyed while still worn. Each slot is
        /// cleared, but items are placed near the wearer only if the wearer is on a map.
        /// </summary>
        public override void PostDestroy(DestroyMode mode, Map previousMap)
        {
            base.PostDestroy(mode, previousMap);
            if (wearer != null)
            {
                PortableStorageManager manager = Find.World.GetComponent<PortableStorageManager>();
                if (manager != null)
                {
                    PawnBag bag = manager.GetBag(wearer);
                    if (bag != null && bag.slots != null)
                    {
                        for (int i = 0; i < bag.slots.Length; i++)
                        {
                            Thing item = bag.slots[i];
                            if (item != null)
                            {
                                bag.slots[i] = null;
                                if (wearer.Map != null)
                                {
                                    GenPlace.TryPlaceThing(item, wearer.Position, wearer.Map, ThingPlaceMode.Near);
                                }
                            }
                        }
                    }
                }
            }
        }
    }
}
