// Stand-in of the game's world for running the mod here; not the game. It holds the game and its
// components, ticks, maps with spawned things, cells, factions, hostility, chance, messages,
// letters, jobs and lords.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using RimWorld;
using Verse;
using Verse.AI;
using Verse.AI.Group;

namespace Verse
{
    public interface IExposable
    {
        void ExposeData();
    }

    public abstract class GameComponent : IExposable
    {
        public virtual void ExposeData() { }
        public virtual void GameComponentTick() { }
    }

    public class Game : IExposable
    {
        public List<GameComponent> components = new List<GameComponent>();
        public TickManager tickManager = new TickManager();
        public List<Map> Maps = new List<Map>();
        public FactionManager factionManager = new FactionManager();
        public LetterStack letterStack = new LetterStack();

        /// <summary>Every non-abstract GameComponent of the loaded mods is built through its (Game) constructor.</summary>
        public Game()
        {
            foreach (Type type in GameHost.ModAssemblies.SelectMany(a => a.GetTypes()))
                if (typeof(GameComponent).IsAssignableFrom(type) && !type.IsAbstract)
                    components.Add((GameComponent)Activator.CreateInstance(type, this));
        }

        public T GetComponent<T>() where T : GameComponent => components.OfType<T>().FirstOrDefault();

        /// <summary>Each component is kept under a node named by its type.</summary>
        public void ExposeData()
        {
            Scribe_Values.Look(ref tickManager.ticksGame, "ticksGame");
            foreach (GameComponent component in components)
                if (Scribe.EnterNode(component.GetType().Name))
                {
                    component.ExposeData();
                    Scribe.ExitNode();
                }
        }
    }

    public static class Current
    {
        public static Game Game { get; set; }
    }

    public class TickManager
    {
        internal int ticksGame;
        public int TicksGame => ticksGame;

        /// <summary>
        /// Only the game components are ticked here. RimWorld's tick also advances maps, the things
        /// on them and the world.
        /// </summary>
        public void DoSingleTick()
        {
            ticksGame++;
            foreach (GameComponent component in Current.Game.components.ToList())
                component.GameComponentTick();
        }
    }

    public static class Find
    {
        public static TickManager TickManager => Current.Game.tickManager;
        public static List<Map> Maps => Current.Game.Maps;
        public static FactionManager FactionManager => Current.Game.factionManager;
        public static LetterStack LetterStack => Current.Game.letterStack;
        public static WindowStack WindowStack { get; } = new WindowStack();
    }

    public class MapPawns
    {
        readonly Map map;
        public MapPawns(Map map) { this.map = map; }
        public List<Pawn> AllPawnsSpawned => map.things.OfType<Pawn>().ToList();
        public List<Pawn> FreeColonists => AllPawnsSpawned.Where(p => p.IsColonist).ToList();
    }

    public class Map
    {
        public bool IsPlayerHome = true;
        public IntVec3 Size = new IntVec3(100, 0, 100);
        public List<Thing> things = new List<Thing>();
        public List<Lord> lords = new List<Lord>();
        public MapPawns mapPawns;

        public Map() { mapPawns = new MapPawns(this); }

        internal void Add(Thing thing) => things.Add(thing);
        internal void Remove(Thing thing) => things.Remove(thing);
    }

    public struct IntVec3
    {
        public int x, y, z;
        public IntVec3(int x, int y, int z) { this.x = x; this.y = y; this.z = z; }

        public float DistanceTo(IntVec3 other) => (float)Math.Sqrt((x - other.x) * (x - other.x) + (z - other.z) * (z - other.z));
        public bool InBounds(Map map) => x >= 0 && z >= 0 && x < map.Size.x && z < map.Size.z;
        /// <summary>
        /// Here a cell is standable whenever it lies inside the map. RimWorld also requires the
        /// cell to be walkable and free of things that block standing.
        /// </summary>
        public bool Standable(Map map) => InBounds(map);
        /// <summary>This stand-in has no fog of war.</summary>
        public bool Fogged(Map map) => false;
        public override string ToString() => $"({x}, {y}, {z})";
    }

