// Stand-in for the Unity engine (UnityEngine.Rendering, UnityEngine.Rendering.HighDefinition): post-processing volumes and HDRP light data.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine.Rendering
{
    public abstract class VolumeParameter
    {
        public bool overrideState { get; set; }
    }

    public class VolumeParameter<T> : VolumeParameter
    {
        protected T m_Value;

        public VolumeParameter() { }

        public VolumeParameter(T value, bool overrideState = false)
        {
            m_Value = value;
            this.overrideState = overrideState;
        }

        public virtual T value { get => m_Value; set => m_Value = value; }

        public static implicit operator T(VolumeParameter<T> prop) => prop.m_Value;
        public override string ToString() => $"{value} ({overrideState})";
    }

    public class BoolParameter : VolumeParameter<bool>
    {
        public BoolParameter(bool value, bool overrideState = false) : base(value, overrideState) { }
    }

    public class IntParameter : VolumeParameter<int>
    {
        public IntParameter(int value, bool overrideState = false) : base(value, overrideState) { }
    }

    public class ClampedIntParameter : IntParameter
    {
        public int min, max;
        public ClampedIntParameter(int value, int min, int max, bool overrideState = false) : base(value, overrideState) { this.min = min; this.max = max; }
        public override int value { get => m_Value; set => m_Value = Mathf.Clamp(value, min, max); }
    }

    public class FloatParameter : VolumeParameter<float>
    {
        public FloatParameter(float value, bool overrideState = false) : base(value, overrideState) { }
    }

    public class MinFloatParameter : FloatParameter
    {
        public float min;
        public MinFloatParameter(float value, float min, bool overrideState = false) : base(value, overrideState) => this.min = min;
        public override float value { get => m_Value; set => m_Value = Mathf.Max(value, min); }
    }

    public class Vector2Parameter : VolumeParameter<Vector2>
    {
        public Vector2Parameter(Vector2 value, bool overrideState = false) : base(value, overrideState) { }
    }

    public class TextureParameter : VolumeParameter<Texture>
    {
        public TextureParameter(Texture value, bool overrideState = false) : base(value, overrideState) { }
    }

    public class VolumeComponent : ScriptableObject
    {
        public bool active { get; set; } = true;

        // Its VolumeParameter fields, in declaration order.
        public IReadOnlyList<VolumeParameter> parameters => GetType()
            .GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
            .Where(f => typeof(VolumeParameter).IsAssignableFrom(f.FieldType))
            .Select(f => (VolumeParameter)f.GetValue(this)).Where(p => p != null).ToList();

        public void SetAllOverridesTo(bool state)
        {
            foreach (var p in parameters) p.overrideState = state;
        }
    }

    public class VolumeProfile : ScriptableObject
    {
        public List<VolumeComponent> components = new();
        public bool isDirty { get; set; }

        public T Add<T>(bool overrides = false) where T : VolumeComponent => (T)Add(typeof(T), overrides);

        public VolumeComponent Add(Type type, bool overrides = false)
        {
            if (Has(type)) throw new InvalidOperationException("Component already exists in the volume");
            var c = (VolumeComponent)CreateInstance(type);
            c.name = type.Name;
            c.SetAllOverridesTo(overrides);
            components.Add(c);
            isDirty = true;
            return c;
        }

        public bool Has<T>() where T : VolumeComponent => Has(typeof(T));
        public bool Has(Type type) => components.Any(c => c.GetType() == type);

        public bool TryGet<T>(out T component) where T : VolumeComponent => TryGet(typeof(T), out component);

        public bool TryGet<T>(Type type, out T component) where T : VolumeComponent
        {
            component = components.FirstOrDefault(c => c.GetType() == type) as T;
            return component != null;
        }

        public void Remove<T>() where T : VolumeComponent => Remove(typeof(T));

        public void Remove(Type type)
        {
            components.RemoveAll(c => c.GetType() == type);
            isDirty = true;
        }
    }

    public class Volume : MonoBehaviour
    {
        VolumeProfile _profile;

        public bool isGlobal = true;
        public float priority;
        public float weight = 1f;
        public VolumeProfile sharedProfile;

        // Like Unity: reading profile gives this volume its own copy of the shared one.
        public VolumeProfile profile
        {
            get
            {
                if (_profile != null) return _profile;
                var copy = ScriptableObject.CreateInstance<VolumeProfile>();
                if (sharedProfile != null)
                    foreach (var c in sharedProfile.components)
                    {
                        var clone = (VolumeComponent)ScriptableObject.CreateInstance(c.GetType());
                        clone.name = c.name;
                        clone.active = c.active;
                        CopyParameters(c, clone);
                        copy.components.Add(clone);
                    }
                return _profile = copy;
            }
            set => _profile = value;
        }

        static void CopyParameters(VolumeComponent from, VolumeComponent to)
        {
            foreach (var f in from.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                         .Where(f => typeof(VolumeParameter).IsAssignableFrom(f.FieldType)))
            {
                var src = f.GetValue(from);
                if (src == null) continue;
                var dst = f.GetValue(to);
                if (dst == null) continue;
                var valueProp = src.GetType().GetProperty("value");
                valueProp?.SetValue(dst, valueProp.GetValue(src));
                ((VolumeParameter)dst).overrideState = ((VolumeParameter)src).overrideState;
            }
        }
    }
}

namespace UnityEngine.Rendering.HighDefinition
{
    public sealed class ColorAdjustments : VolumeComponent
    {
        public FloatParameter postExposure = new(0f);
    }

    public enum LightUnit { Lumen, Candela, Lux, Nits, Ev100 }

    // HDRP's extra light settings; intensity goes through to the Light on the same object, as HDRP keeps them in step.
    public class HDAdditionalLightData : MonoBehaviour
    {
        float _intensity = 600f;

        Light Light => gameObject != null ? GetComponent<Light>() : null;

        public float intensity
        {
            get { var l = Light; return l != null ? l.intensity : _intensity; }
            set { _intensity = value; var l = Light; if (l != null) l.intensity = value; }
        }

        public Color color
        {
            get { var l = Light; return l != null ? l.color : Color.white; }
            set { var l = Light; if (l != null) l.color = value; }
        }

        public LightUnit lightUnit { get; set; } = LightUnit.Lumen;

        public void SetIntensity(float intensity) => this.intensity = intensity;
        public void SetIntensity(float intensity, LightUnit unit) { lightUnit = unit; this.intensity = intensity; }
        public void SetColor(Color color, float colorTemperature = -1f) => this.color = color;
    }
}
