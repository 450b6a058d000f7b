// Stand-in for Netcode for GameObjects (Unity.Netcode): byte buffers, bit packing and INetworkSerializable.
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Unity.Collections;

namespace Unity.Netcode
{
    // A growable byte buffer. Unmanaged values are stored as their little-endian bytes,
    // so a Vector3 is three floats, a bool one byte.
    public class FastBufferWriter : IDisposable
    {
        private byte[] _buffer;
        private readonly int _maxSize;

        /// <summary>
        /// The allocator argument is ignored in this stub, which keeps a managed array, while
        /// Netcode allocates native memory with it.
        /// </summary>
        public FastBufferWriter(int size, Allocator allocator, int maxSize = -1)
        {
            _buffer = new byte[Math.Max(size, 1)];
            _maxSize = Math.Max(size, maxSize);
        }

        public int Length { get; private set; }

        public void WriteValueSafe<T>(in T value) where T : unmanaged
        {
            int n = Unsafe.SizeOf<T>();
            MemoryMarshal.Write(Reserve(n), in value);
        }

        internal void WriteByte(byte b) => Reserve(1)[0] = b;

        private Span<byte> Reserve(int n)
        {
            if (_buffer == null) throw new ObjectDisposedException(nameof(FastBufferWriter));
            if (Length + n > _maxSize) throw new OverflowException("Writing past the end of the buffer");
            if (Length + n > _buffer.Length) Array.Resize(ref _buffer, Math.Min(_maxSize, Math.Max(Length + n, _buffer.Length * 2)));
            var span = _buffer.AsSpan(Length, n);
            Length += n;
            return span;
        }

        public byte[] ToArray() => _buffer.AsSpan(0, Length).ToArray();

        /// <summary>
        /// Dispose only drops the array here, while Netcode frees the native memory, which leaks if
        /// a writer is never disposed.
        /// </summary>
        public void Dispose() => _buffer = null;
    }

    public class FastBufferReader : IDisposable
    {
        private byte[] _buffer;

        public FastBufferReader(byte[] buffer, Allocator allocator) => _buffer = (byte[])buffer.Clone();

        public int Position { get; private set; }

        public void ReadValueSafe<T>(out T value) where T : unmanaged
        {
            value = MemoryMarshal.Read<T>(Take(Unsafe.SizeOf<T>()));
        }

        internal byte ReadByte() => Take(1)[0];

        private ReadOnlySpan<byte> Take(int n)
        {
            if (_buffer == null) throw new ObjectDisposedException(nameof(FastBufferReader));
            if (Position + n > _buffer.Length) throw new OverflowException("Reading past the end of the buffer");
            var span = _buffer.AsSpan(Position, n);
            Position += n;
            return span;
        }

        public void Dispose() => _buffer = null;
    }

    // Variable-length integers: 7 bits a byte, the high bit marks that more follow; signed values zig-zagged.
    public static class BytePacker
    {
        public static void WriteValueBitPacked(FastBufferWriter writer, int value) =>
            WriteValueBitPacked(writer, (ulong)(uint)((value << 1) ^ (value >> 31)));

        public static void WriteValueBitPacked(FastBufferWriter writer, ulong value)
        {
            while (value >= 0x80)
            {
                writer.WriteByte((byte)(value | 0x80));
                value >>= 7;
            }
            writer.WriteByte((byte)value);
        }
    }

    public static class ByteUnpacker
    {
        public static void ReadValueBitPacked(FastBufferReader reader, out int value)
        {
            ReadValueBitPacked(reader, out ulong raw);
            uint u = (uint)raw;
            value = (int)(u >> 1) ^ -(int)(u & 1);
        }

        public static void ReadValueBitPacked(FastBufferReader reader, out ulong value)
        {
            value = 0;
            for (int shift = 0; ; shift += 7)
            {
                byte b = reader.ReadByte();
                value |= (ulong)(b & 0x7F) << shift;
                if (b < 0x80) return;
            }
        }
    }

    public interface IReaderWriter
    {
    }

    public interface INetworkSerializable
    {
        void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter;
    }

    /// <summary>
    /// SerializeValue leaves the value untouched in this stub, whereas Netcode reads it from the
    /// buffer or writes it to the buffer.
    /// </summary>
    public struct BufferSerializer<TReaderWriter> where TReaderWriter : IReaderWriter
    {
        // Nothing here builds one: RPCs run with their arguments as they are, so there is no buffer to serialize into.
        public void SerializeValue<T>(ref T value) where T : unmanaged { }
    }
}
