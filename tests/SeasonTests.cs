/*
 * Checks the seasonal effects layer. On the plug-in's FX canvas the count of quads on each named
 * layer graphic shows what is being drawn; FxSim is also stepped on its own with no scene. The
 * tests cover which season wins, when the canvas exists in the menu and in a battle, and how the
 * backdrop finds the menu art.
 */
using System.Linq;
using HoldfastExtras;
using HoldfastGame;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using static Host;

[Collection("game")]
public class SeasonTests
{
    static Canvas Fx => Object.FindObjectsOfType<Canvas>().SingleOrDefault(c => c.gameObject.name == Extras.FxCanvasName);
    /// <summary>
    /// Throws if there is no FX canvas or if the named layer is not on it.
    /// </summary>
    static int Quads(string layer) => Fx.Graphics.Single(g => g.gameObject.name == layer).QuadCount;

    [Fact]
    public void SnowDrawsBehindTheMenu()
    {
        Reset();
        X.seasonForce.Value = "Winter snow";
        Step(1f);
        Assert.True(Quads("Snow") > 300);
        Assert.Equal(0, Quads("Glow"));
        Assert.True(Field<RawImage>(X, "backdrop").enabled);
    }

    [Fact]
    public void EachSeasonEmitsQuadsAndFireworksGlow()
    {
        foreach (string season in new[] { "Winter snow", "New Year fireworks", "4th of July fireworks", "Halloween embers" })
        {
            var sim = new FxSim();
            sim.Reset();
            // Ninety steps at 60 fps come to 1.5 s of simulation, enough for every season to have
            // emitted something.
            for (int i = 0; i < 90; i++) sim.Step(season, 1f / 60f, i / 60f, 1920, 1080, 0.6f);
            Assert.True(sim.alphaQuads.Count + sim.glowQuads.Count > 0, season);
            // Snow is drawn with alpha quads and the other seasons with glow quads, never with
            // both.
            Assert.Equal(season == "Winter snow", sim.alphaQuads.Count > 0);
            Assert.Equal(season != "Winter snow", sim.glowQuads.Count > 0);
            // Stepping with no season clears both quad lists at once rather than letting them fade
            // out.
            sim.Step(null, 1f / 60f, 2f, 1920, 1080, 0.6f);
            Assert.Empty(sim.alphaQuads);
            Assert.Empty(sim.glowQuads);
        }
    }

    [Fact]
    public void AForcedSeasonWinsOverTheDate()
    {
        Reset();
        X.seasonForce.Value = "Halloween embers";
        Assert.Equal("Halloween embers", X.ActiveSeason);
        Step(1f);
        Assert.True(Quads("Glow") > 0);
        Assert.Equal(0, Quads("Snow"));
    }

    [Fact]
    public void InABattleEffectsShowOnlyBehindTheHeldScoreboard()
    {
        Reset();
        X.seasonForce.Value = "Winter snow";
        Battle();
        // In a battle the FX canvas doesn't exist until the scoreboard is held, and while it is
        // held the menu backdrop stays off.
        Assert.Null(Fx);
        Game.Scoreboard(true);
        Step(1f);
        Assert.True(Quads("Snow") > 300);
        Assert.False(Field<RawImage>(X, "backdrop").enabled);
        X.seasonScoreboard.Value = false;
        Step(0.5f);
        Assert.Null(Fx);
    }

    [Fact]
    public void TheBackdropIsAGradientUntilTheMenuArtIsFound()
    {
        Reset();
        X.seasonForce.Value = "Winter snow";
        // Clears the found art and the search counters, so the backdrop has to start over with its
        // fallback gradient.
        SetField(X, "art", null);
        SetField(X, "artSearches", 0);
        SetField(X, "nextArtSearch", 0f);
        Step(0.5f);
        var backdrop = Field<RawImage>(X, "backdrop");
        Assert.Equal(64, backdrop.texture.width);
        // The fallback is a 64-pixel gradient with no tint, so its red channel is 1.
        Assert.Equal(1f, backdrop.color.r);

        // Two textures carry matching art names; after the next search the 1024-wide one is chosen
        // over the 512-wide one and tinted down to 0.62.
        var small = new Texture2D(512, 288) { name = "hui-event-sch-event-image-1" };
        var art = new Texture2D(1024, 576) { name = "hui-event-sch-event-image-2" };
        Step(5.1f);
        Assert.Same(art, backdrop.texture);
        Assert.Equal(0.62f, backdrop.color.r, 3);
        Object.Destroy(small);
        Object.Destroy(art);
        SetField(X, "art", null);
    }
}
