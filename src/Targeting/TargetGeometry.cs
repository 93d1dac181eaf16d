/*
 * Supplies world-space boxes and plane projections for a unit's hit volumes. TryGetAnchor returns
 * one box per unit per frame, cached by instance id. It prefers the main collider, then the
 * hitmesh collider, then a box built from the hitmesh's shapes. Cache entries unused for 600
 * frames are swept periodically. The hitmesh helpers are shared with Weakspots. Both use one plane
 * convention: shapes lie in the plane transform's local XY at z = 0.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using PerfectRandom.Sulfur.Core;
using PerfectRandom.Sulfur.Core.Units;

namespace Branedor.Sulfur.DeadeyeInstinct.Targeting
{
    internal static class TargetGeometry
    {
        /// <summary>
        /// Valid caches failures as well, so a unit with no usable geometry is not recomputed again
        /// within the same frame.
        /// </summary>
        private struct CachedAnchor
        {
            public int Frame;
            public bool Valid;
            public bool FromShapes;
            public Bounds Bounds;
        }

        private static readonly Dictionary<int, CachedAnchor> Anchors = new Dictionary<int, CachedAnchor>();
        private static readonly List<int> Stale = new List<int>();
        /// <summary>
        /// Both the sweep interval and the idle age after which an entry is removed; at 60 frames
        /// per second that is about 10 seconds.
        /// </summary>
        private const int PruneIntervalFrames = 600;
        /// <summary>
        /// Compared with the squared length of the box size, so a box whose size vector is shorter
        /// than 0.01 counts as degenerate.
        /// </summary>
        private const float DegenerateSizeSquared = 0.0001f;

        public static bool TryGetAnchor(Unit unit, out Bounds bounds, out bool fromShapes)
        {
            bounds = default(Bounds);
            fromShapes = false;

            if (unit == null)
            {
                return false;
            }

            int frame = Time.frameCount;
            int instanceId = unit.GetInstanceID();

            CachedAnchor cached;
            // An entry is reused only when it was computed this frame; an older entry is fully
            // overwritten below.
            if (Anchors.TryGetValue(instanceId, out cached) && cached.Frame == frame)
            {
                bounds = cached.Bounds;
                fromShapes = cached.FromShapes;
                return cached.Valid;
            }

            cached.Frame = frame;
            cached.Valid = ComputeAnchor(unit, out cached.Bounds, out cached.FromShapes);
            Anchors[instanceId] = cached;
            PruneOccasionally(frame);

            bounds = cached.Bounds;
            fromShapes = cached.FromShapes;
            return cached.Valid;
        }

        /// <summary>
        /// Bounds.Expand grows the size by the amount, so each face moves out by half of it;
        /// padding is floored at 0.1, which moves each face out by at least 0.05.
        /// </summary>
        public static bool IsNearAnchor(Unit unit, Vector3 point, float padding)
        {
            if (!IsFinite(point))
            {
                return false;
            }

            Bounds bounds;
            bool fromShapes;
            if (!TryGetAnchor(unit, out bounds, out fromShapes))
            {
                return false;
            }

            bounds.Expand(Mathf.Max(0.1f, padding));
            return bounds.Contains(point);
        }

        // The plane that owns the hit shapes.
        public static Transform HitPlane(Unit unit, Hitmesh hitmesh)
        {
            // Prefers the NPC's hitmesh collider transform, then the hitmesh's collider, then the
            // hitmesh itself; a null hitmesh yields null even when the NPC has a collider.
            if (hitmesh == null)
            {
                return null;
            }

            Npc npc = unit as Npc;
            if (npc != null && npc.hitmeshCollider != null)
            {
                return npc.hitmeshCollider.transform;
            }

            Collider collider = hitmesh.hitmeshCollider;
            return collider != null ? collider.transform : hitmesh.transform;
        }

        // Prefers the NPC's own hitmesh collider and falls back to the hitmesh's.
        public static bool TryGetHitCollider(Unit unit, Hitmesh hitmesh, out Bounds bounds)
        {
            // Bounds stays default when no collider is usable, so callers must check the return
            // value before trusting it.
            bounds = default(Bounds);

            Collider collider = null;

            Npc npc = unit as Npc;
            if (npc != null)
            {
                collider = npc.hitmeshCollider;
            }

            if (collider == null && hitmesh != null)
            {
                collider = hitmesh.hitmeshCollider;
            }

            return IsUsable(collider, out bounds);
        }

        // An inactive hitmesh or one without a resolved frame must not be classified or
        // validated against its shapes.
        public static Hitmesh LiveHitmesh(Unit unit)
        {
            Hitmesh hitmesh = unit != null ? unit.hitmesh : null;
            // Callers that receive null skip all shape work; LiveHitmesh and HitPlane are always
            // checked together before any shape is read.
            if (hitmesh == null || !hitmesh.isActiveAndEnabled || hitmesh.hitShapes == null || hitmesh.hitboxFrameIndex < 0)
            {
                return null;
            }

            return hitmesh;
        }

        // Projects an eye-through direction onto the shape plane.
        public static Vector2 OnPlane(Transform plane, Vector3 eye, Vector3 through)
        {
            // In plane-local space the plane is z = 0, and the eye-to-through ray is intersected
            // with it. For example, eye (0,0,-2) and through (1,0,-1) give direction (1,0,1), t =
            // 2, and crossing (2,0).
            Vector3 localEye = plane.InverseTransformPoint(eye);
            Vector3 localThrough = plane.InverseTransformPoint(through);
            Vector3 direction = localThrough - localEye;

            if (Mathf.Abs(direction.z) > 0.000001f)
            {
                float toPlane = -localEye.z / direction.z;
                if (toPlane > 0f)
                {
                    Vector3 crossing = localEye + direction * toPlane;
                    return new Vector2(crossing.x, crossing.y);
                }
            }

            // When the ray is parallel to the plane or meets it behind the eye, the through
            // point's local XY is used instead.
            return new Vector2(localThrough.x, localThrough.y);
        }

        public static bool IsFinite(Vector3 value)
        {
            return !float.IsNaN(value.x)
                && !float.IsInfinity(value.x)
                && !float.IsNaN(value.y)
                && !float.IsInfinity(value.y)
                && !float.IsNaN(value.z)
                && !float.IsInfinity(value.z);
        }

        /// <summary>
        /// fromShapes is true for both fallbacks, including the hitmesh-collider box, not only the
        /// shape-built one.
        /// </summary>
        private static bool ComputeAnchor(Unit unit, out Bounds bounds, out bool fromShapes)
        {
            fromShapes = false;
            bounds = default(Bounds);

            if (IsUsable(unit.mainCollider, out bounds))
            {
                return true;
            }

            fromShapes = true;

            if (TryGetHitCollider(unit, unit.hitmesh, out bounds))
            {
                return true;
            }

            return TryGetShapeBounds(unit, out bounds);
        }

        private static bool IsUsable(Collider collider, out Bounds bounds)
        {
            bounds = default(Bounds);

            try
            {
                if (collider == null || !collider.enabled || !collider.gameObject.activeInHierarchy)
                {
                    return false;
                }

                bounds = collider.bounds;
                // Rejects near-zero boxes and non-finite centers, so a collapsed or broken
                // collider falls through to the next source.
                return bounds.size.sqrMagnitude > DegenerateSizeSquared && IsFinite(bounds.center);
            }
            catch (Exception)
            {
                // A destroyed transform makes the lookup fail with MissingReferenceException.
                return false;
            }
        }

        /// <summary>
        /// Each shape's local rectangle contributes four corners in world space; the result is
        /// axis-aligned, so a rotated plane yields a looser box.
        /// </summary>
        private static bool TryGetShapeBounds(Unit unit, out Bounds bounds)
        {
            bounds = default(Bounds);

            Hitmesh hitmesh = LiveHitmesh(unit);
            HitboxColliders source = HitShapes.Source();
            Transform plane = HitPlane(unit, hitmesh);
            if (hitmesh == null || source == null || plane == null)
            {
                return false;
            }

            bool any = false;
            for (int i = 0; i < hitmesh.hitShapes.Length; i++)
            {
                HitShapes.LocalShape shape;
                if (!HitShapes.TryGetLocal(source, hitmesh, hitmesh.hitShapes[i].shapeId, out shape))
                {
                    continue;
                }

                Encapsulate(plane.TransformPoint(new Vector3(shape.Min.x, shape.Min.y, 0f)), ref bounds, ref any);
                Encapsulate(plane.TransformPoint(new Vector3(shape.Max.x, shape.Min.y, 0f)), ref bounds, ref any);
                Encapsulate(plane.TransformPoint(new Vector3(shape.Min.x, shape.Max.y, 0f)), ref bounds, ref any);
                Encapsulate(plane.TransformPoint(new Vector3(shape.Max.x, shape.Max.y, 0f)), ref bounds, ref any);
            }

            return any && IsFinite(bounds.center);
        }

        /// <summary>
        /// The first point seeds a zero-size box; encapsulating into the default box would also
        /// pull in the world origin.
        /// </summary>
        private static void Encapsulate(Vector3 point, ref Bounds bounds, ref bool any)
        {
            if (!any)
            {
                bounds = new Bounds(point, Vector3.zero);
                any = true;
            }
            else
            {
                bounds.Encapsulate(point);
            }
        }

        /// <summary>
        /// Keys are collected before removal because changing a Dictionary while enumerating it
        /// throws.
        /// </summary>
        private static void PruneOccasionally(int frame)
        {
            if (frame - lastPruneFrame < PruneIntervalFrames)
            {
                return;
            }

            lastPruneFrame = frame;
            Stale.Clear();
            foreach (KeyValuePair<int, CachedAnchor> pair in Anchors)
            {
                // Strict comparison keeps an entry that is exactly 600 frames old until the next
                // sweep.
                if (frame - pair.Value.Frame > PruneIntervalFrames)
                {
                    Stale.Add(pair.Key);
                }
            }

            for (int i = 0; i < Stale.Count; i++)
            {
                Anchors.Remove(Stale[i]);
            }
        }

        private static int lastPruneFrame;
    }
}
