/*
 * A video player control built in code. A black Grid holds a Viewbox that uniformly scales a
 * MediaElement, and a clipped Canvas above the MediaElement carries scrolling comments. Playback
 * runs through a Storyboard whose only child is a MediaTimeline targeting the MediaElement. Play,
 * Pause, Stop, To and Close drive that storyboard and record the result in MediaState. Each time
 * the timeline's current time changes, the position labels are refreshed and comment groups whose
 * start time has been reached are animated across the canvas. When media opens, the duration is
 * read and comments are loaded from a CSV file beside the source. InView lists the group start
 * ticks already launched, so each group starts only once until a seek or restart edits that list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace VODRecorder2.Controls
{
    public class MediaControl : ContentControl, IDisposable
    {
        #region DependencyProperty
        public static readonly DependencyProperty MediaStateDependency =
            DependencyProperty.Register("MediaState", typeof(MediaState), typeof(MediaControl));
        /// <summary>
        /// Changing the source always stops playback and sets the state to Stop, so a later Play
        /// takes its Begin branch. With AutoPlay set, the storyboard starts at once and To(0)
        /// empties InView, because every launched key is greater than or equal to 0.
        /// </summary>
        public static readonly DependencyProperty SourceDependency =
              DependencyProperty.Register("Source", typeof(Uri), typeof(MediaControl), new PropertyMetadata((sender, e) =>
          {
              MediaControl mc = (MediaControl)sender;
              mc.MediaTimeline.Source = e.NewValue as Uri;
              mc.CurrentStoryboard.Stop();
              mc.MediaState = MediaState.Stop;

              if (mc.AutoPlay)
              {
                  mc.CurrentStoryboard.Begin();
                  mc.MediaState = MediaState.Play;
                  mc.To(0);
              }
          }));
        /// <summary>
        /// MediaTicks holds the total duration in ticks and PlayTicks the current position. The
        /// string properties hold the same values as H:mm:ss text, and DisplayTime is
        /// "position/duration".
        /// </summary>
        public static readonly DependencyProperty MediaTicksDependency =
             DependencyProperty.Register("MediaTicks", typeof(long), typeof(MediaControl));
        public static readonly DependencyProperty MediaTimeDependency =
            DependencyProperty.Register("MediaTime", typeof(string), typeof(MediaControl));
        public static readonly DependencyProperty PlayTicksDependency =
             DependencyProperty.Register("PlayTicks", typeof(long), typeof(MediaControl));
        public static readonly DependencyProperty PlayTimeDependency =
             DependencyProperty.Register("PlayTime", typeof(string), typeof(MediaControl));
        public static readonly DependencyProperty DisplayTimeDependency =
             DependencyProperty.Register("DisplayTime", typeof(string),typeof(MediaControl));
        /// <summary>
        /// Hidden, unlike Collapsed, keeps the canvas in layout while the comments are not shown.
        /// </summary>
        public static readonly DependencyProperty ShowBarrageDependency =
            DependencyProperty.Register("ShowBarrage",typeof(bool),typeof(MediaControl),new PropertyMetadata((sender,e)=>
            {
                bool show=(bool)e.NewValue;
                MediaControl mc=(MediaControl)sender;
                mc.BarrageCanvas.Visibility=show? Visibility.Visible:Visibility.Hidden;

            }));

        #endregion
        #region CLR
        public MediaState MediaState
        {
            get { return (MediaState)GetValue(MediaStateDependency); }
            set { SetValue(MediaStateDependency, value); }
        }
        public Uri Source
        {
            get { return (Uri)GetValue(SourceDependency); }
            set { SetValue(SourceDependency, value); }
        }
        public long MediaTicks
        {
            get { return (long)GetValue(MediaTicksDependency); }
            set { SetValue(MediaTicksDependency, value); }
        }
        public string MediaTime
        {
            get { return (string)GetValue(MediaTimeDependency); }
            set { SetValue(MediaTimeDependency, value); }
        }
        public long PlayTicks
        {
            get { return (long)GetValue(PlayTicksDependency); }
            set
            {
                SetValue(PlayTicksDependency, value);
                // This check sits in the CLR setter, so it runs for assignments made through this
                // property, as in this class, and not for a direct SetValue. Pause does nothing
                // unless the state is Play.
                if (value >= MediaTicks) Pause();
            }
        }
        public string PlayTime
        {
            get { return (string)GetValue(PlayTimeDependency); }
            set { SetValue(PlayTimeDependency, value); }
        }
        public string DisplayTime
        {
            get { return (string)GetValue(DisplayTimeDependency); }
            set { SetValue(DisplayTimeDependency, value); }
        }
        public bool ShowBarrage
        {
            get { return (bool)GetValue(ShowBarrageDependency); }
            set { SetValue(ShowBarrageDependency, value); }
        }
        /// <summary>
        /// AutoPlay is read only in the Source change callback, so it must be set before Source to
        /// take effect.
        /// </summary>
        public bool AutoPlay { get; set; }

        public bool IsOver { get { return PlayTicks >= MediaTicks; } }
        #endregion
        #region Fields
        private Storyboard CurrentStoryboard;
        private MediaElement MediaPlayer;
        private MediaTimeline MediaTimeline;
        private Canvas BarrageCanvas;
        /// <summary>
        /// Keys are comment start times in ticks, and each value holds up to 20 labels for that
        /// time.
        /// </summary>
        private Dictionary<long, List<BorderTextBlock>> BarrageLabels;
        private List<long> InView;
        private List<Storyboard> BarrageStoryboards;
        #endregion
        #region Public Method
        /// <summary>
        /// Play, Pause, Stop, To and Close use CurrentStoryboard without a null check, so none of
        /// them may be called after this.
        /// </summary>
        public void Dispose()
        {
            if (CurrentStoryboard != null)
            {
                CurrentStoryboard.Stop();
                CurrentStoryboard = null;
            }
            if (BarrageStoryboards!=null)
            {
                foreach (Storyboard sb in BarrageStoryboards)                
                    sb.Stop();                
                BarrageStoryboards=null;
            }
        }

        #endregion
        #region Private Function

        /// <summary>
        /// For example, 1.5 seconds gives 15,000,000 ticks. Any fraction of a tick is cut off by
        /// the cast.
        /// </summary>
        private long SecToTicks(double sec)
        {
            return (long)(sec * TimeSpan.TicksPerSecond);
        }

        /// <summary>
        /// For example, 250 ms gives 2,500,000 ticks.
        /// </summary>
        private long MilSecToTicks(double milSec)
        {
            return (long)(milSec * TimeSpan.TicksPerMillisecond);
        }

        
        #endregion
        #region 生命周期
        public MediaControl()
        {
            this.Loaded += MediaControl_Loaded;

            // BackGround
            Grid MediaGround = new Grid();
            MediaGround.Margin = new Thickness(0);
            MediaGround.Background = Brushes.Black;
            this.Content = MediaGround;

            // Viewbox
            Viewbox MediaContainer = new Viewbox();
            MediaContainer.Margin = new Thickness(0);
            MediaContainer.Stretch = Stretch.Uniform;
            MediaGround.Children.Add(MediaContainer);

            // MediaContainer
            Grid MediaPlayerContainer = new Grid();
            MediaPlayerContainer.Margin = new Thickness(0);
            MediaPlayerContainer.Background = Brushes.Black;
            MediaContainer.Child = MediaPlayerContainer;

            // MediaPlayer
            MediaPlayer = new MediaElement();
            // The MediaElement is added before the canvas, so the comments draw above the video.
            MediaPlayerContainer.Children.Add(MediaPlayer);
            MediaPlayer.Margin = new Thickness(0);
            MediaPlayer.Stretch = Stretch.Uniform;
            MediaPlayer.MediaOpened += MediaPlayer_MediaOpened;
            MediaTime = "0:00:00";
            // MediaTicks is set before PlayTicks. At this point Pause returns at once because
            // MediaState still holds its default, which matters because CurrentStoryboard is only
            // created further down.
            MediaTicks = 100;
            PlayTime = "0:00:00";
            PlayTicks = 0;
            DisplayTime = $"{PlayTime}/{MediaTime}";

            // BarrageContainer
            BarrageCanvas = new Canvas();
            MediaPlayerContainer.Children.Add(BarrageCanvas);
            BarrageCanvas.Margin = new Thickness(0);
            // Clipping hides comments while they enter from the right or leave on the left.
            BarrageCanvas.ClipToBounds = true;
            // This must follow the canvas creation, because the change callback sets the canvas
            // visibility.
            ShowBarrage = true;

            // Storyboard
            CurrentStoryboard = new Storyboard();
            MediaTimeline = new MediaTimeline();
            // This event fires as the media clock advances and drives every position update and
            // comment launch.
            MediaTimeline.CurrentTimeInvalidated += Mt_CurrentTimeInvalidated;
            MediaTimeline.SetValue(Storyboard.TargetProperty, MediaPlayer);
            CurrentStoryboard.Children.Add(MediaTimeline);


        }

        private void MediaControl_Loaded(object sender, RoutedEventArgs e)
        {


        }
        private void Mt_CurrentTimeInvalidated(object sender, EventArgs e)
        {
            // 更新时间戳
            PlayTicks = MilSecToTicks(MediaPlayer.Position.TotalMilliseconds);
            // Hours are not padded but minutes and seconds are, for example "1:05:09".
            PlayTime = $"{MediaPlayer.Position.Hours}:"
                   + $"{MediaPlayer.Position.Minutes.ToString("d2")}:"
                   + $"{MediaPlayer.Position.Seconds.ToString("d2")}";
            DisplayTime = $"{PlayTime}/{MediaTime}";


            // This runs on every clock update, so comment groups start as soon as the position
            // passes their start time.
            LoadBarrageStoryboard();

        }

        private void MediaPlayer_MediaOpened(object sender, RoutedEventArgs e)
        {
            // Streams without a known duration keep the 100-tick placeholder and show no comments.
            if (MediaPlayer.NaturalDuration.HasTimeSpan)
            {
                TimeSpan span = MediaPlayer.NaturalDuration.TimeSpan;
                MediaTime = $"{span.Hours}:"
                  + $"{span.Minutes.ToString("d2")}:"
                  + $"{span.Seconds.ToString("d2")}";
                // A 90-second video gives 900,000,000 ticks, which sets the end point used by
                // IsOver and the PlayTicks setter.
                MediaTicks = MilSecToTicks(MediaPlayer.NaturalDuration.TimeSpan.TotalMilliseconds);
                LoadBarrageLabel();
            }
            else
            {
                MediaTime = "0:00:00";
                MediaTicks = 100;
                // InView and BarrageLabels are nulled together here and are created together in
                // LoadBarrageLabel, so To can use BarrageLabels whenever InView is not null.
                BarrageLabels = null;
                InView = null;
                BarrageCanvas.Children.Clear();
            }

            DisplayTime = $"{PlayTime}/{MediaTime}";

        }



        #endregion
        #region Public Function
        public void To(long ticks)
        {
            TimeSpan ts = TimeSpan.FromTicks(ticks);

            // Assigning PlayTicks here also pauses playback when the target is at or past
            // MediaTicks.
            this.PlayTicks = ticks;
            this.PlayTime = $"{ts.Hours}:"
                 + $"{ts.Minutes.ToString("d2")}:"
                 + $"{ts.Seconds.ToString("d2")}";
            // This rebuilds the launched set for the new position. With groups at 10 s, 20 s and
            // 30 s and InView {10 s, 20 s}, To(15 s) removes 20 s so that group runs again, while
            // To(35 s) adds 30 s so that group is skipped.
            if(InView!=null)
            {
                InView.RemoveAll(p => p >= ticks);
                InView.AddRange(from p in BarrageLabels where p.Key < ticks && !InView.Contains(p.Key) select p.Key);
            }


            if (MediaState == MediaState.Pause)
            {
                // While paused, a seek alone would leave a stale frame. Resuming for 200 ms and
                // then pausing again shows the frame at the new position, unless Play came first.
                CurrentStoryboard.Seek(ts);
                CurrentStoryboard.Resume();

                // The delay runs off the UI thread, and Dispatcher.Invoke brings the pause back to
                // the thread that owns the storyboard.
                Task.Run(async () =>
                {
                    await Task.Delay(200);
                    Dispatcher.Invoke(() => { if (MediaState == MediaState.Pause) CurrentStoryboard.Pause(); });
                });
            }
            else
            {

                CurrentStoryboard.Seek(ts);
            }
            DisplayTime = $"{PlayTime}/{MediaTime}";
        }

        /// <summary>
        /// Only the position fields and labels are reset. The storyboard is not sought.
        /// </summary>
        public void Reset()
        {
            this.PlayTime = "0:00:00";
            this.PlayTicks = 0;
            DisplayTime = $"0:00:00/{MediaTime}";
        }

        public void Play()
        {
            // While playing, Play does nothing.
            if (MediaState == MediaState.Play) return;
            //先判断是不是播放完，播放完会改置MediaState
            if (IsOver)
            {
                // After the end, the storyboard is stopped and begun again from zero. InView and
                // the canvas are cleared so the comments replay from the start.
                CurrentStoryboard.Stop();
                if (InView != null)
                {
                    InView.Clear();
                    BarrageCanvas.Children.Clear();
                }
                CurrentStoryboard.Begin();
            }
            else if (MediaState == MediaState.Stop)
            {
                // From Stop, InView is cleared here because Stop leaves it as it is.
                if (InView != null)
                {
                    InView.Clear();
                    BarrageCanvas.Children.Clear();
                }
                CurrentStoryboard.Begin();
            }
            else
                CurrentStoryboard.Resume();

            MediaState = MediaState.Play;
            // Comment storyboards paused by Pause continue together with the video.
            ResumeAnimation();
        }
        public void Pause()
        {
            if (MediaState != MediaState.Play) return;
            // Comments are paused together with the video, so they hold still on a paused frame.
            PauseAnimation();
            CurrentStoryboard.Pause();
            MediaState = MediaState.Pause;
        }
        public void Stop()
        {
            if (MediaState == MediaState.Stop) return;
            CurrentStoryboard.Stop();
            // Comments in flight stop and leave the picture with the video.
            BarrageStoryboards?.ForEach(p => p.Stop());
            BarrageStoryboards?.Clear();
            BarrageCanvas.Children.Clear();
            MediaState = MediaState.Stop;
            // This returns the position and labels to zero without touching InView.
            Reset();
        }
        public void Close()
        {

            CurrentStoryboard.Stop();

            // Unlike Stop, this leaves comments, InView and the time labels as they are.
            MediaState = MediaState.Close;

        }
        #endregion
        #region 弹幕效果
        private struct Barrage
        {
            public TimeSpan Start { get; set; }
            public string Text { get; set; }
        }


        private List<Barrage> GetBarrages()
        {

            // The comment file sits in the same folder with the same base name as the source, so
            // a.mp4 pairs with a.csv. Source must be a file URI because LocalPath is used.
            string BarrageFileName = Path.Combine(Path.GetDirectoryName(this.Source.LocalPath), Path.GetFileNameWithoutExtension(this.Source.LocalPath) + ".csv");


            // With no file this returns null, and LoadBarrageLabel then leaves its collections
            // empty.
            if (!File.Exists(BarrageFileName)) return null;
            List<Barrage> Barrages = new List<Barrage>();

            foreach (string line in File.ReadAllLines(BarrageFileName))
            {
                // Any line that fails to parse is skipped, such as a header whose first field is
                // not a time or a line with no comma.
                try
                {
                    // The first field, with quotes removed, must parse as a TimeSpan, for example
                    // "0:01:05" gives 65 s.
                    TimeSpan Start = TimeSpan.Parse(line.Split(',')[0].Replace("\"", "").Trim());

                    if (Start < TimeSpan.Zero) continue;
                    // Only the text up to the next comma is taken. Its first and last characters
                    // are dropped as enclosing quotes, so "\"hello\"" becomes hello, and text of 2
                    // characters or fewer is skipped.
                    string Text = line.Split(',')[1].Trim();
                    if (Text.Length <= 2) continue;
                    Text = Text.Substring(1, Text.Length - 2);

                    Barrage b = new Barrage()
                    {
                        Text = Text,
                        Start = Start

                    };
                    Barrages.Add(b);
                }
                catch (Exception) { }
            }

            return Barrages;
        }
        private void LoadBarrageLabel()
        {
            // These collections are recreated for each opened media, even when no comment file
            // exists.
            InView = new List<long>();
            BarrageLabels = new Dictionary<long, List<BorderTextBlock>>();
            BarrageStoryboards = new List<Storyboard>();
            List<Barrage> Barrages = GetBarrages();
            if (Barrages == null) return;
            Barrages.Sort((p, c) => p.Start.CompareTo(c.Start));

            Random ranNo = new Random();
            // Comments with the same start tick form one group and become one dictionary entry.
            // Sorting first keeps the groups in time order.
            foreach (var group in from p in Barrages group p by MilSecToTicks(p.Start.TotalMilliseconds) into g select g)
            {
                List<BorderTextBlock> textBlocks = new List<BorderTextBlock>();
                List<int> rows = new List<int>();
                for (int i = 0; i < 20; i++)                
                    rows.Add(i);
                
                foreach (Barrage b in group)
                {
                    // At most 20 comments per start time are kept and the rest are dropped,
                    // because only 20 rows exist.
                    if (textBlocks.Count >= 20) break;
                    // Each row is removed once it is picked, so comments in the same group never
                    // share a row.
                    int RowNo = rows[ranNo.Next(rows.Count)];
                    rows.Remove(RowNo);

                    int x = ranNo.Next(3);
                    Brush brush;
                    switch (x)
                    {
                        case 0: brush = Brushes.Red; break;
                        case 1: brush = Brushes.Blue; break;
                        case 2: brush = Brushes.Green; break;
                        default: brush = Brushes.Yellow; break;
                    }

                    BorderTextBlock label = new BorderTextBlock()
                    {
                        Foreground = Brushes.White,
                        FontSize = 20,
                        Text = b.Text,
                        VerticalAlignment = VerticalAlignment.Top,
                        HorizontalAlignment = HorizontalAlignment.Left,
                        DataContext = RowNo
                    };
                    textBlocks.Add(label);
                }
                BarrageLabels.Add(group.Key, textBlocks);
            }
        }
        private void LoadBarrageStoryboard()
        {
            long Ticks = MilSecToTicks(MediaPlayer.Position.TotalMilliseconds);
            // Nothing launches at position zero, so groups at 0 s start on the first update after
            // playback moves.
            if (Ticks == 0) return;
            if (BarrageLabels == null) return;
            var list = (from p in BarrageLabels where p.Key <= Ticks && !InView.Contains(p.Key) select p).ToList();
            if (list.Count == 0) return;
            // Keys are marked as launched before their storyboards start, so later clock ticks do
            // not start them again.
            InView.AddRange(from p in list select p.Key);


            foreach (var barrage in list)
            {
                Storyboard _storyboard = new Storyboard();
                // Storyboard_Completed removes finished storyboards by this name.
                _storyboard.Name = string.Format("Storyboard{0}", barrage.Key);
                BarrageStoryboards.Add(_storyboard);
                _storyboard.Completed += Storyboard_Completed;
                foreach (BorderTextBlock b in barrage.Value)
                {
                    // A label still on the canvas from an earlier launch is left alone.
                    if (BarrageCanvas.Children.Contains(b)) continue;

                    // Sizes scale from a 1280×720 base. For 1080p the ratio is 1.5, which gives
                    // font size 30, weight 1200 clamped to 999, row 3 at Top 90 and an offset of
                    // 90. For 480p the weight 533 is raised to 800.
                    double ratio = MediaPlayer.NaturalVideoHeight / 720d;
                    double ratioW = MediaPlayer.NaturalVideoWidth / 1280d;

                    int weight = (int)(800 * ratio);
                    if (weight > 999)
                        weight = 999;
                    else if (weight < 800)
                        weight = 800;

                    b.FontWeight = FontWeight.FromOpenTypeWeight(weight);
                    b.FontSize = 20 * ratio;
                    int rowNo = (int)b.DataContext;
                    double offset = rowNo * 20 * ratioW;
                    b.SetValue(Canvas.TopProperty, rowNo * b.FontSize);
                    BarrageCanvas.Children.Add(b);
                    // From starts past the right edge of the video's natural width, staggered by
                    // row. To ends past the left edge by the estimated text width, which is
                    // characters times font size. The duration defaults to 1 s and SpeedRatio 0.1
                    // stretches it to 10 s, so at 720p, row 0, ten characters move from 1280 to
                    // -200 in 10 s.
                    DoubleAnimation da = new DoubleAnimation
                    {
                        BeginTime = TimeSpan.FromTicks(0),
                        From = MediaPlayer.NaturalVideoWidth + offset,
                        To = -1 * (b.Text.Length * b.FontSize + offset),
                        SpeedRatio = 0.1,

                    };

                    Storyboard.SetTarget(da, b);
                    // The parentheses mark Canvas.Left as an attached property path.
                    Storyboard.SetTargetProperty(da, new PropertyPath("(Canvas.Left)"));
                    _storyboard.Children.Add(da);


                }

                _storyboard.Begin();
                // Groups launched while not playing, for example during the brief resume after a
                // seek while paused, are frozen at once.
                if (MediaState != MediaState.Play)
                    _storyboard.Pause();
            }



        }

        private void Storyboard_Completed(object sender, EventArgs e)
        {
            // The sender is the storyboard's root clock, and its Timeline gives back the
            // storyboard.
            Storyboard storyboard = (sender as ClockGroup).Timeline as Storyboard;


            BarrageStoryboards.RemoveAll(p => p.Name == storyboard.Name);


            foreach (Timeline timeline in storyboard.Children)
            {
                UIElement element = Storyboard.GetTarget(timeline) as UIElement;
                // Removing the labels allows them to be added again when a seek relaunches their
                // group.
                BarrageCanvas.Children.Remove(element);
            }
        }

        private void ToAnimation()
        {
            if (BarrageStoryboards == null || BarrageStoryboards.Count == 0) return;


        }

        private void PauseAnimation()
        {
            if (BarrageStoryboards == null || BarrageStoryboards.Count == 0) return;
            // Each running comment storyboard is paused where it is.
            BarrageStoryboards.ForEach(p => p.Pause());


        }

        private void ResumeAnimation()
        {
            if (BarrageStoryboards == null || BarrageStoryboards.Count == 0) return;
            BarrageStoryboards.ForEach(p => p.Resume());


        }

        #endregion
    }
}
