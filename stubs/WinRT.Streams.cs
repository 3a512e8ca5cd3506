// Stand-in for WinRT's Windows.Storage.Streams: byte buffers, DataReader / DataWriter and the
// read-only streams that a media thumbnail opens. Only what the program calls.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Windows.Foundation;

namespace Windows.Storage.Streams
{
    public interface IBuffer { }

    public interface IInputStream : IDisposable { }

    public interface IRandomAccessStreamWithContentType : IInputStream
    {
        ulong Size { get; }
    }

    public interface IRandomAccessStreamReference
    {
        IAsyncOperation<IRandomAccessStreamWithContentType> OpenReadAsync();
    }

    /// <summary>A buffer over a byte array; the stand-ins hand these around.</summary>
    public sealed class ByteBuffer : IBuffer
    {
        public readonly byte[] Bytes;
        public ByteBuffer(byte[] bytes) { Bytes = bytes ?? new byte[0]; }
    }

    /// <summary>A read-only stream over bytes, as a thumbnail reference opens it.</summary>
    public sealed class ByteStream : IRandomAccessStreamWithContentType
    {
        public readonly byte[] Bytes;
        public ByteStream(byte[] bytes) { Bytes = bytes ?? new byte[0]; }
        public ulong Size { get { return (ulong)Bytes.Length; } }
        public void Dispose() { }   // an array holds nothing to close
    }

    public sealed class DataReaderLoadOperation : AsyncOp<uint>
    {
        public DataReaderLoadOperation(Task<uint> task) : base(task) { }
    }

    public sealed class DataReader : IDisposable
    {
        readonly List<byte> pending = new List<byte>();
        readonly ByteStream source;
        int sourceAt;

        /// <summary>
        /// Only a ByteStream is read. For any other stream LoadAsync loads 0 bytes, and FromBuffer
        /// gives an empty reader for anything but a ByteBuffer, while WinRT's DataReader reads any
        /// input stream or buffer.
        /// </summary>
        public DataReader(IInputStream stream) { source = stream as ByteStream; }

        public static DataReader FromBuffer(IBuffer buffer)
        {
            var reader = new DataReader(null);
            var bytes = buffer as ByteBuffer;
            if (bytes != null) reader.pending.AddRange(bytes.Bytes);
            return reader;
        }

        public uint UnconsumedBufferLength { get { return (uint)pending.Count; } }

        public DataReaderLoadOperation LoadAsync(uint count)
        {
            uint taken = 0;
            if (source != null)
            {
                taken = (uint)Math.Min(count, source.Bytes.Length - sourceAt);
                for (int i = 0; i < taken; i++) pending.Add(source.Bytes[sourceAt + i]);
                sourceAt += (int)taken;
            }
            return new DataReaderLoadOperation(Task.FromResult(taken));
        }

        public void ReadBytes(byte[] value)
        {
            if (value.Length > pending.Count) throw new InvalidOperationException("Not enough data loaded.");
            pending.CopyTo(0, value, 0, value.Length);
            pending.RemoveRange(0, value.Length);
        }

        public void Dispose() { pending.Clear(); }
    }

    public sealed class DataWriter
    {
        readonly List<byte> written = new List<byte>();

        public void WriteBytes(byte[] value) { written.AddRange(value); }

        public IBuffer DetachBuffer()
        {
            var buffer = new ByteBuffer(written.ToArray());
            written.Clear();
            return buffer;
        }
    }
}
