/*
 * Sets up the mod when BepInEx loads it: binds and prunes the configuration, resolves game
 * members, installs five Harmony patches and creates a hidden persistent object that hosts the
 * runtime components. Each patch is installed on its own, so a game method that cannot be found
 * only disables the features named in its log message while the others still load. ActiveMode is
 * the shared read of the chosen assist mode, and OnDestroy undoes the patches and the runtime
 * object.
 */
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using PerfectRandom.Sulfur.Core.Input;
using PerfectRandom.Sulfur.Core.Weapons;
using Branedor.Sulfur.DeadeyeInstinct.Config;
using Branedor.Sulfur.DeadeyeInstinct.Game;
using Branedor.Sulfur.DeadeyeInstinct.Runtime;
using UnityEngine;

namespace Branedor.Sulfur.DeadeyeInstinct
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public sealed class DeadeyeInstinctPlugin : BaseUnityPlugin
    {
        private const string PluginGuid = "branedor.sulfur.deadeyeinstinct";
        private const string PluginName = "Deadeye Instinct";
        private const string PluginVersion = "1.2.7";

        internal static readonly Tuning Tuning = new Tuning();

        internal static ManualLogSource Log;
        private Harmony harmony;
        private GameObject runtimeObject;

        /// <summary>
        /// Falls back to Magnet while Settings.Mode is still null, for example if this is read
        /// before Awake has bound the configuration.
        /// </summary>
        internal static AssistMode ActiveMode()
        {
            if (Settings.Mode == null)
            {
                return AssistMode.Magnet;
            }

            return Settings.Mode.Value;
        }

        private void Awake()
        {
            Log = Logger;
            // Binding must come first because the retired-entry purge, the toggle key read below
            // and the patched methods all read Settings values.
            Settings.Bind(Config);
            Settings.PurgeRetired(Config);
            GameAccess.Initialize();
            // Each game member that GameAccess could not resolve gets its own warning; loading
            // continues.
            foreach (string missing in GameAccess.MissingMembers)
            {
                Logger.LogWarning("Game member not found: " + missing
                    + ". The feature that reads it stays off.");
            }
            // The Harmony id is the plugin GUID, and this same instance is the one OnDestroy
            // unpatches.
            harmony = new Harmony(PluginGuid);

            // The Patch calls are independent: a failed lookup for one original logs its
            // consequence and skips it without stopping the rest.
            Patch(
                typeof(AimAssist), "LateUpdate",
                Method(typeof(AimAssistLateUpdatePatch), "Prefix"),
                Method(typeof(AimAssistLateUpdatePatch), "Postfix"),
                null,
                "Magnet, Natural and HardLock will not run.");
            Patch(
                typeof(AimAssist), "ScanForTarget",
                null,
                Method(typeof(AimAssistLateUpdatePatch), "ScanPostfix"),
                null,
                "the game's aim assist keeps its own target choice.");
            Patch(
                typeof(InputReader), "Update",
                Method(typeof(InputReaderUpdatePatch), "Prefix"),
                null,
                Method(typeof(InputReaderUpdatePatch), "Transpiler"),
                "Magnet and Natural will not see player input.");
            Patch(
                typeof(Weapon), "LateUpdate",
                Method(typeof(WeaponLateUpdatePatch), "Prefix"),
                null,
                null,
                "AutoFire will be unavailable.");
            Patch(
                typeof(CameraRecoil), "LateUpdate",
                null,
                Method(typeof(CameraRecoilLateUpdatePatch), "Postfix"),
                null,
                "HardLock recoil compensation will be unavailable.");

            CreateRuntimeObject();
            KeyCode toggleKey = Settings.ToggleKey.Value;
            // An unsupported toggle key only produces a warning and loading continues;
            // KeyCode.None counts as no key and is not checked.
            if (toggleKey != KeyCode.None && !KeyInput.IsSupported(toggleKey))
            {
                Logger.LogWarning("ToggleKey " + toggleKey
                    + " cannot be read; choose a keyboard key or Mouse2 to Mouse4.");
            }
            Logger.LogInfo(string.Format(
                "{0} {1} loaded. Toggle key: {2}, hold-to-disable key: {3}.",
                PluginName,
                PluginVersion,
                toggleKey,
                Settings.HoldDisableKey.Value));
        }

        /// <summary>
        /// Resolves the original method by name with AccessTools and applies whichever of the three
        /// patch methods are non-null; missing is the text appended to the error when the original
        /// is absent.
        /// </summary>
        private void Patch(
            System.Type type,
            string methodName,
            HarmonyMethod prefix = null,
            HarmonyMethod postfix = null,
            HarmonyMethod transpiler = null,
            string missing = null)
        {
            System.Reflection.MethodInfo original = AccessTools.Method(type, methodName);
            if (original == null)
            {
                Logger.LogError("Could not find " + type.Name + "." + methodName + "(); " + missing);
                return;
            }

            harmony.Patch(
                original,
                prefix,
                postfix,
                transpiler);
            Logger.LogInfo("Patched " + type.Name + "." + methodName + "().");
        }

        private static HarmonyMethod Method(System.Type type, string name)
        {
            return new HarmonyMethod(type, name);
        }

        private void CreateRuntimeObject()
        {
            // HideAndDontSave keeps the object out of the hierarchy and scene saving, and
            // DontDestroyOnLoad keeps it and its components alive across scene loads.
            runtimeObject = new GameObject("Branedor.DeadeyeInstinct");
            runtimeObject.hideFlags = HideFlags.HideAndDontSave;
            DontDestroyOnLoad(runtimeObject);
            // RuntimeHost is given the directory that holds the plugin assembly file.
            runtimeObject.AddComponent<RuntimeHost>()
                .Initialize(RuntimeHost.DirectoryOf(Info.Location));

            runtimeObject.AddComponent<ToggleNotice>();
            runtimeObject.AddComponent<WeakspotDebugOverlayController>();
        }

        private void OnDestroy()
        {
            if (harmony != null)
            {
                // UnpatchSelf removes the patches applied through this Harmony instance.
                harmony.UnpatchSelf();
            }

            if (runtimeObject != null)
            {
                Destroy(runtimeObject);
                runtimeObject = null;
            }
        }
    }
}
