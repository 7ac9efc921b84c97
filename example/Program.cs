// The start: a console that does the game's part for the mod and no more. It loads the mod from
// the repo root, makes a game with a home map and two colonists, and reads one command a line.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using RimWorld;
using UnityEngine;
using Verse;

namespace RememberedWanderers.Example
{
    public static class Program
    {
        /// <summary>
        /// Main only binds Run to the console. Run takes any reader and writer, so a script or test
        /// can feed commands in and capture all output.
        /// </summary>
        public static void Main() => Run(Console.In, Console.Out);

        public static void Run(TextReader input, TextWriter output)
        {
            // This is set before the mod loads and the game starts, so messages the host reports
            // during those steps reach the same writer.
            GameHost.Out = output;
            GameHost.LoadMod();
            // Each call makes a new game with colonists Mira and Tomas. LoadMod does nothing after
            // its first run in a process, because it returns once any Mod has been built.
            GameHost.NewGame();
            output.WriteLine("New game: a home map with colonists Mira and Tomas. Commands: visitor, pawns, gizmos, click, "
                + "menu, dev, tick, hurt, raid, leave, arrive, save, load.");
            string line;
            while ((line = input.ReadLine()) != null)
            {
                // Empty entries are dropped, so repeated spaces don't matter and a blank or
                // all-space line gives no tokens and is skipped. It also means no single argument
                // can contain a space.
                string[] args = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (args.Length == 0) continue;
                try
                {
                    // Execute returns false only when the first word matches no case. A case that
                    // reads an argument past the end throws IndexOutOfRangeException and a bad
                    // number throws FormatException; both are caught below. Exception types not
                    // caught here end Run.
                    if (!Execute(args, output)) output.WriteLine("Unknown command: " + line);
                }
                catch (ArgumentException e) { output.WriteLine(e.Message); }
                catch (IOException e) { output.WriteLine(e.Message); }
                catch (Exception e) when (e is IndexOutOfRangeException || e is FormatException)
                {
                    output.WriteLine("Wrong arguments: " + line);
                }
            }
        }

        /// <summary>
        /// Throwing ArgumentException lets Run print "No pawn named …" and go on to the next line
        /// instead of stopping.
        /// </summary>
        static Pawn Named(string first) => GameHost.FindPawn(first) ?? throw new ArgumentException("No pawn named " + first);

        static bool Execute(string[] args, TextWriter output)
        {
            switch (args[0])
            {
                case "visitor":
                    // The command needs at least four words, as in "visitor Ana Berg hostile 30".
                    // friendly maps to OutlanderCivil, hostile to Pirate, none to no faction, and
                    // any other word is rejected. The optional fifth word is a fixed biological
                    // age.
                    string factionDef = args[3] == "friendly" ? "OutlanderCivil" : args[3] == "hostile" ? "Pirate" : args[3] == "none" ? null
                        : throw new ArgumentException("Faction is friendly, hostile or none");
                    // NewGame adds one faction per FactionDef, so the first faction of a def is
                    // the only one.
                    Faction faction = factionDef == null ? null
                        : Find.FactionManager.FirstFactionOfDef(DefDatabase<FactionDef>.GetNamed(factionDef));
                    Pawn visitor = GameHost.SpawnVisitor(args[1], args[2], faction, args.Length > 4 ? float.Parse(args[4]) : null);
                    output.WriteLine($"{visitor.LabelShort} arrives at {visitor.Position}.");
                    return true;
                case "pawns":
                    foreach (Pawn pawn in GameHost.HomeMap.mapPawns.AllPawnsSpawned) output.WriteLine(Describe(pawn));
                    return true;
                case "gizmos":
                    List<Gizmo> gizmos = Named(args[1]).GetGizmos().ToList();
                    // Gizmos are numbered from 1, the same numbers that "click" takes.
                    for (int i = 0; i < gizmos.Count; i++) output.WriteLine($"{i + 1}. {string.Join(" | ", GameHost.Draw(gizmos[i]))}");
                    return true;
                case "click":
                    // ElementAtOrDefault gives null for a number below 1 or past the last gizmo,
                    // which becomes "No such gizmo". The list is built again for each command, so
                    // a number from "gizmos" stays right only while the pawn's gizmos are
                    // unchanged.
                    GameHost.Draw(Named(args[1]).GetGizmos().ElementAtOrDefault(int.Parse(args[2]) - 1)
                        ?? throw new ArgumentException("No such gizmo"), click: true);
                    return true;
                case "menu":
                    if (!GameHost.ChooseMenuOption(int.Parse(args[1]))) output.WriteLine("No such menu option");
                    return true;
                case "dev":
                    // Any word other than "on" turns dev mode off.
                    Prefs.DevMode = args[1] == "on";
                    return true;
                case "tick":
                    GameHost.Tick(int.Parse(args[1]));
                    output.WriteLine($"Tick {Find.TickManager.TicksGame}");
                    return true;
                case "hurt":
                    Pawn hurt = Named(args[1]);
                    GameHost.Hurt(hurt, float.Parse(args[2]));
                    // P0 prints the fraction as a whole percent in the current culture; for
                    // example, 0.456 prints as 46 with the culture's percent sign.
                    output.WriteLine($"{hurt.LabelShort}: health {hurt.health.summaryHealth.SummaryHealthPercent:P0}");
                    return true;
                case "raid":
                    // The raider count comes first and the target's first name second, as in "raid
                    // 3 Mira".
                    GameHost.Raid(int.Parse(args[1]), Named(args[2]));
                    return true;
                case "leave":
                    GameHost.Leave(Named(args[1]));
                    return true;
                case "arrive":
                    Named(args[1]).jobs.ArriveAtTarget();
                    return true;
                case "save":
                    GameHost.SaveGame(args[1]);
                    output.WriteLine("Saved to " + args[1]);
                    return true;
                case "load":
                    GameHost.LoadGame(args[1]);
                    output.WriteLine("Loaded " + args[1]);
                    return true;
            }
            return false;
        }

