// Stand-in for the game's core types (PerfectRandom.Sulfur.Core), its camera controller and its
// localization manager (I2.Loc): only the members that the plugin and the host call. The host fills
// them from its scene file.
using System;
using System.Collections.Generic;
using PerfectRandom.Sulfur.Core.Units;
using Unity.Collections;
using Unity.Mathematics;
using UnityEngine;

namespace PerfectRandom.Sulfur.Core
{
    /// <summary>The latest instance created of T.</summary>
    public abstract class StaticInstance<T> : MonoBehaviour where T : StaticInstance<T>
    {
        protected StaticInstance() { Instance = (T)this; }
        public static T Instance { get; private set; }
    }

    public enum GameState { InMenu, InPlay }

    public sealed class GameManager : StaticInstance<GameManager>
    {
        public enum PlayerLocks { Camera, Weapon }

        public readonly HashSet<PlayerLocks> Locks = new HashSet<PlayerLocks>();
        public GameState gameState = GameState.InPlay;
        public List<Npc> aliveNpcs = new List<Npc>();
        public LayerMask geometryLayer;

        public bool HasLock(PlayerLocks playerLock) { return Locks.Contains(playerLock); }
    }

    public sealed class AsyncAssetLoading : StaticInstance<AsyncAssetLoading>
    {
        public event Action onLanguageChange;
        public HitboxColliders loadedHitboxColliders;

        public void RaiseLanguageChange() { onLanguageChange?.Invoke(); }
    }

    /// <summary>Every hit shape of every frame: triangles in vertex data, shapes as ranges of it.</summary>
    public sealed class HitboxColliders
    {
        public enum Parts { None, Rat, Head, Spine, Torso, Arm, Leg }

        public struct ShapeId : IEquatable<ShapeId>
        {
            public int partAndIndex;
            public ShapeId(Parts part, int index) { partAndIndex = ((int)part << 8) | index; }
            public Parts part { get { return (Parts)(partAndIndex >> 8); } }
            public static bool operator ==(ShapeId a, ShapeId b) { return a.partAndIndex == b.partAndIndex; }
            public static bool operator !=(ShapeId a, ShapeId b) { return !(a == b); }
            public bool Equals(ShapeId other) { return this == other; }
            public override bool Equals(object obj) { return obj is ShapeId && Equals((ShapeId)obj); }
            public override int GetHashCode() { return partAndIndex; }
        }

        public struct Shape { public ShapeId shapeId; public int index, length; }
        public struct Frame { public Shape[] shapes; }

        public NativeArray<Frame> runtimeHitmeshData;
        public NativeArray<float2> runtimeVertexData;
    }

    public sealed class Hitmesh : MonoBehaviour
    {
        public struct Data
        {
            public HitboxColliders.ShapeId shapeId;
            public float multiplier;
            public float GetShapeMultiplier() { return multiplier; }
        }

        public Data[] hitShapes = new Data[0];
        public List<HitboxColliders.ShapeId> invulnerable = new List<HitboxColliders.ShapeId>();
        public int hitboxFrameIndex = -1;
        public Collider hitmeshCollider;
    }
}

namespace PerfectRandom.Sulfur.Core.Movement
{
    /// <summary>Turns the view; the camera sits below it.</summary>
    public sealed class ExtendedCameraController : MonoBehaviour
    {
        /// <summary>Host and game: turn by degrees, yaw to the right and pitch up.</summary>
        public void Turn(float yawRight, float pitchUp)
        {
            Vector3 angles = transform.localEulerAngles;
            transform.localEulerAngles = new Vector3(Mathf.Clamp(angles.x - pitchUp, -89f, 89f), angles.y + yawRight, 0f);
        }

        /// <summary>Turns toward the point; at a time of 0 or less it faces it at once.</summary>
        public void RotateTowardPosition(Vector3 position, float time)
        {
            Vector2 angles = AnglesTo(position);
            float share = time <= 0f ? 1f : Mathf.Clamp01(Time.deltaTime / time);
            Turn(angles.x * share, angles.y * share);
        }

        /// <summary>Game: the turn (yaw right, pitch up, degrees) that faces the point.</summary>
        public Vector2 AnglesTo(Vector3 position)
        {
            Vector3 d = position - transform.position;
            float flat = Mathf.Sqrt(d.x * d.x + d.z * d.z);
            Vector3 angles = transform.localEulerAngles;
            float yaw = Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg - angles.y;
            yaw -= 360f * (float)Math.Round(yaw / 360f);
            return new Vector2(yaw, Mathf.Atan2(d.y, flat) * Mathf.Rad2Deg + angles.x);
        }
    }
}

namespace I2.Loc
{
    public static class LocalizationManager
    {
        public static string CurrentLanguageCode { get; set; }
        public static bool IsRight2Left { get { return CurrentLanguageCode != null && (CurrentLanguageCode.StartsWith("ar") || CurrentLanguageCode.StartsWith("he")); } }

        /// <summary>Right-to-left text is put in display order by reversing it; nothing is shaped.</summary>
        public static string FixRTL_IfNeeded(string text, int maxCharacters, bool ignoreNumber)
        {
            if (!IsRight2Left || text == null) return text;
            char[] letters = text.ToCharArray();
            Array.Reverse(letters);
            return new string(letters);
        }
    }
}
