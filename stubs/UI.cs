// Stand-in of the game's interface for running the mod here; not the game. Nothing is drawn to a
// screen: labels and tooltips are kept so the host can print what a gizmo shows, and a click is
// the current event being a mouse-down over the gizmo.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Verse
{
    public enum GizmoState { Clear, Interacted }
    public enum GameFont { Tiny, Small, Medium }
    public enum MenuOptionPriority { Default }

    public struct GizmoResult
    {
        public GizmoState State { get; }
        public GizmoResult(GizmoState state) { State = state; }
    }

    public struct GizmoRenderParms { }

    public abstract class Gizmo
    {
        public virtual float GetWidth(float maxWidth) => 75f;
        public abstract GizmoResult GizmoOnGUI(Vector2 topLeft, float maxWidth, GizmoRenderParms parms);
        public virtual void ProcessInput(Event ev) { }
    }

    public class Command : Gizmo
    {
        public string defaultLabel;
        public string defaultDesc;
        public Texture2D icon;

        public override GizmoResult GizmoOnGUI(Vector2 topLeft, float maxWidth, GizmoRenderParms parms)
        {
            var rect = new Rect(topLeft.x, topLeft.y, GetWidth(maxWidth), 75f);
            Widgets.Label(rect, defaultLabel);
            if (Mouse.IsOver(rect) && defaultDesc != null) TooltipHandler.TipRegion(rect, defaultDesc);
            return new GizmoResult(Widgets.ButtonInvisible(rect) ? GizmoState.Interacted : GizmoState.Clear);
        }
    }

    public class Command_Action : Command
    {
        public Action action;

        public override void ProcessInput(Event ev)
        {
            base.ProcessInput(ev);
            action();
        }
    }

    public static class Widgets
    {
        /// <summary>The texts drawn since the host last cleared it.</summary>
        public static List<string> Drawn = new List<string>();

        /// <summary>
        /// These three draw nothing here, while RimWorld's Widgets draw the box or highlight on
        /// screen.
        /// </summary>
        public static void DrawBoxSolid(Rect rect, Color color) { }
        public static void DrawBox(Rect rect) { }
        public static void DrawHighlight(Rect rect) { }
        public static void Label(Rect rect, string label) => Drawn.Add(label);
        public static bool ButtonInvisible(Rect rect) => Event.current.type == EventType.MouseDown && Mouse.IsOver(rect);
    }

    public static class Text
    {
        public static TextAnchor Anchor = TextAnchor.UpperLeft;
        public static GameFont Font = GameFont.Small;
    }

    public static class Mouse
    {
        public static bool IsOver(Rect rect) => rect.Contains(Event.current.mousePosition);
    }

    public static class TooltipHandler
    {
        /// <summary>
        /// The tip is recorded at once as text, instead of being shown on screen when the mouse
        /// hovers as in RimWorld. Command only calls it while the mouse is over the rect.
        /// </summary>
        public static void TipRegion(Rect rect, string tip) => Widgets.Drawn.Add("tooltip: " + tip);
    }

    public static class GenUI
    {
        public static Rect TopPartPixels(this Rect rect, float pixels) => new Rect(rect.x, rect.y, rect.width, pixels);
        public static Rect BottomPartPixels(this Rect rect, float pixels) =>
            new Rect(rect.x, rect.y + rect.height - pixels, rect.width, pixels);
        public static Rect ContractedBy(this Rect rect, float margin) =>
            new Rect(rect.x + margin, rect.y + margin, rect.width - 2f * margin, rect.height - 2f * margin);
    }

    public static class Prefs
    {
        public static bool DevMode { get; set; }
    }

    public static class TexButton
    {
        public static readonly Texture2D Rename = new Texture2D();
    }

    public class Window { }

    public class WindowStack
    {
        public List<Window> Windows = new List<Window>();

        /// <summary>An opened float menu shows its options, numbered from 1.</summary>
        public void Add(Window window)
        {
            Windows.Add(window);
            if (window is FloatMenu menu)
                for (int i = 0; i < menu.options.Count; i++)
                    GameHost.Report($"  {i + 1}. {menu.options[i].Label}");
        }

        public bool TryRemove(Window window) => Windows.Remove(window);
    }

    public class FloatMenu : Window
    {
        public List<FloatMenuOption> options;
        public FloatMenu(List<FloatMenuOption> options) { this.options = options.ToList(); }
    }

    public class FloatMenuOption
    {
        public string Label { get; }
        public Action action;

        public FloatMenuOption(string label, Action action, MenuOptionPriority priority = MenuOptionPriority.Default)
        {
            Label = label;
            this.action = action;
        }

        public void Chosen() => action?.Invoke();
    }
}
