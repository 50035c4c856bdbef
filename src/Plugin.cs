/*
 * Runs an attrition rule set for sandbox battles: each preplaced unit becomes a slot whose deaths
 * are paid from a team ticket pool and answered by respawning its blueprint at the original spot,
 * until one side has nothing living or pending. Harmony prefixes on the game-state setter and
 * DecideWinner start the round as battle begins and hold back the native result while armed;
 * Update ticks slots, victory, sudden death and flags every 0.2 game seconds. In placement an
 * IMGUI panel edits settings, per-unit costs and flags, while a placement prefix and an overlay
 * canvas keep Alt gestures and menu clicks from reaching the game.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.GameMode;
using Landfall.TABS.GameState;
using Landfall.TABS.UnitPlacement;
using Landfall.TABS.WinConditions;
using Landfall.TABS.Workshop;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using TFBGames;

namespace Attrition
{
    /// <summary>
    /// One component holds all state; the static Harmony prefixes reach it through the static
    /// instance field, so only the most recently awakened plugin is seen by them.
    /// </summary>
    [BepInPlugin("attrition.tabs.mod", "Attrition", "1.1.0")]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Cost overrides chosen in placement. Each pick stores the placement it was made on, so it
        /// can be bound again after unit references change; the list survives round resets and is
        /// emptied only on a scene change or "Reset ALL costs".
        /// </summary>
        private readonly List<CostPick> customCosts = new List<CostPick>();
        /// <summary>
        /// Rebuilt from scratch by ReconcileCosts; maps a currently resolved unit to the single
        /// pick charged for it. Picks missing from this map are unmatched and cost nothing.
        /// </summary>
        private readonly Dictionary<Unit, CostPick> boundCosts = new Dictionary<Unit, CostPick>();
        /// <summary>
        /// Last result of ReadPlacement. RefreshPlacement replaces the whole dictionary rather than
        /// editing it, and selection, labels and costs are all looked up against it.
        /// </summary>
        private Dictionary<Unit, Placement> placementCache = new Dictionary<Unit, Placement>();
        private readonly HashSet<Unit> selected = new HashSet<Unit>();
        private int menuTab;
        /// <summary>
        /// Cost shown in the editor; every path that writes it keeps it within 1..25.
        /// </summary>
        private int editCost = 1;
        /// <summary>
        /// False when the PlaceUnitInternal prefix could not be installed; Alt selection and drag
        /// boxes are then turned off, because without the guard the same click would also place a
        /// unit.
        /// </summary>
        private bool placementGuardReady;
        /// <summary>
        /// TrackAltMouse is reached from Update, the input shield callback and the placement
        /// prefix; this frame stamp makes it run at most once per frame.
        /// </summary>
        private int gestureFrame = -1;
        /// <summary>
        /// Frame on which a captured Alt+left press was released. BeforePlaceUnit also refuses
        /// placement on that frame, since the release itself can trigger a placement.
        /// </summary>
        private int gestureReleaseFrame = -1;
        private bool altMouseCaptured;
        private bool dragSelecting;
        private Vector2 dragStart;
        private Vector2 dragEnd;
        /// <summary>
        /// Screen-pixel distance below which an Alt drag counts as a click; the code compares
        /// squared lengths, so the test is against 64.
        /// </summary>
        private const float DragThreshold = 8f;
        private Texture2D selectionFill, selectionBorder;
        private GameObject shieldRoot, shieldTarget;
        private RectTransform shieldRect;
        /// <summary>
        /// capturedButtons holds one bit per mouse button (1 left, 2 right, 4 middle) pressed over
        /// the menu; shieldReleaseFrame keeps the capture for one more frame after the last
        /// release.
        /// </summary>
        private int capturedButtons, shieldReleaseFrame = -1;
        private Rect lastShieldRect;
        private bool shieldErrorReported;
        private readonly List<Texture2D> uiTextures = new List<Texture2D>();
        private bool showBattleDetails;
        private bool confirmCostReset;
        /// <summary>
        /// Raw text of the ticket fields, kept apart from the config so invalid typing stays
        /// visible while the config keeps its last valid value.
        /// </summary>
        private string redTicketDraft, blueTicketDraft;
        private GUIStyle menuHeading, menuHelp, menuTitle;
        private GUIStyle menuLabel, menuButton, activeButton;
        private GUIStyle menuPanel, neutralCard, redCard, blueCard;
        private GUIStyle redLabel, blueLabel, redNumber, blueNumber;
        private GUIStyle menuField, menuToggle, statValue;
        private Texture2D redTrack, blueTrack, redFill, blueFill;
        private static readonly Color RedInk = new Color(1f, .53f, .53f);
        private static readonly Color BlueInk = new Color(.51f, .71f, 1f);
        /// <summary>
        /// Panel width in unscaled GUI units; MenuScale shrinks the panel below 1.12 only when the
        /// screen is too small for it.
        /// </summary>
        private const float MenuWidth = 420f, PreferredMenuScale = 1.12f;
        /// <summary>
        /// Compared against the int cast of GameState returned by Phase(); Phase() gives -1 when
        /// the state service is missing, which matches neither.
        /// </summary>
        private static readonly int PlacementPhase = 0,
            BattlePhase = 1;
        private string costStatus = "Alt + click or drag to select units.";
        private readonly List<Slot> slots = new List<Slot>();
        private Side red, blue;
        private bool panel = true;
        private ConfigEntry<bool> enabledMode, waveMode, separateTickets;
        private ConfigEntry<int> redTickets, blueTickets, maxSpawns;
        private ConfigEntry<float> respawnDelay, waveInterval;
        private Harmony harmony;
        /// <summary>
        /// DecideWinner, resolved once in Awake and invoked directly by CheckVictory to end the
        /// round with a chosen team.
        /// </summary>
        private MethodInfo decide;
        /// <summary>
        /// True only when both required Harmony hooks were installed; Update, OnGUI and both
        /// prefixes do nothing while it is false.
        /// </summary>
        private bool ready;
        /// <summary>
        /// Round lifecycle: initializing while Prepare retries, armed once slots exist, running
        /// after Update starts the clock, finished when a result or failure stops the mode.
        /// nativeFinish is raised only around the plugin's own DecideWinner call.
        /// </summary>
        private bool armed, initializing, running, finished, nativeFinish;
        /// <summary>
        /// previousPhase lets Update detect entry into placement or battle; sceneHandle detects
        /// scene loads; attempts counts Prepare tries for the status text.
        /// </summary>
        private int previousPhase = -1, sceneHandle = -1, attempts;
        /// <summary>
        /// Initialization timing uses Time.unscaledTime, while round, tick and report timing uses
        /// scaled Time.time, so pausing freezes the round but not the init deadline.
        /// </summary>
        private float initDeadline, nextInit, nextTick, startTime, finalElapsed, nextReport;
        private float nextPlacementRefresh;
        private string status = "Enable Attrition in placement to start.";
        private float roundWave;
        private bool roundWaves;
        private bool cycleEnabled, spawnBlocked;
        private ConfigEntry<bool> suddenDeath;
        private ConfigEntry<float> cooldown, duration;
        private float roundCooldown, roundDuration;
        /// <summary>
        /// Game time of the next sudden-death boundary, recomputed each time it is reached.
        /// </summary>
        private float nextPhase;
        private static Plugin instance;
        private static BaseGameMode Mode()
        {
            // Returns null when the game-mode service is not registered, which every caller treats
            // as "not a sandbox".
            var s=ServiceLocator.GetService<GameModeService>(); return s==null?null:s.CurrentGameMode;
        }
        private static int Phase()
        {
            var s=ServiceLocator.GetService<GameStateManager>();
            return s==null?-1:(int)s.GameState;
        }
        private static bool Alive(Unit u)
        {
            // A unit counts as living only if it exists, is active in the hierarchy and its data
            // is present and not marked dead; a disabled living unit counts as gone.
            return u!=null && u.gameObject.activeInHierarchy &&
                u.data != null && !u.data.Dead;
        }
        private static float Clamp(float x, float lo, float hi, float fallback)
        {
            // Guards values read from config. For example Clamp(NaN, 1, 120, 10) gives 10 and
            // Clamp(500, 1, 120, 10) gives 120.
            return float.IsNaN(x) || float.IsInfinity(x) ? fallback :
                Mathf.Clamp(x, lo, hi);
        }
        private Side Account(Team team)
        {
            // Any team other than Red is charged to the blue side.
            return team==Team.Red ? red : blue;
        }
        private void Awake()
        {
            instance = this;
            enabledMode = Config.Bind("Rules","Enabled",false,"Opt in to Attrition for sandbox battles.");
            separateTickets = Config.Bind("Rules","SeparateTeamTickets",false,"Use independent blue starting tickets.");
            redTickets = Config.Bind("Rules","RedTickets",250,"Starting replacement budget; also used for blue unless separate budgets are enabled.");
            blueTickets = Config.Bind("Rules","BlueTickets",250,"Blue starting budget when separate budgets are enabled.");
            respawnDelay = Config.Bind("Respawn","InfantrySeconds",10f,"Respawn delay for all units, in game seconds.");
            waveMode = Config.Bind("Respawn","WaveMode",false,"Align individual eligible respawns to the next wave boundary.");
            waveInterval = Config.Bind("Respawn","WaveSeconds",15f,"Interval between waves in game seconds.");
            suddenDeath=Config.Bind("SuddenDeath","Enabled",false,"Periodically suspend both teams' Attrition replacements.");
            cooldown=Config.Bind("SuddenDeath","CooldownSeconds",120f,"Normal spawn time before the first and each following sudden death.");
            duration=Config.Bind("SuddenDeath","DurationSeconds",30f,"How long Attrition spawns are blocked each cycle.");
            maxSpawns = Config.Bind("Performance","MaxSpawnsPerTick",4,"Maximum replacements per 0.2 game seconds.");
            // Binds the flag entries before the drafts are filled and before any hook can call
            // into the round code that reads them.
            BindFlags();
            SyncTicketDrafts();
            try
            {
                // Both members are looked up with exact parameter types; a missing member or a
                // non-void return type aborts setup before anything is patched.
                var state = AccessTools.Method(typeof(GameStateManager), "set_GameState",
                    new Type[] { typeof(GameState) });
                decide = AccessTools.Method(typeof(BaseGameMode), "DecideWinner",
                    new Type[] { typeof(Team), typeof(string) });
                if (state == null || decide == null || state.ReturnType != typeof(void) ||
                    decide.ReturnType != typeof(void))
                    throw new InvalidOperationException("Native game-state or winner hook unavailable");
                // Every failure below unpatches this Harmony id, so a partial install is rolled
                // back and ready stays false.
                harmony = new Harmony("attrition.tabs.mod");
                // Prefix on the GameState setter: it runs before the new state is stored, so
                // Phase() inside it still reports the old state.
                harmony.Patch(state, prefix: new HarmonyMethod(typeof(Plugin),
                    "BeforeStateChange"));
                // The positional HarmonyMethod is the prefix; BeforeWinner returning false skips
                // the native DecideWinner.
                harmony.Patch(decide, new HarmonyMethod(typeof(Plugin), "BeforeWinner"));
                ready = true;
                // Installed only after the main hooks succeed and with the same Harmony instance;
                // its own failure only turns off Alt selection.
                InstallPlacementGuard();
                Logger.LogInfo("[Attrition] v1.1.0 ready. Alt+J toggles panel; Alt+click or drag selects placed units for custom 1-25 ticket costs.");
            }
            catch (Exception e) { ready = false; Logger.LogError(e); harmony?.UnpatchSelf(); }
            // The shield is optional: if building it throws, its object is destroyed and the mode
            // runs without it.
            if (ready) {
                try { CreateInputShield(); }
                catch (Exception e) { if (shieldRoot) { shieldRoot.SetActive(false); Destroy(shieldRoot); } Logger.LogWarning("[Attrition] Could not create UI input shield: " + e.Message); }
            }
        }
        private static bool AltHeld()
        {
            return Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt);
        }
        private bool SelectionModeActive()
        {
            // Alt selection needs the hooks, the mode switched on, the placement phase and a
            // sandbox game mode, all at once.
            return ready && enabledMode != null && enabledMode.Value &&
                Phase() == PlacementPhase && Mode() is SandboxGameMode;
        }
        private void InstallPlacementGuard()
        {
            try
            {
                // Resolved by name from the assembly that defines UnitBlueprint; a missing type
                // throws into the catch below.
                Type brush = typeof(UnitBlueprint).Assembly.GetType(
                    "Landfall.TABS.UnitPlacement.UnitPlacementBrush", false);
                if (brush == null) throw new MissingMemberException("UnitPlacementBrush");
                // Patches every concrete, non-generic overload named PlaceUnitInternal that has a
                // bool parameter named addToLayout, because the prefix binds that parameter by
                // name.
                MethodInfo[] targets = brush.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    .Where(m => m.Name == "PlaceUnitInternal" && !m.IsAbstract &&
                        !m.ContainsGenericParameters &&
                        m.GetParameters().Any(p => p.Name == "addToLayout" && p.ParameterType == typeof(bool)))
                    .ToArray();
                if (targets.Length == 0)
                    throw new MissingMethodException("UnitPlacementBrush.PlaceUnitInternal(addToLayout)");
                foreach (var m in targets)
                    harmony.Patch(m, prefix: new HarmonyMethod(typeof(Plugin),
                        "BeforePlaceUnit"));
                placementGuardReady = true;
                Logger.LogInfo("[Attrition] Alt placement guard installed (" + targets.Length + " placement method(s)).");
            }
            catch (Exception e)
            {
                placementGuardReady = false;
                Logger.LogWarning("[Attrition] Alt selection disabled: placement guard could not be installed. " + e.Message);
            }
        }
        private void TrackAltMouse()
        {
            // Input state does not change within a frame, so repeating the work in the same frame
            // would add nothing.
            if (gestureFrame == Time.frameCount) return;
            gestureFrame = Time.frameCount;
            // Outside selection mode any capture is dropped so that a later return to placement
            // starts clean.
            if (!SelectionModeActive() || !placementGuardReady)
            {
                altMouseCaptured = false;
                gestureReleaseFrame = -1;
                return;
            }
            // Capture starts once Alt is held with the left button down; releasing Alt first does
            // not end it, only releasing the mouse does.
            if (AltHeld() && (Input.GetMouseButton(0) || Input.GetMouseButtonDown(0)))
                altMouseCaptured = true;
            // The up-event or a button no longer held ends the capture; the release frame is
            // stored for BeforePlaceUnit.
            if (altMouseCaptured && (Input.GetMouseButtonUp(0) || !Input.GetMouseButton(0)))
            {
                altMouseCaptured = false;
                gestureReleaseFrame = Time.frameCount;
            }
        }
        /// <summary>
        /// Harmony prefix: true lets the native placement run, false skips it. Only placements with
        /// addToLayout true are guarded, and any exception lets the placement through.
        /// </summary>
        private static bool BeforePlaceUnit(bool addToLayout)
        {
            Plugin p = instance;
            if (p == null || !p.placementGuardReady || !addToLayout) return true;
            try
            {
                if (!p.SelectionModeActive()) return true;
                p.TrackAltMouse();
                // Sets capture directly, because TrackAltMouse may already have run earlier this
                // frame and would return without looking.
                if (AltHeld() && Input.GetMouseButton(0)) p.altMouseCaptured = true;
                bool pointer = Input.GetMouseButton(0) || Input.GetMouseButtonDown(0) ||
                    Input.GetMouseButtonUp(0);
                // Blocks while captured, on the release frame, and whenever Alt is held during any
                // left-button event, so an Alt click never places a unit.
                return !p.altMouseCaptured && p.gestureReleaseFrame != Time.frameCount &&
                    !(AltHeld() && pointer);
            }
            catch { return true; }
        }
        private bool MenuVisible(int phase)
        {
            // In placement the panel shows whenever toggled on; in battle only while a round is
            // initializing, armed or finished, and only if the mode is switched on or a round
            // already created ticket sides.
            return ready && panel && Mode() is SandboxGameMode &&
                (phase == PlacementPhase || ((armed || initializing || finished) &&
                (enabledMode.Value || red != null)));
        }
        private void CreateInputShield()
        {
            // Builds a screen-space overlay canvas at the top of Unity's sorting-order range,
            // holding one transparent raycast target that blocks UI pointer hits over the menu.
            shieldRoot = new GameObject("Attrition UI Input Shield", typeof(RectTransform));
            // Kept inactive while components are added, then enabled at the end once everything is
            // wired.
            shieldRoot.SetActive(false);
            shieldRoot.transform.SetParent(transform, false);
            Canvas canvas = shieldRoot.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.overrideSorting = true;
            canvas.sortingOrder = 32767;
            canvas.scaleFactor = 1f;
            shieldRoot.AddComponent<GraphicRaycaster>();
            shieldTarget = new GameObject("Menu pointer target", typeof(RectTransform));
            shieldTarget.transform.SetParent(shieldRoot.transform, false);
            shieldRect = (RectTransform)shieldTarget.transform;
            // Anchors and pivot at top-left so an anchoredPosition of (x, -y) places the target at
            // GUI coordinates, whose origin is top-left with y growing down.
            shieldRect.anchorMin = shieldRect.anchorMax = new Vector2(0f, 1f);
            shieldRect.pivot = new Vector2(0f, 1f);
            Image image = shieldTarget.AddComponent<Image>();
            // A clear colour keeps the target invisible while raycastTarget still lets the
            // GraphicRaycaster report it as a hit.
            image.color = Color.clear;
            image.raycastTarget = true;
            shieldTarget.AddComponent<AttritionInputShieldTarget>();
            shieldTarget.SetActive(false);
            // RefreshInputShield becomes the driver's Tick callback, so the shield is refreshed
            // from the driver rather than from Update.
            shieldRoot.AddComponent<AttritionInputShieldDriver>().Tick = RefreshInputShield;
            shieldRoot.SetActive(true);
        }
        private bool ShieldHasCapture()
        {
            // True while any button pressed over the menu is still held, and up to the frame after
            // its release.
            return capturedButtons != 0 || Time.frameCount <= shieldReleaseFrame;
        }
        private void RefreshInputShield()
        {
            if (shieldTarget == null) return;
            try
            {
                TrackAltMouse();
                bool visible = MenuVisible(Phase());
                Rect menuRect = PanelRect();
                Vector3 mouse = Input.mousePosition;
                // Input.mousePosition has its origin at the bottom-left, so y is flipped to match
                // the GUI-space PanelRect.
                Vector2 point = new Vector2(mouse.x, Screen.height - mouse.y);
                bool overMenu = visible && menuRect.Contains(point);
                // For the right button (1), bit is 2; a press over the menu sets it and a release
                // clears it.
                for (int button = 0; button < 3; ++button)
                {
                    int bit = 1 << button;
                    if (overMenu && Input.GetMouseButtonDown(button)) capturedButtons |= bit;
                    // Also clears when the button is simply no longer held, covering up-events
                    // that never arrive, for example after focus loss.
                    if ((capturedButtons & bit) != 0 && (Input.GetMouseButtonUp(button) ||
                        (!Input.GetMouseButton(button) && !Input.GetMouseButtonDown(button))))
                    {
                        capturedButtons &= ~bit;
                        // Capture lasts into the next frame so a release event delivered late to
                        // IMGUI or the EventSystem is still covered.
                        shieldReleaseFrame = Time.frameCount + 1;
                    }
                }
                bool active = visible || ShieldHasCapture();
                if (!active)
                {
                    if (shieldTarget.activeSelf) shieldTarget.SetActive(false);
                    return;
                }
                // While a press that began on the menu is held, the target covers the whole
                // screen, so dragging off the panel still cannot reach the game; otherwise it
                // covers only the panel.
                Rect rect = visible && !ShieldHasCapture() ? menuRect : new Rect(0f, 0f,
                    Screen.width, Screen.height);
                // Repositions only when the rectangle changed or the target was hidden.
                if (!shieldTarget.activeSelf || lastShieldRect != rect)
                {
                    shieldRect.anchoredPosition = new Vector2(rect.x, -rect.y);
                    shieldRect.sizeDelta = new Vector2(rect.width, rect.height);
                    lastShieldRect = rect;
                    shieldTarget.SetActive(true);
                    // Forces a canvas rebuild so raycasts later in this frame already see the new
                    // rectangle.
                    Canvas.ForceUpdateCanvases();
                }
            }
            catch (Exception e)
            {
                // On error the target is hidden so it cannot block input, and only the first error
                // is logged.
                if (shieldTarget != null) shieldTarget.SetActive(false);
                if (!shieldErrorReported)
                {
                    shieldErrorReported = true;
                    Logger.LogWarning("[Attrition] Input shield: " + e.Message);
                }
            }
        }
        /// <summary>
        /// Marks IMGUI mouse events inside the drawn panel, or any while the shield holds a
        /// capture, as used so later OnGUI code and other handlers ignore them.
        /// </summary>
        private void ConsumePanelMouseEvent(Rect drawnRect)
        {
            Event current = Event.current;
            if (current == null) return;
            switch (current.type)
            {
                case EventType.MouseDown:
                case EventType.MouseUp: case EventType.MouseDrag:
                case EventType.ScrollWheel: case EventType.ContextClick:
                    if (drawnRect.Contains(current.mousePosition) || ShieldHasCapture())
                        current.Use();
                    break;
            }
        }
        /// <summary>
        /// Looks up another plugin's type by name in every loaded assembly and reads its static
        /// instance and instance "flags" collection by reflection; true only when that collection
        /// exists and is non-empty.
        /// </summary>
        private bool DominationHasFlags()
        {
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type type = assembly.GetType("SkyfallDomination.Plugin", false);
                if (type == null) continue;
                FieldInfo instanceField = type.GetField("instance",
                    BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                FieldInfo flagsField = type.GetField("flags",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (instanceField == null || flagsField == null) continue;
                object domination = instanceField.GetValue(null);
                if (domination == null) continue;
                ICollection captured = flagsField.GetValue(domination) as ICollection;
                if (captured != null && captured.Count > 0)
                    return true;
            }
            return false;
        }
        private void SyncScene()
        {
            // The active scene's handle changes on each scene load; until then this returns
            // immediately.
            int current = SceneManager.GetActiveScene().handle;
            if (current == sceneHandle) return;
            ResetRound();
            ClearObjectiveFlags();
            // Cost picks point at units of the old scene's layout, so they are dropped rather than
            // rebound.
            customCosts.Clear();
            sceneHandle = current;
            previousPhase = -1;
            costStatus = "Alt + click or drag to select units.";
        }
        /// <summary>
        /// Harmony binds __0 to the setter's new value; the prefix only reacts and never blocks the
        /// state change.
        /// </summary>
        private static void BeforeStateChange(GameState __0)
        {
            Plugin p = instance;
            if (p == null || !p.ready) return;
            try
            {
                p.SyncScene(); BaseGameMode m = Mode(); int next = (int)__0;
                // Setting the same state again is ignored.
                if (next == Phase()) return;
                // previousPhase is set so that Update, seeing placement next, does not reset the
                // round a second time.
                if (next == PlacementPhase) { p.ResetRound(); p.previousPhase = PlacementPhase; return; }
                if (next == BattlePhase && m is SandboxGameMode && p.enabledMode.Value &&
                    !p.armed && !p.initializing && !p.finished)
                {
                    // Prepares at once, so when the layout already resolves the round is armed
                    // before the battle state is stored and before any native winner check;
                    // otherwise Update keeps retrying.
                    p.BeginInitialization();
                    if (p.initializing) p.Prepare(m);
                }
            }
            catch (Exception e) { p.Fail(e); }
        }
        /// <summary>
        /// Returning false suppresses the native winner. It is allowed outside battle, for
        /// non-sandbox modes, after the round finished or during its own call, and while idle;
        /// while initializing it is held back until the 3-second deadline passes.
        /// </summary>
        private static bool BeforeWinner(BaseGameMode __instance)
        {
            Plugin p = instance;
            if (p == null || !p.ready || p.nativeFinish || p.finished ||
                !(__instance is SandboxGameMode)) return true;
            try
            {
                return Phase() != BattlePhase || (!p.armed && (!p.initializing ||
                    Time.unscaledTime > p.initDeadline));
            }
            catch { return true; }
        }
        private void BeginInitialization()
        {
            // When the other plugin has capture flags active, the round is marked finished at once
            // and never armed, leaving the native result in charge.
            if (DominationHasFlags())
            {
                finished = true; status = "Attrition skipped: another game mode is active.";
                Logger.LogWarning("[Attrition] " + status);
                return;
            }
            initializing = true; attempts = 0;
            // Prepare gets a 3-second unscaled window; nextInit is now, so Update makes the first
            // retry right away.
            initDeadline = Time.unscaledTime + 3f; nextInit = Time.unscaledTime;
        }
        private static string UnitLabel(UnitBlueprint bp)
        {
            // Falls back to "Unit" when the blueprint, its entity or its name is null.
            return bp != null && bp.Entity != null ? bp.Entity.Name ?? "Unit" : "Unit";
        }
        /// <summary>
        /// Resolves each layout entry of both teams to its live Unit through the runtime-reference
        /// service; unresolved entries and units on the wrong team are skipped, and a later entry
        /// for the same unit overwrites the earlier one.
        /// </summary>
        private Dictionary<Unit, Placement> ReadPlacement(BaseGameMode mode)
        {
            Dictionary<Unit, Placement> result = new Dictionary<Unit, Placement>();
            RuntimeReferenceService refs = ServiceLocator.GetService<RuntimeReferenceService>();
            if (refs == null || (object)mode == null || (object)mode.TeamLayouts == null)
                return result;
            foreach (Team team in new[] { Team.Red, Team.Blue })
            {
                var layout = mode.TeamLayouts.GetTeamLayout(team); if (layout == null) continue;
                foreach (TABSCampaignLevelAsset.TABSLayoutUnit u in layout)
                {
                    if (u == null || u.RuntimeReference == null) continue;
                    Unit unit = refs.GetReferenceTarget<Unit>(u.RuntimeReference);
                    if (unit == null || unit.unitBlueprint == null || unit.Team != team) continue;
                    result[unit] = new Placement { Blueprint = unit.unitBlueprint, Team = team,
                        Position = u.m_position, Rotation = u.GetRotation() };
                }
            }
            return result;
        }
        private static bool SameType(Placement a, Placement b)
        {
            return a != null && b != null && a.Blueprint==b.Blueprint && a.Team==b.Team;
        }
        private static bool SamePlacement(Placement a, Placement b)
        {
            // Same blueprint and team, within 0.15 units (0.0225 is 0.15 squared) and 10 degrees.
            // A unit nudged 0.1 units and turned 5 degrees still matches; one moved 0.2 units does
            // not.
            return SameType(a, b) && (a.Position - b.Position).sqrMagnitude <= .0225f &&
                Quaternion.Angle(a.Rotation, b.Rotation) <= 10f;
        }
        /// <summary>
        /// First pass keeps each pick whose unit is still present with the same blueprint and team,
        /// refreshing its stored placement so a moved unit carries its cost; a second pick on an
        /// already bound unit is unbound. Second pass rebinds free picks by exact placement.
        /// </summary>
        private void ReconcileCosts(Dictionary<Unit, Placement> available)
        {
            boundCosts.Clear();
            foreach (CostPick pick in customCosts)
            {
                Placement now;
                if (pick.Bound != null && available.TryGetValue(pick.Bound, out now) &&
                    SameType(pick.Original, now) && !boundCosts.ContainsKey(pick.Bound))
                {
                    // Refreshing Original means the next rebind compares against where the unit is
                    // now, not where it was first picked.
                    pick.Original = now; boundCosts.Add(pick.Bound, pick); continue;
                }
                pick.Bound = null;
            }
            foreach (CostPick pick in customCosts)
            {
                if (pick.Bound != null) continue;
                // The scan stops at a second match, since only a unique match can be used.
                Unit match = null; int count = 0;
                foreach (var item in available)
                {
                    if (boundCosts.ContainsKey(item.Key) ||
                        !SamePlacement(pick.Original, item.Value)) continue;
                    match = item.Key; ++count;
                    if (count > 1) break;
                }
                // One rebind per exact original-position assignment.
                bool ownerPicks = count == 1 && customCosts.Count(candidate => candidate.Bound == null &&
                    SamePlacement(candidate.Original, available[match])) == 1;
                // count == 1 is checked first, so available[match] is never read with a null key.
                // The pick counts itself, so two free picks saved at the same spot both stay
                // unmatched.
                if (ownerPicks)
                {
                    pick.Bound = match; pick.Original = available[match];
                    boundCosts.Add(match, pick);
                }
            }
        }
        /// <summary>
        /// Drops selected units that left the layout, for example after being deleted.
        /// </summary>
        private void RefreshPlacement(BaseGameMode mode)
        {
            placementCache = ReadPlacement(mode);
            ReconcileCosts(placementCache);
            selected.RemoveWhere(u => u == null || !placementCache.ContainsKey(u));
        }
        /// <summary>
        /// Uses Camera.main when tagged, else the first enabled camera; null is handled by every
        /// caller.
        /// </summary>
        private static Camera PlacementCamera()
        {
            return Camera.main != null ? Camera.main :
                Camera.allCameras.FirstOrDefault(x => x != null && x.enabled);
        }
        /// <summary>
        /// Units without a bound pick cost 1 ticket.
        /// </summary>
        private int EffectiveCost(Unit unit)
        {
            CostPick pick; return boundCosts.TryGetValue(unit, out pick) ? pick.Cost : 1;
        }
        /// <summary>
        /// Unscaled heights: battle is 190, or 304 with statistics, plus 58 for the flag HUD;
        /// placement tabs 0..3 use 270, 330, 326 and 446.
        /// </summary>
        private float MenuHeight(int phase)
        {
            if (phase != PlacementPhase) return (showBattleDetails ? 304f : 190f) + (roundFlags ? 58f : 0f);
            switch (menuTab) { case 1: return 330f; case 2: return 326f; case 3: return 446f; default: return 270f; }
        }
        /// <summary>
        /// Largest scale up to 1.12 that fits with 12-pixel margins. On 1920x1080 with height 446:
        /// min(1896/420, 1056/446) is about 2.37, so 1.12; on 800x480: min(1.85, 1.02) gives 1.02.
        /// </summary>
        private float MenuScale(float height)
        {
            float availableWidth = Mathf.Max(1f, Screen.width - 24f);
            float availableHeight = Mathf.Max(1f, Screen.height - 24f);
            return Mathf.Min(PreferredMenuScale, Mathf.Min(availableWidth / MenuWidth,
                availableHeight / height));
        }
        /// <summary>
        /// GUI-space rectangle at the top-right corner with a 12-pixel margin; x is clamped at 0
        /// when the panel is wider than the screen.
        /// </summary>
        private Rect PanelRect()
        {
            float height = MenuHeight(Phase());
            float scale = MenuScale(height);
            float width = MenuWidth * scale;
            return new Rect(Mathf.Max(0f, Screen.width - width - 12f), 12f, width, height * scale);
        }
        /// <summary>
        /// Toggles the placed unit under a GUI-space point: nearest collider hit first, else the
        /// unit whose projected point is nearest on screen.
        /// </summary>
        private void ToggleSelected(BaseGameMode mode,Vector2 point)
        {
            Vector3 screen=new Vector3(point.x,Screen.height-point.y,0f);
            if(PanelRect().Contains(point)) return;
            Camera camera=PlacementCamera();
            if(camera==null) return;
            RefreshPlacement(mode);
            Unit hit=null;float distance=float.MaxValue;
            // Trigger colliders are included; of all hits, the nearest whose parent Unit is in the
            // placement cache wins.
            foreach(RaycastHit r in Physics.RaycastAll(camera.ScreenPointToRay(screen),10000f,Physics.DefaultRaycastLayers,QueryTriggerInteraction.Collide))
            {
                if(r.collider==null)continue;
                Unit unit=r.collider.GetComponentInParent<Unit>();
                if(unit!=null && placementCache.ContainsKey(unit) && r.distance<distance){hit=unit;distance=r.distance;}
            }
            if(hit==null)
            {
                // Screen-space fallback when no collider is hit.
                float best=42f*42f;
                // Only units projected within 42 pixels of the click qualify, measured 1.25 units
                // above the rig or transform.
                foreach(var item in placementCache)
                {
                    Unit u=item.Key;if(u==null)continue;
                    Vector3 at=u.data!=null&&u.data.mainRig!=null?u.data.mainRig.position:u.transform.position;
                    Vector3 scr=camera.WorldToScreenPoint(at+Vector3.up*1.25f);
                    // A negative or zero z means the point is behind the camera.
                    if(scr.z<=0)continue;
                    float dist=new Vector2(scr.x-screen.x,scr.y-screen.y).sqrMagnitude;
                    if(dist<best){hit=u;best=dist;}
                }
            }
            if(hit==null){costStatus="No placed unit selected.";return;}
            // Remove doubles as the toggle test; the first unit of an empty selection seeds the
            // editor with its current cost.
            if(!selected.Remove(hit))
            {if(selected.Count==0)editCost=Mathf.Clamp(EffectiveCost(hit),1,25);selected.Add(hit);}
            costStatus=selected.Count+" selected. Set cost and press Apply.";
        }
        private static Vector2 MouseGuiPoint()
        {
            Vector3 point=Input.mousePosition;
            return new Vector2(point.x,Screen.height-point.y);
        }
        private static Rect DragRect(Vector2 a,Vector2 b)
        {
            return Rect.MinMaxRect(Mathf.Min(a.x,b.x),Mathf.Min(a.y,b.y),Mathf.Max(a.x,b.x),Mathf.Max(a.y,b.y));
        }
        /// <summary>
        /// True when the top EventSystem hit comes from a GraphicRaycaster, which includes the
        /// shield's own canvas.
        /// </summary>
        private static bool PointerOverNativeUI()
        {
            EventSystem events=EventSystem.current;
            if(events==null) return false;
            var pointer=new PointerEventData(events){position=Input.mousePosition};
            var hits=new List<RaycastResult>();
            events.RaycastAll(pointer,hits);
            return hits.Count>0&&hits[0].module is GraphicRaycaster;
        }
        /// <summary>
        /// A drag starts only on Alt plus a fresh left press away from the panel, captured menu
        /// presses and native UI. On release, a movement under the threshold toggles the unit at
        /// the start point, a longer one adds a box; a lost button cancels.
        /// </summary>
        private void UpdateDragSelection(BaseGameMode mode)
        {
            if(!placementGuardReady){dragSelecting=false;return;}
            Vector2 point=MouseGuiPoint();
            if(!dragSelecting)
            {
                if(!AltHeld()||!Input.GetMouseButtonDown(0)||ShieldHasCapture()||PanelRect().Contains(point)||PointerOverNativeUI())return;
                dragSelecting=true;dragStart=dragEnd=point;return;
            }
            dragEnd=point;
            if(Input.GetMouseButtonUp(0))
            {
                dragSelecting=false;
                // A short drag uses dragStart, not the release point, so slight mouse drift does
                // not pick another unit.
                if((dragEnd-dragStart).sqrMagnitude<DragThreshold*DragThreshold)ToggleSelected(mode,dragStart);
                else SelectBox(mode,DragRect(dragStart,dragEnd));
            }
            else if(!Input.GetMouseButton(0))dragSelecting=false;
        }
        /// <summary>
        /// Adds every placed unit whose projected point lies inside the box; it never deselects.
        /// </summary>
        private void SelectBox(BaseGameMode mode,Rect box)
        {
            Camera camera=PlacementCamera(); if(camera==null)return;
            RefreshPlacement(mode); int added=0;
            foreach(var item in placementCache)
            {
                Unit unit=item.Key;if(unit==null)continue;
                Vector3 at=unit.data!=null&&unit.data.mainRig!=null?unit.data.mainRig.position:unit.transform.position;
                Vector3 scr=camera.WorldToScreenPoint(at+Vector3.up*1.25f);
                if(scr.z<=0)continue;
                Vector2 unityPoint=new Vector2(scr.x,Screen.height-scr.y);
                // Also skips points projected off-screen, even if the box extends past the edge.
                if(!box.Contains(unityPoint)||unityPoint.x<0||unityPoint.x>=Screen.width||unityPoint.y<0||unityPoint.y>=Screen.height)continue;
                // Units hidden behind the panel are not picked through it.
                if(PanelRect().Contains(unityPoint))continue;
                // Seeds editCost only before the first unit is added to an empty selection.
                if(selected.Count==0)editCost=Mathf.Clamp(EffectiveCost(unit),1,25);
                if(selected.Add(unit))added++;
            }
            costStatus=added+" added; "+selected.Count+" selected. Press Apply to set cost.";
        }
        /// <summary>
        /// Draws only during Repaint and only once the drag passes the threshold, as a tinted fill
        /// with four 2-pixel border strips.
        /// </summary>
        private void DrawSelectionBox()
        {
            if(!dragSelecting||Event.current.type!=EventType.Repaint||(dragEnd-dragStart).sqrMagnitude<DragThreshold*DragThreshold)return;
            Rect r=DragRect(dragStart,dragEnd);
            GUI.DrawTexture(r,selectionFill);
            GUI.DrawTexture(new Rect(r.x,r.y,r.width,2f),selectionBorder);
            GUI.DrawTexture(new Rect(r.x,r.yMax-2f,r.width,2f),selectionBorder);
            GUI.DrawTexture(new Rect(r.x,r.y,2f,r.height),selectionBorder);
            GUI.DrawTexture(new Rect(r.xMax-2f,r.y,2f,r.height),selectionBorder);
        }
        /// <summary>
        /// Losing focus can swallow mouse-up events, so drag and capture state are dropped here.
        /// </summary>
        private void OnApplicationFocus(bool focus)
        {
            if(!focus){dragSelecting=false;altMouseCaptured=false;gestureReleaseFrame=-1;}
        }
        /// <summary>
        /// Replaces any pick bound to each selected unit with a new one at editCost, or only
        /// removes it when clear is true, then rebinds so the map matches the list.
        /// </summary>
        private void ApplyCost(bool clear)
        {
            if(Phase()!=PlacementPhase || !enabledMode.Value)return;
            RefreshPlacement(Mode());int changed=0;
            foreach(Unit u in selected)
            {
                Placement placement;
                if(u==null || !placementCache.TryGetValue(u,out placement))continue;
                CostPick old;
                // Removing the old pick first keeps at most one pick per unit.
                if(boundCosts.TryGetValue(u,out old))customCosts.Remove(old);
                if(!clear)customCosts.Add(new CostPick{Bound=u,Original=placement,
                    Cost=Mathf.Clamp(editCost,1,25)});
                changed++;
            }
            ReconcileCosts(placementCache);
            costStatus=clear?"Cleared overrides on "+changed+" selected units.":
                "Set "+changed+" selected units to "+editCost+" tickets.";
        }
        /// <summary>
        /// Coordinates are unscaled positions inside the panel group that OnGUI opens.
        /// </summary>
        private void DrawCostEditor()
        {
            GUI.Label(R(12,103,396,18),"Alt + click: toggle unit | Alt + drag: select multiple",menuHelp);
            GUI.Label(R(12,122,396,18),"Selected: "+selected.Count+"  |  Custom costs: "+boundCosts.Count,menuLabel);
            string current="Select units to edit their replacement cost.";
            if(selected.Count==1)
            {
                Unit unit=selected.First();Placement placement;
                if(unit!=null&&placementCache.TryGetValue(unit,out placement))
                    current=UnitLabel(placement.Blueprint)+"  |  "+EffectiveCost(unit)+" tickets";
            }
            else if(selected.Count>1)
            {
                // Several selected units with costs 2, 5 and 5 are shown as "2-5".
                int[] costs=selected.Where(u=>u!=null&&placementCache.ContainsKey(u)).Select(EffectiveCost).Distinct().OrderBy(x=>x).ToArray();
                if(costs.Length>0)current="Current costs: "+(costs.Length==1?costs[0].ToString():costs.First()+"-"+costs.Last())+" tickets";
            }
            GUI.Label(R(12,141,396,30),current,menuHelp);
            GUI.Box(R(12,172,396,58),GUIContent.none,neutralCard);
            GUI.Label(R(20,175,132,22),"Cost: "+editCost+" tickets",menuLabel);
            if(Btn(153,175,26,"-"))editCost=Mathf.Max(1,editCost-1);
            // The slider returns a float, rounded and clamped to a whole cost from 1 to 25.
            editCost=Mathf.Clamp(Mathf.RoundToInt(GUI.HorizontalSlider(R(185,181,185,16),editCost,1,25)),1,25);
            if(Btn(374,175,26,"+"))editCost=Mathf.Min(25,editCost+1);
            bool enabled=GUI.enabled;
            // Apply and Restore are disabled with an empty selection; the prior GUI.enabled is
            // restored right after.
            GUI.enabled=enabled&&selected.Count>0;
            if(Btn(20,202,188,"Apply to selected"))ApplyCost(false);
            if(Btn(212,202,188,"Restore default"))ApplyCost(true);
            GUI.enabled=enabled;
            // Resetting all costs takes two clicks; switching tabs cancels the pending confirm.
            if(confirmCostReset){
                if(Btn(12,234,196,"Yes, reset ALL costs",false)){
                    customCosts.Clear();boundCosts.Clear();confirmCostReset=false;costStatus="All custom costs reset to default.";}
                if(Btn(212,234,196,"Cancel reset",false))confirmCostReset=false;
            } else {
                if(Btn(12,234,196,"Deselect all"))
                {selected.Clear();costStatus="Selection cleared. Costs kept.";}
                if(Btn(212,234,196,"Reset ALL costs",false))confirmCostReset=true;
            }
            // Picks with no unit bound; they are listed as not charged and can be removed.
            int missing=customCosts.Count-boundCosts.Count;
            if(missing>0){GUI.Label(R(12,260,204,20),"Unmatched: "+missing+" (not charged)",menuHelp);
                if(Btn(220,258,188,"Remove missing"))
                {customCosts.RemoveAll(p=>p.Bound==null);costStatus="Missing assignments removed.";}}
            GUI.Label(R(12,282,396,26),confirmCostReset?"Remove all manual costs? Team budgets stay the same.":costStatus,menuHelp);
        }
        /// <summary>
        /// Draws a cost tag above every selected or custom-cost unit, 1.8 units above its rig,
        /// skipping tags off-screen or overlapping the panel; a selected unit of cost 3 reads "&gt;
        /// 3t &lt;".
        /// </summary>
        private void DrawPlacementLabels()
        {
            if(Event.current.type!=EventType.Repaint)return;
            Camera camera=PlacementCamera();if(camera==null)return;
            Rect panelRect=PanelRect();
            foreach(Unit unit in selected.Concat(boundCosts.Keys).Distinct())
            {
                Placement placement;if(unit==null||!placementCache.TryGetValue(unit,out placement))continue;
                Vector3 at=unit.data!=null&&unit.data.mainRig!=null?unit.data.mainRig.position:unit.transform.position;
                Vector3 screen=camera.WorldToScreenPoint(at+Vector3.up*1.8f);if(screen.z<=0)continue;
                Rect label=new Rect(screen.x-37,Screen.height-screen.y-13,74,25);
                if(label.xMax<0||label.xMin>Screen.width||label.yMax<0||label.yMin>Screen.height||panelRect.Overlaps(label))continue;
                bool picked=selected.Contains(unit);
                GUI.Box(label,(picked?"> ":"")+EffectiveCost(unit)+"t"+(picked?" <":""));
            }
        }
        /// <summary>
        /// Builds one slot per distinct layout unit of both teams. Any entry that fails to resolve
        /// throws, so the attempt fails whole and Update retries rather than starting with missing
        /// slots.
        /// </summary>
        private void Prepare(BaseGameMode mode)
        {
            ++attempts; slots.Clear(); armed = false;
            try
            {
                RuntimeReferenceService refs = ServiceLocator.GetService<RuntimeReferenceService>();
                if (refs == null || (object)mode.TeamLayouts == null)
                    throw new InvalidOperationException("Layout/reference service unavailable");
                // Instance IDs drop a unit listed twice; every slot gets the same delay, clamped
                // to 1..120 seconds.
                HashSet<int> seen = new HashSet<int>(); float delay=Clamp(respawnDelay.Value,1f,120f,10f);
                foreach (Team team in new[]{Team.Red,Team.Blue})
                {
                    var layout=mode.TeamLayouts.GetTeamLayout(team); if (layout==null) continue;
                    foreach (TABSCampaignLevelAsset.TABSLayoutUnit u in layout) {
                        if (u==null) continue; if (u.RuntimeReference==null) throw new
                            InvalidOperationException("Original layout entry lacks runtime reference");
                        Unit unit=refs.GetReferenceTarget<Unit>(u.RuntimeReference);
                        if (unit==null || unit.unitBlueprint == null)
                            throw new InvalidOperationException("Original unit reference did not resolve");
                        if (seen.Add(unit.GetInstanceID())) slots.Add(new Slot { Blueprint=unit.unitBlueprint, Current=unit,
                            Team=team, Position=u.m_position, Rotation=u.GetRotation(),
                            Number=slots.Count+1, State=SlotState.Active, Cost=1,
                            Delay=delay});
                    }
                }
                if (!slots.Any(s => s.Team==Team.Red) || !slots.Any(s => s.Team==Team.Blue))
                    throw new InvalidOperationException("Both teams need preplaced units");
                // Costs are bound against the units as placed for battle, so a pick made earlier
                // in placement applies to the same spot.
                Dictionary<Unit,Placement> currentLayout=slots.ToDictionary(s=>s.Current,s=>new Placement{
                    Blueprint=s.Blueprint,Team=s.Team,Position=s.Position,Rotation=s.Rotation});
                ReconcileCosts(currentLayout);
                foreach (Slot slot in slots)
                {
                    CostPick pick;
                    if (boundCosts.TryGetValue(slot.Current,out pick))
                    {
                        slot.Cost=Mathf.Clamp(pick.Cost,1,25);
                        Logger.LogInfo("[Attrition] Custom cost slot="+slot.Number+" team="+slot.Team+" unit="+UnitLabel(slot.Blueprint)+" cost="+slot.Cost);
                    }
                }
                if(customCosts.Count>boundCosts.Count)
                    Logger.LogWarning("[Attrition] "+(customCosts.Count-boundCosts.Count)+" custom cost assignments unmatched; no override applied to those slots.");
                // Tickets are clamped to 0..100000; blue copies red unless separate budgets are
                // on.
                int redStart = Mathf.Clamp(redTickets.Value,0,100000);
                int blueStart = separateTickets.Value
                    ? Mathf.Clamp(blueTickets.Value,0,100000)
                    : redStart;
                red = new Side(redStart);
                blue = new Side(blueStart);
                // Flags are set up after the sides exist, because drain and quota changes act on
                // them.
                InitializeFlags();
                // Settings are copied for the round, so config edits take effect only when the
                // next round is prepared.
                roundWaves=waveMode.Value;
                roundWave = Clamp(waveInterval.Value,1f,120f,15f);
                cycleEnabled=suddenDeath.Value;
                roundCooldown=Clamp(cooldown.Value,1f,1800f,120f);
                roundDuration=Clamp(duration.Value,1f,1800f,30f);
                armed = true; initializing = false;
                status = "Ready: " + slots.Count + " original slots";
                Logger.LogInfo("[Attrition] " + status + " R=" + redStart + " B=" +
                    blueStart + " waves=" + roundWaves + " | " + string.Join(", ",
                    slots.GroupBy(s=>s.Cost+"t/"+s.Delay.ToString("F1")+"s")
                    .Select(g=>g.Key+" x"+g.Count()).ToArray()));
            }
            catch (Exception e)
            {
                // A failed attempt leaves no slots and armed false, so the native winner check
                // stays held back only until the deadline.
                slots.Clear(); armed = false;
                status = "Initialization attempt " + attempts + ": " + e.Message;
                Logger.LogWarning("[Attrition] " + status);
            }
        }
        /// <summary>
        /// Returns to the idle state; custom cost picks remain but are unbound until the next
        /// reconcile.
        /// </summary>
        private void ResetRound()
        {
            armed = initializing = running = finished = nativeFinish = false;
            ResetFlagRound();
            cycleEnabled=spawnBlocked=false;nextPhase=0;slots.Clear(); red = blue = null;
            attempts = 0; nextTick = nextReport = 0; finalElapsed=0;dragSelecting=false;
            selected.Clear();boundCosts.Clear();placementCache.Clear();nextPlacementRefresh=0;
            foreach(CostPick pick in customCosts)pick.Bound=null;
            status = "Enable Attrition in placement to start.";
        }
        /// <summary>
        /// finished makes BeforeWinner pass, so the native result decides the battle after an
        /// error.
        /// </summary>
        private void Fail(Exception e)
        {
            Logger.LogError("[Attrition] " + e);
            armed = initializing = running = false; finished = true;
            FlagRunnerManager.Reset(); status = "Stopped; native victory restored: " + e.Message;
        }
        private void Update()
        {
            if (!ready) return;
            try
            {
                SyncScene();
                BaseGameMode mode = Mode(); int phase = Phase();
                // Leaving sandbox mode removes flags and resets any round in progress.
                if (!(mode is SandboxGameMode))
                {
                    if(flags.Count>0)ClearObjectiveFlags();
                    dragSelecting=false;
                    if (armed || initializing || finished) ResetRound();
                    previousPhase = phase;
                    return;
                }
                TrackAltMouse();
                // Alt+J refreshes the shield at once so it matches the new panel state this frame.
                if (AltHeld() && Input.GetKeyDown(KeyCode.J)) { panel = !panel; RefreshInputShield(); }
                if (phase != BattlePhase)
                {
                    // Entering placement resets the round unless the state prefix already marked
                    // the change.
                    if (phase == PlacementPhase && previousPhase != PlacementPhase) ResetRound();
                    previousPhase = phase;
                    if (phase == PlacementPhase)UpdateFlagPlacement();
                    if (phase == PlacementPhase && enabledMode.Value && panel)
                    {
                        // The layout is reread at most every 0.35 unscaled seconds while the panel
                        // is open.
                        if(Time.unscaledTime>=nextPlacementRefresh)
                        {nextPlacementRefresh=Time.unscaledTime+.35f;RefreshPlacement(mode);}
                        UpdateDragSelection(mode);
                    }
                    else {dragSelecting=false;selected.Clear();}
                    return;
                }
                dragSelecting=false;
                // Starts initialization here too, in case the state prefix did not see the change
                // into battle.
                if (previousPhase!=BattlePhase && enabledMode.Value && !armed && !initializing && !finished)
                    BeginInitialization();
                previousPhase = phase;
                if (initializing)
                {
                    // After 3 unscaled seconds without a valid layout the mode gives up and lets
                    // the native winner through.
                    if (Time.unscaledTime>initDeadline)
                    {
                        initializing=false; finished=true;
                        status="Attrition unavailable; layout initialization timed out. Native victory restored.";
                        Logger.LogWarning("[Attrition] "+status);
                    } else if (Time.unscaledTime>=nextInit)
                    {
                        // Retries are spaced 0.25 seconds apart, about 12 tries within the
                        // deadline.
                        nextInit=Time.unscaledTime+.25f; Prepare(mode);
                    }
                }
                if (!armed || finished) return;
                // The round clock starts on the first armed frame; the first tick runs at once and
                // the first sudden death comes one cooldown later.
                if (!running)
                {
                    running = true;startTime=Time.time;spawnBlocked=false;
                    nextPhase=startTime+roundCooldown;nextTick=startTime;
                    nextReport = startTime + 5f; status = "Attrition running";
                    Logger.LogInfo("[Attrition] Round started.");
                }
                // With cooldown 120 and duration 30 the cycle is 150. At 130 seconds in, elapsed
                // is 130, so spawns are blocked and nextPhase lands at 150; at 150 elapsed is 0,
                // spawns resume and nextPhase is 270.
                if(cycleEnabled && Time.time>=nextPhase)
                {
                    float cycle=roundCooldown+roundDuration,elapsedCycle=(Time.time-startTime)%cycle;
                    bool blocked=elapsedCycle>=roundCooldown;
                    nextPhase=Time.time+(blocked?cycle-elapsedCycle:roundCooldown-elapsedCycle);
                    if(spawnBlocked!=blocked)
                    {
                        spawnBlocked=blocked;
                        status=blocked?"SUDDEN DEATH - reinforcements suspended":"Reinforcements resumed";
                        Logger.LogInfo("[Attrition] "+status);
                    }
                }
                // Game logic runs every 0.2 game seconds and not while time is paused.
                if (Time.time < nextTick || Time.timeScale <= 0f) return;
                nextTick = Time.time + .2f;
                // Victory is checked before slots tick, so a finished round makes no more spawns.
                CheckVictory(mode); if (finished) return;
                TickObjectives();TickSlots();
                if (armed && Time.time >= nextReport)
                {
                    nextReport = Time.time + 5f;
                    Logger.LogInfo("[Attrition] R=" + red.Tickets + " B=" + blue.Tickets +
                        " pending R=" + Pending(Team.Red) + " B=" + Pending(Team.Blue));
                }
            }
            catch (Exception e)  { Fail(e); }
        }
        /// <summary>
        /// Charges one death: counts the loss, retires the slot if the team cannot pay its cost,
        /// else reserves the cost and queues a respawn. In wave mode the due time is rounded up to
        /// a boundary: start 100, wave 15, death at 122 with delay 10 gives 132, offset 32, so 145.
        /// </summary>
        private void Schedule(Slot s)
        {
            Side a = Account(s.Team);
            ++a.Losses;
            // A dead or destroyed reference is dropped; a unit still alive but inactive is kept
            // for a possible revive.
            if (s.Current == null || (s.Current.data != null && s.Current.data.Dead)) s.Current = null;
            if (a.Tickets < s.Cost)
            {
                s.State = SlotState.Retired;
                Logger.LogInfo("[Attrition] Retired slot=" + s.Number + " team=" + s.Team +
                    " insufficient tickets=" + a.Tickets + " cost=" + s.Cost);
                return;
            }
            a.Tickets -= s.Cost; s.Reserved = s.Cost;
            s.Due = Time.time + s.Delay;
            if(roundWaves)s.Due=startTime+Mathf.Ceil((s.Due-startTime)/roundWave)*roundWave;
            s.State = SlotState.Queued;
            // Decides at once whether flag suppression holds this respawn back.
            AssignNewReinforcement(s);
            Logger.LogInfo("[Attrition] Reserved slot=" + s.Number + " team=" + s.Team +
                " cost=" + s.Cost + " left=" + a.Tickets + " due=" +
                (s.Due - startTime).ToString("F1"));
        }
        private void Refund(Slot s)
        {
            // Tickets held for a queued or activating slot go back to the pool; repeated calls add
            // nothing.
            if (s.Reserved <= 0) return;
            Account(s.Team).Tickets += s.Reserved;
            s.Reserved = 0;
        }
        /// <summary>
        /// Clearing Reserved makes the spent tickets permanent.
        /// </summary>
        private void Confirm(Slot s)
        {
            s.Reserved = 0; s.State = SlotState.Active;
            ++Account(s.Team).Replacements;
            Logger.LogInfo("[Attrition] Respawn confirmed slot=" + s.Number + " team=" + s.Team);
        }
        /// <summary>
        /// Refunds and retires the slot, so a broken spawn costs the team a unit but no tickets.
        /// </summary>
        private void SpawnFailed(Slot s, string reason)
        {
            Refund(s); s.State=SlotState.Retired; ++Account(s.Team).Failed;
            Logger.LogWarning("[Attrition] Disabled slot=" + s.Number +
                "; reserved tickets refunded; " + reason);
        }
        /// <summary>
        /// First pass moves every slot through its states; the second spawns due slots, capped per
        /// tick.
        /// </summary>
        private void TickSlots()
        {
            foreach (Slot s in slots)
            {
                switch (s.State)
                {
                    case SlotState.Active:
                        // A dead or vanished unit of an active slot is charged once, since the
                        // slot leaves Active.
                        if (!Alive(s.Current)) Schedule(s); break;
                    case SlotState.Queued:
                        // A queued slot whose unit came back alive gets its tickets back and its
                        // loss uncounted.
                        if (Alive(s.Current))
                        {
                            Refund(s); --Account(s.Team).Losses;
                            s.State=SlotState.Active;
                        }
                        break;
                    // A spawned unit has until Due, 2 seconds, to become alive before the slot is
                    // disabled.
                    case SlotState.Activating:
                        if (Alive(s.Current)) Confirm(s);
                        else if (Time.time >= s.Due) SpawnFailed(s,
                            "Native unit did not activate");
                        break;
                    case SlotState.Retired:
                        // A retired slot returns to Active if its unit is alive again, and can be
                        // charged on its next death.
                        if (Alive(s.Current)) s.State=SlotState.Active; break;
                }
            }
            // During sudden death nothing spawns, but state changes above still apply.
            if(spawnBlocked)return;
            int cap = Mathf.Clamp(maxSpawns.Value,1,16);
            // Up to 1..16 slots spawn per tick, earliest due first and by slot number on ties;
            // flag-held slots wait.
            Slot[] due=slots.Where(x=>x.State==SlotState.Queued&&!x.FlagHeld&&Time.time>=x.Due).OrderBy(x=>x.Due).ThenBy(x=>x.Number)
                .Take(cap).ToArray();
            foreach (Slot s in due)
            {
                if (Alive(s.Current))
                {
                    // A native revive won the race; do not charge or create two crews.
                    Refund(s); --Account(s.Team).Losses;
                    // Nothing is spawned for this slot this tick.
                    s.State = SlotState.Active; continue;
                }
                try
                {
                    // Spawns the slot's blueprint at its original position and rotation for its
                    // team.
                    GameObject[] spawned = s.Blueprint.Spawn(s.Position, s.Rotation,
                        s.Team, 1f, null);
                    // Spawn() may return the hull object, while Unit can be on descendants.
                    Unit spawnedUnit = null;
                    if (spawned != null)
                        foreach (GameObject root in spawned)
                        {
                            if (root == null) continue;
                            // Inactive children are searched too; the first Unit with the same
                            // blueprint and team is taken.
                            foreach (Unit candidate in root.GetComponentsInChildren<Unit>(true))
                                if (candidate != null && candidate.unitBlueprint == s.Blueprint &&
                                    candidate.Team == s.Team) { spawnedUnit = candidate; break; }
                            if (spawnedUnit != null) break;
                        }
                    if (spawnedUnit == null)
                        throw new InvalidOperationException("Native Spawn returned no matching unit");
                    // If another slot still refers to the new unit, an active or activating owner
                    // is an error; otherwise that stale reference is cleared so two slots never
                    // track one unit.
                    foreach(Slot other in slots)if(!ReferenceEquals(other,s)&&other.Current==spawnedUnit)
                    { if(other.State==SlotState.Active||other.State==SlotState.Activating)
                            throw new InvalidOperationException("Native Spawn returned an already-owned active unit");
                        other.Current=null; }
                    s.Current = spawnedUnit;
                    // A unit not yet alive moves the slot to Activating with a 2-second deadline.
                    if(Alive(spawnedUnit))Confirm(s);else {s.State=SlotState.Activating;s.Due=Time.time+2f;}
                }
                catch (Exception e)  { SpawnFailed(s, e.ToString()); }
            }
        }
        /// <summary>
        /// Respawns charged but not yet confirmed.
        /// </summary>
        private int Pending(Team t)
        {
            return slots.Count(
                s => s.Team == t && (s.State == SlotState.Queued ||
                s.State == SlotState.Activating));
        }
        /// <summary>
        /// Counts slots whose tracked unit is alive, not every unit of the team.
        /// </summary>
        private int Living(Team t)
        {
            return slots.Count(s => s.Team == t && Alive(s.Current));
        }
        /// <summary>
        /// True while a slot of the team has a living unit, a death not yet charged, a spawn under
        /// way, or a queued respawn that the flags do not hold back.
        /// </summary>
        private bool Standing(Team t)
        {
            // && binds tighter than ||, so the flag-held test applies only to queued slots.
            return slots.Any(s => s.Team == t && (Alive(s.Current) || s.State == SlotState.Active ||
                s.State == SlotState.Activating || s.State == SlotState.Queued && !s.FlagHeld));
        }
        /// <summary>
        /// A side with no standing slot can still be saved by any other living unit of its team in
        /// the scene.
        /// </summary>
        private void CheckVictory(BaseGameMode mode)
        {
            bool red = Standing(Team.Red);
            bool blue = Standing(Team.Blue);
            if (red && blue) return;
            // Preserved units can briefly remain outside our original slot list.
            foreach (Unit u in UnityEngine.Object.FindObjectsOfType<Unit>())
            {
                if (!Alive(u)) continue;
                if (u.Team == Team.Red) red = true;
                else if (u.Team == Team.Blue) blue = true;
                if (red && blue) return;
            }
            // No unit or respawn left on either side. The round ends without calling DecideWinner,
            // and BeforeWinner then lets the game handle it.
            if (!red && !blue)
            {
                // Neither side left: the round ends without a winner.
                finalElapsed=Time.time-startTime;
                armed=running=false;
                finished=true;
                FlagRunnerManager.Reset();
                status="Both armies exhausted; native tie handling restored.";
                Logger.LogInfo("[Attrition] "+status);
                return;
            }
            // Exactly one side is still standing here.
            Team winner = red ? Team.Red : Team.Blue;
            // nativeFinish lets BeforeWinner pass this call; the finally clears it even if
            // DecideWinner throws.
            finalElapsed = Time.time - startTime; nativeFinish = true;
            finished=true;armed=running=false;FlagRunnerManager.Reset();status=winner+" wins Attrition";
            Logger.LogInfo("[Attrition] " + status + " | R tickets=" + this.red.Tickets +
                " losses=" + this.red.Losses + " respawns=" + this.red.Replacements +
                " | B tickets=" + this.blue.Tickets + " losses=" + this.blue.Losses +
                " respawns=" + this.blue.Replacements);
            try { decide.Invoke(mode, new object[] { winner, "Attrition" }); }
            finally { nativeFinish = false; }
        }
        /// <summary>
        /// 1x1 solid-colour texture used as a style background; each is kept in uiTextures and
        /// destroyed in OnDestroy.
        /// </summary>
        private Texture2D UiTexture(Color color)
        {
            var texture = new Texture2D(1,1,TextureFormat.RGBA32,false) {
                hideFlags=HideFlags.HideAndDontSave };
            texture.SetPixel(0,0,color);texture.Apply();
            uiTextures.Add(texture);return texture;
        }
        private GUIStyle TextStyle(int size, Color ink,
            bool bold=false, bool wrap=false)
        {
            return new GUIStyle(GUI.skin.label) { fontSize=size,
                fontStyle=bold?FontStyle.Bold:FontStyle.Normal, wordWrap=wrap,
                normal={ textColor=ink } };
        }
        private GUIStyle CardStyle(Texture2D bg, int pad)
        {
            return new GUIStyle(GUI.skin.box) { normal={ background=bg },
                border=new RectOffset(0,0,0,0), padding=new RectOffset(pad,pad,pad,pad),
                margin=new RectOffset(3,3,3,3) };
        }
        private void SetButtonState(GUIStyleState state, Texture2D bg, Color ink)
        {
            state.background=bg;state.textColor=ink;
        }
        /// <summary>
        /// Styles are built lazily on the first OnGUI call because they copy GUI.skin, which is
        /// readable only during OnGUI; menuPanel doubles as the built marker.
        /// </summary>
        private void EnsureMenuStyles()
        {
            if(menuPanel!=null)return;
            Color ink=new Color(.94f,.96f,.99f), muted=new Color(.66f,.71f,.78f);
            menuPanel=CardStyle(UiTexture(new Color(.09f,.11f,.14f,.98f)),12);
            neutralCard=CardStyle(UiTexture(new Color(.14f,.16f,.20f)),10);
            redCard=CardStyle(UiTexture(new Color(.19f,.13f,.15f)),10);
            blueCard=CardStyle(UiTexture(new Color(.12f,.17f,.25f)),10);
            menuHeading=TextStyle(12,muted,true);menuHelp=TextStyle(12,muted,false,true);
            menuTitle=TextStyle(19,ink,true);menuLabel=TextStyle(13,ink,false,true);
            redLabel=TextStyle(13,RedInk,true);blueLabel=TextStyle(13,BlueInk,true);
            redNumber=TextStyle(25,RedInk,true);blueNumber=TextStyle(25,BlueInk,true);
            statValue=TextStyle(13,ink,true);statValue.alignment=TextAnchor.MiddleRight;
            Texture2D normal=UiTexture(new Color(.19f,.22f,.27f)),
                hover=UiTexture(new Color(.25f,.30f,.37f)),
                active=UiTexture(new Color(.31f,.39f,.51f));
            menuButton=new GUIStyle(GUI.skin.button){
                border=new RectOffset(0,0,0,0),
                fontSize=13,padding=new RectOffset(6,6,3,3),fixedHeight=0};
            SetButtonState(menuButton.normal,normal,ink);SetButtonState(menuButton.hover,hover,ink);
            SetButtonState(menuButton.active,active,ink);SetButtonState(menuButton.focused,hover,ink);
            // Copy of menuButton with the pressed background as normal, used to mark the current
            // tab or preset.
            activeButton=new GUIStyle(menuButton);activeButton.normal.background=active;
            menuField=new GUIStyle(GUI.skin.textField){fontSize=15,fixedHeight=0,border=new RectOffset(0,0,0,0)};
            Texture2D field=UiTexture(new Color(.075f,.09f,.12f));
            SetButtonState(menuField.normal,field,ink);SetButtonState(menuField.focused,field,ink);
            SetButtonState(menuField.hover,field,ink);SetButtonState(menuField.active,field,ink);
            menuToggle=new GUIStyle(GUI.skin.toggle){fontSize=13};
            menuToggle.normal.textColor=menuToggle.onNormal.textColor=ink;
            menuToggle.hover.textColor=menuToggle.onHover.textColor=ink;
            menuToggle.active.textColor=menuToggle.onActive.textColor=ink;
            menuToggle.focused.textColor=menuToggle.onFocused.textColor=ink;
            selectionFill=UiTexture(new Color(.36f,.65f,1f,.17f));selectionBorder=UiTexture(new Color(.55f,.8f,1f,.95f));
            redTrack=UiTexture(new Color(.32f,.19f,.21f));blueTrack=UiTexture(new Color(.16f,.25f,.37f));
            redFill=UiTexture(new Color(.90f,.36f,.39f));blueFill=UiTexture(new Color(.39f,.60f,.92f));
        }
        /// <summary>
        /// Shorthand for a Rect in panel-group coordinates.
        /// </summary>
        private static Rect R(float x,float y,float w,float h){return new Rect(x,y,w,h);}
        /// <summary>
        /// Every panel button is 24 units tall.
        /// </summary>
        private bool Btn(float x,float y,float w,string text,bool active=false)
        {
            return GUI.Button(R(x,y,w,24),text,active?activeButton:menuButton);
        }
        /// <summary>
        /// Refills both fields from the config, discarding any invalid text.
        /// </summary>
        private void SyncTicketDrafts()
        {
            redTicketDraft=redTickets.Value.ToString();
            blueTicketDraft=blueTickets.Value.ToString();
        }
        /// <summary>
        /// One team's budget card. Editable text writes the config only when it parses to
        /// 0..100000, else the text stays and the value does not change; the ±25 buttons clamp to
        /// the same range and rewrite the text.
        /// </summary>
        private void TicketCard(float x,bool isRed,bool editable,
            ConfigEntry<int> entry,ref string draft)
        {
            GUI.Box(R(x,101,196,72),GUIContent.none,isRed?redCard:blueCard);
            GUI.Label(R(x+8,104,180,18),isRed?"RED TEAM":"BLUE TEAM",isRed?redLabel:blueLabel);
            bool enabled=GUI.enabled;GUI.enabled=enabled&&editable;
            // A read-only card always shows the config value, ignoring its draft.
            string text=GUI.TextField(R(x+8,125,180,24),
                editable?(draft??entry.Value.ToString()):entry.Value.ToString(),menuField);
            if (editable && text!=draft)
            {
                draft=text;
                int value;if(int.TryParse(text,out value)&&value>=0&&value<=100000)
                    entry.Value=value;
            }
            if(GUI.Button(R(x+8,151,87,19),"-25",menuButton))
            {entry.Value=Mathf.Clamp(entry.Value-25,0,100000);draft=entry.Value.ToString();}
            if(GUI.Button(R(x+101,151,87,19),"+25",menuButton))
            {entry.Value=Mathf.Clamp(entry.Value+25,0,100000);draft=entry.Value.ToString();}
            GUI.enabled=enabled;
        }
        /// <summary>
        /// Starting-ticket tab: red card, blue card that is editable only with separate budgets,
        /// and four presets.
        /// </summary>
        private void DrawMatchTab()
        {
            GUI.Label(R(12,79,154,20),"STARTING TICKETS",menuHeading);
            bool separate=GUI.Toggle(R(226,78,182,22),separateTickets.Value,
                "Separate team tickets",menuToggle);
            if(separate!=separateTickets.Value)
            {
                // Turning separate budgets on reloads the blue text from the config so it shows
                // blue's value.
                if(separate)blueTicketDraft=blueTickets.Value.ToString();
                separateTickets.Value=separate;
            }
            TicketCard(12,true,true,redTickets,ref redTicketDraft);
            // With shared budgets the blue card shows red's entry, read-only.
            if(separateTickets.Value)
                TicketCard(212,false,true,blueTickets,ref blueTicketDraft);
            else TicketCard(212,false,false,redTickets,ref blueTicketDraft);
            int column=0;
            foreach(int amount in new[]{100,250,500,1000})
            {
                // A preset is highlighted when red, and blue if separate, both equal it.
                bool active=redTickets.Value==amount&&
                    (!separateTickets.Value||blueTickets.Value==amount);
                if(Btn(12+column*100,178,96,amount.ToString(),active))
                {
                    redTickets.Value=amount;
                    if(separateTickets.Value)blueTickets.Value=amount;
                    SyncTicketDrafts();
                }
                ++column;
            }
            int red,blue;
            // Shows the warning whenever a visible draft is not a valid amount, even though the
            // last valid value is still used.
            string rule=(int.TryParse(redTicketDraft,out red)&&red>=0&&red<=100000 &&
                    (!separateTickets.Value ||(int.TryParse(blueTicketDraft,out blue)&&
                        blue>=0&&blue<=100000)))
                ? (waveMode.Value?"Waves":"Individual respawns")+"  |  1 ticket default  |  SD: "+(suddenDeath.Value?"On":"Off")
                : "Enter 0-100,000; last valid amount is kept.";
            GUI.Label(R(12,206,396,20),rule,menuHelp);
            GUI.Label(R(12,225,396,20),"Start the battle normally.",menuHelp);
        }
        /// <summary>
        /// Clearing keyboard focus keeps a text field on one tab from receiving keys while another
        /// tab is shown.
        /// </summary>
        private void SwitchMenuTab(int tab)
        {
            if (menuTab == tab) return;
            menuTab = tab;
            confirmCostReset = false;
            GUI.FocusControl("");
        }
        private void DrawUnitCostsTab()
        {
            GUI.Label(R(12,78,396,22),"Default: 1 ticket per unit. Set custom costs below.",
                menuLabel);
            if(!enabledMode.Value)
            {
                GUI.Label(R(12,104,396,36),"Enable Attrition above to select placed units.",menuHelp);return;
            }
            if(!placementGuardReady)
            {
                GUI.Label(R(12,103,396,55),
                    "Selection unavailable: placement guard failed. Check BepInEx log.",menuHelp);
                return;
            }
            DrawCostEditor();
        }
        /// <summary>
        /// Row with -, slider and + for a float setting between 1 and limit; a NaN or infinite
        /// value falls back to 10, and values are shown without decimals.
        /// </summary>
        private void DelayControl(float y,string label,ConfigEntry<float> entry,
            float limit,bool editable=true,string suffix="s")
        {
            bool enabled=GUI.enabled;GUI.enabled=enabled&&editable;
            GUI.Label(R(12,y,144,22),label,menuLabel);
            GUI.Label(R(155,y,51,22),entry.Value.ToString("F0")+suffix,statValue);
            if(Btn(211,y,25,"-"))entry.Value=Clamp(entry.Value-1,1,limit,10);
            float current=Clamp(entry.Value,1,limit,10),newValue=
                GUI.HorizontalSlider(R(242,y+6,132,16),current,1,limit);
            // Writes only when the slider moved, so a non-integer config value is not rounded by
            // merely drawing the row.
            if(!Mathf.Approximately(newValue,current))
                entry.Value=Mathf.Clamp(Mathf.RoundToInt(newValue),1,(int)limit);
            if(Btn(382,y,26,"+"))entry.Value=Clamp(entry.Value+1,1,limit,10);
            GUI.enabled=enabled;
        }
        private void DrawAdvancedTab()
        {
            DelayControl(79,"Respawn delay",respawnDelay,120);
            waveMode.Value=GUI.Toggle(R(12,107,396,22),waveMode.Value,
                "Wave respawns",menuToggle);
            DelayControl(132,"Wave interval",waveInterval,120,waveMode.Value);
            suddenDeath.Value=GUI.Toggle(R(12,160,396,22),suddenDeath.Value,
                "Recurring sudden death (pauses respawns)",menuToggle);
            DelayControl(185,"Time until blackout",cooldown,1800,suddenDeath.Value);
            DelayControl(213,"Blackout duration",duration,1800,suddenDeath.Value);
            GUI.Label(R(12,243,144,22),"Max spawns / tick",menuLabel);
            GUI.Label(R(155,243,51,22),maxSpawns.Value.ToString(),statValue);
            // The spawn cap slider covers 1..16, the same range TickSlots enforces.
            int spawnValue=Mathf.Clamp(maxSpawns.Value,1,16),newSpawnValue=
                Mathf.RoundToInt(GUI.HorizontalSlider(R(211,249,197,16),
                spawnValue,1,16));
            if(newSpawnValue!=spawnValue)maxSpawns.Value=newSpawnValue;
            GUI.Label(R(12,270,396,22),
                "Same delay for all units. Spawn cap per 0.2 game seconds.",menuHelp);
        }
        /// <summary>
        /// Team card with the ticket count and a bar filled by remaining over starting tickets.
        /// </summary>
        private void TicketBar(float x,Side side,bool isRed)
        {
            GUI.Box(R(x,41,196,78),GUIContent.none,isRed?redCard:blueCard);
            GUI.Label(R(x+8,44,180,18),isRed?"RED TEAM":"BLUE TEAM",
                isRed?redLabel:blueLabel);
            GUI.Label(R(x+8,62,180,31),side.Tickets.ToString(),
                isRed?redNumber:blueNumber);
            Rect bar=R(x+8,94,180,6);
            if(Event.current.type==EventType.Repaint)
            {
                GUI.DrawTexture(bar,isRed?redTrack:blueTrack);
                // 125 of 250 tickets fills half; a zero starting budget shows an empty bar.
                float ratio=side.Starting>0?Mathf.Clamp01(side.Tickets/(float)side.Starting):0;
                if(ratio>0)GUI.DrawTexture(new Rect(bar.x,bar.y,bar.width*ratio,
                    bar.height),isRed?redFill:blueFill);
            }
            GUI.Label(R(x+8,100,180,16),side.Tickets+" / "+side.Starting+" tickets",
                menuHelp);
        }
        private void StatRow(float y,string label,int r,int b)
        {
            GUI.Label(R(20,y,208,20),label,menuLabel);
            GUI.Label(R(246,y,72,20),r.ToString(),redLabel);
            GUI.Label(R(330,y,72,20),b.ToString(),blueLabel);
        }
        /// <summary>
        /// Before the sides exist, only the status text is shown.
        /// </summary>
        private void DrawBattlePanel(bool details)
        {
            if (red == null || blue == null) {
                GUI.Label(R(12,43,396,80),status,menuHelp); return;
            }
            TicketBar(12,red,true);TicketBar(212,blue,false);
            string mode=finished?status:running?(spawnBlocked?"Reinforcements paused":"Reinforcements active"):status;GUI.Label(R(12,121,396,20),mode,menuLabel);
            // Whole-second countdown to the next sudden-death change, or the respawn style when
            // sudden death is off.
            string cycle=running&&cycleEnabled?(spawnBlocked?"Resume in ":"Next sudden death in ")+Mathf.CeilToInt(Mathf.Max(0,nextPhase-Time.time))+"s":(roundWaves?"Wave respawns":"Individual respawns");
            GUI.Label(R(12,144,233,24),cycle,menuHelp);
            if(Btn(252,143,156,details?"Hide statistics":"Show statistics"))
                showBattleDetails=!details;
            if(details)
            {
                GUI.Box(R(12,174,396,108),GUIContent.none,neutralCard);
                StatRow(177,"Original units alive",Living(Team.Red),
                    Living(Team.Blue));
                StatRow(197,"Pending respawns",Pending(Team.Red),
                    Pending(Team.Blue));
                StatRow(217,"Total losses",red.Losses,blue.Losses);
                StatRow(237,"Respawned",red.Replacements,blue.Replacements);
                StatRow(257,"Failed spawns",red.Failed,blue.Failed);
            }
        }
        /// <summary>
        /// Draws screen-space overlays first, then the panel scaled around its top-left corner. An
        /// exception hides the panel instead of logging every frame.
        /// </summary>
        private void OnGUI()
        {
            if (!ready || !panel) return;
            try
            {
                int phase = Phase();
                if (!MenuVisible(phase)) return;
                EnsureMenuStyles();
                if(phase==PlacementPhase && enabledMode.Value)
                {
                    DrawSelectionBox();
                    DrawPlacementLabels();
                }
                // Copied before drawing so a tab or statistics click in this pass does not change
                // what the rest of the pass draws.
                int visibleTab = menuTab;
                bool visibleDetails = showBattleDetails;
                float height = MenuHeight(phase);
                float scale = MenuScale(height);
                Rect panelRect = PanelRect();
                Matrix4x4 matrix = GUI.matrix;
                try
                {
                    // Scales the group around its top-left, so a group of MenuWidth by height
                    // fills PanelRect on screen.
                    GUIUtility.ScaleAroundPivot(new Vector2(scale, scale),
                        new Vector2(panelRect.x, panelRect.y));
                    GUI.BeginGroup(R(panelRect.x,panelRect.y,MenuWidth,height));
                    try
                    {
                    GUI.Box(R(0,0,MenuWidth,height),GUIContent.none,menuPanel);
                    GUI.Label(R(12,7,139,28),"ATTRITION",menuTitle);
                    if(phase==PlacementPhase)
                    {
                        bool old=enabledMode.Value;
                        enabledMode.Value=GUI.Toggle(R(152,9,184,24),
                            enabledMode.Value,"Enable Attrition",menuToggle);
                        // Turning the mode off drops the drag, selection and pending reset.
                        if(old && !enabledMode.Value){dragSelecting=false;selected.Clear();confirmCostReset=false;}
                    } else if(red!=null&&blue!=null){
                        // mm:ss of game time, frozen at the final value once finished; 125 seconds
                        // shows 2:05.
                        float seconds=finished?finalElapsed:Mathf.Max(0,Time.time-startTime);
                        GUI.Label(R(250,10,79,24),Mathf.FloorToInt(seconds/60f)+":"+
                            Mathf.FloorToInt(seconds%60f).ToString("00"),menuLabel);
                    }
                    if(Btn(348,9,60,"Hide"))
                    {
                        panel=false;
                        dragSelecting=false;
                    }
                    if(phase==PlacementPhase)
                    {
                        string[] tabs={"Match","Unit Costs","Advanced","Flags"};
                        for(int i=0;i<tabs.Length;++i)
                            if(Btn(12+i*100,43,96,tabs[i],visibleTab==i))SwitchMenuTab(i);
                        switch(visibleTab)
                        {
                            case 1: DrawUnitCostsTab(); break;
                            case 2: DrawAdvancedTab(); break;
                            case 3: DrawFlagsTab(); break;
                            default: DrawMatchTab(); break;
                        }
                        GUI.Label(R(12,height-20,396,18),
                            "Alt + J: show / hide  |  v1.1",menuHelp);
                    }
                    else
                    {
                        DrawBattlePanel(visibleDetails);
                        // The flag HUD sits below the statistics card when that is shown.
                        if(roundFlags)DrawFlagHud(visibleDetails?283:169);
                        GUI.Label(R(12,height-20,396,18),
                            "Alt + J: show / hide HUD",menuHelp);
                    }
                    }
                    finally{GUI.EndGroup();}
                }
                finally
                {
                    GUI.matrix = matrix;
                    // Mouse events are consumed only after drawing so the panel's own controls
                    // receive them first.
                    ConsumePanelMouseEvent(panelRect);
                }
            } catch (Exception e) { Logger.LogWarning("[Attrition] HUD: " + e.Message); panel=false; }
        }
        /// <summary>
        /// Removes everything this plugin created, unpatches all hooks and clears the static
        /// instance only if it still points here.
        /// </summary>
        private void OnDestroy()
        {
            FlagRunnerManager.Shutdown();ClearObjectiveFlags();
            if(flagMaterial!=null)Destroy(flagMaterial);
            if(shieldRoot!=null){shieldRoot.SetActive(false);Destroy(shieldRoot);}
            foreach(Texture2D t in uiTextures)if(t!=null)Destroy(t);
            uiTextures.Clear();
            ready=false;
            harmony?.UnpatchSelf();
            if (instance == this) instance = null;
        }
        /// <summary>
        /// One capture objective. Owner and Claim use 0 for neutral or none, 1 for red, 2 for blue;
        /// Progress runs from 0 to 1 for the claiming team.
        /// </summary>
        private sealed class ObjectiveFlag
        {
            public Vector3 Position;
            public int Owner, Claim, InitialOwner;
            public float Progress;
            public bool Contested;
            /// <summary>
            /// Game time until which the flag still counts as fought over, 1.25 seconds after it
            /// was last contested.
            /// </summary>
            public float CombatUntil;
            public GameObject Marker;
            public Renderer Cloth;
            public LineRenderer Ring;
        }
        private static readonly Color FlagRed=new Color(.86f,.24f,.24f),
            FlagBlue=new Color(.25f,.51f,.95f),
            FlagNeutral=new Color(.78f,.78f,.78f),
            FlagContest=new Color(.94f,.76f,.20f);
        private readonly List<ObjectiveFlag> flags=new List<ObjectiveFlag>();
        private ConfigEntry<bool> flagEnabled,flagSuppression,flagDrain;
        private ConfigEntry<float> flagRadius,flagCapture,flagDrainInterval;
        private ConfigEntry<int> flagMinimum,flagRunnerPercent;
        private Material flagMaterial;
        private bool roundFlags,roundSuppression,roundDrain;
        private float roundFlagRadius,roundFlagCapture,roundDrainInterval,lastFlagTick;
        private float nextFlagDrain,nextFlagReport;
        /// <summary>
        /// initialFlagOwner is 0..2 and is given to newly placed flags and restored on each round
        /// reset.
        /// </summary>
        private int roundMin,roundRunnerPercent,redOwned,blueOwned,initialFlagOwner;
        private string flagMessage="Aim at ground and press Alt+G.";
        /// <summary>
        /// Admits Numerator out of every Denominator calls, spreading admissions evenly. At 1/2:
        /// the first call raises Credit to 1 and refuses, the second reaches 2, admits and drops
        /// back to 0.
        /// </summary>
        private sealed class FlagQuota
        {
            public int Credit;
            public int Numerator=1, Denominator=1;
            public bool Admit()
            {
                Credit+=Numerator;
                if(Credit<Denominator)return false;
                Credit-=Denominator;
                return true;
            }
            public void Reset(){Numerator=Denominator=1;Credit=0;}
            /// <summary>
            /// Rounded share; 100/200 gives 50.
            /// </summary>
            public int Percent=>Mathf.RoundToInt(100f*Numerator/Denominator);
        }
        private readonly FlagQuota redQuota=new FlagQuota(),blueQuota=new FlagQuota();
        private void BindFlags()
        {
            flagEnabled=Config.Bind("Flags","Enabled",false,"Optional capture objectives in Attrition.");
            flagSuppression=Config.Bind("Flags","ReinforcementSuppression",true,
                "Trailing team receives replacements in proportion to flags owned.");
            flagDrain=Config.Bind("Flags","TicketDrain",false,"Lose one unreserved ticket per enemy surplus flag each interval.");
            flagRadius=Config.Bind("Flags","CaptureRadius",10f,"Flag capture radius in game units.");
            flagCapture=Config.Bind("Flags","CaptureSeconds",15f,"Uncontested capture time.");
            flagDrainInterval=Config.Bind("Flags","DrainInterval",5f,"Seconds between ticket drain events.");
            flagMinimum=Config.Bind("Flags","MinimumAvailability",0,
                "Minimum percentage of replacements allowed even when a team controls no flags (0% allows a complete block).");
            flagRunnerPercent=Config.Bind("Flags","RunnerPercent",50,"Percentage of eligible walkers assigned to objectives.");
        }
        /// <summary>
        /// True only while a flag round is running; the static entry points below return nothing
        /// otherwise.
        /// </summary>
        internal static bool FlagRoundActive=>instance!=null && instance.ready && instance.running && instance.armed && !instance.finished && instance.roundFlags;
        internal static float FlagRunnerFraction=>instance==null?0f:instance.roundRunnerPercent/100f;
        /// <summary>
        /// Gives a unit the nearest flag, measured flat in x and z, that its team does not own,
        /// with a stop radius of 65% of the capture radius: 6.5 for radius 10.
        /// </summary>
        public static bool TryGetNavigationObjective(Unit unit,out Vector3 position,out float stopRadius)
        {
            position=Vector3.zero;stopRadius=0;
            if(!FlagRoundActive||!Alive(unit)||(unit.Team!=Team.Red&&unit.Team!=Team.Blue))return false;
            Plugin p=instance;
            int own=unit.Team==Team.Red?1:2;
            Vector3 at=unit.data.mainRig!=null?unit.data.mainRig.position:unit.transform.position;
            ObjectiveFlag best=null;
            float bestSqr=float.PositiveInfinity;
            foreach(ObjectiveFlag f in p.flags)
            {
                if(f.Owner==own)continue;
                Vector3 d=at-f.Position;
                float flatSqr=d.x*d.x+d.z*d.z;
                if(flatSqr<bestSqr){best=f;bestSqr=flatSqr;}
            }
            if(best==null)return false;
            position=best.Position;
            stopRadius=p.roundFlagRadius*.65f;
            return true;
        }
        /// <summary>
        /// True near a flag contested now or within 1.25 seconds: horizontally within the capture
        /// radius plus 4, or plus 8 if already fighting so units do not flicker at the edge, and
        /// vertically within the radius plus 2.
        /// </summary>
        internal static bool LocalFlagCombat(Vector3 position,bool alreadyFighting)
        {
            Plugin p=instance;
            if(!FlagRoundActive)return false;
            float combatRadius=p.roundFlagRadius+(alreadyFighting?8f:4f);
            foreach(ObjectiveFlag flag in p.flags)
            {
                bool exchanging=flag.Contested||Time.time<flag.CombatUntil;
                if(!exchanging)continue;
                Vector3 d=position-flag.Position;
                if(Mathf.Abs(d.y)<=p.roundFlagRadius+2f&&
                    d.x*d.x+d.z*d.z<=combatRadius*combatRadius)return true;
            }
            return false;
        }
        /// <summary>
        /// Flags return to their initial owner with no claim or progress; their markers are kept.
        /// </summary>
        private void ResetFlagRound()
        {
            FlagRunnerManager.Reset();
            roundFlags=roundSuppression=roundDrain=false;redQuota.Reset();blueQuota.Reset();
            redOwned=blueOwned=0;lastFlagTick=-1;nextFlagDrain=nextFlagReport=0;
            foreach(ObjectiveFlag f in flags){f.Owner=f.InitialOwner;f.Claim=0;f.Progress=0;f.Contested=false;f.CombatUntil=0;ColorFlag(f);}
        }
        /// <summary>
        /// A flag round needs flags enabled and at least one flag placed; suppression and drain
        /// need the flag round. Markers are shown or hidden to match and rings redrawn at the
        /// clamped radius.
        /// </summary>
        private void InitializeFlags()
        {
            ResetFlagRound();roundFlags=flagEnabled.Value&&flags.Count>0;
            roundSuppression=roundFlags&&flagSuppression.Value;roundDrain=roundFlags&&flagDrain.Value;
            roundFlagRadius=Clamp(flagRadius.Value,1f,50f,10f);roundFlagCapture=Clamp(flagCapture.Value,1,120,15);
            roundDrainInterval=Clamp(flagDrainInterval.Value,1,60,5);
            roundMin=Mathf.Clamp(flagMinimum.Value,0,100);
            roundRunnerPercent=Mathf.Clamp(flagRunnerPercent.Value,0,100);
            foreach(ObjectiveFlag f in flags){if(f.Marker!=null)f.Marker.SetActive(roundFlags);UpdateRing(f,roundFlagRadius);}
        }
        /// <summary>
        /// Destroys every marker; flags do not survive a scene change or leaving sandbox mode.
        /// </summary>
        private void ClearObjectiveFlags()
        {
            foreach(ObjectiveFlag f in flags)if(f.Marker!=null){f.Marker.SetActive(false);Destroy(f.Marker);}
            flags.Clear();flagMessage="Aim at ground and press Alt+G.";
        }
        /// <summary>
        /// In placement, markers show only while both the mode and flags are enabled; Alt+G and
        /// Alt+Backspace act only on the Flags tab with the panel open.
        /// </summary>
        private void UpdateFlagPlacement()
        {
            bool visible=enabledMode.Value&&flagEnabled.Value;
            foreach(ObjectiveFlag f in flags)if(f.Marker!=null&&f.Marker.activeSelf!=visible)f.Marker.SetActive(visible);
            if(!visible||!panel||menuTab!=3||!AltHeld())return;
            if(Input.GetKeyDown(KeyCode.Backspace))ClearObjectiveFlags();
            if(Input.GetKeyDown(KeyCode.G))
            {
                Vector3 m=Input.mousePosition;
                if(PanelRect().Contains(new Vector2(m.x,Screen.height-m.y)))
                {
                    flagMessage="Aim outside the menu.";
                    return;
                }
                AddObjectiveFlag();
            }
        }
        /// <summary>
        /// RaycastAll returns hits unordered, so they are sorted by distance. The nearest hit wins
        /// that is not part of a unit, not on a moving rigidbody and faces up with normal y of at
        /// least 0.45, about 63 degrees from vertical.
        /// </summary>
        private bool TryFlagPlacementGround(Ray ray,out RaycastHit ground)
        {
            ground=default(RaycastHit);
            RaycastHit[] hits=Physics.RaycastAll(ray,10000,~0,QueryTriggerInteraction.Ignore);
            Array.Sort(hits,(a,b)=>a.distance.CompareTo(b.distance));
            foreach(RaycastHit h in hits)
            {
                Collider c=h.collider;
                if(c==null||c.GetComponentInParent<Unit>()!=null)continue;
                if(c.attachedRigidbody!=null&&!c.attachedRigidbody.isKinematic)continue;
                if(h.normal.y<.45f)continue;
                ground=h;
                Logger.LogInfo("[Attrition] Flag ground: "+c.name+" layer="+
                    c.gameObject.layer+" normalY="+h.normal.y.ToString("F2")+" point="+h.point);
                return true;
            }
            flagMessage=hits.Length==0?
                "No terrain under cursor. Aim at ground.":"No suitable ground under cursor. Try a clear area.";
            Logger.LogWarning("[Attrition] Flag placement: "+flagMessage+" hits="+hits.Length+" camera="+ray.origin+" direction="+ray.direction+" | "+string.Join("; ",hits.Take(6).Select(h=>h.collider==null?"null":h.collider.name+" layer="+h.collider.gameObject.layer+" normalY="+h.normal.y.ToString("F2")).ToArray()));
            return false;
        }
        /// <summary>
        /// Up to 26 flags, matching the letters A to Z in their names; a point within 1 unit of an
        /// existing flag is refused.
        /// </summary>
        private void AddObjectiveFlag()
        {
            if(flags.Count>=26){flagMessage="Flag limit reached (26).";return;}
            Camera camera=PlacementCamera();
            if(camera==null){flagMessage="No placement camera found.";Logger.LogWarning("[Attrition] Flag placement: no placement camera.");return;}
            RaycastHit ground;
            if(!TryFlagPlacementGround(camera.ScreenPointToRay(Input.mousePosition),out ground))return;
            if(flags.Any(existing=>(existing.Position-ground.point).sqrMagnitude<1f)){flagMessage="A flag already exists here.";return;}
            ObjectiveFlag f=new ObjectiveFlag{Position=ground.point,Owner=initialFlagOwner,InitialOwner=initialFlagOwner};
            try
            {
                if(flagMaterial==null)
                {
                    // Falls back to a second built-in shader; without either nothing is created.
                    Shader shader=Shader.Find("Sprites/Default");
                    if(shader==null)shader=Shader.Find("Unlit/Color");
                    if(shader==null)throw new InvalidOperationException("No flag shader");
                    flagMaterial=new Material(shader);
                }
                // Letters follow the current count, so clearing flags restarts names at A.
                f.Marker=new GameObject("Attrition Flag "+(char)('A'+flags.Count));
                f.Marker.transform.position=ground.point;
                // A white pole 3 units tall and a cloth near its top, both child cubes of the
                // marker.
                MakeFlagPiece(f,new Vector3(0,1.5f,0),new Vector3(.12f,3,.12f),Color.white);
                f.Cloth=MakeFlagPiece(f,new Vector3(.57f,2.65f,0),new Vector3(1,.62f,.06f),FlagNeutral);
                f.Ring=f.Marker.AddComponent<LineRenderer>();
                // Ring points are local to the marker, so the ring follows it; loop closes the
                // 64-point circle.
                f.Ring.sharedMaterial=flagMaterial;f.Ring.useWorldSpace=false;f.Ring.loop=true;
                f.Ring.positionCount=64;f.Ring.startWidth=f.Ring.endWidth=.08f;
                UpdateRing(f,Clamp(flagRadius.Value,1,50,10));ColorFlag(f);
                flags.Add(f);flagMessage="Added flag "+(char)('A'+flags.Count-1)+".";
            }
            catch(Exception ex){if(f.Marker!=null)Destroy(f.Marker);flagMessage="Flag placement failed.";Logger.LogWarning(ex);}
        }
        /// <summary>
        /// Builds a cube piece under the marker with its collider removed, so flags do not block
        /// physics or the unit raycasts. Colour goes through a property block, so all pieces share
        /// one material.
        /// </summary>
        private Renderer MakeFlagPiece(ObjectiveFlag f,Vector3 local,Vector3 scale,Color color)
        {
            GameObject part=GameObject.CreatePrimitive(PrimitiveType.Cube);
            part.transform.SetParent(f.Marker.transform,false);
            part.transform.localPosition=local;part.transform.localScale=scale;
            Collider collider=part.GetComponent<Collider>();
            if(collider!=null){collider.enabled=false;Destroy(collider);}
            Renderer renderer=part.GetComponent<Renderer>();
            renderer.sharedMaterial=flagMaterial;
            MaterialPropertyBlock block=new MaterialPropertyBlock();block.SetColor("_Color",color);renderer.SetPropertyBlock(block);
            return renderer;
        }
        /// <summary>
        /// Circle of radius rad, 0.12 units above the flag point.
        /// </summary>
        private void UpdateRing(ObjectiveFlag f,float rad)
        {
            if(f.Ring==null)return;
            for(int i=0;i<64;++i)
            {
                float a=i*Mathf.PI*2/64;
                f.Ring.SetPosition(i,new Vector3(Mathf.Cos(a)*rad,.12f,Mathf.Sin(a)*rad));
            }
        }
        /// <summary>
        /// Contested yellow takes priority over the owner's colour.
        /// </summary>
        private void ColorFlag(ObjectiveFlag f)
        {
            Color c=f.Contested?FlagContest:f.Owner==1?FlagRed:f.Owner==2?FlagBlue:FlagNeutral;
            MaterialPropertyBlock block=new MaterialPropertyBlock();block.SetColor("_Color",c);
            if(f.Cloth!=null)f.Cloth.SetPropertyBlock(block);
            if(f.Ring!=null){f.Ring.startColor=c;f.Ring.endColor=c;}
        }
        /// <summary>
        /// Counts living units in a cylinder around each flag. One team alone builds progress,
        /// delta over capture time per tick, so 15 seconds needs 75 ticks of 0.2; a new claimant
        /// restarts at 0, and contested or empty flags keep progress. Quotas, drain and
        /// flag-seeking units follow.
        /// </summary>
        private void TickObjectives()
        {
            if(!roundFlags)return;
            // The first tick after a reset has delta 0, so no progress is made before a real
            // interval passes.
            float now=Time.time,delta=lastFlagTick<0?0:Mathf.Max(0,now-lastFlagTick);lastFlagTick=now;
            if(nextFlagDrain<=0)nextFlagDrain=now+roundDrainInterval;
            Unit[] units=UnityEngine.Object.FindObjectsOfType<Unit>();
            foreach(ObjectiveFlag f in flags)
            {
                int r=0,b=0,old=f.Owner;bool wasContested=f.Contested;
                foreach(Unit u in units)
                {
                    if(!Alive(u)||(u.Team!=Team.Red&&u.Team!=Team.Blue))continue;
                    Vector3 d=(u.data.mainRig!=null?u.data.mainRig.position:u.transform.position)-f.Position;
                    if(float.IsNaN(d.sqrMagnitude)||float.IsInfinity(d.sqrMagnitude)||
                        d.x*d.x+d.z*d.z>roundFlagRadius*roundFlagRadius||Mathf.Abs(d.y)>roundFlagRadius)continue;
                    if(u.Team==Team.Red)++r;else ++b;
                }
                f.Contested=r>0&&b>0;if(f.Contested)f.CombatUntil=now+1.25f;
                // Both present or neither gives 0; relational operators bind before ==.
                int held=r>0==b>0?0:r>0?1:2;
                if(held!=0)
                {
                    if(held==f.Owner){f.Claim=0;f.Progress=0;}
                    else
                    {
                        if(f.Claim!=held){f.Claim=held;f.Progress=0;}
                        f.Progress+=delta/roundFlagCapture;
                        if(f.Progress>=1){f.Owner=held;f.Claim=0;f.Progress=0;}
                    }
                }
                if(old!=f.Owner||wasContested!=f.Contested)ColorFlag(f);
                if(old!=f.Owner)Logger.LogInfo("[Attrition] Flag "+(char)('A'+flags.IndexOf(f))+" captured by "+f.Owner);
            }
            redOwned=flags.Count(f=>f.Owner==1);blueOwned=flags.Count(f=>f.Owner==2);
            RefreshQuota(Team.Red,redOwned,blueOwned,redQuota);RefreshQuota(Team.Blue,blueOwned,redOwned,blueQuota);
            if(roundDrain&&now>=nextFlagDrain)
            {
                // Each interval the trailing team loses one ticket per flag of difference, never
                // below 0; tickets already reserved for respawns are not touched.
                nextFlagDrain=now+roundDrainInterval;int surplus=redOwned-blueOwned;
                if(surplus>0)blue.Tickets=Mathf.Max(0,blue.Tickets-surplus);
                else if(surplus<0)red.Tickets=Mathf.Max(0,red.Tickets+surplus);
            }
            bool report=now>=nextFlagReport;
            if(report){nextFlagReport=now+5;Logger.LogInfo("[Attrition] Flags R="+redOwned+" B="+blueOwned+" availability R="+redQuota.Percent+"% B="+blueQuota.Percent+"% held R="+HeldCount(Team.Red)+" B="+HeldCount(Team.Blue));}
            // An exception from FlagRunnerManager goes to its own DisableAfterError rather than
            // Fail, so the round keeps running.
            if(roundRunnerPercent>0)
            {
                try{FlagRunnerManager.Tick(units,report);}catch(Exception ex){FlagRunnerManager.DisableAfterError(ex);}
            }
        }
        /// <summary>
        /// The respawn share is max(owned/enemy, minimum%) when trailing with suppression, else 1.
        /// Owning 1 of 2 gives 100/200, 50%; owning 0 with a 20% minimum against 3 gives 60/300. An
        /// unchanged ratio, compared by cross-multiplication, returns early.
        /// </summary>
        private void RefreshQuota(Team team,int owned,int enemy,FlagQuota quota)
        {
            int num=1,den=1;
            if(roundSuppression&&owned<enemy){num=Math.Max(owned*100,roundMin*enemy);den=enemy*100;}
            if(num*quota.Denominator==quota.Numerator*den)return;
            bool rising=num*quota.Denominator>quota.Numerator*den;
            quota.Numerator=num;quota.Denominator=den;quota.Credit=0;
            Slot[] queued=slots.Where(s=>s.Team==team&&s.State==SlotState.Queued).OrderBy(s=>s.Due).ThenBy(s=>s.Number).ToArray();
            // When the share falls, Credit restarts and queued slots are admitted in due order: at
            // 1/2 with four queued, the 2nd and 4th are released and the others held.
            if(rising)
            {
                // With four queued, one already free and a 1/2 share, target is max(1, 2), so free
                // slots come first, then the earliest held ones, up to 2.
                int target=Math.Max(queued.Count(s=>!s.FlagHeld),queued.Length*num/den);
                Slot[] allowed=queued.OrderBy(s=>s.FlagHeld).ToArray();
                for(int i=0;i<allowed.Length;++i)SetFlagHeld(allowed[i],i>=target);
                // The remainder is carried so later admissions continue the same ratio.
                quota.Credit=queued.Length*num%den;
            }
            else foreach(Slot s in queued)SetFlagHeld(s,!quota.Admit());
        }
        private void SetFlagHeld(Slot s,bool held)
        {
            // A held wave slot released after its due time is pushed to the next wave boundary:
            // start 0, wave 15, now 37 gives 45.
            if(s.FlagHeld&&!held&&roundWaves&&s.Due<Time.time)
                s.Due=startTime+Mathf.Ceil((Time.time-startTime)/roundWave)*roundWave;
            s.FlagHeld=held;
        }
        private void AssignNewReinforcement(Slot s)
        {
            // Without suppression nothing is held; at a 1/1 share Admit always passes.
            s.FlagHeld=roundSuppression&&!(s.Team==Team.Red?redQuota:blueQuota).Admit();
        }
        private int HeldCount(Team team)
        {
            return slots.Count(s=>s.Team==team&&s.State==SlotState.Queued&&s.FlagHeld);
        }
        /// <summary>
        /// Integer row with -, slider and + between min and max, labelled as a percentage.
        /// </summary>
        private void FlagIntRow(float y,string label,ConfigEntry<int> entry,
            int min,int max)
        {
            GUI.Label(R(12,y,144,22),label,menuLabel);
            GUI.Label(R(155,y,51,22),entry.Value+"%",statValue);
            int value=Mathf.Clamp(entry.Value,min,max);
            if(Btn(211,y,25,"-"))entry.Value=Mathf.Max(min,value-1);
            value=Mathf.Clamp(entry.Value,min,max);
            int newValue=Mathf.RoundToInt(
                GUI.HorizontalSlider(R(242,y+6,132,16),value,min,max));
            if(newValue!=value)entry.Value=newValue;
            if(Btn(382,y,26,"+"))entry.Value=Mathf.Min(max,entry.Value+1);
        }
        private void DrawFlagsTab()
        {
            flagEnabled.Value=GUI.Toggle(R(12,76,396,22),flagEnabled.Value,"Enable flag objectives",menuToggle);
            bool old=GUI.enabled;GUI.enabled=old&&flagEnabled.Value;
            string[] owners={"Neutral","Red","Blue"};
            // Buttons 0, 1 and 2 set neutral, red or blue as the owner of new flags.
            for(int i=0;i<3;++i)if(Btn(12+i*133,102,130,owners[i],initialFlagOwner==i))initialFlagOwner=i;
            GUI.Label(R(12,130,290,20),"Alt+G: place flag | Count: "+flags.Count,menuHelp);
            if(Btn(307,128,101,"Clear flags"))ClearObjectiveFlags();
            float priorRadius=flagRadius.Value;
            DelayControl(154,"Capture radius",flagRadius,50,true,"");
            // Changing the radius redraws rings at once so placement shows the current value.
            if(priorRadius!=flagRadius.Value)foreach(ObjectiveFlag f in flags)UpdateRing(f,flagRadius.Value);
            DelayControl(181,"Capture time",flagCapture,120,true,"s");
            flagSuppression.Value=GUI.Toggle(R(12,208,396,22),flagSuppression.Value,
                "Limit respawns when losing flags",menuToggle);
            GUI.Label(R(12,232,396,20),"Example: 2 flags vs 1 = 50% before the minimum.",menuHelp);
            bool previous=GUI.enabled;GUI.enabled=previous&&flagSuppression.Value;
            FlagIntRow(255,"Minimum respawns",flagMinimum,0,100);
            int minimum=Mathf.Clamp(flagMinimum.Value,0,100);
            string zeroState=!flagSuppression.Value?"Off: flags do not limit respawns.":
                minimum==100?"100%: flags cannot block respawns.":
                minimum==0?"0%: no flags can mean no respawns.":
                "At least "+minimum+"% can respawn, even with no flags.";
            GUI.Label(R(12,279,396,22),zeroState,menuHelp);
            GUI.enabled=previous;
            flagDrain.Value=GUI.Toggle(R(12,306,396,22),flagDrain.Value,"Drain enemy tickets (1 per extra flag)",menuToggle);
            DelayControl(331,"Drain interval",flagDrainInterval,60,flagDrain.Value);
            FlagIntRow(358,"Flag-seeking units",flagRunnerPercent,0,100);
            GUI.Label(R(12,386,396,34),flagMessage+" | Alt+Backspace: clear",menuHelp);
            GUI.enabled=old;
        }
        private void DrawFlagHud(float y)
        {
            GUI.Label(R(12,y,396,18),"Flags R:"+redOwned+" B:"+blueOwned+"  |  Respawns R:"+redQuota.Percent+"% B:"+blueQuota.Percent+"%",menuLabel);
            GUI.Label(R(12,y+18,396,18),"Held replacements R:"+HeldCount(Team.Red)+" B:"+HeldCount(Team.Blue),menuHelp);
            GUI.Label(R(12,y+36,396,18),roundRunnerPercent==0?"Flag AI off":FlagRunnerManager.Status,menuHelp);
        }
        /// <summary>
        /// Original placement of one preplaced unit, the unit tracking it now, and its respawn
        /// state.
        /// </summary>
        private sealed class Slot
        {
            public UnitBlueprint Blueprint;
            public Unit Current;
            public Team Team;
            public Vector3 Position;
            public Quaternion Rotation;
            /// <summary>
            /// Number is 1-based in layout order; Reserved holds tickets taken but not yet spent.
            /// </summary>
            public int Number, Cost, Reserved;
            public float Delay, Due;
            public SlotState State;
            public bool FlagHeld;
        }
        /// <summary>
        /// Ticket pool and counters for one team; Starting is kept for the bar ratio.
        /// </summary>
        private sealed class Side
        {
            public int Starting, Tickets, Losses, Replacements, Failed;
            public Side(int tickets)
            {
                Starting = Tickets = tickets;
            }
        }
        /// <summary>
        /// Blueprint, team and pose of one layout entry, used to match cost picks.
        /// </summary>
        private sealed class Placement
        {
            public UnitBlueprint Blueprint;
            public Team Team;
            public Vector3 Position;
            public Quaternion Rotation;
        }
        /// <summary>
        /// Bound is the unit currently charged, or null while unmatched; Original is the placement
        /// used to find it again.
        /// </summary>
        private sealed class CostPick
        {
            public Unit Bound;
            public Placement Original;
            public int Cost;
        }
        /// <summary>
        /// Active to Queued on death, Queued to Activating or Active on spawn, Activating to Active
        /// or Retired; Retired when tickets run out or a spawn fails.
        /// </summary>
        private enum SlotState
        {
            Active,
            Queued,
            Activating,
            Retired
        }
    }
}
