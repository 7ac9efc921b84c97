/*
 * Holds one remembered pawn as plain strings, numbers and flags rather than live references, so
 * the record outlasts the pawn itself. It stores names, kind and faction def names, skills,
 * traits, appearance, ages, visit state, gear levels, partner details and children. ExposeData
 * writes and reads every field through RimWorld's Scribe system under fixed keys, and ChildData
 * entries are nested as deep-saved nodes.
 */
using System.Collections.Generic;
using Verse;

namespace RememberedWanderers
{
    public class RememberedPawnData : IExposable
    {
        public string firstName;
        public string lastName;
        public string nickName;

        public string kindDefName;
        public string factionDefName;
        public Gender gender;

        /// <summary>
        /// Skill levels are keyed by def name, and both keys and values are saved as plain values.
        /// </summary>
        public Dictionary<string, int> skillLevels = new Dictionary<string, int>();
        /// <summary>
        /// Trait names and degrees are two separate lists, saved independently. ExposeData does not
        /// check that their lengths match.
        /// </summary>
        public List<string> traitDefNames = new List<string>();
        public List<int> traitDegrees = new List<int>();

        public string hairDefName;
        public string hairColorHex;
        public string bodyTypeDefName;
        public string headTypeDefName;
        public string skinColorHex;
        public float melanin;
        public string beardDefName;
        public string faceTattooDefName;
        public string bodyTattooDefName;
        /// <summary>
        /// Open-ended string-to-string map for appearance values beyond the named fields above.
        /// </summary>
        public Dictionary<string, string> extendedAppearance = new Dictionary<string, string>();

        public long ageBiologicalTicks;
        public long ageChronologicalTicks;

        public long rememberedAtTick;
        public long nextVisitTick;
        public int visitCount;
        public bool isCurrentlyVisiting;
        public bool isFriendly;
        /// <summary>
        /// The exit patches read this flag: while it is true, ExitMap is cancelled, and exit jobs
        /// become wander jobs unless isFleeing is also set.
        /// </summary>
        public bool isStaying = false;
        public long stayUntilTick;
        public bool pendingStayChoice = false;
        public bool isFleeing = false;
        public bool hasMajorInjury = false;
        /// <summary>
        /// A record built in code starts at 0. A record loaded from a save without this key gets
        /// 1.0 from the ExposeData default.
        /// </summary>
        public float weaponDegradation;
        public bool armorWasUpgraded = false;
        /// <summary>
        /// Tech levels and quality are kept as ints and default to 0 both when built and when
        /// missing on load.
        /// </summary>
        public int apparelTechLevelInt = 0;

        public int rememberedApparelTechInt = 0;
        public int weaponUpgradeCheckedAtVisit = 0;

        public int weaponTechLevelInt = 0;
        public int weaponQualityInt = 0;
        public bool weaponIsRanged = false;
        public int rememberedWeaponTechInt = 0;

        public string partnerFirstName;
        public string partnerLastName;
        public string partnerNickName;
        public string partnerKindDefName;
        public Gender partnerGender;
        /// <summary>
        /// The developer menu shows partnerFirstName only when this is true.
        /// </summary>
        public bool hasPartner = false;

        public List<ChildData> children = new List<ChildData>();

