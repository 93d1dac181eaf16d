/*
 * Reads the game's loaded hitbox collider data and turns one hitmesh shape into a triangle list in
 * 2D local space, with bounds, area and centroid. Source checks that the native arrays exist and
 * clears both caches whenever the collider object changes. TryGetLocal builds and caches a shape
 * per hitbox frame and shape id, and ContainsLocal and ClosestLocal query its triangles. Outline
 * reuses that shape to trace the boundary rings and caches them under the same key. IsVulnerable
 * filters shapes by part, multiplier and the hitmesh's invulnerable list.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using PerfectRandom.Sulfur.Core;
using PerfectRandom.Sulfur.Core.Units;
using Unity.Collections;
using UnityEngine;
using Branedor.Sulfur.DeadeyeInstinct.Game;

namespace Branedor.Sulfur.DeadeyeInstinct.Targeting
{
    internal static class HitShapes
    {
        /// <summary>
        /// VertexIndex and VertexCount give a range in runtimeVertexData whose count is a multiple
        /// of three; a default value has Valid false and a zero centroid.
        /// </summary>
        internal struct LocalShape { public bool Valid; public int VertexIndex, VertexCount; public Vector2 Centroid; public float Area; public Vector2 Min, Max; }
        /// <summary>
        /// An edge is undirected: the endpoints are sorted by x and then by y, so (2,0)-(1,5) and
        /// (1,5)-(2,0) both store A=(1,5), B=(2,0) and compare equal.
        /// </summary>
        private struct Edge : IEquatable<Edge>
        {
            public readonly Vector2 A, B;
            public Edge(Vector2 a, Vector2 b)
            {
                bool ordered = a.x > b.x || (a.x == b.x && a.y > b.y);
                A = ordered ? b : a; B = ordered ? a : b;
            }
            public bool Equals(Edge other) { return A == other.A && B == other.B; }
            public override bool Equals(object obj) { return obj is Edge && Equals((Edge)obj); }
        }
        /// <summary>
        /// Keys shift the hitbox frame left by 16 and OR in partAndIndex; frame 3 with partAndIndex
        /// 5 gives 196613.
        /// </summary>
        private static readonly Dictionary<long, LocalShape> Cache = new Dictionary<long, LocalShape>();
        private static readonly Dictionary<long, List<Vector2[]>> OutlineCache = new Dictionary<long, List<Vector2[]>>();
        private static HitboxColliders cachedSource;

        public static HitboxColliders Source()
        {
            try
            {
                var loader = StaticInstance<AsyncAssetLoading>.Instance;
                var source = loader != null ? loader.loadedHitboxColliders : null;
                if (source == null || !source.runtimeHitmeshData.IsCreated || !source.runtimeVertexData.IsCreated) return null;
                // A different collider object makes the cached vertex ranges meaningless, so both
                // caches are emptied before the new source is remembered.
                if (!ReferenceEquals(source, cachedSource)) { Cache.Clear(); OutlineCache.Clear(); cachedSource = source; }
                return source;
            }
            catch (Exception) { return null; }
        }

        public static bool TryGetLocal(HitboxColliders source, Hitmesh hitmesh, HitboxColliders.ShapeId shapeId, out LocalShape shape)
        {
            shape = default(LocalShape);
            if (source == null || hitmesh == null || shapeId.part == HitboxColliders.Parts.None) return false;
            int frame = hitmesh.hitboxFrameIndex;
            // Out-of-range frame indices are rejected before they can index the native array.
            if (frame < 0 || frame >= source.runtimeHitmeshData.Length) return false;
            long key = ((long)frame << 16) | shapeId.partAndIndex;
            // Invalid results are cached too, so a shape that fails to build is not rebuilt on
            // every call.
            if (Cache.TryGetValue(key, out shape)) return shape.Valid;
            shape = Build(source, frame, shapeId);
            Cache[key] = shape;
            return shape.Valid;
        }

        public static bool IsVulnerable(Hitmesh hitmesh, Hitmesh.Data data)
        {
            // Rat parts and shapes with a multiplier of zero or less are never vulnerable;
            // otherwise a shape only needs to be absent from a non-empty invulnerable list.
            if (data.shapeId.part == HitboxColliders.Parts.Rat || data.GetShapeMultiplier() <= 0f) return false;
            var blocked = hitmesh.invulnerable;
            return blocked == null || blocked.Count == 0 || !blocked.Contains(data.shapeId);
        }

        public static bool ContainsLocal(HitboxColliders source, LocalShape shape, Vector2 point)
        {
            // The cheap bounding-box test rejects most points before any triangle is checked.
            if (!shape.Valid || point.x < shape.Min.x || point.y < shape.Min.y || point.x > shape.Max.x || point.y > shape.Max.y) return false;
            var vertices = source.runtimeVertexData;
            // Stopping two short of the range end keeps i + 2 inside it while stepping one
            // triangle at a time.
            int end = shape.VertexIndex + shape.VertexCount - 2;
            for (int i = shape.VertexIndex; i < end; i += 3)
                if (InTriangle(point, vertices[i], vertices[i + 1], vertices[i + 2])) return true;
            return false;
        }

        public static Vector2 ClosestLocal(HitboxColliders source, LocalShape shape, Vector2 point)
        {
            // Inside points are returned as they are; otherwise the nearest point on any triangle
            // edge wins. For an invalid shape no edge is checked and the centroid is returned.
            if (ContainsLocal(source, shape, point)) return point;
            var vertices = source.runtimeVertexData;
            Vector2 best = shape.Centroid;
            float bestDistance = float.MaxValue;
            int end = shape.VertexIndex + shape.VertexCount - 2;
            for (int i = shape.VertexIndex; i < end; i += 3)
            {
                Vector2 a = ToVector(vertices[i]), b = ToVector(vertices[i + 1]), c = ToVector(vertices[i + 2]);
                Consider(point, a, b, ref best, ref bestDistance);
                Consider(point, b, c, ref best, ref bestDistance);
                Consider(point, c, a, ref best, ref bestDistance);
            }
            return best;
        }

        /// <summary>
        /// Returns every independent ring of a local shape's boundary. The mesh's triangle
        /// edges together contain internal triangulation diagonals, so a boundary is an edge that occurs
        /// exactly once in the triangle set. Rings are traced by walking unused boundary edges.
        /// </summary>
        public static List<Vector2[]> Outline(HitboxColliders source, Hitmesh hitmesh, HitboxColliders.ShapeId shapeId)
        {
            LocalShape shape;
            // Invalid shapes give null, and that result is not stored in the outline cache.
            if (!TryGetLocal(source, hitmesh, shapeId, out shape)) return null;
            long key = ((long)hitmesh.hitboxFrameIndex << 16) | shapeId.partAndIndex;
            List<Vector2[]> cached;
            if (OutlineCache.TryGetValue(key, out cached)) return cached;
            var vertices = source.runtimeVertexData;
            var counts = new Dictionary<Edge, int>();
            int end = shape.VertexIndex + shape.VertexCount - 2;
            for (int i = shape.VertexIndex; i < end; i += 3)
                for (int c = 0; c < 3; c++)
                {
                    var edge = new Edge(ToVector(vertices[i + c]), ToVector(vertices[i + (c + 1) % 3]));
                    // Interior diagonals are shared by two triangles and end up with a count of 2,
                    // so only edges counted once are boundary edges.
                    int existing; counts.TryGetValue(edge, out existing); counts[edge] = existing + 1;
                }
            var next = new Dictionary<Vector2, List<Vector2>>();
            foreach (var pair in counts)
                if (pair.Value == 1) { AddNeighbour(next, pair.Key.A, pair.Key.B); AddNeighbour(next, pair.Key.B, pair.Key.A); }
            cached = new List<Vector2[]>();
            var used = new HashSet<Edge>();
            foreach (var pair in next)
            {
                foreach (var start in pair.Value)
                {
                    // Edges already walked are skipped, so each ring is traced once even though it
                    // can be reached from each of its vertices.
                    if (used.Contains(new Edge(pair.Key, start))) continue;
                    var loop = new List<Vector2> { pair.Key };
                    Vector2 previous = pair.Key, current = start;
                    used.Add(new Edge(previous, current));
                    // The walk ends on returning to the start vertex, and the length cap, the
                    // number of distinct edges, stops a walk that never closes.
                    while (current != pair.Key && loop.Count <= counts.Count)
                    {
                        loop.Add(current);
                        Vector2 pending = current;
                        bool advanced = false;
                        foreach (var candidate in next[current])
                        {
                            var edge = new Edge(current, candidate);
                            // Stepping back along the edge just used or along a walked edge is
                            // refused, so the walk moves forward around the ring.
                            if (candidate == previous || used.Contains(edge)) continue;
                            pending = candidate; used.Add(edge); advanced = true; break;
                        }
                        // A dead end keeps the partial chain traced so far.
                        if (!advanced) break;
                        previous = current;
                        current = pending;
                    }
                    // Chains of fewer than two points cannot be drawn as a line and are dropped.
                    if (loop.Count >= 2) cached.Add(loop.ToArray());
                }
            }
            OutlineCache[key] = cached;
            return cached;
        }

        private static void AddNeighbour(Dictionary<Vector2, List<Vector2>> next, Vector2 from, Vector2 to)
        {
            List<Vector2> values;
            if (!next.TryGetValue(from, out values)) { values = new List<Vector2>(2); next[from] = values; }
            values.Add(to);
        }

        private static LocalShape Build(HitboxColliders source, int frame, HitboxColliders.ShapeId shapeId)
        {
            var result = default(LocalShape);
            var data = source.runtimeHitmeshData[frame];
            var vertices = source.runtimeVertexData;
            for (int s = 0; s < data.shapes.Length; s++)
            {
                var shape = data.shapes[s];
                if (shape.shapeId != shapeId) continue;
                // Trailing vertices that do not form a whole triangle are ignored; a length of 10
                // uses 9 vertices, which is three triangles.
                int count = shape.length - shape.length % 3;
                // Shapes with no full triangle or a range outside the vertex array give an invalid
                // result.
                if (count < 3 || shape.index < 0 || shape.index + count > vertices.Length) return result;
                Vector2 min = new Vector2(float.MaxValue, float.MaxValue), max = new Vector2(float.MinValue, float.MinValue), weighted = Vector2.zero, plain = Vector2.zero;
                float area = 0f;
                for (int i = shape.index; i < shape.index + count; i += 3)
                {
                    var a = ToVector(vertices[i]); var b = ToVector(vertices[i + 1]); var c = ToVector(vertices[i + 2]);
                    // Half the absolute cross product gives the triangle area: (0,0), (2,0), (0,2)
                    // gives |2·2 − 0·0|·0.5 = 2.
                    float size = Mathf.Abs((b.x - a.x) * (c.y - a.y) - (c.x - a.x) * (b.y - a.y)) * 0.5f;
                    var center = (a + b + c) / 3f; weighted += center * size; plain += center; area += size;
                    min = Vector2.Min(min, Vector2.Min(a, Vector2.Min(b, c))); max = Vector2.Max(max, Vector2.Max(a, Vector2.Max(b, c)));
                }
                // The centroid is weighted by triangle area, but when the total area is near zero
                // it falls back to the plain mean of the triangle centres so it does not divide by
                // zero.
                var centroid = area > 0.000001f ? weighted / area : plain / (count / 3);
                if (!IsFinite(centroid) || !IsFinite(min) || !IsFinite(max)) return result;
                result.Valid = true; result.VertexIndex = shape.index; result.VertexCount = count; result.Centroid = centroid; result.Area = area; result.Min = min; result.Max = max;
                // Only the first entry with a matching shape id is used; if none match, the result
                // stays invalid.
                return result;
            }
            return result;
        }

        private static void Consider(Vector2 point, Vector2 a, Vector2 b, ref Vector2 best, ref float bestDistance)
        {
            var ab = b - a; float denom = Vector2.Dot(ab, ab);
            // The point is projected onto the segment and clamped to its ends, and a zero-length
            // segment uses a. For example, a=(0,0), b=(4,0), p=(5,3) gives t=20/16, clamped to 1,
            // so (4,0).
            var closest = denom <= 0.00000001f ? a : a + ab * Mathf.Clamp01(Vector2.Dot(point - a, ab) / denom);
            float distance = (closest - point).sqrMagnitude;
            if (distance < bestDistance) { bestDistance = distance; best = closest; }
        }

        private static bool InTriangle(Vector2 p, Unity.Mathematics.float2 a, Unity.Mathematics.float2 b, Unity.Mathematics.float2 c)
        {
            float s1 = (b.x - a.x) * (p.y - a.y) - (b.y - a.y) * (p.x - a.x);
            float s2 = (c.x - b.x) * (p.y - b.y) - (c.y - b.y) * (p.x - b.x);
            float s3 = (a.x - c.x) * (p.y - c.y) - (a.y - c.y) * (p.x - c.x);
            // The point is inside when all three edge cross products share a sign, which works for
            // either winding; zeros count, so points on an edge are inside.
            return (s1 >= 0f && s2 >= 0f && s3 >= 0f) || (s1 <= 0f && s2 <= 0f && s3 <= 0f);
        }

        private static Vector2 ToVector(Unity.Mathematics.float2 value) { return new Vector2(value.x, value.y); }
        private static bool IsFinite(Vector2 value) { return !float.IsNaN(value.x) && !float.IsInfinity(value.x) && !float.IsNaN(value.y) && !float.IsInfinity(value.y); }
    }
}
