// Stand-in of the game's defs for running the mod here; not the game. DefDatabase holds defs by
// name: the small core set below (written for this stand-in) and what the host loads from a mod's
// Defs/*.xml.
using System;
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using Verse;
using Verse.AI;

namespace Verse
{
    public class Def
    {
        public string defName;
        public string label;
        public string description;
        public override string ToString() => defName;
    }

    public static class DefDatabase<T> where T : Def
    {
        static readonly Dictionary<string, T> byName = new Dictionary<string, T>();
        /// <summary>
        /// The core defs are built in code the first time any DefDatabase type is used, whereas the
        /// game loads its defs from XML data.
        /// </summary>
        static DefDatabase() { CoreDefs.EnsureLoaded(); }

        public static IEnumerable<T> AllDefs => byName.Values;
        public static void Add(T def) => byName[def.defName] = def;
        public static T GetNamedSilentFail(string defName) =>
            defName != null && byName.TryGetValue(defName, out T def) ? def : null;
        public static T GetNamed(string defName)
        {
            T def = GetNamedSilentFail(defName);
            if (def == null) Log.Error($"Could not find {typeof(T).Name} named {defName}");
            return def;
        }
    }

    public enum Gender { None, Male, Female }
    [Flags] public enum DevelopmentalStage { None = 0, Baby = 1, Child = 2, Adult = 4 }
    public enum ThingCategory { None, Pawn, Item }
    public enum EquipmentType { None, Primary }

    public class RaceProperties
    {
        public bool Humanlike;
        public List<BodyPartDef> body = new List<BodyPartDef>();
    }

    public class ThingDef : Def
    {
        public Type thingClass = typeof(Thing);
        public ThingCategory category = ThingCategory.Item;
        public EquipmentType equipmentType;
        public TechLevel techLevel;
        public List<string> weaponTags;
        public List<string> apparelTags;
        public string apparelLayer;
        public bool ranged;
        public bool ingestible;
        public float marketValue;
        public int stackLimit = 1;
        public List<Type> comps = new List<Type>();
        public RaceProperties race;

        public float BaseMarketValue => marketValue;
        public bool IsWeapon => equipmentType == EquipmentType.Primary;
        public bool IsRangedWeapon => IsWeapon && ranged;
        public bool IsIngestible => ingestible;
        /// <summary>
        /// Here a def counts as apparel when it has an apparel layer; the game's ThingDef decides
        /// this from its apparel properties instead.
        /// </summary>
        public bool IsApparel => apparelLayer != null;
    }

    public class PawnKindDef : Def
    {
        public ThingDef race;
        public List<string> weaponTags;
        public List<string> apparelTags;
    }

    public class HediffStage
    {
        public float minSeverity;
        public string label;
    }

    public class HediffDef : Def
    {
        public float initialSeverity = 0.5f;
        public List<HediffStage> stages;
    }

    public class BodyPartDef : Def
    {
        public float hitPoints = 10f;
    }

    public class HairDef : Def { }
    public class BeardDef : Def { }
    public class TattooDef : Def { }
    public class MentalStateDef : Def { }
    public class PawnRelationDef : Def { public bool reflexive; }

    /// <summary>The game's core defs the mod and the host need, and no more.</summary>
    internal static class CoreDefs
    {
        static bool loaded;

        static ThingDef Weapon(string name, TechLevel tech, bool ranged, float value, params string[] tags) =>
            new ThingDef { defName = name, label = name.Substring(7).ToLowerInvariant(), thingClass = typeof(ThingWithComps),
                equipmentType = EquipmentType.Primary, techLevel = tech, ranged = ranged, marketValue = value,
                weaponTags = tags.ToList(), comps = { typeof(CompQuality) } };

        static ThingDef Clothes(string name, TechLevel tech, string layer, float value, string tag) =>
            new ThingDef { defName = name, label = name.Substring(8).ToLowerInvariant(), thingClass = typeof(Apparel),
                techLevel = tech, apparelLayer = layer, marketValue = value, apparelTags = new List<string> { tag },
                comps = { typeof(CompQuality) } };

