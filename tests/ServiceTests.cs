using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using VODRecorder2.Core;
using VODRecorder2.db;
using VODRecorder2.Models;
using VODRecorder2.ViewModel;
using Xunit;

namespace VODRecorder2.Tests
{
    /// <summary>
    /// The program's calls to the maker's services, against the stand-in.
    /// </summary>
    public class ServiceTests
    {
        /// <summary>
        /// Collects progress reports on the reporting thread, in order.
        /// </summary>
        private class Reports : IProgress<Utils.CommitClipProgressInfo>
        {
            public readonly List<Utils.CommitClipProgressInfo> All = new List<Utils.CommitClipProgressInfo>();

            public void Report(Utils.CommitClipProgressInfo value)
            {
                lock (All) All.Add(value);
            }
        }

        private static ClipVideo MakeClip(string name, bool withCover)
        {
            string path = TestEnvironment.MakeVideo(Path.Combine(AppHelper.Instance.REC_SAVE_PATH, "clips", name + ".mp4"), seconds: 8);
            if (withCover)
                File.Copy(path, Path.ChangeExtension(path, ".jpg"), true);
            return new ClipVideo { RecordPath = path, Md5 = Utils.MakeMD5(path), Duration = 8, PlatformId = 1, RoomId = 9, Anchor = "上传主播" + name, RoomTitle = "t", RoomUrl = "https://www.huya.com/9" };
        }

        [Fact]
        public async Task CommitClipUploadsTheClipAndItsCoverAndListsItOnce()
        {
            var user = TestEnvironment.SignIn("uploader");
            var clip = MakeClip("upload", withCover: true);
            var reports = new Reports();

            Assert.True(await Utils.CommitClip(user.uid, clip, "我的片段", reports));
            var done = reports.All.Last();
            Assert.Equal(Utils.CommitClipProgressData.Done, done.Status);
            Assert.Equal("我的片段", done.title);
            Assert.Contains(reports.All, r => r.Status == Utils.CommitClipProgressData.ClipUploading);
            Assert.Contains(reports.All, r => r.Status == Utils.CommitClipProgressData.ScreenshotUploding);
            Assert.True(new FileInfo(clip.RecordPath).Length > Util.Http.UploadFrameBytes);
            Assert.Empty(Utils.UploadClipVideoList);

            var month = DateTime.Now.ToString("yyyy-MM");
            var listed = await Utils.GetUploadedVideoListAsync(user.uid, month, "upload");
            Assert.Equal(done.Code, listed.Single().id);
            Assert.Equal("我的片段", listed.Single().title);
            Assert.Empty(await Utils.GetUploadedVideoListAsync(user.uid, month, "someone else"));
            Assert.Empty(await Utils.GetUploadedVideoListAsync("another user", "", ""));
            var months = await Utils.GetClipVideoUploadDateAsync(user.uid);
            Assert.Equal(month, months.Single().vmonth);

            // The same clip a second time is reported as already uploaded.
            var again = new Reports();
            Assert.False(await Utils.CommitClip(user.uid, clip, "我的片段", again));
            Assert.Equal(Utils.CommitClipProgressData.AlreadyUploaded, again.All.Last().Status);
        }

        [Fact]
        public async Task ClipWithoutItsCoverIsNotSent()
        {
            var user = TestEnvironment.SignIn("uploader2");
            var clip = MakeClip("nocover", withCover: false);
            var reports = new Reports();

            Assert.False(await Utils.CommitClip(user.uid, clip, "x", reports));
            Assert.Equal(Utils.CommitClipProgressData.ScreenshotNotFound, reports.All.Single().Status);
            Assert.Empty(await Utils.GetUploadedVideoListAsync(user.uid, "", ""));
        }

        [Fact]
        public async Task CommitOfAnIncompleteUploadFails()
        {
            var user = TestEnvironment.SignIn("uploader3");
            var clip = MakeClip("tampered", withCover: true);
            clip.Md5 = "00000000000000000000000000000000";
            var reports = new Reports();

            Assert.False(await Utils.CommitClip(user.uid, clip, "x", reports));
            Assert.Equal(Utils.CommitClipProgressData.CommitFailed, reports.All.Last().Status);
        }

