/*
 * Tests the developer-mode summon command on the colonist Mira. The command is absent until dev
 * mode is on, and clicking it opens a float menu with a summon-all entry first and one entry per
 * record after it. Without the game component, the click only posts a message. Each test draws and
 * clicks the command through SummonCommand before MenuLabels reads the menu it opened.
 */
using System.Linq;
using Verse;
using Xunit;

namespace RememberedWanderers.Tests
{
    public class DevMenuTests : GameTest
    {
        /// <summary>
        /// Returns null when no command carries that label, which is how the tests show that dev
        /// mode gates it. It also asserts that a colonist never gets the remember toggle.
        /// </summary>
        static Gizmo SummonCommand()
        {
            var gizmos = GameHost.FindPawn("Mira").GetGizmos().ToList();
            Assert.DoesNotContain(gizmos, g => g is Gizmo_RememberPawn);
            return gizmos.OfType<Command_Action>().SingleOrDefault(c => c.defaultLabel == "[Dev] 기억된 폰 소환");
        }

        /// <summary>
        /// Reads the newest float menu on the window stack, so it must follow a click that opened
        /// one.
        /// </summary>
        static string[] MenuLabels() =>
            Find.WindowStack.Windows.OfType<FloatMenu>().Last().options.Select(o => o.Label).ToArray();

        [Fact]
        public void DevMenuSummonsRecords()
        {
            Assert.Null(SummonCommand());
            Prefs.DevMode = true;
            RememberedPawnData ann = Remembered("Ann"), bob = Remembered("Bob");
            GameHost.Draw(SummonCommand(), click: true);
            // Two records give three options: the summon-all entry plus one for each record.
            Assert.Equal(3, MenuLabels().Length);
            // ChooseMenuOption counts from 1, so 1 is the summon-all entry and 2 is Ann's. Both
            // records come, which is the count of two in the message.
            Assert.True(GameHost.ChooseMenuOption(1));
            Assert.Contains("Message: [Dev] 2명 소환됨.", Received);
            Assert.True(ann.isCurrentlyVisiting && bob.isCurrentlyVisiting);

            GameHost.Draw(SummonCommand(), click: true);
            // Choosing Ann while she already visits only reports it, and the count below proves
            // that no second Ann spawned.
            GameHost.ChooseMenuOption(2);
            Assert.Contains("Message: [Dev] Ann은(는) 이미 방문 중.", Received);
            Assert.Equal(1, HomeMap.mapPawns.AllPawnsSpawned.Count(p => p.LabelShort == "Ann"));
        }

        [Fact]
        public void MenuLabelsShowVisitsPartnerAndChildren()
        {
            Prefs.DevMode = true;
            GameHost.Draw(SummonCommand(), click: true);
            // With no records, the menu still shows the summon-all entry plus a placeholder line
            // that has no action.
            Assert.Equal(new[] { "즉시 소환 (전체)", "(기억된 폰 없음)" }, MenuLabels());
            Assert.Null(Find.WindowStack.Windows.OfType<FloatMenu>().Last().options[1].action);

            // Ann's children are replaced with two empty entries, which fixes the label's child
            // count at 2. Loner has no faction and shows no partner part, and because Loner is
            // visiting, the label shows the visiting state in place of the visit count.
            RememberedPawnData ann = Remembered("Ann"), loner = Remembered("Loner", faction: null);
            ann.children.Clear();
            ann.children.AddRange(new[] { new ChildData(), new ChildData() });
            loner.visitCount = 2;
            loner.isCurrentlyVisiting = true;
            GameHost.Draw(SummonCommand(), click: true);
            Assert.Equal(new[] { "즉시 소환 (전체)", $"소환: Ann Lee (방문 0회) / 연인: {ann.partnerFirstName} / 자녀 2명",
                "소환: Loner Lee (방문 중)" }, MenuLabels());
        }

        [Fact]
        public void WithoutTheComponentOnlyAMessageShows()
        {
            Prefs.DevMode = true;
            // Clearing the game components removes the record store, so the click opens no window
            // and posts only an error message.
            Current.Game.components.Clear();
            GameHost.Draw(SummonCommand(), click: true);
            Assert.Empty(Find.WindowStack.Windows);
            Assert.Contains("Message: [RememberedWanderers] GameComponent를 찾을 수 없습니다.", Received);
        }
    }
}
