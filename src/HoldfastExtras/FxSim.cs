/*
 * Runs a CPU particle simulation for one of three overlays, chosen by a season string: falling
 * snow with drifting bokeh discs, fireworks shells that burst into sparks with fading trails, or
 * rising embers over a hearth glow. Each call to Step clears both output lists, rescales to the
 * given screen height, advances only the active effect's particles and appends one or more quads
 * per particle. Snow and ember state is reseeded after Reset or a size change through the shared
 * init flag. Fireworks state persists across steps, driven by a launch timer. Callers read
 * alphaQuads and glowQuads after each Step.
 */
using System.Collections.Generic;
using UnityEngine;

namespace HoldfastExtras
{
    /// <summary>
    /// Holiday overlay particles: snow with bokeh, fireworks and embers. Each step
    /// simulates on the CPU and emits quads into two lists, alpha-blended and glow.
    /// Positions are pixels with origin bottom-left.
    /// </summary>
    public class FxSim
    {
        /// <summary>
        /// Rebuilt on every Step; it holds only the current frame's quads, so consumers must read
        /// it before the next Step.
        /// </summary>
        public readonly List<FxQuad> alphaQuads = new List<FxQuad>(1024);
        /// <summary>
        /// Fireworks and embers write only to this list; snow writes only to alphaQuads.
        /// </summary>
        public readonly List<FxQuad> glowQuads = new List<FxQuad>(4096);

        /// <summary>
        /// W and H are the last seen screen size in pixels; k is H/1080, scaling every pixel
        /// constant against a 1080-pixel-high reference.
        /// </summary>
        private float W, H, k;
        private bool init;
        private float launchTimer;
        private readonly System.Random rng = new System.Random();

        // Snow
        private struct Flake { public Vector2 p; public float z, phase, freq, rot, spin; public int sprite; }
        /// <summary>
        /// Keeps its flakes until Reset, a resize or a snow reseed, so switching seasons and back
        /// can reuse them.
        /// </summary>
        private readonly List<Flake> flakes = new List<Flake>();
        /// <summary>
        /// Each entry is x, y position, z diameter in pixels and w sway phase.
        /// </summary>
        private readonly List<Vector4> bokeh = new List<Vector4>();

        // Fireworks
        private class Shell { public Vector2 p, v; public float trail; public Kind kind; public Color col; }
        /// <summary>
        /// Launch picks these with cumulative odds of about 42% peony, 20% willow, 16% ring, 12%
        /// crossette and 10% crackle.
        /// </summary>
        private enum Kind { Peony, Willow, Ring, Crossette, Crackle }
        private struct Spark
        {
            public Vector2 p, v;
            public float life, max, drag, grav, size, trail, phase;
            public Color col;
            public bool willow, crackle, split, ember;
            // Trail points, newest first.
            public Vector2[] hist;
            /// <summary>
            /// Number of valid hist entries, growing by one per sample up to TrailLen; trail
            /// drawing reads only this many.
            /// </summary>
            public int hn;
            /// <summary>
            /// Countdown to the next history sample, reset to 0.028 s, so a full trail covers about
            /// 0.25 s.
            /// </summary>
            public float ht;
        }
        private readonly List<Shell> shells = new List<Shell>();
        /// <summary>
        /// Sparks with a null hist, such as shell-trail and willow embers, never record a trail.
        /// </summary>
        private readonly List<Spark> sparks = new List<Spark>(2048);
        // xy px, z age, w power
        private readonly List<Vector4> flashes = new List<Vector4>();
        /// <summary>
        /// Parallel to flashes; entries are added and removed at the same index so colours stay
        /// paired.
        /// </summary>
        private readonly List<Color> flashCols = new List<Color>();
        /// <summary>
        /// Length of every spark history array.
        /// </summary>
        private const int TrailLen = 9;

        // Embers
        private struct Ember { public Vector2 p, v; public float life, max, size, seed; }
        private readonly List<Ember> embers = new List<Ember>();

