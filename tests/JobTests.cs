/*
 * Drives the example host through scene scripts and checks the plugin's behaviour only from the
 * status lines it prints. Those lines show which target is chosen, how far the camera turns, when
 * the trigger is down, which notices and overlay lines appear, and how presets feed the aim. Every
 * check starts fresh processes through Host.Run and passes settings as Section.Key=Value entries.
 * Comparisons between settings run the same scene more than once and change only the settings.
 */
using System.Linq;
using Xunit;

public class TargetChoiceTests
{
    /// <summary>
    /// Each case makes the unit nearest the view unfit: it is friendly, protected, invisible, dead,
    /// or behind a wall. The unit named other stays a plain enemy further off to the side.
    /// </summary>
    [Theory]
    [InlineData("npc near 0 0 10 friendly")]
    [InlineData("npc near 0 0 10 protected")]
    [InlineData("npc near 0 0 10 invisible")]
    [InlineData("npc near 0 0 10 dead")]
    [InlineData("npc near 0 0 10\nwall 0 1 8 3 4 0.5")]
    public void ReplacesTheGamesChoiceWithAnEligibleVisibleEnemy(string near)
    {
        string scene = "player 0 1.6 0 0 0\n" + near + "\nnpc other 4 0 12\nframes 6";
        // The game's own scan takes the unit nearest the view; the plugin's choice replaces it.
        Assert.Equal("near", Host.Part(Host.Status(Host.Run(scene, "General.EnableMod=false"))[0], "tracked"));
        // With the mod on, the tracked unit must switch to other on the first status line, which
        // proves the game's pick was replaced.
        Assert.Equal("other", Host.Part(Host.Status(Host.Run(scene))[0], "tracked"));
    }
}

public class MouseInputTests
{
    [Fact]
    public void MouseUsersAreNotPulledWhenTheSettingIsOff()
    {
        string scene = "player 0 1.6 0 0 0\nnpc grunt 1 0 12\nframes 3\nmove 1 0\nframes 60";
        // Yaw must still be exactly 0 after the move and sixty more frames, so no pull at all
        // reaches the view when the setting is false.
        Assert.Equal(0f, Host.Yaw(Host.Status(Host.Run(scene, "Input.EnableMouseConsumesRotationPullDelta=false")).Last()));
    }
}

public class HardLockTests
{
    /// <summary>
    /// Settings shared by every test here: hard lock aiming plus automatic fire. Enemy places one
    /// grunt slightly right of straight ahead, 12 units away.
    /// </summary>
    private const string HardLock = "Aim.Mode=HardLock", AutoFire = "AutoFire.EnableAutoFire=true";
    private const string Enemy = "player 0 1.6 0 0 0\nnpc grunt 1 0 12\n";

    [Fact]
    public void FullAutoFiresWhileAlignedAndStopsWhenReloadingOrLocked()
    {
        // The three status lines follow the three frames commands: after aligning and firing,
        // after reloading, and after the weapon lock.
        var status = Host.Status(Host.Run(Enemy + "frames 60\nreload on\nframes 30\nreload off\nlock weapon on\nframes 30", HardLock, AutoFire));
        Assert.Equal("grunt aligned", Host.Part(status[0], "lock"));
        // One shot every 0.1 s: frames 1, 7, ... 55.
        Assert.Equal(10, Host.Shots(status[0]));
        // Equal counts on the first and third lines show that no shot was fired during the reload
        // or the weapon lock.
        Assert.Equal(Host.Shots(status[0]), Host.Shots(status[2]));
        Assert.Equal("up", Host.Part(status[2], "trigger"));
    }

    [Fact]
    public void SemiAutoIsPulsedDownThenUp()
    {
        var status = Host.Status(Host.Run(Enemy + "weapon semi\n" + string.Concat(Enumerable.Repeat("frames 1\n", 10)),
            HardLock, AutoFire, "AutoFire.AutoFireRequireWeaponReady=false"));
        // 0.05 s down and 0.1 s up: three frames down, six up, then the next press.
        Assert.Equal("down down down up up up up up up down", string.Join(" ", status.Select(s => Host.Part(s, "trigger"))));
        // The tenth frame starts the second press, so the total is two shots.
        Assert.Equal(2, Host.Shots(status[9]));
    }

    /// <summary>
    /// The invulnerable target is still locked and aligned but never fired at. A camera lock leaves
    /// no target at all, so nothing fires either.
    /// </summary>
    [Theory]
    [InlineData("npc grunt 1 0 12 invulnerable\nframes 30", "grunt aligned")]
    [InlineData("npc grunt 1 0 12\nlock camera on\nframes 30", "none")]
    public void HoldsFireAtAnInvulnerableOrLostTarget(string scene, string locked)
    {
        string status = Host.Status(Host.Run("player 0 1.6 0 0 0\n" + scene, HardLock, AutoFire))[0];
        Assert.Equal(locked, Host.Part(status, "lock"));
        Assert.Equal(0, Host.Shots(status));
        Assert.Equal("up", Host.Part(status, "trigger"));
    }

