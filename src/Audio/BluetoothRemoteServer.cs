/*
 * Serves a line-based JSON protocol over one Bluetooth stream socket. RunAsync first sends a
 * "connected" event with the current state. It then splits incoming bytes into lines with
 * RemoteLineReader, passes each parsed object to the execute delegate and writes back the
 * response. NotifyStateAsync may run concurrently to push "state" events, so all writes go through
 * SendAsync, which serializes them with a semaphore. Dispose marks the server closed and disposes
 * the socket, which ends the read loop; RunAsync then disposes the reader and writer itself.
 */
using System;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Windows.Data.Json;
using Windows.Networking.Sockets;
using Windows.Storage.Streams;

namespace raldaZa.Audio
{
    internal sealed class BluetoothRemoteServer : IDisposable
    {
        private readonly StreamSocket socket;
        private readonly DataReader reader;
        private readonly DataWriter writer;
        private readonly Func<JsonObject, Task<JsonObject>> execute;
        private readonly Func<JsonObject> state;
        /// <summary>
        /// Single-slot lock that keeps writes from RunAsync and NotifyStateAsync from interleaving,
        /// and lets RunAsync wait out a write in progress before disposing the writer.
        /// </summary>
        private readonly SemaphoreSlim writing = new SemaphoreSlim(1, 1);
        private volatile bool closed;
        private string lastNotification;

        internal BluetoothRemoteServer(StreamSocket socket, Func<JsonObject, Task<JsonObject>> execute, Func<JsonObject> state)
        {
            this.socket = socket;
            this.execute = execute;
            this.state = state;
            reader = new DataReader(socket.InputStream);
            reader.InputStreamOptions = InputStreamOptions.Partial;
            writer = new DataWriter(socket.OutputStream);
        }

        internal async Task RunAsync(CancellationToken cancellation)
        {
            // Cancelling the token disposes the socket, which makes a pending LoadAsync fail and
            // ends the loop.
            using (cancellation.Register(Dispose))
            {
                try
                {
                    await SendAsync(new JsonObject
                    {
                        ["v"] = JsonValue.CreateNumberValue(1),
                        ["event"] = JsonValue.CreateStringValue("connected"),
                        ["state"] = state()
                    }.Stringify());
                    RemoteLineReader frame = new RemoteLineReader();
                    while (!closed)
                    {
                        // With partial mode, LoadAsync returns once some bytes arrive, up to 1024;
                        // zero means the peer closed the stream.
                        uint loaded = await reader.LoadAsync(1024).AsTask(cancellation);
                        if (loaded == 0) break;
                        for (uint index = 0; index < loaded; index++)
                        {
                            string message = frame.Push(reader.ReadByte());
                            // Push returns null until a newline arrives, and blank lines get no
                            // reply.
                            if (string.IsNullOrWhiteSpace(message)) continue;
                            JsonObject request;
                            if (!JsonObject.TryParse(message, out request))
                            {
                                // The reply carries an empty id because no request could be read
                                // to take it from.
                                await SendAsync(Failure("", "invalid_json", "Expected one JSON object per line.").Stringify());
                                continue;
                            }
                            JsonObject response;
                            try
                            {
                                response = await execute(request);
                            }
                            catch
                            {
                                // A failed command is reported to the client under its request's
                                // id, and the connection stays open.
                                response = Failure(request.GetNamedString("id", ""), "server_error", "Player temporarily unavailable; connection remains open.");
                            }
                            if (!closed) await SendAsync(response.Stringify());
                        }
                    }
                }
                catch (Exception)
                {
                }
                // Any failure in the loop, such as an oversized frame or invalid UTF-8 from the
                // line reader, ends the connection without a reply.
                Dispose();
                // Holding the write lock waits for any SendAsync still writing, so the reader and
                // writer are not disposed under it.
                await writing.WaitAsync();
                try
                {
                    try { reader.Dispose(); writer.Dispose(); }
                    catch { }
                }
                finally { writing.Release(); }
            }
        }

        internal static JsonObject Failure(string id, string code, string message)
        {
            return new JsonObject
            {
                ["v"] = JsonValue.CreateNumberValue(1),
                ["id"] = JsonValue.CreateStringValue(id),
                ["ok"] = JsonValue.CreateBooleanValue(false),
                ["error"] = JsonValue.CreateStringValue(code),
                ["message"] = JsonValue.CreateStringValue(message)
            };
        }

        internal async Task NotifyStateAsync()
        {
            if (closed) return;
            string current;
            try { current = state().Stringify(); }
            catch (Exception) { return; }
            // Comparing serialized text means periodic calls send only when the snapshot changed;
            // a state delegate that throws just skips this call.
            if (current == lastNotification) return;
            lastNotification = current;
            // A failed send closes the connection.
            try { await SendAsync("{\"v\":1,\"event\":\"state\",\"state\":" + current + "}"); }
            catch { Dispose(); }
        }

        private async Task SendAsync(string value)
        {
            await writing.WaitAsync();
            try
            {
                // Checked inside the lock so a send queued before Dispose writes nothing
                // afterwards.
                if (closed) return;
                writer.WriteBytes(Encoding.UTF8.GetBytes(value + "\n"));
                await writer.StoreAsync();
                await writer.FlushAsync();
            }
            finally { writing.Release(); }
        }

        public void Dispose()
        {
            // Later calls, from cancellation, loop end or a failed notification, return early once
            // closed is set.
            if (closed) return;
            closed = true;
            socket.Dispose();
        }
    }
}
