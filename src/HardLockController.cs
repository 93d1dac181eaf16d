/*
 * Picks and holds a hard-lock target for the HardLock mode: each frame TryUpdateFromCamera scores
 * every eligible living NPC, turns the camera controller straight at the winner's aim point and
 * records the result in the static currentState. ApplyImmediateRecoilCompensation later re-aims at
 * that stored point after recoil has moved the camera, and other code reads CurrentState, for
 * instance to decide on auto-fire. Any failed check clears the state, so HasTarget false means no
 * lock for this frame.
 */
using System;
using System.Collections.Generic;
using PerfectRandom.Sulfur.Core;
using PerfectRandom.Sulfur.Core.Movement;
using PerfectRandom.Sulfur.Core.Stats;
using PerfectRandom.Sulfur.Core.Units;
using PerfectRandom.Sulfur.Core.Weapons;
using Branedor.Sulfur.DeadeyeInstinct.Config;
using Branedor.Sulfur.DeadeyeInstinct.Game;
using Branedor.Sulfur.DeadeyeInstinct.Targeting;
using UnityEngine;

namespace Branedor.Sulfur.DeadeyeInstinct
{
    internal static class HardLockController
    {
        internal struct HardLockTargetState
        {
            public bool HasTarget;
            public bool IsAligned;
            public Unit Target;
            public Vector3 TargetPoint;
            public float AngleDegrees;
            public float Distance;
            public float WeakspotMultiplier;
        }

        /// <summary>
        /// These paddings are the tolerances passed to TargetGeometry.IsNearAnchor; the tighter
        /// AimPositionPadding applies only to the game's own aim position in GetBasePoint.
        /// </summary>
        private const float PointPadding = 3.5f;
        private const float AimPositionPadding = 2.5f;
        private const float DefaultHardLockMaxDistanceCap = 90f;
        /// <summary>
        /// Used to normalise a weakspot multiplier into a 0..1 score; a point without a known
        /// weakspot scores 0.5 / 1.5, about 0.33.
        /// </summary>
        private const float MaxKnownWeakspotMultiplier = 1.5f;
        private const float UnknownWeakspotMultiplier = 0.5f;
        private const float MinimumLineOfSightDistance = 0.01f;
        private const EntityAttributes MaxHealthAttribute = (EntityAttributes)60;

        private static HardLockTargetState currentState;
        internal static HardLockTargetState CurrentState { get { return currentState; } }

        internal static void ClearRuntimeTarget()
        {
            currentState = new HardLockTargetState();
        }

        internal static bool IsActive()
        {
            return DeadeyeInstinctPlugin.ActiveMode() == AssistMode.HardLock && AimAssistLateUpdatePatch.IsActing();
        }

        internal static bool TryUpdateFromCamera(Camera camera, out Unit target, out Vector3 targetPoint)
        {
            target = null;
            targetPoint = Vector3.zero;

            GameManager manager = GameAccess.Manager();
            // A null camera, a non-HardLock mode, an idle assist or a locked camera all drop the
            // lock rather than keep a stale target.
            if (camera == null || !IsActive() || GameAccess.IsCameraLocked(manager))
            {
                ClearRuntimeTarget();
                return false;
            }

            HardLockTargetState selected;
            if (!TrySelectTarget(camera, manager, out selected))
            {
                ClearRuntimeTarget();
                return false;
            }

            // Without an ExtendedCameraController on the camera or its parents, the target is
            // still recorded but the view is not turned.
            ExtendedCameraController controller = CameraControllerOf(camera);
            if (controller != null)
            {
                RotateToward(controller, selected.TargetPoint);
            }

            // The angle is measured after rotating, so it reflects how far the camera still is
            // from the point; NaN or infinity counts as not aligned.
            selected.AngleDegrees = ComputeHardLockAngle(camera, selected.TargetPoint);
            // The threshold is floored at 0.01 degrees: with AutoFireMaxAngleDegrees at 0, a
            // target 0.005 degrees off still counts as aligned and one 0.02 degrees off does not.
            selected.IsAligned = !float.IsNaN(selected.AngleDegrees)
                && !float.IsInfinity(selected.AngleDegrees)
                && selected.AngleDegrees <= Mathf.Max(0.01f, Settings.AutoFireMaxAngleDegrees.Value);
            currentState = selected;

            target = selected.Target;
            targetPoint = selected.TargetPoint;
            return true;
        }