    [Fact]
    public void RecoilIsCompensatedOntoTheTarget()
    {
        // The first shot kicks the camera 1.5 degrees up; the target sits 1.43 degrees down.
        Assert.Equal(1.43f, Host.Pitch(Host.Status(Host.Run(Enemy + "frames 1", HardLock, AutoFire))[0]), 2);
        // Without compensation the kick stays on the camera: 1.43 − 1.5 gives −0.07 degrees.
        Assert.Equal(-0.07f, Host.Pitch(Host.Status(Host.Run(Enemy + "frames 1", HardLock, AutoFire, "HardLock.HardLockRecoilCompensation=false"))[0]), 2);
    }

    [Theory]
    [InlineData("Nearest", "", "near")]
    [InlineData("LowestHealth", "", "wounded")]
    [InlineData("WeakspotThenDistance", "", "weak")]
    [InlineData("ThreatWeighted", "HardLock.HardLockDistanceWeight=5", "near")]
    public void PriorityChoosesAsItsScoringSays(string priority, string weight, string chosen)
    {
        // The unit named near is closest at 8 units, while wounded and weak sit at 15 and 20
        // units, and only weak has a Head shape. Each mode must lock its own pick, and a distance
        // weight of 5 makes threat weighting settle on near.
        string scene = "player 0 1.6 0 0 0\nnpc near 1 0 8\nnpc wounded -2 0 15 10 100\nnpc weak 3 0 20\n"
            + "shape weak Head 2 -0.15 1.45 0.15 1.45 0 1.75\nframes 2";
        // Blank entries are dropped because NewGame's Substring would throw on an empty string.
        var settings = new[] { HardLock, "HardLock.HardLockTargetPriorityMode=" + priority, weight }.Where(s => s.Length > 0).ToArray();
        Assert.Equal(chosen + " aligned", Host.Part(Host.Status(Host.Run(scene, settings))[0], "lock"));
    }

    [Fact]
    public void NothingToLockLeavesAMouseUsersViewStill()
    {
        // The game's own pick would be the friendly medic; the enemy is behind the wall.
        string status = Host.Status(Host.Run("player 0 1.6 0 0 0\nnpc medic 1.5 0 12 friendly\nnpc grunt -2 0 10\n"
            + "wall -1.6 1 7 1.5 4 0.5\nframes 60", HardLock))[0];
        // Neither the friendly pick nor the walled-off enemy can be locked, so lock reads none and
        // yaw stays exactly 0 after sixty frames.
        Assert.Equal("none", Host.Part(status, "lock"));
        Assert.Equal(0f, Host.Yaw(status));
    }

    [Theory]
    [InlineData("HardLock.HardLockMaxDistance=60", "none")]
    [InlineData("HardLock.HardLockMaxDistance=100", "far aligned")]
    [InlineData("HardLock.HardLockMaxDistanceCap=65", "none")]
    [InlineData("HardLock.HardLockRequireLineOfSight=false", "hidden aligned")]
    public void DistanceCapAndLineOfSightHold(string setting, string locked)
    {
        // The unit named far stands about 70 units away in the open. The unit named hidden is
        // nearer but behind a wall, so only turning off line of sight lets it be locked.
        string scene = "player 0 1.6 0 0 0\nnpc far 0 0 70\nnpc hidden 5 0 10\nwall 5 1 8 2 4 0.5\nframes 2";
        // The cap cases also raise MaxDistance to 100, so only the cap of 65 can keep far out of
        // reach.
        string[] settings = setting.Contains("Cap") ? new[] { HardLock, "HardLock.HardLockMaxDistance=100", setting } : new[] { HardLock, setting };
        Assert.Equal(locked, Host.Part(Host.Status(Host.Run(scene, settings))[0], "lock"));
    }
}

public class SwitchTests
{
    [Fact]
    public void ToggleKeyTurnsTheAssistOffAndOnWithANotice()
    {
        var status = Host.Status(Host.Run("player 0 1.6 0 0 0\nnpc grunt 1 0 12\nmove 1 0\nframes 3\npress F8\nframes 60\nframes 60\npress F8\nframes 2"));
        // Status lines come at 60 frames per second. status[1] is 1.0 s after the press, inside
        // the notice's 1.6 s. status[2] is 2.0 s after the press, by which time the notice is
        // gone.
        Assert.Equal("Aim assist OFF", Host.Part(status[1], "labels").Trim('[', ']'));
        Assert.Equal(0f, Host.Yaw(status[2]));
        // The notice shows for 1.6 s and fades in the last 0.4 s.
        Assert.Equal("[]", Host.Part(status[2], "labels"));
        Assert.Equal("[Aim assist ON]", Host.Part(status[3], "labels"));
        // After the second press the pull returns, and yaw turns toward the grunt on the right.
        Assert.True(Host.Yaw(status[3]) > 0f);
    }

