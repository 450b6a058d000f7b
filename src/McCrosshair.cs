/*
 * Draws a crosshair whose cells are painted the colour complement of the screen texel behind each
 * one. A Harmony postfix on HUDManager.Start builds an overlay canvas holding a CrossGraphic. Each
 * LateUpdate hides the graphic while the player is dead, at the terminal, typing or in a menu,
 * sizes the cells from the screen height, and polls a pending GPU readback of a square around the
 * centre of the HUD's player screen texture. When that readback finishes, Apply recolours the
 * cells, and only then is the next request issued, so one request is in flight at a time.
 */
using GameNetcodeStuff;
using HarmonyLib;
using System.Collections.Generic;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;

namespace MineCompany;

/// <summary>
/// A Minecraft-style crosshair at the centre of the screen, each cell
/// coloured as the complement of the pixel behind it so it still reads
/// against any background. The player's screen texture is read back from
/// the GPU asynchronously and applied a frame later.
/// </summary>
internal class McCrosshair : MonoBehaviour
{
    /// The cells of the cross: nine across and eight more up and down.
    private static readonly Vector2Int[] Cells = BuildCells();

    /// <summary>
    /// Builds 9 horizontal cells (x from -4 to 4) and then 8 vertical ones (y from -4 to 4,
    /// skipping 0), 17 in all. The centre cell (0,0) lands at index 4, which Apply relies on.
    /// </summary>
    private static Vector2Int[] BuildCells()
    {
        var cells = new List<Vector2Int>();
        for (int x = -4; x <= 4; x++) cells.Add(new Vector2Int(x, 0));
        for (int y = -4; y <= 4; y++) if (y != 0) cells.Add(new Vector2Int(0, y));
        return cells.ToArray();
    }

    /// <summary>
    /// The raw, uncomplemented colour under the centre cell, updated after each completed readback.
    /// </summary>
    internal static Color32 LastCentre;

    private CrossGraphic _graphic;
    private RawImage _screen;
    private bool _pending;
    private AsyncGPUReadbackRequest _request;
    private int _cx, _cy;          // screen centre, texels
    private int _x0, _y0, _w, _h;  // region of the readback
    private float _cellTexels;

    /// A graphic with its own quad for each cell, so that every cell
    /// can have its own colour.
    private class CrossGraphic : Graphic
    {
        /// <summary>
        /// Holds one entry per cell, in the same order as Cells. It starts as all-zero Color32
        /// values, so alpha is 0 and the cross stays transparent until the first Apply.
        /// </summary>
        internal readonly Color32[] Colors = new Color32[Cells.Length];
        private float _cell = 2;

        /// <summary>
        /// The mesh is rebuilt only when the size actually changes.
        /// </summary>
        internal void SetCellSize(float px)
        {
            if (Mathf.Approximately(px, _cell)) return;
            _cell = px;
            SetVerticesDirty();
        }

