/*
 * Code-behind for a window that plays one video file in a VLC control and loops it. The
 * constructor saves the designed size, subscribes to end-of-media and library-directory events,
 * and only then calls EndInit. VideoPath must be set before the window loads, since both the load
 * handler and the loop restart play that path.
 */
using System.Windows;
using System.Windows.Input;

namespace VODRecorder2
{
    #region VLCPreviewWindow.xaml
    /// <summary>
    /// Interaction logic for VLCPreviewWindow.xaml
    /// </summary>
    public partial class VLCPreviewWindow
    {

        public string VideoPath { get; set; }

        /// <summary>
        /// Captured after InitializeComponent, so they hold the designed size and serve as the
        /// smallest size allowed.
        /// </summary>
        double win_w { get; set; }
        double win_h { get; set; }

        public VLCPreviewWindow()
        {
            InitializeComponent();

            win_w = Width;
            win_h = Height;

            myPlayer.MediaPlayer.EndReached += MediaPlayer_EndReached;
            myPlayer.MediaPlayer.VlcLibDirectoryNeeded += MediaPlayer_VlcLibDirectoryNeeded;
            myPlayer.MediaPlayer.EndInit();
        }

        private void MediaPlayer_EndReached(object sender, Vlc.DotNet.Core.VlcMediaPlayerEndReachedEventArgs e)
        {
            // Restarts the same file each time the end is reached, which is what makes the preview
            // loop. Play is queued through the dispatcher, off the player's own event thread.
            Dispatcher.InvokeAsync(() => myPlayer.MediaPlayer.Play(new System.IO.FileInfo(VideoPath)));
        }

        private void MediaPlayer_VlcLibDirectoryNeeded(
            object sender,
            Vlc.DotNet.Forms.VlcLibDirectoryNeededEventArgs e)
        {
            // Native libraries are expected in a vlclib folder beside the entry executable;
            // DirectoryName is null only for a root path, which leaves VlcLibDirectory unset.
            string currentDirectory = new System.IO.FileInfo(System.Reflection.Assembly.GetEntryAssembly().Location).DirectoryName;
            if (currentDirectory == null)
            {
                return;
            }

            // Example: C:\App combined with vlclib\ gives C:\App\vlclib\.
            e.VlcLibDirectory =
                new System.IO.DirectoryInfo(System.IO.Path.Combine(
                    currentDirectory,
                    @"vlclib\"));
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // A null VideoPath makes the FileInfo constructor throw ArgumentNullException.
            myPlayer.MediaPlayer.Play(new System.IO.FileInfo(VideoPath));
        }

        private void button_cancel(object sender, RoutedEventArgs e)
        {
            // Stop is only queued, so Close runs before playback actually stops.
            if (myPlayer.MediaPlayer.IsPlaying)
            {
                // ベース スレッドの UI を更新できるように記述
                Dispatcher.InvokeAsync(() => myPlayer.MediaPlayer.Stop());
            }
            Close();
        }

        // ウィンドウ移動
        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            DragMove();
        }

        // ウインドウサイズを変えた時に
        private void Grid_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // 現在のウインドウサイズが最低サイズを下回っている場合
            if (e.NewSize.Height < win_h)
            {
                // 最低サイズを現在のウインドウサイズにする。
                MinHeight = win_h;
            }
            // Example: designed width 600, dragged to 550, sets MinWidth to 600 and pushes the
            // window back; sizes at or above the designed size change nothing.
            if (e.NewSize.Width < win_w)
            {
                MinWidth = win_w;
            }
        }
    }

    #endregion
}
