/*
 * Tests what happens when a record's visit comes due. The daily check spawns the pawn rebuilt from
 * its record and aged by the time passed, gives it weapon, inventory, presence hediff, spouse and
 * an arrival letter, and sets the next visit. Armed pins a record's weapon fields, and WeaponOf
 * summons, clears and resets the record, so one record can be summoned again and again. The weapon
 * and armor tests loop on this to reach random outcomes. Other tests cover the two-visitor limit,
 * the lasting major injury, the rules for family and hostile returns.
 */
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using UnityEngine;
using Verse;
using Xunit;

namespace RememberedWanderers.Tests
{
    public class ReturnVisitTests : GameTest
    {
        [Fact]
        public void DueRecordReturnsAtTheDailyCheck()
        {
            RememberedPawnData data = Remembered("Ann", age: 25f);
            // The visit is due at tick 30000, but nothing spawns until the daily check at tick
            // 60000: after 59999 ticks Ann is still absent.
            data.nextVisitTick = 30000;
            GameHost.Tick(59999);
            Assert.Null(GameHost.FindPawn("Ann"));
            GameHost.Tick(1);

            Pawn ann = GameHost.FindPawn("Ann");
            Assert.Equal(("Ann", "Ann", "Lee"), (((NameTriple)ann.Name).First, ((NameTriple)ann.Name).Nick, ((NameTriple)ann.Name).Last));
            // Both ages equal the stored ages plus the 60,000 ticks that passed before the visit.
            Assert.Equal(data.ageBiologicalTicks + 60000, ann.ageTracker.AgeBiologicalTicks);
            Assert.Equal(data.ageChronologicalTicks + 60000, ann.ageTracker.AgeChronologicalTicks);
            Assert.Equal(data.traitDefNames, ann.story.traits.allTraits.Select(t => t.def.defName));
            Assert.All(ann.skills.skills, s => Assert.InRange(s.Level, 0, 20));
            Assert.Equal((data.hairDefName, data.hairColorHex, data.skinColorHex, data.melanin, data.beardDefName, data.faceTattooDefName),
                (ann.story.hairDef.defName, ColorUtility.ToHtmlStringRGB(ann.story.HairColor),
                ColorUtility.ToHtmlStringRGB(ann.story.SkinColorBase), ann.story.melanin, ann.story.beardDef.defName, ann.story.faceTattoo.defName));
            // The new weapon's tech level is at least 1 and no higher than the remembered tier.
            Assert.InRange((int)ann.equipment.Primary.def.techLevel, 1, data.rememberedWeaponTechInt);
            Assert.Equal((QualityCategory)data.weaponQualityInt, ann.equipment.Primary.TryGetComp<CompQuality>().Quality);
            // The inventory holds three stacks, of 10, 10 and 9.
            Assert.Equal(new[] { 10, 10, 9 }, ann.inventory.innerContainer.Select(m => m.stackCount));
            // The presence hediff starts at severity 0.1, inside its first stage below 0.45.
            Assert.Equal(0.1f, ann.health.hediffSet.hediffs.Single(h => h.def.defName == "RW_WandererPresence").Severity);
            // The partner comes along as a spawned spouse.
            Assert.Contains(ann.relations.DirectRelations, r => r.def.defName == "Spouse" && r.otherPawn.Spawned);
            Assert.Contains($"Letter (PositiveEvent) Ann: {"RW_VisitorArrivedStaying".Translate("Ann", 1)}", Received);
            // A friendly arrival raises the visit count to 1 and marks the record both visiting
            // and staying.
            Assert.Equal((1, true, true), (data.visitCount, data.isCurrentlyVisiting, data.isStaying));
            // The next visit is 576,000 to 4,320,000 ticks after the check, about 9.6 to 72 days,
            // with the bounds widened by one tick on each side.
            Assert.InRange(data.nextVisitTick, 60000 + 576000 - 1, 60000 + 4320000 + 1);
        }

