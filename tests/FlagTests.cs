/*
 * Checks the flag objective features end to end through scripted sessions. These are placing,
 * refusing, resizing and clearing flags with Alt+G, capture and ticket drain in battle, the
 * respawn quota tied to held flags, and the units that run to flags. Results are read from the
 * flags dump, the panel text, the log or unit positions.
 */
using System.Linq;
using Landfall.TABS;
using UnityEngine;
using Xunit;

namespace Attrition.Tests
{
    public class FlagTests
    {
        /// <summary>
        /// Shared prefix that turns on the mode and flag objectives; every script below is appended
        /// to it.
        /// </summary>
        private const string FlagsOn = "click Enable Attrition\nclick Flags\nclick Enable flag objectives\n";

        private static Unit[] Red() => Object.FindObjectsOfType<Unit>().Where(u => u.Team == Team.Red).OrderBy(u => u.GetInstanceID()).ToArray();

        /// <summary>
        /// Horizontal distance on the x-z plane from the unit's main rig, ignoring height.
        /// </summary>
        private static float FlatDistance(Unit unit, float x, float z) =>
            new Vector2(unit.data.mainRig.position.x - x, unit.data.mainRig.position.z - z).magnitude;

        [Fact]
        public void AltGPlacesFlagsThatCanBeRefusedClearedAndResized()
        {
            var session = new Session(FlagsOn + "hold LeftAlt\nwait 0.1\naim -20 20\npress G");
            Assert.Contains("Attrition Flag A at (-20.00, 0.00, 20.00)", session.Run("flags"));
            // A point half a unit from flag A is too close, so no second flag is made.
            session.Run("aim -20.5 20\npress G");
            Assert.Contains("A flag already exists here.", session.Panel);
            session.Run("mouse 1700 900\npress G");
            Assert.Contains("Aim outside the menu.", session.Panel);
            session.Run("release LeftAlt");
            session.ClickIn("Capture radius", "+");
            string flags = session.Run("flags");
            // Exactly one flag line must remain after resizing, and the single + press shows as
            // radius 11.0.
            Assert.Single(flags.Split('\n'), line => line.StartsWith("Attrition Flag"));
            Assert.Contains("radius 11.0", flags);
            session.Run("hold LeftAlt\npress Backspace");
            Assert.DoesNotContain("Attrition Flag", session.Run("flags"));
            session.Run("aim 10 10\npress G\nrelease LeftAlt");
            Assert.Contains("Attrition Flag A at (10.00, 0.00, 10.00)", session.Run("flags"));
            session.Run("click Clear flags");
            Assert.DoesNotContain("Attrition Flag", session.Run("flags"));
        }

        [Fact]
        public void BattleCapturesUncontestedFlagsAndDrainsTheTrailingTeam()
        {
            var session = new Session(FlagsOn);
            // With zero capture time and no flag-seeking units, only the soldiers placed on the
            // flags can capture them.
            session.Slide("Capture time", 0f);
            session.Slide("Flag-seeking units", 0f);
            session.Run("hold LeftAlt\nwait 0.1\naim -30 0\npress G\naim 0 20\npress G\nrelease LeftAlt\n" +
                "unit red Soldier -30 0\nunit red Soldier -2 20\nunit blue Soldier 2 20\nbattle\nwait 3");
            // Flag A at (-30, 0) has one red soldier alone. Flag B at (0, 20) has a soldier from
            // each side, so it stays uncaptured and its ring keeps the listed colour.
            Assert.Contains("Flag A captured by 1", session.Log);
            Assert.DoesNotContain("Flag B captured", session.Log);
            Assert.Contains("ring RGBA(0.940, 0.760, 0.200, 1.000)", session.Run("flags").Split('\n').First(l => l.Contains("Flag B")));

            var drained = new Session(FlagsOn + "click Blue\nclick Drain enemy tickets (1 per extra flag)\n");
            drained.Slide("Flag-seeking units", 0f);
            drained.Run("hold LeftAlt\nwait 0.1\naim -50 -50\npress G\naim 50 -50\npress G\nrelease LeftAlt\n" +
                "unit red Soldier -30 0\nunit red Soldier -30 6\nunit blue Soldier 30 0\nbattle\nwait 1\nkill red 1\nwait 10");
            // Blue holds both flags and red holds none, so red's availability is 0% and its one
            // loss is held rather than replaced. Red's tickets fall to 245 with that death still
            // pending, and no respawn is ever confirmed.
            Assert.Contains("Flags R=0 B=2 availability R=0% B=100% held R=1 B=0", drained.Log);
            Assert.Contains("R=245 B=250 pending R=1 B=0", drained.Log);
            Assert.DoesNotContain("Respawn confirmed", drained.Log);
        }

