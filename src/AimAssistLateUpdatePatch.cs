using PerfectRandom.Sulfur.Core.Units;
using PerfectRandom.Sulfur.Core.Weapons;
using Branedor.Sulfur.DeadeyeInstinct.Config;
using Branedor.Sulfur.DeadeyeInstinct.Game;
using Branedor.Sulfur.DeadeyeInstinct.Runtime;
using Branedor.Sulfur.DeadeyeInstinct.Targeting;
using UnityEngine;

namespace Branedor.Sulfur.DeadeyeInstinct
{
    /// <summary>
    /// Harmony patches on AimAssist. The prefix resolves the tuning and runs HardLock, the scan
    /// postfix replaces the game's target choice, and the postfix writes the Magnet or Natural turn
    /// to rotationPullDelta. Turns are in look-input units: x yaw to the right, y pitch up.
    /// </summary>
    internal static class AimAssistLateUpdatePatch
    {
        private static Unit trackedTarget;
        /// <summary>
        /// Smoothing state of the two modes. It is dropped whenever the assist stops acting.
        /// </summary>
        private static Vector2 magnetPull, naturalAssist, naturalDirection;
        private static Unit magnetReleasedTarget;

        /// <summary>
        /// The aim assist's camera, recorded by Prefix each frame.
        /// </summary>
        internal static Camera FrameCamera { get; private set; }

        internal static Unit CurrentTrackedTargetForDebug { get { return IsActing() ? trackedTarget : null; } }

        /// <summary>
        /// AssistSwitch.Active already folds in EnableMod, EnableAimbot, the toggle and the hold key.
        /// </summary>
        internal static bool IsActing()
        {
            return AssistSwitch.Active && GameAccess.IsPlaying(GameAccess.Manager());
        }

        /// <summary>
        /// Returns false, which skips the game's LateUpdate, only while HardLock holds a target.
        /// </summary>
        public static bool Prefix(AimAssist __instance)
        {
            DeadeyeInstinctPlugin.Tuning.Resolve();
            FrameCamera = GameAccess.CameraOf(__instance);
            trackedTarget = null;
            Unit target;
            Vector3 point;
            if (DeadeyeInstinctPlugin.Tuning.Mode != AssistMode.HardLock
                || !HardLockController.TryUpdateFromCamera(FrameCamera, out target, out point))
            {
                return true;
            }

            trackedTarget = target;
            if (GameAccess.TrackedTarget != null) GameAccess.TrackedTarget(__instance) = target;
            if (GameAccess.TrackedTargetPoint != null) GameAccess.TrackedTargetPoint(__instance) = point;
            // HardLock has already turned the camera, so the game's own pull must not add to it.
            __instance.rotationPullDelta = Vector2.zero;
            return false;
        }

        public static void ScanPostfix(AimAssist __instance)
        {
            if (!IsActing()) PullTargetSelector.Reset();
            else PullTargetSelector.AfterOfficialScan(__instance);
        }

        public static void Postfix(AimAssist __instance)
        {
            Tuning tuning = DeadeyeInstinctPlugin.Tuning;
            if (tuning.Mode == AssistMode.HardLock) return;
            if (!IsActing())
            {
                // The game's values stay as they are.
                magnetPull = naturalAssist = naturalDirection = Vector2.zero;
                magnetReleasedTarget = null;
                return;
            }

            trackedTarget = GameAccess.TrackedTarget != null ? GameAccess.TrackedTarget(__instance) : null;
            InputReaderUpdatePatch.InputSnapshot input;
            // Without a snapshot of this aim assist's reader, the default counts as no input.
            if (!InputReaderUpdatePatch.TryGetSnapshot(__instance, out input)) input = default(InputReaderUpdatePatch.InputSnapshot);
            Vector2 official = __instance.rotationPullDelta;
            if (tuning.Mode == AssistMode.Magnet)
            {
                bool onWeakspot;
                Vector2 pull = MagnetTurn(__instance, input, tuning, out onWeakspot);
                bool keepOfficial = input.GamepadUsed && !(onWeakspot && tuning.MagnetWeakspotOverrideOfficialPull);
                __instance.rotationPullDelta = keepOfficial ? official + pull : pull;
            }
            else
            {
                Vector2 assist = NaturalTurn(__instance, input, tuning);
                __instance.rotationPullDelta = input.GamepadUsed && tuning.NaturalKeepOfficialGamepadPull ? official + assist : assist;
            }
        }

