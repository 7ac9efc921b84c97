// Stand-in of the game's things and pawns for running the mod here; not the game. Pawns are
// generated from a kind with names, ages, skills, traits, looks, health, gear and inventory.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using RimWorld;
using Verse;
using UnityEngine;
using Verse.AI;
using Verse.AI.Group;

namespace Verse
{
    public enum WipeMode { Vanish }
    public enum DestroyMode { Vanish }
    public enum ArtGenerationContext { Outsider, Colony }
    public enum PawnGenerationContext { NonPlayer, PlayerStarter }

    public class Thing
    {
        public ThingDef def;
        public int stackCount = 1;
        public IntVec3 Position;
        public Map Map { get; internal set; }
        public bool Spawned => Map != null;
        public virtual string LabelShort => def.label;

        public virtual void DeSpawn()
        {
            if (Map == null) return;
            Map.Remove(this);
            Map = null;
        }

        /// <summary>
        /// This only despawns the thing and ignores the mode. RimWorld's Destroy also marks the
        /// thing as destroyed, so it cannot be spawned again.
        /// </summary>
        public void Destroy(DestroyMode mode = DestroyMode.Vanish) => DeSpawn();
    }

    public class ThingComp
    {
        public ThingWithComps parent;
    }

    public class ThingWithComps : Thing
    {
        public List<ThingComp> AllComps { get; } = new List<ThingComp>();
        public T TryGetComp<T>() where T : ThingComp => AllComps.OfType<T>().FirstOrDefault();
    }

    public static class ThingMaker
    {
        /// <summary>
        /// The stuff argument is ignored here, so the made thing has no material. RimWorld sets the
        /// given stuff as the thing's material.
        /// </summary>
        public static Thing MakeThing(ThingDef def, ThingDef stuff = null)
        {
            var thing = (Thing)Activator.CreateInstance(def.thingClass);
            thing.def = def;
            if (thing is ThingWithComps withComps)
                foreach (Type compType in def.comps)
                {
                    var comp = (ThingComp)Activator.CreateInstance(compType);
                    comp.parent = withComps;
                    withComps.AllComps.Add(comp);
                }
            return thing;
        }
    }

    public static class GenSpawn
    {
        /// <summary>
        /// The wipe mode is ignored here, and nothing already in the cell is cleared. In RimWorld,
        /// spawning can wipe conflicting things from the cell.
        /// </summary>
        public static Thing Spawn(Thing thing, IntVec3 cell, Map map, WipeMode wipeMode = WipeMode.Vanish)
        {
            thing.Position = cell;
            thing.Map = map;
            map.Add(thing);
            return thing;
        }
    }

    public abstract class Name
    {
        public abstract string ToStringShort { get; }
    }

    public class NameTriple : Name
    {
        public string First { get; }
        public string Nick { get; }
        public string Last { get; }
        public NameTriple(string first, string nick, string last) { First = first; Nick = nick; Last = last; }
        public override string ToStringShort => string.IsNullOrEmpty(Nick) ? First : Nick;
    }

    public class NameSingle : Name
    {
        public string Name { get; }
        public NameSingle(string name) { Name = name; }
        public override string ToStringShort => Name;
    }

    public class BodyPartRecord
    {
        public BodyPartDef def;
    }

    public class Hediff
    {
        public HediffDef def;
        public Pawn pawn;
        public BodyPartRecord Part;
        public float Severity;
    }

    public static class HediffMaker
    {
        public static Hediff MakeHediff(HediffDef def, Pawn pawn, BodyPartRecord partRecord = null) =>
            new Hediff { def = def, pawn = pawn, Part = partRecord, Severity = def.initialSeverity };
    }

    public class HediffSet
    {
        public List<Hediff> hediffs = new List<Hediff>();
        internal List<BodyPartRecord> parts = new List<BodyPartRecord>();

