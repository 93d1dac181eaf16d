/*
 * MonoBehaviour that draws weakspot outlines as LineRenderers every LateUpdate. It gathers either
 * the tracked target or every active alive NPC, picks the vulnerable shapes to show by their
 * damage multiplier, and maps each ring from HitShapes.Outline through the unit's hit plane into
 * world space. Each ring keeps one reused renderer under a key, and any renderer not touched in
 * the current frame is destroyed. Turning the setting off destroys them all.
 */
using System.Collections.Generic;
using PerfectRandom.Sulfur.Core;
using PerfectRandom.Sulfur.Core.Units;
using UnityEngine;
using UnityEngine.Rendering;
using Branedor.Sulfur.DeadeyeInstinct.Config;
using Branedor.Sulfur.DeadeyeInstinct.Game;
using Branedor.Sulfur.DeadeyeInstinct.Targeting;

namespace Branedor.Sulfur.DeadeyeInstinct
{
    internal sealed class WeakspotDebugOverlayController : MonoBehaviour
    {
        /// <summary>
        /// LastSeenFrame is stamped on each draw so CleanupStale can tell which overlays were not
        /// used this frame.
        /// </summary>
        private sealed class OverlayLine { public LineRenderer Renderer; public int LastSeenFrame; }
        private readonly Dictionary<long, OverlayLine> overlays = new Dictionary<long, OverlayLine>();
        private readonly List<Unit> units = new List<Unit>();
        private readonly List<long> stale = new List<long>();
        private Material lineMaterial;

        private void LateUpdate()
        {
            // A null setting is handled the same as a disabled one, and the existing lines are
            // destroyed so none stay on screen.
            if (Settings.EnableWeakspotDebugOverlay == null || !Settings.EnableWeakspotDebugOverlay.Value)
            {
                if (overlays.Count > 0) ClearAll();
                return;
            }
            EnsureMaterial();
            units.Clear();
            if (Settings.WeakspotDebugOnlyTrackedTarget.Value)
            {
                var tracked = AimAssistLateUpdatePatch.CurrentTrackedTargetForDebug;
                if (tracked != null) units.Add(tracked);
            }
            else
            {
                var manager = GameAccess.Manager();
                var alive = manager != null ? manager.aliveNpcs : null;
                if (alive != null)
                    for (int i = 0; i < alive.Count; i++)
                        if (alive[i] != null && alive[i].gameObject.activeInHierarchy) units.Add(alive[i]);
            }
            int frame = Time.frameCount;
            var source = HitShapes.Source();
            // With no hitbox source nothing is stamped, so the cleanup below removes every overlay
            // for this frame.
            if (source != null) for (int i = 0; i < units.Count; i++) DrawUnit(units[i], source, frame);
            CleanupStale(frame);
        }

        private void DrawUnit(Unit unit, HitboxColliders source, int frame)
        {
            var hitmesh = TargetGeometry.LiveHitmesh(unit);
            var plane = TargetGeometry.HitPlane(unit, hitmesh);
            if (hitmesh == null || plane == null) return;
            bool showAll = Settings.WeakspotDebugShowAllPositiveShapes.Value;
            float minimum = Settings.WeakspotDebugMinimumMultiplier.Value;
            // best is the highest multiplier among vulnerable shapes; with multipliers 2.0, 1.5
            // and 2.0, only the two 2.0 shapes are drawn unless showAll is set.
            float best = 0f;
            for (int i = 0; i < hitmesh.hitShapes.Length; i++)
            {
                var data = hitmesh.hitShapes[i];
                if (HitShapes.IsVulnerable(hitmesh, data)) best = Mathf.Max(best, data.GetShapeMultiplier());
            }
            for (int d = 0; d < hitmesh.hitShapes.Length; d++)
            {
                var data = hitmesh.hitShapes[d];
                if (!HitShapes.IsVulnerable(hitmesh, data)) continue;
                float multiplier = data.GetShapeMultiplier();
                // In showAll mode every vulnerable shape at or above the minimum is drawn;
                // otherwise only shapes within 0.0001 of the best multiplier are.
                if (showAll ? multiplier < minimum : Mathf.Abs(multiplier - best) > 0.0001f) continue;
                var loops = HitShapes.Outline(source, hitmesh, data.shapeId);
                if (loops == null) continue;
                for (int l = 0; l < loops.Count; l++)
                {
                    // Key by the unit, the local shape index and the ring index.
                    long key = ((long)unit.GetInstanceID() << 24) ^ ((long)d << 8) ^ l;
                    var overlay = GetOrCreateOverlay(key);
                    overlay.LastSeenFrame = frame;
                    Apply(overlay.Renderer, plane, loops[l], multiplier);
                }
            }
        }

