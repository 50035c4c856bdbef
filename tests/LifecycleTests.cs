/*
 * Covers a round's life from start through scene change to quit. The tests check the battle HUD
 * and the statistics toggle, that a new scene clears flags and costs, that Attrition stands aside
 * when another game mode is active, and that the plugin's patches are removed when the game quits.
 */
using Xunit;

namespace Attrition.Tests
{
    public class LifecycleTests
    {
        private const string Armies = "unit red Soldier -30 0\nunit red Soldier -30 6\nunit blue Soldier 30 0\nunit blue Soldier 30 6\n";

        [Fact]
        public void BattleHudShowsTicketsTimeStatusStatisticsAndFlags()
        {
            var session = new Session("click Enable Attrition\nclick Flags\nclick Enable flag objectives\nhold LeftAlt\nwait 0.1\n" +
                "aim 0 50\npress G\nrelease LeftAlt\n" + Armies + "battle\nwait 3.8\nkill red 1\nwait 0.5");
            // One red death leaves red at 249 of 250 while blue keeps 250, and 3.8 plus 0.5
            // seconds of battle shows as 0:04.
            foreach (string text in new[] { "RED TEAM", "249 / 250 tickets", "250 / 250 tickets", "0:04", "Reinforcements active",
                "Individual respawns", "Flags R:0 B:0  |  Respawns R:100% B:100%", "Held replacements R:0 B:0", "Built-in flag AI ready" })
                Assert.True(session.Shows(text), text);
            session.Run("click Show statistics");
            Assert.True(session.Shows("Pending respawns") && session.Shows("Original units alive") && session.Shows("Hide statistics"));
            session.Run("click Hide statistics");
            Assert.False(session.Shows("Pending respawns"));
        }

        [Fact]
        public void ANewSceneDropsTheRoundFlagsAndCostsAndAnotherModesFlagsMakeAttritionStandAside()
        {
            var session = new Session("click Enable Attrition\nclick Flags\nclick Enable flag objectives\nhold LeftAlt\nwait 0.1\n" +
                "aim 0 50\npress G\nrelease LeftAlt\n" + Armies + "click Unit Costs\nhold LeftAlt\nwait 0.1\naim -30 0\nclick\nrelease LeftAlt\n" +
                "click Apply to selected\nbattle\nwait 1\nscene\nwait 0.5");
            Assert.DoesNotContain("Attrition Flag", session.Run("flags"));
            Assert.True(session.Shows("Selected: 0  |  Custom costs: 0"));
            Assert.DoesNotContain("Unmatched", session.Panel);
            session.Run(Armies + "battle\nwait 0.5");
            // One start comes from the first battle and one from the battle after the scene
            // change.
            Assert.Equal(2, session.Count("Round started."));

            // A fresh session with no script runs the domination command, after which Attrition
            // must skip the round and leave the win to the game. The finally block runs domination
            // again without an argument even when an assertion fails.
            var aside = new Session();
            try
            {
                aside.Run("domination A\nclick Enable Attrition\n" + Armies + "battle\nwait 0.5\nkill blue all\nwait 0.2");
                Assert.Contains("Attrition skipped: another game mode is active.", aside.Log);
                Assert.DoesNotContain("Round started.", aside.Log);
                Assert.Contains("[Game] Red team wins: last team standing", aside.Log);
            }
            finally { aside.Run("domination"); }
        }

        [Fact]
        public void QuittingTheGameRemovesThePluginsPatches()
        {
            var session = new Session("click Enable Attrition\n" + Armies + "battle\nwait 0.5");
            Assert.Contains(": attrition.tabs.mod", session.Run("patches"));
            // After quit, the patches command prints nothing but the echoed commands, so none of
            // the plugin's patches remain.
            Assert.Equal("> quit\n> patches\n", session.Run("quit\npatches"));
        }
    }
}
