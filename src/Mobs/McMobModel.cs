/*
 * Turns Minecraft model definitions, which are trees of parts holding pixel-sized boxes, into
 * Unity geometry. Build walks the part tree recursively, giving each part a holder transform and,
 * through MeshFor, a mesh built from its boxes. MeshFor reads the texture's alpha, so a fully
 * opaque face becomes one quad and any other face gets one quad per solid texel. ItemMesh and
 * BakedModelMesh reuse these meshes in a posed frame mirrored through the origin. All meshes and
 * glow materials go into static string-keyed caches that also store failures as null; the keys
 * leave out the block size, so a cached mesh keeps the size it was built with.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace MineCompany.Mobs;

// One cuboid of a Minecraft model part: local to its part (before the part's
// own rotation), `from`/`size` in pixels, plus texture UV, inflation and mirror.
internal readonly struct McBox
{
    /// <summary>
    /// Corner with the smallest coordinates, before inflation; MeshFor spans the box from From -
    /// Inflate to From + Size + Inflate.
    /// </summary>
    internal readonly Vector3 From;           // pixels, part space
    internal readonly Vector3 Size;           // pixels
    /// <summary>
    /// Top-left corner of the box's unwrap in logical texture pixels; FaceRects lays out all six
    /// faces from here.
    /// </summary>
    internal readonly int U, V;               // texture offset (non-mirrored layout)
    internal readonly float Inflate;          // pixels, grows every side equally
    /// <summary>
    /// Negates the box's X half-extent in MeshFor, so the right and left faces trade sides; their
    /// normals are flipped to match.
    /// </summary>
    internal readonly bool Mirror;

    internal McBox(float x, float y, float z, float w, float h, float d, int u, int v,
        float inflate = 0f, bool mirror = false)
    {
        From = new Vector3(x, y, z);
        Size = new Vector3(w, h, d);
        U = u;
        V = v;
        Inflate = inflate;
        Mirror = mirror;
    }
}

// A model "bone". Rotations rotate the box and everything parented to the bone.
internal sealed class McPart
{
    /// <summary>
    /// Key in the transform map and in BaseRotations; a duplicate name overwrites the earlier entry
    /// there and shares its mesh cache key.
    /// </summary>
    internal readonly string Name;
    /// <summary>
    /// BuildPart negates X and Z, and measures Y downward from the feet line.
    /// </summary>
    internal readonly Vector3 Pivot;          // pixels
    /// <summary>
    /// Turned into a quaternion by McMobModel.Rotation as Rz * Ry * Rx.
    /// </summary>
    internal readonly Vector3 Rotation;       // radians
    internal readonly McBox[] Boxes;
    internal readonly McPart[] Children;
    /// <summary>
    /// When null, def.Texture is used for both the mesh and the material.
    /// </summary>
    internal readonly string Texture;         // optional override
    /// <summary>
    /// Uses GlowMaterial and turns shadow casting off for this part.
    /// </summary>
    internal readonly bool Glows;             // emissive fullbright pass

    internal McPart(string name, Vector3 pivot, McBox[] boxes, McPart[] children = null,
        Vector3 rotation = default, string texture = null, bool glows = false)
    {
        Name = name;
        Pivot = pivot;
        Boxes = boxes;
        // A null list becomes an empty array, so the recursive walks never need a null check.
        Children = children ?? new McPart[0];
        Rotation = rotation;
        Texture = texture;
        Glows = glows;
    }
}

/// <summary>
/// A whole model: the default texture, its logical size and the root parts.
/// </summary>
internal sealed class McModelDef
{
    internal readonly string Texture;         // texture path
    /// <summary>
    /// Logical size, not file size: MeshFor divides the real width by TexWidth to find the
    /// supersampling factor, and UVs are normalised by these values.
    /// </summary>
    internal readonly int TexWidth, TexHeight;  // logical pixels (64x32, 64x64...)
    internal readonly McPart[] Parts;

    internal McModelDef(string texture, int texWidth, int texHeight, params McPart[] parts)
    {
        Texture = texture;
        TexWidth = texWidth;
        TexHeight = texHeight;
        Parts = parts;
    }
}

// Builds a Minecraft mob's model into a Unity part hierarchy with baked
// per-face meshes, and bakes item meshes posed in the hand.
internal static class McMobModel
{
    // One Minecraft pixel, from the configured block size (1.0 -> 1/16 m).
    internal static float Pixel => McConfig.BlockSize.Value / 16f;

    // Part rotation in radians, composed as Rz * Ry * Rx.
    internal static Quaternion Rotation(Vector3 rad) =>
        Quaternion.AngleAxis(rad.z * Mathf.Rad2Deg, Vector3.forward)
        * Quaternion.AngleAxis(rad.y * Mathf.Rad2Deg, Vector3.up)
        * Quaternion.AngleAxis(rad.x * Mathf.Rad2Deg, Vector3.right);

    // Builds the hierarchy under `root`; fills the returned map and the
    // renderer list. Root parts are lifted by 24 pixels.
    internal static Dictionary<string, Transform> Build(McModelDef def, Transform root, int layer,
        List<Renderer> renderers)
    {
        var parts = new Dictionary<string, Transform>();
        // Only roots get the 24-pixel lift. A root pivot Y of 12 sits at 24 - 12 = 12 pixels,
        // which is 0.75 at block size 1.
        foreach (var part in def.Parts) BuildPart(def, part, root, 24f, layer, parts, renderers);
        return parts;
    }

    // Collects the default local rotation of every named part without
    // creating anything.
    internal static void BaseRotations(McModelDef def, Dictionary<string, Vector3> into)
    {
        void Walk(McPart p)
        {
            // Later parts with the same name win; entries already in `into` for other names are
            // left alone.
            into[p.Name] = p.Rotation;
            foreach (var child in p.Children) Walk(child);
        }
        foreach (var part in def.Parts) Walk(part);
    }

    // Cached glow materials by texture.
    private static readonly Dictionary<string, Material> GlowMaterials = new();

    internal static Material GlowMaterial(string texture)
    {
        // A null stored for a missing texture is returned here too, so the load is not retried.
        if (GlowMaterials.TryGetValue(texture, out var done)) return done;
        var source = McAssets.Texture(texture);
        // The name passed is prefixed "glow:", keeping it apart from the name used for the part's
        // plain material.
        var material = source != null ? McModels.MaterialForTexture(source, "glow:" + texture) : null;
        if (material != null)
        {
            // The emissive map is the same texture at twice white, so the part lights itself at
            // its own colours.
            material.SetTexture("_EmissiveColorMap", source);
            material.SetColor("_EmissiveColor", Color.white * 2f);
            material.EnableKeyword("_EMISSIVE_COLOR_MAP");
        }
        // The assignment returns the stored value, which can be null.
        return GlowMaterials[texture] = material;
    }

    private static void BuildPart(McModelDef def, McPart part, Transform parent, float feetY,
        int layer, Dictionary<string, Transform> parts, List<Renderer> renderers)
    {
        var holder = new GameObject(part.Name) { layer = layer };
        holder.transform.SetParent(parent, worldPositionStays: false);
        // Pivot mirrored on X and Z; root parts are lifted by feetY pixels.
        var at = part.Pivot;
        // Children pass feetY 0, so their pivot becomes an offset from the parent holder. A child
        // pivot of (2, 3, 0) lands at (-2, -3, 0) pixels.
        holder.transform.localPosition = new Vector3(-at.x, feetY - at.y, -at.z) * Pixel;
        holder.transform.localRotation = Rotation(part.Rotation);
        parts[part.Name] = holder.transform;

        var mesh = MeshFor(def, part);
        var texture = part.Texture ?? def.Texture;
        var material = part.Glows ? GlowMaterial(texture) : McModels.MaterialFor(texture);
        // A holder is created and registered even without a mesh or material, so animation can
        // still find every named part.
        if (mesh != null && material != null)
        {
            var view = new GameObject(part.Glows ? "glow" : "view") { layer = layer };
            view.transform.SetParent(holder.transform, worldPositionStays: false);
            view.AddComponent<MeshFilter>().sharedMesh = mesh;
            var mr = view.AddComponent<MeshRenderer>();
            mr.sharedMaterial = material;
            mr.shadowCastingMode = part.Glows ? ShadowCastingMode.Off : ShadowCastingMode.On;
            // Only view renderers go into the list; holders have none.
            renderers.Add(mr);
        }
        foreach (var child in part.Children)
            BuildPart(def, child, holder.transform, 0f, layer, parts, renderers);
    }

    /// <summary>
    /// One shared cache for mob part meshes, item meshes ("item|") and baked meshes ("baked|").
    /// Nothing is ever removed.
    /// </summary>
    private static readonly Dictionary<string, Mesh> Meshes = new();

    // An item's display pose in the hand.
    internal readonly struct HeldPose
    {
        /// <summary>
        /// Applied in X, Y, Z order by Display.
        /// </summary>
        internal readonly Vector3 Rotation;     // degrees, around the hand bone
        /// <summary>
        /// Divided by 16 in Display to give blocks.
        /// </summary>
        internal readonly Vector3 Translation;  // Minecraft pixels
        internal readonly float Scale;

        internal HeldPose(Vector3 rotation, Vector3 translation, float scale)
        { Rotation = rotation; Translation = translation; Scale = scale; }
    }

    internal static readonly HeldPose BowPose = new(
        new Vector3(-80f, 260f, -40f), new Vector3(-1f, -2f, 2.5f), 0.9f);
    internal static readonly HeldPose HandheldPose = new(
        new Vector3(0f, -90f, 55f), new Vector3(0f, 4f, 0.5f), 0.85f);

    // The held-item mesh: the item's display pose placed in the right hand.
    internal static Mesh HeldItemMesh(string texture, HeldPose pose) =>
        ItemMesh(texture,
            Matrix4x4.Rotate(Quaternion.AngleAxis(-90f, Vector3.right))
            * Matrix4x4.Rotate(Quaternion.AngleAxis(180f, Vector3.up))
            * Matrix4x4.Translate(new Vector3(1f / 16f, 2f / 16f, -10f / 16f))
            * Display(pose),
            $"held|{pose.Rotation}|{pose.Translation}|{pose.Scale}");

    // Minecraft's item display matrix for a pose: translate (pixels), then
    // rotate X*Y*Z, then scale uniformly.
    internal static Matrix4x4 Display(HeldPose pose)
    {
        // Degrees composed X * Y * Z, the reverse of Rotation's Rz * Ry * Rx order for radians.
        var q = Quaternion.AngleAxis(pose.Rotation.x, Vector3.right)
            * Quaternion.AngleAxis(pose.Rotation.y, Vector3.up)
            * Quaternion.AngleAxis(pose.Rotation.z, Vector3.forward);
        // Applied to a point as scale, then rotate, then translate.
        return Matrix4x4.Translate(pose.Translation / 16f) * Matrix4x4.Rotate(q)
            * Matrix4x4.Scale(Vector3.one * pose.Scale);
    }

    // An item mesh transformed by the given Minecraft pose. Meshes are cached
    // per (texture, pose key); failures cache null.
    internal static Mesh ItemMesh(string texture, Matrix4x4 mcPose, string poseKey)
    {
        // The key holds poseKey rather than the matrix, so different poses must be given different
        // keys.
        var key = "item|" + texture + "|" + poseKey;
        if (Meshes.TryGetValue(key, out var cached)) return cached;
        var source = McModels.MeshFor(texture);
        // A missing source mesh is cached as null.
        if (source == null) return Meshes[key] = null;
        var local = mcPose * Matrix4x4.Scale(Vector3.one / 0.64f);
        // Scaled by the block size and mirrored through the origin.
        var flip = Matrix4x4.Scale(Vector3.one * -McConfig.BlockSize.Value) * local;
        // Mesh.vertices and Mesh.normals return copies, so editing them leaves the source mesh
        // unchanged.
        var vertices = source.vertices;
        var normals = source.normals;
        for (var v = 0; v < vertices.Length; v++)
        {
            vertices[v] = flip.MultiplyPoint3x4(vertices[v]);
            normals[v] = flip.MultiplyVector(normals[v]).normalized;
        }
        var tris = source.triangles;
        // A mirroring transform turns the faces inside out: flip every triangle.
        if (flip.determinant < 0)
            for (var i = 0; i < tris.Length; i += 3) (tris[i + 1], tris[i + 2]) = (tris[i + 2], tris[i + 1]);
        var mesh = new Mesh { name = "mc_item_" + key };
        mesh.vertices = vertices;
        mesh.normals = normals;
        mesh.uv = source.uv;
        mesh.triangles = tris;
        mesh.RecalculateBounds();
        // Tangents are computed after UVs and normals are set, since they depend on both.
        mesh.RecalculateTangents();
        return Meshes[key] = mesh;
    }

    // The model's root parts baked into one mesh under the given Minecraft
    // pose; cached per (texture, pose key), failures cache null.
    internal static Mesh BakedModelMesh(McModelDef def, Matrix4x4 mcPose, string poseKey)
    {
        // The key uses the texture rather than the def, so two defs sharing a texture and poseKey
        // share one baked mesh.
        var key = "baked|" + def.Texture + "|" + poseKey;
        if (Meshes.TryGetValue(key, out var cached)) return cached;
        var block = McConfig.BlockSize.Value;
        // The right factor divides out the block size and negates, leaving Minecraft block units;
        // the pose acts there and the left factor negates and rescales back. The three negations
        // cancel in the determinant, so only a mirroring pose needs its winding reversed.
        var flip = Matrix4x4.Scale(Vector3.one * -block) * mcPose
            * Matrix4x4.Scale(Vector3.one / -block);
        var vertices = new List<Vector3>();
        var normals = new List<Vector3>();
        var uvs = new List<Vector2>();
        var tris = new List<int>();
        var pixel = Pixel;
        foreach (var part in def.Parts)
        {
            var partMesh = MeshFor(def, part);
            if (partMesh == null) continue;
            // Only the roots' own boxes are baked: children are not visited, and there is no
            // 24-pixel lift as in Build.
            var at = new Vector3(-part.Pivot.x, -part.Pivot.y, -part.Pivot.z) * pixel;
            var rotation = Rotation(part.Rotation); // as the built part's localRotation
            var start = vertices.Count;
            // Rotate first, then offset by the pivot, matching the holder's localRotation and
            // localPosition in BuildPart.
            foreach (var v in partMesh.vertices) vertices.Add(flip.MultiplyPoint3x4(at + rotation * v));
            foreach (var n in partMesh.normals) normals.Add(flip.MultiplyVector(rotation * n).normalized);
            uvs.AddRange(partMesh.uv);
            var partTris = partMesh.triangles;
            for (var i = 0; i < partTris.Length; i += 3)
            {
                tris.Add(start + partTris[i]);
                // The same reversal ItemMesh does, applied while the indices are copied.
                if (flip.determinant < 0)
                {
                    tris.Add(start + partTris[i + 2]);
                    tris.Add(start + partTris[i + 1]);
                }
                else
                {
                    tris.Add(start + partTris[i + 1]);
                    tris.Add(start + partTris[i + 2]);
                }
            }
        }
        if (vertices.Count == 0) return Meshes[key] = null;
        var mesh = new Mesh { name = "mc_baked_" + key };
        // Past about 65000 vertices, 16-bit indices (at most 65535) would overflow, so 32-bit
        // indices are used.
        if (vertices.Count > 65000) mesh.indexFormat = IndexFormat.UInt32;
        mesh.SetVertices(vertices);
        mesh.SetNormals(normals);
        mesh.SetUVs(0, uvs);
        mesh.SetTriangles(tris, 0);
        mesh.RecalculateBounds();
        mesh.RecalculateTangents();
        return Meshes[key] = mesh;
    }

    // Each face's corners (top-left, top-right, bottom-right, bottom-left) in
    // box half-extents, and its outward direction.
    private static readonly (string name, Vector3Int[] corners, Vector3 outward)[] FaceTable =
    {
        ("right", new[] { new Vector3Int(1, 1, -1), new Vector3Int(1, 1, 1), new Vector3Int(1, -1, 1), new Vector3Int(1, -1, -1) }, Vector3.right),
        ("front", new[] { new Vector3Int(1, 1, 1), new Vector3Int(-1, 1, 1), new Vector3Int(-1, -1, 1), new Vector3Int(1, -1, 1) }, Vector3.forward),
        ("left", new[] { new Vector3Int(-1, 1, 1), new Vector3Int(-1, 1, -1), new Vector3Int(-1, -1, -1), new Vector3Int(-1, -1, 1) }, Vector3.left),
        ("back", new[] { new Vector3Int(-1, 1, -1), new Vector3Int(1, 1, -1), new Vector3Int(1, -1, -1), new Vector3Int(-1, -1, -1) }, Vector3.back),
        ("top", new[] { new Vector3Int(1, 1, -1), new Vector3Int(-1, 1, -1), new Vector3Int(-1, 1, 1), new Vector3Int(1, 1, 1) }, Vector3.up),
        ("bottom", new[] { new Vector3Int(1, -1, 1), new Vector3Int(-1, -1, 1), new Vector3Int(-1, -1, -1), new Vector3Int(1, -1, -1) }, Vector3.down),
    };

    // Each box face's texture rectangle from the vanilla box-unwrap (same sizes
    // for mirrored copies).
    private static Dictionary<string, RectInt> FaceRects(McBox b)
    {
        // Sizes are rounded to whole texels. For an 8x8x8 box at (0,0), right is (0,8,8,8), front
        // (8,8), left (16,8), back (24,8), top (8,0) and bottom (16,0).
        var u = b.U; var v = b.V;
        var w = Mathf.RoundToInt(b.Size.x); var h = Mathf.RoundToInt(b.Size.y); var d = Mathf.RoundToInt(b.Size.z);
        return new Dictionary<string, RectInt>
        {
            ["right"] = new(u, v + d, d, h),
            ["front"] = new(u + d, v + d, w, h),
            ["left"] = new(u + d + w, v + d, d, h),
            ["back"] = new(u + d + w + d, v + d, w, h),
            ["top"] = new(u + d, v, w, d),
            ["bottom"] = new(u + d + w, v, w, d),
        };
    }

    private static Mesh MeshFor(McModelDef def, McPart part)
    {
        // GetHashCode ties the cache entry to the def as well as the texture and part name.
        var key = (part.Texture ?? def.Texture) + "|" + part.Name + "|" + def.GetHashCode();
        if (Meshes.TryGetValue(key, out var cached)) return cached;
        var tex = McAssets.Texture(part.Texture ?? def.Texture);
        // A part with no boxes or no texture gets a cached null and no renderer.
        if (tex == null || part.Boxes.Length == 0) return Meshes[key] = null;

        // Integer division: a 128-wide texture for a TexWidth of 64 gives 2 texels per logical
        // pixel.
        var scale = tex.width / def.TexWidth;   // supersampled: logical px = scale
        var px = tex.GetPixels32();
        var verts = new List<Vector3>();
        var norms = new List<Vector3>();
        var uvs = new List<Vector2>();
        var tris = new List<int>();

        bool Solid(int tx, int ty)
        {
            // Samples the middle texel of each logical pixel. With scale 2, logical x 3 reads
            // texel 7.
            var cx = tx * scale + scale / 2;
            var cy = ty * scale + scale / 2;
            // GetPixels32 rows start at the bottom, hence the flipped row. Alpha of 26 or more
            // counts as solid, and anything outside the texture counts as empty.
            return cx < tex.width && cy < tex.height
                   && px[(tex.height - 1 - cy) * tex.width + cx].a >= 26;
        }

        // A quad with vertices in box-space units; emitted winding is fixed up
        // against the outward direction.
        void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector3 outward,
            Vector2 uvA, Vector2 uvB, Vector2 uvC, Vector2 uvD)
        {
            // If a, b, c wind against the outward direction, swapping b and d reverses the quad;
            // the UVs are swapped with them so each stays on its corner.
            if (Vector3.Dot(Vector3.Cross(b - a, c - a), outward) < 0f)
            {
                (d, b) = (b, d);
                (uvD, uvB) = (uvB, uvD);
            }
            var at = verts.Count;
            verts.Add(a); verts.Add(b); verts.Add(c); verts.Add(d);
            uvs.Add(uvA); uvs.Add(uvB); uvs.Add(uvC); uvs.Add(uvD);
            norms.Add(outward); norms.Add(outward); norms.Add(outward); norms.Add(outward);
            // Two triangles, (a, b, c) and (a, c, d).
            tris.AddRange(new[] { at, at + 1, at + 2, at, at + 2, at + 3 });
        }

        // Texture coords from Minecraft pixels (v flips).
        Vector2 Uv(float ix, float iy) => new(ix / def.TexWidth, 1f - iy / def.TexHeight);

        var pixel = Pixel;
        foreach (var box in part.Boxes)
        {
            var lo = box.From - Vector3.one * box.Inflate;
            var hi = box.From + box.Size + Vector3.one * box.Inflate;
            // The centre is negated, mirroring the box through the part origin as the pivot is.
            // From (-4,0,-2), size (8,12,4) gives centre (0,-6,0) and half (4,6,2) pixels.
            var center = -(lo + hi) * 0.5f * pixel;
            var half = (hi - lo) * 0.5f * pixel;
            // Flat boxes (cape, ears) still need depth for the back faces.
            if (half.x <= 0f) half.x = 0.004f * pixel;
            if (half.y <= 0f) half.y = 0.004f * pixel;
            if (half.z <= 0f) half.z = 0.004f * pixel;

            // A mirrored box flips its X axis; the corner table is unchanged.
            var right = new Vector3(half.x * (box.Mirror ? -1 : 1), 0, 0);
            var up = new Vector3(0, half.y, 0);
            var front = new Vector3(0, 0, half.z);
            Vector3 Corner(Vector3Int s) => center + right * s.x + up * s.y + front * s.z;

            var rects = FaceRects(box);
            foreach (var (name, corners, outward) in FaceTable)
            {
                var r = rects[name];
                // Faces rounded to zero texels are skipped.
                if (r.width <= 0 || r.height <= 0) continue;
                var tl = Corner(corners[0]);
                var tr = Corner(corners[1]);
                var br = Corner(corners[2]);
                var bl = Corner(corners[3]);
                Vector3 At(float along, float across) => tl + (tr - tl) * along + (bl - tl) * across;
                // On a mirrored box the right and left corners trade sides, so their outward
                // normals are negated.
                var normal = (name is "right" or "left") && box.Mirror ? outward * -1f : outward;

                // The face is whole only if every texel in its rectangle is solid; one gap sends
                // it down the per-texel path.
                var whole = true;
                for (var y = 0; y < r.height && whole; y++)
                for (var x = 0; x < r.width; x++)
                    if (!Solid(r.x + x, r.y + y)) { whole = false; break; }

                if (whole)
                {
                    // UVs are inset by 0.01 pixel so sampling never picks up texels outside the
                    // face.
                    Quad(tl, tr, br, bl, normal,
                        Uv(r.x + 0.01f, r.y + 0.01f), Uv(r.xMax - 0.01f, r.y + 0.01f),
                        Uv(r.xMax - 0.01f, r.yMax - 0.01f), Uv(r.x + 0.01f, r.yMax - 0.01f));
                    continue;
                }
                // Each solid texel becomes its own quad and transparent texels get none, so
                // cut-outs show as holes.
                for (var y = 0; y < r.height; y++)
                for (var x = 0; x < r.width; x++)
                {
                    if (!Solid(r.x + x, r.y + y)) continue;
                    // On a 4-wide face, texel x = 1 spans 0.25 to 0.5 along the top edge.
                    var a0 = (float)x / r.width;
                    var a1 = (float)(x + 1) / r.width;
                    var d0 = (float)y / r.height;
                    var d1 = (float)(y + 1) / r.height;
                    // All four corners use the texel centre, so the quad shows that one colour.
                    var uv = Uv(r.x + x + 0.5f, r.y + y + 0.5f);
                    Quad(At(a0, d0), At(a1, d0), At(a1, d1), At(a0, d1), normal, uv, uv, uv, uv);
                }
            }
        }
        // If every texel was transparent, nothing is drawn and a null is cached.
        if (verts.Count == 0) return Meshes[key] = null;
        var mesh = new Mesh { name = "mc_mob_" + key };
        if (verts.Count > 65000) mesh.indexFormat = IndexFormat.UInt32;
        mesh.SetVertices(verts);
        mesh.SetNormals(norms);
        mesh.SetUVs(0, uvs);
        mesh.SetTriangles(tris, 0);
        mesh.RecalculateBounds();
        mesh.RecalculateTangents();
        return Meshes[key] = mesh;
    }
}