        [Fact]
        public void AtMostTwoRecordsVisitAtOnce()
        {
            var records = new[] { "Ann", "Bee", "Cid" }.Select(n => Remembered(n)).ToList();
            records.ForEach(d => d.nextVisitTick = 0);
            GameHost.Tick(60000);
            // Of three due records only two come. The third keeps its due tick of 0, so a later
            // check can still bring it.
            Assert.Equal(2, records.Count(d => d.isCurrentlyVisiting));
            Assert.Equal(0, records.Single(d => !d.isCurrentlyVisiting).nextVisitTick);
        }

        /// <summary>
        /// Pins the record to a kind, a weapon tier, ranged or melee, and Good quality. It also
        /// zeroes the remembered weapon tier and the visit count.
        /// </summary>
        static RememberedPawnData Armed(RememberedPawnData data, TechLevel tech, bool ranged, string kind = "Villager")
        {
            data.kindDefName = kind;
            data.weaponTechLevelInt = (int)tech;
            data.rememberedWeaponTechInt = 0;
            data.weaponIsRanged = ranged;
            data.weaponQualityInt = (int)QualityCategory.Good;
            data.visitCount = 0;
            return data;
        }

        static string WeaponOf(RememberedPawnData data)
        {
            // Removes the summoned pawn and clears the visiting flag so the next call can summon
            // the same record. It returns the weapon def name, or null when there is no weapon.
            Pawn pawn = Summon(data);
            Clear(pawn);
            data.isCurrentlyVisiting = false;
            return pawn.equipment.Primary?.def.defName;
        }

        [Fact]
        public void WeaponFollowsTierTypeAndKindTags()
        {
            // The kind with no weapon tags takes whatever weapon its tier and type give. Villager
            // and Colonist narrow the choice by their kind, so an Archotech melee Colonist still
            // gets a knife.
            DefDatabase<PawnKindDef>.Add(new PawnKindDef { defName = "Tagless", race = DefDatabase<ThingDef>.GetNamed("Human") });
            RememberedPawnData data = Remembered("Ann");
            Assert.Equal("Weapon_Club", WeaponOf(Armed(data, TechLevel.Neolithic, false)));
            Assert.Equal("Weapon_Rifle", WeaponOf(Armed(data, TechLevel.Spacer, true)));
            Assert.Equal("Weapon_Knife", WeaponOf(Armed(data, TechLevel.Archotech, false, "Colonist")));
            Assert.Equal("Weapon_Axe", WeaponOf(Armed(data, TechLevel.Industrial, false, "Tagless")));
            Assert.Equal("Weapon_Spear", WeaponOf(Armed(data, TechLevel.Ultra, false, "Tagless")));
            Assert.Equal("Weapon_ArchotechLance", WeaponOf(Armed(data, TechLevel.Archotech, true, "Tagless")));

            Pawn pawn = Summon(Armed(data, TechLevel.Industrial, true));
            // Without an injury, the Good quality set by Armed carries through to the weapon.
            Assert.Equal(QualityCategory.Good, pawn.equipment.Primary.TryGetComp<CompQuality>().Quality);
            Clear(pawn);
            data.isCurrentlyVisiting = false;
            // A major injury together with 0.5 weapon degradation drops the Good weapon to Awful.
            Armed(data, TechLevel.Industrial, true).hasMajorInjury = true;
            data.weaponDegradation = 0.5f;
            Assert.Equal(QualityCategory.Awful, Summon(data).equipment.Primary.TryGetComp<CompQuality>().Quality);
        }

