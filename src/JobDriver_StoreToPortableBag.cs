/*
 * Drives the StoreToPortableBag job. It reserves the target item and walks the pawn to it. In one
 * instant step it then hands the item, or a split-off part of it, to
 * PortableStorageManager.StoreItem. A failed store ends the job as incompletable and puts any
 * split-off part back on the ground near the pawn.
 */
using System.Collections.Generic;
using RimWorld;
using Verse;
using Verse.AI;

namespace HotbarMod
{
    public class JobDriver_StoreToPortableBag : JobDriver
    {
        private Thing TargetThing => job.GetTarget(TargetIndex.A).Thing;

        public override bool TryMakePreToilReservations(bool errorOnFailed)
        {
            if (TargetThing == null) return false;
            // Reserves the item for this job, so two pawns cannot both head for it.
            return pawn.Reserve(TargetThing, job, 1, -1, null, errorOnFailed);
        }

        protected override IEnumerable<Toil> MakeNewToils()
        {
            yield return Toils_Goto.GotoThing(TargetIndex.A, PathEndMode.ClosestTouch);

            Toil storeToil = new Toil();
            storeToil.initAction = delegate
            {
                Thing originalThing = TargetThing;
                if (originalThing == null || !originalThing.Spawned)
                {
                    EndJobWith(JobCondition.Incompletable);
                    return;
                }

                var manager = Find.World.GetComponent<PortableStorageManager>();
                if (manager == null)
                {
                    EndJobWith(JobCondition.Incompletable);
                    return;
                }

                // A count of zero or less means the whole stack, and a count at or above the stack
                // size also takes all of it. A stack of 30 with count 12 splits off 12 and leaves
                // 18 where they were.
                int countToStore = job.count > 0 ? job.count : originalThing.stackCount;

                Thing actualStackToProcess;
                if (countToStore < originalThing.stackCount)
                {
                    actualStackToProcess = originalThing.SplitOff(countToStore);
                    if (actualStackToProcess == null)
                    {
                        EndJobWith(JobCondition.Incompletable);
                        return;
                    }
                }
                else
                {
                    actualStackToProcess = originalThing;
                }

                bool success = manager.StoreItem(pawn, actualStackToProcess);
                if (!success)
                {
                    // The original stack is not placed back here; a split-off part is placed only
                    // if it is no longer spawned.
                    if (actualStackToProcess != originalThing && !actualStackToProcess.Spawned)
                        GenPlace.TryPlaceThing(actualStackToProcess, pawn.Position, pawn.Map, ThingPlaceMode.Near);
                    Messages.Message("存放失败：超重或行囊已满", MessageTypeDefOf.RejectInput, false);
                    EndJobWith(JobCondition.Incompletable);
                }
            };
            storeToil.defaultCompleteMode = ToilCompleteMode.Instant;
            yield return storeToil;
        }
    }
}
