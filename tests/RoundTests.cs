/*
 * Runs complete rounds through scripted sessions and reads the accumulated log to check how
 * Attrition tracks tickets. Every placed unit becomes a slot, and each death reserves a ticket and
 * schedules a respawn at that slot's spot. A slot is retired when no ticket is left. The tests
 * also cover waves and sudden-death blackouts, refunds for units that return or spawns that fail,
 * and when victory is handed back to the game's own rules. Several tests lower the ticket field by
 * clicking it, deleting its three characters and typing a new value. The default is 250, as the
 * "left=249" line after one death shows.
 */
using System.Linq;
using Landfall.TABS;
using UnityEngine;
using Xunit;

namespace Attrition.Tests
{
    public class RoundTests
    {
        /// <summary>
        /// This gives two red and two blue soldiers. Slots are numbered in placement order, so red
        /// holds slots 1 and 2 and blue holds slots 3 and 4, which the later slot assertions rely
        /// on.
        /// </summary>
        private const string TwoEach = "click Enable Attrition\nunit red Soldier -30 0\nunit red Soldier -30 6\n" +
            "unit blue Soldier 30 0\nunit blue Soldier 30 6\n";

        /// <summary>
        /// Returns the team's unit with the largest instance ID. The respawn test takes that unit
        /// to be the one just spawned when it checks where the unit appeared.
        /// </summary>
        private static Unit Newest(Team team) =>
            Object.FindObjectsOfType<Unit>().Where(u => u.Team == team).OrderBy(u => u.GetInstanceID()).Last();

        [Fact]
        public void BattleMakesASlotPerPlacedUnitAndAnEmptyTeamLeavesVictoryToTheGame()
        {
            // With 40 tickets, two red soldiers and one blue soldier, the ready line must report 3
            // slots.
            var session = new Session("click Enable Attrition\nclick 250\nbackspace 3\ntype 40\nunit red Soldier -20 0\n" +
                "unit red Soldier -20 5\nunit blue Soldier 20 0\nbattle\nwait 0.5");
            Assert.Contains("Ready: 3 original slots R=40 B=40", session.Log);
            Assert.Contains("Round started.", session.Log);

            // Only red is placed, so layout initialization fails. By 2 seconds no winner may be
            // declared yet, and by about 3.5 seconds the timeout must hand victory back to the
            // game.
            var empty = new Session("click Enable Attrition\nunit red Soldier -20 0\nbattle\nwait 2");
            Assert.Contains("Initialization attempt 1: Both teams need preplaced units", empty.Log);
            Assert.DoesNotContain("[Game] Red team wins", empty.Log);
            empty.Run("wait 1.5");
            Assert.Contains("layout initialization timed out. Native victory restored.", empty.Log);
            Assert.Contains("[Game] Red team wins: last team standing", empty.Log);
        }

        [Fact]
        public void DeathsReserveTicketsRespawnAtTheSpotUnderTheCapAndRetireWithoutTickets()
        {
            // Each side gets 2 tickets, red places four soldiers, and the "Advanced" panel is
            // opened so the spawn-rate slider can be reached.
            var session = new Session("click Enable Attrition\nclick 250\nbackspace 3\ntype 2\nunit red Soldier -30 0\n" +
                "unit red Soldier -30 6\nunit red Soldier -30 -6\nunit red Soldier -30 12\nunit blue Soldier 30 0\nclick Advanced");
            // Dragging the slider to its lowest end sets up the per-step limit that the loop below
            // checks.
            session.Slide("Max spawns / tick", 0f);
            // Three red deaths at 1 ticket each play out as follows. Slot 1 leaves 1 ticket and
            // slot 2 leaves 0. Slot 3 finds 0 tickets and is retired, not reserved.
            session.Run("battle\nwait 1\nkill red 1\nkill red 1\nkill red 1\nwait 0.3");
            Assert.Contains("Reserved slot=1 team=Red cost=1 left=1 due=", session.Log);
            Assert.Contains("Reserved slot=2 team=Red cost=1 left=0 due=", session.Log);
            Assert.Contains("Retired slot=3 team=Red insufficient tickets=0 cost=1", session.Log);
            session.Run("wait 9.5");
            Assert.Equal(0, session.Count("Respawn confirmed"));
            // The loop advances 0.2 seconds per step for 1.6 seconds. At most one new confirmation
            // may appear per step. The first confirmation must belong to slot 1.
            for (int step = 0, confirmed = 0; step < 8; step++)
            {
                session.Run("wait 0.2");
                Assert.InRange(session.Count("Respawn confirmed") - confirmed, 0, 1);
                if (confirmed == 0 && session.Count("Respawn confirmed") == 1)
                {
                    Assert.Contains("Respawn confirmed slot=1 team=Red", session.Log);
                    Vector3 at = Newest(Team.Red).transform.position;
                    // Slot 1 was placed at x -30, z 0. Adding 30 to x gives the offset from that
                    // spot on the ground plane, which must be under 0.5.
                    Assert.True(new Vector2(at.x + 30f, at.z).magnitude < 0.5f, at.ToString());
                }
                confirmed = session.Count("Respawn confirmed");
            }
            Assert.Contains("Respawn confirmed slot=2 team=Red", session.Log);
        }