        [Fact]
        public void FirstWeaponIsPoorAtTheRememberedTierByTheStrongerSkill()
        {
            RememberedPawnData data = Remembered("Ann");
            // With no weapon tier stored, the first summon picks Neolithic at Poor quality. It
            // goes ranged when Shooting is at least Melee, so a tie goes ranged.
            data.weaponTechLevelInt = data.rememberedWeaponTechInt = 0;
            Pawn pawn = Summon(data);
            bool ranged = pawn.skills.GetSkill(SkillDefOf.Shooting).Level >= pawn.skills.GetSkill(SkillDefOf.Melee).Level;
            Assert.Equal((ranged, (int)TechLevel.Neolithic, (int)QualityCategory.Poor),
                (data.weaponIsRanged, data.weaponTechLevelInt, data.weaponQualityInt));
            Assert.Equal(ranged, pawn.equipment.Primary.def.IsRangedWeapon);

            // A record that keeps its remembered tier starts at that tier instead, still at Poor
            // quality.
            RememberedPawnData held = Remembered("Bee");
            pawn = Summon(held);
            ranged = pawn.skills.GetSkill(SkillDefOf.Shooting).Level >= pawn.skills.GetSkill(SkillDefOf.Melee).Level;
            Assert.Equal((ranged, held.rememberedWeaponTechInt, (int)QualityCategory.Poor),
                (held.weaponIsRanged, held.weaponTechLevelInt, held.weaponQualityInt));
        }

        [Fact]
        public void WeaponUpgradesTierOrQualityEverySecondVisit()
        {
            RememberedPawnData data = Remembered("Ann");
            var seen = new HashSet<string>();
            // Replays visit 2 from Neolithic at Normal quality, up to 100 times, until all three
            // outcomes are seen. They are a jump to Industrial that resets quality to Poor, a rise
            // to Good, or no change.
            for (int i = 0; i < 100 && seen.Count < 3; i++)
            {
                Armed(data, TechLevel.Neolithic, false).visitCount = 2;
                data.weaponQualityInt = (int)QualityCategory.Normal;
                data.weaponUpgradeCheckedAtVisit = 0;
                int before = GameHost.Received.Count;
                WeaponOf(data);
                List<string> said = GameHost.Received.Skip(before).ToList();
                // The record marks visit 2 as checked whatever the outcome.
                Assert.Equal(2, data.weaponUpgradeCheckedAtVisit);
                if (data.weaponTechLevelInt == (int)TechLevel.Industrial)
                {
                    Assert.Equal((int)QualityCategory.Poor, data.weaponQualityInt);
                    Assert.Contains("Message: " + "RW_WeaponTierUpgraded".Translate("Ann", "Industrial"), said);
                    seen.Add("tier");
                }
                else if (data.weaponQualityInt == (int)QualityCategory.Good)
                {
                    Assert.Contains("Message: " + "RW_WeaponQualityUpgraded".Translate("Ann", "good"), said);
                    seen.Add("quality");
                }
                else seen.Add("none");
            }
            Assert.Equal(3, seen.Count);

            // Armed sets Good, so this loop ends only when a tier upgrade resets quality to Poor,
            // and from Medieval that upgrade lands on Industrial.
            do
            {
                Armed(data, TechLevel.Medieval, false).visitCount = 2;
                data.weaponUpgradeCheckedAtVisit = 0;
                WeaponOf(data);
            } while (data.weaponQualityInt != (int)QualityCategory.Poor);
            Assert.Equal((int)TechLevel.Industrial, data.weaponTechLevelInt);

            // At Archotech and Legendary nothing can rise, so visit 4 changes nothing but is still
            // marked checked. Visit 5 is not checked, and the mark stays at 4.
            Armed(data, TechLevel.Archotech, false).weaponQualityInt = (int)QualityCategory.Legendary;
            data.visitCount = 4;
            WeaponOf(data);
            Assert.Equal(((int)TechLevel.Archotech, (int)QualityCategory.Legendary, 4),
                (data.weaponTechLevelInt, data.weaponQualityInt, data.weaponUpgradeCheckedAtVisit));
            data.visitCount = 5;
            WeaponOf(data);
            Assert.Equal(4, data.weaponUpgradeCheckedAtVisit);
        }

