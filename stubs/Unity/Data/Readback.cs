// Stand-in for the Unity engine (UnityEngine.Rendering, Unity.Collections): GPU readback of a texture's pixels into a NativeArray.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Unity.Collections;

namespace Unity.Collections
{
    /// <summary>
    /// A managed array stands in for native memory. A readback copies the texture's pixels through
    /// Texture.ReadPixel when the request is made, and mipIndex, z and depth are ignored.
    /// </summary>
    public enum Allocator { Invalid = 0, None = 1, Temp = 2, TempJob = 3, Persistent = 4, AudioKernel = 5, Domain = 6 }

    // A managed array behind the native-array surface.
    public struct NativeArray<T> : IDisposable, IEnumerable<T>, IEquatable<NativeArray<T>> where T : struct
    {
        T[] _items;

        internal static NativeArray<T> Wrap(T[] items) => new() { _items = items };

        public T this[int index]
        {
            get => _items[index];
            set => _items[index] = value;
        }

        public void Dispose() => _items = null;

        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)(_items ?? Array.Empty<T>())).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public bool Equals(NativeArray<T> other) => ReferenceEquals(_items, other._items);
        public override bool Equals(object obj) => obj is NativeArray<T> o && Equals(o);
        public override int GetHashCode() => _items?.GetHashCode() ?? 0;
    }
}

namespace UnityEngine.Rendering
{
    // The request copies the pixels when made and is done from the next frame on, like a GPU round trip.
    public struct AsyncGPUReadbackRequest
    {
        internal sealed class State
        {
            internal byte[] Data;
            internal int RequestFrame;
            internal bool Error, Done;
            internal Action<AsyncGPUReadbackRequest> Callback;
        }

        internal State _state;

        public bool done
        {
            get
            {
                if (_state == null) return true;
                // Unity runs the callback itself once a readback finishes. Here it runs only when
                // done is read (through done, hasError, GetData or Update) on a frame after the
                // request.
                if (!_state.Done && Time.frameCount != _state.RequestFrame) Finish();
                return _state.Done;
            }
        }

        public bool hasError => _state == null || (done && _state.Error);

        void Finish()
        {
            _state.Done = true;
            _state.Callback?.Invoke(this);
        }

        public void Update() => _ = done;

        public NativeArray<T> GetData<T>(int layer = 0) where T : struct
        {
            if (!done || hasError) throw new InvalidOperationException("Cannot access the data as it is not available");
            return NativeArray<T>.Wrap(MemoryMarshal.Cast<byte, T>(_state.Data).ToArray());
        }
    }

    public static class AsyncGPUReadback
    {
        public static AsyncGPUReadbackRequest Request(Texture src, int mipIndex, int x, int width, int y, int height, int z, int depth,
            TextureFormat dstFormat, Action<AsyncGPUReadbackRequest> callback = null)
        {
            var state = new AsyncGPUReadbackRequest.State
            {
                RequestFrame = Time.frameCount, Callback = callback,
            };
            if (src == null || x < 0 || y < 0 || width <= 0 || height <= 0 || x + width > src.width || y + height > src.height
                || !TryEncode(src, x, y, width, height, dstFormat, out state.Data))
                state.Error = true;
            return new AsyncGPUReadbackRequest { _state = state };
        }

        // Rows bottom-up from (x, y), packed in the destination format.
        static bool TryEncode(Texture src, int x, int y, int w, int h, TextureFormat format, out byte[] data)
        {
            int size = format switch
            {
                TextureFormat.RGBA32 or TextureFormat.ARGB32 or TextureFormat.BGRA32 => 4,
                TextureFormat.RGB24 => 3,
                TextureFormat.R8 or TextureFormat.Alpha8 => 1,
                TextureFormat.RGBAHalf => 8,
                TextureFormat.RGBAFloat => 16,
                TextureFormat.RFloat => 4,
                _ => 0,
            };
            data = null;
            if (size == 0) return false;
            data = new byte[w * h * size];
            var span = data.AsSpan();
            for (int row = 0; row < h; row++)
                for (int col = 0; col < w; col++)
                {
                    Color c = src.ReadPixel(x + col, y + row);
                    Color32 b = c;
                    var o = span.Slice((row * w + col) * size, size);
                    switch (format)
                    {
                        case TextureFormat.RGBA32: o[0] = b.r; o[1] = b.g; o[2] = b.b; o[3] = b.a; break;
                        case TextureFormat.ARGB32: o[0] = b.a; o[1] = b.r; o[2] = b.g; o[3] = b.b; break;
                        case TextureFormat.BGRA32: o[0] = b.b; o[1] = b.g; o[2] = b.r; o[3] = b.a; break;
                        case TextureFormat.RGB24: o[0] = b.r; o[1] = b.g; o[2] = b.b; break;
                        case TextureFormat.R8: o[0] = b.r; break;
                        case TextureFormat.Alpha8: o[0] = b.a; break;
                        case TextureFormat.RGBAHalf:
                            MemoryMarshal.Write(o, (Half)c.r); MemoryMarshal.Write(o.Slice(2), (Half)c.g);
                            MemoryMarshal.Write(o.Slice(4), (Half)c.b); MemoryMarshal.Write(o.Slice(6), (Half)c.a);
                            break;
                        case TextureFormat.RGBAFloat:
                            MemoryMarshal.Write(o, c.r); MemoryMarshal.Write(o.Slice(4), c.g);
                            MemoryMarshal.Write(o.Slice(8), c.b); MemoryMarshal.Write(o.Slice(12), c.a);
                            break;
                        case TextureFormat.RFloat: MemoryMarshal.Write(o, c.r); break;
                    }
                }
            return true;
        }
    }
}
