/*
 * Drives remembered visitors through the component's stay and exit handling. A staying visitor's
 * leave is turned into wandering and its leaving duty is cleared. When the stay ends, the visitor
 * walks off and its flags reset. A hurt visitor sprints away under the flee rules, and a hostile
 * one is put back into manhunter. Returned gives a summoned pawn a lord with a leaving duty, and
 * Flees sets up a health and raider scenario and reports the resulting fleeing flag.
 */
using System.Linq;
using RimWorld;
using Verse;
using Verse.AI;
using Verse.AI.Group;
using Xunit;

namespace RememberedWanderers.Tests
{
    public class StayAndFleeTests : GameTest
    {
        /// <summary>
        /// A goto to the map origin that exits on arrival, like the exit job the patches must
        /// intercept.
        /// </summary>
        static Job ExitJob(Pawn pawn) => new Job { def = JobDefOf.Goto, targetA = new IntVec3(0, 0, 0), exitMapOnArrival = true };

        /// <summary>
        /// Joins the summoned pawn to a new lord whose duty defaults to leaving the map.
        /// </summary>
        static Pawn Returned(RememberedPawnData data, string duty = "ExitMapBest")
        {
            Pawn pawn = Summon(data);
            new Lord(new DutyDef { defName = duty }, HomeMap).AddPawn(pawn);
            return pawn;
        }

        [Fact]
        public void FriendlyVisitorStaysUntilItsStayEndsThenLeaves()
        {
            RememberedPawnData data = Remembered("Ann");
            Pawn ann = Returned(data);
            // A staying friendly visitor told to leave only wanders, with no exit on arrival.
            GameHost.Leave(ann);
            Assert.Equal((JobDefOf.GotoWander, false), (ann.CurJob.def, ann.CurJob.exitMapOnArrival));
            ann.jobs.curJob = ExitJob(ann);
            // One stay check, 60 ticks, must strip the lord, duty and job.
            GameHost.Tick(60);
            Assert.Equal((null, null, null), (ann.GetLord(), ann.mindState.duty, ann.CurJob));
            // While the stay lasts, reaching an exit target must not take the pawn off the map.
            ann.jobs.curJob = ExitJob(ann);
            ann.jobs.ArriveAtTarget();
            Assert.True(ann.Spawned);

            // The stay ends one tick ahead, so the next 60-tick check finds it expired and sends
            // her walking off with a message.
            data.stayUntilTick = Find.TickManager.TicksGame + 1;
            GameHost.Tick(60);
            Assert.Equal((JobDefOf.Goto, LocomotionUrgency.Walk, true), (ann.CurJob.def, ann.CurJob.locomotionUrgency, ann.CurJob.exitMapOnArrival));
            Assert.Contains("Message: " + "RW_StayExpired".Translate("Ann"), Received);
            // Once the stay is over, arrival despawns her and resets all three flags.
            ann.jobs.ArriveAtTarget();
            Assert.False(ann.Spawned);
            Assert.Contains("Message: " + "RW_VisitorLeft".Translate("Ann"), Received);
            Assert.Equal((false, false, false), (data.isCurrentlyVisiting, data.isStaying, data.isFleeing));
        }

        [Fact]
        public void ExitPatchesPassWhatIsNotAStayingVisitor()
        {
            RememberedPawnData data = Remembered("Ann");
            Pawn ann = Summon(data);
            // A fleeing record is not staying, so its exit job keeps exitMapOnArrival.
            data.isFleeing = true;
            GameHost.Leave(ann);
            Assert.True(ann.CurJob.exitMapOnArrival);

            // A visitor that was never remembered leaves normally.
            Pawn stranger = Visitor("Stranger");
            GameHost.Leave(stranger);
            stranger.jobs.ArriveAtTarget();
            Assert.False(stranger.Spawned);

            data.isFleeing = false;
            // With the game component gone, the patches must let the exit through; nothing resets
            // the record, so isStaying stays true.
            Current.Game.components.Clear();
            GameHost.Leave(ann);
            ann.jobs.ArriveAtTarget();
            Assert.False(ann.Spawned);
            Assert.True(data.isStaying);
        }

        [Fact]
        public void VisitorGoneFromTheMapIsResetAtTheNextStayCheck()
        {
            RememberedPawnData data = Remembered("Ann");
            // Despawning without an exit must be noticed by the next check, which resets the
            // record.
            Clear(Summon(data));
            GameHost.Tick(60);
            Assert.Equal((false, false), (data.isCurrentlyVisiting, data.isStaying));
        }

