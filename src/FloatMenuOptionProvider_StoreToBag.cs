/*
 * Adds right-click menu entries that let an undrafted, single-selected colonist wearing a bag put
 * a spawned item into it. Validation filters the pawn and the item. The whole-stack entry then
 * checks slot and mass room before ordering the StoreToPortableBag job. The partial entry asks for
 * a count with a slider and passes it to the same job as job.count. Both menu actions re-check
 * that the item is still spawned, since they run after the menu was built.
 */
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using UnityEngine;
using Verse;
using Verse.AI;

namespace HotbarMod
{
    public class FloatMenuOptionProvider_StoreToBag : FloatMenuOptionProvider
    {
        /// <summary>
        /// Entries appear only for undrafted pawns and only when a single pawn is selected.
        /// </summary>
        protected override bool Drafted => false;
        protected override bool Undrafted => true;
        protected override bool Multiselect => false;

        public override bool SelectedPawnValid(Pawn pawn, FloatMenuContext context)
        {
            // A pawn qualifies only if it is player-controlled, on a map and wears at least one
            // apparel carrying the bag comp.
            if (!pawn.IsColonistPlayerControlled) return false;
            if (pawn.Map == null) return false;
            if (pawn.apparel?.WornApparel == null) return false;

            foreach (Apparel apparel in pawn.apparel.WornApparel)
            {
                if (apparel.GetComp<Comp_PortableStorageBag>() != null)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Clicking another pawn never produces a store entry.
        /// </summary>
        public override bool TargetPawnValid(Pawn target, FloatMenuContext context) => false;

        public override IEnumerable<FloatMenuOption> GetOptionsFor(Pawn target, FloatMenuContext context)
        {
            yield break;
        }

        public override IEnumerable<FloatMenuOption> GetOptionsFor(Thing thing, FloatMenuContext context)
        {
            // The pawn is read from the selection rather than the context, which matches the
            // single-select restriction above.
            Pawn pawn = Find.Selector.SingleSelectedThing as Pawn;
            if (pawn == null || !SelectedPawnValid(pawn, context)) yield break;
            if (thing == null || !thing.Spawned) yield break;

            ThingWithComps bag = thing as ThingWithComps;
            // Skips a bag the pawn is wearing, so it cannot be stored inside itself.
            if (bag != null && bag.GetComp<Comp_PortableStorageBag>() != null && pawn.apparel?.WornApparel?.Contains(thing) == true)
                yield break;

            // Items qualify if they can ever be put in storage, or are apparel or weapons.
            if (!thing.def.EverStorable(false) && !thing.def.IsApparel && !thing.def.IsWeapon)
                yield break;

            yield return CreateStoreOption(pawn, thing);

            // Partial storage is offered only when there is more than one item to split.
            if (thing.stackCount > 1)
            {
                yield return CreateStorePartialOption(pawn, thing);
            }
        }

        private static FloatMenuOption CreateStoreOption(Pawn pawn, Thing thing)
        {
            return new FloatMenuOption(
                "PS_StoreToBag".Translate(),
                () =>
                {
                    if (!thing.Spawned)
                    {
                        Messages.Message("PS_NoItem".Translate(), MessageTypeDefOf.RejectInput, false);
                        return;
                    }

                    PortableStorageManager manager = Find.World.GetComponent<PortableStorageManager>();
                    if (manager == null) return;

                    PawnBag bag = manager.GetBag(pawn);
                    if (bag == null) return;

                    // Scans only the first maxSlots entries of slots for an empty one.
                    bool hasFreeSlot = false;
                    for (int i = 0; i < bag.maxSlots; i++)
                    {
                        if (bag.slots[i] == null)
                        {
                            hasFreeSlot = true;
                            break;
                        }
                    }
                    // Mass of the whole stack: 20 items of 0.5 each add 10, so a bag at 30 with
                    // capacity 35 is refused.
                    float itemMass = thing.GetStatValue(StatDefOf.Mass) * thing.stackCount;
                    if (!hasFreeSlot || (bag.CurrentMass + itemMass) > bag.maxCapacity)
                    {
                        Messages.Message("PS_BagFullMsg".Translate(), MessageTypeDefOf.RejectInput, false);
                        return;
                    }

                    Job job = JobMaker.MakeJob(DefDatabase<JobDef>.GetNamed("StoreToPortableBag"), thing);
                    // If the job cannot be ordered, a message tells the player and nothing else
                    // changes.
                    if (!pawn.jobs.TryTakeOrderedJob(job))
                        Messages.Message("PS_CannotDoJob".Translate(), MessageTypeDefOf.RejectInput, false);
                },
                MenuOptionPriority.Default
            );
        }

        private static FloatMenuOption CreateStorePartialOption(Pawn pawn, Thing thing)
        {
            return new FloatMenuOption(
                "PS_StorePartial".Translate(),
                () =>
                {
                    if (!thing.Spawned)
                    {
                        Messages.Message("PS_NoItem".Translate(), MessageTypeDefOf.RejectInput, false);
                        return;
                    }

                    int max = thing.stackCount;
                    // The starting value is half the stack rounded down, so 7 gives 3; Max keeps
                    // it at least 1.
                    int value = Mathf.Max(1, max / 2);

                    // The slider title is rebuilt from the current value each time.
                    string TitleFromVal(int val) => "PS_SelectStoreAmount".Translate() + ": " + val.ToString();
                    Dialog_Slider dialog = new Dialog_Slider(TitleFromVal, 1, max,
                        (int val) =>
                        {
                            if (!thing.Spawned)
                            {
                                Messages.Message("PS_NoItem".Translate(), MessageTypeDefOf.RejectInput, false);
                                return;
                            }
                            // The chosen count travels in job.count; the job driver splits that
                            // many off the stack.
                            Job job = JobMaker.MakeJob(DefDatabase<JobDef>.GetNamed("StoreToPortableBag"), thing);
                            job.count = val;
                            if (!pawn.jobs.TryTakeOrderedJob(job))
                            {
                                Messages.Message("PS_CannotDoJob".Translate(), MessageTypeDefOf.RejectInput, false);
                            }
                        },
                        value,
                        1f
                    );
                    Find.WindowStack.Add(dialog);
                },
                MenuOptionPriority.Default
            );
        }
    }
}
