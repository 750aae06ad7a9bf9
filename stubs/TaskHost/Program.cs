// Does the Windows host's part on this machine: it starts MusicPlaybackTask as the system does when the
// app first uses BackgroundMediaPlayer, carries the app's messages to it (one JSON object a line on
// standard input) and writes what the task sends back to standard output, one JSON line a message.
// With --bluetooth PORT it hands connections on 127.0.0.1:PORT to RemoteBackgroundTask in place of RFCOMM.
using System.Net;
using System.Net.Sockets;
using System.Text.Encodings.Web;
using System.Text.Json;
using raldaZa.Audio;
using raldaZa.Storage;
using raldaZa.Transport;
using Windows.ApplicationModel.Background;
using Windows.Devices.Bluetooth.Background;
using Windows.Foundation.Collections;
using Windows.Media;
using Windows.Media.Playback;
using Windows.Networking.Sockets;
using Windows.Storage;

namespace TaskHost
{
    internal static class Program
    {
        private static readonly JsonSerializerOptions Output = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
        private static DateTime lastMessage = DateTime.UtcNow;

        private static async Task Main(string[] args)
        {
            int library = Array.IndexOf(args, "--library"), bluetooth = Array.IndexOf(args, "--bluetooth");
            if (library >= 0) MusicLibrary.Choose(await StorageFolder.GetFolderFromPathAsync(args[library + 1]));
            BackgroundMediaPlayer.MessageReceivedFromBackground += (sender, message) =>
            {
                lock (Output) { lastMessage = DateTime.UtcNow; Console.WriteLine(JsonSerializer.Serialize(message.Data, Output)); }
            };
            BackgroundTaskInstance playback = StartPlayback();
            RemoteHost remote = bluetooth >= 0 ? new RemoteHost(int.Parse(args[bluetooth + 1])) : null;
            string line;
            while ((line = Console.ReadLine()) != null) Carry(line);
            // What was sent is handled and answered before the task is canceled.
            while (DateTime.UtcNow - lastMessage < TimeSpan.FromMilliseconds(500)) await Task.Delay(100);
            if (remote != null) await remote.StopAsync();
            // Cancel always reports Abort here, whereas Windows gives the reason the task was
            // actually cancelled.
            playback.Cancel();
            await playback.Completion;
        }

        internal static BackgroundTaskInstance StartPlayback()
        {
            var instance = new BackgroundTaskInstance();
            new MusicPlaybackTask().Run(instance);
            return instance;
        }

        /// <summary>A "button" line presses that system media button; any other object is a message to the task.</summary>
        internal static void Carry(string line)
        {
            try
            {
                using JsonDocument document = JsonDocument.Parse(line);
                if (document.RootElement.ValueKind != JsonValueKind.Object) throw new FormatException("not a JSON object");
                var message = new ValueSet();
                foreach (JsonProperty property in document.RootElement.EnumerateObject())
                {
                    // Every JSON number becomes a double, so the task never receives an integer,
                    // whereas a Windows ValueSet keeps the type it was sent with. Nulls, arrays
                    // and nested objects are refused.
                    message[property.Name] = property.Value.ValueKind switch
                    {
                        JsonValueKind.String => property.Value.GetString(),
                        JsonValueKind.Number => property.Value.GetDouble(),
                        JsonValueKind.True => true,
                        JsonValueKind.False => false,
                        _ => throw new FormatException("\"" + property.Name + "\" is not a string, boolean or number")
                    };
                }
                // Any line with a "button" key goes to the controls and not to the task, so no
                // message carrying that key reaches the task.
                if (message.TryGetValue("button", out object button))
                    BackgroundMediaPlayer.Current.SystemMediaTransportControls.Press(Enum.Parse<SystemMediaTransportControlsButton>((string)button));
                else BackgroundMediaPlayer.SendMessageToBackground(message);
            }
            catch (Exception exception) when (exception is JsonException || exception is FormatException || exception is ArgumentException || exception is InvalidCastException)
            {
                Console.Error.WriteLine("skipped: " + exception.Message + ": " + line);
            }
        }
    }

    /// <summary>Turns the Bluetooth remote on as the app's setting would, and serves it on 127.0.0.1.</summary>
    internal sealed class RemoteHost
    {
        private readonly TcpListener listener;
        private readonly BluetoothOwnerLease lease;
        private readonly List<BackgroundTaskInstance> connections = new List<BackgroundTaskInstance>();

        internal RemoteHost(int port)
        {
            BluetoothServiceState.Epoch = Guid.NewGuid().ToString();
            BluetoothServiceState.OwnerFile = "bt-owner.lock";
            lease = new BluetoothOwnerLease(Path.Combine(ApplicationData.Current.LocalFolder.Path, BluetoothServiceState.OwnerFile));
            BluetoothServiceState.Enabled = true;
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            Console.Error.WriteLine("Bluetooth remote " + RemoteProtocolInfo.ServiceUuid + " on 127.0.0.1:" + Port);
            _ = AcceptAsync();
        }

        internal int Port { get; }

        private async Task AcceptAsync()
        {
            while (true)
            {
                Socket socket;
                try { socket = await listener.AcceptSocketAsync(); }
                catch (Exception) { return; }
                var instance = new BackgroundTaskInstance(new RfcommConnectionTriggerDetails(new StreamSocket(socket)));
                lock (connections) connections.Add(instance);
                new RemoteBackgroundTask().Run(instance);
            }
        }

        internal async Task StopAsync()
        {
            BluetoothServiceState.Enabled = false;
            lease.Dispose();
            listener.Stop();
            BackgroundTaskInstance[] running;
            lock (connections) running = connections.ToArray();
            foreach (BackgroundTaskInstance connection in running) connection.Cancel();
            await Task.WhenAll(running.Select(connection => connection.Completion));
        }
    }
}
