using System;
using System.IO;
using System.Linq;
using VODRecorder2.db;
using VODRecorder2.Models;
using VODRecorder2.ViewModel;
using Xunit;

namespace VODRecorder2.Tests
{
    /// <summary>
    /// The video manager tab's view models, over recordings saved as the convert loop saves them.
    /// </summary>
    public class VideoManagerTests
    {
        private static RecordVideo Save(long room, int platform, string anchor, string title, DateTime start)
        {
            var video = new RecordVideo { RoomId = room, PlatformId = platform, RoomUrl = $"https://x/{room}", Anchor = anchor, RoomTitle = title, RecordStart = start, RecordEnd = start.AddMinutes(30) };
            DBHelper.Instance().SaveData(ref video, DBHelper.TABLE_RECORDVIDEO);
            return video;
        }

        [Fact]
        public void RoomsAreListedByPlatformAndAnchorAndOpenToTheirVideosByDayAndText()
        {
            TestEnvironment.SignIn();
            TestEnvironment.ReopenDatabase(delete: true);
            Core.AppHelper.AppStart();
            TestEnvironment.SignIn();
            Save(901, 1, "甲主播", "早场", new DateTime(2026, 3, 1, 9, 0, 0));
            Save(901, 1, "甲主播", "晚场", new DateTime(2026, 3, 2, 20, 0, 0));
            Save(902, 2, "乙主播", "午场", new DateTime(2026, 3, 1, 12, 0, 0));

            var manager = new VideoManagerViewModel();
            var rooms = manager.VideoRoomManager;
            Assert.Equal(new long[] { 901, 902 }, rooms.RecordRoomSource.Select(r => r.RoomID));
            Assert.Equal("虎牙-甲主播", rooms.RecordRoomSource[0].PlatformName);
            Assert.Equal(2, rooms.RecordRoomSource[0].VideoCount);
            Assert.Equal("晚场", rooms.RecordRoomSource[0].RoomTitle);

            rooms.RecordPlatformSelected = rooms.RecordPlatformSource.First(p => p.Id == 2);
            Assert.Equal(new long[] { 902 }, rooms.RecordRoomSource.Select(r => r.RoomID));
            rooms.Default.Execute(null);
            rooms.Search.Execute("甲");
            Assert.Equal(new long[] { 901 }, rooms.RecordRoomSource.Select(r => r.RoomID));

            var room = rooms.RecordRoomSource.Single();
            room.ToVideoView.Execute(room);
            var videos = manager.VideoDetailManager;
            Assert.True(videos.IsShow);
            Assert.False(rooms.IsShow);
            Assert.Equal("虎牙-甲主播", videos.RoomPlatformName);
            Assert.Equal(new[] { new DateTime(2026, 3, 2), new DateTime(2026, 3, 1) }, videos.VideoDate);
            Assert.Equal(new[] { "晚场", "早场" }, videos.RecordVideoSource.Select(v => v.RecordVideo.RoomTitle));

            videos.VideoDatePickerSelected = new DateTime(2026, 3, 1);
            Assert.Equal(new[] { "早场" }, videos.RecordVideoSource.Select(v => v.RecordVideo.RoomTitle));
            videos.Default.Execute(null);
            videos.Search.Execute("晚");
            Assert.Equal(new[] { "晚场" }, videos.RecordVideoSource.Select(v => v.RecordVideo.RoomTitle));

            videos.ToRoomView.Execute(null);
            Assert.True(rooms.IsShow);
        }

        [Fact]
        public void MemoIsFoundBySearchAndADeletedVideoLeavesTheListAndTheDisk()
        {
            TestEnvironment.SignIn();
            var folder = Path.Combine(Core.AppHelper.Instance.REC_SAVE_PATH, "虎牙-丙主播");
            var kept = Save(903, 1, "丙主播", "一", new DateTime(2026, 4, 1, 9, 0, 0));
            var gone = Save(903, 1, "丙主播", "二", new DateTime(2026, 4, 2, 9, 0, 0));
            gone.RecordPath = Path.Combine(folder, "two.mp4");
            DBHelper.Instance().UpdateDataById(gone, DBHelper.TABLE_RECORDVIDEO);
            Directory.CreateDirectory(folder);
            File.WriteAllText(gone.RecordPath, "video");
            File.WriteAllText(Path.Combine(folder, "two.csv"), "chat");

            var manager = new VideoManagerViewModel();
            var room = manager.VideoRoomManager.RecordRoomSource.Single(r => r.RoomID == 903);
            room.ToVideoView.Execute(room);
            var videos = manager.VideoDetailManager;

            videos.RecordVideoSource.Single(v => v.RecordVideo.Id == kept.Id).ChangeMemo("精彩片段");
            videos.Search.Execute("精彩");
            Assert.Equal("精彩片段", videos.RecordVideoSource.Single().Memo);
            Assert.Equal(kept.Id, videos.RecordVideoSource.Single().RecordVideo.Id);

            videos.Default.Execute(null);
            videos.RecordVideoSource.Single(v => v.RecordVideo.Id == gone.Id).DeleteVideo();
            Assert.Equal(new[] { kept.Id }, videos.RecordVideoSource.Select(v => v.RecordVideo.Id));
            Assert.False(Directory.Exists(folder));
            videos.Default.Execute(null);
            Assert.Equal(new[] { kept.Id }, videos.RecordVideoSource.Select(v => v.RecordVideo.Id));
        }
    }
}