        /// <summary>
        /// Clears every effect's particles and reseeds on the next Step, whatever the season.
        /// </summary>
        public void Reset()
        {
            flakes.Clear();
            sparks.Clear();
            shells.Clear();
            embers.Clear();
            flashes.Clear();
            flashCols.Clear();
            bokeh.Clear();
            init = false;
            // The first fireworks launch after Reset comes 0.4 s in; before any Reset the timer
            // starts at 0, so the first fireworks step launches at once.
            launchTimer = 0.4f;
        }

        /// <summary>
        /// t is an absolute time used for noise and sway phases, dt the step length; amount scales
        /// particle counts for snow and embers and launch rate for fireworks.
        /// </summary>
        public void Step(string season, float dt, float t, float w, float h, float amount)
        {
            alphaQuads.Clear();
            glowQuads.Clear();
            // A null season leaves both lists empty and advances nothing.
            if (season == null) return;

            // A resize changes k and clears init so snow and embers reseed across the new area;
            // fireworks ignore init and keep their particles.
            if (w != W || h != H)
            {
                W = w; H = h; k = h / 1080f; init = false;
            }

            // Any season string other than these two, including unrecognised ones, runs fireworks
            // with the New Year palette.
            if (season == "Winter snow") Snow(dt, t, amount);
            else if (season == "Halloween embers") Embers(dt, t, amount);
            else Fireworks(dt, t, amount, season == "4th of July fireworks");

            // Set after any season runs, which is why Snow and Embers also test their own lists
            // for emptiness.
            init = true;
        }

        /// <summary>
        /// Falls back to the positive x axis for near-zero vectors so oriented quads never divide
        /// by zero.
        /// </summary>
        private static Vector2 Dir(Vector2 v)
        {
            float m = v.magnitude;
            return m > 1e-4f ? v / m : Vector2.right;
        }
        private void Quad(List<FxQuad> l, Vector2 p, float wdt, float hgt, Vector2 dir, Color c, int sprite)
        {
            l.Add(new FxQuad { pos = p, size = new Vector2(wdt, hgt), dir = dir, color = c, sprite = sprite });
        }
        private float R() { return (float)rng.NextDouble(); }
        private float R(float a, float b) { return a + (b - a) * (float)rng.NextDouble(); }
        /// <summary>
        /// Unit vector at angle a radians, used as a quad direction or burst direction.
        /// </summary>
        private static Vector2 Rot(float a) { return new Vector2(Mathf.Cos(a), Mathf.Sin(a)); }

        // Snow + bokeh

        private Flake NewFlake(bool anywhere)
        {
            // Skewed toward small, far flakes.
            float z = Mathf.Pow(R(), 1.7f);
            // With anywhere set, flakes fill the screen for an initial seed; otherwise they spawn
            // 10 to 60 reference px above the top edge. The x range reaches 5% past each side so
            // wrapping keeps the edges filled.
            return new Flake
            {
                p = new Vector2(R(-0.05f, 1.05f) * W, anywhere ? R() * H : H + R(10f, 60f) * k),
                z = z,
                phase = R(0, 6.283f),
                freq = R(0.6f, 1.4f),
                rot = R(0, 6.283f),
                spin = R(-1.2f, 1.2f),
                sprite = R() < 0.5f ? FxArt.Flake : FxArt.FlakeB,
            };
        }

