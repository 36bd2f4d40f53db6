// Stand-in for the game: Verse.AI jobs, job drivers, toils and reservations.
using System;
using System.Collections.Generic;
using System.Linq;
using RimWorld;

namespace Verse.AI
{
    public class Job
    {
        public JobDef def;
        public LocalTargetInfo targetA;
        public int count = -1;
        /// <summary>
        /// The index is ignored and targetA always comes back; the game returns targetA, targetB or
        /// targetC by the index.
        /// </summary>
        public LocalTargetInfo GetTarget(TargetIndex ind) => targetA;
    }

    public static class JobMaker
    {
        public static Job MakeJob(JobDef def, LocalTargetInfo targetA) => new Job { def = def, targetA = targetA };
    }

    public enum JobTag { NoTag, Misc }

    /// <summary>Takes ordered jobs and runs their driver's toils, one step a tick.</summary>
    public class Pawn_JobTracker
    {
        public Pawn pawn;
        public Job curJob;
        public JobDriver curDriver;
        public JobCondition lastEndCondition;
        private IEnumerator<Toil> toils;
        private Toil curToil;

        public Pawn_JobTracker(Pawn pawn) { this.pawn = pawn; }

        public bool TryTakeOrderedJob(Job job, JobTag? tag = null)
        {
            if (job?.def == null || !pawn.Spawned) return false;
            if (curJob != null) EndCurrentJob(JobCondition.InterruptForced);
            JobDriver driver = job.def.driverClass == null ? null : (JobDriver)Activator.CreateInstance(job.def.driverClass);
            if (driver != null)
            {
                driver.pawn = pawn;
                driver.job = job;
                if (!driver.TryMakePreToilReservations(false)) return false;
                toils = driver.MakeToils().GetEnumerator();
            }
            curJob = job;
            curDriver = driver;
            curToil = null;
            return true;
        }

        public void EndCurrentJob(JobCondition condition)
        {
            if (curJob == null) return;
            foreach (var r in pawn.Map?.reservations.Where(kv => kv.Value == pawn).ToList() ?? new List<KeyValuePair<Thing, Pawn>>())
                pawn.Map.reservations.Remove(r.Key);
            lastEndCondition = condition;
            curJob = null;
            curDriver = null;
            toils = null;
            curToil = null;
        }

        public void JobTrackerTick()
        {
            if (curDriver == null) return;
            Job job = curJob;
            if (curToil == null)
            {
                if (!toils.MoveNext()) { EndCurrentJob(JobCondition.Succeeded); return; }
                curToil = toils.Current;
                curToil.actor = pawn;
                curToil.initAction?.Invoke();
                if (curJob != job) return;
            }
            if (curToil.tickAction == null || curToil.tickAction()) curToil = null;
        }
    }

    public enum TargetIndex { A }
    public enum JobCondition { None, Succeeded, Incompletable, InterruptForced }
    public enum PathEndMode { ClosestTouch }
    public enum ToilCompleteMode { Instant, PatherArrival }

    public class Toil
    {
        public Pawn actor;
        public Action initAction;
        /// <summary>Runs each tick until it returns true (the toil is done); none means done at once.</summary>
        public Func<bool> tickAction;
        public ToilCompleteMode defaultCompleteMode;
    }

    public static class Toils_Goto
    {
        /// <summary>Walks one cell a tick until the pawn stands next to or on the target.</summary>
        public static Toil GotoThing(TargetIndex ind, PathEndMode peMode)
        {
            // The game walks a path found by the pawn's pather; this stub steps one cell a tick
            // straight toward the target without checking walls, and ends the job as incompletable
            // once the target is gone or despawned.
            var toil = new Toil { defaultCompleteMode = ToilCompleteMode.PatherArrival };
            toil.tickAction = () =>
            {
                Pawn p = toil.actor;
                Thing t = p.jobs.curJob.GetTarget(ind).Thing;
                if (t == null || !t.Spawned) { p.jobs.EndCurrentJob(JobCondition.Incompletable); return false; }
                int dx = t.Position.x - p.Position.x, dz = t.Position.z - p.Position.z;
                if (Math.Abs(dx) <= 1 && Math.Abs(dz) <= 1) return true;
                p.Position = new IntVec3(p.Position.x + Math.Sign(dx), 0, p.Position.z + Math.Sign(dz));
                return false;
            };
            return toil;
        }
    }

    public abstract class JobDriver
    {
        public Pawn pawn;
        public Job job;
        public abstract bool TryMakePreToilReservations(bool errorOnFailed);
        protected abstract IEnumerable<Toil> MakeNewToils();
        internal IEnumerable<Toil> MakeToils() => MakeNewToils();
        public void EndJobWith(JobCondition condition) { pawn.jobs.EndCurrentJob(condition); }
    }

    public class ReservationLayerDef { }

    public static class ReservationUtility
    {
        /// <summary>Reserves a spawned thing for the pawn; refused when another pawn holds it.</summary>
        public static bool Reserve(this Pawn p, LocalTargetInfo target, Job job, int maxPawns, int stackCount, ReservationLayerDef layer, bool errorOnFailed)
        {
            Thing t = target.Thing;
            if (t == null || !t.Spawned) return false;
            // maxPawns, stackCount and layer are ignored, so one pawn holds a thing outright,
            // whereas the game lets up to maxPawns pawns share a reservation.
            if (t.Map.reservations.TryGetValue(t, out Pawn holder) && holder != p)
            {
                if (errorOnFailed) Log.Error(p + " could not reserve " + t);
                return false;
            }
            t.Map.reservations[t] = p;
            return true;
        }
    }
}
