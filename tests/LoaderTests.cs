/*
 * Checks how the plugin loads, how it handles its settings file, and how it unloads. Two tests run
 * the example host as a process in a game folder that is kept, so the written settings can be read
 * back. One test runs a Scene inside the test process and then reads Harmony's patch registry for
 * AimAssist.LateUpdate.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using PerfectRandom.Sulfur.Core.Weapons;
using Xunit;

public class LoaderTests
{
    [Fact]
    public void LoadWritesDefaultsAppliesFivePatchesAndStartsTheRuntimeObject()
    {
        // NewGame with no settings still writes the file. RunIn keeps the folder, so the defaults
        // the plugin writes can be read afterwards.
        string game = Host.NewGame();
        var output = Host.RunIn(game, "language tr\nframes 1");
        Assert.Equal("[Info   :   BepInEx] Loading [Deadeye Instinct 1.2.7]", output[0]);
        // Five "Patched" lines and no not-found messages mean every patch target was found.
        Assert.Equal(5, output.Count(l => l.Contains("] Patched ")));
        Assert.DoesNotContain(output, l => l.Contains("not found") || l.Contains("Could not find"));
        // The runtime object's host loads the runtime texts on its first frame.
        Assert.Contains(output, l => l.Contains("Runtime text: tr - 2 strings"));
        string settings = File.ReadAllText(Host.ConfigPath(game));
        Assert.Contains("Mode = Magnet", settings);
        Assert.Contains("MagnetPreset = High", settings);
        Assert.Contains("HardLockMaxDistanceCap = 90", settings);
    }

    [Fact]
    public void UnloadRemovesEveryPatch()
    {
        // Running in process lets Harmony's registry be checked after Run returns.
        new Scene(Host.NewGame()).Run(new[] { "frames 1" });
        var info = Harmony.GetPatchInfo(AccessTools.Method(typeof(AimAssist), "LateUpdate"));
        // GetPatchInfo returns null for a method that was never patched, so null and empty prefix
        // and postfix lists both count as unpatched.
        Assert.True(info == null || (info.Prefixes.Count == 0 && info.Postfixes.Count == 0));
    }

    [Fact]
    public void EditedSettingTakesEffectAndRetiredEntryIsPurged()
    {
        string game = Host.NewGame();
        string scene = "player 0 1.6 0 0 0\nnpc grunt 3 0 10\nframes 2";
        // Under the default Magnet mode, the first status line still shows yaw 0 after two frames.
        Assert.Equal(0f, Host.Yaw(Host.Status(Host.RunIn(game, scene))[0]));
        string path = Host.ConfigPath(game);
        // The mode is switched by plain text replacement, and an unknown section is appended so
        // the purge can be observed.
        File.WriteAllText(path, File.ReadAllText(path).Replace("Mode = Magnet", "Mode = HardLock") + "\n[Old]\nRetired = 1\n");
        string status = Host.Status(Host.RunIn(game, scene))[0];
        // HardLock turns the camera straight onto the enemy: atan(3 / 10) is 16.7 degrees.
        Assert.Equal(16.7f, Host.Yaw(status), 1);
        Assert.Equal("grunt aligned", Host.Part(status, "lock"));
        Assert.DoesNotContain("Retired", File.ReadAllText(path));
        Assert.Contains("Mode = HardLock", File.ReadAllText(path));
        // A start with nothing to purge keeps every description and the edited value.
        Host.RunIn(game, scene);
        // A third start, with nothing stale to purge, must leave all 73 "## " description lines
        // and the edited mode in place.
        Assert.Equal(73, File.ReadAllLines(path).Count(l => l.StartsWith("## ")));
        Assert.Contains("Mode = HardLock", File.ReadAllText(path));
    }
}