        private void Snow(float dt, float t, float amount)
        {
            // At amount 1 this targets 650 flakes; extra flakes are trimmed from the end at once
            // and missing ones spawn above the screen.
            int n = Mathf.RoundToInt(650 * amount);
            // An empty bokeh list means the snow hasn't been seeded since Reset, even when another
            // season has already stepped.
            if (!init || bokeh.Count == 0)
            {
                flakes.Clear();
                for (int i = 0; i < n; i++) flakes.Add(NewFlake(true));
                // Bokeh is reset together with the snow.
                bokeh.Clear();
                for (int i = 0; i < 4; i++) bokeh.Add(new Vector4(R() * W, R() * H, R(50, 90) * k, R(0, 6.283f)));
            }
            while (flakes.Count < n) flakes.Add(NewFlake(false));
            while (flakes.Count > n) flakes.RemoveAt(flakes.Count - 1);

            // One gust for the storm, not per flake
            float gust = (Mathf.PerlinNoise(t * 0.06f, 0.37f) - 0.5f) * 140f * k;
            // Gusty front: positive only while the product of the two slow sines is positive, then
            // cubed so it rises sharply, peaking at 90 reference px/s added to the Perlin gust of
            // about ±70.
            float front = Mathf.Pow(Mathf.Max(0f, Mathf.Sin(t * 0.21f) * Mathf.Sin(t * 0.13f + 1f)), 3f) * 90f * k;
            gust += front;

            for (int i = 0; i < flakes.Count; i++)
            {
                var f = flakes[i];
                // Depth z in 0..1 drives everything: near flakes fall faster (135 vs 28 reference
                // px/s), sway wider and take the full gust, far ones 35% of it.
                float fall = Mathf.Lerp(28f, 135f, f.z) * k;
                float sway = Mathf.Sin(f.phase + t * f.freq) * Mathf.Lerp(8f, 26f, f.z) * k;
                f.p.x += (gust * Mathf.Lerp(0.35f, 1f, f.z) + sway * f.freq) * dt;
                f.p.y -= fall * dt;
                f.rot += f.spin * dt;
                // A flake more than 30 reference px below the bottom is replaced by a fresh one
                // above the top.
                if (f.p.y < -30 * k) f = NewFlake(false);
                // Horizontal wrap moves a flake by W plus 80 reference px, so it reappears 40 px
                // beyond the opposite edge.
                if (f.p.x < -40 * k) f.p.x += W + 80 * k;
                else if (f.p.x > W + 40 * k) f.p.x -= W + 80 * k;
                flakes[i] = f;

                float a = Mathf.Lerp(0.5f, 1f, f.z);
                // Fades flakes in across the top: alpha is 0 at H+30k, 0.5 at H and full by H-30k,
                // so newly spawned flakes start hidden.
                a *= Mathf.Clamp01((H + 30 * k - f.p.y) / (60 * k));
                var cool = Color.Lerp(new Color(0.8f, 0.86f, 0.97f), Color.white, f.z);
                cool.a = a;

                // Only flakes with z above 0.78 get the large rotated sprite (16 to 34 reference
                // px); since z = R^1.7, that is about 14% of flakes. The rest are plain dots of
                // 3.5 to 9 px.
                float s = f.z > 0.78f ? Mathf.Lerp(16, 34, (f.z - 0.78f) / 0.22f) * k : Mathf.Lerp(3.5f, 9f, f.z / 0.78f) * k;
                // Soft cool shadow under the flake.
                Quad(alphaQuads, f.p + new Vector2(0.6f, -0.8f) * k, s * 2.1f, s * 2.1f, Vector2.right,
                    new Color(0.05f, 0.07f, 0.1f, 0.16f * a), FxArt.Glow);
                if (f.z > 0.78f)
                    Quad(alphaQuads, f.p, s, s, Rot(f.rot), cool, f.sprite);
                else
                    Quad(alphaQuads, f.p, s, s, Vector2.right, cool, FxArt.Dot);
            }

            // Bokeh drift
            for (int i = 0; i < bokeh.Count; i++)
            {
                var b = bokeh[i];
                b.y -= 170f * k * dt;
                b.x += (gust * 1.3f + Mathf.Sin(t * 0.7f + b.w) * 30f * k) * dt;
                // Once a disc has fully left the bottom it respawns above the top with a new size
                // and an extra 0 to 300 px offset, so the discs do not return in step.
                if (b.y < -b.z) b = new Vector4(R() * W, H + b.z + R(0, 300) * k, R(50, 90) * k, R(0, 6.283f));
                bokeh[i] = b;
                Quad(alphaQuads, new Vector2(b.x, b.y), b.z, b.z, Vector2.right, new Color(1, 1, 1, 0.10f), FxArt.Glow);
            }
        }

