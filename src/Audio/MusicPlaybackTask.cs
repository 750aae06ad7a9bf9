/*
 * A background audio task that keeps a queue of JSON track objects, plays them through the
 * background MediaPlayer and reports state to the foreground app and a remote-control snapshot.
 * Requests come from foreground messages, system transport buttons, media events and remote
 * requests, the last either relayed by the foreground or read from files in a bt-commands folder.
 * Those handlers run their work through ExecuteAsync, which holds the single gate, so queue fields
 * change one request at a time and state is published afterwards. queueVersion changes whenever
 * the queue or its playlist binding changes, and edits that name an older version are rejected.
 * The queue is saved through QueueStateDatabase, and when a playlist file is bound, remove and
 * move edits are written to that file first.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Collections.Generic;
using System.Threading.Tasks;
using Windows.ApplicationModel.Background;
using Windows.Data.Json;
using Windows.Foundation.Collections;
using Windows.Media;
using Windows.Media.Playback;
using Windows.Storage;
using Windows.Storage.AccessCache;
using Windows.Storage.Streams;
using Windows.System.Threading;
using raldaZa.Storage;
using raldaZa.Transport;

namespace raldaZa.Audio {
  public sealed partial class MusicPlaybackTask : IBackgroundTask {
    /// <summary>
    /// Taken in Run so the background task keeps running after Run returns.
    /// </summary>
    BackgroundTaskDeferral deferral;
    /// <summary>
    /// One permit: Run and every ExecuteAsync action hold it, so queue fields are never changed by
    /// two handlers at once. It is not reentrant, so code running under it must not call
    /// ExecuteAsync again.
    /// </summary>
    readonly SemaphoreSlim gate = new SemaphoreSlim(1, 1);
    MediaPlayer player;
    SystemMediaTransportControls controls;
    /// <summary>
    /// Stream of the current local file, owned here until StopSource disposes it; remote URLs leave
    /// it null.
    /// </summary>
    IRandomAccessStream stream;
    /// <summary>
    /// Each item holds path and title, with optional artist, album and token, plus an "id" GUID
    /// added on load so edits and the shuffle order can find a track after positions change.
    /// </summary>
    readonly List<JsonObject> tracks = new List<JsonObject>();
    /// <summary>
    /// -1 means no current track; otherwise a valid position in tracks.
    /// </summary>
    int index = -1;
    /// <summary>
    /// Last error text sent to the foreground by Publish; most commands clear it before they run.
    /// </summary>
    string error = "";
    bool repeat;
    /// <summary>
    /// Set when an automatic advance runs past the last track; Play then reopens the current track
    /// instead of resuming.
    /// </summary>
    bool ended;
    const string ActivePlaylistKey = "activeNowPlayingPlaylist";
    /// <summary>
    /// Foreground edits must echo this value; a mismatch means the queue changed since the
    /// foreground last saw it.
    /// </summary>
    string queueVersion = Guid.NewGuid().ToString();
    string artist = "";
    string album = "";
    string title = "";
    string path = "";
    /// <summary>
    /// playlistFile and the three strings below describe the bound playlist; an empty playlistPath
    /// means the queue is not bound.
    /// </summary>
    string playlistPath = "";
    string playlistToken = "";
    string playlistName = "";
    /// <summary>
    /// The handlers that set repeatOne and repeat never leave both true.
    /// </summary>
    bool repeatOne;
    bool shuffle;
    /// <summary>
    /// Play order by track id when shuffle is on; ResetShuffleOrder rebuilds it after queue
    /// changes.
    /// </summary>
    readonly ShuffleOrder shuffleOrder = new ShuffleOrder();
    /// <summary>
    /// Read by timer callbacks and handlers outside the gate, so it is volatile.
    /// </summary>
    volatile bool canceled;
    ThreadPoolTimer remoteSnapshotTimer;
    /// <summary>
    /// 0 or 1, swapped with Interlocked so overlapping timer ticks never drain the command folder
    /// at the same time.
    /// </summary>
    int mailboxBusy;
    StorageFile playlistFile;
    /// <summary>
    /// While true, RememberSelection saves nothing, so a half-restored queue cannot overwrite the
    /// stored one.
    /// </summary>
    bool restoring;
    /// <summary>
    /// Music library root; stored paths are made relative to it and resolved back against it.
    /// </summary>
    string libraryPath;

    /// <summary>
    /// Wires the player, controls and message handlers, restores the saved queue, then starts the
    /// 250 ms timer and publishes the first state.
    /// </summary>
    public async void Run(IBackgroundTaskInstance taskInstance) {
      // The gate is taken before any handler is attached, so every handler that goes through
      // ExecuteAsync waits until restore has finished.
      gate.Wait();
      try {
      deferral = taskInstance.GetDeferral();
      taskInstance.Canceled += Canceled;
      player = BackgroundMediaPlayer.Current;
      // Sources are set in OpenAsync, which then calls Play or Pause itself, so a restored queue
      // opens paused.
      player.AutoPlay = false;
      player.Volume = 0.8;
      controls = player.SystemMediaTransportControls;
      controls.IsEnabled = true;
      controls.IsPreviousEnabled = controls.IsNextEnabled = controls.IsStopEnabled = controls.IsPauseEnabled = controls.IsPlayEnabled = true;
      controls.ButtonPressed += ButtonPressed;
      player.MediaOpened += MediaOpened;
      player.MediaEnded += MediaEnded;
      player.MediaFailed += MediaFailed;
      player.CurrentStateChanged += StateChanged;
      BackgroundMediaPlayer.MessageReceivedFromForeground += MessageReceived;
      await RestoreAsync();
      // Started only after restore, so the first snapshots and command drains already see the
      // restored queue.
      remoteSnapshotTimer = ThreadPoolTimer.CreatePeriodicTimer(
        _ => {
          PublishRemoteSnapshot();
          DrainBluetoothCommands();
        },
        TimeSpan.FromMilliseconds(250));
      Publish();
      } finally { gate.Release(); }
    }

    /// <summary>
    /// Remote requests are handled before ExecuteAsync because HandleRemoteAsync takes the gate
    /// itself, and taking it twice would deadlock.
    /// </summary>
    async void MessageReceived(object sender, MediaPlayerDataReceivedEventArgs args) {
      // A remote reply always carries an empty ack error; success or failure is reported inside
      // the JSON reply.
      if (args.Data.ContainsKey("command") && (string)args.Data["command"] == "remoteRequest") {
        JsonObject response;
        try {
          response = await HandleRemoteAsync(
            JsonObject.Parse((string)args.Data["request"]),
            args.Data.ContainsKey("epoch") ? (string)args.Data["epoch"] : "",
            args.Data.ContainsKey("network") && (bool)args.Data["network"]);
        } catch {
          // Reached when the request string is not valid JSON or the epoch or network values
          // cannot be read.
          response = BluetoothRemoteServer.Failure("", "invalid_request", "Invalid remote request.");
        }
        // A send error is ignored, for example when no foreground is listening.
        try {
          BackgroundMediaPlayer.SendMessageToForeground(new ValueSet {
            { "ack", args.Data["id"] },
            { "error", "" },
            { "reply", response.Stringify() }
          });
        } catch {}
        return;
      }
      // The returned string is empty on success, or the message of the exception that ended the
      // command.
      var error = await ExecuteAsync(async () => {
        string command = (string)args.Data["command"];
        // ping and queueSnapshot only read state, so an earlier error stays visible.
        if (command != "ping" && command != "queueSnapshot") this.error = "";
        switch (command) {
          case "ping":
            BackgroundMediaPlayer.SendMessageToForeground(new ValueSet { { "pong", args.Data["id"] } });
            break;
          // Replaces the whole queue with tracks read from a temporary JSON file, which is deleted
          // once read.
          case "queue": {
            var temp = await ApplicationData.Current.LocalFolder.GetFileAsync((string)args.Data["queueFile"]);
            string json = await FileIO.ReadTextAsync(temp);
            JsonArray decoded = JsonArray.Parse(json);
            await temp.DeleteAsync();
            int selected = Convert.ToInt32(args.Data["index"]);
            // An empty list needs index -1; otherwise the index must lie in range, e.g. with 3
            // tracks only 0, 1 or 2 pass.
            if (decoded.Count == 0 ? selected != -1 : selected < 0 || selected >= decoded.Count)
              throw new Exception("Playlist trống hoặc bài không hợp lệ.");
            StorageFolder library = await MusicLibrary.RequireRootAsync();
            libraryPath = library.Path;
            string source = args.Data.ContainsKey("sourcePath") ? (string)args.Data["sourcePath"] : "";
            StorageFile sourcePlaylist = null;
            // The new source playlist is resolved and checked before the old queue is cleared, so
            // a failure here leaves the current queue and binding in place.
            if (!string.IsNullOrEmpty(source)) {
              var candidateDesc = new JsonObject {
                { "path", JsonValue.CreateStringValue(source) },
                { "token", JsonValue.CreateStringValue((string)args.Data["sourceToken"]) }
              };
              sourcePlaylist = await ResolveAsync(candidateDesc);
            }
            if (sourcePlaylist != null) {
              await MusicLibrary.CheckPlaylistAsync(sourcePlaylist);
              // The result is discarded; if the call throws, the command ends before StopSource
              // and tracks.Clear, so the old queue stays.
              foreach (IJsonValue item in decoded) MusicLibrary.Relative(libraryPath, item.GetObject().GetNamedString("path"));
            }
            // The old source is stopped and the binding cleared before the new binding is set.
            StopSource();
            tracks.Clear();
            Unbind();
            if (sourcePlaylist != null) {
              playlistFile = sourcePlaylist;
              playlistPath = sourcePlaylist.Path;
              playlistToken = (string)args.Data["sourceToken"];
              playlistName = sourcePlaylist.Name;
            }
            foreach (IJsonValue v in decoded) {
              var o = v.GetObject();
              // Every load gives every track a fresh id, so ids from an earlier queue never match.
              o["id"] = JsonValue.CreateStringValue(Guid.NewGuid().ToString());
              tracks.Add(o);
            }
            queueVersion = Guid.NewGuid().ToString();
            repeatOne = args.Data.ContainsKey("repeatOne") && (bool)args.Data["repeatOne"];
            repeat = !repeatOne && (bool)args.Data["repeat"];
            index = selected;
            ResetShuffleOrder();
            player.Volume = Convert.ToDouble(args.Data["volume"]);
            // An empty queue is only saved; OpenAsync would index into an empty list.
            if (tracks.Count == 0) {
              index = -1;
              title = path = artist = album = "";
              ended = false;
              RememberSelection(tracks, index);
            } else await OpenAsync(selected);
            break;
          }
          // The version check makes sure the binding is applied to the same queue the foreground
          // just saved to that playlist.
          case "queueBind": {
            if ((string)args.Data["version"] != queueVersion)
              throw new Exception("Danh sách vừa thay đổi. Playlist đã lưu, hãy mở lại từ trang Playlist.");
            await BindAsync((string)args.Data["path"], (string)args.Data["token"]);
            break;
          }
          // Drops tracks whose path appears in the listed file, compared without case, and keeps
          // the current track where possible.
          case "filterQueue": {
            var scannedFile = await ApplicationData.Current.LocalFolder.GetFileAsync((string)args.Data["file"]);
            string json = await FileIO.ReadTextAsync(scannedFile);
            JsonArray removedPaths = JsonArray.Parse(json); await scannedFile.DeleteAsync();
            var excluded = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (IJsonValue item in removedPaths) excluded.Add(item.GetString());
            int currentIndex = index;
            JsonObject current = currentIndex >= 0 && currentIndex < tracks.Count ? tracks[currentIndex] : null;
            bool wasPlaying = player.CurrentState == MediaPlayerState.Playing;
            var filtered = tracks.Where(item => !excluded.Contains(item.GetNamedString("path", ""))).ToList();
            // Nothing was removed, so the queue, version and playback stay as they are.
            if (filtered.Count == tracks.Count) break;
            // currentRemoved is true when the current track was among the removed paths; it then
            // needs a replacement track rather than just a new index.
            bool currentRemoved = current != null && !filtered.Contains(current);
            // Counts surviving tracks before the current one. Example: A B C D with C current and
            // B, C removed leaves A D, keptBefore is 1, so index becomes min(1, 1) = 1, which is
            // D, the track after C.
            int keptBefore = currentIndex < 0 ? 0 : tracks.Take(currentIndex).Count(item => !excluded.Contains(item.GetNamedString("path", "")));
            Unbind();
            tracks.Clear();
            tracks.AddRange(filtered);
            index = tracks.Count == 0 ? -1 : currentRemoved ? Math.Min(keptBefore, tracks.Count - 1) : tracks.IndexOf(current);
            queueVersion = Guid.NewGuid().ToString();
            ResetShuffleOrder();
            // The current track is reopened only when it was removed, and it plays only if the
            // player was playing before; a kept current track only has its new position saved.
            if (index < 0) {
              StopSource();
              title = path = artist = album = "";
              ended = false;
              RememberSelection(tracks, index);
            } else if (currentRemoved) await OpenAsync(index, wasPlaying);
            else RememberSelection(tracks, index);
            break;
          }
          // Writes a copy of the queue, its binding, version and index to the named file;
          // FailIfExists makes the command fail if that file already exists.
          case "queueSnapshot": {
            var list = new JsonArray();
            // Each track is copied through Stringify and Parse, so the written list shares no
            // objects with tracks.
            foreach (var t in tracks) {
              list.Add(JsonObject.Parse(t.Stringify()));
            }
            var response = new JsonObject {
              { "playlistName", JsonValue.CreateStringValue(playlistName) },
              { "sourcePath", JsonValue.CreateStringValue(playlistPath) },
              { "version", JsonValue.CreateStringValue(queueVersion) },
              { "index", JsonValue.CreateNumberValue(index) },
              { "tracks", list }
            };
            StorageFile temp = await ApplicationData.Current.LocalFolder.CreateFileAsync((string)args.Data["file"], CreationCollisionOption.FailIfExists);
            await FileIO.WriteTextAsync(temp, response.Stringify());
            break;
          }
          // Appends network tracks read from a temporary file.
          case "queueAppendNetwork": {
            var networkFile = await ApplicationData.Current.LocalFolder.GetFileAsync((string)args.Data["queueFile"]);
            string json = await FileIO.ReadTextAsync(networkFile);
            JsonArray decoded = JsonArray.Parse(json); await networkFile.DeleteAsync();
            // Example: 4,990 queued plus 20 new is 5,010, which exceeds 5,000 and is rejected; an
            // empty file is rejected too.
            if (decoded.Count == 0 || tracks.Count + decoded.Count > 5000) throw new Exception("Danh sách đang phát hỗ trợ tối đa 5.000 bài.");
            // Parse and validate before clearing playlist binding. A malformed
            // Network album must never detach an intact Local playlist and then
            // fail, leaving ownerless queue rows that can later overwrite the file.
            var additions = new List<JsonObject>();
            foreach (IJsonValue item in decoded) {
              JsonObject o = item.GetObject();
              Uri uri;
              // Only absolute http or https URLs without user info are accepted, the same test
              // OpenAsync uses to stream a path directly.
              if (!Uri.TryCreate(o.GetNamedString("path"), UriKind.Absolute, out uri) ||
                  ((uri.Scheme != "http" && uri.Scheme != "https") || !string.IsNullOrEmpty(uri.UserInfo)))
                throw new Exception("Địa chỉ DLNA không hợp lệ.");
              o["id"] = JsonValue.CreateStringValue(Guid.NewGuid().ToString());
              additions.Add(o);
            }
            Unbind();
            tracks.AddRange(additions);
            queueVersion = Guid.NewGuid().ToString();
            // With no current track, the first appended item becomes current and opens paused.
            if (index < 0) {
              index = tracks.Count - additions.Count;
              ResetShuffleOrder();
              await OpenAsync(index, false);
            } else { ResetShuffleOrder(); RememberSelection(tracks, index); }
            break;
          }
          case "queueSelect": {
            int target = FindQueueItem(args.Data);
            index = target;
            ResetShuffleOrder();
            await OpenAsync(target);
            break;
          }
          // The edit is made on a copy and written to the playlist file first; if that write
          // throws, tracks and index are unchanged.
          case "queueRemove": {
            int target = FindQueueItem(args.Data);
            bool current = target == index;
            var updated = new List<JsonObject>(tracks);
            // QueueEdits.Remove returns the index that becomes current after the removal.
            int selected = QueueEdits.Remove(updated, index, target);
            await CommitContentsAsync(updated, selected);
            // Playback stops only when the removed track was the current one, and OpenAsync then
            // opens whatever now holds that index.
            if (current) StopSource();
            tracks.Clear(); tracks.AddRange(updated); index = selected; ResetShuffleOrder();
            queueVersion = Guid.NewGuid().ToString();
            if (tracks.Count == 0) { index = -1; ended = false; title = path = artist = album = ""; }
            else if (current) await OpenAsync(index);
            break;
          }
          // The source track is found by id and version, and the target is checked against the
          // current length before the copy is edited.
          case "queueMove": {
            int source = FindQueueItem(args.Data), target = Convert.ToInt32(args.Data["to"]);
            if (target < 0 || target >= tracks.Count) throw new Exception("Vị trí bài hát không hợp lệ.");
            var updated = new List<JsonObject>(tracks);
            int selected = QueueEdits.Move(updated, index, source, target);
            await CommitContentsAsync(updated, selected);
            tracks.Clear(); tracks.AddRange(updated); index = selected; ResetShuffleOrder();
            queueVersion = Guid.NewGuid().ToString();
            break;
          }
          case "replaceTrackTags":
            await ReplaceTrackTagsAsync(args.Data);
            break;
          // Reorders the whole queue; see ShuffleQueue.
          case "queueShuffle":
            ShuffleQueue((string)args.Data["version"]);
            break;
          // After the end of the queue the current track is reopened; otherwise playback resumes.
          case "play":
            if (index < 0) break;
            if (ended) await OpenAsync(index);
            else player.Play();
            break;
          case "pause": player.Pause(); break;
          // Clears the saved queue, the binding, the source and the tracks.
          case "stop":
            ClearRememberedQueue();
            Unbind();
            StopSource();
            tracks.Clear();
            index = -1;
            queueVersion = Guid.NewGuid().ToString();
            this.error = "";
            break;
          case "next": await MoveAsync(1, false); break;
          case "previous": await MoveAsync(-1, false); break;
          // Clamped to the track length, e.g. 500 s on a 240 s track seeks to 240 s, and a
          // negative value seeks to 0.
          case "seek": if (player.CanSeek) player.Position = TimeSpan.FromSeconds(Math.Max(0, Math.Min(player.NaturalDuration.TotalSeconds, Convert.ToDouble(args.Data["value"])))); break;
          case "volume": player.Volume = Math.Max(0, Math.Min(1, Convert.ToDouble(args.Data["value"]))); RememberSelection(tracks, index); break;
          case "shuffle": shuffle = (bool)args.Data["value"]; ResetShuffleOrder(); RememberSelection(tracks, index); break;
          case "repeat": repeatOne = false; repeat = (bool)args.Data["value"]; RememberSelection(tracks, index); break;
        }
      });
      // No ack is sent for messages without an id, for ping (which already answered with pong), or
      // after cancellation.
      if (!args.Data.ContainsKey("id") || (string)args.Data["command"] == "ping" || canceled) return;
      try {
        BackgroundMediaPlayer.SendMessageToForeground(new ValueSet { { "ack", args.Data["id"] }, { "error", error } });
      } catch {}
    }

    /// <summary>
    /// Runs an action under the gate and turns its outcome into a string: empty on success,
    /// otherwise the exception message, which is also stored in error and published.
    /// </summary>
    Task<string> ExecuteAsync(Func<Task> action) {
      // A local async function, so the caller gets a task at once even while the gate is still
      // held by someone else.
      async Task<string> Run() {
        await gate.WaitAsync();
        try {
          // After cancellation no command runs, and the caller gets an error message back.
          if (canceled) return "Trình phát nền đã dừng. Hãy mở lại danh sách.";
          await action.Invoke();
          if (!canceled) Publish();
          return "";
        } catch (Exception exception) {
          if (!canceled) {
            error = exception.Message;
            Publish();
          }
          return exception.Message;
        } finally {
          gate.Release();
        }
      }

      return Run();
    }

    /// <summary>
    /// Finds a queue item by the id in message["item"], first checking that the message names the
    /// current queueVersion.
    /// </summary>
    int FindQueueItem(ValueSet message) {
      if ((string)message["version"] != queueVersion)
        throw new Exception("Danh sách vừa thay đổi. Hãy thử lại.");
      string id = (string)message["item"];
      int found = tracks.FindIndex(track => track.GetNamedString("id") == id);
      if (found < 0) throw new Exception("Bài hát không còn trong danh sách.");
      return found;
    }

    /// <summary>
    /// Makes selected the current track, saves that choice, sets the player source and updates the
    /// system display; play chooses between starting and staying paused.
    /// </summary>
    async Task OpenAsync(int selected, bool play = true) {
      // The previous source and stream are released before the new track is opened.
      StopSource();
      index = selected; ended = false; error = "";
      var track = tracks[index];
      title = track.GetNamedString("title");
      path = track.GetNamedString("path");
      artist = track.GetNamedString("artist", "");
      album = track.GetNamedString("album", "");
      // The selection is saved before the file is resolved, so even a failed open leaves the new
      // index stored.
      RememberSelection(tracks, index);
      Uri remote;
      // Absolute http or https URLs without user info are streamed directly; every other path is
      // resolved to a local file.
      if (Uri.TryCreate(path, UriKind.Absolute, out remote) &&
          (remote.Scheme == "http" || remote.Scheme == "https") &&
          string.IsNullOrEmpty(remote.UserInfo)) {
        player.SetUriSource(remote);
      } else {
        var file = await ResolveAsync(track);
        var s = await file.OpenAsync(FileAccessMode.Read);
        // If the task was canceled during the awaits, the new stream is disposed instead of being
        // handed to the player.
        if (canceled) { s.Dispose(); return; }
        stream = s;
        player.SetStreamSource(stream);
      }
      // The system display shows the title and artist of the track just opened.
      controls.DisplayUpdater.Type = MediaPlaybackType.Music;
      controls.DisplayUpdater.MusicProperties.Title = track.GetNamedString("title");
      controls.DisplayUpdater.MusicProperties.Artist = track.GetNamedString("artist","");
      controls.DisplayUpdater.Update();
      if (play) player.Play(); else player.Pause();
    }

    /// <summary>
    /// Tries, in order: the path relative to the music library, the track's own access-list token,
    /// access-list entries whose metadata equals the path, folder entries whose folder contains the
    /// path, and finally the raw path. Each earlier step swallows its errors; only the last can
    /// throw.
    /// </summary>
    static async Task<StorageFile> ResolveAsync(JsonObject t) {
      string path = t.GetNamedString("path");
      var root = await MusicLibrary.RequireRootAsync();
      try {
        string relative = MusicLibrary.Relative(root.Path, path);
        return await root.GetFileAsync(relative.Replace('/', '\\'));
      } catch {}
      // The token is used only if the file it grants has the same path, so a token pointing
      // elsewhere is skipped.
      string token = t.GetNamedString("token", "");
      var list = StorageApplicationPermissions.FutureAccessList;
      if (!string.IsNullOrEmpty(token) && list.ContainsItem(token)) {
        try {
          StorageFile whitelisted = await list.GetFileAsync(token);
          if (string.Equals(whitelisted.Path, path, StringComparison.OrdinalIgnoreCase)) return whitelisted;
        } catch {}
      }

      // Entries are checked in list order, and the first one that opens the file wins.
      foreach (AccessListEntry en in list.Entries) {
        if (string.Equals(en.Metadata, path, StringComparison.OrdinalIgnoreCase)) {
          try { return await list.GetFileAsync(en.Token); } catch {}
        }
        if (en.Metadata.StartsWith("folder:", StringComparison.Ordinal)) {
          // Substring(7) strips "folder:". A single trailing separator is forced, so
          // "folder:/Music" matches "/Music/a.mp3" as "a.mp3" but not "/Music2/a.mp3".
          string folder = en.Metadata.Substring(7).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
          if (path.StartsWith(folder, StringComparison.OrdinalIgnoreCase)) {
            try {
              var parent = await list.GetFolderAsync(en.Token);
              return await parent.GetFileAsync(path.Substring(folder.Length));
            } catch {}
          }
        }
      }
      // Last resort; an error here goes to the caller, e.g. ExecuteAsync, which reports it.
      return await StorageFile.GetFileFromPathAsync(path);
    }

    /// <summary>
    /// Pauses, clears the player source, then disposes and forgets any open file stream.
    /// </summary>
    void StopSource() {
      player.Pause();
      player.SetUriSource(null);
      if (stream != null) { stream.Dispose(); stream = null; }
    }

    /// <summary>
    /// Updates the transport controls and sends the full state to the foreground, then refreshes
    /// the remote snapshot.
    /// </summary>
    void Publish() {
      if (canceled) return;
      bool playing = ReadPlayerValue(() => player.CurrentState == MediaPlayerState.Playing, false);
      bool has = index >= 0;
      controls.IsEnabled = has;
      controls.IsStopEnabled = controls.IsPauseEnabled = controls.IsPlayEnabled = controls.IsNextEnabled = controls.IsPreviousEnabled = has;
      // Stopped when the queue has ended or is empty, otherwise Playing or Paused from the player
      // state.
      controls.PlaybackStatus = ended || index < 0 ? MediaPlaybackStatus.Stopped
        : playing ? MediaPlaybackStatus.Playing : MediaPlaybackStatus.Paused;
      // A send error is ignored, so publishing never fails the command that called it.
      try {
        BackgroundMediaPlayer.SendMessageToForeground(new ValueSet {
          { "playlistName", playlistName }, { "sourcePath", playlistPath },
          { "artist", artist }, { "album", album },
          { "state", true }, { "index", index },
          { "count", tracks.Count }, { "queueVersion", queueVersion },
          { "title", index >= 0 ? title : "" }, { "path", index >= 0 ? path : "" },
          { "hasTrack", index >= 0 }, { "playing", playing }, { "repeat", repeat }, { "repeatOne", repeatOne }, { "shuffle", shuffle },
          { "bluetoothEnabled", BluetoothServiceState.Enabled },
          { "bluetoothConnected", BluetoothServiceState.Connected },
          { "volume", player.Volume }, { "error", error }, { "ended", ended }
        });
      } catch {}
      PublishRemoteSnapshot();
    }

    void MediaOpened(MediaPlayer sender, object args) { Publish(); }
    /// <summary>
    /// Automatic advance goes through the gate like any other command.
    /// </summary>
    async void MediaEnded(MediaPlayer sender, object args) {
      await ExecuteAsync(() => MoveAsync(1, true));
    }
    /// <summary>
    /// Stores the player's message and publishes it; this handler does not take the gate.
    /// </summary>
    void MediaFailed(MediaPlayer sender, MediaPlayerFailedEventArgs args) { error = "Không phát được MP3: " + args.ErrorMessage; Publish(); }
    void StateChanged(MediaPlayer sender, object args) { Publish(); }

    /// <summary>
    /// Transport buttons work like the matching foreground commands and run under the gate.
    /// </summary>
    async void ButtonPressed(SystemMediaTransportControls sender, SystemMediaTransportControlsButtonPressedEventArgs args) {
      await ExecuteAsync(async () => {
        switch (args.Button) {
          case SystemMediaTransportControlsButton.Play:
            if (index < 0) break;
            if (ended) await OpenAsync(index);
            else player.Play();
            break;
          case SystemMediaTransportControlsButton.Pause: player.Pause(); break;
          case SystemMediaTransportControlsButton.Next: await MoveAsync(1, false); break;
          case SystemMediaTransportControlsButton.Previous: await MoveAsync(-1, false); break;
          case SystemMediaTransportControlsButton.Stop:
            ClearRememberedQueue();
            Unbind();
            StopSource();
            tracks.Clear();
            index = -1;
            queueVersion = Guid.NewGuid().ToString();
            break;
        }
      });
    }
    /// <summary>
    /// Moves one step forward or back; automatic is true only for the advance after a track ends.
    /// </summary>
    async Task MoveAsync(int direction, bool automatic) {
      if (tracks.Count == 0 || index < 0) return;
      // Repeat-one applies only to automatic advance; the Next and Previous buttons still move.
      if (automatic && repeatOne) { await OpenAsync(index); return; }
      // In shuffle mode the next or previous id comes from shuffleOrder; a null result means there
      // is no track in that direction.
      if (shuffle) {
        string current = tracks[index].GetNamedString("id");
        string selected = direction < 0 ? shuffleOrder.Previous(current) : shuffleOrder.Next(current, repeat);
        if (selected == null) {
          if (automatic) { ended = true; player.Pause(); controls.PlaybackStatus = MediaPlaybackStatus.Stopped; }
          return;
        }
        // If the returned id is no longer in the queue, nothing happens.
        int trackIndex = tracks.FindIndex(track => track.GetNamedString("id") == selected);
        if (trackIndex >= 0) await OpenAsync(trackIndex);
        return;
      }
      // Without shuffle, Previous on the first track gives -1, which Math.Max turns back to 0 and
      // so restarts it; Next on the last track wraps to 0 only with repeat on.
      int next = index + direction;
      if (next >= tracks.Count) {
        if (repeat) next = 0;
        else { if (automatic) { ended = true; player.Pause(); controls.PlaybackStatus = MediaPlaybackStatus.Stopped; } return; }
      }
      await OpenAsync(Math.Max(0, next));
    }

    /// <summary>
    /// Fixed database file in the app's local folder.
    /// </summary>
    string DatabasePath => Path.Combine(ApplicationData.Current.LocalFolder.Path, "music-metadata.sqlite");
    /// <summary>
    /// The saved queue's header: the bound playlist relative to the library, its token and name,
    /// the index, the playback modes and the volume.
    /// </summary>
    JsonObject Describe(int selected) => new JsonObject {
      { "relative", JsonValue.CreateStringValue(string.IsNullOrEmpty(playlistPath) ? "" : MusicLibrary.Relative(libraryPath, playlistPath)) },
      { "token", JsonValue.CreateStringValue(playlistToken) }, { "name", JsonValue.CreateStringValue(playlistName) },
      { "index", JsonValue.CreateNumberValue(selected) }, { "repeatOne", JsonValue.CreateBooleanValue(repeatOne) },
      { "shuffle", JsonValue.CreateBooleanValue(shuffle) }, { "repeat", JsonValue.CreateBooleanValue(repeat) },
      { "volume", JsonValue.CreateNumberValue(player.Volume) }
    };

    /// <summary>
    /// Saves items and the selected index to the queue database; RestoreAsync reads it back at
    /// startup.
    /// </summary>
    void RememberSelection(IList<JsonObject> items, int selected) {
      if (restoring) return;
      JsonObject active = Describe(selected);
      var rows = new JsonArray();
      foreach (JsonObject item in items) {
        // Clone before removing or rewriting metadata.
        var row = JsonObject.Parse(item.Stringify());
        Uri remote;
        // Network URLs are stored as they are.
        if (Uri.TryCreate(item.GetNamedString("path"), UriKind.Absolute, out remote) &&
          (remote.Scheme == "http" || remote.Scheme == "https")) { rows.Add(row); continue; }
        // Local tracks are stored relative to the library without path or token; if the path is
        // not under the library and Relative throws IOException, the row keeps its full path and
        // token.
        try {
          row["relativePath"] = JsonValue.CreateStringValue(MusicLibrary.Relative(libraryPath, item.GetNamedString("path")));
          row.Remove("path");
          row.Remove("token");
        } catch (IOException) {
          row.Remove("relativePath");
        }
        rows.Add(row);
      }
      active["tracks"] = rows;
      using (var database = new QueueStateDatabase(DatabasePath)) database.Save(active.Stringify());
      // With this setting removed, RestoreAsync reads the database instead of the playlist named
      // by the setting.
      ApplicationData.Current.LocalSettings.Values.Remove(ActivePlaylistKey);
    }

    /// <summary>
    /// Writes items to the bound playlist, if any, before saving queue state; a write failure is
    /// rethrown as IOException with the caller's state unchanged.
    /// </summary>
    async Task CommitContentsAsync(List<JsonObject> items, int selected) {
      try {
        if (playlistFile != null) await PlaylistDocument.WriteAsync(playlistFile, items);
      } catch (Exception exception) {
        throw new IOException("Không ghi được playlist. Danh sách chưa thay đổi; hãy kiểm tra quyền ghi file.", exception);
      }
      // Each successful playlist write stores a new GUID under playlistLibraryVersion.
      if (playlistFile != null) ApplicationData.Current.LocalSettings.Values["playlistLibraryVersion"] = Guid.NewGuid().ToString();
      RememberSelection(items, selected);
    }

    /// <summary>
    /// Binds the queue to a playlist file after resolving and checking it, saves the binding and
    /// gives the queue a new version.
    /// </summary>
    async Task BindAsync(string path, string token) {
      var desc = new JsonObject { { "path", JsonValue.CreateStringValue(path) }, { "token", JsonValue.CreateStringValue(token ?? "") } };
      StorageFile file = await ResolveAsync(desc);
      await MusicLibrary.CheckPlaylistAsync(file);
      playlistFile = file; playlistPath = file.Path; playlistToken = token ?? ""; playlistName = file.Name;
      RememberSelection(tracks, index);
      queueVersion = Guid.NewGuid().ToString();
    }

    /// <summary>
    /// Clears the binding; later edits are no longer written to any playlist file.
    /// </summary>
    void Unbind() { playlistFile = null; playlistPath = playlistToken = playlistName = ""; }
    /// <summary>
    /// Shuffles the queue order itself, unlike the shuffle mode, which only changes the play order.
    /// </summary>
    void ShuffleQueue(string version) {
      if (version != queueVersion) throw new IOException("Danh sách vừa thay đổi. Hãy thử lại.");
      if (tracks.Count < 2) return;
      JsonObject current = index >= 0 ? tracks[index] : null;
      MediaPlayerState state = player.CurrentState;
      // A track that is playing, opening or buffering is moved to the front and left out of the
      // shuffle, so it keeps playing as the first track.
      bool keepCurrent = current != null && (state == MediaPlayerState.Playing || state == MediaPlayerState.Opening || state == MediaPlayerState.Buffering);
      var shuffled = new List<JsonObject>(tracks);
      if (keepCurrent) { shuffled.RemoveAt(index); shuffled.Insert(0, current); }
      int first = keepCurrent ? 1 : 0, i, selected;
      var random = new Random();
      // Swaps positions from the end down to first. Example: 4 tracks with C current and playing:
      // [C, A, B, D], with i = 3 then i = 2, shuffles positions 1 to 3.
      for (i = shuffled.Count - 1; i > first; i--) {
        int other = random.Next(first, i + 1);
        JsonObject temporary = shuffled[i]; shuffled[i] = shuffled[other]; shuffled[other] = temporary;
      }
      // The current track's new position, or -1 with no current track.
      selected = current == null ? -1 : shuffled.IndexOf(current);
      // The binding is dropped because the shuffled order is not the file's order; it is put back
      // if saving fails, and the exception is rethrown.
      string source = playlistPath; StorageFile sourceFile = playlistFile;
      string sourceToken = playlistToken, sourceName = playlistName;
      Unbind();
      try { RememberSelection(shuffled, selected); }
      catch { playlistFile = sourceFile; playlistPath = source; playlistToken = sourceToken; playlistName = sourceName; throw; }
      tracks.Clear(); tracks.AddRange(shuffled); index = selected; ResetShuffleOrder();
      queueVersion = Guid.NewGuid().ToString();
    }

    /// <summary>
    /// Clears the saved queue from both the database and the settings key.
    /// </summary>
    void ClearRememberedQueue() {
      using (var database = new QueueStateDatabase(DatabasePath)) database.Clear();
      ApplicationData.Current.LocalSettings.Values.Remove(ActivePlaylistKey);
    }

    /// <summary>
    /// Rebuilds the queue at startup from the playlist named in settings or, failing that, from the
    /// database, then opens the saved track paused.
    /// </summary>
    async Task RestoreAsync() {
      // Blocks RememberSelection until restore ends, so OpenAsync below saves nothing.
      restoring = true;
      try {
        StorageFolder library = await MusicLibrary.RequireRootAsync(); libraryPath = library.Path;
        string json;
        using (var database = new QueueStateDatabase(DatabasePath)) json = database.Read();
        // A stored active playlist comes first: its tracks come from the playlist file, and only
        // its header comes from settings.
        string active = ApplicationData.Current.LocalSettings.Values[ActivePlaylistKey] as string;
        JsonObject saved;
        JsonArray decoded;
        if (!string.IsNullOrEmpty(active)) {
          saved = JsonObject.Parse(active);
          string relative = saved.GetNamedString("relative", "");
          // With no relative path, the playlist is looked up by file name under the library's
          // playlists folder.
          playlistPath = string.IsNullOrEmpty(relative)
            ? MusicLibrary.Resolve(libraryPath, "playlists/" + Path.GetFileName(saved.GetNamedString("path")))
            : MusicLibrary.Resolve(libraryPath, relative);
          playlistToken = saved.GetNamedString("token", "");
          playlistName = saved.GetNamedString("name", "");
          playlistFile = await ResolveAsync(new JsonObject { { "path", JsonValue.CreateStringValue(playlistPath) } });
          await MusicLibrary.CheckPlaylistAsync(playlistFile);
          playlistPath = playlistFile.Path; playlistName = playlistFile.Name;
          string playlistJson = await FileIO.ReadTextAsync(playlistFile);
          decoded = PlaylistDocument.Parse(playlistJson, playlistPath);
        } else if (!string.IsNullOrEmpty(json)) {
          saved = JsonObject.Parse(json);
          decoded = saved.GetNamedArray("tracks");
          string relative = saved.GetNamedString("relative", "");
          // A playlist that can no longer be bound only drops the binding; the saved tracks are
          // still restored.
          if (!string.IsNullOrEmpty(relative)) {
            try {
              playlistPath = MusicLibrary.Resolve(libraryPath, relative);
              playlistFile = await ResolveAsync(new JsonObject { { "path", JsonValue.CreateStringValue(playlistPath) } });
              await MusicLibrary.CheckPlaylistAsync(playlistFile);
              playlistPath = playlistFile.Path;
              playlistToken = saved.GetNamedString("token", "");
              playlistName = saved.GetNamedString("name", "");
            } catch (Exception) { Unbind(); }
          }
        } else return;
        foreach (IJsonValue value in decoded) {
          var item = value.GetObject();
          // Stored relative paths are turned back into full paths against the current library
          // root.
          if (item.ContainsKey("relativePath"))
            item["path"] = JsonValue.CreateStringValue(MusicLibrary.Resolve(libraryPath, item.GetNamedString("relativePath")));
          // The result is discarded; for a bound queue a throw here aborts the restore through the
          // catch below.
          if (playlistFile != null) MusicLibrary.Relative(libraryPath, item.GetNamedString("path"));
          if (!item.ContainsKey("id")) item["id"] = JsonValue.CreateStringValue(Guid.NewGuid().ToString());
          tracks.Add(item);
        }
        repeatOne = saved.GetNamedBoolean("repeatOne", false);
        shuffle = saved.GetNamedBoolean("shuffle", false);
        repeat = !repeatOne && saved.GetNamedBoolean("repeat", false);
        player.Volume = Math.Max(0, Math.Min(1, saved.GetNamedNumber("volume", 0.8)));
        // The saved index is clamped to the queue, e.g. 7 with 5 tracks gives 4, and a negative
        // value gives 0.
        index = tracks.Count == 0 ? -1 : Math.Max(0, Math.Min(tracks.Count - 1, (int)saved.GetNamedNumber("index", 0)));
        ResetShuffleOrder();
        if (index >= 0) await OpenAsync(index, false);
      } catch (Exception) {
        // Until the index is set the queue is half-built: it and its binding are dropped, so no
        // later save writes the truncated list over the stored queue or the playlist file.
        if (index < 0) { tracks.Clear(); Unbind(); }
        error = "Không khôi phục được danh sách đang phát. Hãy kiểm tra file hoặc mở lại playlist.";
      } finally {
        restoring = false;
      }
    }

    /// <summary>
    /// Rebuilds the shuffle order from the current ids, passing the current track's id, or null
    /// without one.
    /// </summary>
    void ResetShuffleOrder() {
      shuffleOrder.Reset(tracks.Select(track => track.GetNamedString("id")),
        index >= 0 && index < tracks.Count ? tracks[index].GetNamedString("id") : null);
    }

    /// <summary>
    /// Gives "title - artist", the title alone without an artist, or the file name without a title,
    /// and "" with no current track.
    /// </summary>
    string RemoteTrackName() {
      if (index < 0) return "";
      string value = string.IsNullOrWhiteSpace(title)
        ? Path.GetFileName(path)
        : (string.IsNullOrWhiteSpace(artist) ? title : title + " - " + artist);
      if (string.IsNullOrWhiteSpace(value)) value = title ?? "";
      // Capped at 512 UTF-16 units; if unit 511 is a high surrogate, the cut is at 511 so the pair
      // is not split.
      return value.Length <= 512 ? value : value.Substring(0, char.IsHighSurrogate(value[511]) ? 511 : 512);
    }

    /// <summary>
    /// Builds the remote state: volume as 0 to 100, position and duration in seconds, the flags,
    /// the index, the count and the current track's id as coverId.
    /// </summary>
    JsonObject RemoteState() => new JsonObject {
      { "volume", JsonValue.CreateNumberValue(Math.Round(ReadPlayerValue(() => player.Volume, .8) * 100)) },
      { "position", JsonValue.CreateNumberValue(Math.Max(0, ReadPlayerValue(() => player.Position.TotalSeconds, 0))) },
      { "duration", JsonValue.CreateNumberValue(Math.Max(0, ReadPlayerValue(() => player.NaturalDuration.TotalSeconds, 0))) },
      { "canSeek", JsonValue.CreateBooleanValue(ReadPlayerValue(() => player.CanSeek, false)) },
      { "playing", JsonValue.CreateBooleanValue(ReadPlayerValue(() => player.CurrentState == MediaPlayerState.Playing, false)) },
      { "hasTrack", JsonValue.CreateBooleanValue(index >= 0) },
      { "track", JsonValue.CreateStringValue(RemoteTrackName()) },
      { "repeatOne", JsonValue.CreateBooleanValue(repeatOne) },
      { "repeatAll", JsonValue.CreateBooleanValue(repeat) },
      { "shuffle", JsonValue.CreateBooleanValue(shuffle) },
      { "index", JsonValue.CreateNumberValue(index) },
      { "count", JsonValue.CreateNumberValue(tracks.Count) },
      { "coverId", JsonValue.CreateStringValue(index >= 0 && index < tracks.Count ? tracks[index].GetNamedString("id", "") : "") }
    };

    /// <summary>
    /// Any read that throws returns the fallback, so building the state never fails on a player
    /// read.
    /// </summary>
    static T ReadPlayerValue<T>(Func<T> read, T fallback) {
      try { return read(); } catch { return fallback; }
    }

    /// <summary>
    /// Stores the state JSON in BluetoothServiceState.Snapshot; called by every Publish and every
    /// 250 ms by the timer, and a failure leaves the old snapshot.
    /// </summary>
    void PublishRemoteSnapshot() {
      if (canceled) return;
      try { BluetoothServiceState.Snapshot = RemoteState().Stringify(); }
      catch (Exception) { }
    }

    /// <summary>
    /// Validates a remote request, runs it under the gate and returns a v1 reply that always
    /// carries the current state.
    /// </summary>
    async Task<JsonObject> HandleRemoteAsync(JsonObject request, string epoch, bool network = false) {
      string id = "";
      string command;
      try {
        id = request.GetNamedString("id", "");
        // Ids over 64 characters are rejected and not echoed back.
        if (id.Length > 64) return BluetoothRemoteServer.Failure("", "invalid_id", "id must not exceed 64 characters.");
        if (request.GetNamedNumber("v", 1) != 1) return BluetoothRemoteServer.Failure(id, "unsupported_version", "Use protocol v=1.");
        command = request.GetNamedString("command");
      } catch {
        return BluetoothRemoteServer.Failure(id, "invalid_request", "command and optional id must be strings.");
      }
      string error = await ExecuteAsync(async () => {
        // Requests not from the network need the Bluetooth service on and the same epoch, so
        // requests from an earlier epoch fail.
        if (!network && (!BluetoothServiceState.Enabled || epoch != BluetoothServiceState.Epoch))
          throw new InvalidOperationException("Bluetooth server is off.");
        // get_state and get_track only read, so they keep any earlier error.
        if (command != "get_state" && command != "get_track") this.error = "";
        switch (command) {
          case "get_state": case "get_track": break;
          case "play":
            if (index < 0) throw new InvalidOperationException("Queue is empty.");
            if (ended) await OpenAsync(index);
            else player.Play();
            break;
          case "pause": player.Pause(); break;
          // Remote repeat controls repeat-one and turns repeat-all off.
          case "repeat": repeatOne = request.GetNamedBoolean("enabled"); repeat = false; RememberSelection(tracks, index); break;
          case "shuffle":
            bool next = request.GetNamedBoolean("enabled");
            // The order is rebuilt only when the mode changes, so sending the same value keeps the
            // current order.
            if (shuffle != next) { shuffle = next; ResetShuffleOrder(); }
            RememberSelection(tracks, index);
            break;
          case "previous": await MoveAsync(-1, false); break;
          case "next": await MoveAsync(1, false); break;
          // step is in percent, defaulting to 5 and limited to 1 to 20; e.g. volume 0.8 with
          // volume_down step 5 gives 0.75, and the result is clamped to 0 to 1.
          case "volume_up": case "volume_down": {
            double volumeStep = request.GetNamedNumber("step", 5);
            if (double.IsNaN(volumeStep) || double.IsInfinity(volumeStep) || volumeStep < 1 || volumeStep > 20)
              throw new ArgumentException("step must be between 1 and 20.");
            player.Volume = Math.Max(0, Math.Min(1, player.Volume + (command == "volume_up" ? volumeStep : -volumeStep) / 100));
            RememberSelection(tracks, index);
            break;
          }
          // value is in percent, 0 to 100, stored as 0 to 1.
          case "set_volume": {
            double volume = request.GetNamedNumber("value");
            if (double.IsNaN(volume) || double.IsInfinity(volume) || volume < 0 || volume > 100)
              throw new ArgumentException("value must be between 0 and 100.");
            player.Volume = volume / 100;
            RememberSelection(tracks, index);
            break;
          }
          case "seek": {
            double seconds = request.GetNamedNumber("value");
            if (double.IsNaN(seconds) || double.IsInfinity(seconds) || seconds < 0)
              throw new ArgumentException("value must be a non-negative number of seconds.");
            if (!player.CanSeek) throw new InvalidOperationException("Current track does not support seeking.");
            // Negative values were rejected above, so only the upper bound, the track length,
            // needs clamping.
            player.Position = TimeSpan.FromSeconds(Math.Min(player.NaturalDuration.TotalSeconds, seconds));
            break;
          }
          // Pauses while playing; otherwise reopens an ended queue or resumes.
          case "play_pause":
            if (index < 0) throw new InvalidOperationException("Queue is empty.");
            if (player.CurrentState == MediaPlayerState.Playing) player.Pause();
            else if (ended) await OpenAsync(index);
            else player.Play();
            break;
          default: throw new ArgumentException("Unknown command.");
        }
      });
      // A failed command still returns the current state, after any partial change.
      var response = string.IsNullOrEmpty(error)
        ? new JsonObject {
            { "v", JsonValue.CreateNumberValue(1) },
            { "id", JsonValue.CreateStringValue(id) },
            { "ok", JsonValue.CreateBooleanValue(true) }
          }
        : BluetoothRemoteServer.Failure(id, "command_failed", error);
      response["state"] = RemoteState();
      return response;
    }

    /// <summary>
    /// Answers each .request file in the bt-commands folder with a matching .reply file and deletes
    /// the request; the timer calls this every 250 ms.
    /// </summary>
    async void DrainBluetoothCommands() {
      // Skips the tick if a drain is still running or the task is canceled.
      if (canceled || Interlocked.Exchange(ref mailboxBusy, 1) != 0) return;
      try {
        var inbox = await ApplicationData.Current.LocalFolder.TryGetItemAsync("bt-commands") as StorageFolder;
        if (inbox == null) { return; }
        foreach (StorageFile file in await inbox.GetFilesAsync()) {
          if (canceled) return;
          // Other files, including replies and temporary files, are left alone.
          if (!file.Name.EndsWith(".request", StringComparison.Ordinal)) continue;
          string json = await FileIO.ReadTextAsync(file);
          JsonObject response;
          try {
            JsonObject envelope = JsonObject.Parse(json);
            response = await HandleRemoteAsync(
              envelope.GetNamedObject("request"), envelope.GetNamedString("epoch"));
          } catch {
            // A malformed envelope is answered and deleted like any other, so it cannot block the
            // requests behind it.
            response = BluetoothRemoteServer.Failure("", "invalid_request", "Invalid remote request.");
          }
          // The reply name keeps the request's stem, e.g. a.request is answered by a.reply.
          string stem = file.Name.Substring(0, file.Name.Length - ".request".Length);
          // The reply is written to a temporary name and then renamed, so the .reply file appears
          // only once it is complete.
          StorageFile tempReply = await inbox.CreateFileAsync(stem + ".reply.tmp", CreationCollisionOption.ReplaceExisting);
          await FileIO.WriteTextAsync(tempReply, response.Stringify());
          await tempReply.RenameAsync(stem + ".reply", NameCollisionOption.ReplaceExisting);
          // A failed delete is ignored; the request is answered again on a later tick.
          try { await file.DeleteAsync(); } catch {}
        }
      } catch (Exception) {
      } finally {
        Interlocked.Exchange(ref mailboxBusy, 0);
      }
    }
  }
}