        private static Vector2 MagnetTurn(AimAssist aimAssist, InputReaderUpdatePatch.InputSnapshot input, Tuning tuning, out bool onWeakspot)
        {
            onWeakspot = false;
            Vector2 aim = Vector2.zero;
            Camera camera = FrameCamera;
            bool hasTarget = trackedTarget != null && camera != null && GameAccess.TrackedTargetPoint != null;
            float reach = 0f;
            if (hasTarget)
            {
                Vector3 eye = camera.transform.position;
                Vector3 point = GameAccess.TrackedTargetPoint(aimAssist);
                Bounds anchor;
                bool fromShapes;
                if (TargetGeometry.TryGetAnchor(trackedTarget, out anchor, out fromShapes)) point = Vector3.Lerp(point, anchor.center, tuning.MagnetCenterBias);
                Vector3 weakspot;
                float multiplier;
                if (tuning.MagnetPreferWeakspot && Weakspots.TryGetAimPoint(trackedTarget, eye, point, out weakspot, out multiplier))
                {
                    point = Vector3.Lerp(point, weakspot, tuning.MagnetWeakspotBias);
                    onWeakspot = true;
                }

                float angle, distance;
                Vector2 toTarget = TurnToward(camera, point, out angle, out distance);
                reach = toTarget.magnitude;
                // Once a target has left the outer bubble, the magnet takes hold of it again only
                // inside it by the snap-back padding; a newly tracked target starts unreleased.
                if (angle > tuning.OuterBubbleAngleDegrees) magnetReleasedTarget = trackedTarget;
                else if (angle <= tuning.OuterBubbleAngleDegrees - tuning.MagnetSnapBackAnglePadding) magnetReleasedTarget = null;
                float strength = magnetReleasedTarget == trackedTarget ? 0f
                    : BubbleStrength(tuning, angle, tuning.MagnetOuterEdgeStrength, tuning.MagnetEdgeSofteningPower)
                        * DistanceScale(aimAssist, tuning, distance) * MagnetInputScale(input, toTarget, tuning);
                aim = Vector2.ClampMagnitude(toTarget, TurnLimit(tuning, strength));
            }
            else
            {
                magnetReleasedTarget = null;
            }

            // The pull follows its aim at MagnetSmoothing and dies away at MagnetReleaseSmoothing.
            float rate = aim.sqrMagnitude >= magnetPull.sqrMagnitude ? tuning.MagnetSmoothing : tuning.MagnetReleaseSmoothing;
            magnetPull = Vector2.Lerp(magnetPull, aim, 1f - Mathf.Exp(-rate * Time.deltaTime));
            // The smoothed pull never turns past the aim point.
            if (hasTarget) magnetPull = Vector2.ClampMagnitude(magnetPull, reach);
            return magnetPull;
        }

        /// <summary>
        /// No input gives 0 and movement alone MagnetMovementOnlyScale. Look input gives 1, less
        /// when it points away from the target.
        /// </summary>
        private static float MagnetInputScale(InputReaderUpdatePatch.InputSnapshot input, Vector2 toTarget, Tuning tuning)
        {
            if (!input.PlayerInputActive) return 0f;
            if (!input.LookInputActive) return tuning.MagnetMovementOnlyScale;
            Vector2 look = input.EffectiveLookInput;
            if (!tuning.MagnetAllowLookAwayEscape || look.magnitude < tuning.MagnetLookAwayThreshold) return 1f;
            // 0 for look input across or toward the target, 1 for straight away from it.
            float away = Mathf.Clamp01(-Vector2.Dot(look.normalized, toTarget.normalized));
            float scale = Mathf.Lerp(1f, tuning.MagnetLookAwayMinScale, Mathf.Pow(away, tuning.MagnetLookAwayCurvePower));
            // While the player also moves, MagnetLookAwayMovementScale of the escape is given back.
            return input.MoveInputActive ? Mathf.Lerp(scale, 1f, tuning.MagnetLookAwayMovementScale) : scale;
        }

