/*
 * Per-unit Unity component that walks a TABS unit toward the objective returned by
 * Plugin.TryGetNavigationObjective while the unit is not fighting nearby. Update runs on a
 * staggered timer: it checks for combat, accepts the current goal, and picks either holding
 * (inside the stop radius) or guiding. While guiding it calls UpdateFlagPath, whose floor and
 * obstacle probes set flagDirectionSafe and may build a short grid route or a sideways recovery
 * lane. FixedUpdate then either damps the post-arrival slide or calls DriveTowardFlag, which sets
 * look direction and movement speed through unit.api. SteerNativeStride bends native stride forces
 * to the body's facing, and failedLocations makes recently blocked points costly for later plans.
 */
using System.Collections.Generic;
using Landfall.TABS;
using UnityEngine;
using static Attrition.WalkPathSettings;

namespace Attrition;

/// <summary>
/// Update, UpdateFlagPath and the probes share the route, waypoint, flagDirectionSafe and
/// flagPathDetail fields, so they must stay on Unity's main thread in the order Update then
/// FixedUpdate.
/// </summary>
public sealed class FlagRunnerAgent : MonoBehaviour
{
    Unit unit;
    Rigidbody mainRig;
    Transform unitRoot;
    Vector3 flagDestination;
    float flagStopRadius;
    /// <summary>
    /// Set by FlagStepClear to "none", "floor", "step" or "solid"; read through FlagPathDetail and
    /// written into the blocked-route diagnostic.
    /// </summary>
    string flagPathDetail = "none";
    /// <summary>
    /// Starts at -100 so DrivingTowardFlag is false until DriveTowardFlag sends a real throttle,
    /// since Time.time + 100 is never under 0.4.
    /// </summary>
    float lastObjectiveDriveAt = -100f;
    /// <summary>
    /// Status label, one of "not-requested", "holding", "ground", "path", "turning" or "walking",
    /// exposed through FlagMotorGate.
    /// </summary>
    string flagMotorGate = "not-requested";
    /// <summary>
    /// Update releases control and returns on every tick while this is false.
    /// </summary>
    internal bool Runner;
    bool flagHasGoal, flagGuideActive, flagHoldActive;
    /// <summary>
    /// World-space waypoints of the current detour; waypoint indexes the next one still ahead.
    /// </summary>
    readonly List<Vector3> route = new();
    float nextFlagSafetyProbe;
    bool flagDirectionSafe;
    float nextFlagBlockLog;
    Collider flagBlocker;
    Collider[] flagBodyColliders;
    bool ignoresFlagSphereLayer;
    float nextFlagMotorRequest;
    float detourExpires;
    int waypoint;
    /// <summary>
    /// Whatever WalkPathUtil.ReadMember returns for the unit's "data" member; the previous value is
    /// kept when a later read gives null.
    /// </summary>
    object data;
    /// <summary>
    /// +1 or -1, used as a persistent preferred hand: it breaks ties in TryChooseRecoveryLane and
    /// adds cost to grid cells on the other side in TryBuildRoute.
    /// </summary>
    float chosenSide;
    float nextVehicleValidation;
    /// <summary>
    /// Per-agent buffers for the non-allocating physics queries; the static 256-entry arrays below
    /// are a second try when the first buffer comes back full, and all agents share them.
    /// </summary>
    readonly Collider[] collisionBuffer = new Collider[64];
    readonly RaycastHit[] edgeProbeBuffer = new RaycastHit[32];
    readonly RaycastHit[] floorProbeBuffer = new RaycastHit[32];
    static readonly RaycastHit[] crowdedHits = new RaycastHit[256];
    static readonly Collider[] crowdedOverlaps = new Collider[256];
    /// <summary>
    /// At most six remembered blocked points, each with an expiry time and a failure count capped
    /// at 4.
    /// </summary>
    readonly List<FailedLocation> failedLocations = new(6);
    struct FailedLocation { public Vector3 Point; public float Expires; public int Failures; }

    public Unit Owner => unit;
    public Vector3 Center => Position();
    public bool Alive => unit != null && !Dead();

    float nextCheck, nextReplan, nextCrowdDiagnostic, nextAssistSafetyProbe;
    bool assistStable;
    bool localCombat;
    DataHandler encounterTarget, disengagedTarget;
    Vector3 encounterOrigin;
    float contactUntil;
    public string FlagPathDetail => flagPathDetail;
    public string FlagMotorGate => flagMotorGate;
    public bool FollowingFlag => flagGuideActive || flagHoldActive;
    /// <summary>
    /// True while holding, or while guiding with a direction the last probe accepted; Release reads
    /// it to decide whether a zero-speed command is needed.
    /// </summary>
    internal bool OwnsFlagMovement => flagHoldActive || (flagGuideActive && flagDirectionSafe);
    public bool HasFlagGoal => flagHasGoal;

    /// <summary>
    /// True only if a throttle above 0.05 was sent in the last 0.4 s and the rig moves along the
    /// bearing at more than 0.2 m/s, the dot with a unit vector being the speed along it.
    /// </summary>
    public bool DrivingTowardFlag =>
        flagGuideActive && Time.time - lastObjectiveDriveAt < 0.4f &&
        TravelHeading(out var bearing) && Vector3.Dot(mainRig.velocity, bearing) > 0.2f;

    /// <summary>
    /// Expects a live owner, since owner.transform is read at once. The random first check spreads
    /// agents over frames, and instance-ID parity gives roughly half the units each preferred hand.
    /// </summary>
    public void Initialize(Unit owner)
    {
        unit = owner;
        unitRoot = owner.transform;
        FindMainBody();
        chosenSide = ((owner.GetInstanceID() & 1) == 0) ? 1f : -1f;
        nextCheck = Time.time + Random.Range(0.05f, CheckEverySeconds);
        FlagStride.Register(unit, this);
    }

    /// <summary>
    /// Forgets the current and disengaged targets and the contact hold, so the next
    /// MeetsEnemyOnRoute call starts fresh.
    /// </summary>
    void ResetEncounter()
    {
        encounterTarget = disengagedTarget = null;
        contactUntil = 0f;
        localCombat = false;
    }

