/*
 * Tests the remember toggle gizmo and the record it writes. A click stores or removes a record in
 * the component and posts a message, and the toggle's icon, label and tooltip switch with that
 * state. The toggle appears only on spawned, living, named human strangers who are not prisoners,
 * slaves or mutants. A stored record copies the pawn's names, skills, traits, looks, ages,
 * remembering tick and gear tech levels, while partner and children are generated from faction and
 * age.
 */
using System.Linq;
using RimWorld;
using UnityEngine;
using Verse;
using Xunit;

namespace RememberedWanderers.Tests
{
    public class RememberTests : GameTest
    {
        [Fact]
        public void ToggleRemembersAndForgetsAVisitor()
        {
            Pawn ann = Visitor("Ann");
            // The toggle is expected as the last gizmo, after the ones the pawn already yields.
            Gizmo toggle = ann.GetGizmos().Last();
            Assert.IsType<Gizmo_RememberPawn>(toggle);
            // Drawing without a click returns the icon, the label and the tooltip, and the tooltip
            // carries the pawn's name.
            Assert.Equal(new[] { "☆", "Remember", "tooltip: " + "RW_RememberTooltip".Translate("Ann") }, GameHost.Draw(toggle));

            GameHost.Draw(toggle, click: true);
            Assert.NotNull(Comp.FindDataForPawn(ann));
            Assert.Contains("Message: " + "RW_PawnRemembered".Translate("Ann"), Received);
            Assert.Equal(new[] { "★", "Forget", "tooltip: " + "RW_ForgotTooltip".Translate("Ann") }, GameHost.Draw(toggle));

            GameHost.Draw(toggle, click: true);
            Assert.Null(Comp.FindDataForPawn(ann));
            Assert.Contains("Message: " + "RW_PawnForgotten".Translate("Ann"), Received);
        }

        [Fact]
        public void ToggleShowsOnlyOnStrangersOnTheMap()
        {
            // A pawn with no faction still gets the toggle. Each case after it changes one
            // condition and must lose the toggle.
            Assert.NotNull(Toggle(Visitor("Nobody", faction: null)));
            Assert.Null(Toggle(GameHost.FindPawn("Mira")));
            Pawn dead = Visitor("Dead");
            BodyPartRecord brain = dead.health.hediffSet.GetNotMissingParts().First(p => p.def.defName == "Brain");
            // A burn of severity 10 on the brain is used to kill this pawn.
            dead.health.AddHediff(new Hediff { def = DefDatabase<HediffDef>.GetNamed("Burn"), Severity = 10f }, brain);
            Assert.Null(Toggle(dead));
            Pawn gone = Visitor("Gone");
            gone.DeSpawn();
            Assert.Null(Toggle(gone));
            Pawn animal = Visitor("Animal");
            // A def holding only default race properties replaces the pawn's human def.
            animal.def = new ThingDef { race = new RaceProperties() };
            Assert.Null(Toggle(animal));
            Assert.Null(Toggle(Visitor("Prisoner").With(p => p.IsPrisoner = true)));
            Assert.Null(Toggle(Visitor("Slave").With(p => p.IsSlave = true)));
            Assert.Null(Toggle(Visitor("Mutant").With(p => p.IsMutant = true)));
            // A player-colony pawn gets no toggle even while marked as a prisoner.
            Assert.Null(Toggle(Visitor("Player", "PlayerColony").With(p => p.IsPrisoner = true)));
            // An empty single name counts as unnamed.
            Assert.Null(Toggle(Visitor("Unnamed").With(p => p.Name = new NameSingle(""))));
        }

        [Fact]
        public void RememberingStoresThePawnAsItIs()
        {
            Pawn ann = Visitor("Ann", "OutlanderCivil", 25f);
            // Ticking 100 first makes the stored remembering tick 100, and the next-visit window
            // is measured from it.
            GameHost.Tick(100);
            GameHost.Draw(Toggle(ann), click: true);
            RememberedPawnData data = Comp.FindDataForPawn(ann);
            Pawn_StoryTracker story = ann.story;

            Assert.Equal(("Ann", "Ann", "Lee", "Villager", "OutlanderCivil", ann.gender, true),
                (data.firstName, data.nickName, data.lastName, data.kindDefName, data.factionDefName, data.gender, data.isFriendly));
            Assert.Equal(ann.skills.skills.ToDictionary(s => s.def.defName, s => s.Level), data.skillLevels);
            Assert.Equal(story.traits.allTraits.Select(t => t.def.defName), data.traitDefNames);
            Assert.Equal(story.traits.allTraits.Select(t => t.Degree), data.traitDegrees);
            Assert.Equal((story.hairDef.defName, story.bodyType.defName, story.headType.defName, story.beardDef.defName,
                story.faceTattoo.defName, story.bodyTattoo.defName, story.melanin),
                (data.hairDefName, data.bodyTypeDefName, data.headTypeDefName, data.beardDefName,
                data.faceTattooDefName, data.bodyTattooDefName, data.melanin));
            Assert.Equal(ColorUtility.ToHtmlStringRGB(story.HairColor), data.hairColorHex);
            Assert.Equal(ColorUtility.ToHtmlStringRGB(story.SkinColorBase), data.skinColorHex);
            Assert.Equal((ann.ageTracker.AgeBiologicalTicks, ann.ageTracker.AgeChronologicalTicks, 100L),
                (data.ageBiologicalTicks, data.ageChronologicalTicks, data.rememberedAtTick));
            // The next visit falls 1,800,000 to 5,400,000 ticks after remembering, which at 60,000
            // ticks per day is 30 to 90 days.
            Assert.InRange(data.nextVisitTick, 100 + 1800000, 100 + 5400000);
            Assert.Equal((int)ann.equipment.Primary.def.techLevel, data.rememberedWeaponTechInt);
            // The apparel tech level is the highest tech level among the worn items.
            Assert.Equal(ann.apparel.WornApparel.Max(a => (int)a.def.techLevel), data.apparelTechLevelInt);
            Assert.True(data.hasPartner);
            // The generated partner always has the opposite gender to the pawn.
            Assert.Equal(ann.gender == Gender.Male ? Gender.Female : Gender.Male, data.partnerGender);
            Assert.NotNull(data.partnerFirstName);
        }

        [Fact]
        public void PartnerAndChildFollowFactionAndAge()
        {
            // A record with no faction gets no partner, and a pirate faction makes the record
            // hostile.
            Assert.False(Remembered("Loner", faction: null, age: 25f).hasPartner);
            Assert.False(Remembered("Hostile", "Pirate").isFriendly);
            // Forty records aged 31 must all have no children, while among up to 300 records aged
            // 25 at least one must have a child.
            for (int i = 0; i < 40; i++) Assert.Empty(Remembered("Old" + i, age: 31f).children);

            RememberedPawnData parent = Enumerable.Range(0, 300).Select(i => Remembered("Young" + i, age: 25f))
                .First(d => d.children.Count > 0);
            // A parent has exactly one child, who carries the parent's last name and a biological
            // age of zero ticks.
            ChildData child = parent.children.Single();
            Assert.Equal((parent.lastName, 0L), (child.lastName, child.ageBiologicalTicks));
            Assert.NotNull(child.firstName);
        }
    }

    static class PawnSetup
    {
        /// <summary>
        /// Runs a change on the pawn and returns the same pawn, so setup can be chained inside an
        /// argument.
        /// </summary>
        public static Pawn With(this Pawn pawn, System.Action<Pawn> change)
        {
            change(pawn);
            return pawn;
        }
    }
}
