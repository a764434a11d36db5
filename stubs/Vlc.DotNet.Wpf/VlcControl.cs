// Plain stand-in for the Vlc.DotNet player control, which is not served here and would need
// libvlc to draw. It keeps the player's state and raises its events; it shows no picture.
using System;
using System.IO;
using Vlc.DotNet.Core;
using Vlc.DotNet.Core.Interops.Signatures;

namespace Vlc.DotNet.Wpf
{
    public class VlcControl : System.Windows.Controls.Control
    {
        public Forms.VlcControl MediaPlayer { get; } = new Forms.VlcControl();
    }
}

namespace Vlc.DotNet.Forms
{
    public class VlcLibDirectoryNeededEventArgs : EventArgs
    {
        public DirectoryInfo VlcLibDirectory { get; set; }
    }

    public class VlcControl
    {
        private float position;
        private VlcMedia media;

        public event EventHandler<VlcLibDirectoryNeededEventArgs> VlcLibDirectoryNeeded;
        public event EventHandler<VlcMediaPlayerPlayingEventArgs> Playing;
        public event EventHandler<VlcMediaPlayerPausedEventArgs> Paused;
        public event EventHandler<VlcMediaPlayerStoppedEventArgs> Stopped;
        public event EventHandler<VlcMediaPlayerEndReachedEventArgs> EndReached;
        public event EventHandler<VlcMediaPlayerMediaChangedEventArgs> MediaChanged;
        public event EventHandler<VlcMediaPlayerPositionChangedEventArgs> PositionChanged;

        public MediaStates State { get; private set; } = MediaStates.NothingSpecial;

        public bool IsPlaying => State == MediaStates.Playing;

        /// <summary>
        /// Position as a fraction of the media, from 0 to 1; reaching 1 ends the media.
        /// </summary>
        public float Position
        {
            get { return position; }
            set
            {
                position = Math.Max(0, Math.Min(1, value));
                PositionChanged?.Invoke(this, new VlcMediaPlayerPositionChangedEventArgs(position));
                if (position >= 1 && State == MediaStates.Playing)
                {
                    State = MediaStates.Ended;
                    EndReached?.Invoke(this, new VlcMediaPlayerEndReachedEventArgs());
                }
            }
        }

        /// <summary>
        /// Played time in milliseconds.
        /// </summary>
        public long Time => media == null ? 0 : (long)(media.Duration.TotalMilliseconds * position);

        /// <summary>
        /// Asks where libvlc lives, as the real control does when it starts.
        /// </summary>
        public void EndInit()
        {
            VlcLibDirectoryNeeded?.Invoke(this, new VlcLibDirectoryNeededEventArgs());
        }

        public VlcMedia GetCurrentMedia() => media;

        public void SetMedia(FileInfo file)
        {
            media = new VlcMedia(file);
            position = 0;
            State = MediaStates.NothingSpecial;
            MediaChanged?.Invoke(this, new VlcMediaPlayerMediaChangedEventArgs());
        }

        public void Play(FileInfo file)
        {
            SetMedia(file);
            Play();
        }

        public void Play()
        {
            if (media == null) return;
            if (State == MediaStates.Ended || State == MediaStates.Stopped) position = 0;
            State = MediaStates.Playing;
            Playing?.Invoke(this, new VlcMediaPlayerPlayingEventArgs());
        }

        /// <summary>
        /// Toggles between playing and paused.
        /// </summary>
        public void Pause()
        {
            if (State == MediaStates.Playing)
            {
                State = MediaStates.Paused;
                Paused?.Invoke(this, new VlcMediaPlayerPausedEventArgs());
            }
            else if (State == MediaStates.Paused)
            {
                Play();
            }
        }

        public void Stop()
        {
            if (media == null) return;
            State = MediaStates.Stopped;
            position = 0;
            Stopped?.Invoke(this, new VlcMediaPlayerStoppedEventArgs());
        }
    }
}

namespace Vlc.DotNet.Core
{
    public class VlcMedia
    {
        public VlcMedia(FileInfo file)
        {
            File = file;
        }

        public FileInfo File { get; }

        /// <summary>
        /// Unknown without libvlc, so zero.
        /// </summary>
        public TimeSpan Duration { get; set; }
    }

    public class VlcMediaPlayerPlayingEventArgs : EventArgs { }
    public class VlcMediaPlayerPausedEventArgs : EventArgs { }
    public class VlcMediaPlayerStoppedEventArgs : EventArgs { }
    public class VlcMediaPlayerEndReachedEventArgs : EventArgs { }
    public class VlcMediaPlayerMediaChangedEventArgs : EventArgs { }

    public class VlcMediaPlayerPositionChangedEventArgs : EventArgs
    {
        public VlcMediaPlayerPositionChangedEventArgs(float newPosition)
        {
            NewPosition = newPosition;
        }

        public float NewPosition { get; }
    }
}

namespace Vlc.DotNet.Core.Interops.Signatures
{
    public enum MediaStates
    {
        NothingSpecial,
        Opening,
        Buffering,
        Playing,
        Paused,
        Stopped,
        Ended,
        Error
    }
}