    /// <summary>
    /// Returns true when the unit's own target is close enough that navigation should pause.
    /// Distances are compared squared. An invalid or friendly target still yields true until the
    /// 0.75 s contact hold runs out.
    /// </summary>
    bool MeetsEnemyOnRoute(Vector3 here)
    {
        var target = unit.data.targetData;
        if (target == null || target.Dead || target.unit == null ||
            !target.unit.gameObject.activeInHierarchy ||
            target.unit.Team == unit.Team || target.mainRig == null)
        {
            encounterTarget = null;
            return Time.time < contactUntil;
        }

        var toTarget = target.mainRig.position - here;
        var distance = toTarget.sqrMagnitude;
        var sameEncounter = encounterTarget == target;

        // A disengaged target is forgotten once the unit switches targets or the target is over 18
        // m away, which lets it be engaged normally again.
        if (disengagedTarget != target || distance > 18f * 18f)
            disengagedTarget = null;
        // A continuing encounter is dropped once the unit has moved more than 14 m from where it
        // began and the target is over 4 m away, so a unit is not dragged along after a target
        // indefinitely.
        if (sameEncounter &&
            (here - encounterOrigin).sqrMagnitude > 14f * 14f &&
            distance > 4f * 4f)
        {
            disengagedTarget = target;
            encounterTarget = null;
            contactUntil = 0f;
            return false;
        }

        // Engagement radius: 16 m with the target in range and visible, otherwise 8 m; plus 2 m
        // for an ongoing encounter; forced to 4 m for a disengaged target. Example: in range,
        // visible and ongoing gives 18 m, so distance must be at most 324.
        var direct = unit.data.inRange && unit.data.CanSeeTarget ? 16f : 8f;
        if (sameEncounter)
            direct += 2f;
        if (disengagedTarget == target)
            direct = 4f;
        // Within the radius the target must also be visible, unless it is within 2 m.
        var cleared = distance <= direct * direct &&
                      (unit.data.CanSeeTarget || distance <= 2f * 2f);
        if (cleared)
        {
            if (!sameEncounter)
                encounterOrigin = here;
            encounterTarget = target;
            // Hysteresis. An arena sentry regularly reports CanSeeTarget for
            // one frame while changing weapons/aiming. Keep the hold alive so
            // navigation is not suspended and restarted by that flicker.
            contactUntil = Time.time + 0.75f;
            return true;
        }
        if (Time.time < contactUntil)
            return true;
        encounterTarget = null;
        return false;
    }

    /// <summary>
    /// OwnsFlagMovement is captured first because clearing the flags below makes it false. The
    /// zero-speed command is sent only if this agent was steering and the unit is in a state where
    /// movement commands are accepted. Resetting nextReplan and nextFlagSafetyProbe lets the next
    /// goal probe and plan at once.
    /// </summary>
    internal void Release(bool stopMotor = true)
    {
        var shouldStop = OwnsFlagMovement;
        flagGuideActive = flagHoldActive = flagHasGoal = flagDirectionSafe = false;
        flagMotorGate = "not-requested";
        route.Clear();
        waypoint = 0;
        nextFlagSafetyProbe = nextReplan = 0f;
        if (stopMotor && shouldStop && FlagRunnerManager.Active && unit != null &&
            unit.data != null && !unit.data.Dead && unit.api != null &&
            !unit.api.IsPossessed && !unit.IsRider &&
            !unit.IsRemotelyControlled && unit.data.isGrounded &&
            unit.data.fallTime <= 0f && !unit.data.playingStaticAnim)
        {
            unit.api.SetMovementSpeed(0f, true);
        }
    }

    /// <summary>
    /// A disabled agent drops its encounter and stops any motion it was commanding.
    /// </summary>
    void OnDisable()
    {
        ResetEncounter();
        Release();
    }

    /// <summary>
    /// Unregisters from FlagStride and FlagRunnerManager so neither keeps a reference to a
    /// destroyed agent.
    /// </summary>
    void OnDestroy()
    {
        FlagStride.Remove(unit);
        FlagRunnerManager.Unregister(this);
    }

    /// <summary>
    /// Finds the rigidbody used as the body centre: first the unit's data.mainRig, read by
    /// reflection and accepted as a Rigidbody or as anything whose transform carries one. Otherwise
    /// it picks the non-kinematic child rigidbody with the highest mass, plus 5 if its name
    /// contains hip, torso or body. Example: a 3 kg "Hip" scores 8 and beats a 6 kg leg.
    /// </summary>
    void FindMainBody()
    {
        if (unit == null)
            return;

        data = WalkPathUtil.ReadMember(unit, "data") ?? data;
        var raw = WalkPathUtil.ReadMember(data, "mainRig");
        if (raw is Rigidbody rb)
            mainRig = rb;
        else
        {
            var transform = WalkPathUtil.TransformOf(raw);
            if (transform != null)
                mainRig = transform.GetComponent<Rigidbody>();
        }

        if (mainRig == null)
        {
            var rigidbodies = unit.GetComponentsInChildren<Rigidbody>(true);
            var best = -1f;
            foreach (var rigidbody in rigidbodies)
            {
                if (rigidbody == null || rigidbody.isKinematic)
                    continue;

                var name = (rigidbody.name ?? string.Empty).ToLowerInvariant();
                var score = rigidbody.mass +
                            (name.Contains("hip") || name.Contains("torso") ||
                             name.Contains("body")
                                ? 5f : 0f);
                if (score > best)
                {
                    mainRig = rigidbody;
                    best = score;
                }
            }
        }
    }

    /// <summary>
    /// Falls back to the unit's transform, then this component's transform, when no rig has been
    /// found.
    /// </summary>
    Vector3 Position() =>
        mainRig != null ? mainRig.position : unit != null ? unit.transform.position : transform.position;

    bool Dead() => unit == null || unit.data == null || unit.data.Dead;

    /// <summary>
    /// Per-frame work, in this order: activity gate, vehicle check every 4 s, the CheckEverySeconds
    /// throttle, rig rebinding, combat suspension, goal update, then hold or path probing.
    /// </summary>
    void Update()
    {
        if (!FlagRunnerManager.Active || Dead() || !Runner)
        {
            ResetEncounter();
            Release();
            return;
        }

        if (Time.time >= nextVehicleValidation)
        {
            nextVehicleValidation = Time.time + 4f;
            // Vehicles that do not walk lose the agent completely; Release runs first so a
            // commanded speed is not left behind.
            if (FlagRunnerManager.IsNonWalkerVehicle(unit))
            {
                Release();
                Destroy(this);
                return;
            }
        }

        if (Time.time < nextCheck)
            return;
        nextCheck = Time.time + CheckEverySeconds;

        // Ragdolls can turn the bound rig kinematic or destroy it, so the rig is searched again
        // before it is given up on.
        if (mainRig == null || mainRig.isKinematic)
            FindMainBody();
        if (mainRig == null || mainRig.isKinematic)
        {
            Release();
            return;
        }

        var here = Position();
        if (Plugin.LocalFlagCombat(here, localCombat) || MeetsEnemyOnRoute(here))
        {
            // On entering combat the agent lets go without a zero-speed command, so the unit's own
            // combat movement is left alone; detours and failure memory are cleared because they
            // belong to the path before the fight.
            if (!localCombat)
            {
                Release(false);
                detourExpires = 0f;
                failedLocations.Clear();
            }
            localCombat = true;
            return;
        }
        localCombat = false;

        if (!Plugin.TryGetNavigationObjective(unit,
                out var destination, out var stopRadius))
        {
            Release();
            return;
        }

        var owned = OwnsFlagMovement;
        // A goal counts as changed when it moves more than 0.8 m horizontally (0.64 is 0.8
        // squared) or the stop radius changes by more than 0.15, and a change discards the route
        // and the blocked-point memory.
        var changed = !flagHasGoal ||
                      (WalkPathUtil.Horizontal(destination - flagDestination).sqrMagnitude > 0.64f ||
                       Mathf.Abs(stopRadius - flagStopRadius) > 0.15f);
        flagHasGoal = true;
        flagDestination = destination;
        flagStopRadius = stopRadius;
        if (changed)
        {
            route.Clear();
            waypoint = 0;
            detourExpires = 0f;
            flagDirectionSafe = false;
            nextFlagSafetyProbe = nextReplan = 0f;
            failedLocations.Clear();
        }

        if (!CanOwnFlagInput())
        {
            Release();
            return;
        }

        // The two checks use the same radius comparison, one strict and one not, so at most one of
        // them is true.
        flagGuideActive = CanFollowFlag();
        flagHoldActive = CanHoldFlag();
        // Inside the stop radius the route is dropped and FixedUpdate takes over with the slide
        // damping.
        if (flagHoldActive)
        {
            flagMotorGate = "holding";
            route.Clear();
            waypoint = 0;
            flagDirectionSafe = false;
            nextFlagSafetyProbe = 0f;
            return;
        }

        // Captured before probing: if the agent was driving and the new probe rejects the
        // direction, the speed is zeroed at once so the unit does not keep walking into the
        // obstacle.
        var driving = flagDirectionSafe || owned;
        UpdateFlagPath(Position());
        if (driving && !flagDirectionSafe)
            unit.api.SetMovementSpeed(0f, true);
    }

