/*
 * Drives scripted sessions to check that a unit-placement click is suppressed while Left Alt is
 * held or when the click lands on the mod's panel. It also checks that the same click places a
 * unit once Alt is released or the panel is hidden.
 */
using Xunit;

namespace Attrition.Tests
{
    public class PlacementTests
    {
        [Fact]
        public void AltHeldClickPlacesNoUnitAndAPlainClickPlacesOne()
        {
            var session = new Session("click Enable Attrition\nhold LeftAlt");
            // The Alt hold comes from the session script, so the first placement attempt runs with
            // Alt already down and must leave no placement line.
            Assert.DoesNotContain("[Game] Placed", session.Run("unit red Soldier -20 0"));
            session.Run("release LeftAlt");
            Assert.Contains("[Game] Placed Soldier for Red", session.Run("unit red Soldier -20 0"));
        }

        [Fact]
        public void ClickOnThePanelPlacesNoUnitUnderIt()
        {
            var session = new Session();
            // With a default session, the point 55 38 falls on the panel, so the click must not
            // reach the battlefield until "Hide" clears it away.
            Assert.DoesNotContain("[Game] Placed", session.Run("unit blue Soldier 55 38"));
            session.Run("click Hide");
            Assert.Contains("[Game] Placed Soldier for Blue", session.Run("unit blue Soldier 55 38"));
        }
    }
}
