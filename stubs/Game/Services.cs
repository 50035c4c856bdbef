// Stand-in for the game's services (TFBGames.ServiceLocator, the game mode, state and runtime reference services, team layouts).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Landfall.TABS;
using Landfall.TABS.GameMode;
using UnityEngine;

namespace TFBGames
{
    public static class ServiceLocator
    {
        private static readonly Dictionary<Type, object> services = new Dictionary<Type, object>();

        /// <summary>
        /// The registered service of that type, or null.
        /// </summary>
        public static T GetService<T>() where T : class => services.TryGetValue(typeof(T), out object service) ? (T)service : null;

        public static void RegisterService<T>(T service) where T : class => services[typeof(T)] = service;
    }
}

namespace Landfall.TABS
{
    public enum Team { Red, Blue }

    /// <summary>
    /// The level data of a campaign level; a layout entry is one placed unit.
    /// </summary>
    public class TABSCampaignLevelAsset
    {
        public class TABSLayoutUnit
        {
            public string RuntimeReference;
            public UnitBlueprint m_unitBlueprint;
            public Vector3 m_position;
            public Quaternion m_rotation = Quaternion.identity;
            public Quaternion GetRotation() => m_rotation;
        }
    }

    public class TeamLayouts
    {
        private readonly Dictionary<Team, List<TABSCampaignLevelAsset.TABSLayoutUnit>> layouts =
            new Dictionary<Team, List<TABSCampaignLevelAsset.TABSLayoutUnit>>
            {
                [Team.Red] = new List<TABSCampaignLevelAsset.TABSLayoutUnit>(),
                [Team.Blue] = new List<TABSCampaignLevelAsset.TABSLayoutUnit>()
            };

        public List<TABSCampaignLevelAsset.TABSLayoutUnit> GetTeamLayout(Team team) => layouts[team];
    }

    /// <summary>
    /// Maps a layout entry's reference to the object placed for it.
    /// </summary>
    public class RuntimeReferenceService
    {
        private readonly Dictionary<string, UnityEngine.Object> targets = new Dictionary<string, UnityEngine.Object>();
        public void Register(string reference, UnityEngine.Object target) => targets[reference] = target;
        public T GetReferenceTarget<T>(string reference) where T : UnityEngine.Object =>
            targets.TryGetValue(reference, out UnityEngine.Object target) && target ? target as T : null;
    }
}

namespace Landfall.TABS.GameMode
{
    public class GameModeService
    {
        public BaseGameMode CurrentGameMode { get; set; }
    }

    public abstract class BaseGameMode : MonoBehaviour
    {
        public TeamLayouts TeamLayouts { get; } = new TeamLayouts();
        public bool BattleOver { get; private set; }

        /// <summary>
        /// Declares the winner once, with the reason, and ends the battle.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DecideWinner(Team winner, string reason)
        {
            if (BattleOver) return;
            BattleOver = true;
            UnityEngine.Debug.Log("[Game] " + winner + " team wins: " + reason);
        }

        internal void DeclareDraw()
        {
            BattleOver = true;
            UnityEngine.Debug.Log("[Game] Draw: neither team has living units.");
        }

        /// <summary>
        /// Back in placement the field is set up from the layout again: every unit goes, and each
        /// layout entry is spawned anew at its spot under its reference.
        /// </summary>
        internal void RestoreLayout()
        {
            foreach (Unit unit in FindObjectsOfType<Unit>()) Destroy(unit.gameObject);
            foreach (Team team in new[] { Team.Red, Team.Blue })
                foreach (TABSCampaignLevelAsset.TABSLayoutUnit entry in TeamLayouts.GetTeamLayout(team))
                    entry.m_unitBlueprint.Spawn(entry.m_position, entry.m_rotation, team, 1f, entry.RuntimeReference);
            BattleOver = false;
        }
    }

    public class SandboxGameMode : BaseGameMode { }
}