    /// <summary>
    /// Gate for the hold-phase damping force: vertical speed at most 2, total speed at most about
    /// 5.66 (32 squared), the rig tilted no more than about 68° from upright, and the rig 0.5 to
    /// 2.15 m above the floor. The floor probe result is cached for 0.18 s.
    /// </summary>
    bool StableForAssist(Vector3 here)
    {
        if (mainRig == null || mainRig.isKinematic)
            return false;

        var velocity = mainRig.velocity;
        if (Mathf.Abs(velocity.y) > 2f || velocity.sqrMagnitude > 32f)
            return false;
        if (Vector3.Dot(mainRig.transform.up, Vector3.up) < 0.38f)
            return false;
        if (Time.time < nextAssistSafetyProbe)
            return assistStable;

        nextAssistSafetyProbe = Time.time + 0.18f;
        assistStable = false;
        if (!FindFloor(here, out var floorY))
            return false;

        var clearance = here.y - floorY;
        assistStable = clearance >= 0.5f && clearance <= 2.15f;
        return assistStable;
    }

    /// <summary>
    /// Shared precondition for sending any movement command: not in local combat, with a goal, a
    /// live non-kinematic rig, not ridden, remote or possessed, grounded and not in a static
    /// animation.
    /// </summary>
    internal bool CanOwnFlagInput()
    {
        if (localCombat)
            return false;
        if (!FlagRunnerManager.Active || !Runner || !flagHasGoal ||
            mainRig == null || mainRig.isKinematic ||
            unit == null || unit.data == null || unit.data.Dead ||
            unit.IsRider || unit.IsRemotelyControlled ||
            unit.api == null || unit.api.IsPossessed ||
            !unit.data.isGrounded || unit.data.fallTime > 0f ||
            unit.data.playingStaticAnim)
        {
            return false;
        }
        return true;
    }
    bool CanFollowFlag()
    {
        if (!CanOwnFlagInput()) return false;
        return WalkPathUtil.Horizontal(flagDestination - Position()).sqrMagnitude >
               flagStopRadius * flagStopRadius;
    }

    bool CanHoldFlag()
    {
        if (!CanOwnFlagInput()) return false;
        return WalkPathUtil.Horizontal(flagDestination - Position()).sqrMagnitude <=
               flagStopRadius * flagStopRadius;
    }

    /// <summary>
    /// Physics-step half of the agent. Holding cancels leftover native input and brakes the slide.
    /// Guiding sends commands only when Update's probe accepted a direction.
    /// </summary>
    void FixedUpdate()
    {
        if (!FlagRunnerManager.Active || mainRig == null || mainRig.isKinematic || Dead())
            return;

        var here = Position();
        if (flagHoldActive && CanOwnFlagInput())
        {
            // An informational stand-still can coexist with stale native
            // movement. Cancel that whenever supported; never fight possession.
            if (unit.data.input != null &&
                unit.data.input.inputDirection.sqrMagnitude > 0.001f)
            {
                unit.api.SetMovementSpeed(0f, true);
            }
            if (StableForAssist(here))
            {
                // Stop the small post-arrival slide only. Keep the same rig and
                // Y velocity; do not apply floating/ground-locking forces.
                var horizontal = WalkPathUtil.Horizontal(mainRig.velocity);
                if (horizontal.sqrMagnitude > 0.02f)
                {
                    mainRig.AddForce(
                        Vector3.ClampMagnitude(-horizontal * 2.2f, 2.6f),
                        ForceMode.Acceleration);
                }
            }
            return;
        }

        if (flagGuideActive && flagHasGoal && CanOwnFlagInput())
        {
            if (flagDirectionSafe)
                DriveTowardFlag();
            return;
        }
    }