        // Fireworks

        private static readonly Color[] NewYear =
        {
            new Color(1.0f, 0.78f, 0.36f), new Color(0.95f, 0.96f, 1.0f), new Color(1.0f, 0.28f, 0.30f),
            new Color(0.35f, 1.0f, 0.6f), new Color(0.38f, 0.62f, 1.0f), new Color(0.78f, 0.48f, 1.0f),
        };
        private static readonly Color[] July = { new Color(1f, 0.18f, 0.2f), Color.white, new Color(0.3f, 0.45f, 1f) };

        /// <summary>
        /// Adds one shell below the bottom edge, horizontally within the middle 76% of the screen
        /// with a small sideways drift.
        /// </summary>
        private void Launch(bool july)
        {
            float gravity = 380 * k;
            // Launch speed is sqrt(2·g·apex) with g = gravity, so a shell rises about apex px
            // before stalling. For example, at H = 1080 (k = 1) and apex = 648, v ≈ 702 px/s. It
            // must stay equal to the gravity used in Fireworks, or shells miss their apex.
            float apex = R(0.52f, 0.86f) * H;
            var pal = july ? July : NewYear;
            float d = R();
            // Cumulative thresholds on one uniform draw select the kind.
            var kind = d < 0.42f ? Kind.Peony : d < 0.62f ? Kind.Willow : d < 0.78f ? Kind.Ring : d < 0.9f ? Kind.Crossette : Kind.Crackle;
            shells.Add(new Shell
            {
                p = new Vector2(R(0.12f, 0.88f) * W, -20 * k),
                v = new Vector2(R(-40f, 40f) * k, Mathf.Sqrt(2 * gravity * apex)),
                kind = kind,
                // Willows are amber and crackles pale gold whatever the palette says
                col = kind == Kind.Willow ? new Color(1f, 0.72f, 0.32f)
                    : kind == Kind.Crackle ? new Color(1f, 0.92f, 0.7f)
                    : pal[rng.Next(pal.Length)],
            });
        }

