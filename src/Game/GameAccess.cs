/*
 * Binds private fields of the game's aim assist, input, recoil and weapon classes through Harmony
 * field references, and wraps them, along with game-manager state checks, in helpers that tolerate
 * nulls. Initialize must run before any other member. It rebuilds every binding and records each
 * field it could not bind in MissingMembers, leaving that binding null. The wrappers return a
 * fixed default instead of throwing whenever the object or its binding is null. The public
 * references are handed out raw, so callers must null-check them.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using PerfectRandom.Sulfur.Core;
using PerfectRandom.Sulfur.Core.Input;
using PerfectRandom.Sulfur.Core.Movement;
using PerfectRandom.Sulfur.Core.Units;
using PerfectRandom.Sulfur.Core.Weapons;
using UnityEngine;
using static HarmonyLib.AccessTools;

namespace Branedor.Sulfur.DeadeyeInstinct.Game
{
    internal static class GameAccess
    {
        /// <summary>
        /// Bind fills this with names such as "AimAssist.playerCamera" for each field that was
        /// absent or of an incompatible type; Initialize clears it each time it runs.
        /// </summary>
        private static readonly List<string> Missing = new List<string>();

        /// <summary>
        /// Public references into AimAssist; each is null when its field failed to bind, so callers
        /// must check it before invoking it.
        /// </summary>
        internal static FieldRef<AimAssist, Unit> TrackedTarget;
        internal static FieldRef<AimAssist, Vector3> TrackedTargetPoint;
        internal static FieldRef<AimAssist, float> CurrentMaxDistance;
        internal static FieldRef<AimAssist, int> ScanIntervalFrames;
        internal static FieldRef<AimAssist, float> MaxAssistDistance;
        internal static FieldRef<AimAssist, float> MinAimDot;
        internal static FieldRef<AimAssist, float> DistanceVsDotBlend;
        internal static FieldRef<AimAssist, float> ScoreThreshold;
        internal static FieldRef<AimAssist, float> HysteresisBonus;
        internal static FieldRef<AimAssist, float> AdsDistanceMultiplier;
        internal static FieldRef<AimAssist, float> FrictionStrength;
        internal static FieldRef<AimAssist, float> MagnetismInnerSizeFraction;

        /// <summary>
        /// Private references used only through the wrappers below, which supply a default when the
        /// binding is null.
        /// </summary>
        private static FieldRef<AimAssist, Camera> aimAssistCamera;
        private static FieldRef<InputReader, Vector2> lookDelta;
        private static FieldRef<InputReader, Vector2> lookDeltaGamepad;
        private static FieldRef<CameraRecoil, ExtendedCameraController> recoilCameraController;
        private static FieldRef<Holdable, bool> ownerIsNpc;
        private static FieldRef<Weapon, bool> weaponOnCooldown;

        public static IList<string> MissingMembers { get { return Missing; } }

        public static void Initialize()
        {
            // Clearing first keeps a repeated Initialize from listing the same missing field
            // twice.
            Missing.Clear();

            aimAssistCamera = Bind<AimAssist, Camera>("playerCamera");
            TrackedTarget = Bind<AimAssist, Unit>("trackedTarget");
            TrackedTargetPoint = Bind<AimAssist, Vector3>("trackedTargetPoint");
            CurrentMaxDistance = Bind<AimAssist, float>("currentMaxDistance");
            ScanIntervalFrames = Bind<AimAssist, int>("scanIntervalFrames");
            MaxAssistDistance = Bind<AimAssist, float>("maxAssistDistance");
            MinAimDot = Bind<AimAssist, float>("minAimDot");
            DistanceVsDotBlend = Bind<AimAssist, float>("distanceVsDotBlend");
            ScoreThreshold = Bind<AimAssist, float>("scoreThreshold");
            HysteresisBonus = Bind<AimAssist, float>("hysteresisBonus");
            AdsDistanceMultiplier = Bind<AimAssist, float>("adsDistanceMultiplier");
            FrictionStrength = Bind<AimAssist, float>("frictionStrength");
            MagnetismInnerSizeFraction = Bind<AimAssist, float>("magnetismInnerSizeFraction");

            lookDelta = Bind<InputReader, Vector2>("lookDelta");
            lookDeltaGamepad = Bind<InputReader, Vector2>("lookDeltaGamepad");
            recoilCameraController = Bind<CameraRecoil, ExtendedCameraController>("extendedCameraController");
            ownerIsNpc = Bind<Holdable, bool>("bOwnerIsNpc");
            weaponOnCooldown = Bind<Weapon, bool>("bIsOnCooldown");
        }

        public static Camera CameraOf(AimAssist aimAssist)
        {
            if (aimAssist == null || aimAssistCamera == null) return null;
            return aimAssistCamera(aimAssist);
        }

        public static Vector2 LookDelta(InputReader reader)
        {
            if (reader == null || lookDelta == null) return Vector2.zero;
            return lookDelta(reader);
        }

        public static Vector2 LookDeltaGamepad(InputReader reader)
        {
            if (reader == null || lookDeltaGamepad == null) return Vector2.zero;
            return lookDeltaGamepad(reader);
        }

        public static ExtendedCameraController CameraControllerOf(CameraRecoil recoil)
        {
            if (recoil == null || recoilCameraController == null) return null;
            return recoilCameraController(recoil);
        }

        /// <summary>
        /// Fails toward true: a null holdable or an unbound field is reported as an NPC weapon.
        /// </summary>
        public static bool IsNpcWeapon(Holdable holdable)
        {
            return holdable == null || ownerIsNpc == null || ownerIsNpc(holdable);
        }

        /// <summary>
        /// Fails toward false: without a weapon or a binding, the weapon is reported as not on
        /// cooldown.
        /// </summary>
        public static bool IsOnCooldown(Weapon weapon)
        {
            return weapon != null && weaponOnCooldown != null && weaponOnCooldown(weapon);
        }

        /// <summary>
        /// Any exception from the static instance lookup is swallowed and reported as null, which
        /// IsPlaying treats as not playing and the lock checks treat as locked.
        /// </summary>
        public static GameManager Manager()
        {
            try
            {
                return StaticInstance<GameManager>.Instance;
            }
            catch (Exception)
            {
                return null;
            }
        }

        public static bool IsPlaying(GameManager manager)
        {
            return manager != null && manager.gameState == GameState.InPlay;
        }

        /// <summary>
        /// A null manager counts as locked for both the camera check and the weapon check.
        /// </summary>
        public static bool IsCameraLocked(GameManager manager)
        {
            return manager == null || manager.HasLock(GameManager.PlayerLocks.Camera);
        }

        public static bool IsWeaponLocked(GameManager manager)
        {
            return manager == null || manager.HasLock(GameManager.PlayerLocks.Weapon);
        }

        /// <summary>
        /// Checks that the field exists before building the reference, so an absent field is
        /// recorded instead of raising. The catch records any failure from FieldRefAccess itself,
        /// such as a field whose type does not match TField. In either case the caller gets null.
        /// </summary>
        private static FieldRef<TObject, TField> Bind<TObject, TField>(string name) where TObject : class
        {
            try
            {
                if (AccessTools.Field(typeof(TObject), name) == null)
                {
                    Missing.Add(typeof(TObject).Name + "." + name);
                    return null;
                }
                return AccessTools.FieldRefAccess<TObject, TField>(name);
            }
            catch (Exception)
            {
                Missing.Add(typeof(TObject).Name + "." + name);
                return null;
            }
        }
    }
}
