/*
 * Harmony patch methods that hook recoil handling and input reading. The recoil postfix hands each
 * CameraRecoil instance to HardLockController for compensation. The InputReader prefix stores one
 * snapshot of look and move input, plus the reader's aimAssist as its owner, in static fields that
 * TryGetSnapshot reads back later. The transpiler rewrites InputReader.Update so the GamepadUsed
 * check that guards the rotationPullDelta branch calls ShouldConsumeRotationPullDelta instead.
 * That lets the internal pull also be consumed on keyboard and mouse while
 * AimAssistLateUpdatePatch reports that it is acting.
 */
using System;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using PerfectRandom.Sulfur.Core.Input;
using PerfectRandom.Sulfur.Core.Weapons;
using Branedor.Sulfur.DeadeyeInstinct.Config;
using UnityEngine;

namespace Branedor.Sulfur.DeadeyeInstinct
{
    internal static class CameraRecoilLateUpdatePatch
    {
        /// <summary>
        /// Passes the patched CameraRecoil instance straight on; all compensation logic lives in
        /// HardLockController.
        /// </summary>
        public static void Postfix(CameraRecoil __instance) { HardLockController.ApplyImmediateRecoilCompensation(__instance); }
    }

    internal static class InputReaderUpdatePatch
    {
        /// <summary>
        /// These reflection handles are used only by the transpiler to recognise the GamepadUsed
        /// call and the aimAssist and rotationPullDelta field loads in the IL.
        /// </summary>
        private static readonly MethodInfo GamepadUsedGetter = AccessTools.PropertyGetter(typeof(InputReader), "GamepadUsed");
        private static readonly FieldInfo AimAssistField = AccessTools.Field(typeof(InputReader), "aimAssist");
        private static readonly FieldInfo RotationPullDeltaField = AccessTools.Field(typeof(AimAssist), "rotationPullDelta");
        internal struct InputSnapshot { public bool PlayerInputActive, LookInputActive, MoveInputActive; public Vector2 EffectiveLookInput; public bool GamepadUsed; }
        /// <summary>
        /// A single shared slot that every Prefix call overwrites, so a snapshot only describes the
        /// most recent InputReader update.
        /// </summary>
        private static InputSnapshot last;
        private static AimAssist lastOwner;
        public static void Prefix(InputReader __instance)
        {
            // Resetting first means any early return leaves a default snapshot and a null owner,
            // so TryGetSnapshot then reports false.
            last = default(InputSnapshot);
            lastOwner = null;
            if (!Settings.EnableMod.Value || __instance == null) return;
            bool gamepad = __instance.GamepadUsed;
            // The gamepad value is multiplied by the unscaled frame time so both devices are
            // compared on one scale; a stick value of 200 at 0.005 s becomes 1.
            Vector2 look = gamepad ? Game.GameAccess.LookDeltaGamepad(__instance) * Time.unscaledDeltaTime : Game.GameAccess.LookDelta(__instance);
            bool lookActive = Settings.CountLookInput.Value && look.magnitude >= Settings.LookInputThreshold.Value;
            bool moveActive = false;
            if (Settings.CountMoveInput.Value)
            {
                // Any exception from reading raw movement counts as no movement rather than
                // failing the update.
                try { moveActive = __instance.GetRawMovementInput().magnitude >= Settings.MoveInputThreshold.Value; }
                catch (Exception) { moveActive = false; }
            }
            last = new InputSnapshot { PlayerInputActive = lookActive || moveActive, LookInputActive = lookActive, MoveInputActive = moveActive, EffectiveLookInput = look, GamepadUsed = gamepad };
            lastOwner = __instance.aimAssist;
        }
        /// <summary>
        /// The stored snapshot is copied out even on failure, so callers must check the result; it
        /// matches only the exact AimAssist instance recorded by Prefix.
        /// </summary>
        public static bool TryGetSnapshot(AimAssist aimAssist, out InputSnapshot snapshot) { snapshot = last; return aimAssist != null && ReferenceEquals(aimAssist, lastOwner); }

        public static System.Collections.Generic.IEnumerable<CodeInstruction> Transpiler(System.Collections.Generic.IEnumerable<CodeInstruction> instructions)
        {
            var codes = new System.Collections.Generic.List<CodeInstruction>(instructions);
            // The helper is static and takes one InputReader, so it consumes the same reader
            // already on the stack for the instance getter and leaves a bool, keeping the stack
            // balanced.
            var helper = AccessTools.Method(typeof(InputReaderUpdatePatch), nameof(ShouldConsumeRotationPullDelta));
            int patched = 0;
            for (int i = 0; i < codes.Count; i++)
            {
                // Magnet and Natural are also camera effects. Without this transpiler InputReader
                // can still convert their movement into mouse input.
                if (codes[i].Calls(GamepadUsedGetter) && IsRotationPullDeltaBranch(codes, i)) { codes[i] = new CodeInstruction(OpCodes.Call, helper); patched++; }
            }
            // With zero matches the instructions are returned unchanged, so the original
            // GamepadUsed check stays in place.
            if (patched == 0) DeadeyeInstinctPlugin.Log?.LogWarning("InputReader.Update transpiler found no rotationPullDelta branch; Magnet and Natural will not move a mouse.");
            else DeadeyeInstinctPlugin.Log?.LogInfo("InputReader.Update transpiler patched rotationPullDelta branch count=" + patched + ".");
            return codes;
        }

        private static bool IsRotationPullDeltaBranch(System.Collections.Generic.List<CodeInstruction> codes, int index)
        {
            // Searches at most 24 instructions after the getter call for the field loads that mark
            // this branch.
            int end = Mathf.Min(codes.Count, index + 24);
            for (int i = index + 1; i < end; i++)
            {
                // A match is either an aimAssist load followed by a rotationPullDelta load within
                // the same window, or a direct rotationPullDelta load.
                if (codes[i].opcode != OpCodes.Ldfld || !(codes[i].operand is FieldInfo field)) continue;
                if (field == AimAssistField)
                {
                    for (int j = i + 1; j < end; j++)
                        if (codes[j].opcode == OpCodes.Ldfld && codes[j].operand is FieldInfo inner && inner == RotationPullDeltaField) return true;
                }
                if (field == RotationPullDeltaField) return true;
            }
            return false;
        }

        public static bool ShouldConsumeRotationPullDelta(InputReader reader)
        {
            if (reader == null) return false;
            // Returning true for a gamepad gives the same result as the replaced getter, so that
            // path behaves as before.
            if (reader.GamepadUsed) return true; // vanilla controller path must remain untouched.
            // Keep consuming the internal pull on keyboard/mouse only while the mod is acting.
            return Settings.EnableMod.Value && Settings.EnableMouseConsumesRotationPullDelta.Value && AimAssistLateUpdatePatch.IsActing();
        }
    }
}