        private static Vector2 NaturalTurn(AimAssist aimAssist, InputReaderUpdatePatch.InputSnapshot input, Tuning tuning)
        {
            float dt = Time.deltaTime;
            Vector2 aim = Vector2.zero;
            Camera camera = FrameCamera;
            Vector2 look = input.EffectiveLookInput;
            bool looking = input.LookInputActive && look.magnitude >= tuning.NaturalMinLookInput;
            if (trackedTarget != null && camera != null && GameAccess.TrackedTargetPoint != null)
            {
                float angle, distance;
                Vector2 toTarget = TurnToward(camera, GameAccess.TrackedTargetPoint(aimAssist), out angle, out distance);
                naturalDirection = Vector2.Lerp(naturalDirection, toTarget.normalized, 1f - Mathf.Exp(-tuning.NaturalDirectionSmoothing * dt));
                Vector2 direction = naturalDirection.normalized;
                float strength = BubbleStrength(tuning, angle, tuning.NaturalOuterEdgeStrength, 0f) * DistanceScale(aimAssist, tuning, distance);
                if (looking)
                {
                    // The look input splits into a part toward the target and a part across it. The
                    // toward part is helped, a part away is damped and the across part is bent
                    // toward the target.
                    float toward = Vector2.Dot(look, direction);
                    float across = (look - direction * toward).magnitude;
                    float along = toward > 0f ? toward * tuning.NaturalTowardAssist : -toward * tuning.NaturalAwayDamping;
                    aim = direction * ((along + across * tuning.NaturalSideAssist) * strength);
                    aim = Vector2.ClampMagnitude(aim, Mathf.Min(tuning.NaturalMaxInputFraction * look.magnitude,
                        Mathf.Min(TurnLimit(tuning, strength), toTarget.magnitude)));
                }
                else if (input.MoveInputActive)
                {
                    aim = Vector2.ClampMagnitude(toTarget, TurnLimit(tuning, strength * tuning.NaturalMovementOnlyScale));
                }
            }
            else
            {
                naturalDirection = Vector2.zero;
            }

            bool growing = aim.sqrMagnitude >= naturalAssist.sqrMagnitude;
            float follow = 1f - Mathf.Exp(-(growing ? tuning.NaturalSmoothing : tuning.NaturalReleaseSmoothing) * dt);
            // The release curve lets go of most of the assist in the first frames after the input
            // ends; a larger power lets go faster.
            if (!growing) follow = Mathf.Pow(follow, 1f / Mathf.Max(0.01f, tuning.NaturalReleaseCurvePower));
            naturalAssist = Vector2.Lerp(naturalAssist, aim, follow);
            return naturalAssist.magnitude < tuning.NaturalMinDeltaPerFrame ? Vector2.zero : naturalAssist;
        }

        /// <summary>
        /// The turn that faces the point, with the angle between the view and the point and its
        /// distance.
        /// </summary>
        private static Vector2 TurnToward(Camera camera, Vector3 point, out float angle, out float distance)
        {
            Transform view = camera.transform;
            Vector3 offset = point - view.position;
            distance = offset.magnitude;
            angle = Vector3.Angle(view.forward, offset);
            float ahead = Vector3.Dot(offset, view.forward);
            return new Vector2(
                Mathf.Atan2(Vector3.Dot(offset, view.right), ahead),
                Mathf.Atan2(Vector3.Dot(offset, view.up), ahead)) * Mathf.Rad2Deg;
        }

        /// <summary>
        /// Full strength within the inner bubble, none beyond the outer one. Between them it falls
        /// with BubbleCurvePower to edgeStrength, and a softening power above 0 softens it near the
        /// outer edge.
        /// </summary>
        private static float BubbleStrength(Tuning tuning, float angle, float edgeStrength, float softeningPower)
        {
            if (angle <= tuning.InnerBubbleAngleDegrees) return 1f;
            if (angle > tuning.OuterBubbleAngleDegrees) return 0f;
            float edge = Mathf.InverseLerp(tuning.InnerBubbleAngleDegrees, tuning.OuterBubbleAngleDegrees, angle);
            float fall = Mathf.Pow(1f - edge, tuning.BubbleCurvePower) * Mathf.Pow(1f - edge * edge, softeningPower);
            return Mathf.Lerp(edgeStrength, 1f, fall);
        }

        /// <summary>
        /// 1 at the eye, falling to 0 at the aim assist's current max distance. 1 when that
        /// distance is unknown.
        /// </summary>
        private static float DistanceScale(AimAssist aimAssist, Tuning tuning, float distance)
        {
            float maxDistance = GameAccess.CurrentMaxDistance != null ? GameAccess.CurrentMaxDistance(aimAssist) : 0f;
            if (maxDistance <= 0f) return 1f;
            return Mathf.Pow(1f - Mathf.Clamp01(distance / maxDistance), tuning.DistanceFalloffPower);
        }

        private static float TurnLimit(Tuning tuning, float strength)
        {
            return Mathf.Min(tuning.RotationDeltaPerSecond * tuning.AssistCoefficient * strength * Time.deltaTime, tuning.MaxRotationDeltaPerFrame);
        }
    }
}