        /// <summary>
        /// Each cell becomes a cs-sized quad made of 4 vertices and 2 triangles, shifted by half a
        /// cell so cell (0,0) is centred on the pivot. For example, with cs = 4, cell (2,0) spans x
        /// from 6 to 10.
        /// </summary>
        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            float cs = _cell;
            for (int i = 0; i < Cells.Length; i++)
            {
                float x = (Cells[i].x - 0.5f) * cs;
                float y = (Cells[i].y - 0.5f) * cs;
                int v = vh.currentVertCount;
                var c = Colors[i];
                vh.AddVert(new Vector3(x, y), c, Vector2.zero);
                vh.AddVert(new Vector3(x, y + cs), c, Vector2.zero);
                vh.AddVert(new Vector3(x + cs, y + cs), c, Vector2.zero);
                vh.AddVert(new Vector3(x + cs, y), c, Vector2.zero);
                vh.AddTriangle(v, v + 1, v + 2);
                vh.AddTriangle(v, v + 2, v + 3);
            }
        }
    }

    [HarmonyPatch(typeof(HUDManager), "Start")]
    private static class AddToHud
    {
        private static void Postfix(HUDManager __instance) => Create(__instance);
    }

    internal static void Create(HUDManager hud)
    {
        // No crosshair is made when it is disabled in config, when the HUD has no screen texture,
        // or when the platform can't read the GPU back asynchronously.
        if (!McConfig.Crosshair.Value || hud.playerScreenTexture == null
            || !SystemInfo.supportsAsyncGPUReadback)
            return;

        var go = new GameObject("McCrosshair");
        var canvas = go.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        canvas.sortingOrder = 50;

        var c = go.AddComponent<McCrosshair>();
        c._screen = hud.playerScreenTexture;
        var graphicGo = new GameObject("Cross", typeof(RectTransform));
        graphicGo.transform.SetParent(go.transform, false);
        c._graphic = graphicGo.AddComponent<CrossGraphic>();
        // The cross never catches UI clicks or raycasts.
        c._graphic.raycastTarget = false;
        var gr = (RectTransform)graphicGo.transform;
        gr.pivot = gr.anchorMin = gr.anchorMax = new Vector2(0.5f, 0.5f);
        gr.anchoredPosition = Vector2.zero;
    }

    private void LateUpdate()
    {
        var player = GameNetworkManager.Instance?.localPlayerController;
        bool shown = player != null && !player.isPlayerDead
                     && !player.inTerminalMenu && !player.isTypingChat
                     && (player.quickMenuManager == null || !player.quickMenuManager.isMenuOpen);
        // Culling hides the cross but keeps this component running, so it reappears as soon as
        // shown is true again.
        _graphic.canvasRenderer.cull = !shown;
        if (!shown) return;

        // The cell size scales with screen height. For example, a scale of 2 on a 1080-pixel
        // screen gives 1080 × 2 / 270 = 8 pixels.
        float frac = McConfig.CrosshairScale.Value / 270f;
        _graphic.SetCellSize(Mathf.Max(1f, Mathf.Round(Screen.height * frac)));

        // A finished readback is applied before the region fields below are recomputed, because
        // Apply must index the data with the region that request used. A readback with an error is
        // dropped, and a fresh request follows.
        if (_pending)
        {
            _request.Update();
            if (!_request.done) return;
            _pending = false;
            if (!_request.hasError) Apply(_request.GetData<Color32>(0));
        }

        var rt = _screen.texture as RenderTexture;
        if (rt == null) return;

        // Cells are measured in render-texture texels, which can differ from screen pixels. For
        // example, height 540 at scale 2 gives 4 texels, radius = ceil(18) + 1 = 19, and a 38×38
        // region clamped to the texture edges.
        _cellTexels = Mathf.Max(1f, rt.height * frac);
        int radius = Mathf.CeilToInt(4.5f * _cellTexels) + 1;
        _cx = rt.width / 2;
        _cy = rt.height / 2;
        _x0 = Mathf.Max(0, _cx - radius);
        _y0 = Mathf.Max(0, _cy - radius);
        _w = Mathf.Min(rt.width - _x0, 2 * radius);
        _h = Mathf.Min(rt.height - _y0, 2 * radius);

        _request = AsyncGPUReadback.Request(rt, 0, _x0, _w, _y0, _h, 0, 1,
            TextureFormat.RGBA32);
        _pending = true;
    }

    private void Apply(NativeArray<Color32> data)
    {
        for (int i = 0; i < Cells.Length; i++)
        {
            // Samples the texel under each cell's offset from centre, relative to the region
            // origin and clamped inside it. For example, cx 480, x0 461 and cell x 4 at 4 texels
            // give 496 − 461 = 35.
            int px = Mathf.Clamp(Mathf.FloorToInt(_cx + Cells[i].x * _cellTexels) - _x0, 0, _w - 1);
            int py = Mathf.Clamp(Mathf.FloorToInt(_cy + Cells[i].y * _cellTexels) - _y0, 0, _h - 1);
            var p = data[py * _w + px];
            if (i == 4) LastCentre = p;
            // Each channel is inverted (255 minus the value) and alpha is forced to fully opaque.
            _graphic.Colors[i] = new Color32(
                (byte)(255 - p.r), (byte)(255 - p.g), (byte)(255 - p.b), 255);
        }
        _graphic.SetVerticesDirty();
    }
}