        public Hediff GetFirstHediffOfDef(HediffDef def) => hediffs.FirstOrDefault(h => h.def == def);
        public bool HasHediff(HediffDef def) => GetFirstHediffOfDef(def) != null;
        internal float Damage(BodyPartRecord part) =>
            Math.Min(part.def.hitPoints, hediffs.Where(h => h.Part == part).Sum(h => h.Severity));
        public IEnumerable<BodyPartRecord> GetNotMissingParts() => parts.Where(p => Damage(p) < p.def.hitPoints);
    }

    /// <summary>Summary health is the share of all body part hit points that injuries leave.</summary>
    public class SummaryHealthHandler
    {
        internal HediffSet set;
        public float SummaryHealthPercent =>
            1f - set.parts.Sum(p => set.Damage(p)) / set.parts.Sum(p => p.def.hitPoints);
    }

    public class Pawn_HealthTracker
    {
        public HediffSet hediffSet = new HediffSet();
        public SummaryHealthHandler summaryHealth;

        public Pawn_HealthTracker(Pawn pawn)
        {
            summaryHealth = new SummaryHealthHandler { set = hediffSet };
            foreach (BodyPartDef part in pawn.def.race?.body ?? new List<BodyPartDef>())
                hediffSet.parts.Add(new BodyPartRecord { def = part });
        }

        /// <summary>A destroyed brain or heart kills.</summary>
        public bool Dead => hediffSet.parts.Any(p => (p.def.defName == "Brain" || p.def.defName == "Heart")
            && hediffSet.Damage(p) >= p.def.hitPoints);
        /// <summary>
        /// Here a living pawn is downed only when it has body parts and less than 20% summary
        /// health is left, so 0.15 is downed and 0.25 is not. RimWorld decides downed from the
        /// pawn's capacities, not from summary health.
        /// </summary>
        public bool Downed => !Dead && hediffSet.parts.Count > 0 && summaryHealth.SummaryHealthPercent < 0.2f;

        public void AddHediff(Hediff hediff, BodyPartRecord part = null)
        {
            if (part != null) hediff.Part = part;
            hediffSet.hediffs.Add(hediff);
        }

        public void RemoveHediff(Hediff hediff) => hediffSet.hediffs.Remove(hediff);
    }

    public class Pawn_AgeTracker
    {
        public long AgeBiologicalTicks { get; set; }
        public long AgeChronologicalTicks { get; set; }
    }

    public class Pawn_EquipmentTracker
    {
        public ThingWithComps Primary { get; private set; }

        public void AddEquipment(ThingWithComps eq)
        {
            if (Primary != null) throw new InvalidOperationException("Pawn already has a primary weapon");
            Primary = eq;
        }

        public void Remove(ThingWithComps eq)
        {
            if (Primary == eq) Primary = null;
        }
    }

    public class Pawn_InventoryTracker
    {
        public ThingOwner<Thing> innerContainer = new ThingOwner<Thing>();
    }

    public class ThingOwner<T> : List<T> where T : Thing
    {
        /// <summary>
        /// This always adds the item and returns true. RimWorld's TryAdd can refuse an item and
        /// return false, and it merges stackable items into existing stacks.
        /// </summary>
        public bool TryAdd(T item)
        {
            Add(item);
            return true;
        }
    }

    public class DirectPawnRelation
    {
        public PawnRelationDef def;
        public Pawn otherPawn;
    }

    public class Pawn_RelationsTracker
    {
        readonly Pawn pawn;
        public List<DirectPawnRelation> DirectRelations = new List<DirectPawnRelation>();
        public Pawn_RelationsTracker(Pawn pawn) { this.pawn = pawn; }

        /// <summary>Records that other is this pawn's relation of the def; a reflexive def is recorded on both.</summary>
        public void AddDirectRelation(PawnRelationDef def, Pawn other)
        {
            DirectRelations.Add(new DirectPawnRelation { def = def, otherPawn = other });
            if (def.reflexive) other.relations.DirectRelations.Add(new DirectPawnRelation { def = def, otherPawn = pawn });
        }
    }

