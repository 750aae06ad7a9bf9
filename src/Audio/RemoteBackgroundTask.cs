/*
 * Handles one incoming RFCOMM connection as a background task, holding a deferral until the
 * connection ends. It records the service epoch at start, binds it into every forwarded command,
 * and marks the service connected while a BluetoothRemoteServer runs, with a 250 ms timer pushing
 * state changes. ForwardAsync validates each request, answers state queries from the shared
 * snapshot and passes other commands to BluetoothCommandMailbox.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Windows.ApplicationModel.Background;
using Windows.Data.Json;
using Windows.Devices.Bluetooth.Background;
using Windows.System.Threading;
using raldaZa.Transport;

namespace raldaZa.Audio
{
    public sealed class RemoteBackgroundTask : IBackgroundTask
    {
        public async void Run(IBackgroundTaskInstance taskInstance)
        {
            BackgroundTaskDeferral deferral = taskInstance.GetDeferral();
            try
            {
                using (CancellationTokenSource cancellation = new CancellationTokenSource())
                {
                    // The source may already be disposed when a late cancellation arrives, so that
                    // exception is ignored.
                    BackgroundTaskCanceledEventHandler canceled = delegate { try { cancellation.Cancel(); } catch (ObjectDisposedException) { } };
                    taskInstance.Canceled += canceled;
                    // Captured once so that ForwardAsync refuses this connection's commands after
                    // the epoch changes.
                    string epoch = BluetoothServiceState.Epoch;
                    RfcommConnectionTriggerDetails details = (RfcommConnectionTriggerDetails)taskInstance.TriggerDetails;
                    BluetoothRemoteServer server = new BluetoothRemoteServer(details.Socket, request => ForwardAsync(request, epoch), BluetoothServiceState.ReadSnapshot);
                    // While connected, the snapshot is checked at the rate MusicPlaybackTask refreshes
                    // it, and a changed one is sent as a "state" event.
                    BluetoothServiceState.SetConnected(epoch, true);
                    ThreadPoolTimer notifier = ThreadPoolTimer.CreatePeriodicTimer(_ => { var ignored = server.NotifyStateAsync(); }, TimeSpan.FromMilliseconds(250));
                    try { await server.RunAsync(cancellation.Token); }
                    finally { notifier.Cancel(); BluetoothServiceState.SetConnected(epoch, false); }
                    taskInstance.Canceled -= canceled;
                }
            }
            finally { deferral.Complete(); }
        }

        private static async Task<JsonObject> ForwardAsync(JsonObject request, string epoch)
        {
            string id = "";
            string command;
            try
            {
                id = request.GetNamedString("id", "");
                // For example, a 65-character id is rejected with an empty id rather than echoed.
                if (id.Length > 64) return BluetoothRemoteServer.Failure("", "invalid_id", "id must not exceed 64 characters.");
                if (request.GetNamedNumber("v", 1) != 1) return BluetoothRemoteServer.Failure(id, "unsupported_version", "Use protocol v=1.");
                // With no default given, a missing command throws; that and any exception while
                // reading these fields become invalid_request.
                command = request.GetNamedString("command");
            }
            catch { return BluetoothRemoteServer.Failure(id, "invalid_request", "command and optional id must be strings."); }
            // Refused when the service is disabled, has a different epoch than when this
            // connection began, or its owner is not alive.
            if (!BluetoothServiceState.Enabled || epoch != BluetoothServiceState.Epoch || !BluetoothServiceState.OwnerAlive) return BluetoothRemoteServer.Failure(id, "server_off", "Bluetooth server is off.");
            // State queries are answered here from the snapshot without going through the mailbox.
            if (command == "get_state" || command == "get_track") return new JsonObject { ["v"]=JsonValue.CreateNumberValue(1), ["id"]=JsonValue.CreateStringValue(id), ["ok"]=JsonValue.CreateBooleanValue(true), ["state"]=BluetoothServiceState.ReadSnapshot() };
            // If the mailbox call fails, the error reply also includes the current snapshot.
            try { return await BluetoothCommandMailbox.SendAsync(request, epoch); }
            catch (Exception) { var failure = BluetoothRemoteServer.Failure(id, "player_unavailable", "Player temporarily unavailable. Retry the command."); failure["state"] = BluetoothServiceState.ReadSnapshot(); return failure; }
        }
    }
}
