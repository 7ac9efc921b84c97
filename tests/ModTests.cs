/*
 * Checks that the mod comes up inside the test host: the mod instance exists, its load line is
 * logged, and Pawn.ExitMap, Pawn_JobTracker.StartJob and Pawn.GetGizmos each carry exactly one
 * patch of the expected kind. It then checks the two hediff defs and every keyed text the mod
 * uses. Finally it runs the example console program on a short script and reads its output.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using RememberedWanderers.Example;
using Verse;
using Verse.AI;
using Xunit;

namespace RememberedWanderers.Tests
{
    public class ModTests : GameTest
    {
        [Fact]
        public void HostLoadsTheModAndEveryPatchTakes()
        {
            Assert.NotNull(RememberedWanderersMod.instance);
            Assert.Contains("[RememberedWanderers] 모드 로드 완료 - Harmony 패치 적용됨", GameHost.Received);
            // Assert.Single fails on a duplicate patch as well as a missing one, so patching twice
            // would also be caught.
            Assert.Single(Harmony.GetPatchInfo(AccessTools.Method(typeof(Pawn), "ExitMap")).Prefixes);
            Assert.Single(Harmony.GetPatchInfo(AccessTools.Method(typeof(Pawn_JobTracker), "StartJob")).Prefixes);
            Assert.Single(Harmony.GetPatchInfo(AccessTools.Method(typeof(Pawn), "GetGizmos")).Postfixes);
        }

        [Fact]
        public void ModContentHoldsTheHediffDefsAndEveryKeyedText()
        {
            HediffDef presence = DefDatabase<HediffDef>.GetNamedSilentFail("RW_WandererPresence");
            // The presence hediff must have exactly two stages, starting at severities 0 and 0.45.
            Assert.Equal(new[] { 0f, 0.45f }, presence.stages.Select(s => s.minSeverity));
            Assert.NotNull(DefDatabase<HediffDef>.GetNamedSilentFail("RW_MajorInjury"));

            // Each key is paired with how many of the two placeholder arguments its translated
            // text must use.
            var argumentCount = new (string key, int args)[] { ("RW_Remember", 0), ("RW_Forgot", 0), ("RW_RememberTooltip", 1),
                ("RW_ForgotTooltip", 1), ("RW_PawnRemembered", 1), ("RW_PawnForgotten", 1), ("RW_VisitorLeft", 1),
                ("RW_StayExpired", 1), ("RW_VisitorFleeing", 1), ("RW_ArmorUpgraded", 1), ("RW_WeaponTierUpgraded", 2),
                ("RW_WeaponQualityUpgraded", 2), ("RW_VisitorArrivedStaying", 2), ("RW_HostileArrived", 2) };
            foreach (var (key, args) in argumentCount)
            {
                // Every key gets the same two named arguments. The first check fails if the text
                // comes back as the key itself, and the second fails if a brace is left unfilled.
                string text = key.Translate("Arg0", "Arg1");
                Assert.NotEqual(key, text);
                Assert.DoesNotContain("{", text);
                // Count(text.Contains) counts which of Arg0 and Arg1 appear, so a text that uses
                // Arg0 twice still counts as 1.
                Assert.Equal(args, new[] { "Arg0", "Arg1" }.Count(text.Contains));
            }
        }

        [Fact]
        public void ConsoleBringsAVisitorAndListsIt()
        {
            var output = new StringWriter();
            // The script brings a friendly visitor Ann Lee aged 30, lists pawns, sends an unknown
            // command, and asks for the gizmos of a pawn that does not exist. Each line must leave
            // its own trace in the output.
            Program.Run(new StringReader("visitor Ann Lee friendly 30\npawns\nfly away\ngizmos Nobody\n"), output);
            string text = output.ToString();
            Assert.Contains("Ann arrives at", text);
            Assert.Contains("Ann 'Ann' Lee [OutlanderCivil]", text);
            Assert.Contains("age 30.0/", text);
            Assert.Contains("Unknown command: fly away", text);
            Assert.Contains("No pawn named Nobody", text);
        }
    }
}
