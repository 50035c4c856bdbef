/*
 * Steers a share of each team's walking units toward a flag by hooking the game's native movement.
 * On its first call, FlagRunnerManager.Tick installs an IL hook that routes each stride force read
 * in MovementHandler.Move through Adjust. It then adds Harmony patches that replace the rotation
 * targets, look direction and movement speed. Later ticks attach a FlagRunnerAgent to each newly
 * found walker and pick runners per team. FlagStride's walkers map, filled by Register, links
 * units to agents for every hook. Install must run before InstallFlagHooks, and any failure tears
 * both layers down.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using MonoMod.Cil;
using MonoMod.RuntimeDetour;
using UnityEngine;
using Landfall.TABS;
using Landfall.TABS.AI;

namespace Attrition
{
    /// <summary>
    /// Native movement adapter. Emitted after each stride force read in
    /// MovementHandler.Move, this passes the force and the unit's data through
    /// the assigned flag runner's steering before the native code applies it.
    /// </summary>
    internal static class FlagStride
    {
        /// <summary>
        /// The IL hook on MovementHandler.Move. It is non-null only after Install succeeds, and
        /// Ready and InstallFlagHooks depend on that.
        /// </summary>
        private static ILHook hook;
        /// <summary>
        /// Holds every Harmony patch made by InstallFlagHooks, so UnpatchSelf removes them
        /// together.
        /// </summary>
        private static Harmony flagHooks;
        internal static bool Ready => hook != null;
        /// <summary>
        /// Looked up by Adjust and ActiveWalker on every hooked call. Entries leave only through
        /// Remove or Dispose.
        /// </summary>
        private static readonly Dictionary<Unit, FlagRunnerAgent> walkers =
            new Dictionary<Unit, FlagRunnerAgent>();

        /// <summary>
        /// The indexer overwrites, so registering the same unit twice keeps the later agent.
        /// </summary>
        internal static void Register(Unit unit, FlagRunnerAgent agent) { walkers[unit] = agent; }
        /// <summary>
        /// The null check matters because Dictionary.Remove throws on a null key.
        /// </summary>
        internal static void Remove(Unit unit) { if (unit != null) walkers.Remove(unit); }

        internal static void Install()
        {
            try
            {
                // Searching instance members of any access finds Move whether it is public or not.
                // An overload would make GetMethod throw, and the catch below handles that.
                var move = typeof(MovementHandler).GetMethod("Move",
                    System.Reflection.BindingFlags.Instance |
                    System.Reflection.BindingFlags.Public |
                    System.Reflection.BindingFlags.NonPublic);
                var data = typeof(MovementHandler).GetField("data",
                    System.Reflection.BindingFlags.Instance |
                    System.Reflection.BindingFlags.Public |
                    System.Reflection.BindingFlags.NonPublic);
                // A missing member aborts the install before anything is hooked.
                if (move == null || data == null) throw new MissingMemberException("MovementHandler.Move/data");
                // The manipulator rewrites Move's IL while the hook is built, so anything it
                // throws lands in the catch below.
                hook = new ILHook(move, il =>
                {
                    var c = new ILCursor(il);
                    int hooks = 0;
                    // The match leaves the cursor just after ldarg.0; ldfld force, with the force
                    // vector on the stack. The emitted loads read data, not force, so they never
                    // match again.
                    while (c.TryGotoNext(MoveType.After,
                        i => i.MatchLdarg(0),
                        i => i.MatchLdfld<MovementHandler>("force")))
                    {
                        // The matched ldarg.0 and ldfld opcodes are emitted again with the data
                        // field, pushing this.data. Adjust then takes (force, data) and leaves its
                        // result where force was.
                        var load = c.Prev;
                        c.Emit(load.Previous.OpCode);
                        c.Emit(load.OpCode, data);
                        c.EmitDelegate<Func<Vector3, DataHandler, Vector3>>(Adjust);
                        hooks++;
                    }
                    // Require exactly the native pair before replacing either.
                    if (hooks != 2) throw new InvalidOperationException("Unsupported native stride force layout");
                });
                UnityEngine.Debug.Log(
                    "[Attrition Flag AI] Flag stride installed on both native Move force reads.");
            }
            catch (Exception e)
            {
                // Dispose also clears walkers and any Harmony patches, so a failed install leaves
                // nothing half applied.
                Dispose();
                UnityEngine.Debug.LogError("[Attrition Flag AI] Flag stride unavailable: " + e);
            }
        }

        // Replace both body/ground travel targets with the flag travel heading
        // for active flag runners.
        private static IEnumerable<CodeInstruction> PatchRotationTargets(
            IEnumerable<CodeInstruction> instructions)
        {
            // The instructions are copied into a list because instructions are inserted while
            // scanning.
            var code = new List<CodeInstruction>(instructions);
            var dataField = AccessTools.Field(typeof(RotationHandler), "data");
            var forward = AccessTools.PropertyGetter(typeof(Transform), "forward");
            var forwardField = AccessTools.Field(typeof(DataHandler), "characterForwardObject");
            var groundField = AccessTools.Field(typeof(DataHandler), "groundedMovementDirectionObject");
            bool sawForward = false;
            bool sawGround = false;

            // Scanning starts at 1 because each candidate is checked against the instruction
            // before it.
            for (int i = 1; i < code.Count; i++)
            {
                if (!Equals(code[i].operand, forward)) continue;
                // The field loaded just before the Transform.forward call tells which DataHandler
                // transform is being read.
                bool isForward = Equals(code[i - 1].operand, forwardField);
                bool isGround = Equals(code[i - 1].operand, groundField);
                if (!isForward && !isGround) continue;
                // A second read of the same target throws, so this only accepts a layout with
                // exactly one read of each.
                if ((isForward && sawForward) || (isGround && sawGround))
                    throw new InvalidOperationException("Ambiguous native rotation target");
                sawForward |= isForward;
                sawGround |= isGround;
                // Inserted after get_forward: the Vector3 is on the stack, this.data is pushed,
                // and FlagRotationTarget replaces the vector. The inserted operands are not the
                // forward getter, so the loop steps over them.
                code.InsertRange(i + 1, new[]
                {
                    new CodeInstruction(System.Reflection.Emit.OpCodes.Ldarg_0),
                    new CodeInstruction(System.Reflection.Emit.OpCodes.Ldfld, dataField),
                    new CodeInstruction(System.Reflection.Emit.OpCodes.Call,
                        AccessTools.Method(typeof(FlagStride), nameof(FlagRotationTarget)))
                });
            }
            // Throwing here makes the Harmony patch fail, and InstallFlagHooks then unpatches.
            if (!sawForward || !sawGround || dataField == null)
                throw new MissingMethodException("Unsupported native rotation targets");
            return code;
        }

        /// <summary>
        /// Stricter than Adjust: the agent must also own flag movement and be allowed to own input.
        /// </summary>
        private static bool ActiveWalker(Unit unit, out FlagRunnerAgent agent)
        {
            agent = null;
            return FlagRunnerManager.Active && unit != null &&
                walkers.TryGetValue(unit, out agent) &&
                agent != null && agent.isActiveAndEnabled &&
                agent.OwnsFlagMovement && agent.CanOwnFlagInput();
        }

        private static Vector3 FlagRotationTarget(Vector3 native, DataHandler data)
        {
            FlagRunnerAgent agent;
            if (data == null || !ActiveWalker(data.unit, out agent) ||
                !agent.TravelHeading(out Vector3 dir)) return native;
            // A dot below -0.99 means the heading is nearly opposite the body, more than about 172
            // degrees. Example: body facing +z and heading -z gives -1, so the heading is turned
            // 12 degrees about up to give the turn a side.
            if (Vector3.Dot(agent.BodyForward(), dir) < -0.99f)
                return Quaternion.AngleAxis(12f, Vector3.up) * dir;
            return dir;
        }

        // Prefixes on the unit API's look and speed requests, applied only to
        // active flag runners.
        private static void FlagLook(Unit ___m_unit, ref Vector3 __0)
        {
            // Harmony fills ___m_unit from the instance field m_unit and passes the first argument
            // by reference as __0. Assigning __0 changes what the original method receives.
            FlagRunnerAgent agent;
            // Look requests with squared length at or below 0.0001 are left as they are, so a
            // near-zero request is never turned into a flag heading.
            if (__0.sqrMagnitude > 0.0001f &&
                ActiveWalker(___m_unit, out agent) && agent.TravelHeading(out Vector3 dir)) __0 = dir;
        }
        private static void FlagSpeed(Unit ___m_unit, ref float __0)
        {
            FlagRunnerAgent agent;
            // Any requested speed is replaced by the agent's throttle while the unit is an active
            // walker.
            if (ActiveWalker(___m_unit, out agent)) __0 = agent.FlagThrottle();
        }
        /// <summary>
        /// Set only after all three patches apply. It gates FlagRunnerManager.Active.
        /// </summary>
        internal static bool ObjectiveHooksReady { get; private set; }

        internal static void InstallFlagHooks()
        {
            flagHooks = new Harmony("attrition.tabs.flagwalk");
            try
            {
                // InstallFlagHooks requires Install to have succeeded first, which is the order
                // Tick uses.
                if (!Ready) throw new InvalidOperationException("Native stride adapter unavailable");
                var api = typeof(Landfall.TABS.AI.UnitAPI);
                flagHooks.Patch(AccessTools.Method(typeof(RotationHandler), "BatchedFixedUpdate"),
                    transpiler: new HarmonyMethod(typeof(FlagStride), nameof(PatchRotationTargets)));
                // The overload is chosen by its parameter types, (Vector3, bool).
                flagHooks.Patch(AccessTools.Method(api, "SetLookDirection",
                        new[] { typeof(Vector3), typeof(bool) }),
                    prefix: new HarmonyMethod(typeof(FlagStride), nameof(FlagLook)));
                flagHooks.Patch(AccessTools.Method(api, "SetMovementSpeed",
                        new[] { typeof(float), typeof(bool) }),
                    prefix: new HarmonyMethod(typeof(FlagStride), nameof(FlagSpeed)));
                ObjectiveHooksReady = true;
            }
            catch (Exception error)
            {
                // Removes any patches applied before the failure. ObjectiveHooksReady stays false.
                flagHooks.UnpatchSelf();
                UnityEngine.Debug.LogError("[Attrition Flag AI] Flag walk hooks unavailable: " + error);
            }
        }

        internal static void Dispose()
        {
            // Clearing this first makes Active false, so the hooks pass native values through
            // before they are removed.
            ObjectiveHooksReady = false;
            if (flagHooks != null) { flagHooks.UnpatchSelf(); flagHooks = null; }
            if (hook != null) { hook.Dispose(); hook = null; }
            walkers.Clear();
        }

        private static Vector3 Adjust(Vector3 force, DataHandler data)
        {
            FlagRunnerAgent agent;
            // Unlike ActiveWalker, this only needs a registered, enabled agent. SteerNativeStride
            // decides the rest.
            if (!FlagRunnerManager.Active || data == null || data.unit == null ||
                !walkers.TryGetValue(data.unit, out agent) || agent == null ||
                !agent.isActiveAndEnabled)
                return force;
            return agent.SteerNativeStride(force, data);
        }
    }

    internal static class FlagRunnerManager
    {
        internal static bool Diagnostics = true;
        /// <summary>
        /// Agents holds every attached agent. The two team lists are scratch space rebuilt on each
        /// role refresh.
        /// </summary>
        private static readonly List<FlagRunnerAgent> Agents = new List<FlagRunnerAgent>();
        private static readonly List<FlagRunnerAgent> redWalkers = new List<FlagRunnerAgent>();
        private static readonly List<FlagRunnerAgent> blueWalkers = new List<FlagRunnerAgent>();
        /// <summary>
        /// Makes Tick attempt installation once. Only Shutdown clears it.
        /// </summary>
        private static bool standaloneAttempted;
        /// <summary>
        /// Deadlines in Time.time, where zero means due at once.
        /// </summary>
        private static float nextScan, nextRoles, nextPlanSlot;

        internal static bool Active => FlagStride.ObjectiveHooksReady && Plugin.FlagRoundActive;
        internal static string Status
        {
            get
            {
                // Tells "never attempted" apart from "attempted and failed".
                if (!FlagStride.ObjectiveHooksReady) return standaloneAttempted
                    ? "Flag AI unavailable (see log)" : "Built-in flag AI: waiting for battle";
                return "Built-in flag AI ready";
            }
        }
        internal static string Counts
        {
            get
            {
                int red = 0, blue = 0, moving = 0;
                foreach (var a in Agents)
                {
                    // Only live runners are counted. Moving counts runners driving toward the flag
                    // on either team.
                    if (a == null || !a.Alive || !a.Runner) continue;
                    if (a.Owner.Team == Team.Red) red++;
                    else if (a.Owner.Team == Team.Blue) blue++;
                    if (a.DrivingTowardFlag) moving++;
                }
                return "Flag runners R:" + red + " B:" + blue + " | Moving: " + moving;
            }
        }

        internal static void Tick(Unit[] units, bool report)
        {
            if (!standaloneAttempted)
            {
                standaloneAttempted = true;
                FlagStride.Install();
                FlagStride.InstallFlagHooks();
                // If the patches failed, this also drops the IL hook.
                if (!FlagStride.ObjectiveHooksReady) FlagStride.Dispose();
                else UnityEngine.Debug.Log("[Attrition Flag AI] Standalone flag movement hooks ready.");
            }
            if (!Active) return;
            // Unit discovery is intentionally sparse; roles are refreshed right
            // after each scan.
            if (Time.time >= nextScan)
            {
                nextScan = Time.time + WalkPathSettings.DetectEverySeconds;
                // Iterating backward keeps indices valid while removing entries.
                for (int i = Agents.Count - 1; i >= 0; i--)
                {
                    var a = Agents[i];
                    if (a == null || !a.Alive)
                    {
                        Agents.RemoveAt(i);
                        // An agent that compares equal to null is only dropped from the list.
                        if (a != null) { FlagStride.Remove(a.Owner); UnityEngine.Object.Destroy(a); }
                    }
                }
                foreach (var u in units)
                {
                    // Units that already carry an agent are skipped, so repeated scans never
                    // attach a second one.
                    if (u == null || !u.gameObject.activeInHierarchy ||
                        u.data == null || u.data.Dead ||
                        u.GetComponent<FlagRunnerAgent>() != null) continue;
                    if (!LooksLikeWalker(u)) continue;
                    var a = u.gameObject.AddComponent<FlagRunnerAgent>();
                    a.Initialize(u);
                    Agents.Add(a);
                }
                // Zeroing the deadline forces the RefreshFlagRoles call below to run in this same
                // tick.
                nextRoles = 0f;
            }
            RefreshFlagRoles();
            if (report) UnityEngine.Debug.Log("[Attrition Flag AI] " + Counts);
        }

        // Clears only this plugin's derived state.
        internal static void Reset()
        {
            foreach (var a in Agents)
            {
                if (a == null) continue;
                // Each agent is released, unregistered from the stride map, then destroyed.
                a.Release(true); FlagStride.Remove(a.Owner); UnityEngine.Object.Destroy(a);
            }
            Agents.Clear(); redWalkers.Clear(); blueWalkers.Clear();
            nextScan = nextRoles = nextPlanSlot = 0f;
        }

        internal static void Shutdown()
        {
            // Clearing standaloneAttempted lets the next Tick install the hooks again.
            Reset(); FlagStride.Dispose(); standaloneAttempted = false;
        }

        internal static void Unregister(FlagRunnerAgent a) { Agents.Remove(a); }

        internal static void DisableAfterError(Exception error)
        {
            UnityEngine.Debug.LogError("[Attrition Flag AI] Disabled after error; scoring remains active: " + error);
            // standaloneAttempted stays true, so hooks stay off until Shutdown, and Status reports
            // unavailable.
            Reset(); FlagStride.Dispose();
        }

        /// <summary>
        /// A single rate limit shared by all agents, and the caller that gets true claims the slot.
        /// Example: calls at 1.00, 1.10 and 1.20 return true, false, true.
        /// </summary>
        internal static bool CanPlanNow()
        {
            if (Time.time < nextPlanSlot) return false;
            nextPlanSlot = Time.time + 0.18f;
            return true;
        }

        // ceil(n * fraction) runners per team, clamped; current runners are kept
        // first, with ties by stable owner id.
        internal static void RefreshFlagRoles()
        {
            // Roles change at most once per second unless a scan has zeroed nextRoles.
            if (Time.time < nextRoles) return;
            nextRoles = Time.time + 1f;
            redWalkers.Clear(); blueWalkers.Clear();
            foreach (var a in Agents)
            {
                if (a == null) continue;
                // Disqualified agents lose the runner role at once, and agents on neither team
                // lose it below.
                if (!a.isActiveAndEnabled || !a.Alive || a.Owner.IsRider ||
                    a.Owner.IsRemotelyControlled || a.Owner.api == null ||
                    a.Owner.api.IsPossessed) { a.Runner = false; continue; }
                if (a.Owner.Team == Team.Red) redWalkers.Add(a);
                else if (a.Owner.Team == Team.Blue) blueWalkers.Add(a);
                else a.Runner = false;
            }
            AssignRunners(redWalkers); AssignRunners(blueWalkers);
        }
        private static void AssignRunners(List<FlagRunnerAgent> team)
        {
            // b.Runner.CompareTo(a.Runner) puts current runners first, because true sorts above
            // false. Equal roles are ordered by ascending instance id.
            team.Sort((a, b) => a.Runner == b.Runner
                ? a.Owner.GetInstanceID().CompareTo(b.Owner.GetInstanceID())
                : b.Runner.CompareTo(a.Runner));
            // Example: 7 walkers at a fraction of 0.3 gives 2.1, rounded up to 3. Any positive
            // fraction gives a non-empty team at least one runner, and the clamp keeps the result
            // between 0 and the team size.
            int take = Mathf.Clamp(Mathf.CeilToInt(team.Count * Plugin.FlagRunnerFraction), 0, team.Count);
            for (int i = 0; i < team.Count; i++) team[i].Runner = i < take;
        }
        private static bool IsVehicleName(string name)
        {
            // Matching is case-insensitive substring search, and a null name counts as empty.
            string n = (name ?? string.Empty).ToLowerInvariant();
            return n.Contains("tank") || n.Contains("vehicle") || n.Contains("cannon") ||
                n.Contains("catapult") || n.Contains("chariot") || n.Contains("horse") ||
                n.Contains("ballista") || n.Contains("artillery") || n.Contains("hwacha") ||
                n.Contains("mammoth") || n.Contains("wheelbarrow") || n.Contains("ship") ||
                n.Contains("aircraft") || n.Contains("bomber");
        }
        internal static bool IsNonWalkerVehicle(MonoBehaviour unit)
        {
            if (unit == null) return false;
            // The object's own name is checked first, then the blueprint's base name if present.
            if (IsVehicleName(unit.transform.name)) return true;
            var tabUnit = unit as Unit;
            return tabUnit != null && tabUnit.unitBlueprint != null &&
                tabUnit.unitBlueprint.UnitBase != null &&
                IsVehicleName(tabUnit.unitBlueprint.UnitBase.name);
        }
        private static bool LooksLikeWalker(MonoBehaviour unit)
        {
            if (unit.transform == null || IsNonWalkerVehicle(unit)) return false;
            // A walker needs at least two leg/foot transforms; rigidbody count
            // alone is too coarse.
            int limbShapes = 0;
            foreach (var tr in unit.GetComponentsInChildren<Transform>(true))
            {
                if (tr == null) continue;
                string n = (tr.name ?? string.Empty).ToLowerInvariant();
                if (n.Contains("leg") || n.Contains("foot")) limbShapes++;
                // Counting stops at two, since more limb names cannot change the result.
                if (limbShapes >= 2) break;
            }
            if (limbShapes < 2) return false;
            // Includes inactive children. Only 2 to 65 rigidbodies qualify.
            int count = unit.GetComponentsInChildren<Rigidbody>(true).Length;
            return count >= 2 && count <= 65;
        }
    }
}
