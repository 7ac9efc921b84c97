/*
 * Two prefixes keep a remembered pawn that is flagged as staying on the map. The ExitMap prefix
 * cancels the exit for staying pawns, and for other remembered pawns it tells the component the
 * visitor left before the original exit runs. The StartJob prefix swaps any exit-on-arrival job of
 * a staying, non-fleeing pawn for a slow wander job. Pawns with no record, and games without the
 * component, pass through unchanged.
 */
using HarmonyLib;
using Verse;
using Verse.AI;
using RimWorld;

namespace RememberedWanderers
{
    [HarmonyPatch(typeof(Pawn), "ExitMap")]
    public static class Patch_PawnExitMap
    {
        public static bool Prefix(Pawn __instance)
        {
            var manager = Current.Game?.GetComponent<RememberedWanderersGameComponent>();
            if (manager == null) return true;

            RememberedPawnData data = manager.FindDataForPawn(__instance);
            if (data == null) return true;
            // Returning false skips the original ExitMap, so a staying pawn stays put and
            // OnVisitorLeft is not called.
            if (data.isStaying) return false;

            manager.OnVisitorLeft(__instance);
            return true;
        }
    }

    [HarmonyPatch(typeof(Pawn_JobTracker), "StartJob")]
    public static class Patch_StartJob
    {
        public static bool Prefix(Pawn_JobTracker __instance, ref Job newJob, Pawn ___pawn)
        {
            if (newJob == null || ___pawn == null) return true;
            // Only jobs that would leave the map on arrival are intercepted.
            if (!newJob.exitMapOnArrival) return true;

            var manager = Current.Game?.GetComponent<RememberedWanderersGameComponent>();
            if (manager == null) return true;

            RememberedPawnData data = manager.FindDataForPawn(___pawn);
            if (data == null) return true;
            // A fleeing pawn keeps its exit job even while isStaying is set.
            if (data.isFleeing) return true;
            if (!data.isStaying) return true;

            IntVec3 wanderDest = ___pawn.Position;
            // The out argument replaces the starting position. The map-edge entry cell is tried
            // only when no spot just outside the colony is found.
            if (!RCellFinder.TryFindRandomSpotJustOutsideColony(___pawn, out wanderDest))
                RCellFinder.TryFindRandomPawnEntryCell(out wanderDest, ___pawn.Map, 0.5f);

            // newJob is passed by ref, so the original StartJob, which still runs because of the
            // true return, starts this wander job instead.
            newJob = JobMaker.MakeJob(JobDefOf.GotoWander, wanderDest);
            newJob.locomotionUrgency = LocomotionUrgency.Amble;
            newJob.exitMapOnArrival = false;
            Log.Message("[RW] " + ___pawn.LabelShort + ": ExitMap Job을 배회 Job으로 교체");
            return true;
        }
    }
}
