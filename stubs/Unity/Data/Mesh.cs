// Stand-in for the Unity engine (UnityEngine): Mesh holding its vertex data, bounds and sub-meshes.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// Mesh data lives only in managed arrays and is never uploaded. Unity rejects triangle indices
    /// that point past the vertex count, but here indices are stored without that check.
    /// </summary>
    public enum MeshTopology { Triangles = 0, Quads = 2, Lines = 3, LineStrip = 4, Points = 5 }

    public sealed class Mesh : Object
    {
        Vector3[] _vertices = Array.Empty<Vector3>();
        Vector3[] _normals = Array.Empty<Vector3>();
        readonly Vector4[][] _uvs = new Vector4[8][];
        readonly List<(int[] indices, MeshTopology topology)> _subMeshes = new() { (Array.Empty<int>(), MeshTopology.Triangles) };

        public Mesh() { for (int i = 0; i < _uvs.Length; i++) _uvs[i] = Array.Empty<Vector4>(); }

        public IndexFormat indexFormat { get; set; } = IndexFormat.UInt16;
        public Bounds bounds { get; set; }

        // Unity hands out copies of the arrays, so callers may edit what they get.
        public Vector3[] vertices { get => (Vector3[])_vertices.Clone(); set => _vertices = (Vector3[])(value ?? Array.Empty<Vector3>()).Clone(); }
        public Vector3[] normals { get => (Vector3[])_normals.Clone(); set => _normals = (Vector3[])(value ?? Array.Empty<Vector3>()).Clone(); }

        public Vector2[] uv { get => GetUv2(0); set => SetUv(0, value); }

        Vector2[] GetUv2(int channel) => _uvs[channel].Select(v => new Vector2(v.x, v.y)).ToArray();
        void SetUv(int channel, IEnumerable<Vector2> uvs) => _uvs[channel] = (uvs ?? Array.Empty<Vector2>()).Select(v => new Vector4(v.x, v.y, 0, 0)).ToArray();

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
        public void SetNormals(List<Vector3> inNormals) => _normals = inNormals.ToArray();
        public void SetUVs(int channel, List<Vector2> uvs) => SetUv(channel, uvs);

        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds = true) => SetIndices(triangles.ToArray(), MeshTopology.Triangles, submesh, calculateBounds);

        public void SetIndices(int[] indices, MeshTopology topology, int submesh, bool calculateBounds = true)
        {
            while (_subMeshes.Count <= submesh) _subMeshes.Add((Array.Empty<int>(), MeshTopology.Triangles));
            _subMeshes[submesh] = ((int[])indices.Clone(), topology);
            if (calculateBounds) RecalculateBounds();
        }

        public void RecalculateBounds()
        {
            if (_vertices.Length == 0) { bounds = default; return; }
            Vector3 min = _vertices[0], max = _vertices[0];
            foreach (var v in _vertices) { min = Vector3.Min(min, v); max = Vector3.Max(max, v); }
            bounds = new Bounds((min + max) * 0.5f, max - min);
        }

        // Nothing here reads tangents, so there is nothing to derive.
        public void RecalculateTangents() { }
    }
}

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16, UInt32 }
}