    /// <summary>
    /// Runs at most every 0.25 s and leaves flagDirectionSafe stating whether DriveTowardFlag may
    /// push. It tries, in order: the next waypoint of an existing route, the direct line, a newly
    /// built grid route, then a 1.7 m sideways lane.
    /// </summary>
    void UpdateFlagPath(Vector3 origin)
    {
        if (Time.time < nextFlagSafetyProbe)
            return;
        nextFlagSafetyProbe = Time.time + 0.25f;
        RefreshFlagSphereCollision();

        if (!FlagBodySafe(origin))
        {
            flagDirectionSafe = false;
            flagMotorGate = "ground";
            return;
        }

        var direct = WalkPathUtil.Horizontal(flagDestination - origin).normalized;
        string sampledDetail;
        Collider sampledBlocker;

        if (route.Count > 0)
        {
            // Waypoints within 0.6 m horizontally (0.36 squared) count as reached.
            while (waypoint < route.Count &&
                   WalkPathUtil.Horizontal(route[waypoint] - origin).sqrMagnitude < 0.36f)
                waypoint++;

            if (waypoint >= route.Count)
                route.Clear();
            else if (Time.time >= detourExpires)
            {
                RememberBlockedRoute(route[waypoint]);
                route.Clear();
            }
            else
            {
                var step = WalkPathUtil.Horizontal(route[waypoint] - origin).normalized;
                if (FlagStepClear(origin, step))
                {
                    flagDirectionSafe = true;
                    return;
                }
                RememberBlockedRoute(route[waypoint]);
                route.Clear();
            }
        }
        waypoint = 0;

        flagDirectionSafe = FlagStepClear(origin, direct);
        if (flagDirectionSafe)
            return;

        // Native body geometry decides whether movement is allowed. Direction
        // is never derived from per-body ground-ray hit lists, so a foot,
        // shoulder or helmet collider that is absent from another ray cannot
        // masquerade as a new obstacle.
        flagMotorGate = "path";
        // The direct-line result is kept because the FlagStepClear calls during replanning
        // overwrite flagPathDetail and flagBlocker; it is restored below if no alternative is
        // found.
        sampledDetail = flagPathDetail;
        sampledBlocker = flagBlocker;

        // Replanning is limited by ReplanCooldown per agent and also needs
        // FlagRunnerManager.CanPlanNow.
        if (Time.time >= nextReplan && FlagRunnerManager.CanPlanNow())
        {
            nextReplan = Time.time + ReplanCooldown;
            if (TryBuildRoute(origin, flagDestination))
            {
                var firstStep = WalkPathUtil.Horizontal(route[0] - origin).normalized;
                if (FlagStepClear(origin, firstStep))
                {
                    detourExpires = Time.time + DetourTimeout;
                    flagDirectionSafe = true;
                    return;
                }
                RememberBlockedRoute(route[0]);
                route.Clear();
            }

            // If the grid has no solution, advance along the best safe sideways
            // corridor without expecting native move speed to become non-zero.
            if (TryChooseRecoveryLane(origin, direct, out var lane) &&
                FlagStepClear(origin, lane))
            {
                // The lane becomes a single waypoint 1.7 m away, given 3 s before it expires and
                // is remembered as blocked.
                route.Add(origin + lane * 1.7f);
                detourExpires = Time.time + 3f;
                flagDirectionSafe = true;
                return;
            }
        }

        flagPathDetail = sampledDetail;

        // The blocked-route message is logged at most once every 5 s per agent.
        if (FlagRunnerManager.Diagnostics &&
            Time.time >= nextFlagBlockLog)
        {
            nextFlagBlockLog = Time.time + 5f;
            Debug.Log("[FlagMovement] unit=" + unit.GetInstanceID() +
                      " using native movement while flag route is blocked: " +
                      sampledDetail +
                      (sampledBlocker != null
                          ? " collider=" + sampledBlocker.name +
                            " layer=" + sampledBlocker.gameObject.layer +
                            " at=" + origin
                          : ""));
        }
    }

    /// <summary>
    /// Colliders are gathered once and reused. ignoresFlagSphereLayer ends true only when at least
    /// one enabled, non-trigger collider on a non-kinematic rigidbody exists and every such
    /// collider's layer ignores collisions with layer 18; the first one that does not returns with
    /// it false.
    /// </summary>
    void RefreshFlagSphereCollision()
    {
        if (flagBodyColliders == null)
            flagBodyColliders = unit.GetComponentsInChildren<Collider>(true);

        var anyPhysical = false;
        ignoresFlagSphereLayer = false;
        foreach (var collider in flagBodyColliders)
        {
            if (collider == null || !collider.enabled ||
                !collider.gameObject.activeInHierarchy || collider.isTrigger ||
                collider.attachedRigidbody == null ||
                collider.attachedRigidbody.isKinematic)
            {
                continue;
            }

            anyPhysical = true;
            if (!Physics.GetIgnoreLayerCollision(collider.gameObject.layer, 18))
                return;
        }
        ignoresFlagSphereLayer = anyPhysical;
    }

    /// <summary>
    /// Lets the probes look through a layer-18 SphereCollider named "Sphere", and only while
    /// guiding and when the body cannot collide with that layer anyway.
    /// </summary>
    bool IgnoreFlagSphere(Collider collider) =>
        flagGuideActive && ignoresFlagSphereLayer &&
        collider is SphereCollider && collider.gameObject.layer == 18 &&
        collider.name == "Sphere";

    /// <summary>
    /// Body-state gate for path probing: grounded, no static animation, vertical speed at most 3.5,
    /// total speed at most 7, and the rig 0.08 to 3.4 m above any floor found.
    /// </summary>
    bool FlagBodySafe(Vector3 here)
    {
        if (mainRig == null || mainRig.isKinematic || unit == null ||
            unit.data == null || unit.data.Dead || !unit.data.isGrounded ||
            unit.data.fallTime > 0f || unit.data.playingStaticAnim)
        {
            return false;
        }

        var velocity = mainRig.velocity;
        if (Mathf.Abs(velocity.y) > 3.5f || velocity.sqrMagnitude > 7f * 7f)
            return false;
        if (FindFloor(here, out var floorY))
            return here.y - floorY >= 0.08f && here.y - floorY <= 3.4f;

        // Native parkour may give the body short no-floor frames during a
        // wall-to-wall footplant. In that case the velocity gates are the
        // essential safety test.
        return Mathf.Abs(velocity.y) < 0.45f;
    }

    // Two forward floor samples and three body slices at knee, chest and
    // head height.
    bool FlagStepClear(Vector3 here, Vector3 direction)
    {
        flagPathDetail = "none";
        flagBlocker = null;
        if (!FindFloor(here, out var nowFloor))
        {
            flagPathDetail = "floor";
            return false;
        }
        if (!FindFloor(here + direction * 0.4f, out var nearFloor) ||
            !FindFloor(here + direction * 0.8f, out var farFloor))
        {
            flagPathDetail = "floor";
            return false;
        }
        // The floor may change by just under 0.4 m per 0.4 m segment. Example: floors 0, 0.3 and
        // 0.75 give changes of 0.3 and 0.45, so the result is "step".
        if (Mathf.Max(Mathf.Abs(nearFloor - nowFloor), Mathf.Abs(farFloor - nearFloor)) > 0.39999998f)
        {
            flagPathDetail = "step";
            return false;
        }
        // Passing both floor heights makes the obstacle sweep follow the slope between them.
        if (HasSolidObstacle(here, direction, 0.8f, nowFloor, farFloor))
        {
            flagPathDetail = "solid";
            return false;
        }
        return true;
    }