        /// <summary>
        /// Records a flash at the burst point and spawns the kind's sparks; base spark speed is 380
        /// to 480 reference px/s.
        /// </summary>
        private void Burst(Shell s)
        {
            float sp = R(380, 480) * k;
            // Flash entry stores position, age 0 and power, with willows given a dimmer 0.5
            // against 0.8.
            flashes.Add(new Vector4(s.p.x, s.p.y, 0, s.kind == Kind.Willow ? 0.5f : 0.8f));
            flashCols.Add(s.col);

            switch (s.kind)
            {
                // Ring: 64 sparks evenly spaced in angle, each squashed in y then rotated, which
                // draws an ellipse seen at a tilt. For example squash 0.5 turns the top point
                // (0,1) into (0,0.5) before rotation.
                case Kind.Ring:
                    {
                        // Squash 1 (disc) .. 0.25 (near-flat), then a random spin so the
                        // squash axis is not always screen-horizontal.
                        int n = 64;
                        float squash = R(0.25f, 1f), spin = R(0f, 6.283f);
                        for (int i = 0; i < n; i++)
                        {
                            float a = i / (float)n * 6.283f;
                            var d = new Vector2(Mathf.Cos(a), Mathf.Sin(a) * squash);
                            d = new Vector2(d.x * Mathf.Cos(spin) - d.y * Mathf.Sin(spin), d.x * Mathf.Sin(spin) + d.y * Mathf.Cos(spin));
                            AddSpark(s.p, d * sp * R(0.97f, 1.03f), s.col, R(1.5f, 1.9f), 1.3f, 70, 1f, false, false, false);
                        }
                        // Eighteen slower white sparks at 35% speed fill the centre of the ring.
                        for (int i = 0; i < 18; i++) // bright core
                            AddSpark(s.p, Sphere() * sp * 0.35f, Color.white, R(0.9f, 1.2f), 2f, 60, 0.8f, false, false, false);
                        break;
                    }
                case Kind.Crossette:
                    {
                        // Crossette: 12 short-lived sparks (0.75 s) with split set; when each
                        // expires, the spark update replaces it with four children.
                        int n = 12;
                        for (int i = 0; i < n; i++)
                        {
                            AddSpark(s.p, Rot(i / (float)n * 6.283f + R(0, 0.2f)) * sp * 0.8f, s.col, 0.75f, 1.2f, 80, 1.3f, false, false, true);
                        }
                        break;
                    }
                default:
                    {
                        bool willow = s.kind == Kind.Willow;
                        bool crackle = s.kind == Kind.Crackle;
                        // Peony and crackle use 100 sparks; willow uses 80 that are slower, longer
                        // lived (2.8 to 3.6 s), heavier in drag and lighter in gravity, so they
                        // hang and droop.
                        int n = willow ? 80 : 100;
                        for (int i = 0; i < n; i++)
                        {
                            AddSpark(s.p, Sphere() * sp * R(0.9f, 1.05f) * (willow ? 0.85f : 1f), s.col,
                                willow ? R(2.8f, 3.6f) : R(1.5f, 2.2f), willow ? 1.9f : 1.35f, willow ? 30 : 70,
                                willow ? 0.9f : 1f, willow, crackle, false);
                        }
                        break;
                    }
            }
        }

        /// <summary>
        /// Projects a uniform point on the unit sphere onto the screen plane, so lengths run 0..1
        /// and cluster toward 1, giving a 3D-looking shell with a dense rim.
        /// </summary>
        private Vector2 Sphere()
        {
            float z = R(-1, 1), th = R(0, 6.283f), r = Mathf.Sqrt(1 - z * z);
            return new Vector2(r * Mathf.Cos(th), r * Mathf.Sin(th));
        }

        /// <summary>
        /// Only sparks from bursts come through here; grav is given in reference units and scaled
        /// by k on storage.
        /// </summary>
        private void AddSpark(Vector2 p, Vector2 v, Color c, float life, float drag, float grav, float size,
            bool willow, bool crackle, bool split)
        {
            // Burst sparks are not added once more than 2600 exist; shell trails and split or
            // willow children are added directly.
            if (sparks.Count > 2600) return;
            sparks.Add(new Spark
            {
                p = p, v = v, col = c, life = 0, max = life, drag = drag, grav = grav * k, size = size,
                willow = willow, crackle = crackle, split = split, phase = R(0, 6.283f),
                hist = new Vector2[TrailLen],
            });
        }

