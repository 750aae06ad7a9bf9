// Stands in for the Windows Runtime's media player and system media controls on this machine. The audio
// device is not rebuilt: the player opens an MP3 stream by its first MPEG audio frame header, times it
// with the clock, and makes no sound.
using System.Diagnostics;
using Windows.Foundation;
using Windows.Foundation.Collections;
using Windows.Storage.Streams;

namespace Windows.Media
{
    public enum MediaPlaybackStatus { Stopped, Playing, Paused }
    public enum MediaPlaybackType { Unknown, Music }
    public enum SystemMediaTransportControlsButton { Play, Pause, Stop, Next, Previous }

    public sealed class SystemMediaTransportControlsButtonPressedEventArgs
    {
        internal SystemMediaTransportControlsButtonPressedEventArgs(SystemMediaTransportControlsButton button) { Button = button; }
        public SystemMediaTransportControlsButton Button { get; }
    }

    /// <summary>
    /// Holds only Title and Artist, where Windows also offers album title, album artist, track
    /// number and genres.
    /// </summary>
    public sealed class MusicDisplayProperties
    {
        public string Title { get; set; } = "";
        public string Artist { get; set; } = "";
    }

    public sealed class SystemMediaTransportControlsDisplayUpdater
    {
        public MediaPlaybackType Type { get; set; }
        public MusicDisplayProperties MusicProperties { get; } = new MusicDisplayProperties();
        /// <summary>
        /// Update does nothing here, whereas Windows pushes the display properties to the system's
        /// media overlay.
        /// </summary>
        public void Update() { }
    }

    public sealed class SystemMediaTransportControls
    {
        private readonly EventQueue events;
        internal SystemMediaTransportControls(EventQueue events) { this.events = events; }

        public bool IsEnabled { get; set; }
        public bool IsPlayEnabled { get; set; }
        public bool IsPauseEnabled { get; set; }
        public bool IsStopEnabled { get; set; }
        public bool IsNextEnabled { get; set; }
        public bool IsPreviousEnabled { get; set; }
        public MediaPlaybackStatus PlaybackStatus { get; set; }
        public SystemMediaTransportControlsDisplayUpdater DisplayUpdater { get; } = new SystemMediaTransportControlsDisplayUpdater();
        public event TypedEventHandler<SystemMediaTransportControls, SystemMediaTransportControlsButtonPressedEventArgs> ButtonPressed;

        /// <summary>The host's press of a system media button.</summary>
        public void Press(SystemMediaTransportControlsButton button)
        {
            events.Post(() => ButtonPressed?.Invoke(this, new SystemMediaTransportControlsButtonPressedEventArgs(button)));
        }
    }
}

namespace Windows.Media.Playback
{
    /// <summary>
    /// Windows also defines Stopped. This player never enters Opening or Buffering: it moves from
    /// Closed straight to Paused and then, with AutoPlay, to Playing.
    /// </summary>
    public enum MediaPlayerState { Closed, Opening, Buffering, Playing, Paused }

    public sealed class MediaPlayerFailedEventArgs
    {
        internal MediaPlayerFailedEventArgs(string errorMessage) { ErrorMessage = errorMessage; }
        public string ErrorMessage { get; }
    }

    public sealed class MediaPlayerDataReceivedEventArgs : EventArgs
    {
        internal MediaPlayerDataReceivedEventArgs(ValueSet data) { Data = data; }
        public ValueSet Data { get; }
    }

    public static class BackgroundMediaPlayer
    {
        private static readonly EventQueue toForeground = new EventQueue();
        // Messages and button presses reach the background task in the order the host made them.
        private static readonly EventQueue toBackground = new EventQueue();
        private static readonly Lazy<MediaPlayer> current = new Lazy<MediaPlayer>(() => new MediaPlayer(toBackground));

        public static MediaPlayer Current => current.Value;
        public static event EventHandler<MediaPlayerDataReceivedEventArgs> MessageReceivedFromForeground;
        public static event EventHandler<MediaPlayerDataReceivedEventArgs> MessageReceivedFromBackground;

        public static void SendMessageToForeground(ValueSet value) => toForeground.Post(() => MessageReceivedFromBackground?.Invoke(null, new MediaPlayerDataReceivedEventArgs(value)));
        /// <summary>
        /// The handlers receive the very ValueSet object that was sent, whereas Windows carries
        /// each message between the foreground and background processes, so the receiver gets its
        /// own copy.
        /// </summary>
        public static void SendMessageToBackground(ValueSet value) => toBackground.Post(() => MessageReceivedFromForeground?.Invoke(null, new MediaPlayerDataReceivedEventArgs(value)));
    }

    public sealed class MediaPlayer
    {
        // Kilobits per second by bit-rate index 1-14: MPEG-1 layers I, II, III, then MPEG-2/2.5 layer I, layers II and III.
        private static readonly int[][] BitRates =
        {
            new[] { 32, 64, 96, 128, 160, 192, 224, 256, 288, 320, 352, 384, 416, 448 },
            new[] { 32, 48, 56, 64, 80, 96, 112, 128, 160, 192, 224, 256, 320, 384 },
            new[] { 32, 40, 48, 56, 64, 80, 96, 112, 128, 160, 192, 224, 256, 320 },
            new[] { 32, 48, 56, 64, 80, 96, 112, 128, 144, 160, 176, 192, 224, 256 },
            new[] { 8, 16, 24, 32, 40, 48, 56, 64, 80, 96, 112, 128, 144, 160 }
        };
        private readonly object sync = new object();
        private readonly EventQueue events = new EventQueue();
        private MediaPlayerState state = MediaPlayerState.Closed;
        private TimeSpan position;
        private long playingSince;
        private Timer endTimer;

