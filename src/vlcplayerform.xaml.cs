/*
 * Plays a recorded MP4 in a VLC control and lets the user mark a start and an end time. It cuts
 * that range into a new clip with FFmpeg, saves a thumbnail and a database record for the clip,
 * and can then upload it. VLCPlayerData holds the bound state: the source video and its resolved
 * MP4 path, the current clip, the start and end ticks with their formatted strings, and the cut
 * and upload flags and progress. Player events are marshalled to the UI thread to refresh the time
 * label, timeline and cut button. The Status property decides which buttons are enabled. Cutting
 * and uploading report their stages through Progress<T> handlers, which run on the UI thread and
 * set Status back to Idle at every end point.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using EmergenceGuardian.FFmpeg;
using EmergenceGuardian.FFmpeg.Options;
using Vlc.DotNet.Core;
using Vlc.DotNet.Core.Interops.Signatures;
using Vlc.DotNet.Forms;
using VODRecorder2.Core;
using VODRecorder2.db;
using VODRecorder2.Models;
using MessageBox = System.Windows.MessageBox;

namespace VODRecorder2
{
    /// <summary>
    /// VLCPlayerForm.xaml 的交互逻辑
    /// </summary>
    public partial class VLCPlayerForm : Window
    {
        /// <summary>
        /// Bindable state for the window. Every setter raises PropertyChanged, and StartTick and
        /// EndTick also raise it for the formatted strings that derive from them, so bound labels
        /// refresh together.
        /// </summary>
        public class VLCPlayerData : INotifyPropertyChanged
        {
            public event PropertyChangedEventHandler PropertyChanged;

            private RecordVideo _Video;
            public RecordVideo Video
            {
                get { return _Video; }
                // Resolves Mp4 from the record. If RecordPath is an existing file, it is used as
                // is; otherwise RecordPath is treated as a folder holding "Video.mp4". For
                // example, the folder D:\rec\123 gives D:\rec\123\Video.mp4. The value assigned
                // must not be null, because RecordPath is read from it.
                set
                {
                    _Video = value;
                    string mp4Path = Video.RecordPath;
                    if (!File.Exists(mp4Path))
                    {
                        mp4Path = Path.Combine(Video.RecordPath, "Video.mp4");
                        if (!File.Exists(mp4Path))
                        {
                            Mp4 = null;
                        }
                    }
                    // Mp4 ends up as the last candidate path tried, whether or not that file
                    // exists. CutButton_Click checks for the file again before cutting.
                    Mp4 = mp4Path;
                }
            }

            public ClipVideo ClipVideo { get; set; }

            public UserInfo User { get; set; }

            public string Mp4 { get; private set; }

            /// <summary>
            /// A value of -1 means no start has been picked, and StartTickString stays empty while
            /// the value is negative. Ticks count 100 ns units from the start of the video.
            /// </summary>
            private long startTick = -1;
            public long StartTick
            {
                get { return startTick; }
                set
                {
                    startTick = value;
                    NotifyPropertyChanged();
                    NotifyPropertyChanged("StartTickString");
                    NotifyPropertyChanged("DurationString");
                }
            }

            /// <summary>
            /// Zero means no end has been picked, so EndTickString is empty for any value of zero
            /// or below.
            /// </summary>
            private long endTick;
            public long EndTick
            {
                get { return endTick; }
                set
                {
                    endTick = value;
                    NotifyPropertyChanged();
                    NotifyPropertyChanged("EndTickString");
                    NotifyPropertyChanged("DurationString");
                }
            }

            /// <summary>
            /// Offset ticks are wrapped in a DateTime only for formatting, so the output is elapsed
            /// time. For example, 754 s is 7,540,000,000 ticks and formats as "0:12:34".
            /// </summary>
            public string StartTickString
            {
                get
                {
                    if (startTick < 0)
                    {
                        return String.Empty;
                    }
                    return new DateTime(StartTick).ToString("H:mm:ss");
                }
            }

            public string EndTickString
            {
                get
                {
                    if (endTick <= 0)
                    {
                        return String.Empty;
                    }
                    return new DateTime(EndTick).ToString("H:mm:ss");
                }
            }

            /// <summary>
            /// Produces text only for a valid, ordered selection. For example, a start of 60 s and
            /// an end of 150 s give 90 s, which formats as "0:01:30". Any unset or reversed pair
            /// gives "0:00:00", the same text that RefreshCutButton treats as no selection.
            /// </summary>
            public string DurationString
            {
                get
                {
                    if (StartTick >= 0 && EndTick > 0 && EndTick > StartTick)
                    {
                        return new DateTime(EndTick - StartTick).ToString("H:mm:ss");
                    }
                    return "0:00:00";
                }
            }

            private bool inCutting;
            public bool InCutting
            {
                get { return inCutting; }
                set
                {
                    inCutting = value;
                    NotifyPropertyChanged();
                }
            }

            private float cuttingProgress;
            /// <summary>
            /// On a 0 to 100 scale. CutButton_Click's progress handler creeps it upward, jumps it
            /// to fixed stage values, and sets it to 100 at every end point.
            /// </summary>
            public float CuttingProgress
            {
                get { return cuttingProgress; }
                set
                {
                    cuttingProgress = value;
                    NotifyPropertyChanged();
                }
            }

            private bool inUploading;
            public bool InUploading
            {
                get { return inUploading; }
                set
                {
                    inUploading = value;
                    NotifyPropertyChanged();
                }
            }

            private float uploadProgress;
            /// <summary>
            /// On a 0 to 100 scale. CommitButton_Click's handler moves it through bands: up to 70
            /// for the clip, 70 to 80 for the screenshot, 80 to 90 for the commit, then 100.
            /// </summary>
            public float UploadProgress
            {
                get { return uploadProgress; }
                set
                {
                    uploadProgress = value;
                    NotifyPropertyChanged();
                }
            }

            /// <summary>
            /// CallerMemberName fills in the name of the calling property, so plain calls inside
            /// setters announce themselves.
            /// </summary>
            private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        /// <summary>
        /// The code that opens the window must set Data.Video before the window loads, and
        /// Data.User before a commit. Window_Loaded, the player handlers and CommitButton_Click
        /// read them without null checks.
        /// </summary>
        private VLCPlayerData data = new VLCPlayerData();
        public VLCPlayerData Data
        {
            get
            {
                return data;
            }
            set
            {
                data = value;
            }
        }

        /// <summary>
        /// Converts float seconds to ticks and truncates any fraction of a tick. For example, 1.5 s
        /// gives 15,000,000.
        /// </summary>
        private long SecToTicks(float sec)
        {
            return (long) (sec * TimeSpan.TicksPerSecond);
        }

        /// <summary>
        /// VLC reports Time in milliseconds. For example, 2500 ms gives 25,000,000 ticks.
        /// </summary>
        private long MilSecToTicks(long milSec)
        {
            return milSec * TimeSpan.TicksPerMillisecond;
        }

        /// <summary>
        /// All handlers, including the library-directory lookup, are attached before EndInit so
        /// that they are in place when the VLC control initializes.
        /// </summary>
        public VLCPlayerForm()
        {
            InitializeComponent();
            data.InUploading = false;
            data.InCutting = false;
            myPlayer.MediaPlayer.Paused += MediaPlayer_Paused;
            myPlayer.MediaPlayer.Stopped += MediaPlayer_Stopped;
            myPlayer.MediaPlayer.Playing += MediaPlayer_Playing;
            myPlayer.MediaPlayer.EndReached += MediaPlayer_EndReached;
            myPlayer.MediaPlayer.MediaChanged += MediaPlayer_MediaChanged;
            myPlayer.MediaPlayer.PositionChanged += MediaPlayer_PositionChanged;
            myPlayer.MediaPlayer.VlcLibDirectoryNeeded += MediaPlayer_VlcLibDirectoryNeeded;
            myPlayer.MediaPlayer.EndInit();
        }

        /// <summary>
        /// VLC raises its events off the UI thread. Invoke runs the refresh on the dispatcher,
        /// because WPF controls can only be touched from there.
        /// </summary>
        private void MediaPlayer_Paused(object sender, VlcMediaPlayerPausedEventArgs e)
        {
            this.Dispatcher.Invoke(new Action(() =>
            {
                RefreshCutButton();
            }));
        }

        private void MediaPlayer_Stopped(object sender, VlcMediaPlayerStoppedEventArgs e)
        {
            this.Dispatcher.Invoke(new Action(() =>
            {
                RefreshCutButton();
            }));
        }

        private void MediaPlayer_Playing(object sender, VlcMediaPlayerPlayingEventArgs e)
        {
            this.Dispatcher.Invoke(new Action(() =>
            {
                RefreshCutButton();
            }));
        }

        /// <summary>
        /// Pins the timeline at full and shows the play icon again, since playback has stopped at
        /// the end.
        /// </summary>
        private void MediaPlayer_EndReached(object sender, VlcMediaPlayerEndReachedEventArgs e)
        {
            this.Dispatcher.Invoke(new Action(() =>
            {
                TimeLine.Value = 100;
                PlayButtonImage.Source = (ImageSource)Resources["PlayImageSource"];
                RefreshCutButton();
            }));
        }

        /// <summary>
        /// NewPosition is a 0 to 1 fraction of the media, so it is scaled by the stored duration.
        /// For example, a 600 s video at 0.25 gives 1,500,000,000 ticks and the label
        /// "0:02:30/0:10:00". The timeline percentage is clamped at 100. Data.Video.Duration must
        /// have a value, which Window_Loaded ensures.
        /// </summary>
        private void MediaPlayer_PositionChanged(object sender, VlcMediaPlayerPositionChangedEventArgs e)
        {
            float position = SecToTicks(Data.Video.Duration.Value) * e.NewPosition;

            this.Dispatcher.Invoke(new Action(() =>
            {
                TimeLabel.Content =
                    $"{new DateTime((long) position).ToString("H:mm:ss")}/{new DateTime(SecToTicks(Data.Video.Duration.Value)).ToString("H:mm:ss")}";
                TimeLine.Value = (int) (e.NewPosition * 100) > 100 ? 100 : (int) (e.NewPosition * 100);
            }));
        }

        /// <summary>
        /// Resets the label to zero against the stored total duration when new media is set.
        /// </summary>
        private void MediaPlayer_MediaChanged(object sender, VlcMediaPlayerMediaChangedEventArgs e)
        {
            TimeLabel.Content = $"0:00:00/{new DateTime(SecToTicks(Data.Video.Duration.Value)).ToString("H:mm:ss")}";
        }

        /// <summary>
        /// Points VLC at a "vlclib" folder beside the entry assembly. If no directory name can be
        /// found, the directory is left unset.
        /// </summary>
        private void MediaPlayer_VlcLibDirectoryNeeded(object sender, VlcLibDirectoryNeededEventArgs e)
        {
            var currentDirectory = new FileInfo(Assembly.GetEntryAssembly().Location).DirectoryName;
            if (currentDirectory == null)
                return;
            e.VlcLibDirectory = new DirectoryInfo(Path.Combine(currentDirectory, @"vlclib\"));
        }

        /// <summary>
        /// Toggles between pause and play and swaps the button icon. Media in the Ended state is
        /// stopped first, before Play is called again.
        /// </summary>
        private void Play_Click(object sender, RoutedEventArgs e)
        {
            if (myPlayer.MediaPlayer.State == MediaStates.Playing)
            {
                myPlayer.MediaPlayer.Pause();
                PlayButtonImage.Source = (ImageSource)Resources["PlayImageSource"];
            }
            else
            {
                if (myPlayer.MediaPlayer.State == MediaStates.Ended)
                {
                    myPlayer.MediaPlayer.Stop();
                }
                myPlayer.MediaPlayer.Play();
                PlayButtonImage.Source = (ImageSource)Resources["PauseImageSource"];
            }
        }

        /// <summary>
        /// The window is in exactly one of these states. Closing and cutting are refused unless it
        /// is Idle.
        /// </summary>
        enum FormStatus
        {
            Idle,
            Cutting,
            Uploading
        }

        FormStatus status = FormStatus.Idle;

        /// <summary>
        /// The setter has side effects. Each state enables or disables the editing buttons and sets
        /// the bound cut and upload flags.
        /// </summary>
        private FormStatus Status
        {
            get
            {
                return status;
            }
            set
            {
                status = value;
                switch (value)
                {
                    // Going back to Idle does not clear InCutting or InUploading. It re-enables
                    // picking and recomputes the cut, preview and commit buttons from the current
                    // selection and clip.
                    case FormStatus.Idle:
                        {
                            PlayButton.IsEnabled = true;
                            PickStart.IsEnabled = true;
                            PickEnd.IsEnabled = true;
                            RefreshCutButton();
                            RefreshPreAndCommit();
                            break;
                        }
                    // Cutting leaves the play button alone, so the video can still be watched
                    // during a cut. It resets the cut progress to 0.
                    case FormStatus.Cutting:
                        {
                            data.InUploading = false;
                            data.InCutting = true;
                            data.CuttingProgress = 0;
                            PickStart.IsEnabled = false;
                            PickEnd.IsEnabled = false;
                            RefreshCutButton();
                            RefreshPreAndCommit();
                            break;
                        }
                    // Uploading disables every editing button outright instead of recomputing
                    // them.
                    case FormStatus.Uploading:
                        {
                            data.InUploading = true;
                            data.UploadProgress = 0;
                            data.InCutting = false;
                            PickStart.IsEnabled = false;
                            PickEnd.IsEnabled = false;
                            CutButton.IsEnabled = false;
                            PreviewButton.IsEnabled = false;
                            CommitButton.IsEnabled = false;
                            break;
                        }
                }
            }
        }

        /// <summary>
        /// Fills in the duration when the record has none by probing the MP4, then writes it back
        /// to the RECORDVIDEO row with the same Id. This must happen before SetMedia, because the
        /// player event handlers call Duration.Value.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            if (!Data.Video.Duration.HasValue)
            {
                Data.Video.Duration = (float)(MediaInfo.GetFileInfo(Data.Mp4).FileDuration.TotalSeconds);

                List<RecordVideo> result = DBHelper.Instance().QueryDatas<RecordVideo>(DBHelper.TABLE_RECORDVIDEO,
                        $" where Id = {Data.Video.Id}");
                if (result.Count > 0)
                {
                    RecordVideo resultVideo = result.First();
                    resultVideo.Duration = Data.Video.Duration.Value;
                    DBHelper.Instance().UpdateDataById(resultVideo, DBHelper.TABLE_RECORDVIDEO);
                }
            }
            myPlayer.MediaPlayer.SetMedia(new FileInfo(Data.Mp4));
        }

        /// <summary>
        /// A non-positive player time is treated as 0, and the millisecond time is converted to
        /// ticks for StartTick.
        /// </summary>
        private void PickStart_Click(object sender, RoutedEventArgs e)
        {
            Data.StartTick = MilSecToTicks(myPlayer.MediaPlayer.Time > 0 ? myPlayer.MediaPlayer.Time : 0);
            RefreshCutButton();
        }

        /// <summary>
        /// Enables cutting only when the DurationTime label shows something other than "0:00:00".
        /// It is called from the player events as well as from the pick buttons.
        /// </summary>
        private void RefreshCutButton()
        {
            if (DurationTime.Content.ToString() != "0:00:00")
                CutButton.IsEnabled = true;
            else
                CutButton.IsEnabled = false;
        }

        /// <summary>
        /// Preview and commit need both a clip record and its file on disk, so a deleted clip file
        /// disables both buttons.
        /// </summary>
        private void RefreshPreAndCommit()
        {
            if (Data.ClipVideo != null && new FileInfo(Data.ClipVideo.RecordPath).Exists)
            {
                PreviewButton.IsEnabled = true;
                CommitButton.IsEnabled = true;
            }
            else
            {
                PreviewButton.IsEnabled = false;
                CommitButton.IsEnabled = false;
            }
        }

        private void PickEnd_Click(object sender, RoutedEventArgs e)
        {
            // Stores the end in ticks and writes the formatted end time straight into the EndTime
            // label.
            Data.EndTick = MilSecToTicks(myPlayer.MediaPlayer.Time > 0 ? myPlayer.MediaPlayer.Time : 0);
            EndTime.Content = new DateTime(Data.EndTick).ToString("H:mm:ss");
            RefreshCutButton();
        }

        /// <summary>
        /// Stages reported from the cut worker. InputNotFound, OutputNotFound, ScreenNotFound and
        /// Done each end the cut and return the window to Idle.
        /// </summary>
        enum CutProgressData
        {
            InputNotFound,
            CutVideo,
            OutputNotFound,
            ScreenShot,
            ScreenNotFound,
            SaveToDB,
            Done
        }

        private async void CutButton_Click(object sender, RoutedEventArgs e)
        {
            // The button can be enabled again while a cut or an upload runs; a click then does
            // nothing.
            if (Status != FormStatus.Idle)
            {
                return;
            }
            // 10 minutes is 6,000,000,000 ticks, and longer selections are rejected with a
            // message.
            if ((Data.EndTick - Data.StartTick) > (10 * 60 * TimeSpan.TicksPerSecond))
            {
                MessageBox.Show("只支持剪切10分钟以内的视频!");
                return;
            }
            if (AppHelper.Instance.CurrentUser != null)
            {
                // A fresh GUID per cut attempt links the start statistic to the completion
                // statistic reported later.
                Data.Video.GUID = Guid.NewGuid().ToString();
                StatisticsUtil.CutVideo(AppHelper.Instance.CurrentUser.uid, Data.Video.GUID);
            }
            Status = FormStatus.Cutting;
            CutResultLabel.Content = "";

            // Created on the UI thread, so Progress<T> posts each report back there. The handler
            // can therefore update controls and Status while the worker runs.
            IProgress<CutProgressData> progress = new Progress<CutProgressData>(info =>
            {
                switch (info)
                {
                    case CutProgressData.InputNotFound:
                        {
                            CutButtonImg.Source = (ImageSource) Resources["CutImageSource"];

                            Status = FormStatus.Idle;
                            Data.CuttingProgress = 100;
                            CutResultLabel.Content = "失败";
                            CutResultLabel.Foreground = Brushes.Red;
                            break;
                        }
                    // Each FFmpeg output line raises the bar by one, capped at 85. The later
                    // stages jump it to 90, then 98, then 100. For example, 30 output lines show
                    // 30.
                    case CutProgressData.CutVideo:
                        {
                            CutButtonImg.Source = (ImageSource) Resources["CuttingImageSource"];
                            if (Data.CuttingProgress < 85)
                            {
                                Data.CuttingProgress += 1;
                            }
                            break;
                        }
                    case CutProgressData.OutputNotFound:
                        {
                            CutButtonImg.Source = (ImageSource) Resources["CutImageSource"];
                            Data.CuttingProgress = 100;
                            Status = FormStatus.Idle;
                            CutResultLabel.Content = "失败";
                            CutResultLabel.Foreground = Brushes.Red;
                            break;
                        }
                    case CutProgressData.ScreenShot:
                        {
                            CutButtonImg.Source = (ImageSource) Resources["CuttingImageSource"];
                            Data.CuttingProgress = 90;
                            break;
                        }
                    case CutProgressData.ScreenNotFound:
                        {
                            CutButtonImg.Source = (ImageSource) Resources["CutImageSource"];
                            Data.CuttingProgress = 100;
                            Status = FormStatus.Idle;
                            CutResultLabel.Content = "失败";
                            CutResultLabel.Foreground = Brushes.Red;
                            break;
                        }
                    case CutProgressData.SaveToDB:
                        {
                            CutButtonImg.Source = (ImageSource) Resources["CuttingImageSource"];
                            Data.CuttingProgress = 98;
                            break;
                        }
                    case CutProgressData.Done:
                        {
                            CutButtonImg.Source = (ImageSource) Resources["CutImageSource"];
                            Data.CuttingProgress = 100;
                            Status = FormStatus.Idle;
                            CutResultLabel.Content = "已完成";
                            CutResultLabel.Foreground = Brushes.Green;
                            break;
                        }
                }
            });

            // The title is read here on the UI thread, because the TextBox cannot be read from
            // inside Task.Run.
            string title = TitleBox.Text;

            CutButtonImg.Source = (ImageSource) Resources["CuttingImageSource"];
            await Task.Run(() =>
            {
                if (!new FileInfo(Data.Mp4).Exists)
                {
                    progress.Report(CutProgressData.InputNotFound);
                    return;
                }
                try
                {
                    DirectoryInfo parentDir = new FileInfo(Data.Mp4).Directory;

                    // Clips go into a folder named "剪辑" beside the recording's own folder. For
                    // example, D:\rec\123\Video.mp4 gives D:\rec\剪辑.
                    string clipDir = Path.Combine(parentDir.Parent.FullName, "剪辑");
                    if (!Directory.Exists(clipDir))
                    {
                        Directory.CreateDirectory(clipDir);
                    }

                    // A local timestamp to the second serves as the base name for both the clip
                    // and its JPEG thumbnail.
                    string newFileNameBase = DateTime.Now.ToString("yyyyMMddHHmmss");
                    string newFileName = Path.Combine(clipDir, $"{newFileNameBase}.mp4");

                    var fileInfo = MediaInfo.GetFileInfo(Data.Mp4);
                    // The default re-encodes to H.264 and AAC. When the first two streams are one
                    // h264 and one aac, in either order, the streams are copied instead. Indexing
                    // two streams throws for single-stream files, and the catch below reports
                    // OutputNotFound.
                    string codecParam = "-vcodec libx264 -acodec aac";
                    if (fileInfo.FileStreams[1].Format == "aac" && fileInfo.FileStreams[0].Format == "h264" ||
                        fileInfo.FileStreams[0].Format == "aac" && fileInfo.FileStreams[1].Format == "h264")
                    {
                        codecParam = "-vcodec copy -acodec copy";
                        string precutVideo = Path.Combine(parentDir.ToString(), "precut.mp4");
                        // The -ss and -to times use H:mm:ss, so fractions of a second are dropped.
                        // For example, a start at 12.7 s is passed as "0:00:12".
                        string preCutArg =
                            $"-i \"{Data.Mp4}\" {codecParam} -ss {new DateTime(Data.StartTick).ToString("H:mm:ss")} -to {new DateTime(Data.EndTick).ToString("H:mm:ss")} \"{precutVideo}\" -y";

                        // The copy path takes two passes. First the range is copied into
                        // precut.mp4 in the source folder, then the trim is adjusted around the
                        // first keyframe found in that file.
                        progress.Report(CutProgressData.CutVideo);
                        FFmpegProcess ffmpeg = new FFmpegProcess();
                        ffmpeg.DataReceived += (source, dre) => progress.Report(CutProgressData.CutVideo);
                        ffmpeg.RunFFmpeg(preCutArg);

                        if (!new FileInfo(precutVideo).Exists)
                        {
                            progress.Report(CutProgressData.OutputNotFound);
                            return;
                        }

                        // The frame listing comes back as text and is split into lines.
                        // SeekFirstKey reads the time of the first keyframe from it and throws if
                        // there is none, which the catch turns into OutputNotFound.
                        var frames = MediaInfo.GetFrames(precutVideo, (s, ev) =>
                        {
                            progress.Report(CutProgressData.CutVideo);
                        }).Split(new string[] { "\n" }, StringSplitOptions.RemoveEmptyEntries);
                        var seekTimeSpan = SeekFirstKey(frames);
                        // If the first keyframe is at least 0.2 s in, a second copy pass starts
                        // 0.2 s before it. For example, a keyframe at 1.5 s gives -ss 1.3.
                        // Otherwise the precut file becomes the clip by renaming it.
                        if ((seekTimeSpan - 0.2) >= 0)
                        {
                            double seekFirstKeyTime = seekTimeSpan - 0.2;

                            FFmpegProcess trimFFmpeg = new FFmpegProcess();
                            trimFFmpeg.DataReceived += (source, dre) => progress.Report(CutProgressData.CutVideo);
                            trimFFmpeg.RunFFmpeg($"-i \"{precutVideo}\" {codecParam} -ss {seekFirstKeyTime} \"{newFileName}\" -y");

                            if (!new FileInfo(newFileName).Exists)
                            {
                                progress.Report(CutProgressData.OutputNotFound);
                                return;
                            }
                            File.Delete(precutVideo);
                        }
                        else
                        {
                            File.Move(precutVideo, newFileName);
                        }
                    }
                    else
                    {
                        // For the re-encode path, a single FFmpeg pass cuts straight into the
                        // final clip file.
                        progress.Report(CutProgressData.CutVideo);
                        FFmpegProcess cutFFmpeg = new FFmpegProcess();
                        cutFFmpeg.DataReceived += (source, dre) => progress.Report(CutProgressData.CutVideo);
                        string ffmpegArg =
                            $"-i \"{Data.Mp4}\" {codecParam} -ss {new DateTime(Data.StartTick).ToString("H:mm:ss")} -to {new DateTime(Data.EndTick).ToString("H:mm:ss")} \"{newFileName}\" -y";
                        cutFFmpeg.RunFFmpeg(ffmpegArg);

                        if (!new FileInfo(newFileName).Exists)
                        {
                            progress.Report(CutProgressData.OutputNotFound);
                            return;
                        }
                    }



                    string screenshotPath = Path.Combine(clipDir, $"{newFileNameBase}.jpg");


                    // Grabs the first frame of the finished clip as a single JPEG that shares the
                    // clip's base name.
                    string shotScreenArg = $"-i \"{newFileName}\" -vframes 1 -f image2 \"{screenshotPath}\"";

                    progress.Report(CutProgressData.ScreenShot);
                    FFmpegProcess screenFFmpeg = new FFmpegProcess();
                    screenFFmpeg.RunFFmpeg(shotScreenArg);

                    if (!new FileInfo(screenshotPath).Exists)
                    {
                        progress.Report(CutProgressData.ScreenNotFound);
                        return;
                    }

                    // Probes the new clip for its real duration. The MD5 is stored so that
                    // PreviewButton_Click can later detect whether the file has changed.
                    fileInfo = MediaInfo.GetFileInfo(newFileName);
                    progress.Report(CutProgressData.SaveToDB);
                    string md5 = Utils.MakeMD5(newFileName);
                    // A blank or whitespace title is stored as null.
                    ClipVideo clipVideo = new ClipVideo(Data.Video)
                    {
                        Duration = (float)fileInfo.FileDuration.TotalSeconds,
                        RecordPath = newFileName,
                        ClipDate = DateTime.Now,
                        TotalSize = (ulong) new FileInfo(newFileName).Length,
                        UploadStatus = UploadStatus.NotUploaded,
                        Md5 = md5,
                        Title = String.IsNullOrWhiteSpace(title) ? null : title
                    };

                    if (AppHelper.Instance.CurrentUser != null)
                    {
                        StatisticsUtil.CutVideoComplete(AppHelper.Instance.CurrentUser.uid, Data.Video.GUID, md5,
                            clipVideo.Duration, clipVideo.TotalSize);
                    }

                    // The record is passed by ref to SaveData. The Done branch of
                    // CommitButton_Click later looks the row up by Data.ClipVideo.Id.
                    DBHelper.Instance().SaveData(ref clipVideo, DBHelper.TABLE_CLIPVIDEO);
                    // Set before Done is reported, so the Idle transition in the Done handler sees
                    // the new clip when it enables preview and commit.
                    Data.ClipVideo = clipVideo;
                    progress.Report(CutProgressData.Done);
                }
                catch (Exception)
                {
                    // Any exception in the pipeline, including one from SeekFirstKey or from
                    // stream indexing, shows as failure and returns the window to Idle.
                    progress.Report(CutProgressData.OutputNotFound);
                }
            });
        }

        /// <summary>
        /// Each line is split on commas. A second field of "1" marks a keyframe, and the third
        /// field is parsed as its time in seconds. For example, lines "a,0,0.0" and "b,1,1.5"
        /// return 1.5.
        /// </summary>
        private float SeekFirstKey(string[] frames)
        {
            foreach (var frame in frames)
            {
                var info = frame.Split(',');
                if (info[1] == "1")
                {
                    return Single.Parse(info[2]);
                }
            }
            throw new Exception("too short");
        }

        /// <summary>
        /// Opens the clip with its default handler only if the MD5 still matches the stored one;
        /// otherwise it shows an alert that the file content is wrong. The button is enabled only
        /// when a clip exists.
        /// </summary>
        private void PreviewButton_Click(object sender, RoutedEventArgs e)
        {
            if (new FileInfo(Data.ClipVideo.RecordPath).Exists)
            {
                if (Data.ClipVideo.Md5 == Utils.MakeMD5(Data.ClipVideo.RecordPath))
                {
                    Process.Start(Data.ClipVideo.RecordPath);
                }
                else
                {
                    AlertDialog.Show(2, "视频文件内容错误.");
                }
            }
        }

        /// <summary>
        /// Status switches to Uploading before validation, so the buttons are locked at once. A
        /// blank title puts it back to Idle and focuses the title box.
        /// </summary>
        private async void CommitButton_Click(object sender, RoutedEventArgs e)
        {
            Status = FormStatus.Uploading;
            UploadResultLabel.Content = string.Empty;
            if (TitleBox.Text.Trim().Length <= 0)
            {
                MessageBox.Show("请填写视频标题");
                TitleBox.Focus();
                Status = FormStatus.Idle;
                return;
            }
            // The lambda parameter named data shadows the window's data field. Inside the handler,
            // data is the progress report, and Data is the window state.
            var progress = new Progress<Utils.CommitClipProgressInfo>((Utils.CommitClipProgressInfo data) =>
            {
                switch (data.Status)
                {
                    // All five failure reports reset the icon, fill the bar, return to Idle and
                    // show "失败" in red.
                    case Utils.CommitClipProgressData.FileNotFound:
                        {
                            CommitButtonImg.Source = (ImageSource)Resources["UploadImageSource"];
                            Data.UploadProgress = 100;
                            Status = FormStatus.Idle;
                            UploadResultLabel.Content = "失败";
                            UploadResultLabel.Foreground = Brushes.Red;
                            break;
                        }
                    case Utils.CommitClipProgressData.ClipUploadFailed:
                        {
                            CommitButtonImg.Source = (ImageSource)Resources["UploadImageSource"];
                            Data.UploadProgress = 100;
                            Status = FormStatus.Idle;
                            UploadResultLabel.Content = "失败";
                            UploadResultLabel.Foreground = Brushes.Red;
                            break;
                        }
                    case Utils.CommitClipProgressData.ScreenshotNotFound:
                        {
                            CommitButtonImg.Source = (ImageSource)Resources["UploadImageSource"];
                            Data.UploadProgress = 100;
                            Status = FormStatus.Idle;
                            UploadResultLabel.Content = "失败";
                            UploadResultLabel.Foreground = Brushes.Red;
                            break;
                        }
                    case Utils.CommitClipProgressData.ScreenshotUploadFailed:
                        {
                            CommitButtonImg.Source = (ImageSource)Resources["UploadImageSource"];
                            Data.UploadProgress = 100;
                            Status = FormStatus.Idle;
                            UploadResultLabel.Content = "失败";
                            UploadResultLabel.Foreground = Brushes.Red;
                            break;
                        }
                    case Utils.CommitClipProgressData.CommitFailed:
                        {
                            CommitButtonImg.Source = (ImageSource)Resources["UploadImageSource"];
                            Data.UploadProgress = 100;
                            Status = FormStatus.Idle;
                            UploadResultLabel.Content = "失败";
                            UploadResultLabel.Foreground = Brushes.Red;
                            break;
                        }
                    // Each clip-upload report adds one point, up to 70.
                    case Utils.CommitClipProgressData.ClipUploading:
                        {
                            if (Data.UploadProgress < 70)
                                Data.UploadProgress++;
                            break;
                        }
                    // The first screenshot report lifts the bar to at least 70, and each report
                    // then adds one point, up to 80. For example, a bar at 65 goes to 70 and then
                    // 71.
                    case Utils.CommitClipProgressData.ScreenshotUploding:
                        {
                            if (Data.UploadProgress < 70)
                                Data.UploadProgress = 70;
                            if (Data.UploadProgress < 80)
                                Data.UploadProgress++;
                            break;
                        }
                    // Same banding as the screenshot stage, lifting the bar to 80 and then
                    // creeping toward 90.
                    case Utils.CommitClipProgressData.Committing:
                        {
                            if (Data.UploadProgress < 80)
                                Data.UploadProgress = 80;
                            if (Data.UploadProgress < 90)
                                Data.UploadProgress++;
                            break;
                        }
                    // Reloads the clip row and stores the returned Code as VideoId, along with the
                    // upload status, title and date. It then swaps the player for the completion
                    // panel.
                    case Utils.CommitClipProgressData.Done:
                        {
                            var result = DBHelper.Instance().QueryDatas<ClipVideo>(DBHelper.TABLE_CLIPVIDEO,
                                $" where Id = {Data.ClipVideo.Id}");
                            if (result.Count > 0)
                            {
                                ClipVideo resultVideo = result.First();
                                resultVideo.VideoId = data.Code;
                                resultVideo.UploadStatus = UploadStatus.Uploaded;
                                resultVideo.Title = data.title;
                                resultVideo.UploadDate = DateTime.Now;
                                if (AppHelper.Instance.CurrentUser?.uid != null)
                                {
                                    StatisticsUtil.UploadVideo(AppHelper.Instance.CurrentUser.uid, resultVideo.Md5);
                                }
                                DBHelper.Instance().UpdateDataById(resultVideo, DBHelper.TABLE_CLIPVIDEO);
                            }

                            UploadResultLabel.Content = "已完成";
                            UploadResultLabel.Foreground = System.Windows.Media.Brushes.Green;
                            myPlayer.Visibility = Visibility.Hidden;
                            UploadCompletePanel.Visibility = Visibility.Visible;

                            CommitButtonImg.Source = (ImageSource)Resources["UploadImageSource"];
                            Data.UploadProgress = 100;
                            Status = FormStatus.Idle;
                            break;
                        }
                    // Treated as a failure, and a message explains that the same video cannot be
                    // uploaded twice.
                    case Utils.CommitClipProgressData.AlreadyUploaded:
                        {
                            CommitButtonImg.Source = (ImageSource)Resources["UploadImageSource"];
                            Data.UploadProgress = 100;
                            Status = FormStatus.Idle;
                            UploadResultLabel.Content = "失败";
                            UploadResultLabel.Foreground = Brushes.Red;
                            MessageBox.Show("此视频已经上传过,同样的视频不能多次上传.");
                            break;
                        }
                }
            });
            CommitButtonImg.Source = (ImageSource)Resources["UploadingImageSource"];
            // Data.User and Data.ClipVideo must be set here. The trimmed title is sent, and the
            // result arrives only through the progress handler.
            await Utils.CommitClip(Data.User.uid, Data.ClipVideo, TitleBox.Text.Trim(), progress);
        }

        /// <summary>
        /// Closing is refused while a cut or upload is running. Otherwise playback is stopped
        /// through InvokeAsync, which runs after this handler has returned.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            switch (Status)
            {
                case FormStatus.Cutting:
                    {
                        e.Cancel = true;
                        return;
                    }
                case FormStatus.Uploading:
                    {
                        e.Cancel = true;
                        return;
                    }
            }
            if (myPlayer.MediaPlayer.IsPlaying)
            {
                Dispatcher.InvokeAsync(() =>
                {
                    myPlayer.MediaPlayer.Stop();
                });
            }
        }

        private void CloseBtn_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Dragging with the left button anywhere the event reaches moves the window.
        /// </summary>
        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            this.DragMove();
        }

        /// <summary>
        /// Seeking is skipped when no media is active. Otherwise the click's x offset over the
        /// timeline width becomes the new position; for example, 150 px of 600 px is 0.25.
        /// </summary>
        private void TimeLine_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (myPlayer.MediaPlayer.State == MediaStates.Ended || myPlayer.MediaPlayer.State == MediaStates.Stopped || myPlayer.MediaPlayer.State == MediaStates.NothingSpecial)
                return;
            bool needPlay = myPlayer.MediaPlayer.IsPlaying;
            myPlayer.MediaPlayer.Pause();
            myPlayer.MediaPlayer.Position = (float)e.GetPosition(TimeLine).X / (float)TimeLine.ActualWidth;
            // The label is computed from the media's own duration, while the total shown after the
            // slash comes from the stored record.
            float CurrentTime = myPlayer.MediaPlayer.GetCurrentMedia().Duration.Ticks * myPlayer.MediaPlayer.Position;
            TimeLabel.Content = $"{new DateTime((long) CurrentTime).ToString("H:mm:ss")}/{new DateTime(SecToTicks(Data.Video.Duration.Value)).ToString("H:mm:ss")}";
            TimeLine.Value = e.GetPosition(TimeLine).X / (float)TimeLine.Width * 100 > 100 ? 100 : e.GetPosition(TimeLine).X / (float)TimeLine.ActualWidth * 100;
            if (needPlay)
                myPlayer.MediaPlayer.Play();
            else
                myPlayer.MediaPlayer.Pause();
        }

        /// <summary>
        /// Returns from the completion panel to the player, and stops media that had reached its
        /// end.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            UploadCompletePanel.Visibility = Visibility.Hidden;
            myPlayer.Visibility = Visibility.Visible;
            if (myPlayer.MediaPlayer.State == MediaStates.Ended)
            {
                myPlayer.MediaPlayer.Stop();
            }
        }
    }
}
