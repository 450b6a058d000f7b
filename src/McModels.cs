using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace MineCompany;

/// <summary>
/// Minecraft's item look: a texture's opaque pixels extruded one pixel deep, the arrow entity's
/// crossed planes, and the cut-out materials that show them. Everything is cached per key;
/// a missing texture gives null (McAssets has logged it once).
/// </summary>
internal static class McModels
{
    /// <summary>Units per texture pixel: a 16 px item is 0.64 units across.</summary>
    internal const float PixelSize = 0.04f;
    /// <summary>Alpha below which a pixel is a hole, for the mesh and the material alike.</summary>
    internal const float Cutoff = 0.1f;

    /// <summary>
    /// Null results are cached too, so a missing texture is looked up only once.
    /// </summary>
    private static readonly Dictionary<string, Mesh> Meshes = new();
    private static readonly Dictionary<string, Material> Materials = new();
    /// <summary>
    /// Keyed by the exact Color value, so colours differing in any channel get separate materials.
    /// </summary>
    private static readonly Dictionary<Color, Material> Solids = new();

    internal static Mesh MeshFor(string texture)
    {
        if (Meshes.TryGetValue(texture, out var cached)) return cached;
        var tex = McAssets.Texture(texture);
        return Meshes[texture] = tex == null ? null : Extrude(tex, "mc_item_" + texture);
    }

    internal static Mesh ArrowMeshFor(string texture)
    {
        // The prefix keeps the arrow mesh apart from the extruded mesh of the same texture in the
        // shared cache.
        var key = "arrow|" + texture;
        if (Meshes.TryGetValue(key, out var cached)) return cached;
        // The arrow mesh comes from fixed coordinates; the texture is only checked to exist.
        return Meshes[key] = McAssets.Texture(texture) == null ? null : Arrow("mc_" + key);
    }

    internal static Material MaterialFor(string texture)
    {
        if (Materials.TryGetValue(texture, out var cached)) return cached;
        var tex = McAssets.Texture(texture);
        if (tex == null) return Materials[texture] = null;
        return MaterialForTexture(tex, texture);
    }

    /// <summary>A cut-out material for a texture made or loaded elsewhere (glow copies, the white particle).</summary>
    internal static Material MaterialForTexture(Texture2D texture, string key)
    {
        // A destroyed Unity material compares equal to null, so it is rebuilt rather than
        // returned. A null cached by MaterialFor is rebuilt here too.
        if (Materials.TryGetValue(key, out var cached) && cached != null) return cached;
        if (texture == null) return null;
        // This changes the texture object itself, for every user of it.
        texture.filterMode = FilterMode.Point; // Minecraft's crisp pixels
        var m = new Material(Shader.Find("HDRP/Lit")) { name = "mc_" + key.Replace('/', '_') };
        m.SetTexture("_BaseColorMap", texture);
        m.SetColor("_BaseColor", Color.white);
        m.SetFloat("_AlphaCutoffEnable", 1f);
        m.SetFloat("_AlphaCutoff", Cutoff);
        // The keyword selects HDRP's alpha-test shader variant. The float properties alone don't
        // switch it on for a material made in code.
        m.EnableKeyword("_ALPHATEST_ON");
        m.SetFloat("_Smoothness", 0f); // matte, like Minecraft's lighting
        return Materials[key] = m;
    }

    /// <summary>A plain coloured material (the fishing line).</summary>
    internal static Material SolidMaterial(Color color)
    {
        if (Solids.TryGetValue(color, out var cached) && cached != null) return cached;
        var m = new Material(Shader.Find("HDRP/Lit")) { name = "mc_solid_" + ColorUtility.ToHtmlStringRGB(color) };
        m.SetColor("_BaseColor", color);
        m.SetFloat("_Smoothness", 0f);
        return Solids[color] = m;
    }