    public static class CellFinder
    {
        public static IntVec3 RandomEdgeCell(Map map)
        {
            int along = Rand.RangeInclusive(0, map.Size.x - 1);
            switch (Rand.RangeInclusive(0, 3))
            {
                case 0: return new IntVec3(along, 0, 0);
                case 1: return new IntVec3(along, 0, map.Size.z - 1);
                case 2: return new IntVec3(0, 0, along);
                default: return new IntVec3(map.Size.x - 1, 0, along);
            }
        }

        /// <summary>
        /// The road chance is ignored here. Each of the up to 100 tries is a uniform random edge
        /// cell, and on failure the result is the default (0, 0, 0).
        /// </summary>
        public static bool TryFindRandomEdgeCellWith(Predicate<IntVec3> validator, Map map, float roadChance, out IntVec3 result)
        {
            for (int i = 0; i < 100; i++)
            {
                result = RandomEdgeCell(map);
                if (validator(result)) return true;
            }
            result = default;
            return false;
        }
    }
}

namespace RimWorld
{
    public static class RCellFinder
    {
        /// <summary>A cell 10 to 20 cells away from a colonist of the pawn's map.</summary>
        public static bool TryFindRandomSpotJustOutsideColony(Pawn pawn, out IntVec3 result)
        {
            result = pawn.Position;
            List<Pawn> colonists = pawn.Map?.mapPawns.FreeColonists;
            if (colonists == null || colonists.Count == 0) return false;
            IntVec3 center = colonists.RandomElementWithFallback().Position;
            for (int i = 0; i < 100; i++)
            {
                var cell = new IntVec3(center.x + Rand.RangeInclusive(-20, 20), 0, center.z + Rand.RangeInclusive(-20, 20));
                float distance = cell.DistanceTo(center);
                if (distance < 10f || distance > 20f || !cell.Standable(pawn.Map)) continue;
                result = cell;
                return true;
            }
            return false;
        }

        public static bool TryFindRandomPawnEntryCell(out IntVec3 result, Map map, float roadChance) =>
            CellFinder.TryFindRandomEdgeCellWith(c => c.Standable(map), map, roadChance, out result);
    }

    public enum FactionRelationKind { Hostile, Neutral, Ally }

    public class Faction
    {
        public FactionDef def;
        public bool IsPlayer => def.isPlayer;
        public static Faction OfPlayer => Find.FactionManager.OfPlayer;

        /// <summary>A faction is its own ally; a permanent enemy is hostile to all others; the rest are neutral.</summary>
        public FactionRelationKind RelationKindWith(Faction other)
        {
            if (other == this) return FactionRelationKind.Ally;
            if (def.permanentEnemy || other.def.permanentEnemy) return FactionRelationKind.Hostile;
            return FactionRelationKind.Neutral;
        }
    }

    public class FactionManager
    {
        public List<Faction> AllFactions = new List<Faction>();
        public Faction OfPlayer => AllFactions.FirstOrDefault(f => f.IsPlayer);
        public Faction FirstFactionOfDef(FactionDef def) => AllFactions.FirstOrDefault(f => f.def == def);
    }

    public static class GenHostility
    {
        /// <summary>A manhunter is hostile to everyone; a pawn with no faction only to permanent enemies.</summary>
        public static bool HostileTo(Thing a, Thing b)
        {
            if (a == b) return false;
            if ((a as Pawn)?.MentalStateDef?.defName == "Manhunter" || (b as Pawn)?.MentalStateDef?.defName == "Manhunter")
                return true;
            Faction fa = (a as Pawn)?.Faction, fb = (b as Pawn)?.Faction;
            if (fa == null || fb == null) return (fa ?? fb)?.def.permanentEnemy ?? false;
            return fa.RelationKindWith(fb) == FactionRelationKind.Hostile;
        }
    }
}

namespace Verse
{
    public static class Rand
    {
        /// <summary>
        /// This is an unseeded System.Random. Unlike RimWorld's Rand, it cannot be seeded or
        /// pushed, so runs are not repeatable.
        /// </summary>
        static readonly Random random = new Random();