        internal MediaPlayer(EventQueue system) { SystemMediaTransportControls = new SystemMediaTransportControls(system); }

        public bool AutoPlay { get; set; } = true;
        public double Volume { get; set; } = 1;
        public SystemMediaTransportControls SystemMediaTransportControls { get; }
        public bool CanSeek { get; private set; }
        public TimeSpan NaturalDuration { get; private set; }
        public MediaPlayerState CurrentState { get { lock (sync) return state; } }
        public event TypedEventHandler<MediaPlayer, object> MediaOpened;
        public event TypedEventHandler<MediaPlayer, object> MediaEnded;
        public event TypedEventHandler<MediaPlayer, MediaPlayerFailedEventArgs> MediaFailed;
        public event TypedEventHandler<MediaPlayer, object> CurrentStateChanged;

        /// <summary>Advances with the clock while playing, up to the duration when it is known.</summary>
        public TimeSpan Position
        {
            get { lock (sync) return Now(); }
            set { lock (sync) { position = value; playingSince = Stopwatch.GetTimestamp(); ScheduleEnd(); } }
        }

        private TimeSpan Now()
        {
            if (state != MediaPlayerState.Playing) return position;
            TimeSpan now = position + Stopwatch.GetElapsedTime(playingSince);
            return NaturalDuration > TimeSpan.Zero && now > NaturalDuration ? NaturalDuration : now;
        }

        public void Play()
        {
            lock (sync)
            {
                if (state != MediaPlayerState.Paused) return;
                playingSince = Stopwatch.GetTimestamp();
                SetState(MediaPlayerState.Playing);
                ScheduleEnd();
            }
        }

        public void Pause()
        {
            lock (sync)
            {
                if (state != MediaPlayerState.Playing) return;
                position = Now();
                SetState(MediaPlayerState.Paused);
                ScheduleEnd();
            }
        }

        /// <summary>A URI opens with no known duration and cannot seek; null closes the player.</summary>
        public void SetUriSource(Uri source)
        {
            // Unlike Windows, nothing is fetched. A URI never fails, and with a zero duration
            // ScheduleEnd sets no timer, so MediaEnded never comes and Position grows without
            // bound.
            lock (sync)
            {
                Close();
                if (source != null) Opened(TimeSpan.Zero, false);
            }
        }

        /// <summary>The duration is the stream's length in bits over the bit rate of its first MPEG audio frame.</summary>
        public void SetStreamSource(IRandomAccessStream source)
        {
            lock (sync)
            {
                Close();
                // Only a NetStream from this stub's StorageFile works, and any other
                // IRandomAccessStream throws InvalidCastException. Audio that is not MPEG raises
                // MediaFailed here, unless its bytes happen to look like a frame header, although
                // Windows would play other formats.
                Stream stream = ((NetStream)source).Inner;
                stream.Position = 0;
                var head = new byte[(int)Math.Min(stream.Length, 65536)];
                stream.ReadExactly(head);
                int kilobits = FirstFrameBitRate(head);
                if (kilobits == 0)
                {
                    events.Post(() => MediaFailed?.Invoke(this, new MediaPlayerFailedEventArgs("No MPEG audio frame header in the stream.")));
                    return;
                }
                Opened(TimeSpan.FromSeconds(stream.Length * 8.0 / (kilobits * 1000.0)), true);
            }
        }

        private static int FirstFrameBitRate(byte[] data)
        {
            // An ID3v2 tag comes first when present; its size is stored in four 7-bit bytes.
            int start = data.Length >= 10 && data[0] == 'I' && data[1] == 'D' && data[2] == '3'
                ? 10 + (data[6] << 21 | data[7] << 14 | data[8] << 7 | data[9]) : 0;
            for (int i = start; i + 2 < data.Length; i++)
            {
                if (data[i] != 0xFF || (data[i + 1] & 0xE0) != 0xE0) continue;
                int version = (data[i + 1] >> 3) & 3, layer = (data[i + 1] >> 1) & 3, rate = data[i + 2] >> 4;
                if (version == 1 || layer == 0 || rate == 0 || rate == 15 || ((data[i + 2] >> 2) & 3) == 3) continue;
                return BitRates[version == 3 ? 3 - layer : layer == 3 ? 3 : 4][rate - 1];
            }
            return 0;
        }

        private void Close()
        {
            position = TimeSpan.Zero;
            CanSeek = false;
            NaturalDuration = TimeSpan.Zero;
            SetState(MediaPlayerState.Closed);
            ScheduleEnd();
        }

        private void Opened(TimeSpan duration, bool canSeek)
        {
            NaturalDuration = duration;
            CanSeek = canSeek;
            SetState(MediaPlayerState.Paused);
            events.Post(() => MediaOpened?.Invoke(this, null));
            if (AutoPlay) Play();
        }

        private void SetState(MediaPlayerState value)
        {
            if (state == value) return;
            state = value;
            events.Post(() => CurrentStateChanged?.Invoke(this, null));
        }

        /// <summary>Replaces the timer that raises MediaEnded when a playing track reaches its known duration.</summary>
        private void ScheduleEnd()
        {
            endTimer?.Dispose();
            endTimer = null;
            if (state != MediaPlayerState.Playing || NaturalDuration <= TimeSpan.Zero) return;
            Timer timer = null;
            timer = new Timer(_ =>
            {
                lock (sync)
                {
                    if (endTimer != timer || state != MediaPlayerState.Playing) return;
                    position = NaturalDuration;
                    SetState(MediaPlayerState.Paused);
                    events.Post(() => MediaEnded?.Invoke(this, null));
                }
            });
            endTimer = timer;
            timer.Change(NaturalDuration - Now(), Timeout.InfiniteTimeSpan);
        }
    }
}
