/*
 * Defines the data models for recordings and clips, plus the observable task object shown in the
 * recording list. RecordVideo holds one recorded file's metadata and can seed a ClipVideo, which
 * copies the room and time fields and tracks upload state and progress text for binding.
 * RecordingTask represents one room URL. Setting its status, anchor, size or count raises change
 * events for that property and for the display strings derived from it (color, status text, image,
 * size summary), so bound views refresh. RecordRoom and ClipVideoUploadDate are plain rows for
 * room listings and per-month upload counts.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Threading;
using VODRecorder2.Properties;
using VODRecorder2.db;
using VODRecorder2.Core;

namespace VODRecorder2.Models
{
    /// <summary>
    /// 审核视频类
    /// </summary>
    public class ClipVideo: INotifyPropertyChanged
    {

        /// <summary>
        /// A new clip starts as not uploaded with no upload date. Every other field keeps its type
        /// default, so Status and UploadedSize are null and Id is 0.
        /// </summary>
        public ClipVideo()
        {
            UploadStatus = UploadStatus.NotUploaded;
            UploadDate = null;

        }
        /// <summary>
        /// Starts as NotUploaded. RecordPath, TotalSize, Duration, Md5 and VideoId are not copied
        /// from the recording.
        /// </summary>
        public ClipVideo(RecordVideo record) {
            UploadStatus = UploadStatus.NotUploaded;
            UploadDate = null;


            // Room identity and anchor come from the recording. Id, Title and ClipDate keep their
            // defaults for the caller to fill.
            RoomId = record.RoomId;
            PlatformId = record.PlatformId;
            RoomUrl = record.RoomUrl;
            RoomTitle = record.RoomTitle;
            Anchor = record.Anchor;

            // Start and end times are copied unchanged from the recording.
            RecordStart = record.RecordStart;
            RecordEnd = record.RecordEnd;
        }

        /// <summary>
        /// 自动递增ID
        /// </summary>
        public long Id { get; set; }
        /// <summary>
        /// 唯一ID
        /// </summary>
        public long RoomId { get; set; }

        /// <summary>
        /// 平台ID
        /// </summary>
        public int PlatformId { get; set; }
        /// <summary>
        /// 视频文件全路径
        /// </summary>
        public string RecordPath { get; set; }
        /// <summary>
        /// 房间访问URL
        /// </summary>
        public string RoomUrl { get; set; }
        /// <summary>
        /// 房间标题
        /// </summary>
        public string RoomTitle { get; set; }
        /// <summary>
        /// 录制期间最大Size 
        /// </summary>
        public ulong TotalSize { get; set; }
        /// <summary>
        /// 视频长度 秒
        /// </summary>
        public float Duration { get; set; }
        /// <summary>
        /// 主播
        /// </summary>
        public string Anchor { get; set; }
        /// <summary>
        /// 审核后视频ID,未审核为null
        /// </summary>
        public string VideoId { get; set; }
        /// <summary>
        /// 录制录制开始时间
        /// </summary>
        public DateTime RecordStart { get; set; }
        /// <summary>
        /// 录制结束时间
        /// </summary>
        public DateTime RecordEnd { get; set; }
        /// <summary>
        /// 上传大小
        /// </summary>
        public ulong? UploadedSize { get; set; }
        /// <summary>
        /// 上传时间 null 为未同步,每隔x时间从审核系统拉取审核状态
        /// </summary>
        public DateTime? UploadDate { get; set; }
        /// <summary>
        /// 审核状态
        /// </summary>
        public ReviewStatus? Status { get; set; }

        /// <summary>
        /// 切片后的视频文件md5
        /// </summary>
        public string Md5 { get; set; }


        /// <summary>
        /// 生成切片视频的时间 
        /// </summary>
        public DateTime ClipDate { get; set; }


        #region 临时变量 
        /// <summary>
        /// Each setter in this region raises PropertyChanged with its own name through
        /// CallerMemberName, so bound controls update as upload work progresses.
        /// </summary>
        private UploadStatus uploadStatus;
        /// <summary>
        /// 上传状态
        /// </summary>
        public UploadStatus UploadStatus
        {
            get { return uploadStatus; }
            set
            {
                uploadStatus = value;
                NotifyPropertyChanged();
            }
        }

        private string title;
        /// <summary>
        /// 标题
        /// </summary>
        public string Title {
            get { return title; }
            set { title = value;NotifyPropertyChanged(); }
        }

        private Utils.CommitClipProgressData uploadProgress;
        /// <summary>
        /// 上传进度
        /// </summary>
        public Utils.CommitClipProgressData UploadProgress {
            get { return uploadProgress; }
            set {
                // Also announces UploadProgressContent, but only raises the event. The stored text
                // changes only when UploadProgressContent is assigned, which recomputes it from
                // this value.
                uploadProgress = value;
                NotifyPropertyChanged();
                NotifyPropertyChanged("UploadProgressContent"); }
        }
        private string uploadProgressContent ;
        /// <summary>
        /// 上传进度
        /// </summary>
        public string UploadProgressContent {
            get {
                return uploadProgressContent;
            }
            set {
                // The assigned value is ignored; the text is derived from UploadProgress, and this
                // setter raises no change event itself. While uploading screenshots, the clip or
                // the commit, each assignment moves the dot suffix one step: one dot becomes two,
                // two become three, and three or any other text becomes one. Repeated assignments
                // therefore animate the label.
                switch (UploadProgress) {
                    case Utils.CommitClipProgressData.ClipUploading: case Utils.CommitClipProgressData.ScreenshotUploding: case Utils.CommitClipProgressData.Committing:
                        if (uploadProgressContent == "正在上传.")
                            uploadProgressContent = "正在上传..";
                        else if (uploadProgressContent == "正在上传..")
                            uploadProgressContent = "正在上传...";
                        else
                            uploadProgressContent = "正在上传.";
                        break;
                    // All five failure states share one failure text, so the label does not say
                    // which stage failed.
                    case Utils.CommitClipProgressData.FileNotFound: case Utils.CommitClipProgressData.ClipUploadFailed: case Utils.CommitClipProgressData.ScreenshotNotFound:
                    case Utils.CommitClipProgressData.ScreenshotUploadFailed: case Utils.CommitClipProgressData.CommitFailed:
                        uploadProgressContent = "上传失败";
                        break;
                    case Utils.CommitClipProgressData.Done:
                        uploadProgressContent = "上传完成";
                        break;
                    case Utils.CommitClipProgressData.AlreadyUploaded:
                        uploadProgressContent = "视频已经上传过";
                        break;
                    // Any progress value not listed shows the three-dot uploading text without
                    // cycling.
                    default:
                        uploadProgressContent = "正在上传...";
                        break;
                }
            }
        }


        #endregion
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName supplies the calling property's name, so setters call this with no
        /// argument. An explicit name is passed only for a dependent property such as
        /// UploadProgressContent.
        /// </summary>
        private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
   
    /// <summary>
    /// 查询按年月统计审核视频上传数据
    /// </summary>
    public class ClipVideoUploadDate {
        /// <summary>
        /// 上传月份 如 2018-12
        /// </summary>
        public string vmonth { get; set; }
        /// <summary>
        /// 上传数量
        /// </summary>
        public string vcount { get; set; }


        public ClipVideoUploadDate() { }

        public ClipVideoUploadDate( string vmonth, string vcount) {
            this.vcount = vcount;
            this.vmonth = vmonth;
        }

        /// <summary>
        /// Returns the month so any display that falls back to ToString shows the month, not the
        /// count.
        /// </summary>
        public override string ToString()
        {
            return vmonth;
        }

    }


    /// <summary>
    /// 下载任务 
    /// </summary>
    public class RecordingTask : INotifyPropertyChanged
    {
        /// <summary>
        /// A plain field, so assigning it raises no change event.
        /// </summary>
        public RecordVideo CurrentVideo;
        private string url;
        /// <summary>
        /// 直播间URL
        /// </summary>
        public string Url
        {
            get { return url; }
            set
            {
                url = value;
                NotifyPropertyChanged();
            }
        }

        private string title;
        /// <summary>
        /// 直播间标题
        /// </summary>
        public string Title
        {
            get { return title; }
            set
            {
                title = value;
                NotifyPropertyChanged();
            }
        }
        


        private string anchor;
        /// <summary>
        /// 主播名称
        /// </summary>
        public string Anchor
        {
            get { return anchor; }
            set
            {
                anchor = value;
                NotifyPropertyChanged();
                // Platform_Anchor is built from anchor, so it is re-announced here. PlatformName's
                // setter raises no event, so this is the only path that refreshes Platform_Anchor
                // for bindings.
                NotifyPropertyChanged("Platform_Anchor");
            }
        }
        
        /// <summary>
        /// 拼接平台-主播
        /// </summary>
        public string Platform_Anchor
        {
            get
            {
                // Joins platformName and anchor with a hyphen; a null part becomes an empty string
                // in the interpolation.
                return $"{platformName}-{anchor}";
            }
            
        }

        public bool HasBarrage { get; set; }


        private string downloadPath;
        /// <summary>
        /// 下载目录
        /// </summary>
        public string DownloadPath
        {
            get { return downloadPath; }
            set
            {
                downloadPath = value;
                NotifyPropertyChanged("DownloadPath");
            }
        }

        private bool isChecked;
        /// <summary>
        /// 是否开启批量录制
        /// </summary>
        public bool Checked
        {
            get { return isChecked; }
            set
            {
                isChecked = value;
                NotifyPropertyChanged("Checked");
            }
        }
        
        /// <summary>
        /// Created in the constructor, so it is never null unless a caller replaces it.
        /// </summary>
        public System.Collections.ObjectModel.ObservableCollection<RecordVideo> Videos { get; set; }

        /// <summary>
        /// 返回表示开播状态字符串   未直播 (ff999999) / 直播中 (FF24bd03)
        /// </summary>
        public string RoomStatusColor
        {
            get
            {
                // The color follows RoomStatusString, so NotOnline gives gray and every other
                // RoomStatus value gives green.
                if (RoomStatusString == "未直播")
                    return "#ff999999";
                return "#FF24bd03";
            }
        }

        private long size;
        public long Size {
            get { return size; }
            // SizeAndCount depends on both Size and Count, so each setter re-announces it.
            set { size = value;
                NotifyPropertyChanged("Size");
                NotifyPropertyChanged("SizeAndCount");
            }
        }
        private int count;
        public int Count
        {
            get { return count; }
            set
            {
                count = value;
                NotifyPropertyChanged("Count");
                NotifyPropertyChanged("SizeAndCount");
            }
        }
        public string SizeAndCount {
            get {
                // The byte count goes through Utils.ReadableFileSize with 0 as its second
                // argument, followed by the count and the 个 suffix.
                return $"{Utils.ReadableFileSize(size,0)}/{Count}个";
            }
        } 


        private string platformName;
        /// <summary>
        /// 名称
        /// </summary>
        public string PlatformName
        {
            get
            {
                return platformName;
            }
            set {
                platformName = value;
            } 
        } 

        private RoomStatus roomStatus;
        /// <summary>
        /// 房间状态
        /// </summary>
        public RoomStatus RoomStatus
        {
            get { return roomStatus; }
            set
            {
                // Color and status text are both derived from roomStatus, so they are re-announced
                // whenever it changes.
                roomStatus = value;
                NotifyPropertyChanged();
                NotifyPropertyChanged("RoomStatusColor");
                NotifyPropertyChanged("RoomStatusString");
            }
        }

        /// <summary>
        /// 返回表示直播状态的字符串 直播中/未直播
        /// </summary>
        public string RoomStatusString
        {
            get
            {
                // Only NotOnline counts as offline; any other RoomStatus value is reported as
                // live.
                if (roomStatus == RoomStatus.NotOnline)
                    return "未直播";
                else
                    return "直播中";
            }
        }

        private TaskStatus taskStatus;
        /// <summary>
        /// 下载任务状态
        /// </summary>
        public TaskStatus TaskStatus
        {
            get { return taskStatus; }
            set
            {
                taskStatus = value;
                // Raises events for the status text and the image getter, whose lower-case name
                // must match exactly for bindings to refresh.
                NotifyPropertyChanged();
                NotifyPropertyChanged("TaskStatusString");
                NotifyPropertyChanged("taskImageSource");
            }
        }

        public System.Windows.Media.ImageSource taskImageSource
        {
            get
            {
                // Prepared shows the download image and every other status shows the stop image.
                // Both are looked up in the application resources on each read, so the resource
                // keys must exist there.
                if(taskStatus == TaskStatus.Prepared)
                    return (System.Windows.Media.ImageSource)System.Windows.Application.Current.Resources["DownLoadImageSource"];
                else
                    return (System.Windows.Media.ImageSource)System.Windows.Application.Current.Resources["StopImageSource"];
            }
        }

        /// <summary>
        /// 返回表示任务状态的字符串
        /// </summary>
        public string TaskStatusString {
            get {
                // Any status not listed, including ones added to the enum later, falls to the
                // default idle text.
                switch (taskStatus) {
                    case TaskStatus.Prepareing: return "准备中";
                    case TaskStatus.Prepared:return "等待录制";
                    case TaskStatus.Running:return "录制中";
                    case TaskStatus.Stopping:return "停止中";
                    case TaskStatus.Error:return "无法录制";
                    default: return "空闲";
                }
            }
        }

        private System.Collections.ObjectModel.ObservableCollection<string> logs;
        public System.Collections.ObjectModel.ObservableCollection<string> Logs
        {
            get { return logs; }
            set {
                logs = value;
                NotifyPropertyChanged();
            }
        }

        /// <summary>
        /// Values are assigned through the properties, so the derived strings start consistent: not
        /// live, waiting to record with the download image, and a placeholder title. Both
        /// collections exist from the start, so callers can add items without null checks.
        /// </summary>
        public RecordingTask(string url)
        {
            Url = url;
            Title = "获取信息...";
            RoomStatus = RoomStatus.NotOnline;
            TaskStatus = TaskStatus.Prepared;
            Videos = new System.Collections.ObjectModel.ObservableCollection<RecordVideo>();
            Logs = new System.Collections.ObjectModel.ObservableCollection<string>();
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    
    /// <summary>
    /// 录制房间类
    /// </summary>
    public class RecordRoom
    {
        /// <summary>
        /// A summary row for one room, holding its video count and the time of its last recording.
        /// </summary>
        public RecordRoom() { }
        /// <summary>
        /// 唯一ID
        /// </summary>
        public long RoomId { get; set; }
        /// <summary>
        /// 平台ID
        /// </summary>
        public int PlatformId { get; set; }
        /// <summary>
        /// 视频访问RUL
        /// </summary>
        public string RoomUrl { get; set; }
        /// <summary>
        /// 房间标题
        /// </summary>
        public string RoomTitle { get; set; }
        /// <summary>
        /// 主播
        /// </summary>
        public string Anchor { get; set; }
       
        /// <summary>
        /// 视频数量
        /// </summary>
        public int VideoCount { get; set; }

         /// <summary>
        /// 最后录制时间
        /// </summary>
        public DateTime Time { get; set; }
    }

    /// <summary>
    /// 录制视频类
    /// </summary>
    public class RecordVideo
    {

        /// <summary>
        /// Memo is one of the three text columns matched by the video search filter in the video
        /// manager.
        /// </summary>
        public string Memo { get; set; }

        public int BarrageState { get; set; }


        /// <summary>
        /// 自动递增ID
        /// </summary>
        public long Id { get; set; }
        /// <summary>
        /// 唯一ID
        /// </summary>
        public long RoomId { get; set; }
        /// <summary>
        /// 平台ID
        /// </summary>
        public int PlatformId { get; set; }
        /// <summary>
        /// 视频访问URL
        /// </summary>
        public string RoomUrl { get; set; }
        /// <summary>
        /// 视频文件全路径
        /// </summary>
        public string RecordPath { get; set; }
        /// <summary>
        /// 房间标题
        /// </summary>
        public string RoomTitle { get; set; }
        /// <summary>
        /// 录制结束时文件大小
        /// </summary>
        public long TotalSize { get; set; }
        /// <summary>
        /// 录制视频长度 秒
        /// </summary>
        public float? Duration { get; set; }
        /// <summary>
        /// 主播
        /// </summary>
        public string Anchor { get; set; }
        /// <summary>
        /// 录制开始时间
        /// </summary>
        public DateTime RecordStart { get; set; }
        /// <summary>
        /// 录制结束时间
        /// </summary>
        public DateTime RecordEnd { get; set; }
        /// <summary>
        /// 视频文件MD5
        /// </summary>
        public string Md5 { get; set; }


         /// <summary>
        /// PCDN GUID
        /// </summary>
        public string GUID { get; set; }

        /// <summary>
        /// 针对已存在的文件，设置录制时间
        /// </summary>
        public DateTime RecordTime { get; set; }


        /// <summary>
        /// 获取平台-主播 拼接字符串
        /// </summary>
        public string PlatformName {
            // Builds a new PlatformList on every read and matches PlatformId against each entry's
            // Id. It returns "platform-anchor" using the first match, or the 未知 prefix when
            // nothing matches.
            get {
                var list = from item in new PlatformList()
                           where PlatformId == item.Id
                           select item;
                if (list.Count() > 0)
                    return $"{list.First().PlatformName}-{Anchor}";
                else
                    return $"未知-{Anchor}";
            }
        }

        public override string ToString()
        {
            // Two-digit year with unpadded month, day, hour, minute and second, for start and end
            // joined by a dash.
            return $"{ Anchor} {RecordStart.ToString("yy/M/d H:m:s")} - {RecordEnd.ToString("yy/M/d H:m:s") }";
        }
    }

}