        [Fact]
        public void AccountRoomsAreAddedListedAndDeletedPerUser()
        {
            TestEnvironment.SignIn("rooms");
            var rooms = RoomInfoHelper.Instance;
            rooms.Add(new RoomInfoHelper.RoomInfo { platform_id = "1", room_num = "11", url = "https://www.huya.com/11?a=1&b=2" });
            rooms.Add(new RoomInfoHelper.RoomInfo { platform_id = "2", room_num = "22", url = "https://www.douyu.com/22" });
            Assert.Equal(new[] { "https://www.huya.com/11?a=1&b=2", "https://www.douyu.com/22" }, rooms.GetList().Select(r => r.url));

            rooms.Delete("https://www.huya.com/11?a=1&b=2");
            var left = rooms.GetList().Single();
            Assert.Equal("22", left.room_num);
            Assert.Equal("rooms", left.user_id);

            TestEnvironment.SignIn("rooms-other");
            Assert.Empty(rooms.GetList());
        }

        [Fact]
        public async Task ChatOfARecordingIsDownloadedBesideItOrRefused()
        {
            TestEnvironment.SignIn();
            var start = DateTime.Now.AddSeconds(-1);
            using (var client = new HttpClient())
            using (var live = await client.GetStreamAsync("http://127.0.0.1:18081/live?room=6601"))
            {
                var buffer = new byte[4096];
                var clock = System.Diagnostics.Stopwatch.StartNew();
                while (clock.Elapsed.TotalSeconds < 3 && await live.ReadAsync(buffer, 0, buffer.Length) > 0) { }
            }
            var video = new RecordVideo { RoomId = 6601, PlatformId = 1, Anchor = "chat", RecordStart = start, RecordEnd = DateTime.Now.AddSeconds(1), RecordPath = Path.Combine(AppHelper.Instance.REC_SAVE_PATH, "chat", "v.mp4") };
            Directory.CreateDirectory(Path.GetDirectoryName(video.RecordPath));
            DBHelper.Instance().SaveData(ref video, DBHelper.TABLE_RECORDVIDEO);
            var item = new RecordVideoViewModel(video, null);

            item.DownloadBarrage();
            TestEnvironment.WaitFor(() => DBHelper.Instance().QueryRecordVideos($"where Id={video.Id}").Single().BarrageState == 3);
            var lines = File.ReadAllLines(Path.Combine(AppHelper.Instance.REC_SAVE_PATH, "chat", "v.csv"));
            Assert.True(lines.Length >= 2);
            Assert.Matches("^\"00:00:0\\d(\\.\\d+)?\",\"弹幕 0\"$", lines[0]);

            var unknown = new RecordVideo { RoomId = 6602, RecordStart = start, RecordEnd = DateTime.Now, RecordPath = video.RecordPath };
            DBHelper.Instance().SaveData(ref unknown, DBHelper.TABLE_RECORDVIDEO);
            DBHelper.Instance().ChangeBState(unknown.Id, 1);
            new RecordVideoViewModel(unknown, null).DownloadBarrage();
            TestEnvironment.WaitFor(() => DBHelper.Instance().QueryRecordVideos($"where Id={unknown.Id}").Single().BarrageState == 0);
        }

        [Fact]
        public void StatisticsEventReachesTheServer()
        {
            TestEnvironment.SignIn();
            StatisticsUtil.RecordEnd("stats-user", 2, 77, 3);
            TestEnvironment.WaitFor(() => TestEnvironment.ServerLog.Any(l => l.Contains("user_id=stats-user")));
            var sent = TestEnvironment.ServerLog.Single(l => l.Contains("user_id=stats-user"));
            Assert.StartsWith("GET " + Utils.STATISTICS_URL + "?", sent);
            Assert.Contains("event_type=4&", sent);
            Assert.Contains("room_id=77&", sent);
            Assert.EndsWith("video_count=3", sent);
        }
    }
}
