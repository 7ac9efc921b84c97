using System.Collections.Generic;
using System.Linq;
using RememberedWanderers;
using RimWorld;
using Verse;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RememberedWanderers.Tests
{
    /// <summary>Starts a game with the mod loaded, as the host does, and reaches the mod through it.</summary>
    public abstract class GameTest
    {
        protected readonly int mark;

        protected GameTest()
        {
            GameHost.Out = null;
            GameHost.LoadMod();
            GameHost.NewGame();
            Prefs.DevMode = false;
            Find.WindowStack.Windows.Clear();
            mark = GameHost.Received.Count;
        }

        protected static RememberedWanderersGameComponent Comp => Current.Game.GetComponent<RememberedWanderersGameComponent>();
        protected List<string> Received => GameHost.Received.Skip(mark).ToList();
        protected static Map HomeMap => GameHost.HomeMap;

        protected static Faction FactionOf(string defName) =>
            Find.FactionManager.FirstFactionOfDef(DefDatabase<FactionDef>.GetNamed(defName));

        protected static Pawn Visitor(string first, string faction = "OutlanderCivil", float? age = null) =>
            GameHost.SpawnVisitor(first, "Lee", faction == null ? null : FactionOf(faction), age);

        protected static Gizmo_RememberPawn Toggle(Pawn pawn) => pawn.GetGizmos().OfType<Gizmo_RememberPawn>().SingleOrDefault();

        /// <summary>Clicks the pawn's toggle, then takes the visitor off the map as if it had gone home.</summary>
        protected static RememberedPawnData RememberAndPart(Pawn pawn)
        {
            GameHost.Draw(Toggle(pawn), click: true);
            pawn.DeSpawn();
            return Comp.FindDataForPawn(pawn);
        }

        protected static RememberedPawnData Remembered(string first, string faction = "OutlanderCivil", float? age = null) =>
            RememberAndPart(Visitor(first, faction, age));

        /// <summary>The record's visitor, brought at once through the component's dev spawn.</summary>
        protected static Pawn Summon(RememberedPawnData data)
        {
            Comp.DevForceSpawn(data);
            return GameHost.FindPawn(data.firstName);
        }

        protected static void Clear(Pawn pawn) => pawn.DeSpawn();
    }
}
