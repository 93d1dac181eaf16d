/*
 * Picks the aim point with the highest damage multiplier among a unit's vulnerable hitmesh shapes.
 * TryPick projects the eye-to-reference line onto the hit plane. For each vulnerable shape it
 * takes either the nearest point to that projection or the shape's centroid. It drops candidates
 * outside the padded hit collider when one exists. Candidates rank by multiplier, then part
 * priority, then distance on the plane. The winner is returned in world space together with its
 * multiplier.
 */
using System;
using UnityEngine;
using PerfectRandom.Sulfur.Core;
using PerfectRandom.Sulfur.Core.Units;

namespace Branedor.Sulfur.DeadeyeInstinct.Targeting
{
    internal static class Weakspots
    {
        // Shapes of the same part carry one shared multiplier; only a real difference may
        // separate shapes.
        private const float MultiplierEpsilon = 0.0001f;

        // Candidates must lie inside this padded hit collider when one is available.
        private const float HitColliderPadding = 0.15f;

        /// <summary>
        /// Aims at each shape's point nearest to where the eye-to-reference line meets the plane,
        /// keeping the chosen point close to the current aim.
        /// </summary>
        public static bool TryGetAimPoint(Unit unit, Vector3 eye, Vector3 reference, out Vector3 point, out float multiplier)
        {
            return TryPick(unit, eye, reference, true, out point, out multiplier);
        }

        /// <summary>
        /// Uses each shape's centroid, so the result does not depend on where the eye-to-reference
        /// line meets the plane.
        /// </summary>
        public static bool TryGetCenter(Unit unit, Vector3 eye, Vector3 reference, out Vector3 point, out float multiplier)
        {
            return TryPick(unit, eye, reference, false, out point, out multiplier);
        }

        private static bool TryPick(Unit unit, Vector3 eye, Vector3 reference, bool nearestPoint, out Vector3 point, out float multiplier)
        {
            point = Vector3.zero;
            multiplier = 0f;

            Hitmesh hitmesh = TargetGeometry.LiveHitmesh(unit);
            HitboxColliders source = HitShapes.Source();
            Transform plane = TargetGeometry.HitPlane(unit, hitmesh);
            if (hitmesh == null || source == null || plane == null)
            {
                return false;
            }

            Bounds hitBounds;
            // Without a collider hitBounds stays default; expanding it is harmless because
            // hasHitCollider gates the containment test.
            bool hasHitCollider = TargetGeometry.TryGetHitCollider(unit, hitmesh, out hitBounds);
            hitBounds.Expand(HitColliderPadding);

            Vector2 eyeOnPlane = TargetGeometry.OnPlane(plane, eye, reference);
            bool found = false;
            Vector2 best = Vector2.zero;
            float bestMultiplier = 0f;
            // Starts below every PartPriority value, whose minimum is 0.
            int bestPriority = -1;
            float bestDistanceSquared = float.MaxValue;

            for (int i = 0; i < hitmesh.hitShapes.Length; i++)
            {
                Hitmesh.Data hitShape = hitmesh.hitShapes[i];
                if (!HitShapes.IsVulnerable(hitmesh, hitShape))
                {
                    continue;
                }

                HitShapes.LocalShape shape;
                if (!HitShapes.TryGetLocal(source, hitmesh, hitShape.shapeId, out shape))
                {
                    continue;
                }

                Vector2 candidate = nearestPoint ? HitShapes.ClosestLocal(source, shape, eyeOnPlane) : shape.Centroid;

                if (hasHitCollider && !hitBounds.Contains(plane.TransformPoint(new Vector3(candidate.x, candidate.y, 0f))))
                {
                    continue;
                }

                // Distance is measured in plane-local units and only matters as the last tiebreak.
                float distanceSquared = (candidate - eyeOnPlane).sqrMagnitude;
                float shapeMultiplier = hitShape.GetShapeMultiplier();
                int priority = PartPriority(hitShape.shapeId.part);

                // Compare point multipliers, not the part enum order.
                bool better;
                // For example, a head at 2.0 beats a torso at 2.00005, since the two fall within
                // epsilon and priority 30 beats 10; a spine at 2.5 beats a head at 2.0 outright.
                if (!found)
                {
                    better = true;
                }
                else if (shapeMultiplier > bestMultiplier + MultiplierEpsilon)
                {
                    better = true;
                }
                else if (Mathf.Abs(shapeMultiplier - bestMultiplier) <= MultiplierEpsilon && priority > bestPriority)
                {
                    better = true;
                }
                else
                {
                    // Plane distance decides only between shapes with equal multiplier and equal
                    // part priority.
                    better = Mathf.Abs(shapeMultiplier - bestMultiplier) <= MultiplierEpsilon
                        && priority == bestPriority
                        && distanceSquared < bestDistanceSquared;
                }

                if (better)
                {
                    found = true;
                    best = candidate;
                    bestMultiplier = shapeMultiplier;
                    bestPriority = priority;
                    bestDistanceSquared = distanceSquared;
                }
            }

            if (!found)
            {
                return false;
            }

            point = plane.TransformPoint(new Vector3(best.x, best.y, 0f));
            multiplier = bestMultiplier;
            // A non-finite world point reports failure even though a shape was chosen.
            return TargetGeometry.IsFinite(point);
        }

        // Position here is only a tiebreak for equal multipliers; the strength ordering is the
        // point multiplier itself.
        public static int PartPriority(HitboxColliders.Parts part)
        {
            // Every part other than these three shares priority 0, so only multiplier and distance
            // separate them.
            if (part == HitboxColliders.Parts.Head) return 30;
            if (part == HitboxColliders.Parts.Spine) return 20;
            if (part == HitboxColliders.Parts.Torso) return 10;
            return 0;
        }
    }
}