        public static float Value => (float)random.NextDouble();
        public static bool Bool => Value < 0.5f;
        public static bool Chance(float chance) => Value < chance;
        public static float Range(float min, float max) => min + Value * (max - min);
        public static int RangeInclusive(int min, int max) => random.Next(min, max + 1);
    }

    public static class GenCollection
    {
        public static void Shuffle<T>(this IList<T> list)
        {
            for (int i = list.Count - 1; i > 0; i--)
            {
                int j = Rand.RangeInclusive(0, i);
                (list[i], list[j]) = (list[j], list[i]);
            }
        }

        public static List<T> Shuffled<T>(this IEnumerable<T> items)
        {
            List<T> list = items.ToList();
            list.Shuffle();
            return list;
        }

        public static T RandomElementWithFallback<T>(this IList<T> list, T fallback = default) =>
            list.Count == 0 ? fallback : list[Rand.RangeInclusive(0, list.Count - 1)];
    }

    public static class Log
    {
        public static void Message(string text) => GameHost.Report(text);
        public static void Warning(string text) => GameHost.Report("Warning: " + text);
        public static void Error(string text) => GameHost.Report("Error: " + text);
    }

    public static class Messages
    {
        /// <summary>
        /// Both overloads print the text through the host and ignore the target, type and history
        /// flag. RimWorld shows the message on screen instead.
        /// </summary>
        public static void Message(string text, MessageTypeDef def, bool historical = true) =>
            GameHost.Report("Message: " + text);

        public static void Message(string text, Thing lookTarget, MessageTypeDef def, bool historical = true) =>
            GameHost.Report("Message: " + text);
    }

    public class LetterStack
    {
        public void ReceiveLetter(string label, string text, LetterDef def, Thing lookTarget = null) =>
            GameHost.Report($"Letter ({def.defName}) {label}: {text}");
    }
}

namespace Verse.AI
{
    public enum LocomotionUrgency { Amble, Walk, Sprint }
    public enum JobCondition { None, Incompletable, InterruptForced }

    public class Job
    {
        public JobDef def;
        public IntVec3 targetA;
        public bool exitMapOnArrival;
        public LocomotionUrgency locomotionUrgency = LocomotionUrgency.Walk;
    }

    public static class JobMaker
    {
        public static Job MakeJob(JobDef def, IntVec3 target) => new Job { def = def, targetA = target };
    }

    public class PawnDuty
    {
        public DutyDef def;
        public PawnDuty(DutyDef def) { this.def = def; }
    }

    public class Pawn_JobTracker
    {
        public Pawn pawn;
        public Job curJob;
        public Pawn_JobTracker(Pawn pawn) { this.pawn = pawn; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void StartJob(Job newJob, JobCondition lastJobEndCondition = JobCondition.None) => curJob = newJob;

        public void EndCurrentJob(JobCondition condition) => curJob = null;

        /// <summary>The pawn reaches its job's target; an exit job then takes it off the map.</summary>
        public void ArriveAtTarget()
        {
            if (curJob == null) return;
            pawn.Position = curJob.targetA;
            if (curJob.exitMapOnArrival) pawn.ExitMap();
            else curJob = null;
        }
    }
}

namespace Verse.AI.Group
{
    /// <summary>A group of pawns on a map that gives each of them its duty.</summary>
    public class Lord
    {
        public DutyDef duty;
        public List<Pawn> ownedPawns = new List<Pawn>();

        public Lord(DutyDef duty, Map map)
        {
            this.duty = duty;
            map.lords.Add(this);
        }

        public void AddPawn(Pawn pawn)
        {
            ownedPawns.Add(pawn);
            pawn.mindState.duty = new PawnDuty(duty);
        }

        public void RemovePawn(Pawn pawn) => ownedPawns.Remove(pawn);
    }

    public static class LordUtility
    {
        public static Lord GetLord(this Pawn pawn) => pawn.Map?.lords.FirstOrDefault(l => l.ownedPawns.Contains(pawn));
    }
}

namespace RimWorld.Planet
{
    /// <summary>The mod only imports this namespace; the world map is not played here.</summary>
    public class WorldObject { }
}
