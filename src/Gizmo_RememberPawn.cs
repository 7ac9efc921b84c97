/*
 * Draws a 75-pixel square button that toggles whether a visitor is remembered. It reads the pawn's
 * state from the game component on every draw, so its colour, star glyph, label and tooltip follow
 * what the component currently holds. A click returns Interacted, and the gizmo system then calls
 * ProcessInput. ProcessInput asks the component again and calls the opposite of the current state.
 */
using UnityEngine;
using Verse;

namespace RememberedWanderers
{
    public class Gizmo_RememberPawn : Gizmo
    {
        private readonly Pawn pawn;
        private readonly RememberedWanderersGameComponent manager;

        private const float GIZMO_SIZE = 75f;

        public Gizmo_RememberPawn(Pawn pawn)
        {
            this.pawn = pawn;
            // The component is looked up once, when the button is built. Current.Game must be
            // non-null at that point because no null-conditional is used.
            manager = Current.Game.GetComponent<RememberedWanderersGameComponent>();
        }

        public override float GetWidth(float maxWidth) => GIZMO_SIZE;

        public override GizmoResult GizmoOnGUI(Vector2 topLeft, float maxWidth, GizmoRenderParms parms)
        {
            Rect rect = new Rect(topLeft.x, topLeft.y, GIZMO_SIZE, GIZMO_SIZE);
            bool isRemembered = manager.IsRemembered(pawn);

            // A remembered pawn gets a red fill and a filled star; a pawn not yet remembered gets
            // a blue fill and an outline star.
            Widgets.DrawBoxSolid(rect,
                isRemembered ? new Color(0.55f, 0.15f, 0.15f, 0.9f) : new Color(0.15f, 0.35f, 0.55f, 0.9f));
            Widgets.DrawBox(rect);

            // The top 45 pixels, inset by 5 on each side, hold the star glyph. The bottom 28
            // pixels hold the label.
            Rect starRect = rect.TopPartPixels(45f).ContractedBy(5f);
            Text.Anchor = TextAnchor.MiddleCenter;
            Text.Font = GameFont.Medium;
            GUI.color = Color.white;
            Widgets.Label(starRect, isRemembered ? "★" : "☆");

            Rect labelRect = rect.BottomPartPixels(28f);
            Text.Font = GameFont.Tiny;
            Widgets.Label(labelRect,
                isRemembered ? "RW_Forgot".Translate() : "RW_Remember".Translate());

            // Text.Anchor and GUI.color are shared IMGUI state, so they are put back to their
            // defaults here. Otherwise later drawing in the same frame would stay centred.
            Text.Anchor = TextAnchor.UpperLeft;
            GUI.color = Color.white;

            if (Mouse.IsOver(rect))
            {
                TooltipHandler.TipRegion(rect,
                    isRemembered
                    ? "RW_ForgotTooltip".Translate(pawn.LabelShort)
                    : "RW_RememberTooltip".Translate(pawn.LabelShort));
                Widgets.DrawHighlight(rect);
            }

            // ButtonInvisible is true for a click inside the rect. Reporting Interacted is what
            // leads to ProcessInput being called.
            if (Widgets.ButtonInvisible(rect))
                return new GizmoResult(GizmoState.Interacted);

            return new GizmoResult(GizmoState.Clear);
        }

        public override void ProcessInput(Event ev)
        {
            base.ProcessInput(ev);
            if (manager == null)
            {
                Log.Error("[RememberedWanderers] GameComponent 없음");
                return;
            }

            // IsRemembered is read again at click time, so the action matches the state the
            // component holds now rather than the state last drawn.
            if (manager.IsRemembered(pawn))
                manager.ForgetPawn(pawn);
            else
                manager.RememberPawn(pawn);
        }
    }
}
