// Stand-in for the Unity engine (UnityEngine): renderers and mesh filters as data holders (nothing is drawn).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Renderer : Component
    {
        Material[] _shared = Array.Empty<Material>();
        // Which slots already hold this renderer's own copy (Renderer.material clones once, as in Unity).
        bool[] _owned = Array.Empty<bool>();
        readonly Dictionary<int, MaterialPropertyBlock> _blocks = new();

        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public bool receiveShadows { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public int sortingOrder { get; set; }
        public int sortingLayerID { get; set; }
        public string sortingLayerName { get; set; } = "Default";

        public Material sharedMaterial
        {
            get => _shared.Length > 0 ? _shared[0] : null;
            set
            {
                if (_shared.Length == 0) { _shared = new Material[1]; _owned = new bool[1]; }
                _shared[0] = value;
                _owned[0] = false;
            }
        }

        public Material[] sharedMaterials
        {
            get => (Material[])_shared.Clone();
            set { _shared = (Material[])(value ?? Array.Empty<Material>()).Clone(); _owned = new bool[_shared.Length]; }
        }

        public Material material
        {
            get { Own(0); return sharedMaterial; }
            set => sharedMaterial = value;
        }

        public Material[] materials
        {
            get { for (int i = 0; i < _shared.Length; i++) Own(i); return (Material[])_shared.Clone(); }
            set => sharedMaterials = value;
        }

        void Own(int i)
        {
            if (i >= _shared.Length || _owned[i] || _shared[i] == null) return;
            _shared[i] = new Material(_shared[i]) { name = _shared[i].name + " (Instance)" };
            _owned[i] = true;
        }

        // The block's values are copied, as the engine does.
        public void SetPropertyBlock(MaterialPropertyBlock properties) => SetPropertyBlock(properties, -1);

        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            if (properties == null) { _blocks.Remove(materialIndex); return; }
            var copy = new MaterialPropertyBlock();
            copy._values.CopyFrom(properties._values);
            _blocks[materialIndex] = copy;
        }

        public void GetPropertyBlock(MaterialPropertyBlock dest) => GetPropertyBlock(dest, -1);

        public void GetPropertyBlock(MaterialPropertyBlock dest, int materialIndex)
        {
            dest.Clear();
            if (_blocks.TryGetValue(materialIndex, out var b)) dest._values.CopyFrom(b._values);
        }

        public virtual Bounds localBounds
        {
            get => GetComponent<MeshFilter>()?.sharedMesh?.bounds ?? default;
            set { }
        }

        // The local bounds carried to world space through the transform.
        public virtual Bounds bounds
        {
            get
            {
                var lb = localBounds;
                var t = transform;
                Vector3 c = lb.center, e = lb.extents;
                var b = new Bounds(t.TransformPoint(c), Vector3.zero);
                for (int i = 0; i < 8; i++)
                    b.Encapsulate(t.TransformPoint(c + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z)));
                return b;
            }
            set { }
        }

        public Matrix4x4 localToWorldMatrix => transform.localToWorldMatrix;
        public Matrix4x4 worldToLocalMatrix => transform.worldToLocalMatrix;
    }

    public sealed class MeshFilter : Component
    {
        bool _ownMesh;
        Mesh _mesh;

        public Mesh sharedMesh
        {
            get => _mesh;
            set { _mesh = value; _ownMesh = false; }
        }

        // Like Unity: the first access duplicates the shared mesh for this filter alone.
        public Mesh mesh
        {
            get
            {
                if (_mesh == null) { _mesh = new Mesh(); _ownMesh = true; }
                if (!_ownMesh)
                {
                    var m = new Mesh { name = _mesh.name + " Instance" };
                    m.vertices = _mesh.vertices;
                    m.normals = _mesh.normals;
                    m.tangents = _mesh.tangents;
                    m.colors = _mesh.colors;
                    m.uv = _mesh.uv;
                    m.uv2 = _mesh.uv2;
                    m.indexFormat = _mesh.indexFormat;
                    m.subMeshCount = _mesh.subMeshCount;
                    for (int i = 0; i < _mesh.subMeshCount; i++) m.SetIndices(_mesh.GetIndices(i), _mesh.GetTopology(i), i, false);
                    m.bounds = _mesh.bounds;
                    _mesh = m;
                    _ownMesh = true;
                }
                return _mesh;
            }
            set => sharedMesh = value;
        }
    }

    public class MeshRenderer : Renderer
    {
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }

        public override Bounds localBounds { get => sharedMesh?.bounds ?? default; set { } }
    }

    public enum LineAlignment { View, TransformZ }

    public class LineRenderer : Renderer
    {
        Vector3[] _positions = new Vector3[2];

        public int positionCount
        {
            get => _positions.Length;
            set => Array.Resize(ref _positions, Math.Max(0, value));
        }

        public bool useWorldSpace { get; set; } = true;
        public bool loop { get; set; }
        public int numCapVertices { get; set; }
        public bool generateLightingData { get; set; }
        public LineAlignment alignment { get; set; } = LineAlignment.View;

        // Unity's widthMultiplier scales the width curve; the curve here is just start/end.
        float _widthMultiplier = 1f;
        public float widthMultiplier
        {
            get => _widthMultiplier;
            set => _widthMultiplier = value;
        }

        public void SetPosition(int index, Vector3 position) => _positions[index] = position;
        public Vector3 GetPosition(int index) => _positions[index];

        public override Bounds bounds
        {
            get
            {
                if (_positions.Length == 0) return new Bounds(transform.position, Vector3.zero);
                Vector3 P(Vector3 p) => useWorldSpace ? p : transform.TransformPoint(p);
                var b = new Bounds(P(_positions[0]), Vector3.zero);
                foreach (var p in _positions) b.Encapsulate(P(p));
                return b;
            }
            set { }
        }
    }

    public enum LineTextureMode { Stretch, Tile, DistributePerSegment, RepeatPerSegment }
    public enum MotionVectorGenerationMode { Camera, Object, ForceNoMotion }

    public static class SystemInfo
    {
        public static bool supportsAsyncGPUReadback => true;
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum LightProbeUsage { Off = 0, BlendProbes = 1, UseProxyVolume = 2, CustomProvided = 4 }
    public enum ReflectionProbeUsage { Off, BlendProbes, BlendProbesAndSkybox, Simple }
}
