/*
 * Drives kills, headshots, deaths and streaks through the game's score log and checks the
 * plug-in's responses in the log lines, on screen and in the headshot burst list. Each test starts
 * from Reset and Battle, then takes a log mark before an action so that Since and Lines only see
 * what that action caused. Particles counts live burst particles, and Settle waits for them to
 * expire so the next test starts with none. Enemy is the first French player, which is the
 * opposing side in these tests.
 */
using System.Collections;
using System.IO;
using System.Linq;
using HoldfastGame;
using UnityEngine;
using Xunit;
using static Host;

[Collection("game")]
public class KillTests
{
    /// <summary>
    /// Reads the plug-in's private particle list by reflection and counts its entries; zero means
    /// no headshot burst is alive.
    /// </summary>
    static int Particles => Field<IList>(X, "wparts").Count;
    /// <summary>
    /// Takes the first French round player as the victim, so a kill by Game.Me counts as a kill of
    /// the other side.
    /// </summary>
    static ClientRoundPlayer Enemy => ClientComponentReferenceManager.ClientInstance.clientRoundPlayerManager.roundPlayersList.First(p => p.PlayerStartData.Faction == FactionCountry.French);

    /// <summary>A kill as the game reports it, with no streak of its own, so the plug-in counts.</summary>
    static void MyKill() { Game.ScoreLog(Game.Me, Enemy, new PlayerKilledPlayerScorableAction()); Step(); }

    /// <summary>
    /// Six seconds is enough for every burst to finish, and the assertion stops particles leaking
    /// into the next test.
    /// </summary>
    static void Settle() { Step(6f); Assert.Equal(0, Particles); }

    [Fact]
    public void KillsHeadshotsAndStreaksThroughTheScoreLog()
    {
        Reset();
        // The death thud is switched on here so that the Game.Die step at the end has a sound to
        // log.
        X.deathThud.Value = true;
        Battle();
        int mark = Mark;
        Game.Kill(false);
        Step();
        // A plain kill plays the built-in tick, whose logged length is 0.30 s.
        Assert.Contains(Since(mark), l => l.StartsWith("[audio] HoldfastExtras SFX: kill_tick (0.30 s"));

        mark = Mark;
        Game.Kill(true);
        Step();
        Assert.True(Shows("HEADSHOT"));
        Assert.Contains(Since(mark), l => l.StartsWith("[audio] HoldfastExtras 3D Sound: hs_"));
        // A headshot plays its own 3D sound in place of the kill tick, not as well as it.
        Assert.DoesNotContain(Since(mark), l => l.Contains("kill_tick"));
        // The burst must be drawn: some graphic on the headshot canvas must have emitted quads.
        Assert.Contains(Object.FindObjectsOfType<Canvas>(), c => c.gameObject.name == "HoldfastExtras Headshot FX" && c.Graphics.Sum(g => g.QuadCount) > 0);

        mark = Mark;
        // This is the third kill in a row after the plain kill and the headshot, so it is the one
        // that calls KillingSpree and plays the streak roll.
        Game.Kill(false);
        Step();
        Assert.Contains("[announcer] KillingSpree", Since(mark));
        Assert.Contains(Since(mark), l => l.StartsWith("[audio] HoldfastExtras SFX: streak_roll"));

        mark = Mark;
        Game.Die();
        Step();
        Assert.Contains(Since(mark), l => l.StartsWith("[audio] HoldfastExtras SFX: death_thud"));
        Settle();
    }

    [Fact]
    public void OthersKillsTeamKillsAndSameFactionKillsAreIgnored()
    {
        Reset();
        Battle();
        var players = ClientComponentReferenceManager.ClientInstance.clientRoundPlayerManager.roundPlayersList;
        ClientRoundPlayer friend = players.First(p => p.PlayerStartData.Faction == FactionCountry.British);
        int mark = Mark;
        // Four score entries that must all be ignored: an enemy killing a friend, my team kill, my
        // kill of my own faction, and my scorable action that isn't a kill. Not a single audio
        // line may follow.
        Game.ScoreLog(Enemy, friend, new PlayerKilledPlayerScorableAction());
        Game.ScoreLog(Game.Me, Enemy, new PlayerKilledPlayerScorableAction { TeamKill = true });
        Game.ScoreLog(Game.Me, friend, new PlayerKilledPlayerScorableAction());
        Game.ScoreLog(Game.Me, Enemy, new ScorableAction());
        Step();
        Assert.Empty(Lines("[audio]", mark));
    }