        static string Describe(Pawn pawn)
        {
            Pawn_StoryTracker story = pawn.story;
            var weapon = pawn.equipment.Primary;
            string job = pawn.CurJob == null ? "none" : pawn.CurJob.def.defName + (pawn.CurJob.exitMapOnArrival ? " (exits)" : "");
            // Ages are ticks divided by 3,600,000 ticks per year, biological first, so 90,000,000
            // ticks shows as 25.0. A NameTriple prints as First 'Nick' Last. Quality is blank for
            // gear without CompQuality, and meals sum the stack counts of survival packs in the
            // inventory.
            return $"{(pawn.Name is NameTriple n ? $"{n.First} '{n.Nick}' {n.Last}" : pawn.LabelShort)} [{pawn.Faction?.def.defName ?? "no faction"}] at {pawn.Position}, job {job}, "
                + $"mental {pawn.MentalStateDef?.defName ?? "none"}, age {pawn.ageTracker.AgeBiologicalTicks / 3600000f:0.0}"
                + $"/{pawn.ageTracker.AgeChronologicalTicks / 3600000f:0.0}, health {pawn.health.summaryHealth.SummaryHealthPercent:P0}"
                + $"\n  hediffs: {string.Join(", ", pawn.health.hediffSet.hediffs.Select(h => $"{h.def.defName} {h.Severity:0.00}{(h.Part == null ? "" : " on " + h.Part.def.defName)}"))}"
                + $"\n  weapon: {(weapon == null ? "none" : $"{weapon.def.defName} ({weapon.def.techLevel}, {weapon.TryGetComp<CompQuality>()?.Quality})")}"
                + $"; apparel: {string.Join(", ", pawn.apparel.WornApparel.Select(a => $"{a.def.defName} ({a.def.techLevel}, {a.TryGetComp<CompQuality>()?.Quality})"))}"
                + $"; meals {pawn.inventory.innerContainer.Where(t => t.def == ThingDefOf.MealSurvivalPack).Sum(t => t.stackCount)}"
                + $"\n  skills: {string.Join(", ", pawn.skills.skills.Select(s => $"{s.def.defName} {s.Level}"))}"
                + $"; traits: {string.Join(", ", story.traits.allTraits.Select(t => $"{t.def.defName} {t.Degree}"))}"
                + $"\n  looks: hair {story.hairDef?.defName} #{ColorUtility.ToHtmlStringRGB(story.HairColor)}, "
                + $"skin #{ColorUtility.ToHtmlStringRGB(story.SkinColorBase)}, melanin {story.melanin:0.00}, body {story.bodyType?.defName}, "
                + $"head {story.headType?.defName}, beard {story.beardDef?.defName}, tattoos {story.faceTattoo?.defName}/{story.bodyTattoo?.defName}"
                + $"\n  relations: {string.Join(", ", pawn.relations.DirectRelations.Select(r => $"{r.def.defName} {r.otherPawn.LabelShort}"))}";
        }
    }
}