    public class MentalState
    {
        public MentalStateDef def;
        internal MentalStateHandler handler;
        public void RecoverFromState() => handler.CurState = null;
    }

    public class MentalStateHandler
    {
        public MentalState CurState { get; internal set; }

        /// <summary>
        /// This stub always starts the state, replacing any current one, and returns true.
        /// RimWorld's TryStartMentalState can refuse the state and return false.
        /// </summary>
        public bool TryStartMentalState(MentalStateDef stateDef, string reason = null, bool forceWake = false,
            bool causedByMood = false, bool transitionSilently = false, Pawn otherPawn = null)
        {
            CurState = new MentalState { def = stateDef, handler = this };
            return true;
        }
    }

    public class Pawn_MindState
    {
        public PawnDuty duty;
        public MentalStateHandler mentalStateHandler = new MentalStateHandler();
    }

    /// <summary>The renderer is not drawn here; it only notes that its graphics must be rebuilt.</summary>
    public class PawnRenderer
    {
        public bool graphicsDirty;
        public void SetAllGraphicsDirty() => graphicsDirty = true;
    }

    public class Pawn_DrawTracker
    {
        public PawnRenderer renderer = new PawnRenderer();
    }

    public class Pawn : ThingWithComps
    {
        public Name Name;
        public PawnKindDef kindDef;
        public Gender gender;
        public Faction Faction { get; private set; }
        public bool IsPrisoner { get; set; }
        public bool IsSlave { get; set; }
        public bool IsMutant { get; set; }
        public bool drafted;

        public Pawn_AgeTracker ageTracker = new Pawn_AgeTracker();
        public Pawn_HealthTracker health;
        public Pawn_SkillTracker skills = new Pawn_SkillTracker();
        public Pawn_StoryTracker story = new Pawn_StoryTracker();
        public Pawn_EquipmentTracker equipment = new Pawn_EquipmentTracker();
        public Pawn_ApparelTracker apparel = new Pawn_ApparelTracker();
        public Pawn_InventoryTracker inventory = new Pawn_InventoryTracker();
        public Pawn_RelationsTracker relations;
        public Pawn_MindState mindState = new Pawn_MindState();
        public Pawn_JobTracker jobs;
        public Pawn_DrawTracker Drawer = new Pawn_DrawTracker();

        public Pawn()
        {
            relations = new Pawn_RelationsTracker(this);
            jobs = new Pawn_JobTracker(this);
        }

        public override string LabelShort => Name?.ToStringShort ?? kindDef?.label;
        public RaceProperties RaceProps => def?.race;
        public bool Dead => health.Dead;
        public bool Downed => health.Downed;
        public bool IsColonist => Faction != null && Faction.IsPlayer && RaceProps.Humanlike && !IsSlave && !IsPrisoner;
        public Job CurJob => jobs.curJob;
        public MentalStateDef MentalStateDef => mindState.mentalStateHandler.CurState?.def;

        public void SetFaction(Faction faction) => Faction = faction;

        public override void DeSpawn()
        {
            this.GetLord()?.RemovePawn(this);
            base.DeSpawn();
        }

        /// <summary>A colonist's own command is the draft toggle.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public IEnumerable<Gizmo> GetGizmos()
        {
            if (IsColonist)
                yield return new Command_Action
                {
                    defaultLabel = drafted ? "Undraft" : "Draft",
                    action = () => drafted = !drafted
                };
        }

        /// <summary>The pawn leaves the map it stands on.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ExitMap(bool allowedToJoinOrCreateCaravan = false)
        {
            jobs.curJob = null;
            DeSpawn();
        }
    }

    public class PawnGenerationRequest
    {
        public PawnKindDef KindDef;
        public Faction Faction;
        public PawnGenerationContext Context;
        public float? FixedBiologicalAge, FixedChronologicalAge;
        public Gender? FixedGender;
        public DevelopmentalStage DevelopmentalStages;

