// Stand-in for the game's units (Landfall.TABS Unit, DataHandler, MovementHandler, RotationHandler, UnitBlueprint; Landfall.TABS.AI UnitAPI; Landfall.TABS.Workshop Entity): plain walkers and a plain unit AI.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Landfall.TABS.AI;
using Landfall.TABS.GameState;
using Landfall.TABS.Workshop;
using TFBGames;
using UnityEngine;

namespace Landfall.TABS.Workshop
{
    public class Entity
    {
        public string Name;
    }
}

namespace Landfall.TABS
{
    public class Unit : MonoBehaviour
    {
        public Team Team;
        public DataHandler data;
        public UnitAPI api;
        public UnitBlueprint unitBlueprint;
        public bool IsRider;
        public bool IsRemotelyControlled;
    }

    public class MovementInput
    {
        public Vector3 inputDirection;
    }

    public class DataHandler : MonoBehaviour
    {
        public Unit unit;
        public Rigidbody mainRig;
        public Rigidbody torso;
        public bool Dead;
        public DataHandler targetData;
        public bool inRange;
        public bool CanSeeTarget;
        public bool isGrounded = true;
        public float fallTime;
        public bool playingStaticAnim;
        public MovementInput input = new MovementInput();
        public Transform characterForwardObject;
        public Transform groundedMovementDirectionObject;
    }

    public class MovementHandler : MonoBehaviour
    {
        private const float Acceleration = 10f;
        // A walker's width: no closer to scenery than the plug-in's widest probe (0.32 m, the chest), with a margin.
        private const float Clearance = 0.35f;
        private readonly Dictionary<Rigidbody, Vector3> restPlaces = new Dictionary<Rigidbody, Vector3>();
        private readonly RaycastHit[] scenery = new RaycastHit[16];
        private Vector3 lastHip;
        public DataHandler data;
        public Vector3 force;

        private void Start()
        {
            foreach (Rigidbody part in GetComponentsInChildren<Rigidbody>(true)) restPlaces[part] = part.transform.localPosition;
            lastHip = data.mainRig.position;
        }

        /// <summary>
        /// A walker does not pass through scenery: a hip step that comes within its width of a
        /// static collider is taken back, with the part of the velocity that goes into it. The body
        /// holds together: the root follows the hip, and every part keeps its place and the hip's
        /// velocity.
        /// </summary>
        private void FixedUpdate()
        {
            Vector3 step = data.mainRig.position - lastHip;
            int count = step.sqrMagnitude > 1e-8f ?
                Physics.SphereCastNonAlloc(lastHip, Clearance, step, scenery, step.magnitude, ~0, QueryTriggerInteraction.Ignore) : 0;
            for (int i = 0; i < count; i++)
            {
                Vector3 normal = scenery[i].normal;
                if (scenery[i].collider.attachedRigidbody != null || normal.y >= 0.5f) continue;
                data.mainRig.position = lastHip;
                data.mainRig.velocity -= normal * Mathf.Min(0f, Vector3.Dot(data.mainRig.velocity, normal));
                break;
            }
            lastHip = data.mainRig.position;
            Vector3 hipRest = restPlaces[data.mainRig];
            Vector3 drift = data.mainRig.position - (transform.position + transform.rotation * Vector3.Scale(transform.lossyScale, hipRest));
            transform.position += drift;
            foreach (var part in restPlaces)
            {
                part.Key.transform.localPosition = part.Value;
                if (!part.Key.isKinematic) part.Key.velocity = data.mainRig.velocity;
            }
            Move();
        }

        /// <summary>
        /// The stride: force comes from the movement input and is read twice, for the hip and the
        /// torso. A dead unit stops.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Move()
        {
            if (data.Dead)
            {
                data.mainRig.velocity = Vector3.zero;
                return;
            }
            force = data.input.inputDirection * Acceleration;
            data.mainRig.AddForce(force, ForceMode.Acceleration);
            data.torso.AddForce(force, ForceMode.Acceleration);
        }
    }

    public class RotationHandler : MonoBehaviour
    {
        private const float DegreesPerSecond = 270f;
        public DataHandler data;

        private void FixedUpdate() => BatchedFixedUpdate();

        /// <summary>
        /// Turns the body about up toward the look and travel directions, at a limited rate.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void BatchedFixedUpdate()
        {
            if (data.Dead) return;
            Vector3 target = data.characterForwardObject.forward + data.groundedMovementDirectionObject.forward;
            target.y = 0f;
            Vector3 facing = transform.forward;
            facing.y = 0f;
            if (target.sqrMagnitude < 1e-4f || facing.sqrMagnitude < 1e-4f) return;
            float angle = Vector3.Dot(facing.normalized, target.normalized);
            float turn = Mathf.Acos(Mathf.Clamp(angle, -1f, 1f)) * Mathf.Rad2Deg * Mathf.Sign(Vector3.Cross(facing, target).y);
            float step = DegreesPerSecond * Time.fixedDeltaTime;
            transform.rotation = Quaternion.AngleAxis(Mathf.Clamp(turn, -step, step), Vector3.up) * transform.rotation;
        }
    }

    public class UnitBlueprint : UnityEngine.Object
    {
        public Entity Entity;
        public GameObject UnitBase;

