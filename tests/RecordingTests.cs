using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using VODRecorder2.Core;
using VODRecorder2.Models;
using Xunit;

namespace VODRecorder2.Tests
{
    /// <summary>
    /// VideoRecorder2 as MainWindow joins it: a task list, AddRoom, Start, Stop.
    /// </summary>
    public class RecordingTests
    {
        [Fact]
        public void RecordingWritesTheStreamToATsFileAndStopReturnsToPrepared()
        {
            TestEnvironment.SignIn();
            var tasks = new ObservableCollection<RecordingTask>();
            var recorder = new VideoRecorder2(tasks);
            var task = new RecordingTask("https://www.huya.com/5501") { PlatformName = "虎牙" };
            tasks.Add(task);
            recorder.AddRoom(task);

            TestEnvironment.WaitFor(() => task.TaskStatus == TaskStatus.Prepared && task.Anchor != null);
            Assert.Equal("主播5501", task.Anchor);
            Assert.Equal("直播间5501", task.Title);
            Assert.Equal(RoomStatus.Living, task.RoomStatus);

            recorder.Start(task);
            TestEnvironment.WaitFor(() => task.Size > 100000);
            Assert.Equal(TaskStatus.Running, task.TaskStatus);
            Assert.True(recorder.GetRecording());
            Assert.Equal(1, recorder.getRecordingCount());
            Assert.True(recorder.downLoadSize >= task.Size);
            Assert.Equal(1, task.Count);

            string folder = AppHelper.Instance.GetFilePath(1, "主播5501");
            Assert.Equal(Path.Combine(AppHelper.Instance.REC_SAVE_PATH, "虎牙-主播5501"), folder);
            var file = new FileInfo(Path.ChangeExtension(task.CurrentVideo.RecordPath, ".TS"));
            Assert.Equal(folder, file.DirectoryName);
            Assert.True(file.Length > 0);
            Assert.Equal(0x47, File.ReadAllBytes(file.FullName)[0]);

            recorder.Stop(task);
            TestEnvironment.WaitFor(() => task.TaskStatus == TaskStatus.Prepared);
            Assert.False(recorder.GetRecording());
            Assert.Contains("开始录制...", task.Logs);
            recorder.RemoveRoom(task.Url);
        }

        [Fact]
        public void RoomsThatCannotBeRecordedAreMarkedAndNeverStart()
        {
            TestEnvironment.SignIn();
            var tasks = new ObservableCollection<RecordingTask>();
            var recorder = new VideoRecorder2(tasks);
            var task = new RecordingTask("https://www.douyu.com/nobody");
            tasks.Add(task);

            TestEnvironment.WaitFor(() => task.TaskStatus == TaskStatus.Error);
            Assert.Equal("获取失败", task.Title);
            recorder.RemoveRoom(task.Url);

            // A URL of no known platform gets no recorder, and starting it does nothing.
            var unknown = new RecordingTask("https://example.com/live/1");
            tasks.Add(unknown);
            Assert.Equal("输入的链接暂时没有提供直播录像.", unknown.Title);
            recorder.Start(unknown);
            Assert.False(recorder.GetRecording());
        }
    }
}
