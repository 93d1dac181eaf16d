// Stand-in for the game's units, stats, input reader and weapons (PerfectRandom.Sulfur.Core.Units,
// .Stats, .Input, .Weapons): only the members that the plugin and the host call, with the plain
// behaviour that shared/host.md gives them.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using PerfectRandom.Sulfur.Core.Movement;
using PerfectRandom.Sulfur.Core.Stats;
using PerfectRandom.Sulfur.Core.Units;
using UnityEngine;

namespace PerfectRandom.Sulfur.Core.Stats
{
    public enum EntityAttributes { MaxHealth = 60 }

    public sealed class UnitStats
    {
        public readonly Dictionary<EntityAttributes, float> Values = new Dictionary<EntityAttributes, float>();
        public float GetAttribute(EntityAttributes attribute) { float value; return Values.TryGetValue(attribute, out value) ? value : 0f; }
    }
}

namespace PerfectRandom.Sulfur.Core.Units
{
    public enum UnitState { Alive, Dead }
    public enum FactionIds { Player, Enemy }

    public class Unit : MonoBehaviour
    {
        public FactionIds faction = FactionIds.Enemy;
        public float health = 100f;
        public bool isInvisible, isInvulnerable;
        public Collider mainCollider;
        public Hitmesh hitmesh;

        public UnitState UnitState { get; set; }
        public bool IsProtectedNpc { get; set; }
        public bool Targetable { get; set; } = true;
        public bool IsPlayerFaction { get { return faction == FactionIds.Player; } }
        public UnitStats Stats { get; } = new UnitStats();

        public bool IsHostileTo(FactionIds other) { return faction != other; }
        public float GetCurrentHealth() { return health; }
        /// <summary>1.3 m above the unit's feet.</summary>
        public Vector3 GetPositionToAimAt() { return transform.position + new Vector3(0f, 1.3f, 0f); }
    }

    public sealed class Npc : Unit
    {
        public Collider hitmeshCollider;
    }
}

namespace PerfectRandom.Sulfur.Core.Weapons
{
    public sealed class AimAssist : MonoBehaviour
    {
        private Camera playerCamera;
        private Unit trackedTarget;
        private Vector3 trackedTargetPoint;
        private float currentMaxDistance;
        private int scanIntervalFrames = 3;
        private float maxAssistDistance = 50f;
        private float minAimDot = 0.8f;
        private float distanceVsDotBlend = 0.03f;
        private float scoreThreshold = 0.1f;
        private float hysteresisBonus = 1.005f;
        private float adsDistanceMultiplier = 1.5f;
        private float frictionStrength = 0.05f;
        private float magnetismInnerSizeFraction = 0.5f;
        public Vector2 rotationPullDelta;

        /// <summary>Host: the camera this assist aims with.</summary>
        public void Setup(Camera camera) { playerCamera = camera; }
        /// <summary>Host: the unit it tracks, for the status line.</summary>
        public Unit TrackedTarget { get { return trackedTarget; } }

        private void LateUpdate()
        {
            currentMaxDistance = maxAssistDistance;
            if (Time.frameCount % Mathf.Max(1, scanIntervalFrames) == 0) ScanForTarget();
            ExtendedCameraController controller = playerCamera.GetComponentInParent<ExtendedCameraController>();
            if (trackedTarget == null || controller == null) { rotationPullDelta = Vector2.zero; return; }
            trackedTargetPoint = trackedTarget.GetPositionToAimAt();
            rotationPullDelta = controller.AnglesTo(trackedTargetPoint) * frictionStrength;
        }

        /// <summary>The alive NPC nearest the view direction, within minAimDot and currentMaxDistance.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ScanForTarget()
        {
            trackedTarget = null;
            float bestDot = minAimDot;
            foreach (Npc npc in StaticInstance<GameManager>.Instance.aliveNpcs)
            {
                Vector3 toAim = npc.GetPositionToAimAt() - playerCamera.transform.position;
                float dot = Vector3.Dot(toAim.normalized, playerCamera.transform.forward);
                if (toAim.magnitude <= currentMaxDistance && dot >= bestDot) { bestDot = dot; trackedTarget = npc; }
            }
        }
    }

    public class Holdable : MonoBehaviour
    {
        private bool bOwnerIsNpc;
    }

    /// <summary>Fires while the trigger is down: full auto every 0.1 s, semi auto once a press.</summary>
    public sealed class Weapon : Holdable
    {
        private const float ShotInterval = 0.1f;
        private bool bIsOnCooldown, triggerDown, firedThisPress;
        private float cooldownEnd;
        public bool isReloading;
        public bool IsFullAutoEnabled { get; set; } = true;
        /// <summary>Host: for the status line.</summary>
        public int ShotsFired { get; private set; }
        public bool TriggerDown { get { return triggerDown; } }

        public void SetTrigger(bool down) { triggerDown = down; }

        /// <summary>The cooldown ends before LateUpdate, so a prefix on LateUpdate sees this frame's state.</summary>
        private void Update() { bIsOnCooldown = Time.time < cooldownEnd; }

        private void LateUpdate()
        {
            if (!triggerDown) { firedThisPress = false; return; }
            if (isReloading || bIsOnCooldown || (!IsFullAutoEnabled && firedThisPress)) return;
            ShotsFired++;
            firedThisPress = bIsOnCooldown = true;
            cooldownEnd = Time.time + ShotInterval - 0.001f;
            GetComponent<CameraRecoil>().Kick(1.5f);
        }
    }

    /// <summary>Applies each shot's kick to the camera (pitch up) in its LateUpdate.</summary>
    public sealed class CameraRecoil : MonoBehaviour
    {
        private ExtendedCameraController extendedCameraController;
        private float pendingKick;

        public void Setup(ExtendedCameraController controller) { extendedCameraController = controller; }
        public void Kick(float degrees) { pendingKick += degrees; }

        private void LateUpdate()
        {
            if (pendingKick == 0f) return;
            extendedCameraController.Turn(0f, pendingKick);
            pendingKick = 0f;
        }
    }
}

namespace PerfectRandom.Sulfur.Core.Input
{
    /// <summary>
    /// Reads look and movement input and turns the camera. On a gamepad it also turns the aim
    /// assist's pull into rotation and clears it.
    /// </summary>
    public sealed class InputReader : MonoBehaviour
    {
        public Weapons.AimAssist aimAssist;
        private Vector2 lookDelta, lookDeltaGamepad, movement;
        private bool gamepadUsed;
        private ExtendedCameraController cameraController;

        public bool GamepadUsed { get { return gamepadUsed; } }

        /// <summary>Host: mouse look in degrees a frame, gamepad look in degrees a second.</summary>
        public void SetInput(bool gamepad, Vector2 look, Vector2 move)
        {
            gamepadUsed = gamepad;
            lookDelta = gamepad ? Vector2.zero : look;
            lookDeltaGamepad = gamepad ? look : Vector2.zero;
            movement = move;
        }

        public void Setup(ExtendedCameraController controller, Weapons.AimAssist assist) { cameraController = controller; aimAssist = assist; }

        public Vector2 GetRawMovementInput() { return movement; }

        private void Update()
        {
            Vector2 pull = Vector2.zero;
            if (GamepadUsed)
            {
                pull = aimAssist.rotationPullDelta;
                aimAssist.rotationPullDelta = Vector2.zero;
            }
            Vector2 look = (gamepadUsed ? lookDeltaGamepad * Time.deltaTime : lookDelta) + pull;
            cameraController.Turn(look.x, look.y);
        }
    }
}
