/*
 * Checks the settings panel: its default tabs and toggle, hiding it with Alt+J or the Hide button,
 * and that edits on the Match and Advanced tabs reach the saved config, which is read back through
 * the config command.
 */
using Xunit;

namespace Attrition.Tests
{
    public class PanelTests
    {
        [Fact]
        public void AltJAndHideToggleThePanelWhichShowsTheToggleAndFourTabs()
        {
            var session = new Session();
            foreach (string control in new[] { "Enable Attrition", "Match", "Unit Costs", "Advanced", "Flags" })
                Assert.True(session.Shows(control), control);
            // Alt+J hides the open panel, and a second J while Alt is still held shows it again.
            session.Run("hold LeftAlt\npress J");
            Assert.Empty(session.Panel);
            session.Run("press J\nrelease LeftAlt");
            Assert.True(session.Shows("ATTRITION"));
            session.Run("click Hide");
            Assert.Empty(session.Panel);
            session.Run("hold LeftAlt\npress J");
            Assert.True(session.Shows("ATTRITION"));
        }

        [Fact]
        public void MatchTabSavesBudgetsAndKeepsTheLastValidAmount()
        {
            // Clicking the field that shows 250, deleting three characters and typing 300 sets the
            // red budget.
            var session = new Session("click 250\nbackspace 3\ntype 300");
            Assert.Contains("RedTickets = 300", session.Run("config"));
            // Typed letters leave the config at 300 and bring up the range hint.
            session.Run("type abc");
            Assert.True(session.Shows("Enter 0-100,000; last valid amount is kept."));
            Assert.Contains("RedTickets = 300", session.Run("config"));
            session.Run("backspace 3\nclick Separate team tickets\nclick 250\nbackspace 3\ntype 120");
            string config = session.Run("config");
            Assert.Contains("SeparateTeamTickets = true", config);
            Assert.Contains("BlueTickets = 120", config);
            Assert.Contains("RedTickets = 300", config);
            // The 500 preset sets both budgets even though separate tickets are on.
            session.Run("click 500");
            config = session.Run("config");
            Assert.Contains("RedTickets = 500", config);
            Assert.Contains("BlueTickets = 500", config);
            session.Run("click -25");
            // The buttons step by 25: 500 − 25 = 475, then two presses of +25 give 525.
            Assert.Contains("RedTickets = 475", session.Run("config"));
            session.Run("click +25\nclick +25");
            Assert.Contains("RedTickets = 525", session.Run("config"));
        }

        [Fact]
        public void AdvancedTabSavesRespawnWaveSuddenDeathAndSpawnCap()
        {
            var session = new Session("click Advanced");
            session.ClickIn("Respawn delay", "+");
            session.Run("click Wave respawns");
            session.ClickIn("Wave interval", "-");
            session.Run("click Recurring sudden death (pauses respawns)");
            session.ClickIn("Time until blackout", "+");
            session.ClickIn("Blackout duration", "-");
            // Sliding to 0 saves 1, so the slider's lowest value is 1.
            session.Slide("Max spawns / tick", 0f);
            string config = session.Run("config");
            // One press each moves the respawn delay to 11, the wave interval to 14, the blackout
            // wait to 121 and the blackout duration to 29. The SuddenDeath entry is matched
            // together with its section header and comment lines.
            foreach (string line in new[] { "InfantrySeconds = 11", "WaveMode = true", "WaveSeconds = 14",
                "[SuddenDeath]\n\n## Periodically suspend both teams' Attrition replacements.\n# Default value: false\nEnabled = true",
                "CooldownSeconds = 121", "DurationSeconds = 29", "MaxSpawnsPerTick = 1" })
                Assert.Contains(line, config);
        }
    }
}