        internal static void EnsureLoaded()
        {
            if (loaded) return;
            loaded = true;

            foreach (var (name, hp) in new[] { ("Torso", 40f), ("Neck", 25f), ("Head", 25f), ("Brain", 10f), ("Heart", 15f),
                ("Lung", 15f), ("Stomach", 20f), ("LeftArm", 30f), ("RightArm", 30f), ("LeftLeg", 30f), ("RightLeg", 30f) })
                DefDatabase<BodyPartDef>.Add(new BodyPartDef { defName = name, label = name.ToLowerInvariant(), hitPoints = hp });

            var human = new ThingDef { defName = "Human", label = "human", thingClass = typeof(Pawn), category = ThingCategory.Pawn,
                race = new RaceProperties { Humanlike = true, body = DefDatabase<BodyPartDef>.AllDefs.ToList() } };
            DefDatabase<ThingDef>.Add(human);

            foreach (var def in new[] {
                Weapon("Weapon_Club", TechLevel.Neolithic, false, 30f, "NeolithicMelee"),
                Weapon("Weapon_Spear", TechLevel.Neolithic, false, 80f),
                Weapon("Weapon_Bow", TechLevel.Neolithic, true, 60f, "NeolithicRanged"),
                Weapon("Weapon_Javelins", TechLevel.Neolithic, true, 90f),
                Weapon("Weapon_Knife", TechLevel.Industrial, false, 40f, "IndustrialMelee"),
                Weapon("Weapon_Axe", TechLevel.Industrial, false, 120f),
                Weapon("Weapon_Revolver", TechLevel.Industrial, true, 150f, "SimpleGun"),
                Weapon("Weapon_Rifle", TechLevel.Industrial, true, 200f, "SimpleGun"),
                Weapon("Weapon_MachineGun", TechLevel.Industrial, true, 450f),
                Weapon("Weapon_PlasmaSword", TechLevel.Spacer, false, 900f),
                Weapon("Weapon_ChargeRifle", TechLevel.Spacer, true, 1000f, "SpacerGun"),
                Weapon("Weapon_ArchotechBlade", TechLevel.Archotech, false, 3000f),
                Weapon("Weapon_ArchotechLance", TechLevel.Archotech, true, 4000f),
                Clothes("Apparel_Tribalwear", TechLevel.Neolithic, "OnSkin", 40f, "Neolithic"),
                Clothes("Apparel_Shirt", TechLevel.Industrial, "OnSkin", 30f, "IndustrialBasic"),
                Clothes("Apparel_Jacket", TechLevel.Industrial, "Shell", 90f, "IndustrialBasic"),
                Clothes("Apparel_FlakVest", TechLevel.Industrial, "Middle", 200f, "IndustrialArmor"),
                Clothes("Apparel_PowerArmor", TechLevel.Spacer, "Shell", 1500f, "SpacerArmor"),
                Clothes("Apparel_Helmet", TechLevel.Spacer, "Overhead", 600f, "SpacerArmor"),
                new ThingDef { defName = "MealSurvivalPack", label = "packaged survival meal", ingestible = true,
                    marketValue = 24f, stackLimit = 10 } })
                DefDatabase<ThingDef>.Add(def);

            DefDatabase<PawnKindDef>.Add(new PawnKindDef { defName = "Colonist", label = "colonist", race = human,
                weaponTags = new List<string> { "SimpleGun", "IndustrialMelee" }, apparelTags = new List<string> { "IndustrialBasic" } });
            DefDatabase<PawnKindDef>.Add(new PawnKindDef { defName = "Villager", label = "villager", race = human,
                weaponTags = new List<string> { "NeolithicMelee", "NeolithicRanged", "SimpleGun" },
                apparelTags = new List<string> { "Neolithic", "IndustrialBasic", "IndustrialArmor" } });

            foreach (string name in new[] { "Melee", "Shooting", "Construction", "Medicine", "Cooking" })
                DefDatabase<SkillDef>.Add(new SkillDef { defName = name, label = name.ToLowerInvariant() });
            DefDatabase<TraitDef>.Add(new TraitDef { defName = "Industrious", degrees = { -1, 1 } });
            DefDatabase<TraitDef>.Add(new TraitDef { defName = "Optimist", degrees = { -1, 1 } });
            DefDatabase<TraitDef>.Add(new TraitDef { defName = "Brawler", degrees = { 0 } });
            DefDatabase<TraitDef>.Add(new TraitDef { defName = "Nimble", degrees = { 0 } });
            foreach (string name in new[] { "Short", "Long", "Shaved", "Braids" }) DefDatabase<HairDef>.Add(new HairDef { defName = name });
            foreach (string name in new[] { "Male", "Female", "Thin", "Hulk" }) DefDatabase<BodyTypeDef>.Add(new BodyTypeDef { defName = name });
            foreach (string name in new[] { "Average", "Narrow", "Wide" }) DefDatabase<HeadTypeDef>.Add(new HeadTypeDef { defName = name });
            foreach (string name in new[] { "NoBeard", "Stubble", "Full" }) DefDatabase<BeardDef>.Add(new BeardDef { defName = name });
            foreach (string name in new[] { "NoTattoo", "Tattoo_FaceLines", "Tattoo_BodySpirals" }) DefDatabase<TattooDef>.Add(new TattooDef { defName = name });

            DefDatabase<HediffDef>.Add(new HediffDef { defName = "BloodLoss", label = "blood loss", initialSeverity = 0.1f });
            DefDatabase<HediffDef>.Add(new HediffDef { defName = "Burn", label = "burn", initialSeverity = 1f });

            DefDatabase<FactionDef>.Add(new FactionDef { defName = "PlayerColony", label = "colony", isPlayer = true });
            DefDatabase<FactionDef>.Add(new FactionDef { defName = "OutlanderCivil", label = "outlander town" });
            DefDatabase<FactionDef>.Add(new FactionDef { defName = "Pirate", label = "pirates", permanentEnemy = true });

            foreach (string name in new[] { "ExitMapBest", "AssaultColony" }) DefDatabase<DutyDef>.Add(new DutyDef { defName = name });
            foreach (string name in new[] { "Goto", "GotoWander" }) DefDatabase<JobDef>.Add(new JobDef { defName = name });
            DefDatabase<MentalStateDef>.Add(new MentalStateDef { defName = "Manhunter", label = "manhunter" });
            DefDatabase<MessageTypeDef>.Add(new MessageTypeDef { defName = "NeutralEvent" });
            DefDatabase<MessageTypeDef>.Add(new MessageTypeDef { defName = "PositiveEvent" });
            DefDatabase<LetterDef>.Add(new LetterDef { defName = "PositiveEvent" });
            DefDatabase<LetterDef>.Add(new LetterDef { defName = "ThreatBig" });
            DefDatabase<PawnRelationDef>.Add(new PawnRelationDef { defName = "Spouse", reflexive = true });
            DefDatabase<PawnRelationDef>.Add(new PawnRelationDef { defName = "Parent" });
        }
    }
}

