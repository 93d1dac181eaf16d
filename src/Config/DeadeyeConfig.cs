/*
 * Turns the plugin's BepInEx config entries into one flat set of aim-assist tuning numbers.
 * Tuning.Resolve reads the chosen mode and that mode's preset. For a fixed preset it copies one
 * column of the private three-entry tables into the public fields; for the Custom preset it reads
 * every field from its own config entry. Each Resolve call rewrites every public field, so callers
 * should read the fields only after calling it, and can call it again to pick up changed settings.
 * A null entry falls back to a built-in value at every step.
 */
using BepInEx.Configuration;
 
namespace Branedor.Sulfur.DeadeyeInstinct.Config
{
    internal enum AssistPreset { Low = 0, Medium = 1, High = 2, Custom = 3 }
    /// <summary>
    /// HardLock has no tables of its own. Resolve treats any mode other than Natural like Magnet,
    /// so HardLock reads MagnetPreset and gets the Magnet columns.
    /// </summary>
    internal enum AssistMode { Magnet = 0, Natural = 1, HardLock = 2 }
    internal enum HardLockTargetPriority { Nearest = 0, LowestHealth = 1, WeakspotThenDistance = 2, ThreatWeighted = 3 }
    /// <summary>
    /// Stores the resolved values in public mutable fields. Until Resolve runs, they hold the
    /// language defaults of zero and false.
    /// </summary>
    internal sealed class Tuning
    {
        /// <summary>
        /// Each table has one entry per preset: index 0 is Low, 1 is Medium and 2 is High. Paired
        /// Natural and Magnet tables feed the same shared field, and Resolve picks one by mode. The
        /// mode-specific tables further down are copied whatever the mode.
        /// </summary>
        private static readonly float[] NaturalCoefficient = { .8f, 1.4f, 2f };
        private static readonly float[] MagnetCoefficient = { .65f, .95f, 1.4f };
        private static readonly float[] NaturalRotationPerSecond = { 6f, 10f, 14f };
        private static readonly float[] MagnetRotationPerSecond = { 4.5f, 7f, 10f };
        private static readonly float[] NaturalMaxPerFrame = { .45f, .9f, 1.4f };
        private static readonly float[] MagnetMaxPerFrame = { .35f, .55f, .9f };
        private static readonly float[] NaturalOuter = { 26f, 34f, 42f };
        private static readonly float[] MagnetOuter = { 24f, 28f, 34f };
        private static readonly float[] NaturalInner = { 6f, 8f, 10f };
        private static readonly float[] MagnetInner = { 5f, 6f, 8f };
        /// <summary>
        /// Unlike most tables, the curve and falloff powers fall as the preset rises; for example,
        /// the Natural curve goes from .9 at Low to .5 at High.
        /// </summary>
        private static readonly float[] NaturalCurve = { .9f, .65f, .5f };
        private static readonly float[] MagnetCurve = { 1.1f, .9f, .65f };
        private static readonly float[] NaturalFalloff = { .55f, .35f, .2f };
        private static readonly float[] MagnetFalloff = { .7f, .55f, .35f };
        private static readonly float[] MagnetWeakspotBiasTable = { .55f, .7f, .85f };
        private static readonly float[] MagnetCenterBiasTable = { .05f, .1f, .15f };
        private static readonly float[] MagnetMovementOnlyTable = { .2f, .28f, .35f };
        private static readonly float[] MagnetSmoothingTable = { 16f, 19f, 22f };
        private static readonly float[] MagnetReleaseSmoothingTable = { 8f, 10f, 12f };
        /// <summary>
        /// Edge softening, snap-back padding and the Natural release curve also fall from Low to
        /// High, while their neighbouring tables rise.
        /// </summary>
        private static readonly float[] MagnetEdgeSofteningTable = { 3f, 2.6f, 2.2f };
        private static readonly float[] MagnetOuterEdgeTable = { .03f, .05f, .08f };
        private static readonly float[] MagnetSnapBackTable = { 6f, 5f, 4f };
        private static readonly float[] MagnetLookAwayThresholdTable = { .05f, .08f, .1f };
        private static readonly float[] MagnetLookAwayMinScaleTable = { .02f, .05f, .08f };
        private static readonly float[] MagnetLookAwayCurveTable = { 1f, 1.1f, 1.2f };
        private static readonly float[] MagnetLookAwayMovementTable = { .35f, .4f, .45f };
        private static readonly float[] NaturalTowardTable = { .05f, .12f, .2f };
        private static readonly float[] NaturalSideTable = { .28f, .55f, .85f };
        private static readonly float[] NaturalAwayTable = { .75f, 1.45f, 2.2f };
        private static readonly float[] NaturalMaxInputTable = { .55f, .85f, 1.2f };
        private static readonly float[] NaturalSmoothingTable = { 24f, 30f, 38f };
        private static readonly float[] NaturalReleaseSmoothingTable = { 8f, 10f, 14f };
        private static readonly float[] NaturalDirectionSmoothingTable = { 14f, 18f, 24f };
        private static readonly float[] NaturalReleaseCurveTable = { 2.8f, 2.4f, 2f };
        private static readonly float[] NaturalOuterEdgeTable = { .01f, .02f, .04f };
 
