/*
 * Opens the F8 menu and drives its rows, tabs and key-binding buttons through Host's Press, Click
 * and Frames helpers. The tests check the plug-in's config values, its saved config files and how
 * the cursor and clicks are handled. Tests that change bindings or Discord settings call Reset
 * again at the end so later tests get the defaults back.
 */
using System.IO;
using System.Linq;
using HoldfastDiscordStatus;
using HoldfastGame;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;
using static Host;

[Collection("game")]
public class MenuTests
{
    [Fact]
    public void RowsChangeTheirSettingsWhichAreSavedOnClose()
    {
        Reset();
        Press(KeyCode.F8);
        Click("Kill confirm tick");
        Assert.False(X.killTick.Value);
        // One press of ">" moves the headshot style on to None.
        Click(">");
        Assert.Equal("None", X.headshotStyle.Value);

        Rect label = Frames.Texts.First(t => t.Key == "Sound volume").Value;
        // Works out where the volume bar is from the label's rect. The arithmetic assumes the row
        // begins 12 units left of the label, the label fills 45% of the row, and the bar starts at
        // 48% of the row and is 38% wide. A click a quarter of the way along the bar should
        // therefore set the volume to 0.25.
        float rowX = label.x - 12f, rowW = label.width / 0.45f, barX = rowX + rowW * 0.48f;
        Frames.Click(barX + rowW * 0.38f * 0.25f, label.y + label.height / 2f);
        Step();
        Assert.Equal(0.25f, X.killVol.Value, 2);

        string file = Path.Combine(GameDir, "BepInEx", "config", "com.prilaria.holdfastextras.cfg");
        // The config file is deleted first, so its lines can only come from the save made when the
        // menu closes.
        File.Delete(file);
        Press(KeyCode.Escape);
        Assert.False(X.menuOpen);
        string[] cfg = File.ReadAllLines(file);
        Assert.Contains("Kill confirm tick = false", cfg);
        Assert.Contains("Headshot effect = None", cfg);
    }

    [Fact]
    public void TheDiscordTabSwitchesTheStatusOff()
    {
        Reset();
        Press(KeyCode.F8);
        Click("DISCORD");
        int mark = Mark;
        Click("Show Holdfast on my Discord profile");
        Assert.False(DiscordStatusPlugin.I.on.Value);
        Assert.Contains("On = false", File.ReadAllLines(Path.Combine(GameDir, "BepInEx", "config", "com.prilaria.discordstatus.cfg")));
        // Switching the status off must also clear the activity that Discord already shows, and
        // the matching line is awaited.
        Await("[discord] activity cleared", mark);
        Click("Map");
        Assert.False(DiscordStatusPlugin.I.showMap.Value);
        Reset();
    }

    [Fact]
    public void AKeyIsReboundAtOnceWithItsModifiers()
    {
        Reset();
        Press(KeyCode.F8);
        Click("KEYS");
        Click("F8");
        Assert.True(Shows("Press a key..."));
        Press(KeyCode.F7);
        Assert.Equal(KeyCode.F7, X.keyMenu.Value.MainKey);
        Assert.True(Shows("Open menu = F7"));
        Press(KeyCode.Escape);
        Press(KeyCode.F7);
        Assert.True(X.menuOpen);

        Click("F7");
        // A binding made while Ctrl is held keeps Ctrl as a modifier. From then on a bare F7 no
        // longer toggles the menu and only Ctrl+F7 closes it.
        Press(KeyCode.F7, KeyCode.LeftControl);
        Assert.True(Shows("Open menu = LeftControl + F7"));
        Press(KeyCode.F7);
        Assert.True(X.menuOpen);
        Press(KeyCode.F7, KeyCode.LeftControl);
        Assert.False(X.menuOpen);
        Reset();
    }

    [Fact]
    public void RebindingEscapeAndBackspaceFollowTheirRules()
    {
        Reset();
        Press(KeyCode.F8);
        Click("KEYS");
        Click("F10");
        // The press that ends a rebind is used up by it, so F8 binds screenshot mode and leaves
        // the menu open, even though F8 is the menu key too.
        Press(KeyCode.F8);
        Assert.True(X.menuOpen);
        Assert.Equal(KeyCode.F8, X.keyShotMode.Value.MainKey);

        Click("F9");
        // Escape while listening cancels the rebind: the menu stays open and F9 stays bound.
        Press(KeyCode.Escape);
        Assert.True(X.menuOpen);
        Assert.Null(X.listening);
        Assert.Equal(KeyCode.F9, X.keyCapture.Value.MainKey);

        Click("F9");
        // Backspace clears the binding to None, which the row shows as "Not set", and F9 then
        // takes no screenshot.
        Press(KeyCode.Backspace);
        Assert.Equal(KeyCode.None, X.keyCapture.Value.MainKey);
        Assert.True(Shows("Not set"));
        Press(KeyCode.Escape);
        int mark = Mark;
        Press(KeyCode.F9);
        Step(0.1f);
        Assert.Empty(Lines("[screenshot]", mark));
        Reset();
    }

    [Fact]
    public void NoHotkeyWhileTyping()
    {
        Reset();
        var field = new GameObject("Chat");
        field.AddComponent<InputField>();
        var events = new GameObject("EventSystem").AddComponent<EventSystem>();
        // While an InputField is selected, as when chat is focused, hotkeys are ignored.
        events.currentSelectedGameObject = field;
        Press(KeyCode.F8);
        Assert.False(X.menuOpen);
        Object.Destroy(events.gameObject);
        Object.Destroy(field);
        Press(KeyCode.F8);
        Assert.True(X.menuOpen);
        Reset();
    }

    [Fact]
    public void TheMouseIsFreedWhileOpenAndPanelClicksStayInTheMenu()
    {
        Reset();
        var gv = ClientComponentReferenceManager.ClientInstance.clientGlobalVariables;
        gv.ShouldUnlockMouse = false;
        Cursor.lockState = CursorLockMode.Locked;
        Press(KeyCode.F8);
        Assert.True(gv.ShouldUnlockMouse);
        Assert.Equal(CursorLockMode.None, Cursor.lockState);

        // This point lies inside the menu panel, so the click must not reach the game; the click
        // at (100, 100) lies outside the panel and does reach it.
        Frames.Click(700f, 920f);
        Step();
        Assert.False(Frames.ClickReachedGame);
        Frames.Click(100f, 100f);
        Step();
        Assert.True(Frames.ClickReachedGame);

        Click("X");
        Assert.False(X.menuOpen);
        // Closing the menu gives control of the mouse back to the game.
        Assert.False(gv.ShouldUnlockMouse);
    }
}
