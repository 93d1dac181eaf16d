/*
 * Runs after the game's own aim-assist scan and overwrites its tracked target with a target chosen
 * here. Select reads the scan's tuning fields from the AimAssist instance. It scores each alive,
 * eligible NPC by how close its anchor box is to the camera and to the forward ray, and keeps the
 * best four in a sorted fixed array. The highest-ranked candidate with line of sight becomes
 * current. If none is visible, the previous current target is kept for up to 0.3 seconds of
 * unscaled time before the selection clears. The static current and currentLastSeen carry this
 * stickiness and the hysteresis bonus from one call to the next, and Reset clears them.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using PerfectRandom.Sulfur.Core;
using PerfectRandom.Sulfur.Core.Units;
using PerfectRandom.Sulfur.Core.Weapons;
using Branedor.Sulfur.DeadeyeInstinct.Game;

namespace Branedor.Sulfur.DeadeyeInstinct.Targeting
{
    internal static class PullTargetSelector
    {
        /// <summary>
        /// Caps how many candidates get the raycast visibility test, which bounds the physics
        /// queries per call.
        /// </summary>
        private const int MaxCandidates = 4;
        /// <summary>
        /// Compared against Time.unscaledTime, so Time.timeScale does not stretch or shrink the
        /// window.
        /// </summary>
        private const float OcclusionGraceSeconds = 0.3f;

        /// <summary>
        /// Holds both the point nearest the crosshair line and the anchor center, so visibility can
        /// be tried at two points.
        /// </summary>
        private struct Candidate
        {
            public Unit Unit;
            public float Score;
            public Vector3 Closest;
            public Vector3 Center;
        }

        /// <summary>
        /// Reused on every call; only the first bestCount entries are valid, and they stay in
        /// descending score order.
        /// </summary>
        private static readonly Candidate[] Best = new Candidate[MaxCandidates];
        private static int bestCount;

        // Sticky state. A fully occluded candidate stays current for a short memory window,
        // so the selection does not flicker during a transition.
        private static Unit current;
        /// <summary>
        /// Unscaled time of the last call in which current passed the visibility test.
        /// </summary>
        private static float currentLastSeen;

        public static Unit Current
        {
            get { return current; }
        }

        public static void Reset()
        {
            current = null;
            currentLastSeen = 0f;
        }

        /// <summary>
        /// If the camera, manager or tracked-target accessor is missing, it returns without
        /// writing, leaving the game's own choice in place.
        /// </summary>
        public static void AfterOfficialScan(AimAssist aimAssist)
        {
            Camera camera = GameAccess.CameraOf(aimAssist);
            GameManager manager = GameAccess.Manager();
            if (camera == null || manager == null || GameAccess.TrackedTarget == null)
            {
                return;
            }

            Unit selected = Select(aimAssist, camera, manager);

            // Returning null when no candidate survives leaves the tracked target empty.
            GameAccess.TrackedTarget.Invoke(aimAssist) = selected;
        }

        private static Unit Select(AimAssist aimAssist, Camera camera, GameManager manager)
        {
            // A missing NPC list also drops the sticky target, so no grace period outlives the
            // list.
            List<Npc> npcs = manager.aliveNpcs;
            if (npcs == null)
            {
                Reset();
                return null;
            }

            Vector3 origin = camera.transform.position;
            Vector3 forward = camera.transform.forward;

            // The scan's own values are read from the aim assist; the fallbacks apply only when
            // a field could not be resolved.
            float maxDistance = Read(GameAccess.CurrentMaxDistance, aimAssist, 50f);
            // Squared range lets the distance filter skip a square root per NPC.
            float maxDistanceSquared = maxDistance * maxDistance;
            float minimumDot = Read(GameAccess.MinAimDot, aimAssist, 0.97f);
            float blend = Read(GameAccess.DistanceVsDotBlend, aimAssist, 0.03f);
            float threshold = Read(GameAccess.ScoreThreshold, aimAssist, 0.5f);
            float hysteresis = Read(GameAccess.HysteresisBonus, aimAssist, 1.005f);

            bestCount = 0;

            for (int i = 0; i < npcs.Count; i++)
            {
                Npc npc = npcs[i];
                if (npc == null || npc.mainCollider == null || !TargetFilter.IsEligible(npc))
                {
                    continue;
                }

                Bounds anchor;
                bool fromShapes;
                if (!TargetGeometry.TryGetAnchor(npc, out anchor, out fromShapes))
                {
                    continue;
                }

                Vector3 toAnchor = anchor.center - origin;
                if (toAnchor.sqrMagnitude > maxDistanceSquared)
                {
                    continue;
                }

                // A projection of zero or less means the anchor center is level with or behind the
                // camera, so the NPC is skipped.
                float along = Vector3.Dot(toAnchor, forward);
                if (along <= 0f)
                {
                    continue;
                }

                // Clamps the point on the forward ray at the anchor's depth into the box, giving
                // the part of the target nearest the aim line.
                Vector3 closestPoint = anchor.ClosestPoint(origin + forward * along);
                Vector3 toClosest = closestPoint - origin;
                float distance = toClosest.magnitude;
                // Guards the division below when that point sits on the camera.
                if (distance < 0.0001f)
                {
                    continue;
                }

                // Cosine of the angle between the aim line and the nearest point; with the 0.97
                // fallback, targets more than about 14 degrees off-axis are dropped.
                float dot = Vector3.Dot(toClosest / distance, forward);
                if (dot < minimumDot)
                {
                    continue;
                }

                float distanceScore = 1f - (distance * distance) / maxDistanceSquared;
                float directionScore = Mathf.InverseLerp(minimumDot, 1f, dot);
                // With the fallbacks, a target 10 units away at dot 0.985 scores 0.9216 × 0.03 +
                // 0.5 × 0.97 ≈ 0.513, just clearing the 0.5 threshold; direction dominates at this
                // blend.
                float score = (distanceScore * distanceScore) * blend + directionScore * (1f - blend);

                // With the 1.005 fallback, a challenger must beat the current target by more than
                // 0.5%. The bonus can also lift the current target over the threshold.
                if (npc == current)
                {
                    score *= hysteresis;
                }

                if (score < threshold)
                {
                    continue;
                }

                Insert(new Candidate
                {
                    Unit = npc,
                    Score = score,
                    Closest = closestPoint,
                    Center = anchor.center
                });
            }

            // Confirming the winner against geometryLayer can only narrow the result.
            LayerMask geometry = manager.geometryLayer;

            // Walks candidates best-first; the first whose nearest point or center is unobstructed
            // wins, and lower scorers are never raycast.
            for (int i = 0; i < bestCount; i++)
            {
                if (IsVisible(origin, Best[i].Closest, geometry) || IsVisible(origin, Best[i].Center, geometry))
                {
                    if (Best[i].Unit != current)
                    {
                        current = Best[i].Unit;
                    }

                    // The timestamp is refreshed only on a confirmed sighting, which starts the
                    // grace window from this moment.
                    currentLastSeen = Time.unscaledTime;
                    return current;
                }
            }

            // The grace check does not require current to be among this call's candidates. A
            // target that left the cone or range is still kept while it is eligible and was seen
            // within 0.3 seconds.
            if (current != null
                && current.mainCollider != null
                && TargetFilter.IsEligible(current)
                && Time.unscaledTime - currentLastSeen <= OcclusionGraceSeconds)
            {
                return current;
            }

            current = null;
            return null;
        }

        // A small, fixed candidate list keeps this allocation free and is cheaper than sorting
        // on each camera frame.
        private static void Insert(Candidate candidate)
        {
            // Walks up from the end past strictly lower scores, so an equal score stays behind the
            // earlier entry. With scores 0.9, 0.7, 0.6, 0.55, a new 0.65 lands in slot 2 and 0.55
            // falls off.
            int slot = bestCount;
            while (slot > 0 && Best[slot - 1].Score < candidate.Score)
            {
                slot--;
            }

            // When the array is full and the newcomer ranks below all four entries, the slot is 4
            // and the newcomer is dropped.
            if (slot >= MaxCandidates)
            {
                return;
            }

            // The shift starts at bestCount while there is room, or at index 3 when the array is
            // full, overwriting the lowest entry.
            int last = Math.Min(bestCount, MaxCandidates - 1);
            for (int i = last; i > slot; i--)
            {
                Best[i] = Best[i - 1];
            }

            Best[slot] = candidate;
            if (bestCount < MaxCandidates)
            {
                bestCount++;
            }
        }

        /// <summary>
        /// Only the geometry layers passed in can block the ray; a point within 1 mm of the eye
        /// counts as visible without casting.
        /// </summary>
        private static bool IsVisible(Vector3 eye, Vector3 point, LayerMask geometry)
        {
            Vector3 delta = point - eye;
            float distance = delta.magnitude;
            if (distance <= 0.001f)
            {
                return true;
            }

            return !Physics.Raycast(eye, delta / distance, distance, geometry);
        }

        /// <summary>
        /// A null accessor means the field was not resolved, and the fallback is used.
        /// </summary>
        private static float Read(AccessTools.FieldRef<AimAssist, float> field, AimAssist aimAssist, float fallback)
        {
            return field == null ? fallback : field(aimAssist);
        }
    }
}