        /// <summary>
        /// Runs launches, shell flight, spark updates and flash decay in that order, emitting glow
        /// quads as it goes.
        /// </summary>
        private void Fireworks(float dt, float t, float amount, bool july)
        {
            launchTimer -= dt;
            if (launchTimer <= 0)
            {
                Launch(july);
                if (R() < 0.25f) Launch(july);
                // Next launch in 0.7 to 1.8 s divided by amount, with amount floored at 0.25;
                // amount 1 gives 0.7 to 1.8 s, amount 0 gives 2.8 to 7.2 s. A quarter of launches
                // fire a second shell.
                launchTimer = R(0.7f, 1.8f) / Mathf.Max(0.25f, amount);
            }

            float gravity = 380 * k;

            for (int i = shells.Count - 1; i >= 0; i--)
            {
                var s = shells[i];
                s.v.y -= gravity * dt;
                s.p += s.v * dt;
                s.trail -= dt;
                // Drops an ember every 0.018 s just behind the shell, placed 0.01 s of travel back
                // so it trails the spindle.
                if (s.trail <= 0)
                {
                    s.trail = 0.018f;
                    sparks.Add(new Spark
                    {
                        p = s.p - s.v * 0.01f,
                        v = new Vector2(R(-12, 12), R(-30, -5)) * k,
                        col = new Color(1f, 0.7f, 0.35f), max = R(0.35f, 0.6f), drag = 2f, grav = 40f * k,
                        size = 0.45f, ember = true,
                    });
                }
                var d = Dir(s.v);
                Quad(glowQuads, s.p, 30 * k, 5 * k, d, new Color(1f, 0.85f, 0.6f, 0.95f), FxArt.Streak); // spindle
                Quad(glowQuads, s.p, 22 * k, 22 * k, Vector2.right, new Color(1f, 0.7f, 0.4f, 0.35f), FxArt.Glow);

                // Bursts near the apex, once upward speed falls to 25 reference px/s; iterating
                // backwards keeps RemoveAt from skipping a shell.
                if (s.v.y <= 25 * k)
                {
                    Burst(s);
                    shells.RemoveAt(i);
                }
                else shells[i] = s;
            }

            // Children and willow embers collect here and join after the loop, so they neither
            // shift indices during it nor update before their first frame.
            var born = new List<Spark>();
            for (int i = sparks.Count - 1; i >= 0; i--)
            {
                var s = sparks[i];
                s.life += dt;
                // Expired sparks are removed; split sparks first spawn four children at 45°, 135°,
                // 225° and 315° plus jitter, carrying 30% of the parent velocity.
                if (s.life >= s.max)
                {
                    if (s.split)
                    {
                        for (int child = 0; child < 4; child++)
                        {
                            born.Add(new Spark
                            {
                                p = s.p, v = Rot(child * 1.5708f + 0.785f + R(-0.1f, 0.1f)) * 220f * k + s.v * 0.3f,
                                col = s.col, max = R(0.8f, 1.1f), drag = 1.6f, grav = 70f * k, size = 0.9f,
                                hist = new Vector2[TrailLen],
                            });
                        }
                    }
                    sparks.RemoveAt(i);
                    continue;
                }
                // Exponential drag is frame-rate independent: with drag 1.3, after 1 s velocity
                // keeps exp(-1.3), about 27%.
                s.v *= Mathf.Exp(-s.drag * dt);
                s.v.y -= s.grav * dt;
                s.p += s.v * dt;
                if (s.willow)
                {
                    s.trail -= dt;
                    if (s.trail <= 0)
                    {
                        s.trail = 0.05f;
                        born.Add(new Spark
                        {
                            p = s.p, v = new Vector2(R(-6, 6), R(-20, -8)) * k, col = new Color(1f, 0.62f, 0.25f),
                            max = R(0.7f, 1.1f), drag = 1f, grav = 25f * k, size = 0.4f, ember = true,
                        });
                    }
                }
                if (s.hist != null)
                {
                    s.ht -= dt;
                    if (s.ht <= 0)
                    {
                        s.ht = 0.028f;
                        // Shifts history one slot older and writes the current position at index
                        // 0, dropping the oldest sample.
                        for (int j = s.hist.Length - 1; j > 0; j--) s.hist[j] = s.hist[j - 1];
                        s.hist[0] = s.p;
                        if (s.hn < s.hist.Length) s.hn++;
                    }
                }

                sparks[i] = s;
                float u = s.life / s.max;
                // Full opacity until 55% of life, then a smooth fade to 0 at the end.
                float fade = 1f - Mathf.SmoothStep(0.55f, 1f, u);
                // Crackle sparks flicker in their last 45%, dropping to 12% alpha whenever the
                // fast sine is at or below 0.2.
                if (s.crackle && u > 0.55f) fade *= Mathf.Sin(s.life * 55 + s.phase) > 0.2f ? 1f : 0.12f;
                // Sparks start white and reach their colour over the first 0.16 s, then from 60%
                // life tint toward orange-red by scaling green and blue down.
                var col = Color.Lerp(Color.white, s.col, Mathf.Clamp01(s.life / 0.16f));
                if (u > 0.6f) col = Color.Lerp(col, s.col * new Color(1, 0.6f, 0.4f), (u - 0.6f) / 0.4f);
                col.a = fade;
                // Ember sparks draw as a single small dot with no trail or halo.
                if (s.ember)
                {
                    float sz = 3.2f * k * s.size;
                    Quad(glowQuads, s.p, sz * 2, sz * 2, Vector2.right, col * new Color(1, 1, 1, 0.8f), FxArt.Dot);
                    continue;
                }
                // Trail: overlapping quads between the history points, tapering behind the bead.
                float w = 5.5f * k * s.size;
                var tail = s.p;
                for (int j = 0; j < s.hn; j++)
                {
                    var prev = s.hist[j];
                    var seg = tail - prev;
                    float len = seg.magnitude;
                    // Trail taper: frac is 0.9 for the newest segment and 0.1 for the oldest with
                    // TrailLen 9; alpha scales by frac squared, 0.81 down to 0.01.
                    float frac = 1f - (j + 1f) / (s.hist.Length + 1f);
                    var ct = col;
                    ct.a *= frac * frac * (s.willow ? 0.9f : 0.75f);
                    // Segments under half a pixel are skipped, which also avoids dividing by a
                    // zero length; adding w·frac to the length makes neighbours overlap.
                    if (len > 0.5f) Quad(glowQuads, (tail + prev) * 0.5f, len + w * frac, w * (0.35f + 0.65f * frac), seg / len, ct, FxArt.Dot);
                    tail = prev;
                }
                Quad(glowQuads, s.p, w * 1.5f, w * 1.5f, Vector2.right, col, FxArt.Dot);
                var hot = col; hot.a *= 0.28f;
                Quad(glowQuads, s.p, 30 * k * s.size, 30 * k * s.size, Vector2.right, hot, FxArt.Glow);
            }
            // New sparks appear in the list only from the next frame's update.
            sparks.AddRange(born);

            // Flashes
            for (int i = flashes.Count - 1; i >= 0; i--)
            {
                var fl = flashes[i];
                fl.z += dt;
                flashes[i] = fl;
                // Core flash fades fast: with power 0.8, alpha is about 0.33 at 0.1 s.
                float a = fl.w * Mathf.Exp(-fl.z * 9f);
                // Flashes live 2.2 s; both parallel lists drop index i together.
                if (fl.z > 2.2f) { flashes.RemoveAt(i); flashCols.RemoveAt(i); continue; }
                var c = Color.Lerp(Color.white, flashCols[i], 0.5f); c.a = a * 0.6f;
                Quad(glowQuads, new Vector2(fl.x, fl.y), 340 * k, 340 * k, Vector2.right, c, FxArt.Glow);
                // The 900-pixel halo decays slower, exp(-1.6·age), lingering after the bright core
                // is gone.
                var big = c; big.a = fl.w * 0.16f * Mathf.Exp(-fl.z * 1.6f);
                Quad(glowQuads, new Vector2(fl.x, fl.y), 900 * k, 900 * k, Vector2.right, big, FxArt.Glow);
                c.a = a;
                Quad(glowQuads, new Vector2(fl.x, fl.y), 60 * k, 60 * k, Vector2.right, c, FxArt.Star); // core
            }
        }