    /// <summary>
    /// Same downward probe as FindFloor, but over every layer including layer 2 (Ignore Raycast),
    /// with a 6.2 m ray from 3.3 m above, so it reaches 2.9 m below and hits more than 2 m below
    /// are also rejected.
    /// </summary>
    bool TryFlagFloorAllLayers(Vector3 position, out float floorY)
    {
        floorY = position.y;
        var count = Physics.RaycastNonAlloc(
            position + Vector3.up * 3.3f, Vector3.down, floorProbeBuffer,
            6.2f, ~0, QueryTriggerInteraction.Ignore);
        // A full buffer may have dropped hits, so the query is repeated with the allocating
        // RaycastAll.
        var hits = count >= floorProbeBuffer.Length
            ? Physics.RaycastAll(position + Vector3.up * 3.3f, Vector3.down,
                6.2f, ~0, QueryTriggerInteraction.Ignore)
            : floorProbeBuffer;
        if (!ReferenceEquals(hits, floorProbeBuffer))
            count = hits.Length;

        var best = float.NegativeInfinity;
        var found = false;
        for (var i = 0; i < count; i++)
        {
            var hit = hits[i];
            if (hit.collider == null || IsOwn(hit.collider) ||
                IgnoreFlagSphere(hit.collider) ||
                hit.collider.GetComponentInParent<Unit>() != null)
            {
                continue;
            }
            if (hit.collider.attachedRigidbody != null &&
                !hit.collider.attachedRigidbody.isKinematic)
            {
                continue;
            }
            // Only surfaces facing up by at least 0.69 (about 46° of slope or less) and no more
            // than 0.85 m above the probe point count; the highest of them is kept.
            if (hit.normal.y < 0.69f || hit.point.y > position.y + 0.85f ||
                hit.point.y < position.y - 2f)
            {
                continue;
            }
            if (hit.point.y > best)
            {
                best = hit.point.y;
                found = true;
            }
        }
        if (found)
            floorY = best;
        return found;
    }

    // The torso is the runtime's native notion of "facing". Camera forward is
    // not a body contract and must never drive the visible rig.
    internal Vector3 BodyForward() =>
        WalkPathUtil.Horizontal((unit.data.torso != null
            ? unit.data.torso.transform
            : mainRig.transform).forward).normalized;

    /// <summary>
    /// Gives the unit-length horizontal direction to the next waypoint, or to the destination once
    /// the route is used up. It is false while not guiding, with the direction unaccepted, inside
    /// the stop radius, or when the target is straight above or below.
    /// </summary>
    internal bool TravelHeading(out Vector3 bearing)
    {
        bearing = Vector3.zero;
        if (!flagGuideActive || !flagDirectionSafe || mainRig == null ||
            mainRig.isKinematic ||
            WalkPathUtil.Horizontal(flagDestination - Position()).sqrMagnitude <=
                flagStopRadius * flagStopRadius)
        {
            return false;
        }

        var target = waypoint < route.Count ? route[waypoint] : flagDestination;
        bearing = WalkPathUtil.Horizontal(target - Position()).normalized;
        return bearing.sqrMagnitude > 0.5f;
    }

    /// <summary>
    /// Throttle rises linearly from 0 at alignment 0.78 (about 39° off) to 0.98 at 0.97 (about 14°
    /// off), so the unit turns toward the bearing before walking. Example: alignment 0.875 gives
    /// 0.5 × 0.98 = 0.49.
    /// </summary>
    internal float FlagThrottle()
    {
        if (!TravelHeading(out var bearing))
            return 0f;
        var alignment = Vector3.Dot(BodyForward(), bearing);
        return 0.98f * Mathf.InverseLerp(0.78f, 0.97f, alignment);
    }

    /// <summary>
    /// Commands are sent at most every 0.1 s. Look direction is set before speed, so a low throttle
    /// still turns the body.
    /// </summary>
    void DriveTowardFlag()
    {
        if (Time.time < nextFlagMotorRequest)
            return;
        nextFlagMotorRequest = Time.time + 0.1f;

        var throttle = FlagThrottle();
        if (TravelHeading(out var bearing))
            unit.api.SetLookDirection(bearing, true);
        unit.api.SetMovementSpeed(throttle, true);
        // With an accepted direction the label reports "turning" below 0.05 throttle and "walking"
        // above it.
        flagMotorGate = !flagDirectionSafe
            ? (flagMotorGate == "ground" ? "ground" : "path")
            : throttle < 0.05f ? "turning" : "walking";

        if (throttle > 0.05f)
            lastObjectiveDriveAt = Time.time;
    }

    /// <summary>
    /// While this agent steers, the horizontal part of a stride force is redirected along the
    /// body's facing at the same horizontal magnitude, and the vertical part is kept. Near-zero
    /// throttle removes the horizontal push entirely so the unit turns in place.
    /// </summary>
    internal Vector3 SteerNativeStride(Vector3 force, DataHandler d)
    {
        if (OwnsFlagMovement && CanOwnFlagInput())
        {
            var forward = BodyForward();
            var magnitude =
                FlagThrottle() <= 0.02f ? 0f : WalkPathUtil.Horizontal(force).magnitude;
            return new Vector3(
                forward.x * magnitude, force.y, forward.z * magnitude);
        }
        return force;
    }

    /// <summary>
    /// Checks a straight walk of the given length: no solid obstacle sweep hit, then at each sample
    /// point a floor within MaxTraversableStep of the last one and a clear standing capsule.
    /// Lengths under 1.05 m use one sample; longer ones use one per SupportedSegmentSample, rounded
    /// up.
    /// </summary>
    bool SafeWalkDirection(Vector3 here, Vector3 direction, float distance)
    {
        if (distance <= 0.02f || direction.sqrMagnitude < 0.01f)
            return false;
        if (HasSolidObstacle(here, direction, distance))
            return false;
        if (!FindFloor(here, out var previousFloor))
            return false;

        var normalized = WalkPathUtil.Horizontal(direction).normalized;
        if (normalized.sqrMagnitude < 0.01f)
            return false;

        var samples = distance < 1.05f ? 1 : Mathf.CeilToInt(distance / SupportedSegmentSample);
        for (var i = 1; i <= samples; i++)
        {
            var sample = here + normalized * (distance * i / samples);
            if (!FindFloor(sample, out var floorY))
                return false;
            if (Mathf.Abs(floorY - previousFloor) > MaxTraversableStep)
                return false;
            sample.y = floorY;
            if (!ClearAt(sample))
                return false;
            previousFloor = floorY;
        }
        return true;
    }

    /// <summary>
    /// Merges a new blocked point with a live entry within about 1.55 m (2.4 squared), raising its
    /// failures and refreshing its expiry. Otherwise it adds a new entry, dropping the oldest when
    /// six are held. Expired entries are pruned on the way.
    /// </summary>
    void RememberBlockedRoute(Vector3 location)
    {
        for (var i = failedLocations.Count - 1; i >= 0; i--)
        {
            if (failedLocations[i].Expires < Time.time)
            {
                failedLocations.RemoveAt(i);
                continue;
            }
            var delta = WalkPathUtil.Horizontal(failedLocations[i].Point - location);
            if (delta.sqrMagnitude < 2.4f)
            {
                var existing = failedLocations[i];
                existing.Failures = Mathf.Min(4, existing.Failures + 1);
                existing.Expires = Time.time + FailedLocationMemory;
                failedLocations[i] = existing;
                return;
            }
        }
        if (failedLocations.Count >= 6)
            failedLocations.RemoveAt(0);
        failedLocations.Add(new FailedLocation
        {
            Point = location,
            Expires = Time.time + FailedLocationMemory,
            Failures = 1
        });
    }

