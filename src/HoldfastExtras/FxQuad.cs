using UnityEngine;

namespace HoldfastExtras
{
    /// <summary>
    /// One sprite that FxGraphic draws: its centre, size, direction, colour and atlas cell (an
    /// FxArt constant). A plain value, copied on assignment.
    /// </summary>
    public struct FxQuad
    {
        public Vector2 pos, size, dir;
        public Color color;
        public int sprite;
    }
}
