/*
 * Builds a developer float menu of the pawns held by the game component. It has one entry that
 * summons every remembered pawn at once, and one entry per record that calls the component's
 * forced spawn for that record. If no game or component is found, it shows a message and opens no
 * menu.
 */
using RimWorld;
using UnityEngine;
using Verse;

namespace RememberedWanderers
{
    public static class DevTools_RememberedWanderers
    {
        public static void OpenDevMenu()
        {
            // The null-conditional makes comp null when no game is loaded, so that case also ends
            // with the message and an early return.
            var comp = Current.Game?.GetComponent<RememberedWanderersGameComponent>();
            if (comp == null)
            {
                Messages.Message("[RememberedWanderers] GameComponent를 찾을 수 없습니다.", MessageTypeDefOf.NeutralEvent, false);
                return;
            }

            var options = new System.Collections.Generic.List<FloatMenuOption>();

            options.Add(new FloatMenuOption("즉시 소환 (전체)", () =>
            {
                comp.DevForceSpawnAll();
            }, MenuOptionPriority.Default));

            var pawns = comp.GetRememberedPawns();
            if (pawns.Count == 0)
            {
                // A placeholder option with no action stands in for the per-pawn list, so the menu
                // still shows that nothing is remembered.
                options.Add(new FloatMenuOption("(기억된 폰 없음)", null, MenuOptionPriority.Default));
            }
            else
            {
                foreach (var data in pawns)
                {
                    // With a null list, children?.Count is null and null > 0 is false, so the
                    // suffix is empty. With three children, the suffix shows a count of 3.
                    string childLabel = data.children?.Count > 0
                        ? $" / 자녀 {data.children.Count}명"
                        : "";
                    string partnerLabel = data.hasPartner
                        ? " / 연인: " + data.partnerFirstName
                        : "";
                    // A pawn on the map shows a visiting marker in place of its count. Otherwise a
                    // record with visitCount 2 shows a visit count of 2.
                    string label = "소환: " + data.firstName + " " + data.lastName
                        + (data.isCurrentlyVisiting ? " (방문 중)" : $" (방문 {data.visitCount}회)")
                        + partnerLabel + childLabel;

                    // The foreach variable is fresh on each pass, so every option summons its own
                    // record.
                    options.Add(new FloatMenuOption(label, () =>
                    {
                        comp.DevForceSpawn(data);
                    }, MenuOptionPriority.Default));
                }
            }

            Find.WindowStack.Add(new FloatMenu(options));
        }
    }
}