    /// <summary>
    /// Each live failure within 2.5 m adds a penalty falling linearly to zero at 2.5 m, weighted
    /// 4.5 + 2 per failure; the total is capped at 19. Example: 1 m from a point with 2 failures
    /// gives 0.6 × 8.5 = 5.1.
    /// </summary>
    float FailedRoutePenalty(Vector3 point)
    {
        var penalty = 0f;
        foreach (var failed in failedLocations)
        {
            if (failed.Expires <= Time.time)
                continue;
            var distanceSqr = WalkPathUtil.Horizontal(failed.Point - point).sqrMagnitude;
            if (distanceSqr >= 2.5f * 2.5f)
                continue;
            penalty += (1f - Mathf.Sqrt(distanceSqr) / 2.5f) *
                       (4.5f + failed.Failures * 2f);
        }
        return Mathf.Min(penalty, 19f);
    }

    /// <summary>
    /// Tries 11 headings, 40° to 155° on both sides plus 180° once, each needing a 1.7 m
    /// SafeWalkDirection. The lowest penalty wins. Example with no failures: 40° on the preferred
    /// side costs about 0.077, and 90° on the other side costs 0.33 + 0.22.
    /// </summary>
    bool TryChooseRecoveryLane(Vector3 here, Vector3 heading, out Vector3 lane)
    {
        lane = Vector3.zero;
        if (heading.sqrMagnitude < 0.01f)
            return false;

        heading = WalkPathUtil.Horizontal(heading).normalized;
        var best = float.PositiveInfinity;
        var angles = new[] { 40f, 65f, 90f, 120f, 155f, 180f };
        for (var a = 0; a < angles.Length; a++)
        {
            for (var side = 0; side < (angles[a] == 180f ? 1 : 2); side++)
            {
                var sign = side == 0 ? chosenSide : -chosenSide;
                var candidate = Quaternion.AngleAxis(angles[a] * sign, Vector3.up) * heading;
                if (!SafeWalkDirection(here, candidate, 1.7f))
                    continue;

                var sample = here + candidate * 1.7f;
                var penalty = FailedRoutePenalty(sample);
                penalty += (1f - Vector3.Dot(candidate, heading)) * 0.33f; // prefer goal-side lanes
                if (side == 1)
                    penalty += 0.22f; // preserve persistent deadlock hand
                if (penalty < best)
                {
                    best = penalty;
                    lane = candidate;
                }
            }
        }

        if (lane.sqrMagnitude < 0.01f)
            return false;
        // Cross(up, heading) points to the heading's right, matching positive AngleAxis turns, so
        // the winner's side becomes the new preferred hand; the 180° lane has no side and leaves
        // it unchanged.
        var lateral = Vector3.Dot(lane, Vector3.Cross(Vector3.up, heading));
        if (Mathf.Abs(lateral) > 0.2f)
            chosenSide = Mathf.Sign(lateral);
        return true;
    }

    /// <summary>
    /// Sweeps spheres at knee, chest and head height along the horizontal direction from the floor
    /// under origin. If no floor height is passed in, it measures one, or assumes 0.85 m below
    /// origin when none is found. Layer 2 is excluded, as are the unit itself, other units and
    /// non-kinematic rigidbodies.
    /// </summary>
    bool HasSolidObstacle(Vector3 origin, Vector3 direction, float length,
                          float? sampledFloor = null, float endFloor = 0f)
    {
        var d = WalkPathUtil.Horizontal(direction);
        if (d.sqrMagnitude < 0.001f || length <= 0.02f)
            return false;
        d.Normalize();

        var floor = sampledFloor ?? (FindFloor(origin, out var measured) ? measured : origin.y - 0.85f);
        var reference = new Vector3(origin.x, floor, origin.z);

        // Knee, chest and head slices. The sphere radius is the walker's
        // width, so a gap only large enough to fit a foot cannot be selected.
        for (var i = 0; i < 3; i++)
        {
            var y = i == 0 ? 0.44f : i == 1 ? 1.08f : 1.65f;
            var radius = i == 0 ? 0.30f : i == 1 ? 0.32f : 0.27f;
            var start = reference + Vector3.up * y;
            var hits = edgeProbeBuffer;
            var raw = Physics.SphereCastNonAlloc(
                start, radius, d, hits, length, ~4, QueryTriggerInteraction.Ignore);
            // If the retry with the shared 256-entry buffer is also full, the path counts as
            // blocked rather than trusting a truncated hit list.
            if (raw == hits.Length)
            {
                hits = crowdedHits;
                raw = Physics.SphereCastNonAlloc(
                    start, radius, d, hits, length, ~4, QueryTriggerInteraction.Ignore);
                if (raw == hits.Length)
                    return true;
            }

            for (var index = 0; index < raw; index++)
            {
                var hit = hits[index];
                var collider = hit.collider;
                if (collider == null || IsOwn(collider) || IgnoreFlagSphere(collider) ||
                    collider.GetComponentInParent<Unit>() != null)
                {
                    continue;
                }
                if (collider.attachedRigidbody != null &&
                    !collider.attachedRigidbody.isKinematic)
                {
                    continue;
                }

                var hitFloor = sampledFloor.HasValue
                    ? Mathf.Lerp(floor, endFloor, Mathf.Clamp01(hit.distance / length))
                    : floor;
                // Upward-facing hits (normal.y above 0.76) no higher than one traversable step
                // over the local floor are ground or kerbs, not obstacles.
                if (hit.normal.y > 0.76f && hit.point.y <= hitFloor + MaxTraversableStep)
                    continue;
                // Only the FlagStepClear variant records the blocker for diagnostics.
                if (sampledFloor.HasValue)
                    flagBlocker = collider;
                return true;
            }
        }
        return false;
    }

    bool IsOwn(Collider c) => c != null && unitRoot != null &&
                              c.transform.IsChildOf(unitRoot);