        [Fact]
        public void ArmorRisesToTheFloorAndUpgradesOnce()
        {
            RememberedPawnData data = Remembered("Ann");
            // The remembered Industrial armor tier is the floor that the current apparel tier 0
            // must rise to. Summons repeat, up to 100 times, until the upgrade happens.
            data.rememberedApparelTechInt = (int)TechLevel.Industrial;
            data.apparelTechLevelInt = 0;
            int before = GameHost.Received.Count;
            for (int i = 0; i < 100 && !data.armorWasUpgraded; i++) WeaponOf(data);
            Assert.Equal((int)TechLevel.Industrial, data.apparelTechLevelInt);
            Assert.True(data.armorWasUpgraded);
            // The upgrade message must appear exactly once, and it must still be once after twenty
            // more summons.
            Assert.Single(GameHost.Received.Skip(before), "Message: " + "RW_ArmorUpgraded".Translate("Ann"));
            for (int i = 0; i < 20; i++) WeaponOf(data);
            Assert.Single(GameHost.Received.Skip(before), "Message: " + "RW_ArmorUpgraded".Translate("Ann"));
        }

        [Fact]
        public void MajorInjuryComesBackAsALastingWound()
        {
            RememberedPawnData data = Remembered("Ann");
            data.visitCount = 1;
            // A record with a major injury and one prior visit comes back with the RW_MajorInjury
            // hediff. The wound must not be on a brain or heart part.
            data.hasMajorInjury = true;
            Hediff wound = Summon(data).health.hediffSet.hediffs.Single(h => h.def.defName == "RW_MajorInjury");
            Assert.DoesNotContain("Brain", wound.Part.def.defName);
            Assert.DoesNotContain("Heart", wound.Part.def.defName);
        }

        [Fact]
        public void FamilyComesWhenOldEnoughAndNotAColonist()
        {
            RememberedPawnData data = Remembered("Ann");
            // Adds a six-year-old child, at 3,600,000 ticks per year.
            data.children.Add(new ChildData { firstName = "Kid", lastName = "Lee", ageBiologicalTicks = 6 * 3600000L });
            Pawn ann = Summon(data);
            // Spouse and parent links must run both ways between Ann, the partner and the kid.
            Pawn partner = ann.relations.DirectRelations.Single(r => r.def == PawnRelationDefOf.Spouse).otherPawn;
            Pawn kid = GameHost.FindPawn("Kid");
            Assert.Contains(partner.relations.DirectRelations, r => r.def == PawnRelationDefOf.Spouse && r.otherPawn == ann);
            Assert.Contains(ann.relations.DirectRelations, r => r.def == PawnRelationDefOf.Parent && r.otherPawn == kid);
            Assert.Contains(partner.relations.DirectRelations, r => r.def == PawnRelationDefOf.Parent && r.otherPawn == kid);
            Assert.Equal(6 * 3600000L, kid.ageTracker.AgeBiologicalTicks);
            // Removes every factionless pawn from the map so the next arrival starts from an empty
            // map.
            HomeMap.mapPawns.AllPawnsSpawned.Where(p => p.Faction == null).ToList().ForEach(Clear);

            data.isCurrentlyVisiting = false;
            data.nextVisitTick = 0;
            // Arriving through the daily check, Ann comes without the kid, unlike the direct
            // summon above.
            GameHost.Tick(60000);
            Assert.NotNull(GameHost.FindPawn("Ann"));
            Assert.Null(GameHost.FindPawn("Kid"));
            HomeMap.mapPawns.AllPawnsSpawned.Where(p => p.Faction == null).ToList().ForEach(Clear);

            data.isCurrentlyVisiting = false;
            (data.partnerFirstName, data.partnerLastName) = ("Mira", "Stone");
            Summon(data);
            Assert.Null(GameHost.FindPawn("Kid"));
        }

        [Fact]
        public void HostileRecordReturnsAsAManhunter()
        {
            RememberedPawnData data = Remembered("Ann", "Pirate");
            Pawn ann = Summon(data);
            // A hostile record returns in a Manhunter mental state, neither friendly nor staying,
            // and with a big-threat letter.
            Assert.Equal("Manhunter", ann.MentalStateDef.defName);
            Assert.Equal((false, false), (data.isFriendly, data.isStaying));
            Assert.Contains($"Letter (ThreatBig) Ann: {"RW_HostileArrived".Translate("Ann", 1)}", Received);
        }
    }
}
