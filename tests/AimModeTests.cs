using System.Collections.Generic;
using System.Linq;
using Xunit;

public class MagnetTests
{
    // The enemy's aim point is 4.8 degrees right of the view.
    private const string Enemy = "player 0 1.6 0 0 0\nnpc grunt 1 0 12\nframes 3\n";

    private static float YawAfter(string input, int frames, params string[] settings)
    {
        return Host.Yaw(Host.Status(Host.Run(Enemy + input + "\nframes " + frames, settings)).Last());
    }

    [Theory]
    [InlineData("off")]
    [InlineData("on")]
    public void MovementDrawsTheCameraOntoTheEnemy(string gamepad)
    {
        Assert.Equal(4.76f, YawAfter("gamepad " + gamepad + "\nmove 1 0", 90), 1);
    }

    [Fact]
    public void NoInputGivesNoPull()
    {
        Assert.Equal(0f, YawAfter("", 60));
    }

    [Theory]
    [InlineData(5.8f, true)]   // 30 degrees: inside High's outer bubble of 34
    [InlineData(7.3f, false)]  // 36 degrees: outside it
    public void PullsOnlyInsideTheOuterBubble(float x, bool pulled)
    {
        var status = Host.Status(Host.Run("player 0 1.6 0 0 0\nnpc grunt " + x + " 0 10\nframes 3\nmove 1 0\nframes 60"));
        Assert.Equal("grunt", Host.Part(status.Last(), "tracked"));
        Assert.Equal(pulled, Host.Yaw(status.Last()) > 0f);
    }

    [Fact]
    public void ReleaseAfterLeavingTheBubbleHoldsOnlyThatTarget()
    {
        // a, 36 degrees right, is outside the bubble and released; turning left to -90 tracks b,
        // 31 degrees right of the view, which starts unreleased and is pulled.
        var status = Host.Status(Host.Run("player 0 1.6 0 0 0\nnpc a 7.053 0.3 9.708\nnpc b -10.286 0.3 6.18\nframes 3\n"
            + "move 1 0\nframes 30\nlook -30 0\nframes 3\nlook 0 0\nframes 30"));
        Assert.Equal("b", Host.Part(status.Last(), "tracked"));
        Assert.True(Host.Yaw(status.Last()) > -90f);
    }

    [Fact]
    public void LookingAwayEscapesThePull()
    {
        // Looking left at 0.2 degrees a frame: the escape lets the camera follow the input, while
        // without it the pull (about 0.21 a frame at this distance) holds the camera near the enemy.
        Assert.True(YawAfter("look -0.2 0", 30) < -4f);
        Assert.True(YawAfter("look -0.2 0", 30, "Aim.MagnetPreset=Custom", "Custom.MagnetAllowLookAwayEscape=false") > -1f);
    }

    [Fact]
    public void HighPullsHarderThanLow()
    {
        float low = YawAfter("move 1 0", 20, "Aim.MagnetPreset=Low");
        Assert.True(low > 0f);
        Assert.True(YawAfter("move 1 0", 20, "Aim.MagnetPreset=High") > low);
    }

    [Fact]
    public void DisabledModLeavesTheCameraToThePlayer()
    {
        Assert.Equal(0f, YawAfter("move 1 0", 60, "General.EnableMod=false"));
    }
}

public class NaturalTests
{
    private const string Natural = "Aim.Mode=Natural", Off = "General.EnableAimbot=false";

    // The enemy's aim point is 4.8 degrees right of the view, at eye height.
    private static float[] ViewAfter(string input, params string[] settings)
    {
        string last = Host.Status(Host.Run("player 0 1.6 0 0 0\nnpc grunt 1 0.3 12\nframes 3\n" + input + "\nframes 20", settings)).Last();
        return new[] { Host.Yaw(last), Host.Pitch(last) };
    }

    [Fact]
    public void LookTowardTheEnemyTurnsFasterThanWithoutTheMode()
    {
        Assert.Equal(2f, ViewAfter("look 0.1 0", Natural, Off)[0], 2);
        Assert.True(ViewAfter("look 0.1 0", Natural)[0] > 2.1f);
    }

    [Fact]
    public void InputAcrossIsBentTowardAndInputAwayIsDamped()
    {
        Assert.True(ViewAfter("look 0 0.2", Natural)[0] > 0.2f);
        Assert.Equal(0f, ViewAfter("look 0 0.2", Natural, Off)[0]);
        Assert.True(ViewAfter("look -0.2 0", Natural)[0] > -3.5f);
    }

    [Theory]
    [InlineData("look 0 0")]
    [InlineData("move 1 0")]
    public void NoLookInputGivesNoAssist(string input)
    {
        Assert.Equal(new[] { 0f, 0f }, ViewAfter(input, Natural));
    }

    [Fact]
    public void LookInputBelowTheMinimumGivesNoAssist()
    {
        Assert.Equal(new[] { 0f, -4f }, ViewAfter("look 0 0.2", Natural, "Aim.NaturalPreset=Custom", "Custom.NaturalMinLookInput=0.5"));
    }

    [Fact]
    public void GamepadKeepsTheGamesOwnPullOnlyWhenSet()
    {
        Assert.True(ViewAfter("gamepad on", Natural)[0] > 0.5f);
        Assert.Equal(0f, ViewAfter("gamepad on", Natural, "Aim.NaturalPreset=Custom", "Custom.NaturalKeepOfficialGamepadPull=false")[0]);
    }
}
