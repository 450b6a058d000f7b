// Stand-in for the Unity engine (UnityEngine): Shader, Material and MaterialPropertyBlock storing what is set on them.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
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
            lock (Shaders)
            {
                if (!Shaders.TryGetValue(name, out var s)) Shaders[name] = s = new Shader { name = name };
                return s;
            }
        }

        public int renderQueue { get; set; } = 2000;

        // HDRP and URP name their main colour and texture differently from the built-in pipeline.
        internal bool IsSrp => name.StartsWith("HDRP/") || name.StartsWith("HDRenderPipeline/") || name.StartsWith("Universal Render Pipeline/");
        internal string MainColor => IsSrp ? "_BaseColor" : "_Color";
        internal string MainTexture => name.StartsWith("Universal Render Pipeline/") ? "_BaseMap" : IsSrp ? "_BaseColorMap" : "_MainTex";
    }

    // Values set by property id; shared by Material and MaterialPropertyBlock.
    internal sealed class ShaderValues
    {
        internal readonly Dictionary<int, float> Floats = new();
        internal readonly Dictionary<int, Vector4> Vectors = new();
        internal readonly Dictionary<int, Texture> Textures = new();
        internal readonly Dictionary<int, Matrix4x4> Matrices = new();

        internal bool Has(int id) => Floats.ContainsKey(id) || Vectors.ContainsKey(id) || Textures.ContainsKey(id) || Matrices.ContainsKey(id);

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

        // -1 means "the shader's own queue", as in Unity.
        public int renderQueue
        {
            get => _renderQueue >= 0 ? _renderQueue : shader != null ? shader.renderQueue : 2000;
            set => _renderQueue = value;
        }

        string MainColorName => shader != null ? shader.MainColor : "_Color";
        string MainTextureName => shader != null ? shader.MainTexture : "_MainTex";

        public Color color
        {
            get => _values.Vectors.TryGetValue(Shader.PropertyToID(MainColorName), out var v) ? ShaderValues.C(v) : Color.white;
            set => SetColor(MainColorName, value);
        }

        public Texture mainTexture { get => GetTexture(MainTextureName); set => SetTexture(MainTextureName, value); }

        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));
        public bool HasProperty(int nameID) => _values.Has(nameID)
            || nameID == Shader.PropertyToID(MainColorName) || nameID == Shader.PropertyToID(MainTextureName);

        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public void SetColor(int nameID, Color value) => _values.Vectors[nameID] = ShaderValues.V(value);
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public Color GetColor(int nameID) => nameID == Shader.PropertyToID(MainColorName) ? color
            : _values.Vectors.TryGetValue(nameID, out var v) ? ShaderValues.C(v) : default;

        public void SetVector(string name, Vector4 value) => SetVector(Shader.PropertyToID(name), value);
        public void SetVector(int nameID, Vector4 value) => _values.Vectors[nameID] = value;
        public Vector4 GetVector(string name) => GetVector(Shader.PropertyToID(name));
        public Vector4 GetVector(int nameID) => _values.Vectors.TryGetValue(nameID, out var v) ? v : default;

        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public void SetFloat(int nameID, float value) => _values.Floats[nameID] = value;
        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
        public float GetFloat(int nameID) => _values.Floats.TryGetValue(nameID, out var v) ? v : 0f;

        // Unity keeps "int" properties as floats.
        public void SetInt(string name, int value) => SetFloat(name, value);
        public void SetInt(int nameID, int value) => SetFloat(nameID, value);
        public int GetInt(string name) => (int)GetFloat(name);
        public int GetInt(int nameID) => (int)GetFloat(nameID);
        public void SetInteger(string name, int value) => SetFloat(name, value);
        public void SetInteger(int nameID, int value) => SetFloat(nameID, value);
        public int GetInteger(string name) => (int)GetFloat(name);
        public int GetInteger(int nameID) => (int)GetFloat(nameID);

        public void SetMatrix(string name, Matrix4x4 value) => _values.Matrices[Shader.PropertyToID(name)] = value;
        public void SetMatrix(int nameID, Matrix4x4 value) => _values.Matrices[nameID] = value;
        public Matrix4x4 GetMatrix(string name) => GetMatrix(Shader.PropertyToID(name));
        public Matrix4x4 GetMatrix(int nameID) => _values.Matrices.TryGetValue(nameID, out var v) ? v : default;

        public void SetTexture(string name, Texture value) => SetTexture(Shader.PropertyToID(name), value);
        public void SetTexture(int nameID, Texture value) => _values.Textures[nameID] = value;
        public Texture GetTexture(string name) => GetTexture(Shader.PropertyToID(name));
        public Texture GetTexture(int nameID) => _values.Textures.TryGetValue(nameID, out var t) ? t : null;
        public bool HasTexture(string name) => _values.Textures.ContainsKey(Shader.PropertyToID(name));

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

        public bool HasProperty(string name) => _values.Has(Shader.PropertyToID(name));
        public bool HasProperty(int nameID) => _values.Has(nameID);
        public bool HasColor(int nameID) => _values.Vectors.ContainsKey(nameID);
        public bool HasColor(string name) => HasColor(Shader.PropertyToID(name));
        public bool HasFloat(int nameID) => _values.Floats.ContainsKey(nameID);
        public bool HasFloat(string name) => HasFloat(Shader.PropertyToID(name));
        public bool HasTexture(int nameID) => _values.Textures.ContainsKey(nameID);
        public bool HasTexture(string name) => HasTexture(Shader.PropertyToID(name));

        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public void SetColor(int nameID, Color value) => _values.Vectors[nameID] = ShaderValues.V(value);
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public Color GetColor(int nameID) => _values.Vectors.TryGetValue(nameID, out var v) ? ShaderValues.C(v) : default;

        public void SetVector(string name, Vector4 value) => SetVector(Shader.PropertyToID(name), value);
        public void SetVector(int nameID, Vector4 value) => _values.Vectors[nameID] = value;
        public Vector4 GetVector(string name) => GetVector(Shader.PropertyToID(name));
        public Vector4 GetVector(int nameID) => _values.Vectors.TryGetValue(nameID, out var v) ? v : default;

        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public void SetFloat(int nameID, float value) => _values.Floats[nameID] = value;
        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
        public float GetFloat(int nameID) => _values.Floats.TryGetValue(nameID, out var v) ? v : 0f;

        public void SetInt(string name, int value) => SetFloat(name, value);
        public void SetInt(int nameID, int value) => SetFloat(nameID, value);
        public int GetInt(string name) => (int)GetFloat(name);
        public int GetInt(int nameID) => (int)GetFloat(nameID);

        public void SetMatrix(int nameID, Matrix4x4 value) => _values.Matrices[nameID] = value;
        public void SetMatrix(string name, Matrix4x4 value) => SetMatrix(Shader.PropertyToID(name), value);
        public Matrix4x4 GetMatrix(int nameID) => _values.Matrices.TryGetValue(nameID, out var v) ? v : default;

        public void SetTexture(string name, Texture value) => SetTexture(Shader.PropertyToID(name), value);
        public void SetTexture(int nameID, Texture value) => _values.Textures[nameID] = value;
        public Texture GetTexture(string name) => GetTexture(Shader.PropertyToID(name));
        public Texture GetTexture(int nameID) => _values.Textures.TryGetValue(nameID, out var t) ? t : null;
    }
}
