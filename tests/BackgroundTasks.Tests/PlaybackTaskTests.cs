/*
 * Drives the playback task end to end through Harness. The tests cover queueing, transport
 * commands, edits of a queue bound to an M3U playlist, tag replacement, shuffle, filtering,
 * network entries, restore after restart, end-of-track modes, system media buttons and network
 * remote requests. Each test starts a fresh harness with generated tracks and sends commands. It
 * then checks each ack's error string, where empty means success, together with fields of the
 * latest state message, the player and files on disk. Queue edits carry the queueVersion from the
 * latest state; a mismatched version gets the Stale reply.
 */
using raldaZa.Audio;
using Windows.Media.Playback;
using Windows.Storage;
using Xunit;

namespace BackgroundTasks.Tests;

public class PlaybackTaskTests
{
    /// <summary>
    /// The reply to an edit whose version does not match the current queueVersion, as the checks
    /// with "old" show.
    /// </summary>
    private const string Stale = "Danh sách vừa thay đổi. Hãy thử lại.";

    private static string Playlist(Harness h, params int[] tracks)
    {
        string path = h.PlaylistPath("mix.m3u");
        // Playlist(h, 1, 0) writes #EXTM3U, then #EXTINF:-1,t1 and ../t1.mp3, then #EXTINF:-1,t0
        // and ../t0.mp3. The ../ reaches the library root from the playlists folder.
        File.WriteAllText(path, "#EXTM3U\n" + string.Concat(tracks.Select(i => "#EXTINF:-1,t" + i + "\n../t" + i + ".mp3\n")));
        return path;
    }

    [Fact]
    public async Task Queue_OpensTheSelectedTrackPlaying_AndRefusesBadInputBeforeTouchingTheQueue()
    {
        using var h = await Harness.Started(100, 100, 100);
        // Index 1 of tracks 0, 1 and 2 opens t1 playing, with the 0.5 volume that Harness sends by
        // default.
        Assert.Equal("", await h.Queue(1, 0, 1, 2));
        Assert.Equal((1, 3, "t1", true, 0.5), (h.Is<int>("index"), h.Is<int>("count"), h.Is<string>("title"), h.Is<bool>("playing"), h.Is<double>("volume")));
        Assert.Equal(MediaPlayerState.Playing, BackgroundMediaPlayer.Current.CurrentState);
        // An empty list at index 0 is refused.
        Assert.Equal("Playlist trống hoặc bài không hợp lệ.", await h.Queue(0));
        File.WriteAllText(Path.Combine(h.Library, "outside.m3u"), "");
        // A playlist in the library root rather than under playlists is refused; the unchanged
        // state below shows the queue was not touched.
        Assert.Equal("Hãy chọn file M3U trong thư mục playlists của thư viện nhạc.", await h.Queue(0, new { sourcePath = Path.Combine(h.Library, "outside.m3u"), sourceToken = "" }, 2));
        Assert.Equal((1, 3, "t1"), (h.Is<int>("index"), h.Is<int>("count"), h.Is<string>("title")));
        // Index -1 with no tracks clears the queue without error.
        Assert.Equal("", await h.Queue(-1));
        Assert.Equal((-1, 0, false), (h.Is<int>("index"), h.Is<int>("count"), h.Is<bool>("hasTrack")));
        // 100 zero bytes carry no MP3 frame header. Queueing still succeeds and the failure shows
        // later as the state's error, so the test waits for it.
        File.WriteAllBytes(h.Track(3), new byte[100]);
        Assert.Equal("", await h.Queue(0, 3));
        await h.Until(state => ((string)state["error"]).StartsWith("Không phát được MP3: "));
    }

