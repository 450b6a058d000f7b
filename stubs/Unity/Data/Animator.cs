// Stand-in for the Unity engine (UnityEngine): Animator remembering the state of each layer.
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

    public struct AnimatorStateInfo
    {
        internal int _name;
        internal float _normalizedTime;

        public int shortNameHash => _name;
        public float normalizedTime => _normalizedTime;
    }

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

        readonly Dictionary<int, Layer> _layers = new();
        // State names known per layer (added by whoever builds the animator, or by playing them).
        readonly Dictionary<int, HashSet<int>> _states = new();

        public float speed { get; set; } = 1f;
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }

        // Parameters and triggers are remembered; a trigger stays set until reset.
        readonly Dictionary<string, bool> _bools = new();
        readonly HashSet<string> _triggers = new();

        public void SetBool(string name, bool value) => _bools[name] = value;
        public bool GetBool(string name) => _bools.TryGetValue(name, out var v) && v;
        public void SetTrigger(string name) => _triggers.Add(name);
        public void ResetTrigger(string name) => _triggers.Remove(name);

        HashSet<int> Known(int layer) => _states.TryGetValue(layer, out var s) ? s : _states[layer] = new HashSet<int>();

        public bool HasState(int layerIndex, int stateID)
        {
            if (Known(layerIndex).Contains(stateID)) return true;
            return runtimeAnimatorController != null && runtimeAnimatorController.states.TryGetValue(layerIndex, out var names)
                   && names.Any(n => StringToHash(n) == stateID);
        }

        Layer L(int layer) => _layers.TryGetValue(layer, out var l) ? l : _layers[layer] = new Layer();

        static float Now => Time.time;

        // No clip lengths are known here: every state lasts a second.
        float Length(int state) => 1f;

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
            Settle(l);
        }

        AnimatorStateInfo Info(int state, float start)
        {
            float len = Length(state);
            return new AnimatorStateInfo
            {
                _name = state,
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