        /// <summary>
        /// Snaps the camera back onto the point stored this frame without reselecting a target; the
        /// stored target must still be eligible and its point still near its anchor, otherwise the
        /// lock is cleared.
        /// </summary>
        internal static void ApplyImmediateRecoilCompensation(CameraRecoil recoil)
        {
            if (!IsActive() || !Settings.HardLockRecoilCompensation.Value)
            {
                return;
            }

            GameManager manager = GameAccess.Manager();
            if (GameAccess.IsCameraLocked(manager))
            {
                return;
            }

            if (!currentState.HasTarget
                || !TargetFilter.IsEligible(currentState.Target)
                || !TargetGeometry.IsNearAnchor(currentState.Target, currentState.TargetPoint, PointPadding))
            {
                ClearRuntimeTarget();
                return;
            }

            // The camera comes from the aim assist's frame and the controller from the recoil
            // component; without either nothing turns, but the lock is kept.
            Camera camera = AimAssistLateUpdatePatch.FrameCamera;
            ExtendedCameraController controller = GameAccess.CameraControllerOf(recoil);
            if (camera == null || controller == null)
            {
                return;
            }

            RotateToward(controller, currentState.TargetPoint);
            currentState.AngleDegrees = ComputeHardLockAngle(camera, currentState.TargetPoint);
            currentState.IsAligned = currentState.AngleDegrees
                <= Mathf.Max(0.01f, Settings.AutoFireMaxAngleDegrees.Value);
        }

        private static ExtendedCameraController CameraControllerOf(Camera camera)
        {
            try
            {
                return camera.GetComponentInParent<ExtendedCameraController>();
            }
            catch (Exception) { return null; }
        }

        private static void RotateToward(ExtendedCameraController controller, Vector3 targetPoint)
        {
            if ((targetPoint - controller.transform.position).sqrMagnitude <= 0.000001f)
            {
                return;
            }

            // Zero time is intentional: the camera follows the current
            // target immediately.
            try { controller.RotateTowardPosition(targetPoint, 0f); }
            catch (Exception) { }
        }

        /// <summary>
        /// Returns 180 with no camera, so it only counts as aligned if the threshold reaches 180,
        /// and 0 when the point sits on the camera.
        /// </summary>
        private static float ComputeHardLockAngle(Camera camera, Vector3 point)
        {
            if (camera == null)
            {
                return 180f;
            }

            Vector3 direction = point - camera.transform.position;
            if (direction.sqrMagnitude <= 0.000001f)
            {
                return 0f;
            }

            return Vector3.Angle(camera.transform.forward, direction.normalized);
        }