        [Fact]
        public void WaveModeWaitsForTheNextWave()
        {
            var session = new Session(TwoEach + "click Advanced\nclick Wave respawns\nbattle\nwait 2\nkill red 1\nwait 0.5");
            // In wave mode the respawn is due at 15.0 rather than after the death. So nothing
            // appears by about 13.5 seconds, and it has appeared by about 15.5.
            Assert.Contains("Reserved slot=1 team=Red cost=1 left=249 due=15.0", session.Log);
            session.Run("wait 11");
            Assert.DoesNotContain("Respawn confirmed", session.Log);
            session.Run("wait 2");
            Assert.Contains("Respawn confirmed slot=1 team=Red", session.Log);
        }

        [Fact]
        public void SuddenDeathStopsRespawnsDuringTheBlackout()
        {
            var session = new Session(TwoEach + "click Advanced\nclick Recurring sudden death (pauses respawns)");
            session.Slide("Time until blackout", 0f);
            // Each slider is first set to its minimum and then raised by a known number of "+"
            // clicks inside its own row, so the values do not depend on the defaults.
            session.ClickIn("Time until blackout", "+", 2);
            session.Slide("Blackout duration", 0f);
            session.ClickIn("Blackout duration", "+", 19);
            session.Run("battle\nwait 1\nkill red 1\nwait 24");
            int blackout = session.Log.IndexOf("SUDDEN DEATH - reinforcements suspended");
            int resumed = session.Log.IndexOf("Reinforcements resumed");
            int respawned = session.Log.IndexOf("Respawn confirmed slot=1");
            // IndexOf returns -1 for a missing line, so the chain checks that all three lines are
            // present and in this order: blackout, resumption, respawn.
            Assert.True(blackout > 0 && resumed > blackout && respawned > resumed, session.Log);
        }

        [Fact]
        public void AWipedOutTeamFightsOnWhileItHasRespawnsThenAttritionDeclaresTheWinnerOrLeavesTheTieToTheGame()
        {
            // With 1 ticket each, wiping out blue reserves blue's only ticket for slot 3 and
            // retires slot 4. Blue is not beaten while that respawn is pending.
            var session = new Session(TwoEach + "click 250\nbackspace 3\ntype 1\nbattle\nwait 1\nkill blue all\nwait 0.5");
            Assert.Contains("Reserved slot=3 team=Blue cost=1 left=0", session.Log);
            Assert.Contains("Retired slot=4 team=Blue insufficient tickets=0", session.Log);
            Assert.DoesNotContain("wins", session.Log);
            session.Run("wait 10");
            Assert.Contains("Respawn confirmed slot=3 team=Blue", session.Log);
            // The second wipe finds blue without tickets or pending respawns. Attrition declares
            // red the winner itself, so the game's last-team-standing line must not appear.
            session.Run("kill blue all\nwait 0.5");
            Assert.Contains("Red wins Attrition", session.Log);
            Assert.Contains("[Game] Red team wins: Attrition", session.Log);
            Assert.DoesNotContain("last team standing", session.Log);

            // With 0 tickets, both armies are exhausted at once, and the draw is left to the game.
            var tie = new Session(TwoEach + "click 250\nbackspace 3\ntype 0\nbattle\nwait 1\nkill red all\nkill blue all\nwait 0.5");
            Assert.Contains("Both armies exhausted; native tie handling restored.", tie.Log);
            Assert.Contains("[Game] Draw", tie.Log);
        }

        [Fact]
        public void AUnitBackByItselfBeforeItsRespawnIsRefunded()
        {
            var session = new Session(TwoEach + "battle\nwait 0.5");
            GameObject away = Object.FindObjectsOfType<Unit>().First().gameObject;
            // Deactivating a unit counts as a death, which reserves slot 1's ticket.
            away.SetActive(false);
            session.Run("wait 0.5");
            Assert.Contains("Reserved slot=1 team=Red cost=1 left=249", session.Log);
            // Reactivating the unit before its respawn must return the ticket and clear pending,
            // and no respawn may follow.
            away.SetActive(true);
            session.Run("wait 5");
            Assert.Contains("R=250 B=250 pending R=0 B=0", session.Log);
            session.Run("wait 6");
            Assert.DoesNotContain("Respawn confirmed", session.Log);
        }

        [Fact]
        public void ASpawnThatYieldsNoUnitIsRefundedAndItsSlotRetired()
        {
            var session = new Session(TwoEach + "battle\nwait 1\nkill red 1\nwait 0.5");
            // Removing the unit's base makes the pending spawn produce nothing, so the slot must
            // be disabled and its ticket refunded.
            Object.FindObjectsOfType<Unit>().First().unitBlueprint.UnitBase = null;
            session.Run("wait 10");
            Assert.Contains("Disabled slot=1; reserved tickets refunded;", session.Log);
            Assert.Contains("Native Spawn returned no matching unit", session.Log);
            session.Run("wait 4");
            // The most recent status line is picked and trimmed so that only its final totals are
            // compared: both teams at 250 with nothing pending.
            Assert.EndsWith("R=250 B=250 pending R=0 B=0", session.Log.Split('\n').Last(l => l.Contains(" pending R=")).Trim());
        }
    }
}
