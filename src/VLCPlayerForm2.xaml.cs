/*
 * Drives a WPF window that plays a recorded video, lets the user mark a start and end position,
 * cuts that range into a new MP4 with FFmpeg, and uploads the resulting clip. The nested
 * VLCPlayerData object holds the selection ticks, the resolved source path, the clip record and
 * the cutting and upload progress, and raises change notifications for bound controls. Cutting
 * runs on a worker task and reports stage values through an IProgress whose callbacks run on the
 * UI thread, where they move the progress value, swap button images and finally return Status to
 * Idle. The Status setter switches button enablement for each state, and Window_Closing refuses to
 * close while Status is Cutting or Uploading. Data needs its Video set before the window loads,
 * because Window_Loaded reads Data.Video and Data.Mp4.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using EmergenceGuardian.FFmpeg;
using VODRecorder2.db;
using VODRecorder2.Models;
using System.Net.Http;
using System.Net.Http.Headers;
using VODRecorder2.Core;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.IO;
using System.Web;

namespace VODRecorder2
{
    public partial class VLCPlayerForm2 : Window
    {
        /// <summary>
        /// The setter only swaps the reference and raises no notification; Window_Loaded and every
        /// handler read through this property, so it must hold a Video before the window loads.
        /// </summary>
        public VLCPlayerData Data
        {
            get { return data; }
            set
            {
                data = value;
            }
        }

        /// <summary>
        /// Converts seconds to 100-nanosecond ticks, truncating toward zero; for example 1.5
        /// seconds gives 15,000,000 ticks.
        /// </summary>
        private long SecToTicks(double sec)
        {
            return (long)(sec * TimeSpan.TicksPerSecond);
        }

        /// <summary>
        /// Multiplies by 10,000 ticks per millisecond, so 250 ms gives 2,500,000 ticks; a very
        /// large input overflows the long.
        /// </summary>
        private long MilSecToTicks(long milSec)
        {
            return milSec * TimeSpan.TicksPerMillisecond;
        }

        /// <summary>
        /// Backing field for Status; Window_Closing reads it through Status to decide whether
        /// closing is allowed.
        /// </summary>
        private FormStatus status;
        /// <summary>
        /// Created here so the constructor can reset its flags; the Data setter replaces it.
        /// </summary>
        private VLCPlayerData data = new VLCPlayerData();
        /// <summary>
        /// Re-entry guard for CutButton_Click: set when a cut starts and cleared by each terminal
        /// progress case, so clicks while a cut is running are ignored.
        /// </summary>
        private bool InCut = false;

        /// <summary>
        /// Clears both activity flags so the form starts from the idle state.
        /// </summary>
        public VLCPlayerForm2()
        {
            InitializeComponent();
            data.InUploading = false;
            data.InCutting = false;
        }

        /// <summary>
        /// Setting this updates button enablement for the new state; the Cutting and Uploading
        /// branches also set the activity flags and zero the matching progress value on Data.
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
                    // Idle re-enables playback and picking, then derives Cut from the duration
                    // label and Preview/Commit from whether the clip file exists.
                    case FormStatus.Idle:
                        {
                            PlayButton.IsEnabled = true;
                            PickStart.IsEnabled = true;
                            PickEnd.IsEnabled = true;
                            RefreshCutButton();
                            RefreshPreAndCommit();
                            break;
                        }
                    // Cutting leaves playback enabled but locks the range pickers so the selection
                    // cannot change while FFmpeg runs.
                    case FormStatus.Cutting:
                        {
                            data.InUploading = false;
                            data.InCutting = true;
                            data.CuttingProgress = 0;
                            PickStart.IsEnabled = false;
                            PickEnd.IsEnabled = false;
                            RefreshCutButton();
                            RefreshPreAndCommit();
                        }
                        break;
                    // Uploading disables every editing button directly instead of through the
                    // refresh helpers, so nothing can be cut or committed again until Idle is set.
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
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Toggles between play and pause from the player's current state and swaps the button icon
        /// to match; when the media is over it is stopped first before playing again.
        /// </summary>
        private void Play_Click(object sender, RoutedEventArgs e)
        {
            if (mediaPlayer.MediaState == MediaState.Play)
            {
                mediaPlayer.Pause();
                PlayButtonImage.Source = (ImageSource)this.Resources["PlayImageSource"];
            }
            else
            {
                if (mediaPlayer.IsOver)
                    mediaPlayer.Stop();
                mediaPlayer.Play();
                PlayButtonImage.Source = (ImageSource)this.Resources["PauseImageSource"];
            }
        }

        /// <summary>
        /// Fills in a missing duration by probing the file with FFmpeg's media info, writes it to
        /// the matching database row, then points the player at the resolved MP4.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            if (!Data.Video.Duration.HasValue)
            {
                var time = EmergenceGuardian.FFmpeg.MediaInfo.GetFileInfo(Data.Mp4).FileDuration;
                Data.Video.Duration = (float)time.TotalSeconds;

                // The row is looked up by Id; if none matches, only the in-memory Video keeps the
                // probed duration.
                var vs = DBHelper.Instance().QueryDatas<RecordVideo>(DBHelper.TABLE_RECORDVIDEO, $" where Id = {Data.Video.Id}");
                if (vs.Count > 0)
                {
                    var v = vs.First();
                    v.Duration = Data.Video.Duration;
                    DBHelper.Instance().UpdateDataById<RecordVideo>(v, DBHelper.TABLE_RECORDVIDEO);
                }
            }

            // The Uri is built as absolute, so a null or relative Mp4 throws here.
            mediaPlayer.Source = new Uri(Data.Mp4,UriKind.Absolute);
        }

        private void PickStart_Click(object sender, RoutedEventArgs e)
        {
            // Takes the player's current position as the start, clamping zero or below to 0; 0
            // still counts as a chosen start, since StartTickString treats only negative values as
            // unset.
            Data.StartTick = mediaPlayer.PlayTicks > 0 ? mediaPlayer.PlayTicks : 0;
            RefreshCutButton();
        }

        /// <summary>
        /// Enables Cut only when the duration label shows something other than "0:00:00", the same
        /// text DurationString returns when the range is incomplete or reversed.
        /// </summary>
        private void RefreshCutButton()
        {
            var duration = DurationTime.Content.ToString();
            if (duration != "0:00:00")
                CutButton.IsEnabled = true;
            else CutButton.IsEnabled = false;
        }

        /// <summary>
        /// Preview and Commit need a clip record whose file is still on disk; short-circuit
        /// &amp;&amp; keeps the FileInfo check from running when ClipVideo is null.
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

        /// <summary>
        /// Same as PickStart but for the end, and it also writes the end label directly; e.g.
        /// 754,000,000 ticks (75.4 s) is shown as 0:01:15.
        /// </summary>
        private void PickEnd_Click(object sender, RoutedEventArgs e)
        {
            Data.EndTick = mediaPlayer.PlayTicks > 0 ? mediaPlayer.PlayTicks : 0;
            EndTime.Content = new DateTime(Data.EndTick).ToString("H:mm:ss");
            RefreshCutButton();
        }

        /// <summary>
        /// 剪切视频
        /// </summary>
        private async void CutButton_Click(object sender, RoutedEventArgs e)
        {
            if (InCut)
            {
                return;
            }
            InCut = true;
            // 6,000,000,000 ticks is 600 seconds, the ten-minute limit in the message; the guard
            // is released before returning so the user can pick a shorter range.
            if (data.EndTick - data.StartTick > 6000000000)
            {
                MessageBox.Show("只支持剪切10分钟以内的视频!");
                InCut = false;
                return;
            }
            // A fresh GUID ties the start and completion statistics events together; it is
            // assigned only when CurrentUser is present.
            if (AppHelper.Instance.CurrentUser != null)
            {
                Data.Video.GUID = Guid.NewGuid().ToString();
                StatisticsUtil.CutVideo(AppHelper.Instance.CurrentUser.uid, Data.Video.GUID);
            }
            // Switching to Cutting here locks the pickers and zeroes CuttingProgress before any
            // progress report can arrive.
            Status = FormStatus.Cutting;
            CutResultLabel.Content = "";
            // The Progress instance is created on the UI thread, so each Report from the worker is
            // posted back to that thread and the handler can touch controls; terminal cases set
            // the bar to 100, return to Idle, show the result and release InCut.
            IProgress<CutProgressData> progress = new Progress<CutProgressData>(
                info =>
                {
                    switch (info)
                    {
                        case CutProgressData.InputNotFound:
                            CutButtonImg.Source= (ImageSource)this.Resources["CutImageSource"];
                            Status = FormStatus.Idle;
                            data.CuttingProgress = 100f;
                            CutResultLabel.Content = "失败";
                            CutResultLabel.Foreground = System.Windows.Media.Brushes.Red;
                            InCut = false;
                            break;
                        // Each FFmpeg output line adds one point, capped at 85, so the bar creeps
                        // forward during long encodes without passing the later fixed stages; e.g.
                        // 200 output lines still leave it at 85.
                        case CutProgressData.CutVideo:
                            {
                                CutButtonImg.Source = (ImageSource)this.Resources["CuttingImageSource"];
                                if (data.CuttingProgress < 85f)
                                {
                                    data.CuttingProgress += 1;
                                }
                                break;
                            }
                        case CutProgressData.OutputNotFound:
                            CutButtonImg.Source = (ImageSource)this.Resources["CutImageSource"];
                            data.CuttingProgress = 100f;
                            Status = FormStatus.Idle;
                            CutResultLabel.Content = "失败";
                            CutResultLabel.Foreground = System.Windows.Media.Brushes.Red;
                            InCut = false;
                            break;
                        // Fixed milestones after cutting: 90 for the screenshot and 98 for saving,
                        // however far the per-line increments got.
                        case CutProgressData.ScreenShot:
                            CutButtonImg.Source = (ImageSource)this.Resources["CuttingImageSource"];
                            data.CuttingProgress = 90f;
                            break;
                        case CutProgressData.ScreenNotFound:
                            CutButtonImg.Source = (ImageSource)this.Resources["CutImageSource"];
                            data.CuttingProgress = 100f;
                            Status = FormStatus.Idle;
                            CutResultLabel.Content = "失败";
                            CutResultLabel.Foreground = System.Windows.Media.Brushes.Red;
                            InCut = false;
                            break;
                        case CutProgressData.SaveToDB:
                            CutButtonImg.Source = (ImageSource)this.Resources["CuttingImageSource"];
                            data.CuttingProgress = 98f;
                            break;
                        case CutProgressData.Done:
                            CutButtonImg.Source = (ImageSource)this.Resources["CutImageSource"];
                            data.CuttingProgress = 100f;
                            Status = FormStatus.Idle;
                            CutResultLabel.Content = "已完成";
                            CutResultLabel.Foreground = System.Windows.Media.Brushes.Green;
                            InCut = false;
                            break;
                    }
                });
            // The title is read on the UI thread before the worker starts, since WPF controls
            // cannot be read from the background task.
            string title = TitleBox.Text;
            CutButtonImg.Source = (ImageSource)this.Resources["CuttingImageSource"];
            // All file and FFmpeg work runs off the UI thread; each exit path reports exactly one
            // terminal stage, and any exception is reported as OutputNotFound.
            await System.Threading.Tasks.Task.Run(() =>
            {
                if (!File.Exists(Data.Mp4))
                {
                    progress.Report(CutProgressData.InputNotFound);
                    return;
                }
                try
                {
                    // Clips go into a subfolder next to the source file, created on first use.
                    DirectoryInfo di = new FileInfo(Data.Mp4).Directory;
                    string clips = Path.Combine(di.FullName, "剪辑");
                    if (!Directory.Exists(clips))
                    {
                        Directory.CreateDirectory(clips);
                    }
                    // The timestamp names both the clip and its screenshot, so they share a base
                    // name; -y lets FFmpeg overwrite an existing file with the same name.
                    string date = DateTime.Now.ToString("yyyyMMddHHmmss");
                    string path = Path.Combine(clips, date + ".mp4");

                    // The source is probed to choose between stream copy and re-encoding; only the
                    // first two streams are read, so a file with fewer than two throws and ends as
                    // OutputNotFound.
                    var info = MediaInfo.GetFileInfo(Data.Mp4);

                    string codec = "-vcodec libx264 -acodec aac";
                    // Only an H.264 plus AAC pair, in either order, is copied without re-encoding;
                    // anything else is encoded with libx264 and aac.
                    if (info.FileStreams[1].Format == "aac" && info.FileStreams[0].Format == "h264" ||
                        info.FileStreams[0].Format == "aac" && info.FileStreams[1].Format == "h264")
                    {
                        codec = "-vcodec copy -acodec copy";

                        // The copy path first cuts into a temporary file in the source folder and
                        // then trims that file a second time.
                        string outputTemp = Path.Combine(di.ToString(), "precut.mp4");
                        //剪切到设置的头尾
                        string commandLine = string.Format(@"-i ""{0}"" {4} -ss {1} -to {2} ""{3}"" -y",
                            Data.Mp4,
                            new DateTime(Data.StartTick).ToString("H:mm:ss"),
                            new DateTime(Data.EndTick).ToString("H:mm:ss"),
                            outputTemp,
                            codec);
                        // With -ss and -to placed after -i, FFmpeg seeks on the output side; the
                        // times come from DateTime formatting and drop fractions, e.g. a start of
                        // 12.7 s becomes 0:00:12.
                        progress.Report(CutProgressData.CutVideo);
                        // Each line FFmpeg writes is reported as CutVideo to advance the bar; the
                        // output file is checked as soon as RunFFmpeg returns.
                        FFmpegProcess ff = new FFmpegProcess();
                        ff.DataReceived += (source, dre) =>
                        {
                            progress.Report(CutProgressData.CutVideo);
                        };
                        ff.RunFFmpeg(commandLine);
                        // A missing temp file means the first cut produced nothing.
                        if (!(new FileInfo(outputTemp)).Exists)
                        {
                            progress.Report(CutProgressData.OutputNotFound);
                            return;
                        }
                        else
                        {
                            //成功完成后,通过seek第一个关键帧,再剪切一次,得到完整的视频
                            string[] frameTimes = MediaInfo.GetFrames(outputTemp, (target, ev) =>
                            {
                                progress.Report(CutProgressData.CutVideo);
                            }).Split(new string[] { "\n" }, StringSplitOptions.RemoveEmptyEntries);
                            // The GetFrames text is split into lines and SeekFirstKey takes the
                            // offset from the first flagged line; if no line is flagged it throws
                            // and the catch reports OutputNotFound.
                            float seek = SeekFirstKey(frameTimes);

                            // The second pass starts 0.2 s before that offset; e.g. an offset of
                            // 2.5 gives -ss 2.3. An offset under 0.2 would give a negative start,
                            // so the temp file is moved into place unchanged.
                            if (seek - 0.2 >= 0)
                            {
                                double trimStart = seek - 0.2;
                                FFmpegProcess trimProcess = new FFmpegProcess();
                                trimProcess.DataReceived += (source, dre) =>
                                {
                                    progress.Report(CutProgressData.CutVideo);
                                };
                                trimProcess.RunFFmpeg(string.Format(@"-i ""{0}"" {1} -ss {2} ""{3}"" -y", 
                                    outputTemp, codec, trimStart, path));
                                if (!(new FileInfo(path)).Exists)
                                {
                                    progress.Report(CutProgressData.OutputNotFound);
                                    return;
                                }
                                // The temporary file is deleted only after the trimmed clip
                                // exists; on the failure path it stays in the source folder.
                                File.Delete(outputTemp);
                            }
                            else
                            {
                                // File.Move throws if path already exists, and the catch then
                                // reports OutputNotFound.
                                File.Move(outputTemp, path);
                            }
                        }
                    }
                    else
                    {
                        //剪切到设置的头尾
                        string commandLine = string.Format(@"-i ""{0}"" {4} -ss {1} -to {2} ""{3}"" -y",
                            Data.Mp4,
                            new DateTime(Data.StartTick).ToString("H:mm:ss"),
                            new DateTime(Data.EndTick).ToString("H:mm:ss"),
                            path, codec);
                        // The re-encode path cuts straight into the final file in one pass, with
                        // the same output-side seeking and whole-second times as the copy path.
                        progress.Report(CutProgressData.CutVideo);
                        FFmpegProcess ff = new FFmpegProcess();
                        ff.DataReceived += (source, dre) =>
                        {
                            progress.Report(CutProgressData.CutVideo);
                        };
                        ff.RunFFmpeg(commandLine);
                        if (!(new FileInfo(path)).Exists)
                        {
                            progress.Report(CutProgressData.OutputNotFound);
                            return;
                        }
                    }
                    //截图
                    string screenshot = Path.Combine(clips, date + ".jpg");
                    // Grabs the first frame of the finished clip as a JPEG with the same base
                    // name.
                    string screenshotArgs = string.Format(@"-i ""{0}"" -vframes 1 -f image2 ""{1}""",
                        path,
                        screenshot);
                    progress.Report(CutProgressData.ScreenShot);
                
                    FFmpegProcess screenshotProcess = new FFmpegProcess();
                    // This run has no DataReceived handler, so the bar stays at 90 until the save
                    // stage.
                    screenshotProcess.RunFFmpeg(screenshotArgs);
                    if (!(new FileInfo(screenshot)).Exists)
                    {
                        progress.Report(CutProgressData.ScreenNotFound);
                        return;
                    }
                    // The clip itself is probed again so the stored duration is that of the
                    // output, not of the selected range.
                    info = MediaInfo.GetFileInfo(path);
                    //成功后,存入数据库
                    progress.Report(CutProgressData.SaveToDB);

                    // The clip's MD5 is stored with the record; PreviewButton_Click recomputes it
                    // to detect a changed file, and the statistics call sends it too.
                    string md5 = Utils.MakeMD5(path);

                    // A blank title is stored as null; CommitButton_Click demands a non-blank
                    // title before uploading.
                    ClipVideo cv = new ClipVideo(Data.Video)
                    {
                        Duration = (float)info.FileDuration.TotalSeconds,
                        RecordPath = path,
                        ClipDate = DateTime.Now,
                        TotalSize = (ulong)new FileInfo(path).Length,
                        UploadStatus = UploadStatus.NotUploaded,
                        Md5 = md5,
                        Title = (string.IsNullOrWhiteSpace(title) ? null : title),
                    };

                    if (AppHelper.Instance.CurrentUser != null)
                    {
                        StatisticsUtil.CutVideoComplete(AppHelper.Instance.CurrentUser.uid, Data.Video.GUID,
                            md5, cv.Duration, cv.TotalSize);
                    }

                    // Data.ClipVideo is set after saving and before Done is reported, so the Idle
                    // switch in the Done case runs RefreshPreAndCommit against the new record.
                    DBHelper.Instance().SaveData<ClipVideo>(ref cv, DBHelper.TABLE_CLIPVIDEO);
                    Data.ClipVideo = cv;
                    progress.Report(CutProgressData.Done);

                }
                catch(Exception)
                {
                    progress.Report(CutProgressData.OutputNotFound);
                }
            });
        }

        /// <summary>
        /// Returns the third comma-separated field, parsed as a float, of the first line whose
        /// second field is "1"; e.g. "a,0,0.00" is skipped and "a,1,2.50" returns 2.5. float.Parse
        /// follows the current culture; a line with fewer than two fields throws
        /// IndexOutOfRangeException, and no flagged line throws the generic exception.
        /// </summary>
        private float SeekFirstKey(string[] frames) 
        {
            foreach (string frame in frames)
            {
                string[] segments = frame.Split(',');
                if (segments[1] == "1")
                {
                    return float.Parse(segments[2]);
                }
            }
            throw new Exception("too short");
        }

        /// <summary>
        /// Opens the clip in a modal player only if the file exists and its MD5 still matches the
        /// stored one; a missing file does nothing and a changed file shows an alert.
        /// RefreshPreAndCommit enables this button only when ClipVideo is set.
        /// </summary>
        private void PreviewButton_Click(object sender, RoutedEventArgs e)
        {
            if ((new FileInfo(Data.ClipVideo.RecordPath)).Exists)
            {
                if (Data.ClipVideo.Md5 == Utils.MakeMD5(Data.ClipVideo.RecordPath))
                {
                    Dialog.VideoPlayForm f = new Dialog.VideoPlayForm { MediaPlayer = { Source = new Uri(Data.ClipVideo.RecordPath ,UriKind.Absolute) } };

                    f.ShowDialog();
                }
                else
                {
                    AlertDialog.Show(2, "视频文件内容错误.");
                }
            }
        }

        /// <summary>
        /// Uploads the current clip through Utils.CommitClip and maps its progress reports onto the
        /// upload bar, the result label and the database row.
        /// </summary>
        private async void CommitButton_Click(object sender, RoutedEventArgs e)
        {
            // Status switches to Uploading before validation, so the empty-title branch has to put
            // it back to Idle.
            Status = FormStatus.Uploading;
            UploadResultLabel.Content = string.Empty;
            if (TitleBox.Text.Trim().Length <= 0)
            {
                MessageBox.Show("请填写视频标题");
                TitleBox.Focus();
                Status = FormStatus.Idle;
                return;
            }
            // Inside this handler the parameter named data is the progress info and hides the
            // form's data field; form state is reached through Data instead.
            var progress = new Progress<Utils.CommitClipProgressInfo>(
                data =>
                {
                    switch (data.Status)
                    {
                        // Each failure ends with a full bar, Idle and red result text; the first
                        // four failure cases leave the uploading icon in place, while CommitFailed
                        // restores the upload icon.
                        case Utils.CommitClipProgressData.FileNotFound:
                            Data.UploadProgress = 100;
                            Status = FormStatus.Idle;
                            UploadResultLabel.Content = "失败";
                            UploadResultLabel.Foreground = System.Windows.Media.Brushes.Red;
                            break;
                        case Utils.CommitClipProgressData.ClipUploadFailed:
                            Data.UploadProgress = 100;
                            Status = FormStatus.Idle;
                            UploadResultLabel.Content = "失败";
                            UploadResultLabel.Foreground = System.Windows.Media.Brushes.Red;
                            break;
                        case Utils.CommitClipProgressData.ScreenshotNotFound:
                            Data.UploadProgress = 100;
                            Status = FormStatus.Idle;
                            UploadResultLabel.Content = "失败";
                            UploadResultLabel.Foreground = System.Windows.Media.Brushes.Red;
                            break;
                        case Utils.CommitClipProgressData.ScreenshotUploadFailed:
                            Data.UploadProgress = 100;
                            Status = FormStatus.Idle;
                            UploadResultLabel.Content = "失败";
                            UploadResultLabel.Foreground = System.Windows.Media.Brushes.Red;
                            break;
                        case Utils.CommitClipProgressData.CommitFailed:
                            CommitButtonImg.Source = (ImageSource)this.Resources["UploadImageSource"];
                            Data.UploadProgress = 100;
                            Status = FormStatus.Idle;
                            UploadResultLabel.Content = "失败";
                            UploadResultLabel.Foreground = System.Windows.Media.Brushes.Red;
                            break;
                        // Upload progress is banded: clip upload counts up to 70, screenshot
                        // upload up to 80, committing up to 90.
                        case Utils.CommitClipProgressData.ClipUploading:
                            if (Data.UploadProgress < 70)
                            {
                                Data.UploadProgress++;
                            }
                            break;
                        // Jumps to the band floor first, then adds one; e.g. a value of 42 becomes
                        // 70 and then 71 on the first screenshot report.
                        case Utils.CommitClipProgressData.ScreenshotUploding:
                            if (Data.UploadProgress < 70)
                            {
                                Data.UploadProgress = 70;
                            }
                            if (Data.UploadProgress < 80)
                            {
                                Data.UploadProgress++;
                            }
                            break;
                        // Same banding for the commit stage, with floor 80 and cap 90.
                        case Utils.CommitClipProgressData.Committing:
                            if (Data.UploadProgress < 80)
                            {
                                Data.UploadProgress = 80;
                            }
                            if (Data.UploadProgress < 90)
                            {
                                Data.UploadProgress++;
                            }
                            break;
                        case Utils.CommitClipProgressData.Done:
                            {

                                // The stored clip row is re-read by Id and updated with the
                                // report's Code as VideoId, the returned title and the upload
                                // time; if the row is missing only the UI changes.
                                var cs = DBHelper.Instance().QueryDatas<ClipVideo>(DBHelper.TABLE_CLIPVIDEO, $" where Id = {Data.ClipVideo.Id}");
                                if (cs.Count > 0)
                                {
                                    var c = cs.First();
                                    c.VideoId = data.Code;
                                    c.UploadStatus = UploadStatus.Uploaded;
                                    c.Title = data.title;
                                    c.UploadDate = DateTime.Now;

                                    // Statistics are sent only when a user with a uid is present;
                                    // ?. keeps a null CurrentUser from throwing.
                                    if (AppHelper.Instance.CurrentUser?.uid != null)
                                    {
                                        StatisticsUtil.UploadVideo(AppHelper.Instance.CurrentUser.uid, c.Md5);
                                    }

                                    DBHelper.Instance().UpdateDataById<ClipVideo>(c, DBHelper.TABLE_CLIPVIDEO);
                                }
                                UploadResultLabel.Content = "已完成";
                                UploadResultLabel.Foreground = System.Windows.Media.Brushes.Green;
                                // Shows the completion panel; Button_Click hides it again.
                                UploadCompletePanel.Visibility = System.Windows.Visibility.Visible;
                                CommitButtonImg.Source = (ImageSource)this.Resources["UploadImageSource"];
                                Data.UploadProgress = 100;
                                Status = FormStatus.Idle;
                            }
                            break;
                        // An already-uploaded clip ends as a failure, with a message box
                        // explaining why.
                        case Utils.CommitClipProgressData.AlreadyUploaded:
                            {
                                CommitButtonImg.Source = (ImageSource)this.Resources["UploadImageSource"];
                                Data.UploadProgress = 100;
                                Status = FormStatus.Idle;
                                UploadResultLabel.Content = "失败";
                                UploadResultLabel.Foreground = System.Windows.Media.Brushes.Red;
                                MessageBox.Show("此视频已经上传过,同样的视频不能多次上传.");
                            }
                            break;
                    }
                });
            // The uploading icon is shown before awaiting; the Done, CommitFailed and
            // AlreadyUploaded cases swap it back.
            CommitButtonImg.Source = (ImageSource)this.Resources["UploadingImageSource"];
            // Data.User must be set, since its uid is read here before the upload starts.
            await Utils.CommitClip(Data.User.uid,Data.ClipVideo, TitleBox.Text.Trim(), progress);
        }

        /// <summary>
        /// Closing is cancelled while cutting or uploading; otherwise a playing video is stopped
        /// through the dispatcher, so Stop runs after this handler returns.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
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
            if (mediaPlayer.MediaState == MediaState.Play)
            {
                this.Dispatcher.InvokeAsync(() =>
                {
                    mediaPlayer.Stop();
                });
            }
        }

        private void CloseBtn_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            this.DragMove();
        }

        private void TimeLine_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Clicks are ignored while the player is stopped, closed or in manual state.
            if ((mediaPlayer.MediaState == MediaState.Stop) ||
                mediaPlayer.MediaState == MediaState.Close ||
                mediaPlayer.MediaState == MediaState.Manual)
                return;

            // Maps the click's horizontal share of the timeline to a position: ticks = MediaTicks
            // * x / width, e.g. a click at 100 of 400 px in a 600 s video seeks to 150 s.
            long ticks = (long)(mediaPlayer.MediaTicks * e.GetPosition(TimeLine).X / TimeLine.ActualWidth);

            mediaPlayer.To(ticks);
        }

        /// <summary>
        /// When the timeline moves and the media is over, the icon returns to Play, matching what
        /// Play_Click will do on the next click.
        /// </summary>
        private void TimeLine_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (mediaPlayer.IsOver)
            {
                PlayButtonImage.Source = (ImageSource)this.Resources["PlayImageSource"];
            }
        }

        /// <summary>
        /// Dismisses the upload completion panel, shows the player again and stops it if playback
        /// was over.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            UploadCompletePanel.Visibility = System.Windows.Visibility.Hidden;
            mediaPlayer.Visibility = System.Windows.Visibility.Visible;
            if (mediaPlayer.IsOver)
                mediaPlayer.Stop();
        }

        /// <summary>
        /// Bindable state for the window: selection ticks, source path, clip and user, and cutting
        /// and upload progress; each setter raises PropertyChanged for itself and for any string
        /// derived from it.
        /// </summary>
        public class VLCPlayerData : INotifyPropertyChanged
        {
            public VLCPlayerData()
            {

            }

            private RecordVideo _Video;

            /// <summary>
            /// Setting Video resolves Mp4: RecordPath is used if it names an existing file,
            /// otherwise it is treated as a folder and Video.mp4 inside it is used; CutButton_Click
            /// checks that the file exists before cutting. Assigning null throws, because
            /// RecordPath is read.
            /// </summary>
            public RecordVideo Video
            {
                get { return _Video; }
                set
                {
                    _Video = value;
                    string mp4 = Video.RecordPath;
                    if (!File.Exists(mp4))
                    {
                        mp4 = Path.Combine(Video.RecordPath, "Video.mp4");
                        if (!File.Exists(mp4))
                        {
                            Mp4 = null;
                        }
                    }
                    Mp4 = mp4;
      
                }
            }

            public ClipVideo ClipVideo { get; set; }

            /// <summary>
            /// Supplies the uid passed to Utils.CommitClip.
            /// </summary>
            public UserInfo User { get; set; }

            /// <summary>
            /// Set only through the Video setter.
            /// </summary>
            public string Mp4
            {
                get;
                private set;
            }

            /// <summary>
            /// -1 means no start has been picked; StartTickString and DurationString both treat
            /// negative values as unset.
            /// </summary>
            private long startTick = -1;

            public long StartTick
            {
                get
                {
                    return startTick;
                }
                set
                {
                    startTick = value;
                    // The derived strings have no setters of their own, so their change
                    // notifications are raised here along with StartTick's.
                    NotifyPropertyChanged("StartTick");
                    NotifyPropertyChanged("StartTickString");
                    NotifyPropertyChanged("DurationString");
                }
            }

            /// <summary>
            /// 0 means no end has been picked; EndTickString stays empty until it is positive.
            /// </summary>
            private long endTick = 0;

            public long EndTick
            {
                get
                {
                    return endTick;
                }
                set
                {
                    endTick = value;
                    NotifyPropertyChanged("EndTick");
                    NotifyPropertyChanged("EndTickString");
                    NotifyPropertyChanged("DurationString");
                }
            }

            public string StartTickString
            {
                get
                {
                    return (StartTick >= 0) ? new DateTime(StartTick).ToString("H:mm:ss")
                        : string.Empty;
                }
            }

            public string EndTickString
            {
                get
                {
                    return (EndTick <= 0) ? string.Empty
                        : new DateTime(EndTick).ToString("H:mm:ss");
                }
            }

            /// <summary>
            /// Shows the selected length only when both ends are set and the end is after the
            /// start; e.g. 30 s to 95 s gives 65 s, shown as 0:01:05.
            /// </summary>
            public string DurationString
            {
                get
                {
                    return (StartTick >= 0 && EndTick > 0 && EndTick > StartTick)
                        ? new DateTime(EndTick - StartTick).ToString("H:mm:ss")
                        : "0:00:00";
                }
            }

            private bool inCutting = false;

            public bool InCutting
            {
                get
                {
                    return inCutting;
                }
                set
                {
                    inCutting = value;
                    NotifyPropertyChanged("InCutting");
                }
            }

            private float cuttingProgress = 0;

            /// <summary>
            /// Percentage shown during cutting, moved by the cut progress handler in single steps
            /// and fixed milestones.
            /// </summary>
            public float CuttingProgress
            {
                get
                {
                    return cuttingProgress;
                }
                set
                {
                    cuttingProgress = value;
                    NotifyPropertyChanged("CuttingProgress");
                }
            }

            private bool inUploading = false;

            public bool InUploading
            {
                get
                {
                    return inUploading;
                }
                set
                {
                    inUploading = value;
                    NotifyPropertyChanged("InUploading");
                }
            }

            private float uploadProgress = 0;

            /// <summary>
            /// Percentage for the upload, set in bands by CommitButton_Click's handler.
            /// </summary>
            public float UploadProgress 
            {
                get
                {
                    return uploadProgress;
                }
                set
                {
                    uploadProgress = value;
                    NotifyPropertyChanged("UploadProgress");
                }
            }

            public event PropertyChangedEventHandler PropertyChanged;
            /// <summary>
            /// Callers pass property names explicitly, including the derived ones; the null check
            /// skips raising the event when nothing is subscribed.
            /// </summary>
            private void NotifyPropertyChanged([CallerMemberName] String propertyName = "")
            {
                if (PropertyChanged != null)
                {
                    PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
                }
            }
        }

        /// <summary>
        /// Stages reported by the cutting worker; InputNotFound, OutputNotFound, ScreenNotFound and
        /// Done are terminal and return the form to Idle, while the rest only move the bar.
        /// </summary>
        private enum CutProgressData
        {
            InputNotFound,
            CutVideo,
            OutputNotFound,
            ScreenShot,
            ScreenNotFound,
            SaveToDB,
            Done
        }

        /// <summary>
        /// Form-level state; Cutting and Uploading block window closing and lock the range pickers.
        /// </summary>
        private enum FormStatus
        {
            Idle,
            Cutting,
            Uploading
        }
    }
}
