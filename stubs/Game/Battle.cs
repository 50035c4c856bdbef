// Stand-in for the game's battle flow (Landfall.TABS.GameState, Landfall.TABS.WinConditions, Landfall.TABS.UnitPlacement): the state, the victory check and the placement brush.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Landfall.TABS.GameMode;
using TFBGames;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Landfall.TABS.GameState
{
    public enum GameState { PlacementState = 0, BattleState = 1 }

    public class GameStateManager
    {
        private GameState state = GameState.PlacementState;

        /// <summary>
        /// The game changes state only here. Coming back to placement from battle sets the field
        /// up from the layout again.
        /// </summary>
        public GameState GameState
        {
            get => state;
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                GameState previous = state;
                state = value;
                Debug.Log("[Game] State: " + value);
                if (previous == GameState.BattleState && value == GameState.PlacementState)
                    ServiceLocator.GetService<GameModeService>()?.CurrentGameMode?.RestoreLayout();
            }
        }

        internal static bool InBattle() => ServiceLocator.GetService<GameStateManager>()?.GameState == GameState.BattleState;
    }
}

namespace Landfall.TABS.WinConditions
{
    /// <summary>
    /// The game's own victory check, every frame of a battle: one team alone with living units
    /// wins; with none on either side the battle is a draw.
    /// </summary>
    public sealed class WinConditionChecker : MonoBehaviour
    {
        private void Update()
        {
            BaseGameMode mode = ServiceLocator.GetService<GameModeService>()?.CurrentGameMode;
            if (mode == null || mode.BattleOver || !GameState.GameStateManager.InBattle()) return;
            Unit[] living = FindObjectsOfType<Unit>().Where(u => !u.data.Dead).ToArray();
            bool red = living.Any(u => u.Team == Team.Red), blue = living.Any(u => u.Team == Team.Blue);
            if (red && blue) return;
            if (red || blue) mode.DecideWinner(red ? Team.Red : Team.Blue, "last team standing");
            else mode.DeclareDraw();
        }
    }
}

namespace Landfall.TABS.UnitPlacement
{
    /// <summary>
    /// In placement a left press that is not over the game's UI places the brush's unit on the
    /// ground under the pointer.
    /// </summary>
    public class UnitPlacementBrush : MonoBehaviour
    {
        private static int nextReference;
        public UnitBlueprint Blueprint;
        public Team Team;

        private void Update()
        {
            if (!Input.GetMouseButtonDown(0) || Blueprint == null ||
                ServiceLocator.GetService<GameState.GameStateManager>()?.GameState != GameState.GameState.PlacementState)
                return;
            EventSystem events = EventSystem.current;
            var overUI = new List<RaycastResult>();
            events?.RaycastAll(new PointerEventData(events) { position = Input.mousePosition }, overUI);
            Camera camera = Camera.main;
            if (overUI.Count > 0 || camera == null) return;
            RaycastHit[] ground = Physics.RaycastAll(camera.ScreenPointToRay(Input.mousePosition), 10000f, Physics.DefaultRaycastLayers,
                QueryTriggerInteraction.Ignore).Where(h => h.collider.GetComponentInParent<Unit>() == null).OrderBy(h => h.distance).ToArray();
            if (ground.Length > 0) PlaceUnitInternal(Blueprint, ground[0].point, Quaternion.identity, Team, true);
        }

        /// <summary>
        /// Spawns the unit; a layout placement also adds it to the mode's layout under a new
        /// reference.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void PlaceUnitInternal(UnitBlueprint blueprint, Vector3 position, Quaternion rotation, Team team, bool addToLayout)
        {
            string reference = addToLayout ? "unit-" + ++nextReference : null;
            blueprint.Spawn(position, rotation, team, 1f, reference);
            if (addToLayout)
                ServiceLocator.GetService<GameModeService>().CurrentGameMode.TeamLayouts.GetTeamLayout(team).Add(
                    new TABSCampaignLevelAsset.TABSLayoutUnit { RuntimeReference = reference, m_unitBlueprint = blueprint, m_position = position, m_rotation = rotation });
            Debug.Log("[Game] Placed " + blueprint.Entity.Name + " for " + team + " at " + position);
        }
    }
}
