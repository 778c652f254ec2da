// Stand-in for Unity's UI: canvases, graphics that build their mesh through OnPopulateMesh when
// marked dirty, RawImage, input fields and the event system. Nothing is drawn; each graphic keeps
// the quads its last rebuild made, so the host can list them.
using System.Collections.Generic;
using System.Linq;
using UnityEngine.UI;

namespace UnityEngine
{
    /// <summary>
    /// Imitates Unity's UI: meshes are built on rebuild but never drawn.
    /// </summary>
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
        public bool pixelPerfect { get; set; }
        public bool isRootCanvas
        {
            get { for (var t = transform.parent; t != null; t = t.parent) if (t.GetComponent<Canvas>() != null) return false; return true; }
        }
        /// <summary>The active graphics under this canvas.</summary>
        public IEnumerable<Graphic> Graphics => InChildren<Graphic>().Where(g => g.gameObject.activeInHierarchy);
    }
}

namespace UnityEngine.UI
{
    public class VertexHelper
    {
        internal readonly List<Vector3> positions = new List<Vector3>();
        internal readonly List<int> indices = new List<int>();
        public int currentVertCount => positions.Count;
        public void Clear() { positions.Clear(); indices.Clear(); }
        /// <summary>
        /// Colour and uv are dropped here, unlike Unity; only positions are kept.
        /// </summary>
        public void AddVert(Vector3 position, Color32 color, Vector4 uv0) => positions.Add(position);
        public void AddTriangle(int a, int b, int c) => indices.AddRange(new[] { a, b, c });
    }

    public abstract class Graphic : Behaviour
    {
        protected static Texture2D s_WhiteTexture => Texture2D.whiteTexture;
        readonly VertexHelper mesh = new VertexHelper();
        bool dirty = true;
        public RectTransform rectTransform => (RectTransform)transform;
        public Material material { get; set; }
        public bool raycastTarget { get; set; } = true;
        /// <summary>
        /// Unlike Unity, setting color here does not mark the vertices dirty.
        /// </summary>
        public Color color { get; set; } = Color.white;
        public virtual Texture mainTexture => s_WhiteTexture;
        /// <summary>Quads (two triangles each) in the last mesh built.</summary>
        public int QuadCount => mesh.indices.Count / 6;

        public void SetVerticesDirty() => dirty = true;

        internal void Rebuild()
        {
            if (!dirty || !enabled) return;
            dirty = false;
            OnPopulateMesh(mesh);
        }

        /// <summary>The default mesh: one quad over the whole screen, as these stretched graphics are.</summary>
        protected virtual void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            Color32 c = color;
            vh.AddVert(new Vector3(0f, 0f, 0f), c, Vector2.zero);
            vh.AddVert(new Vector3(0f, Screen.height, 0f), c, new Vector2(0f, 1f));
            vh.AddVert(new Vector3(Screen.width, Screen.height, 0f), c, Vector2.one);
            vh.AddVert(new Vector3(Screen.width, 0f, 0f), c, new Vector2(1f, 0f));
            vh.AddTriangle(0, 1, 2);
            vh.AddTriangle(2, 3, 0);
        }
    }

    public abstract class MaskableGraphic : Graphic { }

    public class RawImage : MaskableGraphic
    {
        Texture tex;
        Rect uv = new Rect(0f, 0f, 1f, 1f);
        public Texture texture { get => tex; set { tex = value; SetVerticesDirty(); } }
        /// <summary>
        /// Unlike Unity, the uvRect only marks the mesh dirty and changes no texture coordinates.
        /// </summary>
        public Rect uvRect { get => uv; set { uv = value; SetVerticesDirty(); } }
        public override Texture mainTexture => tex != null ? tex : s_WhiteTexture;
    }

    public class InputField : Behaviour { }
}

namespace UnityEngine.EventSystems
{
    public class EventSystem : Behaviour
    {
        public static EventSystem current => FindObjectsOfType<EventSystem>().FirstOrDefault(e => e.enabled);
        public GameObject currentSelectedGameObject { get; set; }
    }
}

namespace TMPro
{
    public class TMP_InputField : UnityEngine.Behaviour { }
}
