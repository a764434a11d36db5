namespace VODRecorder2
{
    using LiveStream;
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Collections.Specialized;
    using System.IO;
    using System.Linq;
    using System.Threading.Tasks;
    using VODRecorder2.Core;
    using VODRecorder2.Models;

    public class VideoRecorder2 : RoomRecorder.IEvents
    {
        /// <summary>
        /// Snapshot handed to Progress.Report; most reports build it with an object initializer,
        /// which leaves Log and Duration null, whereas the constructor below sets them to an empty
        /// string and 0.
        /// </summary>
        public struct VideoRecorderProgressData
        {
            public string Log;
            public long Size;
            public float? Duration;
            public RoomRecorder EventRoom;
            public RecorderStatus Status;
            public int RetriedCount;

            public VideoRecorderProgressData(RoomRecorder eventRoom, RecorderStatus status = RecorderStatus.Idle)
            {
                this.Log = string.Empty;
                this.Size = 0L;
                this.Duration = 0;
                this.Status = status;
                this.RetriedCount = 0;
                this.EventRoom = eventRoom;
            }
        }
    
        /// <summary>
        /// Keyed by task URL; AddRoom returns early on an existing key, so there is at most one
        /// recorder per URL.
        /// </summary>
        private Dictionary<string, LiveStream.RoomRecorder> roomRecorders = new Dictionary<string, LiveStream.RoomRecorder>();
        public IProgress<VideoRecorderProgressData> Progress;
        private ObservableCollection<RecordingTask> TaskList;
        /// <summary>
        /// Running byte total across every room; this class adds to it but never resets it.
        /// </summary>
        public long downLoadSize;
        /// <summary>
        /// Private, so every instance is built with a task list and subscribes to its changes.
        /// </summary>
        private VideoRecorder2()
        {
        }

        public VideoRecorder2(ObservableCollection<RecordingTask> TaskList, IProgress<VideoRecorderProgressData> progress = null)
        {
            this.TaskList = TaskList;
            // Only tasks added after this subscription reach AddRoom; items already in the list
            // when the constructor runs get no recorder here.
            TaskList.CollectionChanged += TaskList_CollectionChanged;
            this.Progress = progress;
}

        /// <summary>
        /// Only Add and Remove are handled; Replace, Move and Reset fall through and leave the
        /// recorder dictionary as it was.
        /// </summary>
        private void TaskList_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.Action == NotifyCollectionChangedAction.Add)
            {
                foreach (var newItem in e.NewItems)
                {
                    AddRoom((RecordingTask)newItem);
                }
            }
            else if (e.Action == NotifyCollectionChangedAction.Remove)
            {
                foreach (var oldItem in e.OldItems)
                {
                    RemoveRoom(((RecordingTask)oldItem).Url);
                }
            }
        }
        /// <summary>
        /// Returns true as soon as one recorder has base info; with no recorders the loop never
        /// runs and the result is false.
        /// </summary>
        public bool IsAvailable()
        {
            foreach (var roomRecorder in roomRecorders.Values)
            {
                if (roomRecorder.BaseInfo != null)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Statistics are recorded whenever a user and base info exist, but the recorder starts
        /// only when the task is Prepared, so a call on a Prepareing or Running task records a
        /// start and starts nothing.
        /// </summary>
        public void Start(RecordingTask task)
        {
            // AddRoom creates no recorder for a URL that matched no platform.
            if (!roomRecorders.ContainsKey(task.Url))
            {
                return;
            }
            if (AppHelper.Instance.CurrentUser != null)
            {
                if (roomRecorders[task.Url].BaseInfo != null)
                {
                    StatisticsUtil.RecordStart(AppHelper.Instance.CurrentUser.uid, roomRecorders[task.Url].PlatformID,roomRecorders[task.Url].BaseInfo.room_id);
                }
            }
            if (task.TaskStatus == VODRecorder2.Models.TaskStatus.Prepared)
            {
                roomRecorders[task.Url].Start();
            }
        }

        /// <summary>
        /// The Stopping check stops a second call from queuing another stop. The recorder's Stop
        /// runs on the thread pool, and the status stays Stopping until OnStopped sets it back to
        /// Prepared.
        /// </summary>
        public void Stop(RecordingTask task)
        {
            if (task.TaskStatus != VODRecorder2.Models.TaskStatus.Stopping)
            {
                task.TaskStatus = Models.TaskStatus.Stopping;

                Task.Run(() => roomRecorders[task.Url].Stop());
            }
        }

        /// <summary>
        /// A platform matches when its Host appears anywhere in the URL. If several match, the
        /// first in PlatformList order is used.
        /// </summary>
        public void AddRoom(RecordingTask task)
        {
            IEnumerable<PlatformData> platform = new PlatformList().Where(item => task.Url.IndexOf(item.Host) >= 0);
            if (platform.Count() == 0)
            {
                // An unmatched URL only gets a message as its title; the task stays in the list
                // with no recorder and no status change.
                task.Title = "输入的链接暂时没有提供直播录像.";
                return;
            }
            // A second task with the same URL shares the existing recorder and is not moved to
            // Prepareing.
            if (roomRecorders.ContainsKey(task.Url))
            {
                return;
            }
            RoomRecorder roomRecorder = new RoomRecorder(platform.First().Id, task.Url, this);
            roomRecorders.Add(task.Url, roomRecorder);
            task.TaskStatus = Models.TaskStatus.Prepareing;
        }

        /// <summary>
        /// Statistics are sent while the recorder still exists, because they read its BaseInfo; an
        /// unknown URL is ignored. Removing one of two tasks that share a URL removes the shared
        /// recorder.
        /// </summary>
        public void RemoveRoom(string roomUrl)
        {
            if (roomRecorders.ContainsKey(roomUrl))
            {
                if (AppHelper.Instance.CurrentUser != null)
                {
                    if (roomRecorders[roomUrl].BaseInfo != null)
                    {
                        StatisticsUtil.DeleteTask(AppHelper.Instance.CurrentUser.uid, roomRecorders[roomUrl].PlatformID, roomRecorders[roomUrl].BaseInfo.room_id);
                    }
                }
                roomRecorders[roomUrl].Dispose();
                roomRecorders.Remove(roomUrl);
            }
        }

        public bool GetRecording()
        {
            foreach (var item in roomRecorders.Values)
            {
                if(item.Recording)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Counts recorders whose Recording flag is set; GetRecording above is the same test
        /// stopping at the first hit.
        /// </summary>
        public int getRecordingCount()
        {
            int count = 0;
            foreach (var item in roomRecorders.Values)
            {
                if (item.Recording)
                {
                    count++;
                }
            }
            return count;
        }

        /// <summary>
        /// Runs on each base-info refresh. FirstTime additionally registers the task with
        /// statistics when a user is set.
        /// </summary>
        void RoomRecorder.IEvents.OnBaseInfoUpdated(RoomRecorder EventRoom, bool FirstTime)
        {
            var ftasks = this.TaskList.Where(t => t.Url == EventRoom.Url);
            if (ftasks.Count() == 0)
                return;
            var ftask = ftasks.First();
            if (FirstTime)
            {
                if (AppHelper.Instance.CurrentUser != null)
                {
                    StatisticsUtil.AddTask(AppHelper.Instance.CurrentUser.uid, EventRoom.PlatformID, EventRoom.BaseInfo.room_id);
                }
            }

            ftask.Title = EventRoom.BaseInfo.room_name;
            ftask.Anchor = EventRoom.BaseInfo.anchor_nick;
            if (ftask.TaskStatus != Models.TaskStatus.Running && ftask.TaskStatus != Models.TaskStatus.Stopping)
            {
                ftask.TaskStatus = ftask.RoomStatus == RoomStatus.Living ? Models.TaskStatus.Running : Models.TaskStatus.Todo;
            }
            ftask.RoomStatus = EventRoom.BaseInfo.liveStatus == LiveStatus.Online ? RoomStatus.Living : RoomStatus.Looping;
            ftask.Logs.Add("获取直播间信息...");
            ftask.Logs.Add($"主播: {ftask.Anchor}");
            ftask.Logs.Add($"直播间: {ftask.Title}");
            if (!EventRoom.Recording)
            {
                // Only rooms that are not recording report here, so an active recording is not
                // overwritten with a default snapshot.
                this.Progress?.Report(new VideoRecorderProgressData() { EventRoom = EventRoom });
            }
            if (ftask.TaskStatus == Models.TaskStatus.Todo)
            {
                ftask.TaskStatus = Models.TaskStatus.Prepared;
            }
        }

        /// <summary>
        /// A failed lookup marks the task Error; the report carries RetriedCount 1 and no status.
        /// </summary>
        void RoomRecorder.IEvents.OnBaseInfoUpdateFailed(RoomRecorder EventRoom)
        {
            var ftasks = this.TaskList.Where(t => t.Url == EventRoom.Url);
            if (ftasks.Count() == 0)
                return;
            var ftask = ftasks.First();
            ftask.Title = "获取失败";
            ftask.TaskStatus = Models.TaskStatus.Error;
            this.Progress?.Report(new VideoRecorderProgressData() { EventRoom = EventRoom, RetriedCount = 1 });
        }

        void RoomRecorder.IEvents.OnLivingStateUpdated(RoomRecorder EventRoom)
        {
            var ftasks = this.TaskList.Where(t => t.Url == EventRoom.Url);
            if (ftasks.Count() == 0)
                return;
            var ftask = ftasks.First();
            ftask.RoomStatus = EventRoom.BaseInfo.liveStatus == LiveStatus.Online ? RoomStatus.Living : RoomStatus.Looping;
        }

        /// <summary>
        /// Maps recorder states onto the task. Stopped only reports progress, because OnStopped
        /// sets the status. Loop, Remove and GetLivingInfo change nothing.
        /// </summary>
        void RoomRecorder.IEvents.OnStatusChanged(RoomRecorder EventRoom, RoomRecorder.RoomStatus NewStatus)
        {
            var ftasks = this.TaskList.Where(t => t.Url == EventRoom.Url);

            if (ftasks.Count() == 0)
                return;

            var ftask = ftasks.First();

            switch (NewStatus)
            {
                case RoomRecorder.RoomStatus.Prepared:
                    ftask.TaskStatus = Models.TaskStatus.Running;
                    ftask.Logs.Add("等待直播间开播...");
                    break;
                case RoomRecorder.RoomStatus.Living:
                    this.Progress?.Report(new VideoRecorderProgressData() { EventRoom = EventRoom, Status = RecorderStatus.Running });
                    ftask.TaskStatus = Models.TaskStatus.Running;
                    ftask.Logs.Add("开始录制...");
                    break;
                case RoomRecorder.RoomStatus.Stopped:
                    Progress?.Report(new VideoRecorderProgressData(EventRoom, RecorderStatus.Stoping));
                    break;
                case RoomRecorder.RoomStatus.Error:
                    // An error pauses the task back to Prepared. The segment count is sent to
                    // statistics before Size and Count are cleared to 0.
                    ftask.TaskStatus = Models.TaskStatus.Prepared;
                    ftask.Logs.Add($"视频录制已暂停.");
                    if (AppHelper.Instance.CurrentUser != null)
                    {
                        if (roomRecorders[ftask.Url].BaseInfo != null)
                        {
                            StatisticsUtil.RecordEnd(AppHelper.Instance.CurrentUser.uid, roomRecorders[ftask.Url].PlatformID, roomRecorders[ftask.Url].BaseInfo.room_id,ftask.Count);
                        }
                    }
                    ftask.Size = 0;
                    ftask.Count = 0;
                    break;
                case RoomRecorder.RoomStatus.Loop:
                case RoomRecorder.RoomStatus.Remove:
                case RoomRecorder.RoomStatus.GetLivingInfo:
                    break;
            }
        }

        /// <summary>
        /// Needs a task with the recorder's URL, because First throws on no match. Each new file
        /// adds one to Count and becomes CurrentVideo. GUID and RecordTime are set only when a user
        /// is signed in.
        /// </summary>
        Stream RoomRecorder.IEvents.OnCreateFile(RoomRecorder EventRoom)
        {
            var task = this.TaskList.Where(t => t.Url == EventRoom.Url).First();
            var recordVideo = new RecordVideo()
            {
                PlatformId = EventRoom.PlatformID,
                RoomId = EventRoom.BaseInfo.room_id,
                RoomTitle = EventRoom.BaseInfo.room_name,
                RoomUrl = EventRoom.BaseInfo.room_url,
                Anchor = EventRoom.BaseInfo.anchor_nick,
                RecordStart = DateTime.Now,
            };
            if (AppHelper.Instance.CurrentUser != null)
            {
                recordVideo.GUID = Guid.NewGuid().ToString();
                recordVideo.RecordTime = DateTime.UtcNow;
                StatisticsUtil.VideoCreate(AppHelper.Instance.CurrentUser.uid, EventRoom.PlatformID, EventRoom.BaseInfo.room_id,recordVideo.GUID);
            }
            task.Count += 1;
            task.Videos.Add(recordVideo);
            task.CurrentVideo = recordVideo;

            var fileDir = AppHelper.Instance.GetFilePath(recordVideo.PlatformId, recordVideo.Anchor);
            if (!Directory.Exists(fileDir))
            {
                Directory.CreateDirectory(fileDir);
            }
            // An 18-digit local timestamp down to ten-thousandths of a second, shared by the .TS
            // file written now and the .mp4 path stored in RecordPath.
            var fileName = DateTime.Now.ToString("yyyyMMddHHmmssffff");
            recordVideo.RecordPath = Path.Combine(fileDir, $"{fileName}.mp4");
            // The caller owns the returned stream, and OnCloseFile flushes and disposes it.
            return new FileStream(Path.Combine(fileDir, $"{fileName}.TS"), FileMode.Create);
        }

        /// <summary>
        /// Finishes the segment that OnCreateFile opened. An exception from flushing or disposing
        /// is swallowed, and the finally block still completes the record.
        /// </summary>
        void RoomRecorder.IEvents.OnCloseFile(RoomRecorder EventRoom, Stream fileStream)
        {
            try
            {
                // An empty file undoes the Count increment made in OnCreateFile.
                if (fileStream.Length == 0)
                {
                    // The task may have been removed while the segment was written.
                    var emptyTask = this.TaskList.FirstOrDefault(t => t.Url == EventRoom.Url);
                    if (emptyTask != null)
                        emptyTask.Count -= 1;
                }
                fileStream.Flush();
                fileStream.Dispose();
            }
            catch (Exception) { }
            finally
            {
                var tasks = this.TaskList.Where(t => t.Url == EventRoom.Url);
                if (tasks.Count() > 0)
                {
                    var task = tasks.First();
                    task.Logs.Add("正在保存录制的视频...");
                    // TotalSize takes task.Size, which adds up across files and is cleared only in
                    // the Error case, so it is the task's running total rather than this file's
                    // size.
                    var recordVideo = task.CurrentVideo;
                    recordVideo.RecordEnd = DateTime.Now;
                    recordVideo.RoomTitle = EventRoom.BaseInfo.room_name;
                    recordVideo.Anchor = EventRoom.BaseInfo.anchor_nick;
                    recordVideo.RoomId = EventRoom.BaseInfo.room_id;
                    recordVideo.TotalSize = task.Size;
                    App.ConvertQueue.Add(recordVideo);
                    task.Logs.Add("保存完成.");
                    // Clearing CurrentVideo stops OnDownloadProgress from adding to task.Size
                    // until the next file opens.
                    task.CurrentVideo = null;
                }
            }
        }

        /// <summary>
        /// Returning to Prepared lets Start begin recording again.
        /// </summary>
        void RoomRecorder.IEvents.OnStopped(RoomRecorder roomRecorder)
        {
            if (this.TaskList.Where(t => t.Url == roomRecorder.Url).Count() > 0)
            {
                this.TaskList.Where(t => t.Url == roomRecorder.Url).First().TaskStatus = Models.TaskStatus.Prepared;
            }
        }

        void RoomRecorder.IEvents.OnLog(string message)
        {
        }

        void RoomRecorder.IEvents.OnError(RoomRecorder EventRoom, Exception e)
        {
        }
        
        /// <summary>
        /// Every chunk counts toward downLoadSize, but task.Size grows only while a video is open;
        /// totalDuration is not used.
        /// </summary>
        void RoomRecorder.IEvents.OnDownloadProgress(RoomRecorder EventRoom, long received, float totalDuration)
        {
            var task = this.TaskList.Where(t => t.Url == EventRoom.Url).First();
            downLoadSize += received;
            if (task.CurrentVideo != null)
            {
                task.Size += received;
            }
        }
    }
}
