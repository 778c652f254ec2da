/*
 * Covers the plug-in's menu music: choosing tracks by mode and era, moving through them, the
 * shuffle bag, cross-fades, skipping files it can't read, and stopping when the game's music
 * volume or the scene says so. Private state such as trackIndex, currentSource and bag is read or
 * set by reflection. The Marches helper resets, picks the built-in marches and waits 2.5 s for the
 * first track to load and start.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HoldfastGame;
using UnityEngine;
using Xunit;
using static Host;

[Collection("game")]
public class MusicTests
{
    static int TrackIndex => Field<int>(X, "trackIndex");
    static AudioSource Playing => Field<AudioSource>(X, "currentSource");

    static void Marches(bool shuffle = false)
    {
        Reset();
        X.musicSource.Value = "Marches";
        X.musicShuffle.Value = shuffle;
        X.RestartMusic();
        Step(2.5f);
    }

    [Fact]
    public void AMarchPlaysInTheMenuOverTheMutedBus()
    {
        Reset();
        int mark = Mark;
        X.RestartMusic();
        Step(2.5f);
        // With default settings the built-in Placeholder track plays, logged as 20 s long.
        Assert.Contains(Since(mark), l => l.StartsWith("[audio] HoldfastExtras Music") && l.Contains("Placeholder (20.00 s"));
        Assert.Contains(Since(mark), l => l.StartsWith("[Info   :Holdfast Extras] Menu music: Placeholder (20 s"));
        // The bus of the game's own menu music is muted last, so the two can't play over each
        // other.
        Assert.Equal("[MasterAudio] bus Menu Music muted", Lines("[MasterAudio]", mark).Last());
        Assert.True(Playing.isPlaying);
    }

    [Fact]
    public void ModesAndErasPickTheirFiles()
    {
        Reset();
        string mine = Path.Combine(X.MyMusicDir, "mine.wav"), notes = Path.Combine(X.MyMusicDir, "notes.txt");
        Wav(mine, 1f);
        File.WriteAllText(notes, "");
        // Sets mode and era, rescans, and returns each track's file name cut at " - ", so that
        // built-in marches show up by their era prefix.
        string[] Scan(string mode, string era)
        {
            X.musicSource.Value = mode;
            X.musicEra.Value = era;
            X.ScanMusic();
            return X.tracks.Select(t => Path.GetFileName(t).Split(" - ")[0]).ToArray();
        }
        string[] all = { "Napoleonic", "WW1 Entente", "WW1 Central" };
        Assert.Equal(all, Scan("Marches", "Everything"));
        // The Hand-edited era filters nothing and gives the same list as Everything.
        Assert.Equal(all, Scan("Marches", "Hand-edited"));
        Assert.Equal(new[] { "Napoleonic" }, Scan("Marches", "Napoleonic"));
        Assert.Equal(new[] { "WW1 Entente", "WW1 Central" }, Scan("Marches", "WW1 (both sides)"));
        Assert.Equal(new[] { "WW1 Entente" }, Scan("Marches", "WW1 Entente & USA"));
        Assert.Equal(new[] { "WW1 Central" }, Scan("Marches", "WW1 Central Powers"));
        // Only mine.wav is listed from MySounds' sibling folder; notes.txt isn't audio and is left
        // out.
        Assert.Equal(new[] { "mine.wav" }, Scan("My music", "Napoleonic"));
        Assert.Equal(new[] { "Napoleonic", "mine.wav" }, Scan("Marches + my music", "Napoleonic"));
        Assert.Equal(1, X.myTrackCount);
        // Game music means the plug-in plays nothing of its own, so its track list is empty.
        Assert.Empty(Scan("Game music", "Everything"));
        File.Delete(mine);
        File.Delete(notes);
        Reset();
    }

    [Fact]
    public void NextAndPreviousWrap()
    {
        Marches();
        Assert.Equal(0, TrackIndex);
        // With three marches, stepping back from index 0 wraps round to 2, and the MUSIC tab's
        // Next then wraps 2 back to 0.
        X.NextTrack(-1);
        Step();
        Assert.Equal(2, TrackIndex);
        Press(KeyCode.F8);
        Click("MUSIC");
        Click("Next");
        Step();
        Assert.Equal(0, TrackIndex);
    }

    [Fact]
    public void ShuffleBagPlaysEachTrackOnceAPassAndNeverRepeatsTheLast()
    {
        Reset();
        X.musicShuffle.Value = true;
        X.tracks.Clear();
        // Loads five dummy tracks and an empty bag directly, so PickNext can be called with
        // nothing actually playing.
        X.tracks.AddRange(new[] { "a", "b", "c", "d", "e" });
        Field<List<int>>(X, "bag").Clear();
        SetField(X, "trackIndex", -1);
        var picks = new List<int>();
        // Each pick is fed back as the current index, as it would be if the track had played.
        for (int i = 0; i < 41; i++) { picks.Add((int)Call(typeof(HoldfastExtras.Extras), X, "PickNext", 1)); SetField(X, "trackIndex", picks[i]); }
        Assert.Equal(5, picks.Take(5).Distinct().Count());
        // The first pass plays all five tracks. After that, every group of four picks is distinct,
        // since a refill leaves out the track just played: 5 + 9 × 4 = 41 picks.
        for (int pass = 5; pass < 41; pass += 4) Assert.Equal(4, picks.Skip(pass).Take(4).Distinct().Count());
        for (int i = 1; i < 41; i++) Assert.NotEqual(picks[i - 1], picks[i]);
        Reset();
    }

    [Fact]
    public void ATrackCrossFadesIntoTheNextFourSecondsBeforeItsEnd()
    {
        Marches();
        AudioSource first = Playing;
        int mark = Mark;
        // Steps to 15.8 s into the 20 s Placeholder, just short of the start of the fade 4 s
        // before the end, so no new track may have begun yet.
        Step(Field<float>(X, "trackStartedAt") + 15.8f - Time.unscaledTime);
        Assert.Empty(Lines("[audio] HoldfastExtras Music", mark));
        // 0.3 s later the 16 s point has passed and exactly one new source has started.
        Step(0.3f);
        Assert.Single(Lines("[audio] HoldfastExtras Music", mark));
        Assert.NotSame(first, Playing);
        float outgoing = first.volume;
        Step(2f);
        Assert.True(first.isPlaying && first.volume < outgoing && Playing.volume > 0f);
        // About 4 s after the fade began, the outgoing source has stopped.
        Step(2.1f);
        Assert.False(first.isPlaying);
    }

    [Fact]
    public void AnUnreadableFileIsSkippedAndMyMusicPlays()
    {
        Reset();
        string bad = Path.Combine(X.MyMusicDir, "bad.m4a"), good = Path.Combine(X.MyMusicDir, "good.wav");
        // The file isn't valid audio, so reading it must fail and the track be skipped with a
        // warning.
        File.WriteAllBytes(bad, new byte[64]);
        Wav(good, 30f);
        X.musicSource.Value = "My music";
        X.musicShuffle.Value = false;
        int mark = Mark;
        X.RestartMusic();
        Step(3f);
        Assert.Contains("[Warning:Holdfast Extras] Skipped bad.m4a (Holdfast can't read that file type; convert it to .mp3 or .ogg).", Since(mark));
        Assert.Contains(Since(mark), l => l.StartsWith("[Info   :Holdfast Extras] Menu music: good (30 s"));
        Assert.DoesNotContain(bad, X.tracks);
        Assert.True(X.skippedTracks >= 1);
        File.Delete(bad);
        File.Delete(good);
        Reset();
    }

    [Fact]
    public void NoGameVolumeOrLeavingTheMenuStopsTheMusicAndUnmutesTheBus()
    {
        Marches();
        var audio = GameOptionsCollectionManager.Instance.GameOptions.AudioOptions;
        int mark = Mark;
        // A background music volume of zero stops the plug-in's music and unmutes the game's bus;
        // raising it again restarts playback.
        audio.backgroundMusicVolume = 0f;
        Step(1.5f);
        Assert.False(Playing.isPlaying);
        Assert.Equal(new[] { "[MasterAudio] bus Menu Music unmuted" }, Lines("[MasterAudio]", mark));
        audio.backgroundMusicVolume = 0.5f;
        Step(1f);
        Assert.True(Playing.isPlaying);

        mark = Mark;
        // Entering a battle leaves the menu, which stops the music and unmutes the bus as well.
        Battle();
        Assert.False(Playing.isPlaying);
        Assert.Equal(new[] { "[MasterAudio] bus Menu Music unmuted" }, Lines("[MasterAudio]", mark));
    }
}