        public PawnGenerationRequest(PawnKindDef kind, Faction faction = null,
            PawnGenerationContext context = PawnGenerationContext.NonPlayer, float? fixedBiologicalAge = null,
            float? fixedChronologicalAge = null, Gender? fixedGender = null,
            DevelopmentalStage developmentalStages = DevelopmentalStage.Adult)
        {
            KindDef = kind; Faction = faction; Context = context; FixedBiologicalAge = fixedBiologicalAge;
            FixedChronologicalAge = fixedChronologicalAge; FixedGender = fixedGender; DevelopmentalStages = developmentalStages;
        }
    }

    public static class PawnGenerator
    {
        const long TicksPerYear = 3600000L;
        static readonly string[] MaleNames = { "Adam", "Bruno", "Carl", "Dario", "Emil", "Felix", "Gunnar", "Hugo", "Ivan", "Jonas" };
        static readonly string[] FemaleNames = { "Alma", "Bea", "Clara", "Dora", "Edda", "Frida", "Greta", "Hilde", "Ines", "Jana" };
        static readonly string[] LastNames = { "Berg", "Castell", "Dunmore", "Ekholm", "Falk", "Grady", "Holm", "Ivers" };

        static T Pick<T>(IEnumerable<T> items) => items.ToList().RandomElementWithFallback();

        /// <summary>
        /// The request's context and developmental stages are never read here. Biological age is
        /// drawn from a fixed 18 to 50 years unless it is given, and chronological age adds up to
        /// 10 more years. RimWorld draws ages from the race's age curve.
        /// </summary>
        public static Pawn GeneratePawn(PawnGenerationRequest request)
        {
            PawnKindDef kind = request.KindDef;
            var pawn = new Pawn { def = kind.race, kindDef = kind };
            pawn.health = new Pawn_HealthTracker(pawn);
            pawn.SetFaction(request.Faction);
            pawn.gender = request.FixedGender ?? (Rand.Bool ? Gender.Male : Gender.Female);
            string first = Pick(pawn.gender == Gender.Female ? FemaleNames : MaleNames);
            pawn.Name = new NameTriple(first, first, Pick(LastNames));

            float bio = request.FixedBiologicalAge ?? Rand.Range(18f, 50f);
            pawn.ageTracker.AgeBiologicalTicks = (long)(bio * TicksPerYear);
            pawn.ageTracker.AgeChronologicalTicks = (long)((request.FixedChronologicalAge ?? bio + Rand.Range(0f, 10f)) * TicksPerYear);

            foreach (SkillDef skill in DefDatabase<SkillDef>.AllDefs)
                pawn.skills.skills.Add(new SkillRecord { def = skill, Level = Rand.RangeInclusive(0, 12) });
            foreach (TraitDef trait in DefDatabase<TraitDef>.AllDefs.ToList().Shuffled().Take(2))
                pawn.story.traits.GainTrait(new Trait(trait, Pick(trait.degrees)));

            Pawn_StoryTracker story = pawn.story;
            story.hairDef = Pick(DefDatabase<HairDef>.AllDefs);
            story.HairColor = new Color(Rand.Value, Rand.Value * 0.8f, Rand.Value * 0.5f);
            story.bodyType = Pick(DefDatabase<BodyTypeDef>.AllDefs);
            story.headType = Pick(DefDatabase<HeadTypeDef>.AllDefs);
            story.melanin = Rand.Value;
            float shade = 1f - story.melanin * 0.7f;
            story.SkinColorBase = new Color(shade, shade * 0.85f, shade * 0.7f);
            story.beardDef = pawn.gender == Gender.Male ? Pick(DefDatabase<BeardDef>.AllDefs) : DefDatabase<BeardDef>.GetNamedSilentFail("NoBeard");
            story.faceTattoo = Pick(DefDatabase<TattooDef>.AllDefs);
            story.bodyTattoo = Pick(DefDatabase<TattooDef>.AllDefs);

            ThingDef weaponDef = Pick(DefDatabase<ThingDef>.AllDefs.Where(d => d.IsWeapon
                && d.weaponTags.Intersect(kind.weaponTags ?? new List<string>()).Any()));
            if (weaponDef != null)
            {
                var weapon = (ThingWithComps)ThingMaker.MakeThing(weaponDef);
                weapon.TryGetComp<CompQuality>()?.SetQuality((QualityCategory)Rand.RangeInclusive(0, 4), ArtGenerationContext.Outsider);
                pawn.equipment.AddEquipment(weapon);
            }
            PawnApparelGenerator.GenerateStartingApparelFor(pawn, request);
            return pawn;
        }
    }
}

