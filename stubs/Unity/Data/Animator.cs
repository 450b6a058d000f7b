// Stand-in for the Unity engine (UnityEngine): Animator remembering its parameters, triggers and the state of each layer.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace UnityEngine
{
    public class RuntimeAnimatorController : Object
    {
        // State names per layer, so that Animator.HasState can answer.
        public readonly Dictionary<int, List<string>> states = new();
    }

    public class AnimatorOverrideController : RuntimeAnimatorController
    {
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
    }

    public struct AnimatorStateInfo
    {
        internal int _name;
        internal float _normalizedTime, _length, _speed;
        internal bool _loop;

        public int shortNameHash => _name;
        public float normalizedTime => _normalizedTime;
        public float length => _length;
        public float speed => _speed;
        public bool loop => _loop;
    }

    public enum AnimatorCullingMode { AlwaysAnimate, CullUpdateTransforms, CullCompletely }
    public enum AnimatorUpdateMode { Normal, AnimatePhysics, UnscaledTime }

    public class Animator : Behaviour
    {
        static readonly uint[] CrcTable = Enumerable.Range(0, 256).Select(n =>
        {
            uint c = (uint)n;
            for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
            return c;
        }).ToArray();

        // CRC-32 of the name, as the engine hashes state and parameter names.
        public static int StringToHash(string name)
        {
            uint crc = 0xFFFFFFFFu;
            foreach (byte b in Encoding.UTF8.GetBytes(name ?? "")) crc = CrcTable[(crc ^ b) & 0xFF] ^ (crc >> 8);
            return (int)~crc;
        }

        // One layer's playback: the current state and, during a cross-fade, the next one.
        sealed class Layer
        {
            internal int Current, Next;
            internal float CurrentStart, NextStart, FadeStart, FadeDuration;
            internal bool Fading;
        }

        readonly Dictionary<int, bool> _bools = new();
        readonly Dictionary<int, float> _floats = new();
        readonly Dictionary<int, int> _ints = new();
        readonly HashSet<int> _triggers = new();
        readonly Dictionary<int, string> _names = new();
        readonly Dictionary<int, Layer> _layers = new();
        // State names known per layer (added by whoever builds the animator, or by playing them).
        readonly Dictionary<int, HashSet<int>> _states = new();
        readonly Dictionary<int, float> _lengths = new();

        // Every Play/CrossFade, in order, by state name when known: what the code asked the animator to do.
        public readonly List<string> playedStates = new();

        public float speed { get; set; } = 1f;
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public int layerCount => Math.Max(1, _layers.Count == 0 ? 1 : _layers.Keys.Max() + 1);

        int Hash(string name)
        {
            int h = StringToHash(name);
            _names[h] = name;
            return h;
        }

        public string NameOf(int hash) => _names.TryGetValue(hash, out var n) ? n : hash.ToString();

        public void SetBool(string name, bool value) => _bools[Hash(name)] = value;
        public void SetBool(int id, bool value) => _bools[id] = value;
        public bool GetBool(string name) => GetBool(Hash(name));
        public bool GetBool(int id) => _bools.TryGetValue(id, out var v) && v;

        public void SetFloat(string name, float value) => _floats[Hash(name)] = value;
        public void SetFloat(int id, float value) => _floats[id] = value;
        public void SetFloat(string name, float value, float dampTime, float deltaTime) => SetFloat(name, value);
        public float GetFloat(string name) => GetFloat(Hash(name));
        public float GetFloat(int id) => _floats.TryGetValue(id, out var v) ? v : 0f;

        public void SetInteger(string name, int value) => _ints[Hash(name)] = value;
        public void SetInteger(int id, int value) => _ints[id] = value;
        public int GetInteger(string name) => GetInteger(Hash(name));
        public int GetInteger(int id) => _ints.TryGetValue(id, out var v) ? v : 0;

        // A trigger stays set until something consumes or resets it.
        public void SetTrigger(string name) => _triggers.Add(Hash(name));
        public void SetTrigger(int id) => _triggers.Add(id);
        public void ResetTrigger(string name) => _triggers.Remove(Hash(name));
        public void ResetTrigger(int id) => _triggers.Remove(id);
        public bool IsTriggerSet(string name) => _triggers.Contains(StringToHash(name));
        public bool IsTriggerSet(int id) => _triggers.Contains(id);

        HashSet<int> Known(int layer) => _states.TryGetValue(layer, out var s) ? s : _states[layer] = new HashSet<int>();

        public bool HasState(int layerIndex, int stateID)
        {
            if (Known(layerIndex).Contains(stateID)) return true;
            return runtimeAnimatorController != null && runtimeAnimatorController.states.TryGetValue(layerIndex, out var names)
                   && names.Any(n => StringToHash(n) == stateID);
        }

        Layer L(int layer) => _layers.TryGetValue(layer, out var l) ? l : _layers[layer] = new Layer();

        static float Now => Time.time;

        float Length(int state) => _lengths.TryGetValue(state, out var len) && len > 0 ? len : 1f;

        // A finished cross-fade hands over to the next state.
        void Settle(Layer l)
        {
            if (l.Fading && Now - l.FadeStart >= l.FadeDuration)
            {
                l.Current = l.Next;
                l.CurrentStart = l.NextStart;
                l.Next = 0;
                l.Fading = false;
            }
        }

        void Record(int state)
        {
            playedStates.Add(NameOf(state));
        }

        public void Play(string stateName, int layer = -1, float normalizedTime = float.NegativeInfinity) => Play(Hash(stateName), layer, normalizedTime);

        public void Play(int stateNameHash, int layer = -1, float normalizedTime = float.NegativeInfinity)
        {
            var l = L(Math.Max(0, layer));
            float t = float.IsNegativeInfinity(normalizedTime) ? 0f : normalizedTime;
            l.Current = stateNameHash;
            l.CurrentStart = Now - t * Length(stateNameHash) / Math.Max(1e-6f, speed);
            l.Fading = false;
            Known(Math.Max(0, layer)).Add(stateNameHash);
            Record(stateNameHash);
        }

        public void PlayInFixedTime(string stateName, int layer = -1, float fixedTime = float.NegativeInfinity) =>
            PlayInFixedTime(Hash(stateName), layer, fixedTime);

        public void PlayInFixedTime(int stateNameHash, int layer = -1, float fixedTime = float.NegativeInfinity) =>
            Play(stateNameHash, layer, float.IsNegativeInfinity(fixedTime) ? 0f : fixedTime / Length(stateNameHash));

        public void CrossFadeInFixedTime(string stateName, float fixedTransitionDuration, int layer = -1, float fixedTimeOffset = 0f) =>
            CrossFadeInFixedTime(Hash(stateName), fixedTransitionDuration, layer, fixedTimeOffset);

        public void CrossFadeInFixedTime(int stateHashName, float fixedTransitionDuration, int layer = -1, float fixedTimeOffset = 0f)
        {
            var l = L(Math.Max(0, layer));
            Settle(l);
            l.Next = stateHashName;
            l.NextStart = Now - fixedTimeOffset;
            l.FadeStart = Now;
            l.FadeDuration = Math.Max(0f, fixedTransitionDuration);
            l.Fading = true;
            Known(Math.Max(0, layer)).Add(stateHashName);
            Record(stateHashName);
            Settle(l);
        }

        public void CrossFade(string stateName, float normalizedTransitionDuration, int layer = -1, float normalizedTimeOffset = float.NegativeInfinity) =>
            CrossFade(Hash(stateName), normalizedTransitionDuration, layer, normalizedTimeOffset);

        public void CrossFade(int stateHashName, float normalizedTransitionDuration, int layer = -1, float normalizedTimeOffset = float.NegativeInfinity)
        {
            var l = L(Math.Max(0, layer));
            Settle(l);
            float duration = normalizedTransitionDuration * Length(l.Current);
            float offset = float.IsNegativeInfinity(normalizedTimeOffset) ? 0f : normalizedTimeOffset * Length(stateHashName);
            CrossFadeInFixedTime(stateHashName, duration, layer, offset);
        }

        AnimatorStateInfo Info(int state, float start)
        {
            float len = Length(state);
            return new AnimatorStateInfo
            {
                _name = state,
                _length = len,
                _speed = speed,
                _normalizedTime = state == 0 ? 0f : (Now - start) * speed / len,
            };
        }

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex)
        {
            var l = L(layerIndex);
            Settle(l);
            return Info(l.Current, l.CurrentStart);
        }

        public AnimatorStateInfo GetNextAnimatorStateInfo(int layerIndex)
        {
            var l = L(layerIndex);
            Settle(l);
            return l.Fading ? Info(l.Next, l.NextStart) : default;
        }
    }
}
