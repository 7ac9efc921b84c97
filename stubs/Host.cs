// Stand-in of the game's part of running a mod, for running the mod here; not the game. GameHost
// loads the mod folder (its Defs, keyed strings and assembly, whose Mod classes it builds), makes
// and saves games, passes ticks, and brings pawns, injuries, jobs and clicks as the game would.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;
using RimWorld;
using Verse;
using UnityEngine;
using Verse.AI;
using Verse.AI.Group;

namespace Verse
{
    public class ModContentPack
    {
        public string RootDir { get; }
        public ModContentPack(string rootDir) { RootDir = rootDir; }
    }

    public abstract class Mod
    {
        protected Mod(ModContentPack content) { }
    }

    public static class Translator
    {
        internal static readonly Dictionary<string, string> keyed = new Dictionary<string, string>();

        /// <summary>The keyed text with {0}, {1}… filled; an unknown key comes back as itself.</summary>
        public static string Translate(this string key, params object[] args)
        {
            if (!keyed.TryGetValue(key, out string text)) return key;
            for (int i = 0; i < args.Length; i++) text = text.Replace("{" + i + "}", Convert.ToString(args[i]));
            return text;
        }
    }

    public static class GameHost
    {
        public static TextWriter Out = Console.Out;
        public static readonly List<string> Received = new List<string>();
        public static readonly List<Assembly> ModAssemblies = new List<Assembly>();
        public static readonly List<Mod> Mods = new List<Mod>();

        /// <summary>Prints and keeps a message, letter or log line.</summary>
        public static void Report(string line)
        {
            Received.Add(line);
            Out?.WriteLine(line);
        }

