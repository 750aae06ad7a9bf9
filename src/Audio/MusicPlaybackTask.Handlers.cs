/*
 * Handles two events of the playback task. Cancellation stops the snapshot timer, detaches the
 * task's instance, control, player and message handlers, and completes the deferral last. A tag
 * edit rewrites the title, artist and album of one queued track, saves the edited list, and only
 * then swaps the list into memory and issues a new queue version.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Windows.ApplicationModel.Background;
using Windows.Data.Json;
using Windows.Foundation.Collections;
using Windows.Media.Playback;

namespace raldaZa.Audio {
  public sealed partial class MusicPlaybackTask {
    void Canceled(IBackgroundTaskInstance sender, BackgroundTaskCancellationReason reason) {
      canceled = true;
      remoteSnapshotTimer?.Cancel();
      sender.Canceled -= Canceled;
      controls.ButtonPressed -= ButtonPressed;
      player.MediaOpened -= MediaOpened;
      player.MediaEnded -= MediaEnded;
      player.MediaFailed -= MediaFailed;
      player.CurrentStateChanged -= StateChanged;
      BackgroundMediaPlayer.MessageReceivedFromForeground -= MessageReceived;
      // Completing the deferral ends the task, so it comes after every handler has been detached.
      deferral.Complete();
    }

    async Task ReplaceTrackTagsAsync(ValueSet message) {
      int target = FindQueueItem(message);
      // As with queueRemove, the edit runs on a copy that the playlist file takes first.
      var edited = JsonObject.Parse(tracks[target].Stringify());
      edited["title"] = JsonValue.CreateStringValue((string)message["title"]);
      edited["artist"] = JsonValue.CreateStringValue((string)message["artist"]);
      edited["album"] = JsonValue.CreateStringValue((string)message["album"]);
      var updated = new List<JsonObject>(tracks);
      updated[target] = edited;
      await CommitContentsAsync(updated, index);
      // Memory changes only once the commit returns: if CommitContentsAsync throws, tracks and
      // queueVersion keep their old values.
      tracks.Clear(); tracks.AddRange(updated);
      queueVersion = Guid.NewGuid().ToString();
      // Only an edit to the entry at index, the current track, refreshes these fields and the
      // system display. Album is kept in a field but is not shown.
      if (target != index) return;
      title = edited.GetNamedString("title"); artist = edited.GetNamedString("artist"); album = edited.GetNamedString("album");
      controls.DisplayUpdater.MusicProperties.Title = title;
      controls.DisplayUpdater.MusicProperties.Artist = artist;
      controls.DisplayUpdater.Update();
    }
  }
}
