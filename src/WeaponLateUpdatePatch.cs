/*
 * Drives the trigger of the player's weapons for auto-fire from a Harmony prefix that runs before
 * each Weapon.LateUpdate. Each call checks the settings, the assist state and the hard-lock target
 * in HardLockController.CurrentState. When firing is allowed it holds the trigger for full-auto
 * weapons or pulses it on and off for semi-auto ones; otherwise it releases only a trigger it had
 * pressed itself. Per-weapon state lives in a dictionary keyed by weapon and is pruned of
 * destroyed weapons.
 */
using System.Collections.Generic;
using PerfectRandom.Sulfur.Core.Weapons;
using Branedor.Sulfur.DeadeyeInstinct.Config;
using Branedor.Sulfur.DeadeyeInstinct.Game;

namespace Branedor.Sulfur.DeadeyeInstinct
{
    internal static class WeaponLateUpdatePatch
    {
        /// <summary>
        /// Controlled marks that this code pressed the trigger; the times are Time.unscaledTime
        /// seconds, so they follow real time whatever the time scale.
        /// </summary>
        private sealed class AutoFireState
        {
            public bool Controlled;
            public bool PulseDown;
            public float PulseEndTime;
            public float NextPulseTime;
        }

        private const float AutoFirePulseMinimumSeconds = 0.005f;

        private static readonly Dictionary<Weapon, AutoFireState> AutoFireStates
            = new Dictionary<Weapon, AutoFireState>();
        private static readonly List<Weapon> DestroyedWeapons = new List<Weapon>();
        private static int lastPruneFrame;

        public static void Prefix(Weapon __instance)
        {
            if (__instance == null)
            {
                return;
            }
            // Only the player's own weapons are fired by the assist.
            if (GameAccess.IsNpcWeapon(__instance))
            {
                return;
            }

            // ReleaseTrigger only lets go if this code was holding the trigger, so the player's
            // own trigger input is not overwritten while auto-fire is idle.
            if (!ShouldAutoFire(__instance))
            {
                ReleaseTrigger(__instance);
                return;
            }

            // Full-auto weapons, or any weapon when AutoFireRespectSemiAuto is off, get a held
            // trigger; semi-auto weapons need separate presses, so they are pulsed.
            if (__instance.IsFullAutoEnabled || !Settings.AutoFireRespectSemiAuto.Value)
            {
                MarkControlled(__instance);
                __instance.SetTrigger(true);
            }
            else
            {
                PulseSemiAuto(__instance);
            }
        }

        /// <summary>
        /// The checks run from global settings down to the target; any single failure stops firing,
        /// including an invulnerable target or, when the settings require it, an unaligned aim or a
        /// weapon that is reloading or on cooldown.
        /// </summary>
        private static bool ShouldAutoFire(Weapon weapon)
        {
            if (!Settings.EnableMod.Value || !Settings.EnableAutoFire.Value)
            {
                return false;
            }

            if (!AimAssistLateUpdatePatch.IsActing())
            {
                return false;
            }

            if (Settings.AutoFireOnlyInHardLock.Value
                && DeadeyeInstinctPlugin.ActiveMode() != AssistMode.HardLock)
            {
                return false;
            }

            if (GameAccess.IsWeaponLocked(GameAccess.Manager()))
            {
                return false;
            }

            HardLockController.HardLockTargetState state = HardLockController.CurrentState;
            if (!state.HasTarget || state.Target == null)
            {
                return false;
            }

            if (state.Target.isInvulnerable)
            {
                return false;
            }

            if (Settings.AutoFireRequireAligned.Value && !state.IsAligned)
            {
                return false;
            }

            if (Settings.AutoFireRequireWeaponReady.Value && !IsWeaponReady(weapon))
            {
                return false;
            }

            return true;
        }

        private static bool IsWeaponReady(Weapon weapon)
        {
            return !weapon.isReloading && !GameAccess.IsOnCooldown(weapon);
        }

        /// <summary>
        /// Alternates a held phase of AutoFirePulseSeconds with a released phase of
        /// AutoFireReleaseSeconds, each at least 0.005 s. Example: 0.05 and 0.1 hold the trigger
        /// from t to t+0.05 and release it until t+0.15, then press again; each switch happens on
        /// the first frame at or past its time.
        /// </summary>
        private static void PulseSemiAuto(Weapon weapon)
        {
            AutoFireState state = StateOf(weapon);
            state.Controlled = true;

            float now = UnityEngine.Time.unscaledTime;
            if (state.PulseDown)
            {
                if (now >= state.PulseEndTime)
                {
                    weapon.SetTrigger(false);
                    state.PulseDown = false;
                    state.NextPulseTime = now + UnityEngine.Mathf.Max(
                        AutoFirePulseMinimumSeconds,
                        Settings.AutoFireReleaseSeconds.Value);
                }
                else
                {
                    weapon.SetTrigger(true);
                }
                return;
            }

            if (now < state.NextPulseTime)
            {
                weapon.SetTrigger(false);
                return;
            }

            weapon.SetTrigger(true);
            state.PulseDown = true;
            state.PulseEndTime = now + UnityEngine.Mathf.Max(
                AutoFirePulseMinimumSeconds,
                Settings.AutoFirePulseSeconds.Value);
        }

        private static void MarkControlled(Weapon weapon)
        {
            StateOf(weapon).Controlled = true;
        }

        private static void ReleaseTrigger(Weapon weapon)
        {
            AutoFireState state;
            if (!AutoFireStates.TryGetValue(weapon, out state) || !state.Controlled)
            {
                return;
            }

            // SetTrigger is guarded so that a failing weapon still has its state reset.
            try { weapon.SetTrigger(false); }
            catch (System.Exception) { }
            state.Controlled = false;
            state.PulseDown = false;
            state.PulseEndTime = 0f;
            // Setting the next pulse time to now lets the next activation press the trigger at
            // once instead of waiting out a release phase.
            state.NextPulseTime = UnityEngine.Time.unscaledTime;
        }

        private static AutoFireState StateOf(Weapon weapon)
        {
            AutoFireState state;
            if (!AutoFireStates.TryGetValue(weapon, out state))
            {
                // Pruning runs only when a new weapon is added, and at most once per frame.
                PruneDestroyed();
                state = new AutoFireState();
                AutoFireStates[weapon] = state;
            }
            return state;
        }

        private static void PruneDestroyed()
        {
            int frame = UnityEngine.Time.frameCount;
            if (frame == lastPruneFrame)
            {
                return;
            }

            lastPruneFrame = frame;
            // Destroyed keys are collected first and removed afterwards, because the dictionary
            // cannot be changed while its keys are being enumerated.
            DestroyedWeapons.Clear();
            // Unity's overloaded == treats a destroyed object as null.
            foreach (Weapon weapon in AutoFireStates.Keys)
            {
                if (weapon == null)
                {
                    DestroyedWeapons.Add(weapon);
                }
            }
            for (int index = 0; index < DestroyedWeapons.Count; index++)
            {
                AutoFireStates.Remove(DestroyedWeapons[index]);
            }
        }
    }
}