    // Front (-Z) and back (+Z) as one quad per run of opaque pixels in a row; an edge quad on every
    // side of an opaque pixel whose neighbour is a hole. Centred on the texture's middle.
    private static Mesh Extrude(Texture2D tex, string name)
    {
        int w = tex.width, h = tex.height;
        var px = tex.GetPixels();
        // Pixels outside the texture count as holes, so border pixels get edge quads. GetPixels
        // runs row by row from the bottom, matching v = y / h.
        bool Solid(int x, int y) => x >= 0 && y >= 0 && x < w && y < h && px[y * w + x].a >= Cutoff;
        // One pixel deep, centred on z = 0.
        float s = PixelSize, zf = -s / 2f, zb = s / 2f;
        // A 16 px texture spans -0.32 to 0.32.
        float X(float x) => (x - w / 2f) * s;
        float Y(float y) => (y - h / 2f) * s;

        var b = new Builder();
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                if (!Solid(x, y)) continue;
                // A run of opaque pixels becomes one quad per face, e.g. pixels 3..6 of a 16 px
                // row give u from 3/16 to 7/16.
                int end = x;
                while (Solid(end + 1, y)) end++;
                float u0 = (float)x / w, u1 = (end + 1f) / w, v0 = (float)y / h, v1 = (y + 1f) / h;
                float x0 = X(x), x1 = X(end + 1), y0 = Y(y), y1 = Y(y + 1);
                foreach (var (z, n) in new[] { (zf, Vector3.back), (zb, Vector3.forward) })
                    b.Quad(new Vector3(x0, y0, z), new Vector3(x0, y1, z), new Vector3(x1, y1, z), new Vector3(x1, y0, z), n,
                        new Vector2(u0, v0), new Vector2(u0, v1), new Vector2(u1, v1), new Vector2(u1, v0));
                // The loop's x++ then steps past the run.
                x = end;
            }

        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                if (!Solid(x, y)) continue;
                var uv = new Vector2((x + 0.5f) / w, (y + 0.5f) / h); // the pixel's own colour
                float x0 = X(x), x1 = X(x + 1), y0 = Y(y), y1 = Y(y + 1);
                // Faces between two opaque pixels are skipped; only sides facing a hole or the
                // border are built.
                if (!Solid(x - 1, y)) b.Edge(new Vector3(x0, y0, zf), new Vector3(x0, y1, zf), new Vector3(x0, y1, zb), new Vector3(x0, y0, zb), Vector3.left, uv);
                if (!Solid(x + 1, y)) b.Edge(new Vector3(x1, y0, zf), new Vector3(x1, y1, zf), new Vector3(x1, y1, zb), new Vector3(x1, y0, zb), Vector3.right, uv);
                if (!Solid(x, y - 1)) b.Edge(new Vector3(x0, y0, zf), new Vector3(x1, y0, zf), new Vector3(x1, y0, zb), new Vector3(x0, y0, zb), Vector3.down, uv);
                if (!Solid(x, y + 1)) b.Edge(new Vector3(x0, y1, zf), new Vector3(x1, y1, zf), new Vector3(x1, y1, zb), new Vector3(x0, y1, zb), Vector3.up, uv);
            }
        return b.Mesh(name);
    }

    // Minecraft's arrow entity on its 32x32 layout: two crossed planes (the side art, rows 0-4, tail at
    // u 0, head at u 0.5) lying along +Z, and the tail's end square (rows 5-9), all two-sided.
    private static Mesh Arrow(string name)
    {
        const float L = 32f;
        float p = PixelSize;
        var b = new Builder();
        float Vt(float row) => 1f - row / L; // texture rows count from the top
        foreach (var axis in new[] { new Vector3(1, 1, 0).normalized, new Vector3(-1, 1, 0).normalized })
        {
            // Half the plane's width: 2.5 px each way, 5 px across, matching the five texture
            // rows. Its length of -8 to 8 px spans the 16 texels from u 0 to 16/L.
            var a = axis * 2.5f * p;
            b.TwoSided(new Vector3(0, 0, -8 * p) - a, new Vector3(0, 0, -8 * p) + a, new Vector3(0, 0, 8 * p) + a, new Vector3(0, 0, 8 * p) - a,
                new Vector2(0, Vt(5)), new Vector2(0, Vt(0)), new Vector2(16 / L, Vt(0)), new Vector2(16 / L, Vt(5)));
        }
        var r = new Vector3(1, 1, 0).normalized * 2.5f * p;
        var u = new Vector3(-1, 1, 0).normalized * 2.5f * p;
        // The end square sits at z = -7 px, near the tail end of the planes.
        var c = new Vector3(0, 0, -7 * p);
        b.TwoSided(c - r - u, c - r + u, c + r + u, c + r - u,
            new Vector2(0, Vt(10)), new Vector2(0, Vt(5)), new Vector2(5 / L, Vt(5)), new Vector2(5 / L, Vt(10)));
        return b.Mesh(name);
    }

    /// <summary>Collects quads; each is wound so that it faces its outward normal (Unity: clockwise).</summary>
    internal sealed class Builder
    {
        private readonly List<Vector3> _v = new();
        private readonly List<Vector3> _n = new();
        private readonly List<Vector2> _uv = new();
        private readonly List<int> _t = new();

        // a, b, c, d go round the quad.
        internal void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector3 normal, Vector2 ua, Vector2 ub, Vector2 uc, Vector2 ud)
        {
            // If the corners wind against the normal, swapping b and d with their UVs reverses the
            // winding. Callers can therefore give the corners in either direction.
            if (Vector3.Dot(Vector3.Cross(b - a, c - a), normal) < 0f)
            {
                (b, d) = (d, b);
                (ub, ud) = (ud, ub);
            }
            int i = _v.Count;
            _v.Add(a); _v.Add(b); _v.Add(c); _v.Add(d);
            _uv.Add(ua); _uv.Add(ub); _uv.Add(uc); _uv.Add(ud);
            for (int k = 0; k < 4; k++) _n.Add(normal);
            // Two triangles, a-b-c and a-c-d.
            _t.AddRange(new[] { i, i + 1, i + 2, i, i + 2, i + 3 });
        }

        internal void Edge(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector3 normal, Vector2 uv) =>
            Quad(a, b, c, d, normal, uv, uv, uv, uv);

        internal void TwoSided(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector2 ua, Vector2 ub, Vector2 uc, Vector2 ud)
        {
            // The second Quad gets its winding flipped by the check in Quad. Separate vertices let
            // each side keep its own normal.
            var n = Vector3.Cross(b - a, c - a).normalized;
            Quad(a, b, c, d, n, ua, ub, uc, ud);
            Quad(a, b, c, d, -n, ua, ub, uc, ud);
        }

        internal Mesh Mesh(string name)
        {
            var mesh = new Mesh { name = name };
            // Set before the triangles: 16-bit indexes stop at 65535, and assigning larger indexes
            // first would fail.
            if (_v.Count > 65000) mesh.indexFormat = IndexFormat.UInt32;
            // Vertices go before triangles, which Unity checks against the vertex count.
            mesh.vertices = _v.ToArray();
            mesh.normals = _n.ToArray();
            mesh.uv = _uv.ToArray();
            mesh.triangles = _t.ToArray();
            mesh.RecalculateBounds();
            return mesh;
        }
    }
}