        /// <summary>
        /// The same method runs for saving and for loading, and each Look call pairs a field with
        /// its key. The defaults apply only when a key is missing on load. For example, an old save
        /// lacking kindDefName loads as "Human", and a missing isFriendly loads as true while a new
        /// object holds false.
        /// </summary>
        public void ExposeData()
        {
            Scribe_Values.Look(ref firstName, "firstName");
            Scribe_Values.Look(ref lastName, "lastName");
            Scribe_Values.Look(ref nickName, "nickName");
            Scribe_Values.Look(ref kindDefName, "kindDefName", "Human");
            Scribe_Values.Look(ref factionDefName, "factionDefName");
            Scribe_Values.Look(ref gender, "gender");

            Scribe_Collections.Look(ref skillLevels, "skillLevels", LookMode.Value, LookMode.Value);
            Scribe_Collections.Look(ref traitDefNames, "traitDefNames", LookMode.Value);
            Scribe_Collections.Look(ref traitDegrees, "traitDegrees", LookMode.Value);

            Scribe_Values.Look(ref hairDefName, "hairDefName");
            Scribe_Values.Look(ref hairColorHex, "hairColorHex");
            Scribe_Values.Look(ref bodyTypeDefName, "bodyTypeDefName");
            Scribe_Values.Look(ref headTypeDefName, "headTypeDefName");
            Scribe_Values.Look(ref skinColorHex, "skinColorHex");
            Scribe_Values.Look(ref melanin, "melanin", 0f);
            Scribe_Values.Look(ref beardDefName, "beardDefName");
            Scribe_Values.Look(ref faceTattooDefName, "faceTattooDefName");
            Scribe_Values.Look(ref bodyTattooDefName, "bodyTattooDefName");
            Scribe_Collections.Look(ref extendedAppearance, "extendedAppearance", LookMode.Value, LookMode.Value);

            Scribe_Values.Look(ref ageBiologicalTicks, "ageBiologicalTicks");
            Scribe_Values.Look(ref ageChronologicalTicks, "ageChronologicalTicks");

            Scribe_Values.Look(ref rememberedAtTick, "rememberedAtTick");
            Scribe_Values.Look(ref nextVisitTick, "nextVisitTick");
            Scribe_Values.Look(ref visitCount, "visitCount");
            Scribe_Values.Look(ref isCurrentlyVisiting, "isCurrentlyVisiting");
            Scribe_Values.Look(ref isFriendly, "isFriendly", true);
            Scribe_Values.Look(ref isStaying, "isStaying", false);
            Scribe_Values.Look(ref isFleeing, "isFleeing", false);
            Scribe_Values.Look(ref stayUntilTick, "stayUntilTick");
            Scribe_Values.Look(ref pendingStayChoice, "pendingStayChoice", false);
            Scribe_Values.Look(ref hasMajorInjury, "hasMajorInjury", false);
            Scribe_Values.Look(ref weaponDegradation, "weaponDegradation", 1.0f);
            Scribe_Values.Look(ref armorWasUpgraded, "armorWasUpgraded", false);
            Scribe_Values.Look(ref weaponUpgradeCheckedAtVisit, "weaponUpgradeCheckedAtVisit", 0);
            Scribe_Values.Look(ref weaponTechLevelInt, "weaponTechLevelInt", 0);
            Scribe_Values.Look(ref weaponQualityInt, "weaponQualityInt", 0);
            Scribe_Values.Look(ref weaponIsRanged, "weaponIsRanged", false);
            Scribe_Values.Look(ref rememberedWeaponTechInt, "rememberedWeaponTechInt", 0);

            // 방어구 기술 수준 저장/로드
            Scribe_Values.Look(ref apparelTechLevelInt, "apparelTechLevelInt", 0);

            // 이전 방어구 레벨 저장/로드
            Scribe_Values.Look(ref rememberedApparelTechInt, "rememberedApparelTechInt", 0);

            // 연인 데이터 저장/로드
            Scribe_Values.Look(ref hasPartner, "hasPartner", false);
            Scribe_Values.Look(ref partnerFirstName, "partnerFirstName");
            Scribe_Values.Look(ref partnerLastName, "partnerLastName");
            Scribe_Values.Look(ref partnerNickName, "partnerNickName");
            Scribe_Values.Look(ref partnerKindDefName, "partnerKindDefName");
            Scribe_Values.Look(ref partnerGender, "partnerGender");

            // Deep mode runs each ChildData's own ExposeData inside its list node.
            Scribe_Collections.Look(ref children, "children", LookMode.Deep);

            // If a collection comes back null after loading, it is replaced with an empty one.
            // Callers can then iterate or count it without null checks.
            if (skillLevels == null) skillLevels = new Dictionary<string, int>();
            if (traitDefNames == null) traitDefNames = new List<string>();
            if (traitDegrees == null) traitDegrees = new List<int>();
            if (children == null) children = new List<ChildData>();
            if (extendedAppearance == null) extendedAppearance = new Dictionary<string, string>();
        }
    }

    /// <summary>
    /// Per-child record of names, gender and ages. It is saved as one node inside the parent's
    /// children list.
    /// </summary>
    public class ChildData : IExposable
    {
        public string firstName;
        public string lastName;
        public string nickName;
        public Gender gender;
        public long ageBiologicalTicks;
        public long ageChronologicalTicks;

        /// <summary>
        /// Reuses the parent's key names safely because each child is written under its own node.
        /// </summary>
        public void ExposeData()
        {
            Scribe_Values.Look(ref firstName, "firstName");
            Scribe_Values.Look(ref lastName, "lastName");
            Scribe_Values.Look(ref nickName, "nickName");
            Scribe_Values.Look(ref gender, "gender");
            Scribe_Values.Look(ref ageBiologicalTicks, "ageBiologicalTicks");
            Scribe_Values.Look(ref ageChronologicalTicks, "ageChronologicalTicks");
        }
    }
}