    [Fact]
    public async Task Transport_PlaysPausesMovesSeeksAndStops()
    {
        using var h = await Harness.Started(100, 100);
        await h.Queue(0, new { repeatOne = true }, 0, 1);
        await h.Send("pause"); await h.Until(state => !(bool)state["playing"]);
        await h.Send("play"); await h.Until(state => (bool)state["playing"]);
        // Previous on the first track stays on t0.
        await h.Send("previous"); Assert.Equal("t0", h.Is<string>("title"));
        // From index 0 of two tracks, two nexts stop at index 1 without marking the queue ended.
        await h.Send("next"); await h.Send("next");
        Assert.Equal((1, false), (h.Is<int>("index"), h.Is<bool>("ended")));
        // A seek lands within a second of its target, and a negative target lands at the start.
        await h.Send("seek", new { value = 40 });
        Assert.InRange(BackgroundMediaPlayer.Current.Position.TotalSeconds, 40, 41);
        await h.Send("seek", new { value = -5 });
        Assert.InRange(BackgroundMediaPlayer.Current.Position.TotalSeconds, 0, 1);
        // Volume is clamped to the range 0 to 1: 7 gives 1.0 and -1 gives 0.0.
        await h.Send("volume", new { value = 7 }); Assert.Equal(1.0, h.Is<double>("volume"));
        await h.Send("volume", new { value = -1 }); Assert.Equal(0.0, h.Is<double>("volume"));
        Assert.True(h.Is<bool>("repeatOne"));
        // Turning repeat on turns repeatOne off.
        await h.Send("repeat", new { value = true });
        Assert.Equal((true, false), (h.Is<bool>("repeat"), h.Is<bool>("repeatOne")));
        // Stop empties the queue and clears the saved queue in music-metadata.sqlite, whose Read
        // then gives null.
        await h.Send("stop");
        Assert.Equal((-1, 0), (h.Is<int>("index"), h.Is<int>("count")));
        using var database = new QueueStateDatabase(Path.Combine(h.App, "music-metadata.sqlite"));
        Assert.Null(database.Read());
    }

    [Fact]
    public async Task EditsOnABoundQueue_RewriteThePlaylist_KeepTheCurrentTrack_AndFailWhole()
    {
        using var h = await Harness.Started(100, 100, 100);
        string playlist = Playlist(h, 0, 1, 2);
        // Queueing with sourcePath binds the queue to mix.m3u, with t1 current at index 1.
        await h.Queue(1, new { sourcePath = playlist, sourceToken = "" }, 0, 1, 2);
        var ids = Harness.Ids(await h.Snapshot());
        Assert.Equal(Stale, await h.Send("queueRemove", new { version = "old", item = ids[0] }));
        // Moving t0 from first to index 2 gives t1, t2, t0, and the current t1 follows to index 0.
        Assert.Equal("", await h.Send("queueMove", new { version = h.Is<string>("queueVersion"), item = ids[0], to = 2 }));
        Assert.Equal(("t1", 0), (h.Is<string>("title"), h.Is<int>("index")));
        // Removing t2 gives t1, t0. The queue stays bound to mix.m3u, and each edit rewrites that
        // file.
        Assert.Equal("", await h.Send("queueRemove", new { version = h.Is<string>("queueVersion"), item = ids[2] }));
        Assert.Equal(("t1", 0, "mix.m3u"), (h.Is<string>("title"), h.Is<int>("index"), h.Is<string>("playlistName")));
        var lines = File.ReadAllLines(playlist).Where(line => !line.StartsWith('#'));
        // Rewritten entries get a ./ prefix before the relative path.
        Assert.Equal(new[] { "./../t1.mp3", "./../t0.mp3" }, lines);

        string before = File.ReadAllText(playlist);
        // With t0.mp3 gone the rewrite fails, yet the playlist text and the queue order stay as
        // before, so a failed edit changes nothing.
        File.Delete(h.Track(0));
        Assert.StartsWith("Không ghi được playlist.", await h.Send("queueMove", new { version = h.Is<string>("queueVersion"), item = ids[1], to = 1 }));
        Assert.Equal(before, File.ReadAllText(playlist));
        Assert.Equal(new[] { "t1", "t0" }, Harness.Titles(await h.Snapshot()));
    }

    [Fact]
    public async Task ReplaceTrackTags_RewritesTheEntryAndThePlaylist_AndFollowsTheCurrentTrack()
    {
        using var h = await Harness.Started(100, 100);
        string playlist = Playlist(h, 0, 1);
        await h.Queue(1, new { sourcePath = playlist, sourceToken = "" }, 0, 1);
        var ids = Harness.Ids(await h.Snapshot());
        Assert.Equal(Stale, await h.Send("replaceTrackTags", new { version = "old", item = ids[1], title = "x", artist = "", album = "" }));
        string version = h.Is<string>("queueVersion");
        // A successful edit issues a new queueVersion.
        Assert.Equal("", await h.Send("replaceTrackTags", new { version, item = ids[1], title = "New", artist = "Art", album = "Alb" }));
        Assert.NotEqual(version, h.Is<string>("queueVersion"));
        // ids[1] is the playing track, so the state and the system media controls' display take
        // the new tags.
        Assert.Equal(("New", "Art", "Alb"), (h.Is<string>("title"), h.Is<string>("artist"), h.Is<string>("album")));
        Assert.Equal("New", BackgroundMediaPlayer.Current.SystemMediaTransportControls.DisplayUpdater.MusicProperties.Title);
        // The entry gains #EXTART and #EXTALB lines after #EXTINF. The file is expected in the
        // platform newline, which Replace turns into the \r\n of the expected text.
        Assert.Contains("#EXTINF:-1,New\r\n#EXTART:Art\r\n#EXTALB:Alb\r\n./../t1.mp3", File.ReadAllText(playlist).Replace(Environment.NewLine, "\r\n"));
        Assert.Equal(new[] { "t0", "New" }, Harness.Titles(await h.Snapshot()));
    }

