/*
 * Declares every plugin setting as a static config entry and binds each one to the plugin's
 * settings file under a section, key, default and description. Bind has to run before anything
 * reads an entry, and PurgeRetired only after Bind. Until a Bind with the same section and key
 * claims it, a value loaded from the file waits among the file's orphaned entries. Called first,
 * PurgeRetired would therefore drop every saved value and the file would fall back to defaults.
 * Run in order, the two leave the file holding just the bound keys, each with its saved or default
 * value.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Branedor.Sulfur.DeadeyeInstinct.Config
{
    /// <summary>
    /// Every setting the plugin reads, bound to the plugin's settings file. Each entry stays null
    /// until Bind runs.
    /// </summary>
    internal static class Settings
    {
        /// <summary>
        /// The fields are grouped only by value type; the section each one belongs to is fixed in
        /// Bind.
        /// </summary>
        public static ConfigEntry<bool> EnableMod, EnableAimbot, EnableAutoFire, AutoFireOnlyInHardLock, AutoFireRequireAligned;
        public static ConfigEntry<bool> AutoFireRequireWeaponReady, AutoFireRespectSemiAuto, CountLookInput, CountMoveInput;
        public static ConfigEntry<bool> EnableMouseConsumesRotationPullDelta, EnableWeakspotDebugOverlay, WeakspotDebugOnlyTrackedTarget;
        public static ConfigEntry<bool> WeakspotDebugShowAllPositiveShapes, HardLockPreferWeakspot, HardLockRecoilCompensation;
        public static ConfigEntry<bool> HardLockRequireLineOfSight, HardLockRequireVisibleTarget;
        public static ConfigEntry<bool> MagnetPreferWeakspot, MagnetWeakspotOverrideOfficialPull, MagnetAllowLookAwayEscape, NaturalKeepOfficialGamepadPull;
        public static ConfigEntry<float> AutoFireMaxAngleDegrees, AutoFirePulseSeconds, AutoFireReleaseSeconds, LookInputThreshold, MoveInputThreshold;
        public static ConfigEntry<float> WeakspotDebugMinimumMultiplier, WeakspotDebugLineWidth, WeakspotDebugDepthOffset;
        public static ConfigEntry<float> HardLockMaxDistance, HardLockMaxDistanceCap, HardLockStickyTargetBonus, HardLockWeakspotBias;
        public static ConfigEntry<float> HardLockDistanceWeight, HardLockLowHealthWeight, HardLockWeakspotWeight;
        public static ConfigEntry<float> AssistCoefficient, RotationDeltaPerSecond, MaxRotationDeltaPerFrame;
        public static ConfigEntry<float> OuterBubbleAngleDegrees, InnerBubbleAngleDegrees, BubbleCurvePower, DistanceFalloffPower;
        public static ConfigEntry<float> MagnetWeakspotBias, MagnetCenterBias, MagnetMovementOnlyScale, MagnetSmoothing, MagnetReleaseSmoothing;
        public static ConfigEntry<float> MagnetEdgeSofteningPower, MagnetOuterEdgeStrength, MagnetSnapBackAnglePadding;
        public static ConfigEntry<float> MagnetLookAwayThreshold, MagnetLookAwayMinScale, MagnetLookAwayCurvePower, MagnetLookAwayMovementScale;
        public static ConfigEntry<float> NaturalTowardAssist, NaturalSideAssist, NaturalAwayDamping, NaturalMovementOnlyScale, NaturalMaxInputFraction;
        public static ConfigEntry<float> NaturalMinDeltaPerFrame, NaturalSmoothing, NaturalReleaseSmoothing, NaturalDirectionSmoothing;
        public static ConfigEntry<float> NaturalMinLookInput, NaturalReleaseCurvePower, NaturalOuterEdgeStrength;
        /// <summary>
        /// Key settings are written to the file as KeyCode names such as F8 or LeftAlt.
        /// </summary>
        public static ConfigEntry<KeyCode> ToggleKey, HoldDisableKey;
        /// <summary>
        /// Enum settings are written by name; a name in the file that does not parse leaves the
        /// default in place.
        /// </summary>
        public static ConfigEntry<AssistMode> Mode;
        public static ConfigEntry<AssistPreset> MagnetPreset, NaturalPreset;
        public static ConfigEntry<HardLockTargetPriority> HardLockTargetPriorityMode;

        public static void Bind(ConfigFile config)
        {
            // Section and key together identify a value in the file. If either one is renamed, the
            // saved value goes unclaimed and PurgeRetired then deletes it, so the player's choice
            // falls back to the default.
            const string general = "General", aim = "Aim", input = "Input", fire = "AutoFire", hardLock = "HardLock", debug = "Debug", custom = "Custom";
            EnableMod = config.Bind(general, "EnableMod", true, "Turns the whole mod on or off.");
            EnableAimbot = config.Bind(general, "EnableAimbot", true, "Turns the aim assist modes on or off.");
            ToggleKey = config.Bind(general, "ToggleKey", KeyCode.F8, "Key that turns the aim assist on and off in play; None for no key.");
            HoldDisableKey = config.Bind(general, "HoldDisableKey", KeyCode.LeftAlt, "While this key is held the aim assist stops; None for no key.");

            Mode = config.Bind(aim, "Mode", AssistMode.Magnet, "Magnet pulls the view onto the target, Natural bends your own look input, HardLock locks onto a target.");
            MagnetPreset = config.Bind(aim, "MagnetPreset", AssistPreset.High, "Strength of Magnet and HardLock: Low, Medium, High, or Custom to use the Custom section.");
            NaturalPreset = config.Bind(aim, "NaturalPreset", AssistPreset.Medium, "Strength of Natural: Low, Medium, High, or Custom to use the Custom section.");

            CountLookInput = config.Bind(input, "CountLookInput", true, "Look input counts as player input.");
            CountMoveInput = config.Bind(input, "CountMoveInput", true, "Movement input counts as player input.");
            LookInputThreshold = config.Bind(input, "LookInputThreshold", 0.01f, "Smallest look input per frame that counts as input.");
            MoveInputThreshold = config.Bind(input, "MoveInputThreshold", 0.1f, "Smallest movement input that counts as input.");
            EnableMouseConsumesRotationPullDelta = config.Bind(input, "EnableMouseConsumesRotationPullDelta", true, "Magnet and Natural also turn the view for mouse users.");

            EnableAutoFire = config.Bind(fire, "EnableAutoFire", false, "Fires the player's weapon at the hard-lock target.");
            AutoFireOnlyInHardLock = config.Bind(fire, "AutoFireOnlyInHardLock", true, "Auto-fire only in HardLock mode.");
            AutoFireRequireAligned = config.Bind(fire, "AutoFireRequireAligned", true, "Fire only while the view is on the target.");
            AutoFireRequireWeaponReady = config.Bind(fire, "AutoFireRequireWeaponReady", true, "Fire only while the weapon is neither reloading nor on cooldown.");
            AutoFireRespectSemiAuto = config.Bind(fire, "AutoFireRespectSemiAuto", true, "Pulse the trigger of semi-automatic weapons instead of holding it.");
            // At the default 1.5 degrees, a view 2 degrees off the target does not count as
            // aligned, by this description.
            AutoFireMaxAngleDegrees = config.Bind(fire, "AutoFireMaxAngleDegrees", 1.5f, "Largest angle in degrees between the view and the target that counts as aligned.");
            // By these two descriptions, one hold and one release of the trigger span 0.05 + 0.1 =
            // 0.15 s with the defaults.
            AutoFirePulseSeconds = config.Bind(fire, "AutoFirePulseSeconds", 0.05f, "Seconds the trigger is held for each semi-automatic shot.");
            AutoFireReleaseSeconds = config.Bind(fire, "AutoFireReleaseSeconds", 0.1f, "Seconds the trigger is released between semi-automatic shots.");

            HardLockTargetPriorityMode = config.Bind(hardLock, "HardLockTargetPriorityMode", HardLockTargetPriority.Nearest, "How HardLock picks a target: Nearest, LowestHealth, WeakspotThenDistance or ThreatWeighted.");
            // The default range of 60 m lies under the default cap of 90 m; by the cap's
            // description, 0 or less means no cap at all.
            HardLockMaxDistance = config.Bind(hardLock, "HardLockMaxDistance", 60f, "Farthest target in metres.");
            HardLockMaxDistanceCap = config.Bind(hardLock, "HardLockMaxDistanceCap", 90f, "Upper limit for HardLockMaxDistance; 0 or less for none.");
            HardLockRequireLineOfSight = config.Bind(hardLock, "HardLockRequireLineOfSight", true, "Skip targets behind walls.");
            // Its description matches the line-of-sight entry's; the two are still separate keys,
            // and both are saved.
            HardLockRequireVisibleTarget = config.Bind(hardLock, "HardLockRequireVisibleTarget", false, "Also skips targets behind walls.");
            HardLockPreferWeakspot = config.Bind(hardLock, "HardLockPreferWeakspot", true, "Aim at the target's weakspot where one is found.");
            // By the description, 1 puts the aim fully on the weakspot, 0 leaves it on the body,
            // and 0.5 aims halfway between.
            HardLockWeakspotBias = config.Bind(hardLock, "HardLockWeakspotBias", 1f, "How far the aim moves from the body to the weakspot, 0 to 1.");
            HardLockStickyTargetBonus = config.Bind(hardLock, "HardLockStickyTargetBonus", 0.15f, "Score bonus that keeps the current target.");
            // The three ThreatWeighted weights default to 1, 0.5 and 0.5, so closeness weighs
            // twice as much as either low health or the weakspot.
            HardLockDistanceWeight = config.Bind(hardLock, "HardLockDistanceWeight", 1f, "ThreatWeighted: weight of closeness.");
            HardLockLowHealthWeight = config.Bind(hardLock, "HardLockLowHealthWeight", 0.5f, "ThreatWeighted: weight of low health.");
            HardLockWeakspotWeight = config.Bind(hardLock, "HardLockWeakspotWeight", 0.5f, "ThreatWeighted: weight of the weakspot multiplier.");
            HardLockRecoilCompensation = config.Bind(hardLock, "HardLockRecoilCompensation", true, "Turn the view back onto the target after each recoil kick.");

            // The overlay and auto-fire are the only features here that start off.
            EnableWeakspotDebugOverlay = config.Bind(debug, "EnableWeakspotDebugOverlay", false, "Outline the best weakspot shapes.");
            WeakspotDebugOnlyTrackedTarget = config.Bind(debug, "WeakspotDebugOnlyTrackedTarget", true, "Outline only the tracked target instead of every live NPC, friendly ones included.");
            WeakspotDebugShowAllPositiveShapes = config.Bind(debug, "WeakspotDebugShowAllPositiveShapes", false, "Outline every shape at or above WeakspotDebugMinimumMultiplier, not only the best.");
            WeakspotDebugMinimumMultiplier = config.Bind(debug, "WeakspotDebugMinimumMultiplier", 1f, "Smallest multiplier outlined when all positive shapes are shown.");
            // The defaults draw a 2 cm line lifted 5 cm toward the camera.
            WeakspotDebugLineWidth = config.Bind(debug, "WeakspotDebugLineWidth", 0.02f, "Outline width in metres.");
            WeakspotDebugDepthOffset = config.Bind(debug, "WeakspotDebugDepthOffset", 0.05f, "Metres the outline is lifted toward the camera.");

            // Read only when a preset is Custom; each default equals the fallback Tuning gives.
            AssistCoefficient = config.Bind(custom, "AssistCoefficient", 1.4f, "Overall assist strength.");
            RotationDeltaPerSecond = config.Bind(custom, "RotationDeltaPerSecond", 10f, "Turn per second at full strength.");
            MaxRotationDeltaPerFrame = config.Bind(custom, "MaxRotationDeltaPerFrame", 0.9f, "Largest turn in one frame.");
            // With the defaults, full strength holds within 8 degrees and nothing is left beyond
            // 34, so BubbleCurvePower shapes a band 26 degrees wide.
            OuterBubbleAngleDegrees = config.Bind(custom, "OuterBubbleAngleDegrees", 34f, "No assist beyond this angle from the target.");
            InnerBubbleAngleDegrees = config.Bind(custom, "InnerBubbleAngleDegrees", 8f, "Full strength within this angle from the target.");
            BubbleCurvePower = config.Bind(custom, "BubbleCurvePower", 0.65f, "Shape of the fall between the inner and outer angle.");
            DistanceFalloffPower = config.Bind(custom, "DistanceFalloffPower", 0.35f, "How much distance weakens the assist.");
            MagnetPreferWeakspot = config.Bind(custom, "MagnetPreferWeakspot", true, "Magnet aims toward the weakspot.");
            MagnetWeakspotOverrideOfficialPull = config.Bind(custom, "MagnetWeakspotOverrideOfficialPull", true, "Magnet replaces the game's pull while it aims at a weakspot.");
            MagnetAllowLookAwayEscape = config.Bind(custom, "MagnetAllowLookAwayEscape", true, "Looking away from the target weakens Magnet.");
            // The default weakspot and centre biases, 0.85 and 0.15, add up to 1.
            MagnetWeakspotBias = config.Bind(custom, "MagnetWeakspotBias", 0.85f, "How far Magnet's aim moves toward the weakspot, 0 to 1.");
            MagnetCenterBias = config.Bind(custom, "MagnetCenterBias", 0.15f, "How far Magnet's aim moves toward the body centre, 0 to 1.");
            MagnetMovementOnlyScale = config.Bind(custom, "MagnetMovementOnlyScale", 0.35f, "Share of Magnet's pull with movement but no look input.");
            // By these descriptions, Magnet takes hold at 22 per second and lets go at 12, so by
            // default it follows faster than it releases; Natural's defaults further down are
            // likewise 30 and 10.
            MagnetSmoothing = config.Bind(custom, "MagnetSmoothing", 22f, "How fast Magnet's pull follows its aim, per second.");
            MagnetReleaseSmoothing = config.Bind(custom, "MagnetReleaseSmoothing", 12f, "How fast Magnet's pull dies away, per second.");
            MagnetEdgeSofteningPower = config.Bind(custom, "MagnetEdgeSofteningPower", 2.2f, "Softens Magnet near the outer angle; smaller is stronger.");
            MagnetOuterEdgeStrength = config.Bind(custom, "MagnetOuterEdgeStrength", 0.08f, "Magnet's strength at the outer angle.");
            // With the default outer angle of 34 degrees and padding of 4, a target that left the
            // outer angle must come back within 30 degrees before Magnet holds again.
            MagnetSnapBackAnglePadding = config.Bind(custom, "MagnetSnapBackAnglePadding", 4f, "Degrees inside the outer angle a target must come back to before Magnet holds again.");
            MagnetLookAwayThreshold = config.Bind(custom, "MagnetLookAwayThreshold", 0.1f, "Smallest look input that can escape Magnet.");
            MagnetLookAwayMinScale = config.Bind(custom, "MagnetLookAwayMinScale", 0.08f, "Least share of Magnet's pull left while looking away.");
            MagnetLookAwayCurvePower = config.Bind(custom, "MagnetLookAwayCurvePower", 1.2f, "Shape of the escape; larger escapes less.");
            MagnetLookAwayMovementScale = config.Bind(custom, "MagnetLookAwayMovementScale", 0.45f, "Share of the escape given back while the player also moves.");
            NaturalKeepOfficialGamepadPull = config.Bind(custom, "NaturalKeepOfficialGamepadPull", true, "On a gamepad, Natural keeps the game's own pull.");
            NaturalTowardAssist = config.Bind(custom, "NaturalTowardAssist", 0.12f, "Help for look input toward the target.");
            NaturalSideAssist = config.Bind(custom, "NaturalSideAssist", 0.55f, "How much look input across the target is bent toward it.");
            NaturalAwayDamping = config.Bind(custom, "NaturalAwayDamping", 1.45f, "Damping of look input away from the target.");
            // NaturalMovementOnlyScale defaults to 0, so by its description Natural gives no
            // assist from movement alone, while Magnet's default share is 0.35.
            NaturalMovementOnlyScale = config.Bind(custom, "NaturalMovementOnlyScale", 0f, "Share of Natural's assist with movement but no look input.");
            // At 0.85, a look input of 1 allows an assist of at most 0.85.
            NaturalMaxInputFraction = config.Bind(custom, "NaturalMaxInputFraction", 0.85f, "Natural's assist is at most this share of the look input.");
            // By their descriptions, assists under 0.003 per frame and look input under 0.001 are
            // dropped.
            NaturalMinDeltaPerFrame = config.Bind(custom, "NaturalMinDeltaPerFrame", 0.003f, "Smaller assists are dropped.");
            NaturalSmoothing = config.Bind(custom, "NaturalSmoothing", 30f, "How fast Natural's assist follows, per second.");
            NaturalReleaseSmoothing = config.Bind(custom, "NaturalReleaseSmoothing", 10f, "How fast Natural's assist is released, per second.");
            NaturalDirectionSmoothing = config.Bind(custom, "NaturalDirectionSmoothing", 18f, "How fast the direction to the target follows, per second.");
            NaturalMinLookInput = config.Bind(custom, "NaturalMinLookInput", 0.001f, "Smaller look input counts as none.");
            NaturalReleaseCurvePower = config.Bind(custom, "NaturalReleaseCurvePower", 2.4f, "Shape of Natural's release.");
            NaturalOuterEdgeStrength = config.Bind(custom, "NaturalOuterEdgeStrength", 0.02f, "Natural's strength at the outer angle.");
        }

        /// <summary>
        /// Entries read from the file that no binding claimed were retired by an earlier version;
        /// they are dropped and the file is saved without them.
        /// </summary>
        public static void PurgeRetired(ConfigFile config)
        {
            // OrphanedEntries is protected on ConfigFile, so it is read through HarmonyLib's
            // AccessTools, which also finds non-public members. If the property is missing or of
            // another type, the null-conditional and the as cast both give null, and the method
            // returns without changes.
            var orphaned = AccessTools.Property(typeof(ConfigFile), "OrphanedEntries")?.GetValue(config) as Dictionary<ConfigDefinition, string>;
            // With nothing to drop, the file is left as it is rather than rewritten.
            if (orphaned == null || orphaned.Count == 0) return;
            orphaned.Clear();
            // Save now writes only the bound entries, since no orphan is left to write back.
            config.Save();
        }
    }
}
