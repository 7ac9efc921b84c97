/*
 * Checks that remembered-pawn records survive a save and reload with every public field intact. It
 * also checks that the loaded records still work in play: the summoned pawn's toggle still draws
 * the star, and the visit schedule still brings the last record back. A second test loads a
 * hand-written save with only a first name and checks that every other field takes its default.
 */
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using Verse;
using Xunit;

namespace RememberedWanderers.Tests
{
    public class SaveLoadTests : GameTest
    {
        /// <summary>
        /// Compares public fields by value, but a list whose first item is ChildData is walked item
        /// by item, so children are compared by their fields rather than by reference.
        /// </summary>
        static void AssertSameFields(object expected, object actual)
        {
            foreach (FieldInfo field in expected.GetType().GetFields())
            {
                object a = field.GetValue(expected), b = field.GetValue(actual);
                if (a is IList list && list.Count > 0 && list[0] is ChildData)
                    for (int i = 0; i < list.Count; i++) AssertSameFields(list[i], ((IList)b)[i]);
                else Assert.Equal(a, b);
            }
        }

        [Fact]
        public void RecordsComeBackFromTheSaveFile()
        {
            // Keeps remembering visitors, up to 300 tries, until some record has a child, so the
            // child branch of the comparison is exercised.
            for (int i = 0; i < 300 && Comp.GetRememberedPawns().All(d => d.children.Count == 0); i++) Remembered("Ann" + i, age: 25f);
            var saved = Comp.GetRememberedPawns().ToList();
            // Non-default values prove these fields are written and read back, not just defaulted
            // on load.
            saved[0].extendedAppearance["CompFace.eyeDef"] = "Eye_Round";
            saved[0].visitCount = 3;
            saved[0].weaponDegradation = 0.5f;
            Assert.Contains(saved, d => d.children.Count == 1);
            string path = Path.GetTempFileName();
            GameHost.SaveGame(path);

            GameHost.LoadGame(path);
            var loaded = Comp.GetRememberedPawns();
            Assert.Equal(saved.Count, loaded.Count);
            for (int i = 0; i < saved.Count; i++) AssertSameFields(saved[i], loaded[i]);

            Pawn ann = Summon(loaded[0]);
            Assert.Equal("★", GameHost.Draw(Toggle(ann))[0]);
            Clear(ann);
            // Making the last record due now and running a day of ticks shows the loaded record
            // still drives the visit schedule.
            loaded.Last().nextVisitTick = Find.TickManager.TicksGame;
            GameHost.Tick(60000);
            Assert.True(loaded.Last().isCurrentlyVisiting);
        }

        [Fact]
        public void MissingKeysLoadTheirDefaults()
        {
            string path = Path.GetTempFileName();
            // Only firstName is present, so every other field must fall back to its default, and
            // collections must load empty rather than null.
            File.WriteAllText(path, "<savegame><RememberedWanderersGameComponent><rememberedPawns><li><firstName>Old</firstName>"
                + "</li></rememberedPawns></RememberedWanderersGameComponent></savegame>");
            GameHost.LoadGame(path);
            RememberedPawnData old = Comp.GetRememberedPawns().Single();
            Assert.Equal(("Old", "Human", true, 1.0f, false, false, 0, 0), (old.firstName, old.kindDefName, old.isFriendly,
                old.weaponDegradation, old.isStaying, old.hasPartner, old.visitCount, old.weaponTechLevelInt));
            Assert.Empty(old.skillLevels);
            Assert.Empty(old.traitDefNames);
            Assert.Empty(old.children);
            Assert.Empty(old.extendedAppearance);
        }
    }
}
