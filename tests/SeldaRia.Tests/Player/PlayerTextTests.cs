using SeldaRia.Player;
using SeldaRia.Player.Engine;

namespace SeldaRia.Tests.Player;

/// <summary>
/// What of the player runs without a window or libVLC. PlayerController's queue itself takes the
/// UI thread's DispatcherQueue when it is built, which needs Windows, so its rules are not run here.
/// </summary>
public class PlayerTextTests
{
    [Fact]
    public void TimesAreReadInEveryFormAndNonsenseRefused()
    {
        Assert.Equal(90, PlayerController.ParseTime("90"));
        Assert.Equal(330, PlayerController.ParseTime("5:30"));
        Assert.Equal(3723, PlayerController.ParseTime("1:02:03"));
        Assert.Equal(330, PlayerController.ParseTime("5m30s"));
        Assert.Equal(3600 + 30, PlayerController.ParseTime("1h 30"));
        Assert.Null(PlayerController.ParseTime("abc"));
        Assert.Null(PlayerController.ParseTime("  "));
    }

    [Fact]
    public void SpeedAndVolumeAreShownInSteps()
    {
        Assert.Equal([0.25, 0.5, 0.75, 1, 1.25, 1.5, 1.75, 2, 2.5, 3, 4], PlayerController.SpeedPresets);
        Assert.Equal("1.25×", PlayerController.RateText(1.25));
        Assert.Equal("\uE74F", PlayerController.VolumeGlyph(0.8, muted: true));
        Assert.Equal("\uE993", PlayerController.VolumeGlyph(0.2, false));
        Assert.Equal("\uE995", PlayerController.VolumeGlyph(0.9, false));
        Assert.Equal("+250 ms", PlayerController.Ms(0.25));
        Assert.Equal("−40 ms", PlayerController.Ms(-0.04));
    }

    [Fact]
    public void PlayerTextLabelsEachSetting()
    {
        Assert.Equal("Repeat one", RepeatMode.One.Title());
        Assert.Equal("Repeat off", RepeatMode.Off.Title());
        Assert.Equal("Left channel", StereoMode.Left.Title());
        Assert.Equal("a-b-c.mp4", PlayerController.SafeFileName("a/b:c.mp4"));
        Assert.Equal("Holiday", PlayerController.BaseName("Holiday.mp4"));
    }
}