    /// <summary>
    /// Returns the highest upward-facing surface no more than 0.85 m above the point, from an 8 m
    /// ray starting 3.3 m above, so it reaches 4.7 m below. Layer 2, the unit, other units and
    /// dynamic bodies are skipped. Only while guiding does a miss retry over all layers.
    /// </summary>
    bool FindFloor(Vector3 position, out float floorY)
    {
        floorY = position.y;
        var count = Physics.RaycastNonAlloc(
            position + Vector3.up * 3.3f, Vector3.down, floorProbeBuffer,
            8f, ~4, QueryTriggerInteraction.Ignore);
        var hits = count >= floorProbeBuffer.Length
            ? Physics.RaycastAll(position + Vector3.up * 3.3f, Vector3.down,
                8f, ~4, QueryTriggerInteraction.Ignore)
            : floorProbeBuffer;
        if (!ReferenceEquals(hits, floorProbeBuffer))
            count = hits.Length;
        var best = float.NegativeInfinity;
        var found = false;
        for (var i = 0; i < count; i++)
        {
            var hit = hits[i];
            if (hit.collider == null || IsOwn(hit.collider) ||
                IgnoreFlagSphere(hit.collider) ||
                hit.collider.GetComponentInParent<Unit>() != null)
            {
                continue;
            }
            if (hit.collider.attachedRigidbody != null &&
                !hit.collider.attachedRigidbody.isKinematic)
            {
                continue;
            }
            if (hit.normal.y < 0.69f || hit.point.y > position.y + 0.85f)
                continue;
            if (hit.point.y > best)
            {
                best = hit.point.y;
                found = true;
            }
        }
        if (found)
        {
            floorY = best;
        }
        return found || (flagGuideActive && TryFlagFloorAllLayers(position, out floorY));
    }

    /// <summary>
    /// Tests a standing-sized capsule from 0.56 m above the ground point. Any static or kinematic
    /// collider that is not the unit, another unit or the ignored sphere makes the point unusable.
    /// Dynamic rigidbodies do not block, and a full second buffer counts as blocked.
    /// </summary>
    bool ClearAt(Vector3 groundPoint)
    {
        var bottom = groundPoint + Vector3.up * 0.56f;
        var top = groundPoint + Vector3.up * StandingClearanceTop;
        var hits = collisionBuffer;
        var count = Physics.OverlapCapsuleNonAlloc(
            bottom, top, ClearanceRadius, hits, ~4, QueryTriggerInteraction.Ignore);
        if (count == collisionBuffer.Length)
        {
            hits = crowdedOverlaps;
            count = Physics.OverlapCapsuleNonAlloc(
                bottom, top, ClearanceRadius, hits, ~4, QueryTriggerInteraction.Ignore);
            if (count == hits.Length)
                return false;
        }
        for (var i = 0; i < count; i++)
        {
            var collider = hits[i];
            if (collider == null || IsOwn(collider) || IgnoreFlagSphere(collider) ||
                collider.GetComponentInParent<Unit>() != null)
                continue;
            if (collider.attachedRigidbody == null || collider.attachedRigidbody.isKinematic)
                return false;
        }
        return true;
    }

