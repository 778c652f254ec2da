/*
 * Checks screenshot mode and capture. Screenshot mode hides the HUD and brings back only the
 * canvases it hid; season effects stay unless the setting says otherwise, and a map load ends the
 * mode. A capture hides the HUD for one frame and writes a PNG, whose size PngSize reads and then
 * deletes the file.
 */
using System.IO;
using System.Linq;
using HoldfastExtras;
using HoldfastGame;
using UnityEngine;
using Xunit;
using static Host;

[Collection("game")]
public class ScreenshotTests
{
    static bool SeasonShown => Object.FindObjectsOfType<Canvas>().Any(c => c.gameObject.name == Extras.FxCanvasName && c.enabled);

    [Fact]
    public void ScreenshotModeHidesTheHudButNotTheSeasonAndBringsBackOnlyWhatItHid()
    {
        Reset();
        X.seasonForce.Value = "Winter snow";
        // A canvas that is already off must stay off when screenshot mode ends, because the mode
        // only restores the canvases it turned off itself.
        var off = new GameObject("Closed panel").AddComponent<Canvas>();
        off.enabled = false;
        Step();
        Press(KeyCode.F10);
        Assert.True(X.shotMode);
        Assert.False(Game.Hud.enabled);
        Assert.True(SeasonShown);
        Assert.True(Shows("Screenshot mode - press F10 to bring the HUD back"));
        Press(KeyCode.Escape);
        Assert.False(X.shotMode);
        Assert.True(Game.Hud.enabled);
        Assert.False(off.enabled);
        Object.Destroy(off.gameObject);

        // With this setting on, the season effects are hidden in screenshot mode as well, and they
        // come back when the mode ends.
        X.shotHideInMode.Value = true;
        Press(KeyCode.F10);
        Step(1f);
        Assert.False(SeasonShown);
        Press(KeyCode.F10);
        Step(1f);
        Assert.True(SeasonShown);
    }

    [Fact]
    public void AMapLoadEndsScreenshotMode()
    {
        Reset();
        X.SetShotMode(true);
        Game.Join("Server", MapName.RiverCrossing, GameplayMode.ArmyConquest, 100);
        Step();
        Assert.False(X.shotMode);
        Assert.True(Game.Hud.enabled);
    }

    static (int, int) PngSize(string line)
    {
        // Cuts the path out of a "[screenshot] <path> (…)" line; the prefix is 13 characters long.
        string path = line.Substring(13, line.IndexOf(" (") - 13);
        byte[] b = File.ReadAllBytes(path);
        File.Delete(path);
        // Reads the PNG's width and height as big-endian 32-bit integers from the IHDR chunk,
        // which begins each PNG file.
        return ((b[16] << 24) | (b[17] << 16) | (b[18] << 8) | b[19], (b[20] << 24) | (b[21] << 16) | (b[22] << 8) | b[23]);
    }

    [Fact]
    public void ACaptureWritesAPngOfTheScreenTimesTheMultiplierWithoutTheHud()
    {
        Reset();
        int mark = Mark;
        Press(KeyCode.F9);
        Assert.False(Game.Hud.enabled);
        Step(0.1f);
        Assert.True(Game.Hud.enabled);
        Assert.True(Shows("Saved Holdfast "));
        // At a scale of 1 the PNG matches the 1920×1080 screen.
        Assert.Equal((1920, 1080), PngSize(Lines("[screenshot]", mark).Single()));

        X.shotScale.Value = 2;
        mark = Mark;
        X.Capture();
        // Two calls within one frame give only one file, which Single checks; at scale 2 it is
        // 3840×2160.
        X.Capture();
        Step(0.1f);
        Assert.Equal((3840, 2160), PngSize(Lines("[screenshot]", mark).Single()));
    }

    [Fact]
    public void TheScreenshotsTabOpensItsFolder()
    {
        Reset();
        // The folder is deleted first so the test can show that Open creates it.
        if (Directory.Exists(X.ShotDir)) Directory.Delete(X.ShotDir, true);
        Press(KeyCode.F8);
        Click("SCREENSHOTS");
        Assert.True(Shows("Saved to " + X.ShotDir));
        Click("Open screenshots folder");
        Assert.True(Directory.Exists(X.ShotDir));
    }
}
