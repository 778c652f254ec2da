using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace HoldfastExtras
{
    /// <summary>
    /// Plain value record for one map overlay marker, copied on assignment.
    /// </summary>
    public struct FxQuad
    {
        public Vector2 pos, size, dir;
        public Color color;
        public int sprite;
    }
}
