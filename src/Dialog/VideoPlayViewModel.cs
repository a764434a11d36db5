/*
 * Backs a video playback dialog. Its commands drive the wrapped MediaControl and close the owning
 * window, and PlayButtonImage picks a pause or play icon from the media state. Owner and Media
 * must be set, through the two-argument constructor or the properties, before any command runs.
 */
using VODRecorder2.ViewModel;
using System.Windows;
using System.Windows.Controls;
using VODRecorder2.Controls;
using System.Windows.Input;

namespace VODRecorder2.ViewModel
{
    public class VideoPlayViewModel : ViewModelBase
    {
        public VideoPlayViewModel()
        {

        }

        public VideoPlayViewModel(Window owner, MediaControl media)
        {
            this.Owner = owner;
            this.Media = media;
        }

        public Window Owner { get; set; }

        public MediaControl Media { get; set; }
        public string PlayButtonImage
        {
            get
            {
                // The pause icon shows only while the media is playing and not finished. A null
                // Media, or paused, stopped or ended media, gives the play icon.
                if (Media != null && Media.MediaState == MediaState.Play && !Media.IsOver)
                {
                    return "/VODRecorder2;component/img/btn_pausesmall.png";
                }
                return "/VODRecorder2;component/img/btn_playsmall.png";
            }
        }

        public ICommand Close
        {
            get
            {
                return new DeletgateCommand(() =>
                {
                    this.Media.Close();
                    // Media is closed first. Setting DialogResult then closes the owner, which
                    // must have been opened with ShowDialog.
                    Owner.DialogResult = true;
                });
            }
        }

        public ICommand Play
        {
            get
            {
                return new DeletgateCommand(() =>
                {
                    if (Media.MediaState == MediaState.Play)
                    {
                        Media.Pause();
                    }
                    else
                    {
                        // Media that has run to its end is stopped before Play is called.
                        if (Media.IsOver)
                            Media.Stop();
                        Media.Play();
                    }
                    // PlayButtonImage is computed rather than stored, so the binding refreshes
                    // only when this notification is raised.
                    NotifyPropertyChanged("PlayButtonImage");
                });
            }
        }

        public ICommand To
        {
            get
            {
                // The argument is a position in ticks, passed straight to Media.To.
                return new DeletgateCommand<long>(ticks =>
                {
                    Media.To(ticks);
                });
            }
        }

    }
}