        /// <summary>
        /// These fields are shared by both modes. They come from the Natural or Magnet tables
        /// according to mode, or from the shared config entries under Custom.
        /// </summary>
        public float AssistCoefficient, RotationDeltaPerSecond, MaxRotationDeltaPerFrame;
        public float OuterBubbleAngleDegrees, InnerBubbleAngleDegrees, BubbleCurvePower, DistanceFalloffPower;
        /// <summary>
        /// Outside Custom, these three bools are set to true for every preset and mode.
        /// </summary>
        public bool MagnetPreferWeakspot, MagnetWeakspotOverrideOfficialPull, MagnetAllowLookAwayEscape;
        public float MagnetWeakspotBias, MagnetCenterBias, MagnetMovementOnlyScale, MagnetSmoothing, MagnetReleaseSmoothing;
        public float MagnetEdgeSofteningPower, MagnetOuterEdgeStrength, MagnetSnapBackAnglePadding;
        public float MagnetLookAwayThreshold, MagnetLookAwayMinScale, MagnetLookAwayCurvePower, MagnetLookAwayMovementScale;
        /// <summary>
        /// NaturalMovementOnlyScale, NaturalMinDeltaPerFrame and NaturalMinLookInput have no table.
        /// Outside Custom they get the fixed values 0, .003 and .001.
        /// </summary>
        public bool NaturalKeepOfficialGamepadPull;
        public float NaturalTowardAssist, NaturalSideAssist, NaturalAwayDamping, NaturalMovementOnlyScale, NaturalMaxInputFraction;
        public float NaturalMinDeltaPerFrame, NaturalSmoothing, NaturalReleaseSmoothing, NaturalDirectionSmoothing;
        public float NaturalMinLookInput, NaturalReleaseCurvePower, NaturalOuterEdgeStrength;
        /// <summary>
        /// These record what Resolve chose, so readers can tell which path filled the other fields.
        /// </summary>
        public AssistMode Mode;
        public AssistPreset Preset;
        public void Resolve()
        {
            Mode = Settings.Mode != null ? Settings.Mode.Value : AssistMode.Magnet;
            // The default preset depends on the mode. A null NaturalPreset gives Medium, and a
            // null MagnetPreset gives High, for Magnet and HardLock alike.
            Preset = Mode == AssistMode.Natural ? Value(Settings.NaturalPreset, AssistPreset.Medium) : Value(Settings.MagnetPreset, AssistPreset.High);
            // Custom returns before the index is computed because it has no table column.
            // ReadCustom sets every field itself.
            if (Preset == AssistPreset.Custom) { ReadCustom(); return; }
            // Low maps to 0, Medium to 1 and anything else to 2. That means High, and any
            // undefined numeric value cast to the enum, both use the High column.
            var i = Preset == AssistPreset.Low ? 0 : Preset == AssistPreset.Medium ? 1 : 2;
            var n = Mode == AssistMode.Natural;
            // For example, Natural with the Medium preset gives i = 1 and n = true, so
            // AssistCoefficient = 1.4, RotationDeltaPerSecond = 10 and MaxRotationDeltaPerFrame =
            // .9.
            AssistCoefficient = (n ? NaturalCoefficient : MagnetCoefficient)[i]; RotationDeltaPerSecond = (n ? NaturalRotationPerSecond : MagnetRotationPerSecond)[i]; MaxRotationDeltaPerFrame = (n ? NaturalMaxPerFrame : MagnetMaxPerFrame)[i];
            OuterBubbleAngleDegrees = (n ? NaturalOuter : MagnetOuter)[i]; InnerBubbleAngleDegrees = (n ? NaturalInner : MagnetInner)[i]; BubbleCurvePower = (n ? NaturalCurve : MagnetCurve)[i]; DistanceFalloffPower = (n ? NaturalFalloff : MagnetFalloff)[i];
            // Magnet fields are filled even in Natural mode, and the next line fills Natural
            // fields in Magnet mode. After a mode change between calls, no field is left holding a
            // value from an earlier resolve.
            MagnetPreferWeakspot=true; MagnetWeakspotOverrideOfficialPull=true; MagnetAllowLookAwayEscape=true; MagnetWeakspotBias=MagnetWeakspotBiasTable[i]; MagnetCenterBias=MagnetCenterBiasTable[i]; MagnetMovementOnlyScale=MagnetMovementOnlyTable[i]; MagnetSmoothing=MagnetSmoothingTable[i]; MagnetReleaseSmoothing=MagnetReleaseSmoothingTable[i]; MagnetEdgeSofteningPower=MagnetEdgeSofteningTable[i]; MagnetOuterEdgeStrength=MagnetOuterEdgeTable[i]; MagnetSnapBackAnglePadding=MagnetSnapBackTable[i]; MagnetLookAwayThreshold=MagnetLookAwayThresholdTable[i]; MagnetLookAwayMinScale=MagnetLookAwayMinScaleTable[i]; MagnetLookAwayCurvePower=MagnetLookAwayCurveTable[i]; MagnetLookAwayMovementScale=MagnetLookAwayMovementTable[i];
            NaturalKeepOfficialGamepadPull=true; NaturalTowardAssist=NaturalTowardTable[i]; NaturalSideAssist=NaturalSideTable[i]; NaturalAwayDamping=NaturalAwayTable[i]; NaturalMovementOnlyScale=0f; NaturalMaxInputFraction=NaturalMaxInputTable[i]; NaturalMinDeltaPerFrame=.003f; NaturalSmoothing=NaturalSmoothingTable[i]; NaturalReleaseSmoothing=NaturalReleaseSmoothingTable[i]; NaturalDirectionSmoothing=NaturalDirectionSmoothingTable[i]; NaturalMinLookInput=.001f; NaturalReleaseCurvePower=NaturalReleaseCurveTable[i]; NaturalOuterEdgeStrength=NaturalOuterEdgeTable[i];
        }
        /// <summary>
        /// Reads every field from its own entry and uses the inline fallback where an entry is
        /// null. This makes the Custom preset usable even when only some entries exist.
        /// </summary>
        private void ReadCustom()
        {
            // The fallbacks for these shared values equal the Natural Medium column, even in
            // Magnet mode; for these fields it holds the same values as Magnet High.
            AssistCoefficient=Value(Settings.AssistCoefficient,1.4f); RotationDeltaPerSecond=Value(Settings.RotationDeltaPerSecond,10f); MaxRotationDeltaPerFrame=Value(Settings.MaxRotationDeltaPerFrame,.9f); OuterBubbleAngleDegrees=Value(Settings.OuterBubbleAngleDegrees,34f); InnerBubbleAngleDegrees=Value(Settings.InnerBubbleAngleDegrees,8f); BubbleCurvePower=Value(Settings.BubbleCurvePower,.65f); DistanceFalloffPower=Value(Settings.DistanceFalloffPower,.35f);
            // These fallbacks match the Magnet High column, which is Magnet's default preset.
            MagnetPreferWeakspot=Value(Settings.MagnetPreferWeakspot,true); MagnetWeakspotOverrideOfficialPull=Value(Settings.MagnetWeakspotOverrideOfficialPull,true); MagnetAllowLookAwayEscape=Value(Settings.MagnetAllowLookAwayEscape,true); MagnetWeakspotBias=Value(Settings.MagnetWeakspotBias,.85f); MagnetCenterBias=Value(Settings.MagnetCenterBias,.15f); MagnetMovementOnlyScale=Value(Settings.MagnetMovementOnlyScale,.35f); MagnetSmoothing=Value(Settings.MagnetSmoothing,22f); MagnetReleaseSmoothing=Value(Settings.MagnetReleaseSmoothing,12f); MagnetEdgeSofteningPower=Value(Settings.MagnetEdgeSofteningPower,2.2f); MagnetOuterEdgeStrength=Value(Settings.MagnetOuterEdgeStrength,.08f); MagnetSnapBackAnglePadding=Value(Settings.MagnetSnapBackAnglePadding,4f); MagnetLookAwayThreshold=Value(Settings.MagnetLookAwayThreshold,.1f); MagnetLookAwayMinScale=Value(Settings.MagnetLookAwayMinScale,.08f); MagnetLookAwayCurvePower=Value(Settings.MagnetLookAwayCurvePower,1.2f); MagnetLookAwayMovementScale=Value(Settings.MagnetLookAwayMovementScale,.45f);
            // These fallbacks match the Natural Medium column, which is Natural's default preset.
            // With every entry null, Custom therefore reproduces each mode's default values. The
            // three table-less values keep the same constants as the preset path.
            NaturalKeepOfficialGamepadPull=Value(Settings.NaturalKeepOfficialGamepadPull,true); NaturalTowardAssist=Value(Settings.NaturalTowardAssist,.12f); NaturalSideAssist=Value(Settings.NaturalSideAssist,.55f); NaturalAwayDamping=Value(Settings.NaturalAwayDamping,1.45f); NaturalMovementOnlyScale=Value(Settings.NaturalMovementOnlyScale,0f); NaturalMaxInputFraction=Value(Settings.NaturalMaxInputFraction,.85f); NaturalMinDeltaPerFrame=Value(Settings.NaturalMinDeltaPerFrame,.003f); NaturalSmoothing=Value(Settings.NaturalSmoothing,30f); NaturalReleaseSmoothing=Value(Settings.NaturalReleaseSmoothing,10f); NaturalDirectionSmoothing=Value(Settings.NaturalDirectionSmoothing,18f); NaturalMinLookInput=Value(Settings.NaturalMinLookInput,.001f); NaturalReleaseCurvePower=Value(Settings.NaturalReleaseCurvePower,2.4f); NaturalOuterEdgeStrength=Value(Settings.NaturalOuterEdgeStrength,.02f);
        }
        /// <summary>
        /// All three overloads follow one rule: a null entry returns the fallback, otherwise the
        /// entry's current Value. Because the value is read when Resolve runs, later config edits
        /// take effect only on the next Resolve.
        /// </summary>
        private static float Value(ConfigEntry<float> entry,float fallback){return entry==null?fallback:entry.Value;}private static bool Value(ConfigEntry<bool> entry,bool fallback){return entry==null?fallback:entry.Value;}private static AssistPreset Value(ConfigEntry<AssistPreset> entry,AssistPreset fallback){return entry==null?fallback:entry.Value;}
    }
}