namespace RimWorld
{
    public class CompQuality : ThingComp
    {
        public QualityCategory Quality { get; private set; } = QualityCategory.Normal;
        public void SetQuality(QualityCategory q, ArtGenerationContext? source) => Quality = q;
    }

    public class Apparel : ThingWithComps { }

    public class Pawn_ApparelTracker
    {
        public List<Apparel> WornApparel { get; } = new List<Apparel>();
        public int WornApparelCount => WornApparel.Count;
        /// <summary>
        /// The piece is only added to the list here, even when something already worn occupies the
        /// same layer. RimWorld's Wear takes off any apparel that conflicts with the new piece.
        /// </summary>
        public void Wear(Apparel apparel) => WornApparel.Add(apparel);
        public void Remove(Apparel apparel) => WornApparel.Remove(apparel);
    }

    public static class PawnApparelGenerator
    {
        /// <summary>Dresses each free layer in a random piece whose tags the kind carries.</summary>
        public static void GenerateStartingApparelFor(Pawn pawn, PawnGenerationRequest request)
        {
            List<string> tags = request.KindDef.apparelTags ?? new List<string>();
            foreach (var layer in DefDatabase<ThingDef>.AllDefs.Where(d => d.IsApparel && d.apparelTags.Intersect(tags).Any())
                .GroupBy(d => d.apparelLayer))
            {
                if (pawn.apparel.WornApparel.Any(a => a.def.apparelLayer == layer.Key)) continue;
                var piece = (Apparel)ThingMaker.MakeThing(layer.ToList().RandomElementWithFallback());
                piece.TryGetComp<CompQuality>()?.SetQuality((QualityCategory)Rand.RangeInclusive(0, 4), ArtGenerationContext.Outsider);
                pawn.apparel.Wear(piece);
            }
        }
    }

    public static class GenStuff
    {
        /// <summary>No core def here is made from stuff.</summary>
        public static ThingDef DefaultStuffFor(ThingDef def) => null;
    }

    public class SkillRecord
    {
        public SkillDef def;
        int level;
        public int Level { get => level; set => level = Math.Clamp(value, 0, 20); }
    }

    public class Pawn_SkillTracker
    {
        public List<SkillRecord> skills = new List<SkillRecord>();
        public SkillRecord GetSkill(SkillDef def) => skills.FirstOrDefault(s => s.def == def);
    }

    public class Trait
    {
        public TraitDef def;
        public int Degree { get; }
        public Trait(TraitDef def, int degree = 0) { this.def = def; Degree = degree; }
    }

    public class TraitSet
    {
        public List<Trait> allTraits = new List<Trait>();
        public void GainTrait(Trait trait) => allTraits.Add(trait);
    }

    public class Pawn_StoryTracker
    {
        public TraitSet traits = new TraitSet();
        public HairDef hairDef;
        public Color HairColor { get; set; }
        public BodyTypeDef bodyType;
        public HeadTypeDef headType;
        public float melanin;
        public BeardDef beardDef;
        public TattooDef faceTattoo;
        public TattooDef bodyTattoo;
        public Color SkinColorBase { get; set; }
        /// <summary>
        /// This always equals the base colour here. In RimWorld, a skin colour override can make
        /// SkinColor differ from SkinColorBase.
        /// </summary>
        public Color SkinColor => SkinColorBase;
    }
}
