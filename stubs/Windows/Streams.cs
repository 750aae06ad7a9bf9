// Stands in for the Windows Runtime's streams, stream sockets and RFCOMM trigger details on this machine,
// over System.IO streams and a connected System.Net.Sockets socket.
using System.Net.Sockets;
using System.Text;
using Windows.Networking.Sockets;
using Windows.Storage.Streams;

namespace Windows.Storage.Streams
{
    public enum InputStreamOptions { None, Partial }
    /// <summary>
    /// Windows' UnicodeEncoding also has Utf16LE and Utf16BE, but this stub offers only Utf8.
    /// DataWriter.WriteString always encodes UTF-8, whatever the property holds.
    /// </summary>
    public enum UnicodeEncoding { Utf8 }

    public interface IInputStream : IDisposable { }
    public interface IOutputStream : IDisposable { }
    public interface IRandomAccessStream : IInputStream, IOutputStream
    {
        ulong Size { get; set; }
    }

    internal sealed class NetStream : IRandomAccessStream
    {
        internal NetStream(Stream inner) { Inner = inner; }
        internal Stream Inner { get; }
        public ulong Size { get => (ulong)Inner.Length; set => Inner.SetLength((long)value); }
        public void Dispose() => Inner.Dispose();
    }

    public sealed class DataReaderLoadOperation
    {
        private readonly Func<CancellationToken, Task<uint>> load;
        internal DataReaderLoadOperation(Func<CancellationToken, Task<uint>> load) { this.load = load; }
        public Task<uint> AsTask(CancellationToken cancellation) => load(cancellation);
    }

    public sealed class DataReader : IDisposable
    {
        private readonly IInputStream input;
        private readonly Queue<byte> loaded = new Queue<byte>();

        public DataReader(IInputStream input) { this.input = input; }

        public InputStreamOptions InputStreamOptions { get; set; }

        /// <summary>With Partial, returns what has arrived (0 at the end of the stream); else waits for count bytes or the end.</summary>
        public DataReaderLoadOperation LoadAsync(uint count)
        {
            return new DataReaderLoadOperation(async cancellation =>
            {
                var buffer = new byte[count];
                int total = 0;
                while (total < count)
                {
                    // Windows' DataReader takes any IInputStream, but this stub casts to its own
                    // NetStream. It therefore works only over the streams this StreamSocket hands
                    // out, and DataWriter does the same for output.
                    int read = await ((NetStream)input).Inner.ReadAsync(buffer.AsMemory(total), cancellation);
                    total += read;
                    if (read == 0 || InputStreamOptions == InputStreamOptions.Partial) break;
                }
                for (int i = 0; i < total; i++) loaded.Enqueue(buffer[i]);
                return (uint)total;
            });
        }

        public byte ReadByte() => loaded.Dequeue();

        public void Dispose() => input.Dispose();
    }

    public sealed class DataWriter : IDisposable
    {
        private IOutputStream output;
        private readonly MemoryStream pending = new MemoryStream();

        public DataWriter(IOutputStream output) { this.output = output; }

        public UnicodeEncoding UnicodeEncoding { get; set; }

        public void WriteBytes(byte[] value) => pending.Write(value);

        public uint WriteString(string value)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(value);
            pending.Write(bytes);
            return (uint)bytes.Length;
        }

        public async Task<uint> StoreAsync()
        {
            byte[] bytes = pending.ToArray();
            pending.SetLength(0);
            await ((NetStream)output).Inner.WriteAsync(bytes);
            return (uint)bytes.Length;
        }

        public async Task<bool> FlushAsync()
        {
            await ((NetStream)output).Inner.FlushAsync();
            return true;
        }

        public IOutputStream DetachStream()
        {
            IOutputStream detached = output;
            output = null;
            return detached;
        }

        public void Dispose() => output?.Dispose();
    }
}

namespace Windows.Networking.Sockets
{
    public sealed class StreamSocket : IDisposable
    {
        private readonly NetStream stream;

        /// <summary>The host hands in a connected socket; disposing closes it.</summary>
        public StreamSocket(Socket connected) { stream = new NetStream(new NetworkStream(connected, true)); }

        public IInputStream InputStream => stream;
        public IOutputStream OutputStream => stream;
        public void Dispose() => stream.Dispose();
    }
}

namespace Windows.Devices.Bluetooth.Background
{
    public sealed class RfcommConnectionTriggerDetails
    {
        public RfcommConnectionTriggerDetails(StreamSocket socket) { Socket = socket; }
        public StreamSocket Socket { get; }
    }
}
