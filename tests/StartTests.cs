/*
 * Checks the plugin's state right after start-up with no script. Attrition must default to
 * disabled, the startup and placement-guard lines must be logged, and the input shield object must
 * exist.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace Attrition.Tests
{
    public class StartTests
    {
        [Fact]
        public void PluginStartsWithConfigHooksAndShield()
        {
            var session = new Session();
            string config = session.Run("config");
            // Cutting the config text from "[Rules]" up to "[Respawn]" ensures the "Enabled"
            // setting checked here belongs to the rules section.
            string rules = config.Substring(config.IndexOf("[Rules]"));
            Assert.Contains("Enabled = false", rules.Substring(0, rules.IndexOf("[Respawn]")));
            Assert.Contains("v1.1.0 ready", session.Log);
            Assert.Contains("Alt placement guard installed (1 placement method(s))", session.Log);
            Assert.Contains(Object.FindObjectsOfType<Transform>(), t => t.name == "Attrition UI Input Shield");
        }
    }
}
