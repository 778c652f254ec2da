using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace HoldfastExtras
{
    /// <summary>One batched UI graphic: many sprites from the shared atlas, each turned any direction.</summary>
    public class FxGraphic : MaskableGraphic
    {
        /// <summary>
        /// The UVs come from FxArt.Cell, which assumes the four-by-four layout of FxArt.Shared.
        /// </summary>
        public Texture2D atlas;
        public List<FxQuad> quads;
        public float fade = 1f;

        /// <summary>
        /// With no atlas, the quads draw in flat vertex colour on Graphic's white texture.
        /// </summary>
        public override Texture mainTexture => atlas != null ? atlas : s_WhiteTexture;

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            if (quads == null) return;
            // Each quad takes four vertices, so 16000 quads make 64000 vertices, within the 65535
            // a 16-bit mesh index can reach.
            int n = Math.Min(quads.Count, 16000);
            for (int i = 0; i < n; i++)
            {
                FxQuad q = quads[i];
                Color c = q.color;
                c.a *= fade;
                // Below 0.003 the alpha is less than one step out of 255, so the quad is dropped
                // rather than drawn invisibly.
                if (c.a <= 0.003f) continue;
                // dir should be unit length, or the quad stretches with it. ay is dir turned a
                // quarter turn anticlockwise: for dir (1,0) and size (8,2), ax is (4,0) and ay is
                // (0,1).
                Vector2 ax = q.dir * (q.size.x * 0.5f);          // along travel
                Vector2 ay = new Vector2(-q.dir.y, q.dir.x) * (q.size.y * 0.5f);
                Rect u = FxArt.Cell(q.sprite);
                // This is read before the four AddVert calls, so the triangle indices point at
                // this quad's own corners.
                int v0 = vh.currentVertCount;
                Color32 col = c;
                // The cell's u axis runs from -ax to +ax, so the right side of each sprite, such
                // as a comet's head, leads in dir.
                vh.AddVert(q.pos - ax - ay, col, new Vector2(u.xMin, u.yMin));
                vh.AddVert(q.pos - ax + ay, col, new Vector2(u.xMin, u.yMax));
                vh.AddVert(q.pos + ax + ay, col, new Vector2(u.xMax, u.yMax));
                vh.AddVert(q.pos + ax - ay, col, new Vector2(u.xMax, u.yMin));
                vh.AddTriangle(v0, v0 + 1, v0 + 2);
                vh.AddTriangle(v0 + 2, v0 + 3, v0);
            }
        }
    }

    /// <summary>
    /// The particle art, thought up in code: one 512px texture, every effect its own cell, each
    /// drawn with supersampling so it reads the same at any size.
    /// </summary>
    public static class FxArt
    {
        /// <summary>
        /// Cell i sits in column i % 4 and row i / 4, so Coin (9) is in column 1, row 2. Sixteen
        /// cells fit and ten are used.
        /// </summary>
        public const int Glow = 0, Dot = 1, Flake = 2, Streak = 3, FlakeB = 4, Star = 5, Feather = 6;
        public const int Leaf = 7, Smoke = 8, Coin = 9;

        static Texture2D cached;

        /// <summary>The texture, built the first time it is asked for, kept for the whole session.</summary>
        public static Texture2D Shared
        { get { if (cached == null) cached = Build(); return cached; } }

        const int Cells = 4, CellPx = 128;

        /// <summary>One cell's rectangle inside the atlas.</summary>
        public static Rect Cell(int i)
        {
            // Half a texel (0.5 / 512, about 0.001 in UV) is shaved off every side, so filtering
            // at a cell's border does not read the neighbouring cell. Cell(5) starts at 0.25 +
            // 0.001 on both axes.
            float s = 1f / Cells;
            int cx = i % Cells, cy = i / Cells;
            float inset = 0.5f / (Cells * CellPx);
            return new Rect(cx * s + inset, cy * s + inset, s - inset * 2f, s - inset * 2f);
        }

        /// <summary>A material for the batched graphic: additive if the game exposes one.</summary>
        public static Material AdditiveMaterial()
        {
            // The names are tried in order and the first shader found wins. Null comes back when
            // none exists.
            string[] ids = { "Legacy Shaders/Particles/Additive", "Particles/Additive",
                             "Mobile/Particles/Additive", "Legacy Shaders/Particles/Additive (Soft)" };
            foreach (string id in ids)
            {
                Shader sh = Shader.Find(id);
                if (sh == null) continue;
                Material m = new Material(sh);
                // The material survives scene loads and is never saved, so the caller owns it.
                m.hideFlags = HideFlags.HideAndDontSave;
                // The legacy particle shaders double the tint, so mid grey at half alpha leaves
                // the vertex colour unchanged.
                if (m.HasProperty("_TintColor")) m.SetColor("_TintColor", new Color(0.5f, 0.5f, 0.5f, 0.5f));
                return m;
            }
            return null;
        }

        /// <summary>
        /// Every cell, in order, one per effect: a soft round light, a dot, two snowflakes, a comet,
        /// a sparkle, a feather, a drifting leaf, a smoke wisp and a coin.
        /// </summary>
        public static Texture2D Build()
        {
            int N = Cells * CellPx;
            Color32[] px = new Color32[N * N];
            Paint(px, N, Glow, (x, y) =>
            {
                float r = Mathf.Sqrt(x * x + y * y);
                // The two falloffs sum to 1 at r = 0, and only about 0.09 remains at r = 0.5.
                return Mathf.Exp(-r * r * 9f) * 0.85f + Mathf.Exp(-r * r * 40f) * 0.15f;
            });
            Paint(px, N, Dot, (x, y) =>
            {
                float r = Mathf.Sqrt(x * x + y * y);
                return 1f - Smooth(0.55f, 0.95f, r);
            });
            Paint(px, N, Flake, (x, y) => FlakeShape(x, y, 0));
            Paint(px, N, FlakeB, (x, y) => FlakeShape(x, y, 1));
            Paint(px, N, Streak, (x, y) =>
            {
                // a comet: a wide, bright head behind a tail that thins to nothing
                float along = (x + 1f) * 0.5f;                      // 0 at the tail end, 1 at the head
                float width = Mathf.Lerp(0.08f, 0.42f, along * along);
                float across = 1f - Smooth(width * 0.4f, width, Mathf.Abs(y));
                // The last 14% of the length fades out, so the head ends softly inside the cell.
                float fade = Mathf.Pow(along, 1.6f) * (1f - Smooth(0.86f, 1f, along));
                float head = Mathf.Exp(-((x - 0.72f) * (x - 0.72f) * 30f + y * y * 60f));
                return Mathf.Clamp01(across * fade + head * 0.9f);
            });
            Paint(px, N, Feather, (x, y) =>
            {
                // a quill, from the tip down to a tapering vane
                float along = (x + 0.95f) / 1.9f;
                if (along < 0f || along > 1f) return 0f;
                float line = y - 0.14f * along * along;             // the vane curves a little
                // The vane is widest (0.46) near the middle and is zero at along 0 and from about
                // 0.95 on. That is why the division below floors half at 0.01.
                float half = 0.46f * Mathf.Pow(Mathf.Sin(Mathf.PI * Mathf.Clamp01(along * 1.05f)), 0.7f);
                float vane = 1f - Smooth(half * 0.75f, half, Mathf.Abs(line));
                float inside = 0.8f + 0.2f * (1f - Mathf.Abs(line) / Mathf.Max(0.01f, half));
                float quill = 1f - Smooth(0.012f, 0.03f, Mathf.Abs(line));
                return Mathf.Clamp01(Mathf.Max(vane * inside * (along > 0.06f ? 1f : 0f),
                                               quill * (along < 0.98f ? 1f : 0f)));
            });
            Paint(px, N, Leaf, (x, y) =>
            {
                // a pointed oval with a midrib: what falls from a turning tree
                float along = (x + 0.9f) / 1.8f;
                if (along < 0f || along > 1f) return 0f;
                float half = 0.36f * Mathf.Pow(Mathf.Sin(Mathf.PI * along), 0.85f);
                float body = 1f - Smooth(half * 0.85f, half, Mathf.Abs(y));
                float vein = Mathf.Abs(y) < 0.025f ? 0.75f : 1f;
                return body * vein;
            });
            Paint(px, N, Coin, (x, y) =>
            {
                // a rim with its own thickness and a thin ring pressed into the face
                float r = Mathf.Sqrt(x * x + y * y);
                float disc = 1f - Smooth(0.86f, 0.93f, r);
                // The face is held at 0.86 and the band from r 0.72 to 0.86 at full, so the rim
                // stands out. The pressed ring at r 0.5 drops to 0.86 × 0.8 ≈ 0.69.
                float rim = (r > 0.72f && r < 0.86f) ? 1f : 0.86f;
                float notch = Mathf.Abs(r - 0.5f) < 0.03f ? 0.8f : 1f;
                return disc * rim * notch;
            });
            Paint(px, N, Smoke, (x, y) =>
            {
                // an irregular wisp that fades towards its edge, with a wind-broken look
                float r = Mathf.Sqrt(x * x + y * y);
                // The weights add up to 1, so a stays within -1..1 and moves the edge in or out by
                // at most 18%.
                float a = 0.5f * Mathf.Sin(x * 7.1f + 1.3f) * Mathf.Sin(y * 6.3f + 0.7f)
                        + 0.3f * Mathf.Sin(x * 13.7f - y * 11.2f) + 0.2f * Mathf.Sin((x + y) * 19f);
                float edge = r * (1f + 0.18f * a);
                return Mathf.Clamp01((1f - Smooth(0.35f, 0.95f, edge)) * 0.85f);
            });
            Paint(px, N, Star, (x, y) =>
            {
                // a sparkle: a cross, whose arms drop to a point, on a soft core
                float r = Mathf.Sqrt(x * x + y * y);
                float cross = Mathf.Exp(-Mathf.Abs(x) * 26f) * Mathf.Exp(-y * y * 3f)
                            + Mathf.Exp(-Mathf.Abs(y) * 26f) * Mathf.Exp(-x * x * 3f);
                return Mathf.Clamp01(Mathf.Exp(-r * r * 30f) + cross * 0.6f);
            });
            Texture2D tex = new Texture2D(N, N, TextureFormat.RGBA32, true);
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Trilinear;
            tex.anisoLevel = 4;
            // The texture is kept across scene loads. Shared's null check also catches a destroyed
            // texture and rebuilds it.
            tex.hideFlags = HideFlags.HideAndDontSave;
            tex.SetPixels32(px);
            // This builds the mip chain and drops the CPU copy, so the pixels cannot be read or
            // rewritten afterwards.
            tex.Apply(true, true);
            return tex;
        }

        /// <summary>
        /// Smoothstep gives 0 at or below a, 1 at or above b, and 0.5 halfway between. It expects a
        /// below b.
        /// </summary>
        static float Smooth(float a, float b, float x)
        {
            float t = Mathf.Clamp01((x - a) / (b - a));
            return t * t * (3f - 2f * t);
        }

        /// <summary>
        /// A snowflake: a round hub, six arms, and short barbs along each arm.
        /// Written as six copies of one arm shape, reflected every sixty degrees.
        /// Variant 0 has two barbs per arm, 1 has three and a little ring of crossbars near the hub.
        /// </summary>
        static float FlakeShape(float x, float y, int variant)
        {
            float r = Mathf.Sqrt(x * x + y * y);                    // distance from the centre
            if (r > 0.98f) return 0f;                               // nothing beyond the cell
            float ang = Mathf.Atan2(y, x);
            float seg = Mathf.PI / 3f;                              // sixty degrees per arm
            // Every angle is folded into -30..30 degrees around the nearest arm, so one arm is
            // described and repeats six times.
            ang = Mathf.Repeat(ang + seg / 2f, seg) - seg / 2f;     // map onto one arm, mirrored
            float u = r * Mathf.Cos(ang);                           // along the arm from the centre
            float v = Mathf.Abs(r * Mathf.Sin(ang));                // across the arm
            float arm = variant == 0 ? 0.045f : 0.035f;             // arm thickness
            float main = (1f - Smooth(arm * 0.6f, arm, v)) * (1f - Smooth(0.84f, 0.92f, u));
            float barbs = 0f;
            float[] places = variant == 0 ? new[] { 0.38f, 0.62f } : new[] { 0.3f, 0.5f, 0.7f };
            foreach (float place in places)
            {
                // For variant 0 at 0.38, a barb is 0.26 × (1.05 − 0.228), about 0.21 long.
                float tip = (variant == 0 ? 0.26f : 0.2f) * (1.05f - place * 0.6f);   // shorter further out
                // a barb is a copy of the arm turned off it by sixty degrees
                const float c = 0.5f, s = 0.866f;
                float bu = u - place, bv = v;
                // The offset is rotated sixty degrees, so ru runs along the barb and rv across it.
                // Because v is absolute, barbs come in mirrored pairs.
                float ru = bu * c + bv * s, rv = -bu * s + bv * c;
                if (ru > 0f && ru < tip)
                    barbs = Mathf.Max(barbs, 1f - Smooth(arm * 0.5f, arm * 0.85f, Mathf.Abs(rv)));
            }
            float hub = 1f - Smooth(0.08f, 0.13f, r);
            // For variant 1 only, a thin bar crosses each arm at u = 0.2 and stops past r 0.24.
            // Together the six bars make a small hexagon.
            float bar = variant == 1 ? (1f - Smooth(0.012f, 0.03f, Mathf.Abs(r * Mathf.Cos(ang) - 0.2f))) * (r < 0.24f ? 1f : 0f) : 0f;
            return Mathf.Clamp01(Mathf.Max(Mathf.Max(main, barbs), Mathf.Max(hub, bar)));
        }

        /// <summary>Draws one cell by averaging sixteen samples of its function per pixel.</summary>
        static void Paint(Color32[] px, int N, int cell, Func<float, float, float> f)
        {
            int ox = (cell % Cells) * CellPx, oy = (cell / Cells) * CellPx;
            for (int y = 0; y < CellPx; y++)
                for (int x = 0; x < CellPx; x++)
                {
                    float acc = 0f;
                    for (int sy = 0; sy < 4; sy++)
                        for (int sx = 0; sx < 4; sx++)
                        {
                            // Sample centres sit at 1/8, 3/8, 5/8 and 7/8 of a pixel. The 1.04
                            // scale makes the cell span about -1.04..1.04, so shapes reaching 1
                            // end just inside it: the first sample of pixel 0 lands at -1.038.
                            float fx = ((x + (sx + 0.5f) / 4f) / CellPx) * 2f - 1f;
                            float fy = ((y + (sy + 0.5f) / 4f) / CellPx) * 2f - 1f;
                            acc += Mathf.Clamp01(f(fx * 1.04f, fy * 1.04f));
                        }
                    byte a = (byte)Mathf.RoundToInt(acc / 16f * 255f);
                    // The colour is white and the shape lives in alpha alone, so the vertex colour
                    // tints it.
                    px[(oy + y) * N + ox + x] = new Color32(255, 255, 255, a);
                }
        }
    }
}
