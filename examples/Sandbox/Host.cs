/*
 * Runs the mod headlessly from a script. The constructor moves into a new temporary folder and
 * resets the Engine. It then attaches a GameObject for each BepInPlugin type in Attrition.dll, so
 * the plugins start, and builds a scene with ground, a top-down camera, an event system and a
 * placement brush. Run drops # comments and blank lines, echoes each command and passes it to
 * Execute, which changes input, game state or scene objects and advances time only through Frame,
 * one fixed 0.02 s step per call. The printing commands read the scene back: units, drawn GUI
 * controls, flag rings, Harmony patch owners and saved config files.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.GameMode;
using Landfall.TABS.GameState;
using Landfall.TABS.UnitPlacement;
using Landfall.TABS.WinConditions;
using Landfall.TABS.Workshop;
using TFBGames;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Sandbox
{
    /// <summary>
    /// Does the mod loader's part (starts each plugin in Attrition.dll) and the player's part (runs
    /// commands, one a line) in a fresh game folder and a sandbox scene.
    /// </summary>
    public sealed class Host
    {
        /// <summary>
        /// Simulated seconds per Frame call; wait divides by it, so wait 1 runs 50 frames.
        /// </summary>
        private const float FrameSeconds = 0.02f;
        /// <summary>
        /// Keyed case-insensitively, so "Knight" and "knight" share one blueprint.
        /// </summary>
        private readonly Dictionary<string, UnitBlueprint> blueprints = new Dictionary<string, UnitBlueprint>(StringComparer.OrdinalIgnoreCase);
        private Camera camera;
        private UnitPlacementBrush brush;

        public GameStateManager State { get; private set; }
        public SandboxGameMode Mode { get; private set; }

        public Host()
        {
            // Each host works in its own newly created temp folder, so relative paths such as
            // BepInEx/config, read by the config command, resolve inside it.
            Directory.SetCurrentDirectory(Directory.CreateTempSubdirectory("attrition-sandbox-").FullName);
            Engine.Reset();
            Assembly mod = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "Attrition.dll"));
            // Only types carrying BepInPlugin are started, each on its own GameObject marked
            // DontDestroyOnLoad so that the scene command leaves the plugins alive.
            foreach (Type type in mod.GetTypes().Where(t => t.GetCustomAttribute<BepInPlugin>() != null))
            {
                var loader = new GameObject(type.Name);
                UnityEngine.Object.DontDestroyOnLoad(loader);
                loader.AddComponent(type);
            }
            BuildScene();
        }

        private void BuildScene()
        {
            // State and Mode are reassigned on every call, so after the scene command they refer
            // to the newly built manager and game mode.
            ServiceLocator.RegisterService(State = new GameStateManager());
            ServiceLocator.RegisterService(new RuntimeReferenceService());
            var game = new GameObject("Sandbox");
            Mode = game.AddComponent<SandboxGameMode>();
            game.AddComponent<WinConditionChecker>();
            ServiceLocator.RegisterService(new GameModeService { CurrentGameMode = Mode });
            // A 120 by 120 slab whose centre is at y -0.5 and height is 1, so its top face lies at
            // y 0, the height Aim projects onto.
            GameObject ground = GameObject.CreatePrimitive(PrimitiveType.Cube);
            ground.name = "Ground";
            ground.transform.position = new Vector3(0f, -0.5f, 0f);
            ground.transform.localScale = new Vector3(120f, 1f, 120f);
            // 100 units up and pitched 90 degrees to look straight down, so world x and z map onto
            // the screen for Aim.
            var view = new GameObject("Main Camera") { tag = "MainCamera" };
            view.transform.position = new Vector3(0f, 100f, 0f);
            view.transform.rotation = Quaternion.Euler(90f, 0f, 0f);
            camera = view.AddComponent<Camera>();
            new GameObject("EventSystem", typeof(EventSystem));
            brush = new GameObject("Placement Brush").AddComponent<UnitPlacementBrush>();
        }

        public void Run(IEnumerable<string> lines)
        {
            foreach (string raw in lines)
            {
                int comment = raw.IndexOf('#');
                string line = (comment >= 0 ? raw.Substring(0, comment) : raw).Trim();
                if (line.Length == 0) continue;
                Console.WriteLine("> " + line);
                try { Execute(line); }
                catch (Exception e) when (e is ArgumentException || e is FormatException || e is InvalidOperationException || e is IndexOutOfRangeException)
                {
                    Console.WriteLine("error: " + e.Message);
                }
            }
        }

        public void Run(string script) => Run(script.Split('\n'));

        private void Execute(string line)
        {
            string[] word = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            string rest = line.Substring(word[0].Length).Trim();
            switch (word[0])
            {
                case "wall":
                    GameObject wall = GameObject.CreatePrimitive(PrimitiveType.Cube);
                    wall.name = "Wall";
                    // wall x z width height depth: the centre is raised by half the height so the
                    // base sits on y 0; wall 0 5 10 4 1 gives a 10 by 4 by 1 box centred at (0, 2,
                    // 5).
                    wall.transform.position = new Vector3(Number(word[1]), Number(word[4]) / 2f, Number(word[2]));
                    wall.transform.localScale = new Vector3(Number(word[3]), Number(word[4]), Number(word[5]));
                    break;
                case "unit":
                    // unit team type x z sets the brush's team and blueprint, points at the world
                    // spot and clicks, leaving the placing to the brush.
                    brush.Team = TeamOf(word[1]);
                    brush.Blueprint = Blueprint(word[2]);
                    Aim(Number(word[3]), Number(word[4]));
                    Click();
                    break;
                case "placement": State.GameState = GameState.PlacementState; break;
                case "battle": State.GameState = GameState.BattleState; break;
                case "scene":
                    Engine.LoadScene();
                    // BuildScene runs again after the load so the new scene gets ground, camera,
                    // brush and freshly registered services.
                    BuildScene();
                    break;
                // hold and release change the key state without a frame, so the key stays down
                // across later commands until release.
                case "hold": Input.SetKey(Key(word[1]), true); break;
                case "release": Input.SetKey(Key(word[1]), false); break;
                case "press":
                    // The key is down for one frame and up for the next, so both the pressed and
                    // released states are each seen in a frame.
                    Input.SetKey(Key(word[1]), true);
                    Frame();
                    Input.SetKey(Key(word[1]), false);
                    Frame();
                    break;
                case "mouse": Point(Number(word[1]), Number(word[2])); break;
                case "aim": Aim(Number(word[1]), Number(word[2])); break;
                case "click":
                    // click x y clicks at screen pixels when both words are numbers; otherwise the
                    // rest of the line is a control's text, clicked at its centre; with no
                    // argument the click lands where the mouse already is.
                    if (word.Length == 3 && float.TryParse(word[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float x))
                        Point(x, Number(word[2]));
                    else if (rest.Length > 0)
                    {
                        // Only the first enabled control from the last Repaint with exactly that
                        // text is used; a disabled match counts as absent.
                        DrawnControl control = GUI.Drawn.FirstOrDefault(c => c.Text == rest && c.Enabled) ??
                            throw new ArgumentException("no enabled control shows \"" + rest + "\"");
                        // Drawn rects have their origin at the top left while Input.mousePosition
                        // starts at the bottom left, so y is flipped: a centre at 100 on a screen
                        // 1080 high becomes 980.
                        Point(control.Rect.center.x, Screen.height - control.Rect.center.y);
                    }
                    Click();
                    break;
                case "drag":
                    Point(Number(word[1]), Number(word[2]));
                    // drag x1 y1 x2 y2 presses at the start, moves in 5 equal one-frame steps,
                    // then releases; 0 0 to 100 50 passes 20 10, 40 20, 60 30, 80 40 and 100 50.
                    Input.SetMouseButton(0, true);
                    Frame();
                    for (int step = 1; step <= 5; step++)
                        Point(Mathf.Lerp(Number(word[1]), Number(word[3]), step / 5f), Mathf.Lerp(Number(word[2]), Number(word[4]), step / 5f));
                    Input.SetMouseButton(0, false);
                    Frame();
                    break;
                case "type":
                    // The rest of the line, inner spaces kept, is typed in a single frame.
                    Input.TypeText(rest);
                    Frame();
                    break;
                case "backspace":
                    // backspace n taps Backspace n times at two frames a tap; n is truncated, so
                    // 2.9 gives 2.
                    for (int i = 0; i < (int)Number(word[1]); i++)
                    {
                        Input.SetKey(KeyCode.Backspace, true);
                        Frame();
                        Input.SetKey(KeyCode.Backspace, false);
                        Frame();
                    }
                    break;
                case "kill":
                    // kill team index|all: the index counts from 1 among that team's living units
                    // in instance-id order, so repeating kill red 1 takes the next one each time;
                    // 0 or too large an index throws IndexOutOfRangeException, which Run reports.
                    Unit[] living = Units().Where(u => u.Team == TeamOf(word[1]) && !u.data.Dead).ToArray();
                    foreach (Unit unit in word[2] == "all" ? living : new[] { living[(int)Number(word[2]) - 1] })
                    {
                        unit.data.Dead = true;
                        Console.WriteLine("killed " + Describe(unit));
                    }
                    break;
                case "wait":
                    // The frame count is rounded to the nearest whole number, so wait 0.5 runs 25
                    // frames and a negative time runs none.
                    for (int i = Mathf.RoundToInt(Number(word[1]) / FrameSeconds); i > 0; i--) Frame();
                    break;
                case "gui":
                    foreach (DrawnControl control in GUI.Drawn) Console.WriteLine(control);
                    break;
                case "units":
                    foreach (Unit unit in Units()) Console.WriteLine(Describe(unit));
                    break;
                case "flags":
                    // For each ring it prints the _Color of every child MeshRenderer's property
                    // block, the ring's start colour and the length of the x,z part of its first
                    // point to one decimal.
                    foreach (LineRenderer ring in UnityEngine.Object.FindObjectsOfType<LineRenderer>().Where(r => r.name.StartsWith("Attrition Flag")))
                    {
                        // One block is reused; GetPropertyBlock refills it for each piece before
                        // that piece's colour is read.
                        var block = new MaterialPropertyBlock();
                        string pieces = string.Join(" ", ring.GetComponentsInChildren<MeshRenderer>().Select(piece =>
                        {
                            piece.GetPropertyBlock(block);
                            return block.GetColor("_Color").ToString();
                        }));
                        Console.WriteLine(ring.name + " at " + ring.transform.position + " pieces " + pieces + " ring " + ring.startColor +
                            " radius " + new Vector2(ring.GetPosition(0).x, ring.GetPosition(0).z).magnitude.ToString("F1", CultureInfo.InvariantCulture));
                    }
                    break;
                case "domination":
                    // With more words, a new Plugin whose flags are those words becomes the
                    // instance; with none, instance is cleared to null.
                    SkyfallDomination.Plugin.instance = word.Length > 1 ? new SkyfallDomination.Plugin { flags = word.Skip(1).ToList() } : null;
                    break;
                case "quit": Engine.Reset(); break;
                case "patches":
                    foreach (MethodBase method in Harmony.GetAllPatchedMethods())
                    {
                        // Methods whose patches no longer have any owner are skipped.
                        var owners = Harmony.GetPatchInfo(method).Owners;
                        if (owners.Count > 0) Console.WriteLine(method.DeclaringType.FullName + "." + method.Name + ": " + string.Join(", ", owners));
                    }
                    break;
                case "config":
                    // Reads every .cfg under BepInEx/config relative to the temp working folder
                    // set in the constructor.
                    foreach (string file in Directory.GetFiles(Path.Combine("BepInEx", "config"), "*.cfg")) Console.Write(File.ReadAllText(file));
                    break;
                default:
                    throw new ArgumentException("unknown command " + word[0]);
            }
        }

        private static void Frame() => Engine.RunFrame(FrameSeconds);

        /// <summary>
        /// Invariant culture, so 1.5 parses the same on every locale; bad text throws
        /// FormatException, which Run reports.
        /// </summary>
        private static float Number(string text) => float.Parse(text, CultureInfo.InvariantCulture);

        /// <summary>
        /// The comparison is exact, so "Red" is rejected like any other word.
        /// </summary>
        private static Team TeamOf(string name) =>
            name == "red" ? Team.Red : name == "blue" ? Team.Blue : throw new ArgumentException("team is red or blue, not " + name);

        /// <summary>
        /// Case-insensitive, so space and Space both give KeyCode.Space; an unknown name throws
        /// ArgumentException, which Run reports.
        /// </summary>
        private static KeyCode Key(string name) => Enum.Parse<KeyCode>(name, true);

        private UnitBlueprint Blueprint(string type)
        {
            // A cached blueprint is reused only while its UnitBase object still exists; otherwise
            // a new inactive GameObject named after the type, kept across scene loads, becomes the
            // base and replaces the cache entry.
            if (blueprints.TryGetValue(type, out UnitBlueprint known) && known.UnitBase) return known;
            var unitBase = new GameObject(type);
            unitBase.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(unitBase);
            return blueprints[type] = new UnitBlueprint { Entity = new Entity { Name = type }, UnitBase = unitBase };
        }

        /// <summary>
        /// Sorted by instance id so units listings and kill indices keep the same order from call
        /// to call.
        /// </summary>
        private static Unit[] Units() => UnityEngine.Object.FindObjectsOfType<Unit>().OrderBy(u => u.GetInstanceID()).ToArray();

        private static string Describe(Unit unit) => unit.Team.ToString().ToLowerInvariant() + " " + unit.unitBlueprint.Entity.Name + " " +
            unit.data.mainRig.position + (unit.data.Dead ? " dead" : " alive");

        /// <summary>
        /// Every pointer move costs one frame, so the moved pointer is seen before any button
        /// change that follows.
        /// </summary>
        private static void Point(float x, float y)
        {
            Input.mousePosition = new Vector3(x, y, 0f);
            Frame();
        }

        private void Aim(float x, float z)
        {
            // Projects the ground point (x, 0, z) through the camera to screen pixels; the depth
            // part is dropped.
            Vector3 screen = camera.WorldToScreenPoint(new Vector3(x, 0f, z));
            Point(screen.x, screen.y);
        }

        private static void Click()
        {
            // Down for one frame, then up for one frame, so the GUI sees a MouseDown and, a frame
            // later, a MouseUp.
            Input.SetMouseButton(0, true);
            Frame();
            Input.SetMouseButton(0, false);
            Frame();
        }
    }
}