    [Fact]
    public async Task ShuffleFilterAppendBindAndSnapshot()
    {
        using var h = await Harness.Started(100, 100, 100);
        string playlist = Playlist(h, 0, 1, 2);
        await h.Queue(1, new { sourcePath = playlist, sourceToken = "" }, 0, 1, 2);
        // Shuffling moves the current t1 to index 0 and unbinds the playlist. The snapshot's
        // version matches the state's queueVersion.
        Assert.Equal("", await h.Send("queueShuffle", new { version = h.Is<string>("queueVersion") }));
        var snapshot = await h.Snapshot();
        Assert.Equal(("t1", 0, "", h.Is<string>("queueVersion")), (Harness.Titles(snapshot)[0], (int)snapshot.GetNamedNumber("index"), snapshot.GetNamedString("playlistName"), snapshot.GetNamedString("version")));
        // queueBind binds the shuffled queue to mix.m3u again.
        Assert.Equal("", await h.Send("queueBind", new { version = h.Is<string>("queueVersion"), path = playlist, token = "" }));
        Assert.Equal("mix.m3u", h.Is<string>("playlistName"));

        // The filter file lists t1's path. In the shuffled order t1, a, b, removing t1 leaves a,
        // b, with a current at index 0: the snapshot's second title, still playing and unbound
        // again.
        File.WriteAllText(Path.Combine(h.App, "f.json"), "[\"" + h.Track(1) + "\"]");
        Assert.Equal("", await h.Send("filterQueue", new { file = "f.json" }));
        Assert.Equal((0, 2, Harness.Titles(snapshot)[1], true, ""), (h.Is<int>("index"), h.Is<int>("count"), h.Is<string>("title"), h.Is<bool>("playing"), h.Is<string>("playlistName")));

        // Clears the queue so that the network entry below becomes its first.
        await h.Queue(-1);
        File.WriteAllText(Path.Combine(h.App, "n.json"), "[{\"path\":\"http://localhost/a.mp3\",\"title\":\"Net\"}]");
        Assert.Equal("", await h.Send("queueAppendNetwork", new { queueFile = "n.json" }));
        // An http entry is appended and selected at index 0 but not started.
        Assert.Equal((0, "Net", false), (h.Is<int>("index"), h.Is<string>("title"), h.Is<bool>("playing")));
        File.WriteAllText(Path.Combine(h.App, "n.json"), "[{\"path\":\"ftp://localhost/a.mp3\",\"title\":\"Bad\"}]");
        // An ftp address is refused, and the queue keeps its one entry.
        Assert.Equal("Địa chỉ DLNA không hợp lệ.", await h.Send("queueAppendNetwork", new { queueFile = "n.json" }));
        Assert.Equal(1, h.Is<int>("count"));
    }

    [Fact]
    public async Task Restore_BringsBackTheQueueAndModes_OrTheActivePlaylist()
    {
        using var h = await Harness.Started(100, 100, 100);
        await h.Queue(2, new { repeatOne = true }, 0, 1, 2);
        await h.Send("volume", new { value = 0.3 });
        await h.Send("shuffle", new { value = true });
        // The restart brings back index 2 of three tracks, volume 0.3, repeatOne and shuffle,
        // paused.
        await h.Restart();
        Assert.Equal((2, 3, "t2", false, 0.3, true, true), (h.Is<int>("index"), h.Is<int>("count"), h.Is<string>("title"), h.Is<bool>("playing"), h.Is<double>("volume"), h.Is<bool>("repeatOne"), h.Is<bool>("shuffle")));

        Playlist(h, 1, 0);
        // An active playlist setting naming playlists/mix.m3u with index 1 restores that playlist
        // instead of the saved queue: t1, t0, with t0 at index 1.
        ApplicationData.Current.LocalSettings.Values["activeNowPlayingPlaylist"] = "{\"relative\":\"playlists/mix.m3u\",\"index\":1}";
        await h.Restart();
        Assert.Equal((1, 2, "t0", "mix.m3u"), (h.Is<int>("index"), h.Is<int>("count"), h.Is<string>("title"), h.Is<string>("playlistName")));

        // A track outside the library fails the restore partway: nothing half-built stays bound.
        File.WriteAllText(h.PlaylistPath("mix.m3u"), "../t0.mp3\n../../outside.mp3\n../t1.mp3\n");
        // This setting has no index.
        ApplicationData.Current.LocalSettings.Values["activeNowPlayingPlaylist"] = "{\"relative\":\"playlists/mix.m3u\"}";
        await h.Restart();
        // The restore failure shows as this error in state.
        await h.Until(state => (string)state["error"] == "Không khôi phục được danh sách đang phát. Hãy kiểm tra file hoặc mở lại playlist.");
        // The queue is empty and no playlist stays bound.
        Assert.Equal((0, ""), (h.Is<int>("count"), h.Is<string>("playlistName")));
    }