        // Embers

        private Ember NewEmber(bool anywhere)
        {
            // With anywhere set, embers start over the lower 90% with random age so the first
            // fades are staggered; otherwise they spawn just below the bottom edge at age 0.
            return new Ember
            {
                p = new Vector2(R() * W, anywhere ? R() * H * 0.9f : R(-30f, -5f) * k),
                v = new Vector2(R(-10, 10), R(35f, 95f)) * k,
                life = anywhere ? R(0, 4f) : 0,
                max = R(5f, 9f),
                size = R(0.7f, 1.4f),
                seed = R(0f, 100f),
            };
        }

        private void Embers(float dt, float t, float amount)
        {
            // At amount 1 this targets 190 embers; extra embers are removed only as they expire,
            // so the count falls gradually.
            int n = Mathf.RoundToInt(190 * amount);
            // Embers reseed only on their first step after Reset or a resize, even when another
            // season has already stepped.
            if (!init || embers.Count == 0)
            {
                embers.Clear();
                for (int i = 0; i < n; i++) embers.Add(NewEmber(true));
            }
            while (embers.Count < n) embers.Add(NewEmber(false));

            // Hearth light at the bottom edge
            float hearth = 0.8f + 0.2f * Mathf.PerlinNoise(t * 0.4f, 3.1f);
            // A wide glow centred below the bottom edge so only its upper part shows, flickering
            // between 80% and 100% brightness.
            Quad(glowQuads, new Vector2(W * 0.5f, -H * 0.12f), W * 1.5f, H * 0.55f, Vector2.right,
                new Color(1f, 0.32f, 0.06f, 0.2f * hearth), FxArt.Glow);

            for (int i = embers.Count - 1; i >= 0; i--)
            {
                var e = embers[i];
                e.life += dt;
                // An ember ends when its life runs out or it rises 20 reference px above the top.
                if (e.life >= e.max || e.p.y > H + 20 * k)
                {
                    // Drop spent embers while over the target count, otherwise respawn in place.
                    if (embers.Count > n) embers.RemoveAt(i);
                    else embers[i] = NewEmber(false);
                    continue;
                }
                // Curl-ish swirl from two decorrelated noises
                float nx = Mathf.PerlinNoise(e.p.x * 0.004f / k + e.seed, t * 0.25f) - 0.5f;
                float ny = Mathf.PerlinNoise(e.seed, e.p.y * 0.004f / k + t * 0.2f) - 0.5f;
                e.v.x += nx * 220f * k * dt;
                e.v.y += ny * 70f * k * dt;
                // Sideways speed decays at rate 0.8 per second while vertical speed eases toward a
                // 65 px/s rise, so noise pushes are temporary.
                e.v.x *= Mathf.Exp(-0.8f * dt);
                e.v.y = Mathf.Lerp(e.v.y, 65f * k, 0.3f * dt);
                e.p += e.v * dt;
                embers[i] = e;

                float u = e.life / e.max;
                // Colour runs pale yellow to orange over the first 35% of life, then orange to
                // dark red.
                var col = u < 0.35f
                    ? Color.Lerp(new Color(1, 0.93f, 0.62f), new Color(1, 0.55f, 0.12f), u / 0.35f)
                    : Color.Lerp(new Color(1, 0.55f, 0.12f), new Color(0.75f, 0.12f, 0.03f), (u - 0.35f) / 0.65f);
                float pulse = 0.65f + 0.35f * Mathf.PerlinNoise(t * 7f, e.seed);
                // Alpha fades in over 0.5 s, fades out from 60% of life, and is scaled by a noise
                // pulse between 0.65 and 1.
                col.a = Mathf.Clamp01(e.life / 0.5f) * (1f - Mathf.SmoothStep(0.6f, 1f, u)) * pulse;

                var d = Dir(e.v);
                float speed = e.v.magnitude;
                // Streak length grows with speed in reference units: at k 1, size 1 and 65 px/s it
                // is 5 + 3.25 = 8.25 px.
                float len = (5f + speed * 0.05f / k) * k * e.size;
                Quad(glowQuads, e.p, len, 6 * k * e.size, d, col, FxArt.Streak);
                var glow = col; glow.a *= 0.5f;
                Quad(glowQuads, e.p, 30 * k * e.size, 26 * k * e.size, Vector2.right, glow, FxArt.Glow);
            }
        }
    }
}
