using System.Collections.Generic;
using UnityEngine;

namespace MineCompany.World;

/// <summary>
/// Blocks as one unit cube whose faces read a 2x2 atlas of the block's front, side, top and bottom
/// textures, and the atlas materials (with Minecraft's crack overlay while a block is being mined).
/// </summary>
internal static class McBlocks
{
    /// <summary>A block's textures. The front faces +Z; the other three sides use Side.</summary>
    internal sealed record Faces(string Front, string Side, string Top, string Bottom)
    {
        /// <summary>
        /// One texture on all six faces.
        /// </summary>
        internal Faces(string all) : this(all, all, all, all) { }
    }

    // Atlas cells, counted from the bottom-left: front, side / top, bottom.
    private static readonly Vector2Int[] Cells = { new(0, 0), new(1, 0), new(0, 1), new(1, 1) };

    private static Mesh _cube;
    private static readonly Dictionary<Faces, Texture2D> Atlases = new();
    private static readonly Dictionary<(Faces, int), Material> Materials = new();
    private static readonly Dictionary<string, Color[]> Opaque = new();

    /// <summary>
    /// Built once on first use and shared by every block.
    /// </summary>
    internal static Mesh Cube => _cube != null ? _cube : _cube = MakeCube();

    private static Mesh MakeCube()
    {
        var b = new McModels.Builder();
        void Face(Vector3 n, Vector3 up, int cell)
        {
            var right = Vector3.Cross(n, up); // screen right, seen from outside
            var c = n * 0.5f;
            // a hair inside the cell, so point sampling never reaches the neighbour
            const float e = 0.001f;
            // Each cell is half the atlas; cell (1,0) maps to u 0.501 to 0.999 and v 0.001 to
            // 0.499.
            float u0 = Cells[cell].x * 0.5f + e, u1 = u0 + 0.5f - 2 * e;
            float v0 = Cells[cell].y * 0.5f + e, v1 = v0 + 0.5f - 2 * e;
            b.Quad(c - (right + up) * 0.5f, c + (up - right) * 0.5f, c + (right + up) * 0.5f, c + (right - up) * 0.5f, n,
                new Vector2(u0, v0), new Vector2(u0, v1), new Vector2(u1, v1), new Vector2(u1, v0));
        }
        Face(Vector3.forward, Vector3.up, 0);
        Face(Vector3.back, Vector3.up, 1);
        Face(Vector3.right, Vector3.up, 1);
        Face(Vector3.left, Vector3.up, 1);
        // The top face's up points back, so the texture's upper edge lies away from the front.
        Face(Vector3.up, Vector3.back, 2);     // its top edge away from the front
        Face(Vector3.down, Vector3.forward, 3);
        return b.Mesh("mc_block_cube");
    }

    /// <summary>The material for these faces; crack 0..9 draws block/destroy_stage_N over every face.</summary>
    internal static Material Material(Faces faces, int crack = -1)
    {
        // Out-of-range crack values count as uncracked and share its cache entry.
        if (crack is < 0 or > 9) crack = -1;
        if (Materials.TryGetValue((faces, crack), out var cached)) return cached;
        var atlas = Atlas(faces);
        Material m;
        // A missing atlas caches a null material, so failed loads are not retried on every call.
        if (atlas == null) m = null;
        else if (crack < 0) m = McModels.MaterialForTexture(atlas, Key(faces, -1));
        else
        {
            var overlay = McAssets.Texture("block/destroy_stage_" + crack);
            // Without the overlay texture the uncracked material is used and cached under this
            // crack stage too.
            m = overlay == null ? Material(faces) : McModels.MaterialForTexture(Cracked(atlas, overlay), Key(faces, crack));
        }
        return Materials[(faces, crack)] = m;
    }

    /// <summary>The colour of a random opaque pixel of the texture (break debris); grey when it has none.</summary>
    internal static Color RandomPixel(string texture)
    {
        if (!Opaque.TryGetValue(texture, out var colors))
        {
            var list = new List<Color>();
            var tex = McAssets.Texture(texture);
            if (tex != null)
                foreach (var c in tex.GetPixels())
                    if (c.a >= McModels.Cutoff) list.Add(new Color(c.r, c.g, c.b, 1f));
            // Cached even when empty, so a texture with no opaque pixels always gives grey.
            Opaque[texture] = colors = list.ToArray();
        }
        return colors.Length == 0 ? Color.gray : colors[Random.Range(0, colors.Length)];
    }

    private static string Key(Faces f, int crack) =>
        $"block|{f.Front}|{f.Side}|{f.Top}|{f.Bottom}|{crack}";

    // The four face textures side by side, each scaled to the largest one's size. A missing face
    // borrows another face's texture; with none at all there is no atlas.
    private static Texture2D Atlas(Faces f)
    {
        if (Atlases.TryGetValue(f, out var cached)) return cached;
        var textures = new[] { f.Front, f.Side, f.Top, f.Bottom };
        var loaded = new Texture2D[4];
        Texture2D any = null;
        int n = 0;
        for (int i = 0; i < 4; i++)
        {
            loaded[i] = McAssets.Texture(textures[i]);
            if (loaded[i] == null) continue;
            any ??= loaded[i];
            // n is the widest face's width; every face is resampled nearest-neighbour to n by n.
            n = Mathf.Max(n, loaded[i].width);
        }
        if (any == null) return Atlases[f] = null;

        // The atlas is 2n by 2n, one n by n cell per face.
        var px = new Color[4 * n * n];
        for (int i = 0; i < 4; i++)
        {
            var t = loaded[i] != null ? loaded[i] : any;
            var src = t.GetPixels();
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                    px[(Cells[i].y * n + y) * 2 * n + Cells[i].x * n + x] = src[y * t.height / n * t.width + x * t.width / n];
        }
        var atlas = NewTexture(2 * n, Key(f, -1));
        atlas.SetPixels(px);
        atlas.Apply();
        return Atlases[f] = atlas;
    }

    // The overlay laid over every cell, blended by its alpha; the block's own alpha is kept.
    private static Texture2D Cracked(Texture2D atlas, Texture2D overlay)
    {
        // The overlay is resampled to each n by n cell, so differing sizes still line up.
        int size = atlas.width, n = size / 2;
        var px = atlas.GetPixels();
        var ov = overlay.GetPixels();
        for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
            {
                var o = ov[(y % n) * overlay.height / n * overlay.width + (x % n) * overlay.width / n];
                var c = px[y * size + x];
                px[y * size + x] = new Color(
                    Mathf.Lerp(c.r, o.r, o.a), Mathf.Lerp(c.g, o.g, o.a), Mathf.Lerp(c.b, o.b, o.a), c.a);
            }
        var tex = NewTexture(size, atlas.name + "_crack");
        tex.SetPixels(px);
        tex.Apply();
        return tex;
    }

    /// <summary>
    /// Point filtering and clamping keep texels sharp and stop edge bleed.
    /// </summary>
    private static Texture2D NewTexture(int size, string name) =>
        new(size, size, TextureFormat.RGBA32, false)
        {
            filterMode = FilterMode.Point,
            wrapMode = TextureWrapMode.Clamp,
            name = "mc_" + name.Replace('/', '_').Replace('|', '_'),
        };
}
