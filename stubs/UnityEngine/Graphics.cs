// Stand-in for Unity's textures, shaders, materials, cameras, physics and screen capture. There is
// no renderer: textures keep their pixels, the camera projects points, captures are blank.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Imitates Unity's textures, shaders, materials, camera, box raycasts and screen capture, with
    /// no GPU or renderer behind them.
    /// </summary>
    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear, Trilinear }

    public class Texture : Object
    {
        public virtual int width { get; }
        public virtual int height { get; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; }
        public int anisoLevel { get; set; }
    }

    public class Texture2D : Texture
    {
        static Texture2D white;
        readonly int w, h;
        Color32[] pixels;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        /// <summary>
        /// The format and mipChain arguments are ignored, and the pixels are always kept as
        /// Color32.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            w = width; h = height;
            pixels = new Color32[width * height];
        }

        public override int width => w;
        public override int height => h;

        public static Texture2D whiteTexture
        {
            get
            {
                if (white == null) { white = new Texture2D(4, 4); white.SetPixels32(Enumerable.Repeat(new Color32(255, 255, 255, 255), 16).ToArray()); }
                return white;
            }
        }

        Color32[] Readable => pixels ?? throw new InvalidOperationException("Texture '" + name + "' is not readable.");
        public void SetPixel(int x, int y, Color c) => Readable[y * w + x] = c;
        public void SetPixels32(Color32[] colors) => Array.Copy(colors, Readable, Readable.Length);
        /// <summary>
        /// Unlike Unity, neither Apply uploads anything. The two-argument one only drops the
        /// pixels.
        /// </summary>
        public void Apply() { }
        /// <summary>With makeNoLongerReadable the CPU copy of the pixels is dropped.</summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { if (makeNoLongerReadable) pixels = null; }
    }

    public class Shader : Object
    {
        /// <summary>The shaders that the game's files hold, by name (the game fills this).</summary>
        public static readonly HashSet<string> Available = new HashSet<string>();
        /// <summary>
        /// Only names in Available are found, and each call makes a new Shader.
        /// </summary>
        public static Shader Find(string name) => Available.Contains(name) ? new Shader { name = name } : null;
    }

    public class Material : Object
    {
        readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();
        public Shader shader { get; }
        public Material(Shader shader) { this.shader = shader; name = shader.name; }
        // The legacy particle shaders have a tint colour.
        public bool HasProperty(string property) => property == "_TintColor" && shader.name.Contains("Particles");
        public void SetColor(string property, Color c) => colors[property] = c;
    }

    public class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;

        /// <summary>
        /// Unlike Unity, which takes the enabled camera tagged MainCamera, this ignores tags.
        /// </summary>
        public static Camera main => FindObjectsOfType<Camera>().FirstOrDefault(c => c.enabled);

        /// <summary>Perspective projection onto the screen: pixels from bottom left, z the depth in metres.</summary>
        public Vector3 WorldToScreenPoint(Vector3 p)
        {
            Vector3 f = transform.forward.normalized;
            Vector3 right = Vector3.Cross(Vector3.up, f).normalized, up = Vector3.Cross(f, right);
            Vector3 d = p - transform.position;
            float z = Vector3.Dot(d, f);
            float scale = Screen.height / 2f / Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad) / z;
            return new Vector3(Screen.width / 2f + Vector3.Dot(d, right) * scale, Screen.height / 2f + Vector3.Dot(d, up) * scale, z);
        }
    }

    public class Collider : Component
    {
        public bool isTrigger { get; set; }
    }

    /// <summary>An axis-aligned box around its transform's position.</summary>
    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = new Vector3(1f, 1f, 1f);

        /// <summary>Slab test: the distance along the ray to where it enters the box, or null.</summary>
        internal float? Hit(Vector3 o, Vector3 d, float max)
        {
            Vector3 c = transform.position + center;
            float[] oo = { o.x, o.y, o.z }, dd = { d.x, d.y, d.z }, lo = { c.x - size.x / 2f, c.y - size.y / 2f, c.z - size.z / 2f }, hi = { c.x + size.x / 2f, c.y + size.y / 2f, c.z + size.z / 2f };
            float near = 0f, far = max;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(dd[i]) < 1e-7f) { if (oo[i] < lo[i] || oo[i] > hi[i]) return null; continue; }
                float t1 = (lo[i] - oo[i]) / dd[i], t2 = (hi[i] - oo[i]) / dd[i];
                near = Math.Max(near, Math.Min(t1, t2)); far = Math.Min(far, Math.Max(t1, t2));
                if (near > far) return null;
            }
            return near;
        }
    }

    public struct RaycastHit
    {
        public Collider collider { get; internal set; }
        public float distance { get; internal set; }
    }

    public static class Physics
    {
        /// <summary>
        /// Only box colliders are tested, and the direction is not normalized. Distances therefore
        /// count in lengths of direction, not in world units as in Unity.
        /// </summary>
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance)
            => Object.FindObjectsOfType<BoxCollider>()
                .Select(b => new { b, t = b.Hit(origin, direction, maxDistance) })
                .Where(h => h.t != null).Select(h => new RaycastHit { collider = h.b, distance = h.t.Value }).ToArray();
    }

    public static class ScreenCapture
    {
        /// <summary>There is no renderer, so the picture is blank: a black PNG of the screen size times superSize.</summary>
        public static void CaptureScreenshot(string filename, int superSize)
        {
            int w = Screen.width * superSize, h = Screen.height * superSize;
            var rgb = new byte[w * h * 3];
            using (var f = File.Create(filename))
                new StbImageWriteSharp.ImageWriter().WritePng(rgb, w, h, StbImageWriteSharp.ColorComponents.RedGreenBlue, f);
            Console.WriteLine("[screenshot] " + filename + " (" + w + "x" + h + ", blank: no renderer here)");
        }
    }
}