        private static bool TrySelectTarget(Camera camera, GameManager manager, out HardLockTargetState bestState)
        {
            bestState = new HardLockTargetState();
            List<Npc> npcs = manager != null ? manager.aliveNpcs : null;
            if (npcs == null || npcs.Count == 0)
            {
                return false;
            }

            Vector3 eye = camera.transform.position;
            float maxDistance = GetEffectiveHardLockMaxDistance();
            // Line of sight is required if either visibility setting is on; a null entry counts as
            // off.
            bool lineOfSight = (Settings.HardLockRequireVisibleTarget != null && Settings.HardLockRequireVisibleTarget.Value)
                || (Settings.HardLockRequireLineOfSight != null && Settings.HardLockRequireLineOfSight.Value);
            Unit previousTarget = currentState.Target;
            bool foundTarget = false;
            float bestScore = float.NegativeInfinity;

            for (int index = 0; index < npcs.Count; index++)
            {
                Npc npc = npcs[index];
                if (!TargetFilter.IsEligible(npc))
                {
                    continue;
                }

                Bounds anchor;
                bool fromShapes;
                // The cheap anchor test comes first: SqrDistance is the squared distance from the
                // eye to the nearest point of the bounds, 0 if the eye is inside, so its square
                // root is compared with the range before any aim point is worked out.
                if (!TargetGeometry.TryGetAnchor(npc, out anchor, out fromShapes)
                    || Mathf.Sqrt(anchor.SqrDistance(eye)) > maxDistance)
                {
                    continue;
                }

                Vector3 point;
                float weakspotMultiplier;
                if (!TryResolveHardLockPoint(npc, anchor, eye, out point, out weakspotMultiplier))
                {
                    continue;
                }

                float distance = Vector3.Distance(eye, point);
                // The range is checked again against the resolved point, which can lie farther
                // away than the nearest point of the bounds.
                if (distance > maxDistance || (lineOfSight && !HasLineOfSight(eye, point, manager)))
                {
                    continue;
                }

                float score = ScoreTarget(
                    npc,
                    distance,
                    maxDistance,
                    weakspotMultiplier,
                    previousTarget);
                // Only a strictly higher score replaces the best, so on a tie the NPC earlier in
                // aliveNpcs wins.
                if (!foundTarget || score > bestScore)
                {
                    foundTarget = true;
                    bestScore = score;
                    bestState = new HardLockTargetState
                    {
                        HasTarget = true,
                        Target = npc,
                        TargetPoint = point,
                        Distance = distance,
                        WeakspotMultiplier = weakspotMultiplier,
                        IsAligned = false,
                        AngleDegrees = 180f,
                    };
                }
            }

            return foundTarget;
        }

        /// <summary>
        /// Example: HardLockMaxDistance 120 with cap 90 gives 90; a cap of 0 or less disables
        /// capping and gives 120; a distance setting of 0.5 is raised to 1. When the cap entry is
        /// absent the default of 90 applies.
        /// </summary>
        private static float GetEffectiveHardLockMaxDistance()
        {
            float maxDistance = Mathf.Max(1f, Settings.HardLockMaxDistance.Value);
            float configuredCap = Settings.HardLockMaxDistanceCap != null
                ? Settings.HardLockMaxDistanceCap.Value
                : DefaultHardLockMaxDistanceCap;
            if (configuredCap > 0f)
            {
                maxDistance = Mathf.Min(maxDistance, Mathf.Max(1f, configuredCap));
            }
            return maxDistance;
        }

        private static float ScoreTarget(
            Npc npc,
            float distance,
            float maxDistance,
            float weakspotMultiplier,
            Unit previousTarget)
        {
            // Closeness runs from 1 at the eye to 0 at or beyond the range: 30 units with a range
            // of 90 gives 1 - 0.333 = 0.667.
            float closeness = 1f - Mathf.Clamp01(distance / Mathf.Max(1f, maxDistance));
            float lowHealth = GetLowHealthScore(npc);
            float weakspot = Mathf.Clamp01(weakspotMultiplier / MaxKnownWeakspotMultiplier);
            // The sticky bonus goes only to the currently stored target, lifting it above close
            // rivals so the lock does not flip between similar targets.
            float sticky = previousTarget != null && npc == previousTarget
                ? Mathf.Max(0f, Settings.HardLockStickyTargetBonus.Value)
                : 0f;

            switch (Settings.HardLockTargetPriorityMode.Value)
            {
                case HardLockTargetPriority.Nearest:
                    return closeness + sticky;
                case HardLockTargetPriority.LowestHealth:
                    // Example: an NPC at 25% health with closeness 0.667 scores 0.75 + 0.25 = 1.0
                    // before the sticky bonus.
                    return lowHealth + closeness * 0.375f + sticky;
                case HardLockTargetPriority.WeakspotThenDistance:
                    return weakspot + closeness * 0.75f + sticky;
                default:
                    return closeness * Mathf.Max(0f, Settings.HardLockDistanceWeight.Value)
                        + lowHealth * Mathf.Max(0f, Settings.HardLockLowHealthWeight.Value)
                        + weakspot * Mathf.Max(0f, Settings.HardLockWeakspotWeight.Value)
                        + sticky;
            }
        }

