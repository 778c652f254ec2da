using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;
using static Host;

[Collection("game")]
public class StartTests
{
    [Fact]
    public void BothPluginsLoadThroughTheLoaderAndTheMenuOpensAndSaves()
    {
        Reset();
        Assert.Contains("[Info   :Holdfast Discord Status] Holdfast Discord Status 1.1.0 loaded (by prilaria)", Since(0));
        Assert.Contains("[Info   :Holdfast Extras] Holdfast Extras 1.0.1 loaded. Press F8 for the menu.", Since(0));

        X.Toast("Holdfast Extras: press F8 for the menu");
        Step();
        Assert.True(Shows("press F8 for the menu"));

        Press(KeyCode.F8);
        Assert.True(X.menuOpen);
        Assert.True(Shows("HOLDFAST EXTRAS"));
        foreach (string tab in new[] { "SOUNDS", "MUSIC", "SEASONS", "SCREENSHOTS", "DISCORD", "KEYS" }) Assert.True(Shows(tab));

        string cfg = Path.Combine(GameDir, "BepInEx", "config", "com.prilaria.holdfastextras.cfg");
        File.Delete(cfg);
        Press(KeyCode.Escape);
        Assert.False(X.menuOpen);
        string[] saved = File.ReadAllLines(cfg);
        Assert.Contains("Open menu = F8", saved);
        Assert.Contains("Resolution multiplier = 1", saved);
        Assert.Equal(32, saved.Count(l => !l.StartsWith("#") && l.Contains(" = ")));
    }
}
