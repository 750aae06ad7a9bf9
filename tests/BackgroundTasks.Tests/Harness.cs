/*
 * Runs the playback background task in-process and talks to it the way TaskHost does. The
 * constructor builds a temporary app folder and a music library of generated MP3 files, points
 * WINDOWS_APPDATA and MusicLibrary at them, and subscribes to BackgroundMediaPlayer messages;
 * Start then launches the task through TaskHost.Program.StartPlayback. Commands go in as JSON
 * lines through TaskHost.Program.Carry with a fresh id. A reply holding that id under ack
 * completes the waiting call, and any message with a state replaces State, which Until polls. The
 * environment variable, the static message event and the single player are process-wide, which is
 * why the assembly turns off test parallelization.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;
using raldaZa.Storage;
using Windows.ApplicationModel.Background;
using Windows.Foundation.Collections;
using Windows.Media.Playback;
using Windows.Storage;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BackgroundTasks.Tests;

/// <summary>A fresh app folder and music library with t0.mp3, t1.mp3… of the given seconds, and
/// MusicPlaybackTask started and fed as TaskHost does.</summary>
internal sealed class Harness : IDisposable
{
    /// <summary>
    /// App and Library are siblings under a fresh temp folder; queue, filter and snapshot files are
    /// named relative to App.
    /// </summary>
    internal readonly string App, Library;
    /// <summary>
    /// Pending commands keyed by id. The handler removes an entry as it completes it, so each ack
    /// is delivered once and acks for unknown ids are dropped.
    /// </summary>
    private readonly ConcurrentDictionary<string, TaskCompletionSource<ValueSet>> acks = new();
    private BackgroundTaskInstance instance;
    /// <summary>
    /// Written by the message handler and read by the test, hence volatile. It is null until the
    /// first state message after Start.
    /// </summary>
    internal volatile ValueSet State;

    internal Harness(params double[] seconds)
    {
        string root = Directory.CreateTempSubdirectory("tasks").FullName;
        App = Path.Combine(root, "app"); Library = Path.Combine(root, "music");
        Directory.CreateDirectory(Path.Combine(Library, "playlists"));
        for (int i = 0; i < seconds.Length; i++) File.WriteAllBytes(Track(i), Mp3(seconds[i]));
        // Set before the task starts, and visible to the whole process.
        Environment.SetEnvironmentVariable("WINDOWS_APPDATA", App);
        // Blocks on the folder lookup because a constructor cannot await.
        MusicLibrary.Choose(StorageFolder.GetFolderFromPathAsync(Library).Result);
        BackgroundMediaPlayer.MessageReceivedFromBackground += Received;
    }

    /// <summary>
    /// Started(0.3, 0.3) gives t0.mp3 and t1.mp3 of 300 bytes each, which is 0.3 seconds at the
    /// 1000 bytes a second the Mp3 header gives.
    /// </summary>
    internal static async Task<Harness> Started(params double[] seconds) { var h = new Harness(seconds); await h.Start(); return h; }

    /// <summary>An MPEG-2 layer III frame header at 8 kbit/s, so each 1000 bytes last a second.</summary>
    internal static byte[] Mp3(double seconds) { var data = new byte[(int)(seconds * 1000)]; data[0] = 0xFF; data[1] = 0xF3; data[2] = 0x10; return data; }

    internal string Track(int i) => Path.Combine(Library, "t" + i + ".mp3");
    internal string PlaylistPath(string name) => Path.Combine(Library, "playlists", name);

    internal async Task Start()
    {
        // Clearing State keeps a state from an earlier run from satisfying Until or Is after a
        // Restart.
        State = null;
        instance = TaskHost.Program.StartPlayback();
        // Commands wait for the restore, so the state before this ack is the restored one.
        await Snapshot();
    }

    internal async Task Restart() { Stop(); await Start(); }

    private void Stop()
    {
        instance.Cancel();
        // Fails the test if the task has not completed within 5 seconds of being cancelled.
        Assert.True(instance.Completion.Wait(5000));
        // Clearing the source after the task has finished leaves the shared player without a track
        // for the next Start.
        BackgroundMediaPlayer.Current.SetUriSource(null);
    }

    private void Received(object sender, MediaPlayerDataReceivedEventArgs e)
    {
        // A message carrying state only updates State, even if it also has an ack. Acks are
        // matched by id and removed, so a stray or repeated ack is ignored.
        if (e.Data.ContainsKey("state")) State = e.Data;
        else if (e.Data.TryGetValue("ack", out object id) && acks.TryRemove((string)id, out var ack)) ack.SetResult(e.Data);
    }

    /// <summary>Sends a message through TaskHost's line handling and returns its ack's error.</summary>
    internal async Task<string> Send(string command, object values = null) => (string)(await Post(command, values))["error"];

    private async Task<ValueSet> Post(string command, object values)
    {
        // Values serialize to a JSON object. Command and id are set afterwards, so they replace
        // any keys of the same name.
        var message = values == null ? new JsonObject() : JsonSerializer.SerializeToNode(values).AsObject();
        string id = Guid.NewGuid().ToString("N");
        message["command"] = command; message["id"] = id;
        // The ack is registered before Carry so that an immediate reply is not missed.
        // RunContinuationsAsynchronously keeps the test's continuation off the thread that raises
        // the message event.
        var ack = acks[id] = new TaskCompletionSource<ValueSet>(TaskCreationOptions.RunContinuationsAsynchronously);
        TaskHost.Program.Carry(message.ToJsonString());
        // Throws TimeoutException if no ack arrives within 10 seconds.
        return await ack.Task.WaitAsync(TimeSpan.FromSeconds(10));
    }

    /// <summary>A network remote request and the protocol's reply.</summary>
    internal async Task<Windows.Data.Json.JsonObject> Request(string request) =>
        Windows.Data.Json.JsonObject.Parse((string)(await Post("remoteRequest", new { network = true, request }))["reply"]);

    internal Task<string> Queue(int index, params int[] tracks) => Queue(index, null, tracks);

    internal Task<string> Queue(int index, object options, params int[] tracks)
    {
        // Queue(1, new { repeatOne = true }, 0, 1, 2) writes q.json listing t0, t1 and t2, and
        // sends index 1, repeat false, volume 0.5 and repeatOne true. Queue(-1) sends an empty
        // list.
        var list = new JsonArray();
        foreach (int i in tracks) list.Add(new JsonObject { ["path"] = Track(i), ["title"] = "t" + i, ["artist"] = "", ["album"] = "" });
        File.WriteAllText(Path.Combine(App, "q.json"), list.ToJsonString());
        var message = new JsonObject { ["queueFile"] = "q.json", ["index"] = index, ["repeat"] = false, ["volume"] = 0.5 };
        // Options add keys or override the defaults above. DeepClone is needed because a JsonNode
        // that already belongs to one object cannot be added to another.
        if (options != null) foreach (var pair in JsonSerializer.SerializeToNode(options).AsObject()) message[pair.Key] = pair.Value.DeepClone();
        return Send("queue", message);
    }

    internal async Task<Windows.Data.Json.JsonObject> Snapshot()
    {
        // A new name on each call means a file left by an earlier snapshot is never read as this
        // one.
        string file = Guid.NewGuid().ToString("N") + ".json";
        Assert.Equal("", await Send("queueSnapshot", new { file }));
        return Windows.Data.Json.JsonObject.Parse(File.ReadAllText(Path.Combine(App, file)));
    }

    internal static string[] Titles(Windows.Data.Json.JsonObject snapshot) => snapshot.GetNamedArray("tracks").Select(t => t.GetObject().GetNamedString("title")).ToArray();
    internal static string[] Ids(Windows.Data.Json.JsonObject snapshot) => snapshot.GetNamedArray("tracks").Select(t => t.GetObject().GetNamedString("id")).ToArray();

    internal async Task Until(Func<ValueSet, bool> condition)
    {
        // Polls every 20 ms up to 250 times, about 5 seconds, then checks once more so that a late
        // state still passes.
        for (int i = 0; i < 250 && (State == null || !condition(State)); i++) await Task.Delay(20);
        Assert.True(State != null && condition(State), "state not reached");
    }

    /// <summary>
    /// T must be the exact type of the stored value, since unboxing an int as double throws.
    /// </summary>
    internal T Is<T>(string key) => (T)State[key];

    public void Dispose()
    {
        // Stop runs only if a task was started. The handler is then removed so later harnesses do
        // not deliver into this one.
        if (instance != null) Stop();
        BackgroundMediaPlayer.MessageReceivedFromBackground -= Received;
    }
}