        private static float GetLowHealthScore(Unit unit)
        {
            if (unit == null || unit.Stats == null)
            {
                return 0f;
            }

            try
            {
                float health = Mathf.Max(0f, unit.GetCurrentHealth());
                // A maximum near zero or any exception yields 0, so the NPC gets no low-health
                // bonus.
                float maxHealth = unit.Stats.GetAttribute(MaxHealthAttribute);
                if (maxHealth <= 0.001f)
                {
                    return 0f;
                }
                // Example: 25 of 100 health gives 1 - 0.25 = 0.75; health above the maximum is
                // clamped to a score of 0.
                return 1f - Mathf.Clamp01(health / maxHealth);
            }
            catch (Exception) { return 0f; }
        }

        private static bool TryResolveHardLockPoint(
            Unit target,
            Bounds anchor,
            Vector3 eye,
            out Vector3 point,
            out float weakspotMultiplier)
        {
            point = Vector3.zero;
            weakspotMultiplier = UnknownWeakspotMultiplier;
            Vector3 basePoint = GetBasePoint(target, anchor);
            // The NPC is rejected when even its base point is not near its anchor.
            if (!TargetGeometry.IsNearAnchor(target, basePoint, PointPadding))
            {
                return false;
            }

            point = basePoint;
            if (!Settings.HardLockPreferWeakspot.Value)
            {
                return true;
            }

            Vector3 weakspotPoint;
            float multiplier;
            if (Weakspots.TryGetCenter(target, eye, basePoint, out weakspotPoint, out multiplier)
                && TargetGeometry.IsNearAnchor(target, weakspotPoint, PointPadding))
            {
                weakspotMultiplier = multiplier;
                float bias = Mathf.Clamp01(Settings.HardLockWeakspotBias.Value);
                // Bias 0 keeps the base point, 1 aims at the weakspot and 0.5 at the midpoint; if
                // the blended point fails the anchor test, the base point stays but the weakspot
                // multiplier is still used for scoring.
                Vector3 biased = Vector3.Lerp(basePoint, weakspotPoint, bias);
                if (TargetGeometry.IsNearAnchor(target, biased, PointPadding))
                {
                    point = biased;
                }
            }

            return true;
        }

        private static Vector3 GetBasePoint(Unit target, Bounds anchor)
        {
            try
            {
                // The game's own aim position is preferred, but only within the tighter
                // AimPositionPadding; otherwise, or on an exception, the anchor centre is used.
                Vector3 aim = target.GetPositionToAimAt();
                if (TargetGeometry.IsNearAnchor(target, aim, AimPositionPadding))
                {
                    return aim;
                }
            }
            catch (Exception) { }

            return anchor.center;
        }

        private static bool HasLineOfSight(Vector3 eye, Vector3 point, GameManager manager)
        {
            Vector3 offset = point - eye;
            float distance = offset.magnitude;
            // A zero-length ray or a missing manager counts as blocked, so such NPCs are skipped
            // when sight is required.
            if (distance <= 0.000001f || manager == null)
            {
                return false;
            }

            // Any hit on manager.geometryLayer between eye and point means no line of sight; other
            // layers are ignored.
            return !Physics.Raycast(
                eye,
                offset / distance,
                Mathf.Max(MinimumLineOfSightDistance, distance),
                manager.geometryLayer);
        }
    }
}