    // Reject narrow gaps/thin railings before route planning.
    bool BlocksBodyBetween(Vector3 from, Vector3 to)
    {
        var delta = WalkPathUtil.Horizontal(to - from);
        var distance = delta.magnitude;
        if (distance < 0.04f)
            return false;

        var bottom = from + Vector3.up * 0.43f;
        var top = from + Vector3.up * 1.58f;
        var raw = Physics.CapsuleCastNonAlloc(bottom, top, 0.29f, delta / distance,
            edgeProbeBuffer, distance, ~4, QueryTriggerInteraction.Ignore);
        if (raw >= edgeProbeBuffer.Length) return true;
        for (var i = 0; i < raw; i++)
        {
            var hit = edgeProbeBuffer[i];
            var collider = hit.collider;
            if (collider == null || IsOwn(collider) || IgnoreFlagSphere(collider) ||
                collider.GetComponentInParent<Unit>() != null)
            {
                continue;
            }
            if (collider.attachedRigidbody != null && !collider.attachedRigidbody.isKinematic)
                continue;
            // The floor itself is a cast hit. Walking over small kerbs is okay
            // when the upper body capsule is not hitting an obstacle.
            if (hit.normal.y > 0.76f && hit.point.y <= Mathf.Min(from.y, to.y) + MaxTraversableStep)
                continue;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Best-first grid search centred on the start's floor, with GridSize cells per side GridStep
    /// apart, ordered by cost so far plus straight-line cell distance. Cells are probed lazily.
    /// Moves under about 2.35 m (5.5 squared) are not planned.
    /// </summary>
    bool TryBuildRoute(Vector3 start, Vector3 destination)
    {
        route.Clear();
        if (!FindFloor(start, out var sourceFloor))
            return false;

        var step = GridStep;
        var origin = new Vector3(start.x, sourceFloor, start.z);
        var delta = WalkPathUtil.Horizontal(destination - origin);
        if (delta.sqrMagnitude < 5.5f)
            return false;

        // The goal is pulled in to at most 11.5 m, and 1 m short of the destination, then clamped
        // into the grid, so a far objective still gives a reachable cell.
        var goal = origin + delta.normalized *
                   Mathf.Min(11.5f, delta.magnitude - 1f);
        var mid = GridSize / 2;
        var gx = Mathf.Clamp(mid + Mathf.RoundToInt((goal.x - origin.x) / step), 0, GridSize - 1);
        var gy = Mathf.Clamp(mid + Mathf.RoundToInt((goal.z - origin.z) / step), 0, GridSize - 1);
        var goalIndex = gy * GridSize + gx;
        var startIndex = mid * GridSize + mid;
        var cellCount = GridSize * GridSize;
        var status = new byte[cellCount]; // 0 unknown, 1 clear, 2 blocked
        var groundY = new float[cellCount];
        var scores = new float[cellCount];
        var heuristics = new float[cellCount];
        var parents = new int[cellCount];
        var open = new bool[cellCount];
        var closed = new bool[cellCount];
        // The heuristics array holds the ordering value (cost plus distance), not the bare
        // distance.
        for (var i = 0; i < cellCount; i++) { scores[i] = float.PositiveInfinity; heuristics[i] = float.PositiveInfinity; parents[i] = -1; }
        status[startIndex] = 1;
        groundY[startIndex] = sourceFloor;
        open[startIndex] = true;
        scores[startIndex] = 0f;
        heuristics[startIndex] = GridDistance(mid, mid, gx, gy);

        var bestIndex = startIndex;
        var bestCost = GridDistance(mid, mid, gx, gy);
        var exact = false;
        for (var expansion = 0; expansion < SearchMaxExpansions; expansion++)
        {
            // Small grids make a linear-scan queue cheaper than allocating a
            // generic queue every frame.
            var current = -1;
            var currentScore = float.PositiveInfinity;
            for (var i = 0; i < cellCount; i++)
            {
                if (!open[i] || heuristics[i] >= currentScore)
                    continue;
                currentScore = heuristics[i];
                current = i;
            }
            if (current < 0)
                break;

            open[current] = false;
            closed[current] = true;
            if (current == goalIndex)
            {
                bestIndex = current;
                exact = true;
                break;
            }

            var cx = current % GridSize;
            var cy = current / GridSize;
            var goalDistance = GridDistance(cx, cy, gx, gy);
            // The fallback best cell must be at least 0.1 cells closer to the goal than the
            // previous best and at least 1.2 cost units from the start, so adjacent cells do not
            // become a one-step route.
            if (goalDistance + 0.1f < bestCost && scores[current] >= 1.2f)
            {
                bestCost = goalDistance;
                bestIndex = current;
            }

            for (var oy = -1; oy <= 1; oy++)
            for (var ox = -1; ox <= 1; ox++)
            {
                if (ox == 0 && oy == 0)
                    continue;
                var nx = cx + ox;
                var ny = cy + oy;
                if (nx < 0 || ny < 0 || nx >= GridSize || ny >= GridSize)
                    continue;
                var next = ny * GridSize + nx;
                if (closed[next] || !CanUseGridCell(next, origin, step, GridSize, mid, status, groundY))
                    continue;
                // Do not squeeze diagonally between two diagonal obstacles.
                if (ox != 0 && oy != 0)
                {
                    var a = cy * GridSize + nx;
                    var b = ny * GridSize + cx;
                    if (!CanUseGridCell(a, origin, step, GridSize, mid, status, groundY) ||
                        !CanUseGridCell(b, origin, step, GridSize, mid, status, groundY))
                    {
                        continue;
                    }
                }
                if (Mathf.Abs(groundY[current] - groundY[next]) > MaxTraversableStep)
                    continue;

                var from = CellPosition(current, origin, step, GridSize, mid, groundY[current]);
                var to = CellPosition(next, origin, step, GridSize, mid, groundY[next]);
                // Cost is 1 straight or 1.4142 diagonal, plus 0.4 per metre of height change, plus
                // the failed-route penalty, plus 0.12 for cells more than 0.4 m on the side
                // opposite the preferred hand.
                var stepCost = (ox == 0 || oy == 0 ? 1f : 1.4142f) +
                              Mathf.Abs(groundY[current] - groundY[next]) * 0.4f;
                stepCost += FailedRoutePenalty(to);
                if (Vector3.Dot(WalkPathUtil.Horizontal(to - origin),
                        Vector3.Cross(Vector3.up, delta.normalized)) * chosenSide < -0.4f)
                    stepCost += 0.12f;
                var tentative = scores[current] + stepCost;
                // The expensive midpoint floor, capsule and body-cast probes run only after a move
                // is known to improve the neighbour's cost.
                if (tentative >= scores[next])
                    continue;

                var midpoint = (from + to) * 0.5f;
                if (!FindFloor(midpoint, out var midpointFloor) ||
                    Mathf.Abs(midpointFloor - from.y) > MaxTraversableStep ||
                    Mathf.Abs(midpointFloor - to.y) > MaxTraversableStep)
                {
                    continue;
                }
                midpoint.y = midpointFloor;
                if (!ClearAt(midpoint))
                    continue;
                if (BlocksBodyBetween(from, to))
                    continue;

                parents[next] = current;
                scores[next] = tentative;
                heuristics[next] = tentative + GridDistance(nx, ny, gx, gy);
                open[next] = true;
            }
        }

        // Triggered when nothing was reached, or the goal was missed and the best cell is not at
        // least one cell closer than the start was.
        if (bestIndex == startIndex || (!exact && bestCost > GridDistance(mid, mid, gx, gy) - 1f))
        {
            // The destination is beyond the legal grid or entirely sealed. Search for a
            // cleared mutually-reachable sideways lane rather than immediately
            // falling back to a wall-pinned speed command.
            var toward = delta.normalized;
            var lateral = Vector3.Cross(Vector3.up, toward).normalized;
            var detour = -1;
            var detourScore = float.NegativeInfinity;
            for (var i = 0; i < cellCount; i++)
            {
                if (!closed[i] || i == startIndex || float.IsInfinity(scores[i]))
                    continue;
                var p = CellPosition(i, origin, step, GridSize, mid, groundY[i]);
                var offset = WalkPathUtil.Horizontal(p - origin);
                var forward = Vector3.Dot(offset, toward);
                var offLine = Mathf.Abs(Vector3.Dot(offset, lateral));
                // Detour cells must be reached, not behind by more than 0.75 m, 2.25 to 7.5 m to
                // the side and at least 2.5 m away. The score favours sideways, then forward, and
                // penalises cost and failures. Example: 3 m off-line, 1 m forward, cost 4 scores
                // 3.3 + 0.48 − 1.08 = 2.7.
                if (forward < -0.75f || offLine < 2.25f ||
                    offLine > 7.5f || offset.sqrMagnitude < 6.25f)
                {
                    continue;
                }
                var candidateScore = offLine * 1.1f + forward * 0.48f - scores[i] * 0.27f -
                             FailedRoutePenalty(p) * 0.8f;
                if (candidateScore > detourScore)
                {
                    detourScore = candidateScore;
                    detour = i;
                }
            }
            if (detour < 0)
                return false;
            bestIndex = detour;
            if (FlagRunnerManager.Diagnostics && Time.time >= nextCrowdDiagnostic)
            {
                Debug.Log("[Attrition Flag AI] Using a cleared sideways detour around wide scenery.");
                nextCrowdDiagnostic = Time.time + 4f;
            }
        }

        route.Clear();
        var reversed = new List<Vector3>(12);
        var index = bestIndex;
        var limit = 0;
        // Walks parent links back from the chosen cell; the count limit ends the loop if the links
        // never reach the start, and the start cell itself is not added.
        while (index != startIndex && index != -1 && limit++ < cellCount)
        {
            reversed.Add(CellPosition(index, origin, step, GridSize, mid, groundY[index]));
            index = parents[index];
        }
        reversed.Reverse();
        if (reversed.Count == 0)
            return false;
        route.AddRange(reversed);
        return true;
    }

    // Probe only the cell being expanded, caching the result per search.
    bool CanUseGridCell(int index, Vector3 center, float step, int size, int mid,
                        byte[] status, float[] groundY)
    {
        if (status[index] != 0)
            return status[index] == 1;

        var x = index % size;
        var y = index / size;
        var point = center + new Vector3((x - mid) * step, 0f, (y - mid) * step);
        var found = FindFloor(point, out var floor) &&
                    Mathf.Abs(floor - center.y) < 2.6f;
        if (found)
        {
            point.y = floor;
            found = ClearAt(point);
        }
        status[index] = found ? (byte)1 : (byte)2;
        groundY[index] = floor;
        return found;
    }

    /// <summary>
    /// Converts a row-major index back to a world point; index mid × size + mid, the start cell,
    /// maps to center itself.
    /// </summary>
    static Vector3 CellPosition(int index, Vector3 center, float step, int size, int mid, float y)
    {
        var x = index % size;
        var row = index / size;
        return new Vector3(center.x + (x - mid) * step, y,
            center.z + (row - mid) * step);
    }

    /// <summary>
    /// Euclidean distance in cells, used both as the search heuristic and to judge progress toward
    /// the goal cell.
    /// </summary>
    static float GridDistance(int x, int y, int gx, int gy)
    {
        var dx = gx - x;
        var dy = gy - y;
        return Mathf.Sqrt(dx * dx + dy * dy);
    }
}