        /// <summary>Loads the mod folder that holds About/About.xml, once per process.</summary>
        public static void LoadMod()
        {
            if (Mods.Count > 0) return;
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "About", "About.xml"))) dir = dir.Parent;
            string root = dir.FullName;

            foreach (string file in Directory.GetFiles(Path.Combine(root, "Defs"), "*.xml"))
                foreach (XmlElement element in Load(file).ChildNodes.OfType<XmlElement>())
                {
                    Type type = typeof(Def).Assembly.GetTypes().First(t => t.Name == element.Name && typeof(Def).IsAssignableFrom(t));
                    typeof(DefDatabase<>).MakeGenericType(type).GetMethod("Add").Invoke(null, new[] { Build(type, element) });
                }
            foreach (string file in Directory.GetFiles(Path.Combine(root, "Languages", "English", "Keyed"), "*.xml"))
                foreach (XmlElement element in Load(file).ChildNodes.OfType<XmlElement>())
                    Translator.keyed[element.Name] = element.InnerText;

            Assembly assembly = Assembly.Load("RememberedWanderers");
            ModAssemblies.Add(assembly);
            foreach (Type type in assembly.GetTypes().Where(t => typeof(Mod).IsAssignableFrom(t) && !t.IsAbstract))
                Mods.Add((Mod)Activator.CreateInstance(type, new ModContentPack(root)));
        }

        static XmlElement Load(string file)
        {
            var doc = new XmlDocument();
            doc.Load(file);
            return doc.DocumentElement;
        }

        /// <summary>Fills an object's fields from the child elements named after them; a list holds &lt;li&gt; items.</summary>
        static object Build(Type type, XmlElement element)
        {
            if (type == typeof(string)) return element.InnerText;
            if (type.IsEnum) return Enum.Parse(type, element.InnerText);
            if (type.IsPrimitive) return Convert.ChangeType(element.InnerText, type, System.Globalization.CultureInfo.InvariantCulture);
            object result = Activator.CreateInstance(type);
            if (result is System.Collections.IList list)
            {
                foreach (XmlElement li in element.ChildNodes.OfType<XmlElement>())
                    list.Add(Build(type.GetGenericArguments()[0], li));
                return result;
            }
            foreach (XmlElement child in element.ChildNodes.OfType<XmlElement>())
            {
                FieldInfo field = type.GetField(child.Name) ?? throw new InvalidDataException($"{type.Name} has no field {child.Name}");
                field.SetValue(result, Build(field.FieldType, child));
            }
            return result;
        }

        /// <summary>A new game: factions, a home map and two colonists in its middle.</summary>
        public static Game NewGame()
        {
            var game = new Game();
            Current.Game = game;
            foreach (FactionDef def in DefDatabase<FactionDef>.AllDefs)
                game.factionManager.AllFactions.Add(new Faction { def = def });
            var map = new Map();
            game.Maps.Add(map);
            foreach (var (first, last, x) in new[] { ("Mira", "Stone", 50), ("Tomas", "Reed", 52) })
            {
                Pawn colonist = PawnGenerator.GeneratePawn(new PawnGenerationRequest(PawnKindDefOf.Colonist, Faction.OfPlayer,
                    PawnGenerationContext.PlayerStarter));
                colonist.Name = new NameTriple(first, first, last);
                GenSpawn.Spawn(colonist, new IntVec3(x, 0, 50), map);
            }
            return game;
        }

        public static void SaveGame(string path) => Scribe.SaveTo(path, Current.Game);

        /// <summary>A fresh game and map, with the saved ticks and components read from the file.</summary>
        public static Game LoadGame(string path)
        {
            Game game = NewGame();
            Scribe.LoadFrom(path, game);
            return game;
        }

        public static void Tick(int ticks)
        {
            for (int i = 0; i < ticks; i++) Find.TickManager.DoSingleTick();
        }

        public static Map HomeMap => Find.Maps.First();

        public static Pawn FindPawn(string first) =>
            HomeMap.mapPawns.AllPawnsSpawned.FirstOrDefault(p => (p.Name as NameTriple)?.First == first);

        /// <summary>A humanlike visitor enters at the map edge in a group whose duty is to leave.</summary>
        public static Pawn SpawnVisitor(string first, string last, Faction faction, float? age = null)
        {
            Pawn pawn = PawnGenerator.GeneratePawn(new PawnGenerationRequest(DefDatabase<PawnKindDef>.GetNamed("Villager"),
                faction, fixedBiologicalAge: age));
            pawn.Name = new NameTriple(first, first, last);
            GenSpawn.Spawn(pawn, CellFinder.RandomEdgeCell(HomeMap), HomeMap);
            new Lord(DefDatabase<DutyDef>.GetNamed("ExitMapBest"), HomeMap).AddPawn(pawn);
            return pawn;
        }

        /// <summary>Hostile pawns appear 2 to 5 cells from the target and assault.</summary>
        public static void Raid(int count, Pawn target)
        {
            Faction pirates = Find.FactionManager.AllFactions.First(f => f.def.permanentEnemy);
            var lord = new Lord(DefDatabase<DutyDef>.GetNamed("AssaultColony"), HomeMap);
            for (int i = 0; i < count; i++)
            {
                Pawn raider = PawnGenerator.GeneratePawn(new PawnGenerationRequest(DefDatabase<PawnKindDef>.GetNamed("Villager"), pirates));
                IntVec3 cell;
                do cell = new IntVec3(target.Position.x + Rand.RangeInclusive(-5, 5), 0, target.Position.z + Rand.RangeInclusive(-5, 5));
                while (!cell.InBounds(HomeMap) || cell.DistanceTo(target.Position) < 2f || cell.DistanceTo(target.Position) > 5f);
                GenSpawn.Spawn(raider, cell, HomeMap);
                lord.AddPawn(raider);
            }
        }

        /// <summary>Burns the limbs and organs that are not vital until summary health is at most the percent.</summary>
        public static void Hurt(Pawn pawn, float percent)
        {
            HediffSet set = pawn.health.hediffSet;
            float total = set.parts.Sum(p => p.def.hitPoints);
            while (pawn.health.summaryHealth.SummaryHealthPercent > percent / 100f)
            {
                BodyPartRecord part = set.GetNotMissingParts().FirstOrDefault(p => p.def.defName != "Brain" && p.def.defName != "Heart");
                if (part == null) return;
                Hediff burn = HediffMaker.MakeHediff(DefDatabase<HediffDef>.GetNamed("Burn"), pawn, part);
                float needed = (pawn.health.summaryHealth.SummaryHealthPercent - percent / 100f) * total;
                burn.Severity = Math.Max(0.01f, Math.Min(part.def.hitPoints - set.Damage(part), needed));
                pawn.health.AddHediff(burn, part);
            }
        }

        /// <summary>The game's AI sends the pawn walking to the map edge to leave.</summary>
        public static void Leave(Pawn pawn)
        {
            Job job = JobMaker.MakeJob(JobDefOf.Goto, CellFinder.RandomEdgeCell(pawn.Map));
            job.exitMapOnArrival = true;
            pawn.jobs.StartJob(job);
        }

        /// <summary>Draws a gizmo with the mouse over it and returns what it shows; a click also sends its input.</summary>
        public static List<string> Draw(Gizmo gizmo, bool click = false)
        {
            Widgets.Drawn.Clear();
            Event.current = new Event { type = click ? EventType.MouseDown : EventType.Repaint, mousePosition = new Vector2(30f, 30f) };
            GizmoResult result = gizmo.GizmoOnGUI(new Vector2(0f, 0f), 600f, new GizmoRenderParms());
            if (click && result.State == GizmoState.Interacted) gizmo.ProcessInput(Event.current);
            Event.current = new Event();
            return Widgets.Drawn.ToList();
        }

        /// <summary>Picks option n (from 1) of the open float menu and closes it; false when there is none.</summary>
        public static bool ChooseMenuOption(int n)
        {
            FloatMenu menu = Find.WindowStack.Windows.OfType<FloatMenu>().LastOrDefault();
            if (menu == null || n < 1 || n > menu.options.Count) return false;
            Find.WindowStack.TryRemove(menu);
            menu.options[n - 1].Chosen();
            return true;
        }
    }
}
