/*
 * Keeps the Bluetooth remote's shared state in local app settings and passes commands to a
 * background player through files. Settings track an enabled flag, a session epoch, the owner
 * lease file name, a connected marker tied to the epoch, and a JSON playback snapshot. The owner
 * lease holds a file open exclusively, and other code tests liveness by trying to open that same
 * file. To send a command, the caller writes an epoch-stamped request file, pings the background
 * player, and polls for a matching reply. All files for that command are deleted afterwards.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Windows.Data.Json;
using Windows.Foundation.Collections;
using Windows.Media.Playback;
using Windows.Storage;

namespace raldaZa.Transport
{
    internal static class BluetoothServiceState
    {
        internal const string TaskName = "raldaZa.BluetoothRemote.Service";

        /// <summary>
        /// Reads ApplicationData.Current on every access, so nothing here is cached between calls.
        /// </summary>
        private static ApplicationDataContainer Settings => ApplicationData.Current.LocalSettings;

        internal static bool Enabled
        {
            // A missing or non-boolean value reads as false.
            get { return (Settings.Values["btServiceEnabled"] as bool?) == true; }
            set { Settings.Values["btServiceEnabled"] = value; }
        }
        internal static string Epoch
        {
            get { return Settings.Values["btServiceEpoch"] as string ?? ""; }
            set { Settings.Values["btServiceEpoch"] = value; }
        }
        internal static string OwnerFile
        {
            get { return Settings.Values["btOwnerFile"] as string ?? ""; }
            set { Settings.Values["btOwnerFile"] = value; }
        }
        internal static bool OwnerAlive
        {
            // Liveness comes from an exclusive open attempt, so it reflects whether some handle
            // holds the file right now.
            get { return BluetoothOwnerLease.IsAlive(Path.Combine(ApplicationData.Current.LocalFolder.Path, OwnerFile)); }
        }
        internal static bool Connected
        {
            // Connected is true only while the stored connected epoch equals the current Epoch, so
            // a new Epoch makes an old mark stale without clearing it.
            get { return Enabled && Settings.Values["btConnectedEpoch"] as string == Epoch; }
        }
        internal static void SetConnected(string epoch, bool connected)
        {
            // Calls that carry a stale epoch are ignored, so an earlier session cannot change the
            // connected mark of the current one.
            if (epoch != Epoch) return;
            Settings.Values["btConnectedEpoch"] = connected ? epoch : "";
        }
        internal static string Snapshot
        {
            get { return Settings.Values["btPlaybackSnapshot"] as string; }
            set { Settings.Values["btPlaybackSnapshot"] = value; }
        }
        internal static JsonObject ReadSnapshot()
        {
            JsonObject snapshot;
            // A null, empty or unparsable snapshot falls back to defaults: volume 80, no track,
            // index -1, count 0. Each call returns a new object.
            if (!string.IsNullOrEmpty(Snapshot) && JsonObject.TryParse(Snapshot, out snapshot))
                return snapshot;
            return new JsonObject
            {
                ["volume"] = JsonValue.CreateNumberValue(80),
                ["position"] = JsonValue.CreateNumberValue(0),
                ["duration"] = JsonValue.CreateNumberValue(0),
                ["canSeek"] = JsonValue.CreateBooleanValue(false),
                ["playing"] = JsonValue.CreateBooleanValue(false),
                ["hasTrack"] = JsonValue.CreateBooleanValue(false),
                ["track"] = JsonValue.CreateStringValue(""),
                ["repeatOne"] = JsonValue.CreateBooleanValue(false),
                ["repeatAll"] = JsonValue.CreateBooleanValue(false),
                ["shuffle"] = JsonValue.CreateBooleanValue(false),
                ["index"] = JsonValue.CreateNumberValue(-1),
                ["count"] = JsonValue.CreateNumberValue(0)
            };
        }
    }

    /// <summary>
    /// While an instance exists, its FileShare.None handle makes IsAlive report true for the same
    /// path from any other handle. Disposing it releases the file.
    /// </summary>
    internal sealed class BluetoothOwnerLease : IDisposable
    {
        private FileStream stream;
        internal BluetoothOwnerLease(string path)
        {
            // OpenOrCreate means the file need not exist yet. The constructor throws if another
            // handle already holds it.
            stream = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        }
        internal static bool IsAlive(string path)
        {
            if (string.IsNullOrEmpty(path)) return false;
            // An exclusive open that succeeds means no other handle holds the file. Win32 codes 32
            // and 33 are sharing and lock violations, and on Linux code 11 (EWOULDBLOCK) is the held
            // lock, each meaning another handle holds it. Any other failure, including a missing
            // file, counts as not alive.
            try { using (new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) return false; }
            catch (IOException ex) { int code = ex.HResult & 0xffff; return code == 32 || code == 33 || code == 11; }
            catch { return false; }
        }
        /// <summary>
        /// Safe to call more than once, because the stream is nulled after the first dispose.
        /// </summary>
        public void Dispose() { if (stream != null) { stream.Dispose(); stream = null; } }
    }

    internal static class BluetoothCommandMailbox
    {
        /// <summary>
        /// Returns the parsed reply. Throws IOException if the service is disabled or the epoch
        /// changes, and TimeoutException if no reply arrives within 8 seconds.
        /// </summary>
        internal static async Task<JsonObject> SendAsync(JsonObject request, string epoch)
        {
            StorageFolder folder = await ApplicationData.Current.LocalFolder.CreateFolderAsync("bt-commands", CreationCollisionOption.OpenIfExists);
            string id = Guid.NewGuid().ToString("N");
            StorageFile tmp = await folder.CreateFileAsync(id + ".tmp", CreationCollisionOption.ReplaceExisting);
            try {
                JsonObject envelope = new JsonObject();
                envelope["epoch"] = JsonValue.CreateStringValue(epoch);
                envelope["request"] = request;
                await FileIO.WriteTextAsync(tmp, envelope.Stringify());
                // Writing under .tmp and then renaming means the .request name only appears once
                // the content is complete.
                await tmp.RenameAsync(id + ".request", NameCollisionOption.ReplaceExisting);
                // The wake ping is best effort. Any failure is swallowed and polling continues.
                try { var player = BackgroundMediaPlayer.Current; var wake = new ValueSet(); wake["command"] = "ping"; wake["id"] = id; BackgroundMediaPlayer.SendMessageToBackground(wake); } catch {}
                // With a 100 ms delay per pass, the loop makes roughly 80 checks before the
                // deadline.
                DateTime deadline = DateTime.UtcNow.AddSeconds(8);
                while (DateTime.UtcNow < deadline)
                {
                    // This is checked on every pass, so a shutdown or epoch change ends the wait
                    // at once.
                    if (!BluetoothServiceState.Enabled || BluetoothServiceState.Epoch != epoch)
                        throw new IOException("Bluetooth server is off.");
                    StorageFile answer = await folder.TryGetItemAsync(id + ".reply") as StorageFile;
                    if (answer != null) return JsonObject.Parse(await FileIO.ReadTextAsync(answer));
                    await Task.Delay(100);
                }
                throw new TimeoutException("Player temporarily unavailable; Bluetooth remains enabled.");
            } finally {
                // This cleanup runs on success, timeout and exception alike. Failures while
                // deleting are ignored.
                foreach (string suffix in new[] { ".tmp", ".request", ".reply", ".reply.tmp" })
                {
                    try
                    {
                        IStorageItem item = await folder.TryGetItemAsync(id + suffix);
                        if (item != null) await item.DeleteAsync();
                    }
                    catch {}
                }
            }
        }
    }
}