    [Fact]
    public async Task EndOfTrack_OpensTheNext_RepeatsOne_WrapsAll_OrEndsTheQueue()
    {
        // Tracks of 0.3 seconds, 300 bytes each, end within the test.
        using var h = await Harness.Started(0.3, 0.3);
        await h.Queue(0, 0, 1);
        // Without repeat, t0 ends into t1, and the end of t1 stops with ended set and the index
        // left at 1.
        await h.Until(state => (int)state["index"] == 1 && (bool)state["playing"]);
        await h.Until(state => (bool)state["ended"] && !(bool)state["playing"]);
        Assert.Equal(1, h.Is<int>("index"));
        // Play after the end starts again at index 1 and clears ended.
        await h.Send("play");
        Assert.Equal((1, false, true), (h.Is<int>("index"), h.Is<bool>("ended"), h.Is<bool>("playing")));

        // With repeat, the end of the last track wraps to index 0.
        await h.Queue(1, new { repeat = true }, 0, 1);
        await h.Until(state => (int)state["index"] == 0);
        // With repeatOne, one second covers more than three plays of a 0.3-second track, yet the
        // index stays 0 and the track keeps playing.
        await h.Queue(0, new { repeatOne = true }, 0, 1);
        await Task.Delay(1000);
        Assert.Equal((0, true), (h.Is<int>("index"), h.Is<bool>("playing")));
    }

    [Fact]
    public async Task SystemMediaButtons_PlayPauseMoveAndStop()
    {
        using var h = await Harness.Started(100, 100);
        await h.Queue(0, 0, 1);
        // No ack is awaited for a button line, so each step polls the state instead of awaiting
        // Send.
        TaskHost.Program.Carry("{\"button\":\"Pause\"}"); await h.Until(state => !(bool)state["playing"]);
        TaskHost.Program.Carry("{\"button\":\"Play\"}"); await h.Until(state => (bool)state["playing"]);
        TaskHost.Program.Carry("{\"button\":\"Next\"}"); await h.Until(state => (int)state["index"] == 1);
        TaskHost.Program.Carry("{\"button\":\"Previous\"}"); await h.Until(state => (int)state["index"] == 0);
        // The Stop button empties the queue as the stop command does.
        TaskHost.Program.Carry("{\"button\":\"Stop\"}"); await h.Until(state => (int)state["count"] == 0);
    }

    [Fact]
    public async Task NetworkRemoteRequest_RepliesWithState_AndReportsFailures()
    {
        using var h = await Harness.Started(100, 100);
        await h.Queue(0, 0, 1);
        // Request wraps the text as a remoteRequest with network true and parses the reply string
        // from the ack.
        var reply = await h.Request("{\"v\":1,\"id\":\"r1\",\"command\":\"next\"}");
        Assert.Equal(("r1", true, 1.0), (reply.GetNamedString("id"), reply.GetNamedBoolean("ok"), reply.GetNamedObject("state").GetNamedNumber("index")));
        // set_volume takes a percentage: 25 shows as 25 in the reply's state.
        reply = await h.Request("{\"v\":1,\"id\":\"r2\",\"command\":\"set_volume\",\"value\":25}");
        Assert.Equal(25, reply.GetNamedObject("state").GetNamedNumber("volume"));
        // An unknown command and a volume_up with step 50 both fail as command_failed, and the
        // reply still carries the current state with its two tracks.
        foreach (string bad in new[] { "{\"command\":\"dance\"}", "{\"command\":\"volume_up\",\"step\":50}" })
        {
            reply = await h.Request(bad);
            Assert.Equal(("command_failed", 2.0), (reply.GetNamedString("error"), reply.GetNamedObject("state").GetNamedNumber("count")));
        }
        // A 65-character id is refused, and the reply's id is empty rather than echoed.
        reply = await h.Request("{\"id\":\"" + new string('x', 65) + "\",\"command\":\"play\"}");
        Assert.Equal(("invalid_id", ""), (reply.GetNamedString("error"), reply.GetNamedString("id")));
    }
}
