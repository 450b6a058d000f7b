// Stand-in for the Unity engine (UnityEngine): Mesh holding its vertex data, bounds and sub-meshes.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum MeshTopology { Triangles = 0, Quads = 2, Lines = 3, LineStrip = 4, Points = 5 }

    public sealed class Mesh : Object
    {
        Vector3[] _vertices = Array.Empty<Vector3>();
        Vector3[] _normals = Array.Empty<Vector3>();
        Vector4[] _tangents = Array.Empty<Vector4>();
        Color[] _colors = Array.Empty<Color>();
        readonly Vector4[][] _uvs = new Vector4[8][];
        readonly List<(int[] indices, MeshTopology topology)> _subMeshes = new() { (Array.Empty<int>(), MeshTopology.Triangles) };

        public Mesh() { for (int i = 0; i < _uvs.Length; i++) _uvs[i] = Array.Empty<Vector4>(); }

        public IndexFormat indexFormat { get; set; } = IndexFormat.UInt16;
        public Bounds bounds { get; set; }
        public bool isReadable => true;

        // Unity hands out copies of the arrays, so callers may edit what they get.
        public Vector3[] vertices { get => (Vector3[])_vertices.Clone(); set => _vertices = (Vector3[])(value ?? Array.Empty<Vector3>()).Clone(); }
        public Vector3[] normals { get => (Vector3[])_normals.Clone(); set => _normals = (Vector3[])(value ?? Array.Empty<Vector3>()).Clone(); }
        public Vector4[] tangents { get => (Vector4[])_tangents.Clone(); set => _tangents = (Vector4[])(value ?? Array.Empty<Vector4>()).Clone(); }
        public Color[] colors { get => (Color[])_colors.Clone(); set => _colors = (Color[])(value ?? Array.Empty<Color>()).Clone(); }

        public Color32[] colors32
        {
            get => _colors.Select(c => (Color32)c).ToArray();
            set => _colors = (value ?? Array.Empty<Color32>()).Select(c => (Color)c).ToArray();
        }

        public Vector2[] uv { get => GetUv2(0); set => SetUv(0, value); }
        public Vector2[] uv2 { get => GetUv2(1); set => SetUv(1, value); }
        public Vector2[] uv3 { get => GetUv2(2); set => SetUv(2, value); }

        Vector2[] GetUv2(int channel) => _uvs[channel].Select(v => new Vector2(v.x, v.y)).ToArray();
        void SetUv(int channel, IEnumerable<Vector2> uvs) => _uvs[channel] = (uvs ?? Array.Empty<Vector2>()).Select(v => new Vector4(v.x, v.y, 0, 0)).ToArray();

        public int subMeshCount
        {
            get => _subMeshes.Count;
            set
            {
                while (_subMeshes.Count < value) _subMeshes.Add((Array.Empty<int>(), MeshTopology.Triangles));
                if (value >= 0 && _subMeshes.Count > value) _subMeshes.RemoveRange(value, _subMeshes.Count - value);
            }
        }

        // All triangle sub-meshes, one after the other.
        public int[] triangles
        {
            get => _subMeshes.Where(s => s.topology == MeshTopology.Triangles).SelectMany(s => s.indices).ToArray();
            set
            {
                _subMeshes.Clear();
                _subMeshes.Add(((int[])(value ?? Array.Empty<int>()).Clone(), MeshTopology.Triangles));
                RecalculateBounds();
            }
        }

        public void SetVertices(List<Vector3> inVertices) => _vertices = inVertices.ToArray();
        public void SetVertices(Vector3[] inVertices) => _vertices = (Vector3[])inVertices.Clone();
        public void SetNormals(List<Vector3> inNormals) => _normals = inNormals.ToArray();
        public void SetNormals(Vector3[] inNormals) => _normals = (Vector3[])inNormals.Clone();
        public void SetTangents(List<Vector4> inTangents) => _tangents = inTangents.ToArray();
        public void SetTangents(Vector4[] inTangents) => _tangents = (Vector4[])inTangents.Clone();
        public void SetColors(List<Color> inColors) => _colors = inColors.ToArray();
        public void SetColors(Color[] inColors) => _colors = (Color[])inColors.Clone();
        public void SetColors(List<Color32> inColors) => colors32 = inColors.ToArray();
        public void SetColors(Color32[] inColors) => colors32 = inColors;
        public void SetUVs(int channel, List<Vector2> uvs) => SetUv(channel, uvs);
        public void SetUVs(int channel, Vector2[] uvs) => SetUv(channel, uvs);
        public void SetUVs(int channel, List<Vector3> uvs) => _uvs[channel] = uvs.Select(v => new Vector4(v.x, v.y, v.z, 0)).ToArray();
        public void SetUVs(int channel, List<Vector4> uvs) => _uvs[channel] = uvs.ToArray();

        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds = true) => SetIndices(triangles.ToArray(), MeshTopology.Triangles, submesh, calculateBounds);
        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds = true) => SetIndices(triangles, MeshTopology.Triangles, submesh, calculateBounds);
        public void SetIndices(List<int> indices, MeshTopology topology, int submesh, bool calculateBounds = true) => SetIndices(indices.ToArray(), topology, submesh, calculateBounds);

        public void SetIndices(int[] indices, MeshTopology topology, int submesh, bool calculateBounds = true)
        {
            if (submesh >= _subMeshes.Count) subMeshCount = submesh + 1;
            _subMeshes[submesh] = ((int[])indices.Clone(), topology);
            if (calculateBounds) RecalculateBounds();
        }

        public int[] GetIndices(int submesh) => (int[])_subMeshes[submesh].indices.Clone();
        public MeshTopology GetTopology(int submesh) => _subMeshes[submesh].topology;

        public void Clear() => Clear(true);

        public void Clear(bool keepVertexLayout)
        {
            _vertices = Array.Empty<Vector3>();
            _normals = Array.Empty<Vector3>();
            _tangents = Array.Empty<Vector4>();
            _colors = Array.Empty<Color>();
            for (int i = 0; i < _uvs.Length; i++) _uvs[i] = Array.Empty<Vector4>();
            _subMeshes.Clear();
            _subMeshes.Add((Array.Empty<int>(), MeshTopology.Triangles));
            bounds = default;
        }

        public void RecalculateBounds()
        {
            if (_vertices.Length == 0) { bounds = default; return; }
            Vector3 min = _vertices[0], max = _vertices[0];
            foreach (var v in _vertices) { min = Vector3.Min(min, v); max = Vector3.Max(max, v); }
            bounds = new Bounds((min + max) * 0.5f, max - min);
        }

        // Tangents along +u of the first UV channel, as the engine derives them.
        public void RecalculateTangents()
        {
            var t = new Vector3[_vertices.Length];
            var b = new Vector3[_vertices.Length];
            var uv = _uvs[0];
            var tris = triangles;
            if (uv.Length == _vertices.Length)
                for (int i = 0; i + 2 < tris.Length; i += 3)
                {
                    int i0 = tris[i], i1 = tris[i + 1], i2 = tris[i + 2];
                    Vector3 e1 = _vertices[i1] - _vertices[i0], e2 = _vertices[i2] - _vertices[i0];
                    float du1 = uv[i1].x - uv[i0].x, dv1 = uv[i1].y - uv[i0].y;
                    float du2 = uv[i2].x - uv[i0].x, dv2 = uv[i2].y - uv[i0].y;
                    float det = du1 * dv2 - du2 * dv1;
                    if (Mathf.Abs(det) < 1e-12f) continue;
                    float r = 1f / det;
                    var sdir = (e1 * dv2 - e2 * dv1) * r;
                    var tdir = (e2 * du1 - e1 * du2) * r;
                    t[i0] += sdir; t[i1] += sdir; t[i2] += sdir;
                    b[i0] += tdir; b[i1] += tdir; b[i2] += tdir;
                }
            var result = new Vector4[_vertices.Length];
            for (int i = 0; i < result.Length; i++)
            {
                var n = i < _normals.Length ? _normals[i] : Vector3.up;
                var tan = (t[i] - n * Vector3.Dot(n, t[i])).normalized;
                if (tan == Vector3.zero) tan = Vector3.Cross(n, Mathf.Abs(n.y) < 0.99f ? Vector3.up : Vector3.right).normalized;
                float w = Vector3.Dot(Vector3.Cross(n, tan), b[i]) < 0f ? -1f : 1f;
                result[i] = new Vector4(tan.x, tan.y, tan.z, w);
            }
            _tangents = result;
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16, UInt32 }
}
