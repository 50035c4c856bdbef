/*
 * Drives the Unit Costs tab through scripted sessions and checks both what the panel draws and
 * what the battle log records. Alt-clicks and Alt-drags select placed units, and the Cost stepper
 * and buttons assign, restore or reset per-unit ticket costs. Units are then removed behind the
 * panel's back to test unmatched assignments, and a cost must find its unit again after a battle.
 */
using System.Linq;
using Landfall.TABS;
using UnityEngine;
using Xunit;

namespace Attrition.Tests
{
    public class CostTests
    {
        /// <summary>
        /// Counts GUI boxes whose text equals the argument exactly, so "5t" does not count a
        /// selected unit's "&gt; 5t &lt;" label, and the two counts stay separate.
        /// </summary>
        private static int Labels(string text) => GUI.Drawn.Count(c => c.Kind == "box" && c.Text == text);

        [Fact]
        public void AltSelectionSetsRestoresResetsAndChargesCustomCosts()
        {
            // Three red soldiers stand at x -20 with z 0, 6 and -6, and the Alt-click at (-20, 0)
            // selects only the first.
            var session = new Session("click Enable Attrition\nunit red Soldier -20 0\nunit red Soldier -20 6\nunit red Soldier -20 -6\n" +
                "unit blue Soldier 20 0\nclick Unit Costs\nhold LeftAlt\nwait 0.1\naim -20 0\nclick");
            Assert.True(session.Shows("1 selected. Set cost and press Apply."));
            session.Run("click");
            Assert.True(session.Shows("0 selected. Set cost and press Apply."));
            // The box from (-24, 10) to (-16, -10) spans all three red soldiers and leaves out the
            // blue one at x 20.
            session.Run("drag " + Session.OnScreen(-24f, 10f) + " " + Session.OnScreen(-16f, -10f) + "\nrelease LeftAlt");
            Assert.True(session.Shows("3 added; 3 selected. Press Apply to set cost."));
            session.ClickIn("Cost: ", "+", 4);
            session.Run("click Apply to selected");
            Assert.True(session.Shows("Set 3 selected units to 5 tickets."));
            Assert.Equal(3, Labels("> 5t <"));

            session.Run("click Deselect all\nhold LeftAlt\nwait 0.1\naim -20 6\nclick\nrelease LeftAlt\nclick Restore default");
            Assert.Equal(1, Labels("> 1t <"));
            Assert.Equal(2, Labels("5t"));
            session.Run("click Reset ALL costs\nclick Yes, reset ALL costs");
            Assert.True(session.Shows("All custom costs reset to default."));
            Assert.Equal(0, Labels("5t"));

            session.Run("click Deselect all\nhold LeftAlt\nwait 0.1\naim -20 0\nclick\nrelease LeftAlt\nclick Apply to selected");
            Unit gone = Object.FindObjectsOfType<Unit>().OrderBy(u => (u.transform.position - new Vector3(-20f, 0f, 0f)).sqrMagnitude).First();
            // The unit is destroyed and its layout entry is dropped, so the saved assignment
            // matches nothing and the panel must report it instead of charging it.
            Object.Destroy(gone.gameObject);
            session.Host.Mode.TeamLayouts.GetTeamLayout(Team.Red).RemoveAt(0);
            session.Run("wait 0.5");
            Assert.True(session.Shows("Unmatched: 1 (not charged)"));
            session.Run("click Remove missing");
            Assert.True(session.Shows("Missing assignments removed."));

            session.Run("hold LeftAlt\nwait 0.1\naim -20 6\nclick\nrelease LeftAlt");
            session.ClickIn("Cost: ", "+", 4);
            session.Run("click Apply to selected\nbattle\nwait 0.5\nkill red 1\nwait 0.5");
            Assert.Contains("Custom cost slot=1 team=Red unit=Soldier cost=5", session.Log);
            // The red budget of 250 less the 5-ticket custom cost leaves 245 once the killed
            // soldier's slot is reserved.
            Assert.Contains("Reserved slot=1 team=Red cost=5 left=245", session.Log);
        }

        [Fact]
        public void CostsRebindToTheUnitBackAtItsSpotAndStayUnboundWhenTwoStandThere()
        {
            var session = new Session("click Enable Attrition\nunit red Soldier -20 0\nunit red Soldier -20 8\nunit red Soldier -20 8\n" +
                "unit blue Soldier 20 0\nclick Unit Costs\nhold LeftAlt\nwait 0.1\naim -20 0\nclick\nrelease LeftAlt\nclick Apply to selected\n" +
                "click Deselect all\nhold LeftAlt\nwait 0.1\naim -20 8\nclick\nrelease LeftAlt\nclick Apply to selected\nclick Deselect all");
            Assert.Equal(2, Labels("1t"));
            session.Run("battle\nwait 3\nplacement\nwait 0.5");
            Assert.True(session.Shows("Selected: 0  |  Custom costs: 1"));
            Assert.True(session.Shows("Unmatched: 1 (not charged)"));
            // There were two custom costs before the battle. Afterwards only the one at the
            // unshared spot comes back, and the spot where two soldiers stand stays unmatched.
            Assert.Equal(1, Labels("1t"));
        }
    }
}
