/*
 * Checks that both plug-ins log their load lines and that F8 opens the menu with its title and all
 * six tabs.
 */
using UnityEngine;
using Xunit;
using static Host;

[Collection("game")]
public class StartTests
{
    [Fact]
    public void BothPluginsLoadThroughTheLoaderAndTheMenuOpens()
    {
        Reset();
        Assert.Contains("[Info   :Holdfast Discord Status] Holdfast Discord Status 1.1.0 loaded (by prilaria)", Since(0));
        Assert.Contains("[Info   :Holdfast Extras] Holdfast Extras 1.0.1 loaded. Press F8 for the menu.", Since(0));

        Press(KeyCode.F8);
        Assert.True(X.menuOpen);
        Assert.True(Shows("HOLDFAST EXTRAS"));
        foreach (string tab in new[] { "SOUNDS", "MUSIC", "SEASONS", "SCREENSHOTS", "DISCORD", "KEYS" }) Assert.True(Shows(tab));
    }
}