    [Fact]
    public void StreakCallsCountFromDeathAndRoundAndNotInMeleeArena()
    {
        Reset();
        Battle();
        int mark = Mark;
        // Nine kills in a row give five announcer calls, and the last call repeats once the top
        // one has been reached. Substring(12) drops the "[announcer] " prefix.
        for (int i = 1; i <= 9; i++) MyKill();
        Assert.Equal(new[] { "KillingSpree", "Dominating", "Unstoppable", "OhThatsBrutal", "OhThatsBrutal" },
                     Lines("[announcer]", mark).Select(l => l.Substring(12)));

        // A death resets the streak, so the two kills that follow give no call.
        Game.Die();
        Step();
        mark = Mark;
        MyKill(); MyKill();
        Assert.Empty(Lines("[announcer]", mark));
        // A new round also resets the streak: the two kills before it don't carry over, so only
        // the third kill after StartRound calls KillingSpree.
        Game.StartRound();
        Step();
        MyKill();
        Assert.Empty(Lines("[announcer]", mark));
        MyKill(); MyKill();
        Assert.Equal(new[] { "[announcer] KillingSpree" }, Lines("[announcer]", mark));

        Reset();
        // Melee Arena turns streak calls off, so even six kills give none.
        Battle(GameplayMode.MeleeArena);
        mark = Mark;
        for (int i = 1; i <= 6; i++) MyKill();
        Assert.Empty(Lines("[announcer]", mark));
    }

    [Fact]
    public void EachHeadshotStyleHasItsSoundAndBurstAndNoneHasNeither()
    {
        Reset();
        Battle();
        // These names line up index by index with Extras.HeadshotStyles; the test relies on that
        // order.
        string[] sounds = { "hs_wig", "hs_jackpot", "hs_firework_launch", "hs_champagne", "hs_laurel" };
        for (int i = 0; i < 5; i++)
        {
            X.headshotStyle.Value = HoldfastExtras.Extras.HeadshotStyles[i];
            int mark = Mark;
            Game.Kill(true);
            Assert.True(Particles > 0);
            // The trailing space stops one sound name from matching a longer one that begins with
            // it.
            Assert.Contains(Since(mark), l => l.StartsWith("[audio] HoldfastExtras 3D Sound: " + sounds[i] + " "));
            Settle();
        }
        X.headshotStyle.Value = "None";
        int m = Mark;
        Game.Kill(true);
        Step();
        Assert.Equal(0, Particles);
        // With the style set to None, a headshot gives neither a burst nor a 3D sound.
        Assert.Empty(Lines("[audio] HoldfastExtras 3D", m));
    }

    [Fact]
    public void NoBurstPastSeventyMetresOrBehindAWallButTheSoundStillPlays()
    {
        Reset();
        Battle();
        X.headshotStyle.Value = "Jackpot";
        int mark = Mark;
        // At 75 m the kill is past the 70 m limit, so no burst appears, yet exactly one hs_jackpot
        // sound still plays.
        Game.Kill(true, 75f);
        Assert.Equal(0, Particles);
        Assert.Single(Lines("[audio] HoldfastExtras 3D Sound: hs_jackpot", mark));

        var wall = new GameObject("Wall");
        wall.transform.position = new Vector3(0f, 1.5f, 10f);
        var box = wall.AddComponent<BoxCollider>();
        box.size = new Vector3(6f, 4f, 0.5f);
        // A solid box collider stands between the player and the victim, so this headshot gives no
        // burst.
        Game.Kill(true);
        Assert.Equal(0, Particles);
        // Once the box is a trigger, the same kill shows a burst, so trigger colliders don't block
        // the line of sight.
        box.isTrigger = true;
        Game.Kill(true);
        Assert.True(Particles > 0);
        Object.Destroy(wall);
        Settle();
    }

    [Fact]
    public void ASoundInMySoundsReplacesTheBuiltInOne()
    {
        Reset();
        Battle();
        string mine = Path.Combine(X.UserDir, "MySounds", "kill_tick.wav");
        // Writes a 1.25 s WAV, so its logged length tells it apart from the 0.30 s built-in tick.
        Wav(mine, 1.25f);
        Press(KeyCode.F8);
        Click("KEYS");
        // The reload button on the KEYS tab rescans the sound folders without a restart.
        Click("Reload sounds");
        Step();
        int mark = Mark;
        Game.Kill(false);
        Assert.Contains(Since(mark), l => l.StartsWith("[audio] HoldfastExtras SFX: kill_tick (1.25 s"));
        File.Delete(mine);
        // After the file is deleted, a second reload falls back to the built-in tick.
        Click("Reload sounds");
        Step();
        mark = Mark;
        Game.Kill(false);
        Assert.Contains(Since(mark), l => l.StartsWith("[audio] HoldfastExtras SFX: kill_tick (0.30 s"));
    }
}
