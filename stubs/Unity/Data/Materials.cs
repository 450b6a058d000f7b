// Stand-in for the Unity engine (UnityEngine): Shader, Material and MaterialPropertyBlock storing what is set on them.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Materials and property blocks only store values by property id, and nothing is rendered from
    /// them.
    /// </summary>
    public sealed class Shader : Object
    {
        static readonly Dictionary<string, int> Ids = new();
        static readonly Dictionary<string, Shader> Shaders = new();

        // Stable per name for the whole run, like the engine's property ids.
        public static int PropertyToID(string name)
        {
            lock (Ids)
            {
                if (!Ids.TryGetValue(name, out int id)) Ids[name] = id = Ids.Count + 1;
                return id;
            }
        }

        // Any name resolves: there is no shader library to miss from.
        public static Shader Find(string name)
        {
            // Unity's Shader.Find gives null for a name it cannot find. Here an unknown name makes
            // and caches a new Shader, so a caller's null check never fires.
            lock (Shaders)
            {
                if (!Shaders.TryGetValue(name, out var s)) Shaders[name] = s = new Shader { name = name };
                return s;
            }
        }
    }

    // Values set by property id; shared by Material and MaterialPropertyBlock.
    internal sealed class ShaderValues
    {
        internal readonly Dictionary<int, float> Floats = new();
        internal readonly Dictionary<int, Vector4> Vectors = new();
        internal readonly Dictionary<int, Texture> Textures = new();
        internal readonly Dictionary<int, Matrix4x4> Matrices = new();

        internal void Clear()
        {
            Floats.Clear(); Vectors.Clear(); Textures.Clear(); Matrices.Clear();
        }

        internal void CopyFrom(ShaderValues o)
        {
            Clear();
            foreach (var kv in o.Floats) Floats[kv.Key] = kv.Value;
            foreach (var kv in o.Vectors) Vectors[kv.Key] = kv.Value;
            foreach (var kv in o.Textures) Textures[kv.Key] = kv.Value;
            foreach (var kv in o.Matrices) Matrices[kv.Key] = kv.Value;
        }

        internal static Vector4 V(Color c) => new(c.r, c.g, c.b, c.a);
        internal static Color C(Vector4 v) => new(v.x, v.y, v.z, v.w);
    }

    public class Material : Object
    {
        internal readonly ShaderValues _values = new();
        readonly HashSet<string> _keywords = new();
        int _renderQueue = -1;

        public Material(Shader shader) => this.shader = shader;

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            CopyPropertiesFromMaterial(source);
        }

        public Shader shader { get; set; }
        public bool enableInstancing { get; set; }
        public bool doubleSidedGI { get; set; }
        public MaterialGlobalIlluminationFlags globalIlluminationFlags { get; set; } = MaterialGlobalIlluminationFlags.EmissiveIsBlack;

        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public void SetColor(int nameID, Color value) => _values.Vectors[nameID] = ShaderValues.V(value);

        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public void SetFloat(int nameID, float value) => _values.Floats[nameID] = value;

        public void SetTexture(string name, Texture value) => SetTexture(Shader.PropertyToID(name), value);
        public void SetTexture(int nameID, Texture value) => _values.Textures[nameID] = value;

        public void EnableKeyword(string keyword) => _keywords.Add(keyword);

        public string[] shaderKeywords
        {
            get => _keywords.ToArray();
            set { _keywords.Clear(); foreach (var k in value ?? Array.Empty<string>()) _keywords.Add(k); }
        }

        public void CopyPropertiesFromMaterial(Material mat)
        {
            _values.CopyFrom(mat._values);
            shaderKeywords = mat.shaderKeywords;
            _renderQueue = mat._renderQueue;
            enableInstancing = mat.enableInstancing;
            doubleSidedGI = mat.doubleSidedGI;
            globalIlluminationFlags = mat.globalIlluminationFlags;
        }
    }

    [Flags]
    public enum MaterialGlobalIlluminationFlags { None = 0, RealtimeEmissive = 1, BakedEmissive = 2, EmissiveIsBlack = 4, AnyEmissive = 3 }

    public sealed class MaterialPropertyBlock
    {
        internal readonly ShaderValues _values = new();

        public void Clear() => _values.Clear();

        public void SetColor(int nameID, Color value) => _values.Vectors[nameID] = ShaderValues.V(value);
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public Color GetColor(int nameID) => _values.Vectors.TryGetValue(nameID, out var v) ? ShaderValues.C(v) : default;
    }
}
