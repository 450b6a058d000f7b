// Stand-in for the Unity engine (UnityEngine): renderers and mesh filters as data holders (nothing is drawn).
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Renderer : Component
    {
        Material[] _shared = Array.Empty<Material>();
        readonly Dictionary<int, MaterialPropertyBlock> _blocks = new();

        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public bool receiveShadows { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;

        public Material sharedMaterial
        {
            get => _shared.Length > 0 ? _shared[0] : null;
            set
            {
                if (_shared.Length == 0) _shared = new Material[1];
                _shared[0] = value;
            }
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
    }

    public sealed class MeshFilter : Component
    {
        Mesh _mesh;

        public Mesh sharedMesh
        {
            get => _mesh;
            set => _mesh = value;
        }
    }

    public class MeshRenderer : Renderer
    {
    }

    public class LineRenderer : Renderer
    {
        Vector3[] _positions = new Vector3[2];

        public int positionCount
        {
            get => _positions.Length;
            set => Array.Resize(ref _positions, Math.Max(0, value));
        }

        public bool useWorldSpace { get; set; } = true;
        public int numCapVertices { get; set; }
        public bool generateLightingData { get; set; }

        // Unity's widthMultiplier scales the width curve; the curve here is just start/end.
        float _widthMultiplier = 1f;
        public float widthMultiplier
        {
            get => _widthMultiplier;
            set => _widthMultiplier = value;
        }

        public void SetPosition(int index, Vector3 position) => _positions[index] = position;
    }

    public static class SystemInfo
    {
        /// <summary>
        /// Always true in this stub, unlike Unity, where the value depends on the platform and
        /// graphics device in use.
        /// </summary>
        public static bool supportsAsyncGPUReadback => true;
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}