        [Fact]
        public void StayCheckClearsOnlyLeavingDuties()
        {
            RememberedPawnData data = Remembered("Ann");
            // Every listed duty except Defend must be cleared by the stay check.
            foreach (string duty in new[] { "ExitMapBest", "ExitMapSoon", "TravelOrWait", "LeaveMap", "GotoWander",
                "TravelAndWait", "AssaultColony", "Escort", "Defend" })
            {
                // Unmarked before each summon so the same record can be brought back each round.
                data.isCurrentlyVisiting = false;
                Pawn ann = Summon(data);
                ann.mindState.duty = new PawnDuty(new DutyDef { defName = duty });
                GameHost.Tick(60);
                Assert.Equal(duty == "Defend", ann.mindState.duty != null);
                Clear(ann);
            }
        }

        [Fact]
        public void HurtVisitorFleesOffTheMap()
        {
            RememberedPawnData data = Remembered("Ann");
            Pawn ann = Returned(data);
            // After manhunter and 40 damage, one check must set presence severity to 0.45, switch
            // from staying to fleeing, and drop the lord, duty and mental state.
            ann.mindState.mentalStateHandler.TryStartMentalState(MentalStateDefOf.Manhunter);
            GameHost.Hurt(ann, 40);
            GameHost.Tick(120);

            Assert.Equal(0.45f, ann.health.hediffSet.hediffs.Single(h => h.def.defName == "RW_WandererPresence").Severity);
            Assert.Equal((true, false), (data.isFleeing, data.isStaying));
            Assert.Equal((null, null, null), (ann.GetLord(), ann.mindState.duty, ann.MentalStateDef));
            Assert.Equal((JobDefOf.Goto, LocomotionUrgency.Sprint, true), (ann.CurJob.def, ann.CurJob.locomotionUrgency, ann.CurJob.exitMapOnArrival));
            // The flee message is sent once and not repeated at the next check.
            Assert.Single(Received, "Message: " + "RW_VisitorFleeing".Translate("Ann"));
            GameHost.Tick(120);
            Assert.Single(Received, "Message: " + "RW_VisitorFleeing".Translate("Ann"));
            ann.jobs.ArriveAtTarget();
            Assert.False(ann.Spawned);
            Assert.Equal((false, false), (data.isCurrentlyVisiting, data.isFleeing));
        }

        /// <summary>
        /// Hurts the visitor at (50,20) and adds raiders 3 cells east, the first at raiderDistance.
        /// After one check, every non-colonist, the visitor too, is cleared so calls don't
        /// interfere. The name folds in the arguments so each call gets its own record.
        /// </summary>
        bool Flees(float health, int raiders, float raiderDistance = 3f)
        {
            RememberedPawnData data = Remembered("Ann" + health + raiders + raiderDistance);
            Pawn pawn = Summon(data);
            pawn.Position = new IntVec3(50, 0, 20);
            GameHost.Hurt(pawn, health);
            for (int i = 0; i < raiders; i++)
            {
                GameHost.Raid(1, pawn);
                HomeMap.mapPawns.AllPawnsSpawned.Last().Position = new IntVec3(50 + (i == 0 ? (int)raiderDistance : 3), 0, 20);
            }
            GameHost.Tick(120);
            HomeMap.mapPawns.AllPawnsSpawned.Where(p => !p.IsColonist).ToList().ForEach(Clear);
            return data.isFleeing;
        }

        [Fact]
        public void FleeRulesHealthEdgeCrowdAndDowned()
        {
            // 45 alone flees; 50 with three raiders does not; full health with four raiders flees;
            // moving the first raider to 16 cells stops it; 15 alone does not.
            Assert.True(Flees(45f, 0));
            Assert.False(Flees(50f, 3));
            Assert.True(Flees(100f, 4));
            Assert.False(Flees(100f, 4, raiderDistance: 16f));
            Assert.False(Flees(15f, 0));
        }

        [Fact]
        public void HostileVisitorIsPutBackIntoManhunterUnlessLeaving()
        {
            // A Pirate record arrives in a mental state; after recovery the next check restores
            // manhunter, but not once she has been told to leave.
            Pawn ann = Summon(Remembered("Ann", "Pirate"));
            ann.mindState.mentalStateHandler.CurState.RecoverFromState();
            GameHost.Tick(120);
            Assert.Equal(MentalStateDefOf.Manhunter, ann.MentalStateDef);
            ann.mindState.mentalStateHandler.CurState.RecoverFromState();
            GameHost.Leave(ann);
            GameHost.Tick(120);
            Assert.Null(ann.MentalStateDef);
        }
    }
}
