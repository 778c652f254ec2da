/*
 * Tests for the Discord status plugin against the simulated game host, using helpers imported from
 * Host. Some tests read the JSON activity built by the plugin's private methods, called by
 * reflection. Others join a game and wait for the "[discord] activity" lines that reach the app.
 * One test runs the example program in a separate process with its clock moved forward. Tests that
 * change the shared plugin's config entries set them back before finishing.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using HoldfastDiscordStatus;
using HoldfastGame;
using Xunit;
using static Host;

/// <summary>
/// The "game" collection makes xUnit run these tests one after another with the rest of that
/// collection, not in parallel. They share the static plugin instance and game state.
/// </summary>
[Collection("game")]
public class DiscordTests
{
    static DiscordStatusPlugin D => DiscordStatusPlugin.I;
    /// <summary>
    /// Builds the JSON activity the plugin would send, by calling its private BuildActivity on the
    /// shared instance. S calls a private static method with no target.
    /// </summary>
    static string Activity() => (string)Call(typeof(DiscordStatusPlugin), D, "BuildActivity");
    static object S(string method, params object[] args) => Call(typeof(DiscordStatusPlugin), null, method, args);

    [Fact]
    public void MenuLoadingAndBattleReachTheDiscordApp()
    {
        Reset();
        Await("[discord] activity {\"details\":\"In the main menu\"", 0);
        // From here on Await is passed this mark instead of 0, so its matches come from output
        // after the join.
        int mark = Mark;
        // The app gets only changes, so this server and map are used by no other test.
        Game.Join("<color=#fc0><b>Sunday Siege</b></color> | https://discord.gg/eu", MapName.FortSentinel, GameplayMode.ArmySiege, 150);
        Step(3.1f);
        // The server name reaches the state with its colour and bold tags and its " | discord.gg"
        // tail removed.
        Assert.Contains("\"details\":\"Loading Fort Sentinel...\",\"state\":\"Sunday Siege\"", Await("\"details\":\"Loading", mark));
        Step(5f);
        string battle = Await("\"details\":\"Sunday Siege\"", mark);
        Assert.Contains("\"state\":\"Siege · Fort Sentinel\"", battle);
        Assert.Contains("\"party\":{\"id\":\"hf-", battle);
        // 150 is the slot count passed to Join.
        Assert.Contains("\"size\":[42,150]", battle);
        Assert.Contains("\"small_image\":\"armylineinfantry\",\"small_text\":\"Line Infantry · British\"", battle);
        Assert.Contains("\"timestamps\":{\"start\":", battle);
    }

    [Fact]
    public void StatusReachesTheAppOnceTheUptimeClockHasPassed25Days()
    {
        // Past 24.9 days of uptime the int tick count is negative. The example runs 25 days on under
        // Debian's libfaketime, with a Discord stand-in of its own.
        string faketime = "/usr/lib/x86_64-linux-gnu/faketime/libfaketimeMT.so.1";
        Assert.True(File.Exists(faketime), "needs the faketime package");
        // The example's output folder sits beside the tests' one. For example,
        // .../tests/bin/Debug/... becomes .../example/bin/Debug/..., so the example must be built
        // in the same configuration.
        string example = AppContext.BaseDirectory.Replace(Path.Combine("tests", "bin"), Path.Combine("example", "bin"));
        var start = new ProcessStartInfo("dotnet", Path.Combine(example, "Example.dll")) { RedirectStandardInput = true, RedirectStandardOutput = true };
        start.Environment["LD_PRELOAD"] = faketime;
        start.Environment["FAKETIME"] = "+25d";
        // A fresh runtime folder gives the example's Discord socket a place where no other Discord
        // socket can be found.
        start.Environment["XDG_RUNTIME_DIR"] = Directory.CreateTempSubdirectory().FullName;
        using Process game = Process.Start(start);
        game.StandardInput.Write("wait 6\nquit\n");
        // Closing input ends the command script. ReadToEnd then returns once the process exits and
        // closes its output.
        game.StandardInput.Close();
        Assert.Contains("[discord] activity {\"details\":\"In the main menu\"", game.StandardOutput.ReadToEnd());
    }

    [Fact]
    public void LayoutFollowsTheServerNamePlayerCountSpectatingAndShowSettings()
    {
        Reset();
        Battle();
        string a = Activity();
        Assert.StartsWith("{\"details\":\"EU Linebattle\",\"state\":\"Line Battle · Green Hill Farm\"", a);
        Assert.Contains("\"size\":[42,150]", a);

        // With 40 slots and 42 players, the party block is left out and the count moves into the
        // state text instead.
        ClientComponentReferenceManager.ClientInstance.clientGameManager.CurrentRoundGameDetails.MaxPlayers = 40;
        Assert.Contains("\"state\":\"Line Battle · Green Hill Farm · 42 players\"", a = Activity());
        Assert.DoesNotContain("party", a);

        D.showServer.Value = false;
        // With the server hidden, mode and map move up to details. Class and faction take the
        // state.
        Assert.StartsWith("{\"details\":\"Line Battle · Green Hill Farm\",\"state\":\"Line Infantry · British · 42 players\"", Activity());
        // Without the class icon, the class name goes into the state instead, without the faction.
        D.showClassIcon.Value = false;
        D.showServer.Value = true;
        Assert.Contains("\"state\":\"Line Battle · Green Hill Farm · Line Infantry · 42 players\"", a = Activity());
        Assert.DoesNotContain("small_image", a);

        Game.Me.PlayerBase.SpawnedAndAlive = false;
        Assert.Contains("\"state\":\"Line Battle · Green Hill Farm · Spectating · 42 players\"", Activity());

        // With every shown part off, only the fixed defaults and "Spectating" remain. The next
        // line restores all six entries because the plugin instance is shared.
        D.showMode.Value = D.showMap.Value = D.showServer.Value = D.showPlayers.Value = D.showTime.Value = false;
        Assert.Equal("{\"details\":\"In a battle\",\"state\":\"Spectating\",\"assets\":{\"large_image\":\"holdfast_logo\",\"large_text\":\"Holdfast: Nations At War\"}}", Activity());
        foreach (var e in new[] { D.showMode, D.showMap, D.showServer, D.showPlayers, D.showTime, D.showClassIcon }) e.Value = true;
    }

    [Fact]
    public void ButtonNeedsALabelAndAnHttpsAddress()
    {
        Reset();
        var label = Field<ConfigEntry<string>>(D, "buttonLabel");
        var url = Field<ConfigEntry<string>>(D, "buttonUrl");
        Assert.DoesNotContain("buttons", Activity());
        label.Value = "  Get Holdfast, the game of line battles and more  ";
        // The label is trimmed of spaces and is still too long. Trim keeps 31 characters, up to
        // "line ", and adds "…", giving 32 in all. The address used is the entry's default.
        Assert.EndsWith("},\"buttons\":[{\"label\":\"Get Holdfast, the game of line …\",\"url\":\"https://store.steampowered.com/app/589290/\"}]}", Activity());
        url.Value = "http://example.com/";
        // An http address removes the button. The label and address are restored afterwards.
        Assert.DoesNotContain("buttons", Activity());
        label.Value = "";
        url.Value = (string)url.DefaultValue;
    }

    [Fact]
    public void ClassFactionAndModeNamesAndIconKeys()
    {
        // The ww1_ prefix does not follow the faction alone. With Allies, VET_Cannoneer gets it
        // but NavalMarine does not.
        Assert.Equal("armylineinfantry", S("IconKey", PlayerClass.ArmyLineInfantry, FactionCountry.British));
        Assert.Equal("ww1_armylineinfantry", S("IconKey", PlayerClass.ArmyLineInfantry, FactionCountry.Central));
        Assert.Equal("navalmarine", S("IconKey", PlayerClass.NavalMarine, FactionCountry.Allies));
        Assert.Equal("rocketeer", S("IconKey", PlayerClass.Deprecated_Rocketeer, FactionCountry.French));
        Assert.Equal("ww1_armyinfantryofficer", S("IconKey", PlayerClass.VET_Cannoneer, FactionCountry.Allies));

        // Some classes are renamed outright. Others have their enum name split into words, keeping
        // a trailing digit as its own word. Nice splits a capital run too: "ARBritish" becomes "AR
        // British".
        Assert.Equal("Medic", S("ClassName", PlayerClass.Surgeon, FactionCountry.Allies));
        Assert.Equal("Sailor", S("ClassName", PlayerClass.NavalSailor2, FactionCountry.British));
        Assert.Equal("Army Cannoneer 2", S("ClassName", PlayerClass.ArmyCannoneer2, FactionCountry.British));

        Assert.Equal("Central Powers", S("FactionName", FactionCountry.Central));
        Assert.Equal("United States", S("FactionName", FactionCountry.Internal_Frontline_UnitedStates));
        Assert.Equal("Conquest", S("Mode", GameplayMode.ArmyConquest));
        Assert.Equal("AR British", S("Nice", "ARBritish"));
    }

    [Fact]
    public void ServerNamesAreCleanedAndStringsTrimmedAndQuoted()
    {
        Assert.Equal("EU Linebattle", S("CleanServer", "<b>EU Linebattle</b> | https://discord.gg/x"));
        // CleanServer gives null when nothing is left after the tags and the link are removed.
        Assert.Null(S("CleanServer", "<i></i> discord.gg/abc"));
        Assert.Null(S("CleanServer", ""));
        // Trim keeps one character fewer than the limit and adds "…". A string already within the
        // limit is returned as it is.
        Assert.Equal("abc…", S("Trim", "abcdef", 4));
        Assert.Equal("abc", S("Trim", "abc", 3));
        Assert.Equal("\"a\\\"b\\\\c\\u000a\"", S("Q", "a\"b\\c\n"));
    }
}