        private void EnsureMaterial()
        {
            if (lineMaterial != null) return;
            var shader = Shader.Find("Sprites/Default");
            // If the shader is not found the material stays null, and the lookup is tried again
            // next frame.
            if (shader != null) lineMaterial = new Material(shader) { hideFlags = HideFlags.HideAndDontSave };
        }

        private OverlayLine GetOrCreateOverlay(long key)
        {
            // An entry whose renderer has been destroyed elsewhere is replaced with a new one.
            if (overlays.TryGetValue(key, out var existing) && existing.Renderer != null) return existing;
            var objectContainer = new GameObject("WeakspotOverlay") { hideFlags = HideFlags.HideAndDontSave };
            objectContainer.transform.SetParent(transform, false);
            var line = objectContainer.AddComponent<LineRenderer>();
            line.useWorldSpace = true;
            line.loop = true;
            line.alignment = LineAlignment.View;
            line.numCapVertices = 0;
            line.numCornerVertices = 0;
            line.shadowCastingMode = ShadowCastingMode.Off;
            line.receiveShadows = false;
            line.textureMode = LineTextureMode.Stretch;
            line.material = lineMaterial;
            // The highest 16-bit sorting order puts the line after other renderers in its sorting
            // layer.
            line.sortingOrder = short.MaxValue;
            var created = new OverlayLine { Renderer = line };
            overlays[key] = created;
            return created;
        }

        private void Apply(LineRenderer line, Transform plane, Vector2[] loop, float multiplier)
        {
            float width = Settings.WeakspotDebugLineWidth.Value;
            line.startWidth = width;
            line.endWidth = width;
            line.startColor = ColorFor(multiplier);
            line.endColor = line.startColor;
            // Uses the camera recorded by the aim-assist patch for this frame and falls back to
            // Camera.main.
            var camera = AimAssistLateUpdatePatch.FrameCamera != null ? AimAssistLateUpdatePatch.FrameCamera : Camera.main;
            float depth = Settings.WeakspotDebugDepthOffset.Value;
            line.positionCount = loop.Length;
            for (int i = 0; i < loop.Length; i++)
            {
                // The tiny camera-ward lift sits the line apart from the surface in depth.
                var world = plane.TransformPoint(new Vector3(loop[i].x, loop[i].y, 0f));
                // The lift is skipped when there is no camera or the offset is zero or less; an
                // offset of 0.01 moves each point 0.01 units toward the camera.
                if (camera != null && depth > 0f) world += (camera.transform.position - world).normalized * depth;
                line.SetPosition(i, world);
            }
            line.enabled = true;
        }

        private static Color ColorFor(float multiplier)
        {
            // Colour tiers: 1.5 or more is red, 1 or more is orange, 0.75 or more is yellow and
            // anything lower is white, so 1.2 draws orange.
            if (multiplier >= 1.5f) return Color.red;
            if (multiplier >= 1f) return new Color(1f, 0.5f, 0f, 1f);
            return multiplier >= 0.75f ? Color.yellow : Color.white;
        }

        private void CleanupStale(int frame)
        {
            stale.Clear();
            foreach (var pair in overlays)
            {
                // Entries that are null, have lost their renderer or were not drawn this frame are
                // all treated as stale.
                if (pair.Value == null || pair.Value.Renderer == null || pair.Value.LastSeenFrame != frame)
                {
                    if (pair.Value != null && pair.Value.Renderer != null) Destroy(pair.Value.Renderer.gameObject);
                    stale.Add(pair.Key);
                }
            }
            // Keys are removed only after the loop, because changing a Dictionary while it is
            // being enumerated throws.
            for (int i = 0; i < stale.Count; i++) overlays.Remove(stale[i]);
        }

        private void ClearAll()
        {
            foreach (var pair in overlays) if (pair.Value != null && pair.Value.Renderer != null) Destroy(pair.Value.Renderer.gameObject);
            overlays.Clear();
        }
    }
}