namespace Verse.AI
{
    public class DutyDef : Def { }
    public class JobDef : Def { }
}

namespace RimWorld
{
    public enum TechLevel : byte { Undefined, Animal, Neolithic, Medieval, Industrial, Spacer, Ultra, Archotech }
    public enum QualityCategory : byte { Awful, Poor, Normal, Good, Excellent, Masterwork, Legendary }

    public static class QualityUtility
    {
        public static string GetLabel(this QualityCategory q) => q.ToString().ToLowerInvariant();
    }

    public class SkillDef : Def { }
    public class TraitDef : Def { public List<int> degrees = new List<int>(); }
    public class BodyTypeDef : Def { }
    public class HeadTypeDef : Def { }
    public class FactionDef : Def { public bool isPlayer; public bool permanentEnemy; }
    public class MessageTypeDef : Def { }
    public class LetterDef : Def { }

    /// <summary>
    /// In the game, DefOf classes hold static fields filled once after defs load. Here each access
    /// looks the def up by name again, so a missing def logs an error and gives null on every use.
    /// </summary>
    public static class PawnKindDefOf { public static PawnKindDef Colonist => DefDatabase<PawnKindDef>.GetNamed("Colonist"); }
    public static class ThingDefOf { public static ThingDef MealSurvivalPack => DefDatabase<ThingDef>.GetNamed("MealSurvivalPack"); }
    public static class HediffDefOf { public static HediffDef BloodLoss => DefDatabase<HediffDef>.GetNamed("BloodLoss"); }
    public static class JobDefOf
    {
        public static JobDef Goto => DefDatabase<JobDef>.GetNamed("Goto");
        public static JobDef GotoWander => DefDatabase<JobDef>.GetNamed("GotoWander");
    }
    public static class SkillDefOf
    {
        public static SkillDef Melee => DefDatabase<SkillDef>.GetNamed("Melee");
        public static SkillDef Shooting => DefDatabase<SkillDef>.GetNamed("Shooting");
    }
    public static class MentalStateDefOf { public static MentalStateDef Manhunter => DefDatabase<MentalStateDef>.GetNamed("Manhunter"); }
    public static class MessageTypeDefOf
    {
        public static MessageTypeDef NeutralEvent => DefDatabase<MessageTypeDef>.GetNamed("NeutralEvent");
        public static MessageTypeDef PositiveEvent => DefDatabase<MessageTypeDef>.GetNamed("PositiveEvent");
    }
    public static class LetterDefOf
    {
        public static LetterDef PositiveEvent => DefDatabase<LetterDef>.GetNamed("PositiveEvent");
        public static LetterDef ThreatBig => DefDatabase<LetterDef>.GetNamed("ThreatBig");
    }
    public static class PawnRelationDefOf
    {
        public static PawnRelationDef Spouse => DefDatabase<PawnRelationDef>.GetNamed("Spouse");
        public static PawnRelationDef Parent => DefDatabase<PawnRelationDef>.GetNamed("Parent");
    }
}
