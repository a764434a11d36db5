/*
 * A borderless video playback window that hands its media player control to a VideoPlayViewModel
 * and binds to it. The window stays in the Normal state, can be dragged by its body, and seeks
 * when the timeline is clicked.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace VODRecorder2.Dialog
{
    /// <summary>
    /// VideoPlayForm.xaml 的交互逻辑
    /// </summary>
    public partial class VideoPlayForm : Window
    {
        public VideoPlayForm()
        {
            InitializeComponent();
            // The view model gets the window and the player control before it becomes the
            // DataContext, so bindings resolve against a ready instance.
            ViewModel = new ViewModel.VideoPlayViewModel(this, MediaPlayer);
            DataContext = ViewModel;

            StateChanged += VideoPlayForm_StateChanged;
        }

        private void VideoPlayForm_StateChanged(object sender, EventArgs e)
        {
            // Any attempt to maximize or minimize is undone at once, so the window stays in the
            // Normal state.
            if (WindowState != System.Windows.WindowState.Normal)
                WindowState = System.Windows.WindowState.Normal;
        }

        ViewModel.VideoPlayViewModel ViewModel;
        private void Window_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            try
            {
                DragMove();
            }
            catch (Exception)
            {
                //左键按下时可能已经松开,移动异常
            }
        }




        private void Grid_SizeChanged(object sender, SizeChangedEventArgs e)
        {
        }

        private void TimeLine_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Maps the click's horizontal fraction of the timeline onto the media length. For
            // example, 1,000,000 ticks with a 200-wide timeline and a click at X=50 gives 250,000.
            var value =  (long)(MediaPlayer.MediaTicks * e.GetPosition(TimeLine).X / TimeLine.ActualWidth);
            ViewModel.To.Execute(value);
        }

        private void TimeLine_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Once playback has ended, the play button image is re-read so it reflects the
            // finished state.
            if (MediaPlayer.IsOver)
                ViewModel.NotifyPropertyChanged("PlayButtonImage");
        }
    }
}
