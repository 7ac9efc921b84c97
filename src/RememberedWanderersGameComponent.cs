/*
 * Keeps a saved list of remembered pawns and, on the game tick, turns due entries into visitors on
 * the first player home map. RememberPawn captures a pawn's name, kind, faction standing, skills,
 * traits, appearance, age and gear tech level into a data record and schedules a first visit.
 * CheckForVisits later passes due records to SpawnRememberedVisitor, which generates a fresh pawn,
 * reapplies that record, spawns it at the map edge, equips it and may add a spouse and children.
 * While a record is marked visiting, two faster checks act on the live pawn found by its first and
 * last name: one keeps clearing exit duties until the stay ends, the other sends the pawn
 * sprinting for the edge when it is hurt or surrounded. The record flags isCurrentlyVisiting,
 * isStaying and isFleeing are the state all of these read and write, and OnVisitorLeft resets
 * them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using RimWorld;
using RimWorld.Planet;
using UnityEngine;
using Verse;
using Verse.AI;
using Verse.AI.Group;

#nullable disable

namespace RememberedWanderers
{
    // -------------------------------------------------------
    // GameComponent
    // -------------------------------------------------------
    public class RememberedWanderersGameComponent : GameComponent
    {
        /// <summary>
        /// One year is 3,600,000 ticks, which is 60 days of 60,000 ticks. It converts stored ages
        /// to years and spreads visits over a year.
        /// </summary>
        private const long TICKS_PER_YEAR = 3600000L;
        /// <summary>
        /// MAX_SIMULTANEOUS caps how many records CheckForVisits lets be visiting at the same time.
        /// </summary>
        private const int MIN_VISITS = 1, MAX_VISITS = 5, MAX_SIMULTANEOUS = 2;
        /// <summary>
        /// Visit checks run once per in-game day. lastCheckTick is saved, so a loaded game keeps
        /// the same daily cadence.
        /// </summary>
        private const long CHECK_INTERVAL = 60000L;

        // ◆ 도주 감시: 2초마다
        private const long FLEE_CHECK_INTERVAL = 120L;
        // ◆ 머무는 방문자 차단: 1초마다
        private const long STAY_CHECK_INTERVAL = 60L;

        /// <summary>
        /// The stay window runs from 240,000 to 540,000 ticks. SpawnRememberedVisitor picks a float
        /// between the two, so a friendly stay lasts roughly 4 to 9 days.
        /// </summary>
        private const long STAY_MIN_TICKS = 4L * 60000L;
        private const long STAY_MAX_TICKS = 9L * 60000L;

        /// <summary>
        /// A visitor whose summary health is at or below 45% flees. The comparison is &lt;=, so
        /// exactly 0.45 already counts.
        /// </summary>
        private const float FLEE_HP_THRESHOLD = 0.45f;
        /// <summary>
        /// These are severities for the presence hediff: 0.1 is the level GivePresenceHediff sets
        /// and 0.45 the level ActivateFleeStage sets.
        /// </summary>
        private const float PRESENCE_NORMAL_SEV = 0.1f;
        private const float PRESENCE_FLEE_SEV = 0.45f;
        /// <summary>
        /// Four hostile pawns within 15 cells is the crowd rule that CheckFleeConditions and
        /// CountNearbyEnemies apply.
        /// </summary>
        private const int FLEE_ENEMY_THRESHOLD = 4;
        private const float FLEE_SCAN_RADIUS = 15f;

        /// <summary>
        /// When a pawn is remembered, a child is rolled at 10% only if the pawn's biological age is
        /// from 20 to 30 years inclusive.
        /// </summary>
        private const float CHILD_CHANCE = 0.10f;
        private const float AGE_MIN_FOR_CHILD = 20f;
        private const float AGE_MAX_FOR_CHILD = 30f;
        /// <summary>
        /// A stored child appears only once its aged-up biological age reaches 8 years, or 5 years
        /// for dev spawns.
        /// </summary>
        private const float CHILD_MIN_AGE_NORMAL = 8f;
        private const float CHILD_MIN_AGE_DEV = 5f;

        /// <summary>
        /// Each return visit has a 5% chance of a small wound. The major injury roll is 2% and can
        /// succeed only once per record.
        /// </summary>
        private const float INJURY_CHANCE = 0.05f;
        private const float MAJOR_INJURY_CHANCE = 0.02f;
        /// <summary>
        /// Armor gets a quality roll on each spawn until one upgrade succeeds. Weapons roll tier
        /// first, then quality, on alternate visits.
        /// </summary>
        private const float ARMOR_UPGRADE_CHANCE = 0.30f;
        private const float WEAPON_UPGRADE_CHANCE = 0.30f;
        private const float WEAPON_TIER_UP_CHANCE = 0.40f;
        /// <summary>
        /// This many packaged survival meals are handed over, split into stacks no larger than the
        /// def's stack limit.
        /// </summary>
        private const int PACKAGED_SURVIVAL_MEAL_COUNT = 29;

        /// <summary>
        /// Colors are stored as six-digit RGB hex with no '#' and no alpha. TryHexToColor puts the
        /// '#' back so ColorUtility can parse the string.
        /// </summary>
        private static string ColorToHex(Color c) => ColorUtility.ToHtmlStringRGB(c);
        private static bool TryHexToColor(string hex, out Color c) => ColorUtility.TryParseHtmlString("#" + hex, out c);

        /// <summary>
        /// Holds one record per remembered pawn and is saved deeply with the game. Lookups
        /// elsewhere match on firstName, and sometimes lastName as well, so the names act as the
        /// key.
        /// </summary>
        private List<RememberedPawnData> rememberedPawns = new List<RememberedPawnData>();
        /// <summary>
        /// Only lastCheckTick is written to the save. The flee and stay timers start at 0 after
        /// loading, so both checks run on the first tick.
        /// </summary>
        private long lastCheckTick = 0;
        private long lastFleeCheck = 0;
        private long lastStayCheck = 0;

        /// <summary>
        /// RimWorld builds game components through a constructor that takes a Game. Nothing needs
        /// setting up here.
        /// </summary>
        public RememberedWanderersGameComponent(Game game) { }

        /// <summary>
        /// Runs on both save and load, writing or reading the record list and the visit timer.
        /// </summary>
        public override void ExposeData()
        {
            base.ExposeData();
            Scribe_Collections.Look(ref rememberedPawns, "rememberedPawns", LookMode.Deep);
            Scribe_Values.Look(ref lastCheckTick, "lastCheckTick", 0L);
            // A save with no stored list loads the field as null. Replacing it with an empty list
            // keeps every loop and Count call working.
            if (rememberedPawns == null) rememberedPawns = new List<RememberedPawnData>();
        }

        /// <summary>
        /// Runs three independent schedules, each firing when the ticks since its last run reach
        /// its interval: visits every 60,000 ticks, flee every 120 and stay every 60. Visits run
        /// first, so a pawn spawned this tick can be examined by the other two checks in the same
        /// tick.
        /// </summary>
        public override void GameComponentTick()
        {
            long currentTick = Find.TickManager.TicksGame;

            // Visit check
            if (currentTick - lastCheckTick >= CHECK_INTERVAL)
            {
                // The timestamp is set before the check runs, so the next check comes a full day
                // later however many visitors spawn.
                lastCheckTick = currentTick;
                CheckForVisits(currentTick);
            }

            // Flee condition check
            if (currentTick - lastFleeCheck >= FLEE_CHECK_INTERVAL)
            {
                lastFleeCheck = currentTick;
                CheckFleeConditions();
            }

            if (currentTick - lastStayCheck >= STAY_CHECK_INTERVAL)
            {
                lastStayCheck = currentTick;
                CheckStayAndBlock(currentTick);
            }
        }

        /// <summary>
        /// Converts ticks to years as a float, for example 72,000,000 / 3,600,000 = 20.0 years.
        /// </summary>
        private float TicksToYears(long ticks) => ticks / (float)TICKS_PER_YEAR;

        /// <summary>
        /// A pawn with no faction and a player pawn both count as friendly. Any other faction
        /// counts as friendly when its relation to the player is ally or neutral.
        /// SpawnRememberedVisitor re-evaluates this at each visit when the faction can be found.
        /// </summary>
        private bool IsFriendlyFaction(Pawn pawn)
        {
            if (pawn.Faction == null) return true;
            if (pawn.Faction == Faction.OfPlayer) return true;
            return pawn.Faction.RelationKindWith(Faction.OfPlayer) == FactionRelationKind.Ally
                || pawn.Faction.RelationKindWith(Faction.OfPlayer) == FactionRelationKind.Neutral;
        }

        // -------------------------------------------------------
        // Presence hediff
        // -------------------------------------------------------

        private void GivePresenceHediff(Pawn pawn)
        {
            // The hediff def is looked up by name without error. If it is not loaded, the pawn
            // simply gets no presence hediff.
            HediffDef def = DefDatabase<HediffDef>.GetNamedSilentFail("RW_WandererPresence");
            if (def == null) return;
            Hediff existing = pawn.health.hediffSet.GetFirstHediffOfDef(def);
            // An existing hediff is reused and reset to 0.1, so repeated calls never stack. A pawn
            // previously raised to the flee level drops back.
            if (existing != null) { existing.Severity = PRESENCE_NORMAL_SEV; return; }
            Hediff newHediff = HediffMaker.MakeHediff(def, pawn);
            newHediff.Severity = PRESENCE_NORMAL_SEV;
            pawn.health.AddHediff(newHediff);
        }

        /// <summary>
        /// Raises the same presence hediff to the flee level, creating it first if it is absent.
        /// Severity is set after AddHediff here, while GivePresenceHediff sets it before adding.
        /// </summary>
        private void ActivateFleeStage(Pawn pawn)
        {
            // Flee stage severity 0.45
            HediffDef def = DefDatabase<HediffDef>.GetNamedSilentFail("RW_WandererPresence");
            if (def == null) return;
            Hediff hediff = pawn.health.hediffSet.GetFirstHediffOfDef(def);
            if (hediff == null)
            {
                hediff = HediffMaker.MakeHediff(def, pawn);
                pawn.health.AddHediff(hediff);
            }
            hediff.Severity = PRESENCE_FLEE_SEV;
        }

        // -------------------------------------------------------
        // Stay period - exit control
        // -------------------------------------------------------

        private void CheckStayAndBlock(long tick)
        {
            // Only the first player home map is searched. A visiting record whose pawn is not
            // among that map's living spawned pawns is treated as gone.
            Map map = Find.Maps.FirstOrDefault(m => m.IsPlayerHome);
            if (map == null) return;

            foreach (var data in rememberedPawns)
            {
                if (!data.isCurrentlyVisiting) continue;
                Pawn visitor = FindVisitorOnMap(data, map);

                if (visitor == null)
                {
                    // If the pawn physically disappears from the map (left the map, died, etc.)
                    // Unconditionally clears both flags.
                    if (data.isCurrentlyVisiting)
                    {
                        data.isCurrentlyVisiting = false;
                        data.isStaying = false;
                    }
                    continue;
                }
                // Dead or downed visitors are skipped without touching their flags, so their exits
                // are neither blocked nor triggered.
                if (visitor.Dead || visitor.Downed) continue;

                // ◆ CRITICAL: If the flee stage has been entered, immediately suspend the presence block.
                //    Pawns with HP drop or 4 nearby enemies must be able
                //    To ignore the presence block and exit the map immediately.
                if (data.isFleeing)
                    continue;

                // Hostile records have isStaying cleared at spawn. They stop here on every pass,
                // so the BlockExit call at spawn is the only one they get.
                if (!data.isStaying) continue;

                // When the stay expires the visitor is sent walking out. isCurrentlyVisiting stays
                // true until the pawn has actually left, so it still counts toward
                // MAX_SIMULTANEOUS on the way out.
                if (tick >= data.stayUntilTick)
                {
                    // The order matters. isStaying is cleared first, or the StartJob prefix would
                    // swap TriggerLeave's exitMapOnArrival job for a wander job, and later passes
                    // would call BlockExit again.
                    data.isStaying = false;
                    TriggerLeave(visitor, map);
                    Messages.Message("RW_StayExpired".Translate(visitor.LabelShort), visitor, MessageTypeDefOf.NeutralEvent, false);
                    continue;
                }

                // ◆ Clears unwanted exit duties and jobs on every stay check
                BlockExit(visitor);
            }
        }

        /// <summary>
        /// Detaches the pawn from its lord so lord toils stop assigning duties, then clears any
        /// duty whose defName is in the listed set. It then ends a current job that would leave the
        /// map. For staying visitors this runs every 60 ticks, so a duty reassigned in between is
        /// cleared again within a second.
        /// </summary>
        private void BlockExit(Pawn pawn)
        {
            if (pawn?.mindState == null)
                return;

            // Remove only the lord; the mental state is left alone.
            Lord lord = LordUtility.GetLord(pawn);
            if (lord != null)
                lord.RemovePawn(pawn);

            if (pawn.mindState.duty != null)
            {
                // Duties are matched by defName string. A duty with no def becomes "null", which
                // matches none of the names.
                string dutyDefName = pawn.mindState.duty.def?.defName ?? "null";
                if (dutyDefName == "ExitMapBest"
                    || dutyDefName == "ExitMapSoon"
                    || dutyDefName == "TravelOrWait"
                    || dutyDefName == "LeaveMap"
                    || dutyDefName == "GotoWander"
                    || dutyDefName == "TravelAndWait"
                    || dutyDefName == "AssaultColony"
                    || dutyDefName == "Escort")
                {
                    pawn.mindState.duty = null;
                }
            }

            // Cancel current exit job
            if (pawn.CurJob != null && pawn.CurJob.exitMapOnArrival)
                pawn.jobs.EndCurrentJob(JobCondition.Incompletable);
        }

        /// <summary>
        /// Gives a walking Goto to a random edge cell with exitMapOnArrival set, so the pawn leaves
        /// the map when it arrives. InterruptForced replaces whatever job it was doing.
        /// </summary>
        private void TriggerLeave(Pawn pawn, Map map)
        {
            IntVec3 edgeCell = CellFinder.RandomEdgeCell(map);
            Job exitJob = JobMaker.MakeJob(JobDefOf.Goto, edgeCell);
            exitJob.locomotionUrgency = LocomotionUrgency.Walk;
            exitJob.exitMapOnArrival = true;
            pawn.jobs.StartJob(exitJob, JobCondition.InterruptForced);
        }

        // -------------------------------------------------------
        // Flee judgment
        // -------------------------------------------------------

        private void CheckFleeConditions()
        {
            // Runs every 120 ticks over the visiting records on the first home map, skipping pawns
            // that are missing, dead or downed.
            Map map = Find.Maps.FirstOrDefault(m => m.IsPlayerHome);
            if (map == null) return;

            foreach (var data in rememberedPawns)
            {
                if (!data.isCurrentlyVisiting) continue;
                Pawn pawn = FindVisitorOnMap(data, map);
                if (pawn == null || pawn.Dead || pawn.Downed) continue;

                // Determination of physical flee conditions
                bool shouldFlee = false;
                // SummaryHealthPercent runs from 0 to 1. For example, 0.40 flees at once, while
                // 0.50 falls through to the enemy count. The costlier map scan therefore runs only
                // for healthier pawns.
                float hpPercent = pawn.health.summaryHealth.SummaryHealthPercent;
                if (hpPercent <= FLEE_HP_THRESHOLD) shouldFlee = true;
                else if (CountNearbyEnemies(pawn, map) >= FLEE_ENEMY_THRESHOLD) shouldFlee = true;

                if (shouldFlee)
                {
                    // Those with stays in flee are forced out
                    if (data.isStaying && data.isFriendly)
                        data.isStaying = false;

                    // ActivateFleeStage runs on every flagged check, even after the pawn is
                    // already fleeing. TriggerFlee, by contrast, returns early once isFleeing is
                    // set.
                    ActivateFleeStage(pawn);
                    TriggerFlee(pawn, map, data);
                }
                else
                {
                    // Hostile visitors are kept in the manhunter state unless they are leaving
                    if (!data.isFriendly)
                    {
                        // A hostile visitor that is not fleeing is put back into manhunter when it
                        // has no mental state and is not on a map-exit job. A pawn walking out
                        // after TriggerLeave or TriggerFlee is left alone.
                        if (pawn.MentalStateDef == null
                            && (pawn.CurJob == null || !pawn.CurJob.exitMapOnArrival))
                        {
                            pawn.mindState.mentalStateHandler?.TryStartMentalState(
                                MentalStateDefOf.Manhunter, null, false, false, false, null);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Counts spawned pawns other than the visitor that are alive, not downed and hostile to it
        /// according to GenHostility, within 15 cells by straight-line distance.
        /// </summary>
        private int CountNearbyEnemies(Pawn pawn, Map map)
        {
            int count = 0;
            foreach (Pawn other in map.mapPawns.AllPawnsSpawned)
            {
                if (other == pawn || other.Dead || other.Downed) continue;
                if (!GenHostility.HostileTo(other, pawn)) continue;
                if (pawn.Position.DistanceTo(other.Position) <= FLEE_SCAN_RADIUS) count++;
            }
            return count;
        }

        /// <summary>
        /// The isFleeing guard makes this run once per visit; only OnVisitorLeft clears the flag.
        /// The lord, mental state and duty are all cleared before a forced sprint Goto to a random
        /// edge cell with exitMapOnArrival, so none of them is left attached to the pawn when it
        /// runs.
        /// </summary>
        private void TriggerFlee(Pawn pawn, Map map, RememberedPawnData data)
        {
            if (data.isFleeing) return;
            data.isFleeing = true;
            data.isStaying = false;

            Lord lord = LordUtility.GetLord(pawn);
            if (lord != null) lord.RemovePawn(pawn);

            // ◆ End any mental state before fleeing
            if (pawn.MentalStateDef != null)
            {
                // CurState can be null even when a def is reported, hence the null-conditional
                // before RecoverFromState.
                pawn.mindState.mentalStateHandler.CurState?.RecoverFromState();
            }
            if (pawn.mindState?.duty != null)
                pawn.mindState.duty = null;

            IntVec3 edgeCell = CellFinder.RandomEdgeCell(map);
            Job fleeJob = JobMaker.MakeJob(JobDefOf.Goto, edgeCell);
            fleeJob.locomotionUrgency = LocomotionUrgency.Sprint;
            fleeJob.exitMapOnArrival = true;
            pawn.jobs.StartJob(fleeJob, JobCondition.InterruptForced);
            Messages.Message("RW_VisitorFleeing".Translate(pawn.LabelShort), pawn, MessageTypeDefOf.NeutralEvent, false);
        }

        // -------------------------------------------------------
        // visit check
        // -------------------------------------------------------

        private void CheckForVisits(long currentTick)
        {
            // Counts records already visiting and stops at the cap. For example, with one visitor
            // present, at most one more spawns today. Other due records keep their past
            // nextVisitTick and are picked up at a later daily check.
            int currentVisiting = rememberedPawns.Count(p => p.isCurrentlyVisiting);
            if (currentVisiting >= MAX_SIMULTANEOUS) return;

            Map map = Find.Maps.FirstOrDefault(m => m.IsPlayerHome);
            if (map == null) return;

            foreach (var pawnData in rememberedPawns)
            {
                if (pawnData.isCurrentlyVisiting) continue;
                if (currentTick < pawnData.nextVisitTick) continue;

                // SpawnRememberedVisitor catches its own exceptions. A failed spawn still gets a
                // new nextVisitTick and still counts toward the cap for this pass.
                SpawnRememberedVisitor(pawnData, map, false);
                currentVisiting++;

                SetNextVisitTime(pawnData, currentTick);
                if (currentVisiting >= MAX_SIMULTANEOUS) break;
            }
        }

        // -------------------------------------------------------
        // Visitor spawn
        // ◆◆ Order: name/age/appearance → spawn → gifts
        // -------------------------------------------------------

        private void SpawnRememberedVisitor(RememberedPawnData data, Map map, bool devMode = false)
        {
            // Builds the visitor in a fixed order: friendliness refresh, pawn generation, name and
            // age, restored traits and looks, stripping of generated gear, spawning, gifts, then
            // family and the letter.
            try
            {
                // Sync faction goodwill state last checked
                if (!string.IsNullOrEmpty(data.factionDefName))
                {
                    // Re-reads the current relation of the first faction with the stored def. If
                    // the def or faction no longer exists, the isFriendly value saved at remember
                    // time stands.
                    FactionDef fDef = DefDatabase<FactionDef>.GetNamedSilentFail(data.factionDefName);
                    if (fDef != null)
                    {
                        Faction faction = Find.FactionManager.FirstFactionOfDef(fDef);
                        if (faction != null)
                        {
                            FactionRelationKind rel = faction.RelationKindWith(Faction.OfPlayer);
                            data.isFriendly = rel == FactionRelationKind.Ally || rel == FactionRelationKind.Neutral;
                        }
                    }
                }

                PawnKindDef kindDef = null;
                if (!string.IsNullOrEmpty(data.kindDefName))
                    kindDef = DefDatabase<PawnKindDef>.GetNamedSilentFail(data.kindDefName);
                // An empty or unknown kind name falls back to the Colonist kind.
                kindDef = kindDef ?? PawnKindDefOf.Colonist;

                // The pawn is generated as an adult with no faction and the stored gender. Much of
                // what generation picks is then overwritten below.
                var request = new PawnGenerationRequest(
                    kindDef,
                    faction: null,
                    context: PawnGenerationContext.NonPlayer,
                    fixedGender: data.gender,
                    developmentalStages: DevelopmentalStage.Adult
                );

                Pawn pawn = PawnGenerator.GeneratePawn(request);
                // This NameTriple is what FindVisitorOnMap, OnVisitorLeft and the other name
                // lookups match against later.
                pawn.Name = new NameTriple(data.firstName, data.nickName, data.lastName);

                // Time passed since remembering is added to both ages. For example, a pawn
                // remembered at 25 years and returning 1.5 years later spawns at 26.5 years.
                long elapsed = Find.TickManager.TicksGame - data.rememberedAtTick;
                pawn.ageTracker.AgeBiologicalTicks = data.ageBiologicalTicks + elapsed;
                pawn.ageTracker.AgeChronologicalTicks = data.ageChronologicalTicks + elapsed;

                ApplyEnhancedSkills(pawn, data);
                RestoreTraits(pawn, data);
                RestoreAppearance(pawn, data);

                // Generated weapons and apparel are removed, so the only gear is what
                // EnsureWeapon, ApplyWeaponUpgrade and ApplyArmorUpgrade hand out.
                if (pawn.equipment?.Primary != null)
                    pawn.equipment.Remove(pawn.equipment.Primary);
                if (pawn.apparel != null)
                {
                    var worn = pawn.apparel.WornApparel.ToList();
                    foreach (var a in worn) pawn.apparel.Remove(a);
                }

                // Every hediff except blood loss is removed here, before the two injury steps below
                // run, so the wounds they give are kept.
                var allHediffs = pawn.health.hediffSet.hediffs.ToList();
                foreach (var h in allHediffs)
                {
                    if (h.def == HediffDefOf.BloodLoss) continue;
                    pawn.health.RemoveHediff(h);
                }
                ApplyPermanentWounds(pawn, data);
                ApplyReturnInjury(pawn, data);

                // The pawn is spawned at an edge cell before the mental state is started and
                // before BlockExit and the hediff are applied.
                IntVec3 spawnCell = GetSpawnCell(map);
                GenSpawn.Spawn(pawn, spawnCell, map, WipeMode.Vanish);
                // Hostile visitors enter the manhunter state right after spawning.
                // CheckFleeConditions keeps putting them back into it later.
                if (!data.isFriendly)
                {
                    pawn.mindState.mentalStateHandler?.TryStartMentalState(
                        MentalStateDefOf.Manhunter, null, false, false, false, null);
                }

                // BlockExit clears any lord, duty or exit job acquired during spawning, and then
                // the normal presence hediff is applied.
                BlockExit(pawn);
                GivePresenceHediff(pawn);

                // ---- GIFT ----
                EnsureWeapon(pawn, data, kindDef);
                // Runs after EnsureWeapon, which sets the first tech level and quality on an
                // initial visit. visitCount is not incremented until below, so on the first spawn
                // these steps see 0.
                ApplyWeaponUpgrade(pawn, data, kindDef);
                ApplyArmorUpgrade(pawn, data);
                // Meals go into the pawn's inventory, or onto the ground where the inventory
                // refuses them.
                GiveSurvivalMeals(pawn, map);

                // ---- visit data ----
                data.isCurrentlyVisiting = true;
                // The count rises only after the gifts, so the injury and upgrade steps above saw
                // the number of earlier visits.
                data.visitCount++;
                if (data.isFriendly)
                {
                    // Friendly visitors stay for 4 to 9 days
                    data.isStaying = true;
                    // Sets the stay end tick that CheckStayAndBlock compares against on every
                    // pass.
                    data.stayUntilTick = Find.TickManager.TicksGame
                        + (long)Rand.Range(STAY_MIN_TICKS, STAY_MAX_TICKS);
                }
                else
                {
                    // Hostile visitors (manhunters) do not stay.
                    data.isStaying = false;
                    data.stayUntilTick = 0;
                }

                // ---- Partners / Children ----
                Pawn partner = null;
                // A partner is spawned whenever the record has one. If the partner fails to spawn,
                // the method returns null and children still spawn with one parent.
                if (data.hasPartner)
                    partner = SpawnPartner(data, kindDef, map, pawn);

                // ◆ Children don't come along when the partner is a colonist
                if (data.children != null && data.children.Count > 0 && !IsPartnerColonist(data))
                {
                    // Dev spawns use the lower minimum child age so children appear sooner for
                    // testing.
                    float minAge = devMode ? CHILD_MIN_AGE_DEV : CHILD_MIN_AGE_NORMAL;
                    SpawnChildren(data, kindDef, map, pawn, partner, elapsed, minAge);
                }

                // Friendly visitors get a positive letter and hostile ones a big-threat letter,
                // both targeting the main pawn.
                string letterKey = data.isFriendly ? "RW_VisitorArrivedStaying" : "RW_HostileArrived";
                LetterDef letterDef = data.isFriendly ? LetterDefOf.PositiveEvent : LetterDefOf.ThreatBig;
                Find.LetterStack.ReceiveLetter(pawn.LabelShort, letterKey.Translate(pawn.LabelShort, data.visitCount), letterDef, pawn);
            }
            catch (Exception e)
            {
                // Any exception in the steps above is logged. Steps that already ran, such as
                // spawning the pawn, stay in effect while later flags may be unset.
                Log.Error($"[RW] 스폰 오류: {e}");
            }
        }

        // -------------------------------------------------------
        // Survival meals
        // -------------------------------------------------------
        private void GiveSurvivalMeals(Pawn pawn, Map map)
        {
            // Meals are handed out in chunks. For example, a stack limit of 10 gives stacks of 10,
            // 10 and 9, and a limit of 0 uses 75, giving a single stack of 29.
            try
            {
                ThingDef mealDef = ThingDefOf.MealSurvivalPack;
                if (mealDef == null) return;
                int remaining = PACKAGED_SURVIVAL_MEAL_COUNT;
                while (remaining > 0)
                {
                    int toSpawn = Math.Min(remaining, mealDef.stackLimit > 0 ? mealDef.stackLimit : 75);
                    Thing meal = ThingMaker.MakeThing(mealDef);
                    meal.stackCount = toSpawn;
                    remaining -= toSpawn;
                    // When the pawn has no inventory or TryAdd refuses the stack, the meals are
                    // dropped at the pawn's position.
                    if (pawn.inventory == null || !pawn.inventory.innerContainer.TryAdd(meal))
                        GenSpawn.Spawn(meal, pawn.Position, map, WipeMode.Vanish);
                }
            }
            catch (Exception ex) { Log.Warning($"[RW] 비상식량 오류: {ex.Message}"); }
        }

        // ◆ Injuries on return visits: a small chance of a wound,
        //   and a rare major injury that degrades the weapon
        private void ApplyReturnInjury(Pawn pawn, RememberedPawnData data)
        {
            // A record that has never visited gets no injury rolls.
            if (data.visitCount == 0) return;

            if (Rand.Chance(INJURY_CHANCE))
            {
                BodyPartRecord bodyPart = GetRandomBodyPart(pawn);
                // An OldWound def is used if one is loaded, otherwise Burn. With neither
                // available, no wound is added.
                HediffDef hediffDef = DefDatabase<HediffDef>.GetNamedSilentFail("OldWound")
                                   ?? DefDatabase<HediffDef>.GetNamedSilentFail("Burn");
                if (bodyPart != null && hediffDef != null)
                {
                    Hediff wound = HediffMaker.MakeHediff(hediffDef, pawn, bodyPart);
                    // Wound severity is drawn between 0.1 and 0.3.
                    wound.Severity = Rand.Range(0.1f, 0.3f);
                    pawn.health.AddHediff(wound, bodyPart);
                }
            }

            // The major injury happens at most once per record. It sets hasMajorInjury and a
            // weaponDegradation between 0.40 and 0.75. Because that is below 1, EnsureWeapon
            // issues Awful weapons from then on.
            if (!data.hasMajorInjury && Rand.Chance(MAJOR_INJURY_CHANCE))
            {
                data.hasMajorInjury = true;
                data.weaponDegradation = Rand.Range(0.40f, 0.75f);
            }
        }

        // ◆ Weapon tiers: Neolithic → Industrial → Spacer → Archotech
        private static readonly TechLevel[] WeaponTierOrder = {
            TechLevel.Neolithic, TechLevel.Industrial, TechLevel.Spacer, TechLevel.Archotech
        };
        /// <summary>
        /// Returns the first entry in WeaponTierOrder above the current level, for example
        /// Industrial to Spacer, or Medieval to Industrial. Archotech is returned unchanged.
        /// </summary>
        private TechLevel GetNextWeaponTier(TechLevel current)
        {
            for (int i = 0; i < WeaponTierOrder.Length; i++)
                if (WeaponTierOrder[i] > current) return WeaponTierOrder[i];
            return current;
        }
        /// <summary>
        /// Archotech is the only tech level treated as the top tier.
        /// </summary>
        private bool IsMaxWeaponTier(TechLevel tier) => tier == TechLevel.Archotech;

        // -------------------------------------------------------
        // Granting Equipment
        // ◆ Weapon chosen by remembered tech level
        // -------------------------------------------------------
        private void EnsureWeapon(Pawn pawn, RememberedPawnData data, PawnKindDef kindDef)
        {
            // Gear was stripped during spawning, so normally the pawn is unarmed here and a weapon
            // is issued.
            if (pawn.equipment?.Primary != null) return;

            // ---- Initial weapon (equipment default settings)----
            if (data.weaponTechLevelInt == 0 || data.weaponQualityInt == 0)
            {
                // A tier of 0 means the record has no weapon tier yet, and a quality of 0 that no
                // weapon was issued yet (remembering sets the tier of a held weapon, but no
                // quality). Weapon type follows the higher skill, and ties go to ranged, so
                // melee 8 and shooting 8 gives a ranged weapon.
                int meleeSkill = pawn.skills?.GetSkill(SkillDefOf.Melee)?.Level ?? 0;
                int shootingSkill = pawn.skills?.GetSkill(SkillDefOf.Shooting)?.Level ?? 0;
                data.weaponIsRanged = shootingSkill >= meleeSkill;

                // ◆ Remembered weapon tech level, otherwise Neolithic
                int baseTech = data.rememberedWeaponTechInt > 0
                    ? data.rememberedWeaponTechInt : (int)TechLevel.Neolithic;
                // The tier starts at the remembered weapon tech level, or Neolithic if none was
                // stored, with Poor quality.
                data.weaponTechLevelInt = baseTech;
                data.weaponQualityInt   = (int)QualityCategory.Poor; // Poor base
            }

            // Never below the remembered weapon tech level
            if (data.rememberedWeaponTechInt > 0 && data.weaponTechLevelInt < data.rememberedWeaponTechInt)
                data.weaponTechLevelInt = data.rememberedWeaponTechInt;

            // Tech levels and quality categories are stored as ints and cast back to the enums.
            TechLevel tech    = (TechLevel)data.weaponTechLevelInt;
            QualityCategory q = (QualityCategory)data.weaponQualityInt;

            // Kind weapon tags are tried first. If they give nothing, any weapon of matching type
            // and tier is used.
            ThingDef wDef = TryGetWeaponForTierAndType(kindDef, tech, data.weaponIsRanged)
                         ?? TryGetWeaponFallback(tech, data.weaponIsRanged);

            if (wDef == null) return;

            // DefaultStuffFor supplies a material for stuffable weapons.
            ThingWithComps weapon = (ThingWithComps)ThingMaker.MakeThing(wDef, GenStuff.DefaultStuffFor(wDef));
            CompQuality cq = weapon.TryGetComp<CompQuality>();
            if (cq != null)
            {
                // After a major injury the weapon is Awful regardless of the stored quality.
                QualityCategory actual = (data.hasMajorInjury && data.weaponDegradation < 1f)
                    ? QualityCategory.Awful : q;
                cq.SetQuality(actual, ArtGenerationContext.Colony);
            }

            // If equipping throws, the weapon is dropped at the pawn's position instead.
            try { pawn.equipment.AddEquipment(weapon); }
            catch (Exception ex)
            {
                Log.Warning($"[RW] 무기 지급 실패: {ex.Message}");
                try { GenSpawn.Spawn(weapon, pawn.Position, pawn.Map, WipeMode.Vanish); } catch { }
            }
        }

        private void ApplyWeaponUpgrade(Pawn pawn, RememberedPawnData data, PawnKindDef kindDef)
        {
            // Upgrades roll at most every second visit. visitCount is 0 on the first spawn and 1
            // on the second, both returning here. The third spawn, at count 2, rolls and records
            // 2, so the next roll is the fifth spawn.
            if (data.visitCount - data.weaponUpgradeCheckedAtVisit < 2) return;
            data.weaponUpgradeCheckedAtVisit = data.visitCount;

            TechLevel currentTier = (TechLevel)data.weaponTechLevelInt;
            QualityCategory currentQ = (QualityCategory)data.weaponQualityInt;
            bool upgradedTier = false;
            bool upgradedQuality = false;

            // ◆ Tier upgrade first, otherwise quality upgrade
            if (!IsMaxWeaponTier(currentTier) && Rand.Chance(WEAPON_TIER_UP_CHANCE))
            {
                // ◆ Re-evaluate melee/ranged on tier change
                int meleeSkill = pawn.skills?.GetSkill(SkillDefOf.Melee)?.Level ?? 0;
                int shootingSkill = pawn.skills?.GetSkill(SkillDefOf.Shooting)?.Level ?? 0;
                // Melee or ranged is chosen again from current skills, so a tier change can also
                // switch weapon type.
                data.weaponIsRanged = shootingSkill >= meleeSkill;

                TechLevel nextTier = GetNextWeaponTier(currentTier);
                // A new tier restarts at Poor quality.
                data.weaponTechLevelInt = (int)nextTier;
                data.weaponQualityInt = (int)QualityCategory.Poor; // Poor quality in new tier
                currentTier = nextTier;
                currentQ = QualityCategory.Poor;
                upgradedTier = true;
            }
            else if (currentQ < QualityCategory.Legendary && Rand.Chance(WEAPON_UPGRADE_CHANCE))
            {
                // Quality climbs one step per success, for example Poor to Normal, and stops once
                // Legendary is reached.
                currentQ = currentQ + 1;
                data.weaponQualityInt = (int)currentQ;
                upgradedQuality = true;
            }

            // When neither roll succeeds, the weapon from EnsureWeapon stays.
            if (!upgradedTier && !upgradedQuality) return;

            // Reissue weapon on upgrade
            if (pawn.equipment?.Primary != null)
                pawn.equipment.Remove(pawn.equipment.Primary);

            // The weapon lookup is the same two-step lookup EnsureWeapon uses, now at the new tier
            // and type.
            ThingDef wDef = TryGetWeaponForTierAndType(kindDef, currentTier, data.weaponIsRanged)
                         ?? TryGetWeaponFallback(currentTier, data.weaponIsRanged);
            if (wDef == null) return;

            ThingWithComps weapon = (ThingWithComps)ThingMaker.MakeThing(wDef, GenStuff.DefaultStuffFor(wDef));
            CompQuality cq = weapon.TryGetComp<CompQuality>();
            if (cq != null) cq.SetQuality(currentQ, ArtGenerationContext.Colony);

            try { pawn.equipment.AddEquipment(weapon); }
            catch (Exception ex)
            {
                Log.Warning($"[RW] 업그레이드 무기 지급 실패: {ex.Message}");
                try { GenSpawn.Spawn(weapon, pawn.Position, pawn.Map, WipeMode.Vanish); } catch { }
            }

            // The message reports either the new tier name or the new quality label.
            if (upgradedTier)
                Messages.Message("RW_WeaponTierUpgraded".Translate(pawn.LabelShort, currentTier.ToString()),
                    pawn, MessageTypeDefOf.PositiveEvent, false);
            else
                Messages.Message("RW_WeaponQualityUpgraded".Translate(pawn.LabelShort, currentQ.GetLabel()),
                    pawn, MessageTypeDefOf.PositiveEvent, false);
        }

        // -------------------------
        // techLevel + 무기 타입으로 정확히 필터링
        // -------------------------
        private ThingDef TryGetWeaponForTierAndType(PawnKindDef kindDef, TechLevel tech, bool ranged)
        {
            // Uses the kind's weapon tags.
            // If kindDef.weaponTags is empty, the caller uses TryGetWeaponFallback
            if (kindDef?.weaponTags == null || kindDef.weaponTags.Count == 0)
                return null;

            // Collects primary item weapons worth more than 5 silver that are not ingestible, have
            // a defined tech level and match the melee or ranged request. A weapon is kept only if
            // it shares at least one weapon tag with the kind.
            var tagged = new List<ThingDef>();
            foreach (ThingDef thing in DefDatabase<ThingDef>.AllDefs)
            {
                if (thing.equipmentType != EquipmentType.Primary) continue;
                if (!thing.IsWeapon || thing.weaponTags == null) continue;
                if (thing.category != ThingCategory.Item) continue;
                if (thing.BaseMarketValue <= 5f || thing.IsIngestible) continue;
                if (thing.techLevel == TechLevel.Undefined) continue;
                if (thing.IsRangedWeapon != ranged) continue; // melee/ranged filter

                bool allowed = false;
                foreach (string tag in kindDef.weaponTags)
                    if (thing.weaponTags.Contains(tag)) { allowed = true; break; }
                if (!allowed) continue;

                tagged.Add(thing);
            }

            // Returns null when no weapon qualifies, which makes callers use TryGetWeaponFallback.
            if (tagged.Count == 0) return null;

            // Step 1: Same tech (weapontag + tech match)
            ThingDef exact = tagged.Where(d => d.techLevel == tech)
                                   .OrderByDescending(d => d.BaseMarketValue)
                                   .FirstOrDefault();
            // The most valuable weapon at exactly the requested tier wins. Failing that, the most
            // valuable below it is taken. If only higher tiers exist the result is null. For
            // example, Spacer with no tagged Spacer weapon yields the priciest tagged Industrial
            // or lower weapon.
            if (exact != null) return exact;

            // Step 2: Lower tech only
            return tagged.Where(d => d.techLevel < tech)
                         .OrderByDescending(d => d.BaseMarketValue)
                         .FirstOrDefault();
        }

        /// <summary>
        /// The untagged pool is filtered the same way except for tags. The exact-tier pool is
        /// sorted ascending by value and the widened pool descending, and the entry at Count / 2 is
        /// returned. With 5 candidates that is index 2, the median.
        /// </summary>
        private ThingDef TryGetWeaponFallback(TechLevel tech, bool ranged)
        {
            // ◆ Any weapon of the exact tech level, otherwise of a lower tech level;
            //    the middle entry of the sorted pool is taken
            var pool = DefDatabase<ThingDef>.AllDefs
                .Where(d => d.equipmentType == EquipmentType.Primary
                    && d.IsWeapon && d.category == ThingCategory.Item
                    && d.BaseMarketValue > 5f && !d.IsIngestible
                    && d.IsRangedWeapon == ranged   // melee/ranged match
                    && d.techLevel == tech)          // exact tech matches only
                .OrderBy(d => d.BaseMarketValue)
                .ToList();

            // When no weapon matches the tier exactly, the pool widens to the requested tier and
            // every lower one.
            if (pool.Count == 0)
                pool = DefDatabase<ThingDef>.AllDefs
                    .Where(d => d.equipmentType == EquipmentType.Primary
                        && d.IsWeapon && d.category == ThingCategory.Item
                        && d.BaseMarketValue > 5f && !d.IsIngestible
                        && d.IsRangedWeapon == ranged
                        && d.techLevel <= tech)
                    .OrderByDescending(d => d.BaseMarketValue)
                    .ToList();

            if (pool.Count == 0) return null;
            return pool[pool.Count / 2];
        }

        // -------------------------
        // Armor by tech level and quality upgrade
        // ◆ kindDef is always given explicitly to the apparel generator
        // -------------------------
        private void ApplyArmorUpgrade(Pawn pawn, RememberedPawnData data)
        {
            // Generates starting apparel for the stored kind. Pieces below the tech floor are
            // removed and generation runs once more. Then, until one success is recorded, there is
            // a 30% chance of a one-step quality raise.
            if (pawn.apparel == null) return;

            // The kind is looked up again from the record and falls back to Colonist.
            PawnKindDef kindDef = DefDatabase<PawnKindDef>.GetNamedSilentFail(data.kindDefName)
                               ?? PawnKindDefOf.Colonist; // fallback

            try
            {
                PawnApparelGenerator.GenerateStartingApparelFor(pawn, new PawnGenerationRequest(
                    kindDef,
                    faction: null,
                    context: PawnGenerationContext.NonPlayer,
                    fixedGender: data.gender,
                    developmentalStages: DevelopmentalStage.Adult
                ));
            }
            catch (Exception ex) { Log.Warning($"[RW] 갑옷 생성 오류: {ex.Message}"); }

            // Remembered minimum tech enforcement (Neolithic+)
            int minTech = data.rememberedApparelTechInt > 0 ? data.rememberedApparelTechInt : (int)TechLevel.Neolithic;
            // The tech floor is the remembered apparel tech level, or Neolithic.
            // apparelTechLevelInt is raised to it and never lowered.
            if (data.apparelTechLevelInt < minTech) data.apparelTechLevelInt = minTech;

            // Remove undertech apparel and retry
            var toRemove = pawn.apparel.WornApparel
                .Where(a => (int)a.def.techLevel < data.apparelTechLevelInt).ToList();
            // Worn pieces below the floor are taken off. The second generation pass below runs
            // only if something was removed.
            foreach (var a in toRemove) pawn.apparel.Remove(a);

            // Retry armor generation after removal
            if (toRemove.Count > 0)
            {
                try
                {
                    PawnApparelGenerator.GenerateStartingApparelFor(pawn, new PawnGenerationRequest(
                        kindDef,
                        faction: null,
                        context: PawnGenerationContext.NonPlayer,
                        fixedGender: data.gender,
                        developmentalStages: DevelopmentalStage.Adult
                    ));
                }
                catch (Exception ex) { Log.Warning($"[RW] 갑옷 재생성 오류: {ex.Message}"); }
            }

            // Apparel quality upgrade (one time, 30% chance per visit)
            if (!data.armorWasUpgraded && Rand.Chance(ARMOR_UPGRADE_CHANCE))
            {
                // Only pieces from Normal up to Masterwork gain a step; Awful and Poor are left as
                // they are. armorWasUpgraded is set only when at least one piece changed, so a
                // visit with nothing eligible lets the roll happen again next time.
                bool upgraded = false;
                foreach (var a in pawn.apparel.WornApparel)
                {
                    CompQuality cq = a.TryGetComp<CompQuality>();
                    if (cq == null) continue;
                    QualityCategory cur = cq.Quality;
                    if (cur >= QualityCategory.Normal && cur < QualityCategory.Legendary)
                    {
                        cq.SetQuality(cur + 1, ArtGenerationContext.Colony);
                        upgraded = true;
                    }
                }
                if (upgraded)
                {
                    data.armorWasUpgraded = true;
                    Messages.Message("RW_ArmorUpgraded".Translate(pawn.LabelShort), pawn, MessageTypeDefOf.PositiveEvent, false);
                }
            }
        }

        // -------------------------
        // partner/child status
        // -------------------------
        private bool IsPartnerColonist(RememberedPawnData data)
        {
            // Looks for a free colonist on any map whose NameTriple first and last names equal the
            // partner's stored names.
            if (!data.hasPartner) return false;
            foreach (Map map in Find.Maps)
                foreach (Pawn colonist in map.mapPawns.FreeColonists)
                    if (colonist.Name is NameTriple nt
                        && nt.First == data.partnerFirstName
                        && nt.Last  == data.partnerLastName)
                        return true;
            return false;
        }

        // -------------------------
        // partner/child data generation
        // -------------------------

        private void GeneratePartnerAndChildren(RememberedPawnData data, Pawn pawn)
        {
            // Records without a faction def name get no partner. Every other record gets one, with
            // the opposite gender; Female and None both give a Male partner. The partner uses the
            // same kind.
            if (string.IsNullOrEmpty(data.factionDefName)) return;
            data.hasPartner = true;
            data.partnerGender = data.gender == Gender.Male ? Gender.Female : Gender.Male;
            data.partnerKindDefName = data.kindDefName;

            PawnKindDef partnerKind = DefDatabase<PawnKindDef>.GetNamedSilentFail(data.kindDefName)
                                   ?? PawnKindDefOf.Colonist;
            // A throwaway pawn of the kind supplies the name. A non-triple result, such as the
            // fallback "Unknown", takes the branch below, which keeps the pawn's last name.
            Name partnerName = GenerateNameForKind(partnerKind, data.partnerGender);
            if (partnerName is NameTriple pnt)
            {
                data.partnerFirstName = pnt.First;
                data.partnerLastName = pnt.Last;
                data.partnerNickName = pnt.Nick;
            }
            else
            {
                data.partnerFirstName = "Unknown";
                data.partnerLastName = data.lastName;
                data.partnerNickName = "Unknown";
            }

            // For example, a pawn remembered at 25 years passes the age check and then rolls 10%;
            // a 31-year-old never gets a child. At most one child is added.
            float parentAge = TicksToYears(data.ageBiologicalTicks);
            if (parentAge < AGE_MIN_FOR_CHILD || parentAge > AGE_MAX_FOR_CHILD) return;
            if (!Rand.Chance(CHILD_CHANCE)) return;

            ChildData child = new ChildData();
            child.gender = Rand.Bool ? Gender.Male : Gender.Female;
            // The child's first and nick names come from a generated pawn, while its last name is
            // forced to the remembered pawn's.
            Name childName = GenerateNameForKind(partnerKind, child.gender);
            if (childName is NameTriple cnt)
            {
                child.firstName = cnt.First;
                child.lastName = data.lastName;
                child.nickName = cnt.Nick;
            }
            else
            {
                child.firstName = "Child";
                child.lastName = data.lastName;
                child.nickName = "Child";
            }
            // The child starts at age 0 when remembered and ages only through the elapsed time
            // added at spawn. With the normal minimum of 8, it first appears on visits 8 years
            // (28,800,000 ticks) after remembering.
            child.ageBiologicalTicks = 0;
            child.ageChronologicalTicks = 0;
            data.children.Add(child);
        }

        /// <summary>
        /// Generates a full pawn only to take its name, then destroys it. Any exception yields
        /// NameSingle("Unknown").
        /// </summary>
        private Name GenerateNameForKind(PawnKindDef kindDef, Gender gender)
        {
            try
            {
                PawnGenerationRequest req = new PawnGenerationRequest(
                    kindDef, faction: null, context: PawnGenerationContext.NonPlayer,
                    fixedGender: gender,
                    developmentalStages: DevelopmentalStage.Adult
                );
                Pawn temp = PawnGenerator.GeneratePawn(req);
                Name name = temp.Name;
                temp.Destroy(DestroyMode.Vanish);
                return name;
            }
            catch { return new NameSingle("Unknown"); }
        }

        /// <summary>
        /// The partner is generated as an adult of the stored partner kind, or the main kind, and
        /// named from the record. It gets the main pawn's remembered ages plus elapsed time, so
        /// both are the same age. It is then spawned, given the presence hediff, has its exits
        /// cleared and is linked as Spouse.
        /// </summary>
        private Pawn SpawnPartner(RememberedPawnData data, PawnKindDef kindDef, Map map, Pawn mainPawn)
        {
            try
            {
                PawnKindDef pk = DefDatabase<PawnKindDef>.GetNamedSilentFail(data.partnerKindDefName) ?? kindDef;
                Pawn partner = PawnGenerator.GeneratePawn(new PawnGenerationRequest(
                    pk, faction: null, context: PawnGenerationContext.NonPlayer,
                    fixedGender: data.partnerGender,
                    developmentalStages: DevelopmentalStage.Adult
                ));
                partner.Name = new NameTriple(data.partnerFirstName, data.partnerNickName, data.partnerLastName);
                long elapsed = Find.TickManager.TicksGame - data.rememberedAtTick;
                partner.ageTracker.AgeBiologicalTicks = data.ageBiologicalTicks + elapsed;
                partner.ageTracker.AgeChronologicalTicks = data.ageChronologicalTicks + elapsed;
                GenSpawn.Spawn(partner, GetSpawnCell(map), map, WipeMode.Vanish);
                GivePresenceHediff(partner);
                // The partner has no record of its own, so the stay and flee checks, which look
                // pawns up by record names, never examine it after this call.
                BlockExit(partner);
                mainPawn.relations.AddDirectRelation(PawnRelationDefOf.Spouse, partner);
                return partner;
            }
            catch (Exception ex) { Log.Warning($"[RW] 파트너 스폰 오류: {ex}"); return null; }
        }

        /// <summary>
        /// Each stored child is spawned separately. A failure is logged and that child skipped
        /// without stopping the others.
        /// </summary>
        private void SpawnChildren(RememberedPawnData data, PawnKindDef kindDef, Map map,
            Pawn mainPawn, Pawn partner, long elapsed, float minAge)
        {
            foreach (ChildData cd in data.children)
            {
                try
                {
                    // For example, a child stored at 0 ticks returning 3 years (10,800,000 ticks)
                    // later is 3.0 years old. That is below both 5 and 8, so it is skipped.
                    long childBio = cd.ageBiologicalTicks + elapsed;
                    float childAge = TicksToYears(childBio);
                    if (childAge < minAge) continue;

                    // The fixed ages are passed to generation and then written again in ticks, so
                    // the stored tick values are what the pawn ends up with.
                    Pawn child = PawnGenerator.GeneratePawn(new PawnGenerationRequest(
                        kindDef, faction: null, context: PawnGenerationContext.NonPlayer,
                        fixedBiologicalAge: childAge,
                        fixedChronologicalAge: TicksToYears(cd.ageChronologicalTicks + elapsed),
                        fixedGender: cd.gender,
                        developmentalStages: DevelopmentalStage.Child | DevelopmentalStage.Adult
                    ));
                    child.Name = new NameTriple(cd.firstName, cd.nickName, cd.lastName);
                    child.ageTracker.AgeBiologicalTicks = childBio;
                    child.ageTracker.AgeChronologicalTicks = cd.ageChronologicalTicks + elapsed;
                    GenSpawn.Spawn(child, GetSpawnCell(map), map, WipeMode.Vanish);
                    GivePresenceHediff(child);
                    BlockExit(child);
                    // The child is marked as the Parent relation of the main pawn, and of the
                    // partner when one spawned.
                    mainPawn.relations.AddDirectRelation(PawnRelationDefOf.Parent, child);
                    if (partner != null) partner.relations.AddDirectRelation(PawnRelationDefOf.Parent, child);
                }
                catch (Exception ex) { Log.Warning($"[RW] 자녀 스폰 오류: {ex}"); }
            }
        }

        // -------------------------
        // Spawn cell
        // -------------------------
        private IntVec3 GetSpawnCell(Map map)
        {
            // Prefers a random standable, unfogged edge cell and falls back to any random edge
            // cell.
            if (!CellFinder.TryFindRandomEdgeCellWith(c => c.Standable(map) && !c.Fogged(map), map, 0f, out IntVec3 cell))
                cell = CellFinder.RandomEdgeCell(map);
            return cell;
        }

        // -------------------------
        // Skills (max 20)
        // -------------------------
        private void ApplyEnhancedSkills(Pawn pawn, RememberedPawnData data)
        {
            // Rolls how many skills to raise: below 0.6 gives 0 (60%), below 0.85 gives 1 (25%),
            // otherwise 2 (15%). skillLevels only decides which skills are eligible; the
            // increments apply to the freshly generated levels.
            if (pawn.skills == null) return;
            float r = Rand.Value;
            int count = r < 0.6f ? 0 : r < 0.85f ? 1 : 2;
            if (count == 0) return;

            List<string> available = new List<string>();
            foreach (var skillRec in pawn.skills.skills)
                if (data.skillLevels.ContainsKey(skillRec.def.defName)) available.Add(skillRec.def.defName);

            // Shuffling makes the raised skills a random pick from those present both on the pawn
            // and in the record.
            available.Shuffle();
            int applied = 0;
            foreach (string skillName in available)
            {
                if (applied >= count) break;
                SkillRecord record = pawn.skills.GetSkill(DefDatabase<SkillDef>.GetNamed(skillName));
                if (record == null) continue;
                // Adds 1 or 2 with a cap of 20, so a generated Shooting 19 plus 2 becomes 20.
                record.Level = Math.Min(record.Level + Rand.RangeInclusive(1, 2), 20);
                applied++;
            }
        }

        // -------------------------
        // Traits
        // -------------------------
        private void RestoreTraits(Pawn pawn, RememberedPawnData data)
        {
            // The generated traits are cleared and the stored ones regained. traitDegrees is read
            // by the same index, with 0 when it is shorter. Trait defs no longer loaded are
            // skipped.
            if (data.traitDefNames == null || data.traitDefNames.Count == 0) return;
            if (pawn.story?.traits == null) return;
            pawn.story.traits.allTraits.Clear();
            for (int i = 0; i < data.traitDefNames.Count; i++)
            {
                TraitDef def = DefDatabase<TraitDef>.GetNamedSilentFail(data.traitDefNames[i]);
                if (def == null) continue;
                int degree = i < data.traitDegrees.Count ? data.traitDegrees[i] : 0;
                pawn.story.traits.GainTrait(new Trait(def, degree));
            }
        }

        // -------------------------
        // ** Appearance restoration **
        // -------------------------
        private void RestoreAppearance(Pawn pawn, RememberedPawnData data)
        {
            // Each stored hair, body and head def is applied only if it still resolves, and
            // otherwise the generated look stays. Hair color is applied when its hex parses.
            if (pawn.story == null) return;

            if (!string.IsNullOrEmpty(data.hairDefName))
            {
                HairDef hDef = DefDatabase<HairDef>.GetNamedSilentFail(data.hairDefName);
                if (hDef != null) pawn.story.hairDef = hDef;
            }
            if (!string.IsNullOrEmpty(data.hairColorHex) && TryHexToColor(data.hairColorHex, out Color hairColor))
                pawn.story.HairColor = hairColor;

            if (!string.IsNullOrEmpty(data.bodyTypeDefName))
            {
                BodyTypeDef btDef = DefDatabase<BodyTypeDef>.GetNamedSilentFail(data.bodyTypeDefName);
                if (btDef != null) pawn.story.bodyType = btDef;
            }

            if (!string.IsNullOrEmpty(data.headTypeDefName))
            {
                HeadTypeDef htDef = DefDatabase<HeadTypeDef>.GetNamedSilentFail(data.headTypeDefName);
                if (htDef != null) pawn.story.headType = htDef;
            }

            // Skin color/melanin restoration (reflection)
            if (!string.IsNullOrEmpty(data.skinColorHex) && TryHexToColor(data.skinColorHex, out Color skinColor))
            {
                // Skin color is written through reflection. Melanin is restored only when the
                // stored value is above 0, so a stored 0 is not applied.
                TrySetViaReflection(pawn.story, "SkinColorBase", skinColor);
                if (data.melanin > 0f)
                    TrySetViaReflection(pawn.story, "melanin", data.melanin);
            }

            // Beard/Tattoo (via reflection)
            if (!string.IsNullOrEmpty(data.beardDefName))
            {
                BeardDef b = DefDatabase<BeardDef>.GetNamedSilentFail(data.beardDefName);
                if (b != null) TrySetViaReflection(pawn.story, "beardDef", b);
            }
            if (!string.IsNullOrEmpty(data.faceTattooDefName))
            {
                TattooDef t = DefDatabase<TattooDef>.GetNamedSilentFail(data.faceTattooDefName);
                if (t != null) TrySetViaReflection(pawn.story, "faceTattoo", t);
            }
            if (!string.IsNullOrEmpty(data.bodyTattooDefName))
            {
                TattooDef t = DefDatabase<TattooDef>.GetNamedSilentFail(data.bodyTattooDefName);
                if (t != null) TrySetViaReflection(pawn.story, "bodyTattoo", t);
            }

            // Keys have the form "TypeName.member"; a key that does not split into exactly two
            // parts is skipped. The comp is matched by short or full type name. When no comp
            // matches, the same member name is tried on the pawn's story.
            foreach (var kv in data.extendedAppearance)
            {
                try
                {
                    // Saved in "ComponentType.fieldName" format
                    string[] parts = kv.Key.Split('.');
                    if (parts.Length != 2) continue;
                    string compTypeName = parts[0];
                    string compFieldName = parts[1];

                    ThingComp targetComp = pawn.AllComps?.FirstOrDefault(c =>
                        c.GetType().Name == compTypeName ||
                        c.GetType().FullName == compTypeName);

                    if (targetComp != null)
                        TrySetDefOnObject(targetComp, compFieldName, kv.Value);
                    else
                        TrySetDefOnObject(pawn.story, compFieldName, kv.Value);
                }
                catch (Exception ex) { Log.Warning($"[RW] 모드 외형 복원 실패 ({kv.Key}): {ex.Message}"); }
            }

            // The pawn's graphics are marked dirty so the restored looks are drawn instead of
            // cached generated ones.
            pawn.Drawer?.renderer?.SetAllGraphicsDirty();
        }

        // ◆ Sets a Def (resolved by defName) or string member via reflection
        private static void TrySetDefOnObject(object target, string memberName, string defName)
        {
            // The member is looked up as a field first and then as a property. A Def-typed member
            // is resolved by defName through DefDatabase of the member's declared type. A string
            // member receives the text as is. Members of any other type are left untouched.
            if (target == null || string.IsNullOrEmpty(memberName) || string.IsNullOrEmpty(defName)) return;

            Type type = target.GetType();
            Type memberType = null;

            FieldInfo fi = type.GetField(memberName, BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
            PropertyInfo pi = fi == null ? type.GetProperty(memberName, BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic) : null;

            if (fi != null) memberType = fi.FieldType;
            else if (pi != null) memberType = pi.PropertyType;
            else return;

            if (typeof(Def).IsAssignableFrom(memberType))
            {
                Type defDbType = typeof(DefDatabase<>).MakeGenericType(memberType);
                // The two-argument GetNamedSilentFail overload is preferred and called with true.
                // Otherwise whichever public static overload exists is called with the name alone.
                MethodInfo method = defDbType.GetMethod("GetNamedSilentFail", BindingFlags.Public | BindingFlags.Static, null, new Type[] { typeof(string), typeof(bool) }, null)
                                 ?? defDbType.GetMethod("GetNamedSilentFail", BindingFlags.Public | BindingFlags.Static);
                if (method == null) return;

                object resolvedVal = method.GetParameters().Length == 2
                    ? method.Invoke(null, new object[] { defName, true })
                    : method.Invoke(null, new object[] { defName });

                // A name that does not resolve leaves the member unchanged. Properties are set
                // only when writable.
                if (resolvedVal == null) return;
                if (fi != null) fi.SetValue(target, resolvedVal);
                else if (pi != null && pi.CanWrite) pi.SetValue(target, resolvedVal);
            }
            else if (memberType == typeof(string))
            {
                if (fi != null) fi.SetValue(target, defName);
                else if (pi != null && pi.CanWrite) pi.SetValue(target, defName);
            }
        }

        /// <summary>
        /// Writes a field if one exists, otherwise a writable property. The value is passed through
        /// unconverted, and a missing member does nothing.
        /// </summary>
        private static void TrySetViaReflection(object target, string memberName, object value)
        {
            if (target == null) return;
            Type type = target.GetType();
            FieldInfo fi = type.GetField(memberName, BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
            if (fi != null) { fi.SetValue(target, value); return; }
            PropertyInfo pi = type.GetProperty(memberName, BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
            if (pi != null && pi.CanWrite) pi.SetValue(target, value);
        }

        // -------------------------
        // Permanent Scar (after a major injury)
        // -------------------------
        private void ApplyPermanentWounds(Pawn pawn, RememberedPawnData data)
        {
            // Adds the major-injury hediff to a random part on return visits after a major injury,
            // and only if the pawn does not already have it.
            if (data.visitCount == 0 || !data.hasMajorInjury)
                return;
            HediffDef scarDef = DefDatabase<HediffDef>.GetNamedSilentFail("RW_MajorInjury");
            if (scarDef == null)
                return;
            BodyPartRecord part = GetRandomBodyPart(pawn);
            if (part != null && !pawn.health.hediffSet.HasHediff(scarDef))
                pawn.health.AddHediff(HediffMaker.MakeHediff(scarDef, pawn, part), part);
        }

        /// <summary>
        /// Picks a random present body part whose def name contains neither "Brain" nor "Heart". An
        /// empty list gives null, which both callers check.
        /// </summary>
        private BodyPartRecord GetRandomBodyPart(Pawn pawn) =>
            pawn.health.hediffSet.GetNotMissingParts()
                .Where(p => !p.def.defName.Contains("Brain") && !p.def.defName.Contains("Heart"))
                .ToList()
                .RandomElementWithFallback();

        // -------------------------
        // next visit time
        // -------------------------
        private void SetNextVisitTime(RememberedPawnData data, long currentTick)
        {
            // Picks 1 to 5 visits per year and spaces the next visit by a year divided by that
            // count, plus or minus 20%. For example, 4 gives a 900,000-tick base with 180,000
            // variance, so the next visit falls 720,000 to 1,080,000 ticks later.
            int visitsPerYear = Rand.RangeInclusive(MIN_VISITS, MAX_VISITS);
            long baseInterval = TICKS_PER_YEAR / visitsPerYear;
            long variance = (long)(baseInterval * 0.2f);
            data.nextVisitTick = currentTick + baseInterval + (long)Rand.Range(-variance, variance);
        }

        // -------------------------
        // Find visitors on maps
        // -------------------------
        private Pawn FindVisitorOnMap(RememberedPawnData data, Map map)
        {
            // Returns the first living spawned pawn whose NameTriple first and last names match
            // the record, whichever faction it belongs to.
            foreach (Pawn p in map.mapPawns.AllPawnsSpawned)
            {
                if (p.Dead) continue;
                if (p.Name is NameTriple nt && nt.First == data.firstName && nt.Last == data.lastName)
                    return p;
            }
            return null;
        }

        // -------------------------
        // Public API
        // -------------------------
        public void RememberPawn(Pawn pawn)
        {
            // A pawn counts as already remembered when any record has the same first name, and
            // then nothing is added.
            if (IsRemembered(pawn)) return;

            RememberedPawnData data = new RememberedPawnData();

            if (pawn.Name is NameTriple nameTriple)
            {
                data.firstName = nameTriple.First;
                data.nickName = nameTriple.Nick;
                data.lastName = nameTriple.Last;
            }
            else
            {
                // Pawns without a triple name store their label as both first and nick name with
                // an empty last name. FindDataForPawn looks such pawns up the same way.
                data.firstName = pawn.LabelShort;
                data.nickName = pawn.LabelShort;
                data.lastName = "";
            }

            // Stores the kind name, defaulting to "Human", and the faction def name. A null
            // faction name later disables the partner and the friendliness refresh at spawn.
            data.kindDefName = pawn.kindDef?.defName ?? "Human";
            data.factionDefName = pawn.Faction?.def?.defName;
            data.gender = pawn.gender;
            // Friendliness at the moment of remembering is stored. SpawnRememberedVisitor may
            // overwrite it at each visit.
            data.isFriendly = IsFriendlyFaction(pawn);

            if (pawn.skills != null)
                foreach (var skill in pawn.skills.skills)
                    data.skillLevels[skill.def.defName] = skill.Level;

            if (pawn.story?.traits != null)
                foreach (var trait in pawn.story.traits.allTraits)
                {
                    data.traitDefNames.Add(trait.def.defName);
                    data.traitDegrees.Add(trait.Degree);
                }

            if (pawn.story != null)
            {
                data.hairDefName = pawn.story.hairDef?.defName;
                data.bodyTypeDefName = pawn.story.bodyType?.defName;
                data.headTypeDefName = pawn.story.headType?.defName;
                // Hair and skin colors are stored as hex through ColorToHex.
                data.hairColorHex = ColorToHex(pawn.story.HairColor);

                // skin color/melanin (reflection)
                Color skinColor = GetSkinColor(pawn);
                data.skinColorHex = ColorToHex(skinColor);

                float melanin = GetMelanin(pawn);
                // GetMelanin returns -1 when the field is missing, and then the stored melanin
                // keeps its default.
                if (melanin >= 0f) data.melanin = melanin;

                // Beard and tattoo def names are read through reflection and are null when the
                // member is absent or unset.
                data.beardDefName = GetDefNameViaReflection(pawn.story, "beardDef");
                data.faceTattooDefName = GetDefNameViaReflection(pawn.story, "faceTattoo");
                data.bodyTattooDefName = GetDefNameViaReflection(pawn.story, "bodyTattoo");
            }

            // Mod appearance from comps
            SaveExtendedAppearance(pawn, data);

            // Both ages are stored with the current tick, so each later spawn can add the time
            // passed since then.
            data.ageBiologicalTicks = pawn.ageTracker.AgeBiologicalTicks;
            data.ageChronologicalTicks = pawn.ageTracker.AgeChronologicalTicks;
            data.rememberedAtTick = Find.TickManager.TicksGame;
            // The first visit comes 0.5 to 1.5 years later, that is 1,800,000 to 5,400,000 ticks.
            data.nextVisitTick = data.rememberedAtTick + (long)Rand.Range(TICKS_PER_YEAR / 2f, TICKS_PER_YEAR * 1.5f);
            data.visitCount = 0;
            data.isCurrentlyVisiting = false;
            // A weaponDegradation of 1 means no degradation. EnsureWeapon lowers quality only when
            // it is below 1.
            data.weaponDegradation = 1f;

            // ◆ Remember the tech level of weapon and apparel
            if (pawn.equipment?.Primary != null)
            {
                // The equipped weapon's tech level sets both the floor and the starting tier.
                // Without a weapon both stay 0 and EnsureWeapon picks the start later.
                int wTech = (int)pawn.equipment.Primary.def.techLevel;
                data.rememberedWeaponTechInt = wTech;
                data.weaponTechLevelInt = wTech;
            }

            if (pawn.apparel != null && pawn.apparel.WornApparelCount > 0)
            {
                // The highest tech level among worn apparel sets both the apparel floor and the
                // current apparel tier.
                int aTech = pawn.apparel.WornApparel.Max(a => (int)a.def.techLevel);
                data.rememberedApparelTechInt = aTech;
                data.apparelTechLevelInt = aTech;
            }

            // Runs after the name, kind, faction, gender and age fields are filled, because
            // partner and child generation read them.
            GeneratePartnerAndChildren(data, pawn);
            rememberedPawns.Add(data);
            Messages.Message("RW_PawnRemembered".Translate(pawn.LabelShort), MessageTypeDefOf.PositiveEvent, false);
        }

        // Saves appearance fields of face/eye/mouth/animation comps
        private static void SaveExtendedAppearance(Pawn pawn, RememberedPawnData data)
        {
            // Scans comps whose type name contains Face, Facial, Anim, Eye or Mouth, ignoring
            // case. For each, it tries every member name in the list as a field and then as a
            // property.
            if (pawn.AllComps == null) return;

            // The list holds both capitalized and lowercase spellings, so either naming style in a
            // comp is found.
            string[] fields = { "EyeDef", "BrowDef", "MouthDef", "NoseDef", "eyeDef", "browDef", "mouthDef", "noseDef",
                                "LeftEyeDef", "RightEyeDef", "wrinkleDef", "WrinkleDef", "earDef", "EarDef", "facialHairDef", "FacialHairDef" };

            foreach (var comp in pawn.AllComps)
            {
                Type compType = comp.GetType();
                string typeName = compType.Name;

                // Only comp types related to appearance
                bool isAppearanceComp =
                    typeName.IndexOf("Face", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    typeName.IndexOf("Facial", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    typeName.IndexOf("Anim", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    typeName.IndexOf("Eye", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    typeName.IndexOf("Mouth", StringComparison.OrdinalIgnoreCase) >= 0;
                if (!isAppearanceComp) continue;

                foreach (var fieldName in fields)
                {
                    try
                    {
                        // Create unique keys in Comp.FieldName format
                        // Using Type. Name instead of FullName, clearer when debugging through Xml.
                        string compKey = typeName + "." + fieldName;
                        // The first value found for a key is kept; later matches under the same
                        // key are skipped.
                        if (data.extendedAppearance.ContainsKey(compKey)) continue;

                        object val = null;
                        FieldInfo fi = compType.GetField(fieldName, BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
                        if (fi != null)
                            val = fi.GetValue(comp);
                        else
                        {
                            PropertyInfo pi = compType.GetProperty(fieldName, BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
                            if (pi != null) val = pi.GetValue(comp);
                        }

                        if (val == null) continue;

                        // Def values are stored by defName and non-empty strings as they are. Any
                        // other value type is not saved.
                        if (val is Def defVal && !string.IsNullOrEmpty(defVal.defName))
                            data.extendedAppearance[compKey] = defVal.defName;
                        else if (val is string strVal && !string.IsNullOrEmpty(strVal)) // Protect against field values with null/empty strings
                            data.extendedAppearance[compKey] = strVal;
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Prefers a SkinColorBase property holding a Color, then the story's SkinColor, and uses
        /// white when the pawn has no story.
        /// </summary>
        private static Color GetSkinColor(Pawn pawn)
        {
            // SkinColorBase preferred
            PropertyInfo pi = pawn.story?.GetType().GetProperty("SkinColorBase",
                BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
            if (pi != null)
            {
                object val = pi.GetValue(pawn.story);
                if (val is Color c) return c;
            }
            return pawn.story?.SkinColor ?? Color.white;
        }

        /// <summary>
        /// Returns -1 when there is no story or no float melanin field, so RememberPawn can tell a
        /// missing value apart.
        /// </summary>
        private static float GetMelanin(Pawn pawn)
        {
            if (pawn.story == null) return -1f;
            FieldInfo fi = pawn.story.GetType().GetField("melanin",
                BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);

            if (fi != null)
            {
                object val = fi.GetValue(pawn.story);
                if (val is float f) return f;
            }
            return -1f;
        }

        /// <summary>
        /// Reads the member as a field first, then as a property when the field is absent or null.
        /// The defName is returned only when the value is a Def.
        /// </summary>
        private static string GetDefNameViaReflection(object target, string memberName)
        {
            if (target == null) return null;
            Type type = target.GetType();
            FieldInfo fi = type.GetField(memberName, BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
            object val = fi?.GetValue(target);

            if (val == null)
            {
                PropertyInfo pi = type.GetProperty(memberName, BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
                val = pi?.GetValue(target);
            }
            return (val as Def)?.defName;
        }

        /// <summary>
        /// Removes every record whose first name matches, which includes records of other pawns
        /// that share that first name.
        /// </summary>
        public void ForgetPawn(Pawn pawn)
        {
            string name = pawn.Name is NameTriple nt ? nt.First : pawn.LabelShort;
            rememberedPawns.RemoveAll(d => d.firstName == name);
            Messages.Message("RW_PawnForgotten".Translate(pawn.LabelShort), MessageTypeDefOf.NeutralEvent, false);
        }

        /// <summary>
        /// Matching is on first name only; for pawns without a triple name the label is used.
        /// </summary>
        public bool IsRemembered(Pawn pawn)
        {
            string name = pawn.Name is NameTriple nt ? nt.First : pawn.LabelShort;
            return rememberedPawns.Any(d => d.firstName == name);
        }

        /// <summary>Clears the visiting flags when the visitor leaves the map.</summary>
        public void OnVisitorLeft(Pawn pawn)
        {
            // The first record with the pawn's first name has its visiting, staying and fleeing
            // flags cleared, which lets the next due visit spawn it again.
            string name = pawn.Name is NameTriple nt ? nt.First : pawn.LabelShort;
            RememberedPawnData data = rememberedPawns.FirstOrDefault(x => x.firstName == name);
            if (data == null) return;
            Messages.Message("RW_VisitorLeft".Translate(pawn.LabelShort), pawn, MessageTypeDefOf.NeutralEvent, false);
            data.isCurrentlyVisiting = false;
            data.isStaying = false;
            data.isFleeing = false;
        }

        /// <summary>
        /// Spawns every record not already visiting, ignoring MAX_SIMULTANEOUS and nextVisitTick,
        /// with the dev child age. The schedule is not advanced.
        /// </summary>
        public void DevForceSpawnAll()
        {
            Map map = Find.Maps.FirstOrDefault(m => m.IsPlayerHome);
            if (map == null) { Log.Warning("[RW] 홈 맵 없음"); return; }
            int n = 0;
            foreach (var data in rememberedPawns)
            {
                if (data.isCurrentlyVisiting) continue;
                SpawnRememberedVisitor(data, map, true);
                n++;
            }
            Messages.Message($"[Dev] {n}명 소환됨.", MessageTypeDefOf.NeutralEvent, false);
        }

        /// <summary>
        /// Spawns one record at once unless it is already visiting, in which case only a message is
        /// shown.
        /// </summary>
        public void DevForceSpawn(RememberedPawnData data)
        {
            Map map = Find.Maps.FirstOrDefault(m => m.IsPlayerHome);
            if (map == null) return;
            if (data.isCurrentlyVisiting)
                Messages.Message("[Dev] " + data.firstName + "은(는) 이미 방문 중.", MessageTypeDefOf.NeutralEvent, false);
            else
                SpawnRememberedVisitor(data, map, true);
        }

        /// <summary>
        /// Returns the stored list itself, so changes made by callers affect the saved data.
        /// </summary>
        public List<RememberedPawnData> GetRememberedPawns() => rememberedPawns;
        public RememberedPawnData FindDataForPawn(Pawn pawn)
        {
            // Matches both first and last name. Pawns without a triple name use their label and an
            // empty last name, the same values RememberPawn stores for them.
            if (pawn?.Name == null) return null;
            string first = pawn.Name is NameTriple nt ? nt.First : pawn.LabelShort;
            string last  = pawn.Name is NameTriple nt2 ? nt2.Last : "";
            return rememberedPawns.FirstOrDefault(d => d.firstName == first && d.lastName == last);
        }
    }
}