        /// <summary>
        /// A walker of this type: a root with Unit, DataHandler, UnitAPI, MovementHandler and
        /// RotationHandler; hip, torso, legs and feet, each with a Rigidbody and a BoxCollider. A
        /// given reference is registered for the new unit. No unit base, no unit.
        /// </summary>
        public GameObject[] Spawn(Vector3 position, Quaternion rotation, Team team, float size, string runtimeReference)
        {
            if (!UnitBase) return new GameObject[0];
            var root = new GameObject(UnitBase.name);
            root.transform.position = position;
            root.transform.rotation = rotation;
            root.transform.localScale = Vector3.one * size;
            Rigidbody hip = Part(root, "Hip", new Vector3(0f, 1f, 0f), new Vector3(0.5f, 0.3f, 0.3f), false);
            Rigidbody torso = Part(root, "Torso", new Vector3(0f, 1.5f, 0f), new Vector3(0.6f, 0.6f, 0.35f), false);
            foreach (float side in new[] { -0.15f, 0.15f })
            {
                Part(root, side < 0f ? "LegLeft" : "LegRight", new Vector3(side, 0.55f, 0f), new Vector3(0.18f, 0.6f, 0.18f), true);
                Part(root, side < 0f ? "FootLeft" : "FootRight", new Vector3(side, 0.1f, 0.08f), new Vector3(0.18f, 0.2f, 0.3f), true);
            }
            var look = new GameObject("CharacterForward");
            look.transform.SetParent(root.transform, false);
            var travel = new GameObject("GroundedMovementDirection");
            travel.transform.SetParent(root.transform, false);
            Unit unit = root.AddComponent<Unit>();
            DataHandler data = root.AddComponent<DataHandler>();
            unit.Team = team;
            unit.data = data;
            unit.unitBlueprint = this;
            data.unit = unit;
            data.mainRig = hip;
            data.torso = torso;
            data.characterForwardObject = look.transform;
            data.groundedMovementDirectionObject = travel.transform;
            unit.api = root.AddComponent<UnitAPI>();
            root.AddComponent<MovementHandler>().data = data;
            root.AddComponent<RotationHandler>().data = data;
            if (runtimeReference != null) ServiceLocator.GetService<RuntimeReferenceService>()?.Register(runtimeReference, unit);
            return new[] { root };
        }

        private static Rigidbody Part(GameObject root, string name, Vector3 place, Vector3 size, bool carried)
        {
            var part = new GameObject(name);
            part.transform.SetParent(root.transform, false);
            part.transform.localPosition = place;
            part.transform.localScale = size;
            part.AddComponent<BoxCollider>();
            Rigidbody body = part.AddComponent<Rigidbody>();
            body.mass = size.x * size.y * size.z * 100f;
            body.drag = 5f;
            body.isKinematic = carried;
            return body;
        }
    }
}

namespace Landfall.TABS.AI
{
    public class UnitAPI : MonoBehaviour
    {
        private Unit m_unit;
        public bool IsPossessed;

        private void Awake() => m_unit = GetComponent<Unit>();

        /// <summary>
        /// The game's own unit AI, plain: in battle each living unit targets the nearest living
        /// enemy, looks at it and walks to it, stopping within 2 m.
        /// </summary>
        private void Update()
        {
            DataHandler data = m_unit.data;
            if (data.Dead) return;
            var mode = ServiceLocator.GetService<GameMode.GameModeService>()?.CurrentGameMode;
            if (!GameStateManager.InBattle() || mode == null || mode.BattleOver)
            {
                data.targetData = null;
                SetMovementSpeed(0f, false);
                return;
            }
            Vector3 here = data.mainRig.position;
            Unit enemy = FindObjectsOfType<Unit>().Where(u => u.Team != m_unit.Team && !u.data.Dead)
                .OrderBy(u => (u.data.mainRig.position - here).sqrMagnitude).FirstOrDefault();
            data.targetData = enemy != null ? enemy.data : null;
            if (enemy == null)
            {
                SetMovementSpeed(0f, false);
                return;
            }
            Vector3 toEnemy = enemy.data.mainRig.position - here;
            data.inRange = toEnemy.magnitude <= 2f;
            data.CanSeeTarget = !Physics.RaycastAll(here, toEnemy, toEnemy.magnitude)
                .Any(hit => hit.collider.attachedRigidbody == null);
            SetLookDirection(toEnemy, false);
            SetMovementSpeed(data.inRange ? 0f : 1f, false);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetLookDirection(Vector3 direction, bool overrideOthers)
        {
            direction.y = 0f;
            if (direction.sqrMagnitude > 1e-6f) m_unit.data.characterForwardObject.rotation = Quaternion.LookRotation(direction);
        }

        /// <summary>
        /// The movement input runs along the look direction, scaled by the speed.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetMovementSpeed(float speed, bool overrideOthers)
        {
            DataHandler data = m_unit.data;
            data.input.inputDirection = data.characterForwardObject.forward * speed;
            if (data.input.inputDirection.sqrMagnitude > 1e-6f)
                data.groundedMovementDirectionObject.rotation = Quaternion.LookRotation(data.input.inputDirection);
        }
    }
}
