/*
 * Checks the line-delimited JSON remote protocol from the client's side. Each request and reply is
 * one UTF-8 JSON line carrying v, id and command, and the server also pushes event lines such as
 * connected and state. The first two tests connect a Remote over TCP to a RemoteHost while a
 * Harness runs the playback task, so commands reach the player and changes made through the
 * Harness come back as state events. The last test runs BluetoothRemoteServer directly on a stub
 * StreamSocket built from an accepted loopback socket, with a command handler that always throws.
 */
using System.Net.Sockets;
using raldaZa.Transport;
using TaskHost;
using Windows.Data.Json;
using Xunit;

namespace BackgroundTasks.Tests;

public class BluetoothRemoteTests
{
    /// <summary>A remote on TaskHost's loopback stand-in for RFCOMM.</summary>
    private sealed class Remote : IDisposable
    {
        private readonly TcpClient client = new TcpClient();
        private readonly StreamReader reader;
        /// <summary>
        /// Connects synchronously to the host's port on loopback. The reader and Write share the
        /// client's one NetworkStream, which Dispose closes.
        /// </summary>
        internal Remote(RemoteHost host) { client.Connect("127.0.0.1", host.Port); reader = new StreamReader(client.GetStream()); }
        internal void Write(string line) { var bytes = System.Text.Encoding.UTF8.GetBytes(line + "\n"); client.GetStream().Write(bytes); }
        /// <summary>
        /// Skips lines until one matches: a line with an event key is matched on its event, any
        /// other line on its id, with a missing id read as an empty string. So Read() takes the
        /// next line, Read("") takes a reply without an id, and Read("state") waits for the next
        /// state event. It returns null once the server closes the connection, and throws
        /// TimeoutException if a line takes over 10 seconds.
        /// </summary>
        internal async Task<JsonObject> Read(string expected = null)
        {
            while (true)
            {
                string line = await reader.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(10));
                if (line == null) return null;
                var message = JsonObject.Parse(line);
                if (expected == null || message.GetNamedString(message.ContainsKey("event") ? "event" : "id", "") == expected) return message;
            }
        }
        internal async Task<JsonObject> Ask(string id, string command)
        {
            // The id and command are put into the JSON text unescaped, so callers pass plain
            // values without quotes or backslashes.
            Write("{\"v\":1,\"id\":\"" + id + "\",\"command\":\"" + command + "\"}");
            return await Read(id);
        }
        public void Dispose() => client.Dispose();
    }

    [Fact]
    public async Task Remote_GetsStateAndDrivesThePlayerThroughTheMailbox()
    {
        // Two 100-second tracks are queued at index 0, so the connected event reports count 2 and
        // next moves to index 1.
        using var h = await Harness.Started(100, 100);
        await h.Queue(0, 0, 1);
        var host = new RemoteHost(0);
        using (var remote = new Remote(host))
        {
            var connected = await remote.Read();
            // Windows.Data.Json numbers are doubles, hence 2.0.
            Assert.Equal(("connected", 2.0), (connected.GetNamedString("event"), connected.GetNamedObject("state").GetNamedNumber("count")));
            Assert.Equal("t0", (await remote.Ask("1", "get_state")).GetNamedObject("state").GetNamedString("track"));
            var reply = await remote.Ask("2", "next");
            Assert.Equal((true, 1.0), (reply.GetNamedBoolean("ok"), reply.GetNamedObject("state").GetNamedNumber("index")));
            await h.Until(state => (bool)state["bluetoothConnected"]);
            await h.Send("volume", new { value = 0.2 });
            // A volume of 0.2 sent to the player comes back to the remote as 20, so this reads
            // state events until one carries 20; each Read still times out after 10 seconds.
            while ((await remote.Read("state")).GetNamedObject("state").GetNamedNumber("volume") != 20) { }
        }
        // Leaving the using block closes the client. Once the service state sees the disconnect, a
        // volume change is sent before waiting for a state with bluetoothConnected false.
        await h.Until(_ => !BluetoothServiceState.Connected);
        await h.Send("volume", new { value = 0.3 });
        await h.Until(state => !(bool)state["bluetoothConnected"]);
        await host.StopAsync();
    }

    [Fact]
    public async Task Remote_ReportsBadRequests_RefusesWhenOff_AndDropsOversizedLines()
    {
        using var h = await Harness.Started(100);
        await h.Queue(0, 0);
        var host = new RemoteHost(0);
        using (var remote = new Remote(host))
        {
            await remote.Read("connected");
            remote.Write("{oops");
            // Unparseable JSON gives a reply with no id to echo, so it is matched by the empty id.
            Assert.Equal("invalid_json", (await remote.Read("")).GetNamedString("error"));
            remote.Write("{\"id\":\"" + new string('x', 65) + "\",\"command\":\"play\"}");
            // A 65-character id is refused as invalid_id and, like the JSON error, answered
            // without an id.
            Assert.Equal("invalid_id", (await remote.Read("")).GetNamedString("error"));
            remote.Write("{\"v\":2,\"id\":\"v\",\"command\":\"play\"}");
            // A well-formed request with an unsupported v is still answered under its own id.
            Assert.Equal("unsupported_version", (await remote.Read("v")).GetNamedString("error"));
            remote.Write("{\"id\":7,\"command\":\"play\"}");
            // A numeric id makes the whole request invalid.
            Assert.Equal("invalid_request", (await remote.Read("")).GetNamedString("error"));
            string epoch = BluetoothServiceState.Epoch;
            // Moving the epoch away from the server's own makes it answer server_off, as does
            // disabling the service below. Each setting is put back before the next check.
            BluetoothServiceState.Epoch = "other";
            Assert.Equal("server_off", (await remote.Ask("e", "pause")).GetNamedString("error"));
            BluetoothServiceState.Epoch = epoch;
            BluetoothServiceState.Enabled = false;
            Assert.Equal("server_off", (await remote.Ask("o", "pause")).GetNamedString("error"));
            BluetoothServiceState.Enabled = true;
            // With both settings restored, the same connection accepts commands again, so the
            // refusals left it open.
            Assert.True((await remote.Ask("p", "pause")).GetNamedBoolean("ok"));
            remote.Write(new string('x', 5000));
            // A 5000-character line gets no reply. Read reaches the end of the stream and returns
            // null rather than timing out, so the server has dropped the connection.
            Assert.Null(await remote.Read("none"));
        }
        await host.StopAsync();
        // Stopping the host clears OwnerAlive in the shared service state.
        Assert.False(BluetoothServiceState.OwnerAlive);
    }

    [Fact]
    public async Task Server_ReportsAFailedCommandUnderItsId()
    {
        // Port 0 lets the system pick a free port, which is read back from LocalEndpoint below.
        var listener = new TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        using var client = new TcpClient();
        await client.ConnectAsync("127.0.0.1", ((System.Net.IPEndPoint)listener.LocalEndpoint).Port);
        // The accepted server side of the loopback pair becomes the stub StreamSocket that the
        // server reads and writes.
        var socket = new Windows.Networking.Sockets.StreamSocket(await listener.AcceptSocketAsync());
        // Every command fails with an IOException and the state provider returns an empty object,
        // so only the error path runs.
        var server = new raldaZa.Audio.BluetoothRemoteServer(socket, request => throw new IOException("down"), () => new JsonObject());
        using var cancellation = new CancellationTokenSource();
        var running = server.RunAsync(cancellation.Token);
        var reader = new StreamReader(client.GetStream());
        // Discards the line the server sends before any request.
        await reader.ReadLineAsync();
        client.GetStream().Write(System.Text.Encoding.UTF8.GetBytes("{\"v\":1,\"id\":\"a\",\"command\":\"play\"}\n"));
        var reply = JsonObject.Parse(await reader.ReadLineAsync());
        // The thrown exception becomes a server_error reply that still carries the request's id.
        Assert.Equal(("a", "server_error"), (reply.GetNamedString("id"), reply.GetNamedString("error")));
        // Cancelling and then awaiting RunAsync ends the server loop before the listener stops.
        cancellation.Cancel();
        await running;
        listener.Stop();
    }
}
