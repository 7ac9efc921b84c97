/*
 * Appends one extra gizmo to a pawn's command list after every original gizmo. In developer mode,
 * colonists get a command that opens the summon menu. Otherwise, pawns that pass ShouldShowButton
 * get the remember toggle.
 */
using System.Collections.Generic;
using HarmonyLib;
using RimWorld;
using Verse;

namespace RememberedWanderers
{
    [HarmonyPatch(typeof(Pawn), "GetGizmos")]
    public static class Patch_PawnGizmos
    {
        /// <summary>
        /// Harmony uses the enumerable this postfix returns in place of __result. Yielding the
        /// originals first keeps their order, and nothing runs until the list is enumerated.
        /// </summary>
        public static IEnumerable<Gizmo> Postfix(IEnumerable<Gizmo> __result, Pawn __instance)
        {
            foreach (var gizmo in __result)
                yield return gizmo;

            if (Prefs.DevMode && __instance.IsColonist)
            {
                var devButton = new Command_Action();
                devButton.defaultLabel = "[Dev] 기억된 폰 소환";
                devButton.defaultDesc = "기억된 폰을 즉시 소환하는 개발자 메뉴를 엽니다.";
                devButton.action = DevTools_RememberedWanderers.OpenDevMenu;
                devButton.icon = TexButton.Rename;
                yield return devButton;
                // Stops here so a colonist in developer mode gets only the developer command,
                // never the toggle.
                yield break;
            }

            if (!ShouldShowButton(__instance)) yield break;
            yield return new Gizmo_RememberPawn(__instance);
        }

        /// <summary>
        /// Rejects dead, non-humanlike, off-map, mutant, player-faction, colonist, slave and
        /// prisoner pawns, and pawns whose single name is empty. A humanlike pawn with no faction
        /// passes.
        /// </summary>
        private static bool ShouldShowButton(Pawn pawn)
        {
            if (pawn == null || pawn.Dead) return false;
            if (pawn.RaceProps == null || !pawn.RaceProps.Humanlike) return false;
            if (pawn.Map == null) return false;
            if (pawn.IsMutant) return false;
            if (pawn.Faction != null && pawn.Faction == Faction.OfPlayer) return false;
            if (pawn.IsColonist) return false;
            if (pawn.IsSlave) return false;
            if (pawn.IsPrisoner) return false;
            var nameSingle = pawn.Name as NameSingle;
            if (nameSingle != null && string.IsNullOrEmpty(nameSingle.Name)) return false;
            return true;
        }
    }
}