        [Fact]
        public void TheQuotaAdmitsEveryOtherReplacementAtHalfAndNoneAtAZeroMinimum()
        {
            // Of four red losses, a 0.5 minimum lets every other one through and holds two,
            // confirming slots 2 and 4. A zero minimum holds all four, so the last red kill gives
            // blue the win.
            foreach (float minimum in new[] { 0.5f, 0f })
            {
                var session = new Session(FlagsOn + "click Blue\n");
                session.Slide("Flag-seeking units", 0f);
                session.Slide("Minimum respawns", minimum);
                session.Run("hold LeftAlt\nwait 0.1\naim -50 -50\npress G\naim 50 -50\npress G\nrelease LeftAlt\n" +
                    "unit red Soldier -30 0\nunit red Soldier -30 4\nunit red Soldier -30 8\nunit red Soldier -30 12\n" +
                    "unit red Soldier -30 16\nunit blue Soldier 30 0\nbattle\nwait 1\nkill red 1\nkill red 1\nkill red 1\nkill red 1\nwait 4.5");
                Assert.Contains(minimum > 0f ? "availability R=50% B=100% held R=2 B=0" : "availability R=0% B=100% held R=4 B=0", session.Log);
                session.Run("wait 7");
                Assert.Equal(minimum > 0f ? 2 : 0, session.Count("Respawn confirmed"));
                if (minimum > 0f)
                {
                    Assert.Contains("Respawn confirmed slot=2 team=Red", session.Log);
                    Assert.Contains("Respawn confirmed slot=4 team=Red", session.Log);
                }
                else
                {
                    session.Run("kill red 1\nwait 0.5");
                    Assert.Contains("Blue wins Attrition", session.Log);
                }
            }
        }

        [Fact]
        public void RunnersGoAroundAWallToTheNearestFlagAndHoldWhileVehiclesNeverRun()
        {
            var session = new Session(FlagsOn + "wall -15 0 1 3 14\nhold LeftAlt\nwait 0.1\naim 0 0\npress G\naim 40 40\npress G\nrelease LeftAlt\n" +
                "unit red Soldier -30 1\nunit red Soldier -30 -1\nunit red Soldier -30 -38\nunit red Soldier -30 -42\nunit blue Tank 40 -40\nbattle\nwait 25");
            // The log must show two red runners and none for blue, whose only unit is a tank.
            Assert.Contains("[Attrition Flag AI] Flag runners R:2 B:0", session.Log);
            Unit[] runners = Red().Take(2).ToArray();
            // The first two red units must end within 7 units of the flag at (0, 0), with the wall
            // standing at x -15 between them and the flag.
            Assert.All(runners, runner => Assert.True(FlatDistance(runner, 0f, 0f) < 7f, runner.data.mainRig.position.ToString()));
            Vector3[] arrived = runners.Select(r => r.data.mainRig.position).ToArray();
            session.Run("wait 5");
            // Five more seconds may move each runner by less than half a unit, showing that it
            // holds at the flag.
            for (int i = 0; i < 2; i++)
                Assert.True((runners[i].data.mainRig.position - arrived[i]).magnitude < 0.5f, runners[i].data.mainRig.position.ToString());
        }

        [Fact]
        public void ARunnerKeepsItsRoleWhenAnotherWalkerBecomesEligible()
        {
            var session = new Session(FlagsOn);
            session.Slide("Flag-seeking units", 0.3f);
            session.Run("hold LeftAlt\nwait 0.1\naim -20 30\npress G\nrelease LeftAlt\n" +
                "unit red Soldier -20 -10\nunit red Soldier -20 0\nunit red Soldier -20 10\nunit blue Tank 50 -50");
            Unit[] red = Red();
            // The first red soldier is possessed at battle start, so the runner role goes
            // elsewhere. After it is released, it must stay back while the second soldier keeps
            // going north toward the flag at z 30.
            red[0].api.IsPossessed = true;
            session.Run("battle\nwait 1.5");
            red[0].api.IsPossessed = false;
            session.Run("wait 10");
            Assert.True(red[1].data.mainRig.position.z > 8f, red[1].data.mainRig.position.ToString());
            Assert.True(red[0].data.mainRig.position.z < -10f, red[0].data.mainRig.position.ToString());
        }
    }
}