    [Theory]
    [InlineData("state menu")]
    [InlineData("typing on")]
    public void ToggleKeyDoesNothingInAMenuOrWhileTyping(string context)
    {
        // Index 1 is the status line after the press. Its labels must stay empty, so neither a
        // notice nor a toggle happened.
        string status = Host.Status(Host.Run("frames 1\n" + context + "\npress F8\nframes 2"))[1];
        Assert.Equal("[]", Host.Part(status, "labels"));
    }

    [Theory]
    [InlineData("LeftAlt")]
    [InlineData("leftcontrol")]
    public void HoldKeySuspendsTheAssist(string key)
    {
        // A lowercase key name must work as well as "LeftAlt". Yaw stays 0 while the key is held
        // and moves once it is released.
        var status = Host.Status(Host.Run("player 0 1.6 0 0 0\nnpc grunt 1 0 12\nmove 1 0\nhold " + key + " on\nframes 60\nhold " + key + " off\nframes 30",
            "General.HoldDisableKey=" + key));
        Assert.Equal(0f, Host.Yaw(status[0]));
        Assert.True(Host.Yaw(status[1]) > 0f);
    }
}

public class RuntimeTextTests
{
    [Theory]
    [InlineData("language de", "Zielhilfe AUS")]
    [InlineData("language pt-BR", "Assistência de mira DESLIGADA")]
    [InlineData("language xx", "Aim assist OFF")]
    [InlineData("language ar", "ةلّطعم بيوصتلا ةدعاسم")]
    [InlineData("frames 1\nlanguage fr", "Aide à la visée DÉSACTIVÉE")]
    public void NoticeFollowsTheGamesLanguage(string language, string notice)
    {
        // Only the last status line, after the press, is checked. An unknown code falls back to
        // the English text, and a language set after the first frame still takes effect.
        Assert.Equal("[" + notice + "]", Host.Part(Host.Status(Host.Run(language + "\nframes 1\npress F8\nframes 1")).Last(), "labels"));
    }
}

public class OverlayTests
{
    private const string Shapes = "player 0 1.6 0 0 0\nnpc grunt 1 0 12\n"
        + "shape grunt Torso 1 -0.4 0.6 0.4 0.6 0.4 1.4 -0.4 0.6 0.4 1.4 -0.4 1.4\n"
        + "shape grunt Head 1.5 -0.15 1.45 0.15 1.45 0 1.75\nshape grunt Arm 0.8 0.4 0.6 0.6 0.6 0.5 1.4\n"
        + "npc other -8 0 12\nshape other Head 2 -0.15 1.45 0.15 1.45 0 1.75\nframes 4\n";
    private const string On = "Debug.EnableWeakspotDebugOverlay=true";

    [Theory]
    [InlineData("", "1 red")]
    [InlineData("Debug.WeakspotDebugOnlyTrackedTarget=false", "2 red,red")]
    [InlineData("Debug.WeakspotDebugShowAllPositiveShapes=true", "3 orange,red,yellow")]
    public void OutlinesTheBestWeakspotsInTheirColours(string setting, string lines)
    {
        // The blank default case is filtered out for the same reason as in the priority test. The
        // expected part is a line count followed by the colours.
        var settings = new[] { On, setting, "Debug.WeakspotDebugMinimumMultiplier=0.5" };
        Assert.Equal(lines, Host.Part(Host.Status(Host.Run(Shapes, settings.Where(s => s.Length > 0).ToArray()))[0], "lines"));
    }

    [Fact]
    public void LinesGoWhenTheAssistStops()
    {
        // Lines are gone one frame after F8 turns the assist off. None are drawn when the overlay
        // setting is left at its default.
        Assert.Equal("0", Host.Part(Host.Status(Host.Run(Shapes + "press F8\nframes 1", On))[1], "lines"));
        Assert.Equal("0", Host.Part(Host.Status(Host.Run(Shapes))[0], "lines"));
    }
}

public class PresetTests
{
    [Fact]
    public void EachPresetReachesTheAimCodeWithItsValues()
    {
        string scene = "player 0 1.6 0 0 0\nnpc grunt 1 0 12\nframes 3\nmove 1 0\nframes 20";
        // Every preset reads yaw from the second status line, twenty frames after the move.
        float[] yaw = new[] { "Low", "Medium", "High", "Custom" }.Select(p => Host.Yaw(Host.Status(Host.Run(scene, "Aim.MagnetPreset=" + p))[1])).ToArray();
        // Pull strength must rise strictly from Low through Medium to High.
        Assert.True(yaw[0] > 0f && yaw[0] < yaw[1] && yaw[1] < yaw[2]);
        // Custom's defaults equal Magnet High's values.
        Assert.Equal(yaw[2], yaw[3], 1);
        // An AssistCoefficient of 0 under Custom removes the pull entirely.
        Assert.Equal(0f, Host.Yaw(Host.Status(Host.Run(scene, "Aim.MagnetPreset=Custom", "Custom.AssistCoefficient=0"))[1]));
    }
}
