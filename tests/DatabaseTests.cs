using System;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using VODRecorder2.Core;
using VODRecorder2.db;
using VODRecorder2.Models;
using Xunit;

namespace VODRecorder2.Tests
{
    public class DatabaseTests
    {
        private static object Scalar(string sql)
        {
            using (var conn = new SQLiteConnection($"Data Source={TestEnvironment.DbPath}"))
            {
                conn.Open();
                var cmd = conn.CreateCommand();
                cmd.CommandText = sql;
                return cmd.ExecuteScalar();
            }
        }

        [Fact]
        public void NewDatabaseGetsItsTablesAndOneConfigRow()
        {
            TestEnvironment.Start();
            TestEnvironment.ReopenDatabase(delete: true);
            AppHelper.AppStart();

            Assert.True(File.Exists(TestEnvironment.DbPath));
            foreach (var table in new[] { DBHelper.TABLE_RECORDVIDEO, DBHelper.TABLE_RECORDVIDEO_EXT, DBHelper.TABLE_CLIPVIDEO, DBHelper.TABLE_TASK })
            {
                Assert.Equal(0L, Convert.ToInt64(Scalar($"select count(1) from {table}")));
            }
            Assert.Equal(1L, Convert.ToInt64(Scalar($"select count(1) from {DBHelper.TABLE_CONFIG}")));
            Assert.Equal(2L, Convert.ToInt64(Scalar($"select VERSION from {DBHelper.TABLE_CONFIG}")));
            // With no stored record folder, the folder beside the program is used.
            Assert.Equal(DBNull.Value, Scalar($"select RecPath from {DBHelper.TABLE_CONFIG}"));
            Assert.Equal(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "泡面番视频下载"), AppHelper.Instance.REC_SAVE_PATH);
            Assert.Null(AppHelper.Instance.CurrentUser);
        }

        [Fact]
        public void VersionOneDatabaseGetsItsSlashDatesRewritten()
        {
            TestEnvironment.Start();
            TestEnvironment.ReopenDatabase(delete: true);
            SQLiteConnection.CreateFile(TestEnvironment.DbPath);
            using (var conn = new SQLiteConnection($"Data Source={TestEnvironment.DbPath}"))
            {
                conn.Open();
                var cmd = conn.CreateCommand();
                cmd.CommandText =
                    "CREATE TABLE TABLE_RECORDVIDEO (Id INTEGER PRIMARY KEY AUTOINCREMENT, RoomId INTEGER, PlatformId INTEGER, RoomUrl TEXT, RecordPath TEXT, RoomTitle TEXT, TotalSize INTEGER, Duration REAL, Anchor TEXT, RecordStart TEXT, RecordEnd TEXT, Md5 TEXT);" +
                    "CREATE TABLE TABLE_CLIPVIDEO (Id INTEGER PRIMARY KEY AUTOINCREMENT, RoomId INTEGER, PlatformId INTEGER, RoomUrl TEXT, RecordPath TEXT, RoomTitle TEXT, TotalSize INTEGER, Duration REAL, Anchor TEXT, RecordStart TEXT, RecordEnd TEXT, Title TEXT, VideoId TEXT, UploadStatus INTEGER, UploadedSize INTEGER, UploadDate TEXT, Md5 TEXT, ClipDate TEXT, Status INTEGER);" +
                    "CREATE TABLE TABLE_CONFIG (Id INTEGER PRIMARY KEY AUTOINCREMENT, VERSION INTEGER DEFAULT(1), UserInfo TEXT, RecPath Text);" +
                    "CREATE TABLE TABLE_TASK (Id INTEGER PRIMARY KEY AUTOINCREMENT, Url TEXT UNIQUE);" +
                    "INSERT INTO TABLE_CONFIG (VERSION, RecPath) VALUES (1, '/old/path');" +
                    "INSERT INTO TABLE_RECORDVIDEO (RoomId, Anchor, RecordStart, RecordEnd) VALUES (1, 'a', '2019/3/5 14:20:00', '2019/3/5 15:00:09');" +
                    "INSERT INTO TABLE_CLIPVIDEO (RoomId, Anchor, RecordStart, RecordEnd, ClipDate, UploadDate) VALUES (1, 'a', '2019/3/5 14:20:00', '2019/3/5 15:00:09', '2019/3/6 8:01:02', '');";
                cmd.ExecuteNonQuery();
            }

            // An upgrade step that fails is reported, and the database keeps its old version.
            Scalar("CREATE TRIGGER hold BEFORE UPDATE ON TABLE_RECORDVIDEO BEGIN SELECT RAISE(ABORT, 'held'); END");
            Assert.Throws<SQLiteException>(() => DBHelper.Instance());
            Assert.Equal(1L, Convert.ToInt64(Scalar("select VERSION from TABLE_CONFIG")));
            Scalar("DROP TRIGGER hold");

            DBHelper.Instance();

            Assert.Equal("2019-03-05 14:20:00", Scalar("select RecordStart from TABLE_RECORDVIDEO"));
            Assert.Equal("2019-03-05 15:00:09", Scalar("select RecordEnd from TABLE_RECORDVIDEO"));
            Assert.Equal("2019-03-06 08:01:02", Scalar("select ClipDate from TABLE_CLIPVIDEO"));
            Assert.Equal("", Scalar("select UploadDate from TABLE_CLIPVIDEO"));
            Assert.Equal(2L, Convert.ToInt64(Scalar("select VERSION from TABLE_CONFIG")));
            Assert.Equal(0L, Convert.ToInt64(Scalar("select count(1) from TABLE_RECORDVIDEO_EXT")));
            Assert.Equal("/old/path", DBHelper.Instance().QueryRecPath());

            TestEnvironment.ReopenDatabase(delete: true);
            AppHelper.AppStart();
        }

        [Fact]
        public void TaskUrlsAreSavedOnceListedAndDeletedOneByOne()
        {
            TestEnvironment.Start();
            var db = DBHelper.Instance();
            db.SaveTaskUrl("https://www.huya.com/123");
            db.SaveTaskUrl("https://www.huya.com/1234");
            db.SaveTaskUrl("https://www.huya.com/123");
            Assert.Single(db.QueryTaskUrls(), "https://www.huya.com/123");

            // A task whose URL contains the deleted one stays.
            db.DeleteTaskUrl("https://www.huya.com/123");
            Assert.DoesNotContain("https://www.huya.com/123", db.QueryTaskUrls());
            Assert.Contains("https://www.huya.com/1234", db.QueryTaskUrls());
            db.DeleteTaskUrl("https://www.huya.com/1234");
        }

        [Fact]
        public void UserAndRecordPathAreStoredApartAndSignOutClearsTheUser()
        {
            TestEnvironment.Start();
            var db = DBHelper.Instance();
            var user = new UserInfo { uid = "42", access_token = "AbC", refresh_token = "XyZ", nickName = "名字" };
            db.UpdateUser_RecPath(JsonConvert.SerializeObject(user), null);
            db.UpdateUser_RecPath(null, "/records/here");

            var read = db.QueryUserInfo();
            Assert.Equal("42", read.uid);
            Assert.Equal("XyZ", read.refresh_token);
            Assert.Equal("名字", read.nickName);
            Assert.Equal("/records/here", db.QueryRecPath());

            db.UpdateUser_RecPath("", null);
            Assert.Null(db.QueryUserInfo());
            Assert.Equal("/records/here", db.QueryRecPath());
            db.UpdateUser_RecPath(null, AppHelper.Instance.REC_SAVE_PATH);
        }

        [Fact]
        public void ClipVideoRoundTripsWithItsEnumAndNullableDate()
        {
            TestEnvironment.Start();
            var db = DBHelper.Instance();
            var clip = new ClipVideo
            {
                RoomId = 7,
                PlatformId = 2,
                Anchor = "主播",
                Title = "它's 标题",
                RecordStart = new DateTime(2026, 1, 2, 3, 4, 5),
                ClipDate = new DateTime(2026, 1, 3, 10, 0, 0),
                TotalSize = 1234,
                Duration = 1.5f,
                Md5 = "ABC",
            };
            db.SaveData(ref clip, DBHelper.TABLE_CLIPVIDEO);
            Assert.True(clip.Id > 0);

            var read = db.QueryDatas<ClipVideo>(DBHelper.TABLE_CLIPVIDEO, $"where Id = {clip.Id}").Single();
            Assert.Equal(UploadStatus.NotUploaded, read.UploadStatus);
            Assert.Null(read.UploadDate);
            Assert.Equal("它's 标题", read.Title);
            Assert.Equal(clip.RecordStart, read.RecordStart);
            Assert.Equal(1234UL, read.TotalSize);
            Assert.Equal(1.5f, read.Duration);

            read.UploadStatus = UploadStatus.Uploaded;
            read.UploadDate = new DateTime(2026, 2, 1, 12, 0, 0);
            read.VideoId = "99";
            db.UpdateDataById(read, DBHelper.TABLE_CLIPVIDEO);

            var updated = db.QueryDatas<ClipVideo>(DBHelper.TABLE_CLIPVIDEO, $"where Id = {clip.Id}").Single();
            Assert.Equal(UploadStatus.Uploaded, updated.UploadStatus);
            Assert.Equal(new DateTime(2026, 2, 1, 12, 0, 0), updated.UploadDate);
            Assert.Equal("99", updated.VideoId);
            db.DeleteDataById(clip.Id, DBHelper.TABLE_CLIPVIDEO);
        }

        [Fact]
        public void MemoAndBarrageStateAreUpsertedAndAnInterruptedDownloadIsReset()
        {
            TestEnvironment.Start();
            var db = DBHelper.Instance();
            var first = new RecordVideo { RoomId = 5, Anchor = "a", RecordStart = DateTime.Now, RecordEnd = DateTime.Now };
            var second = new RecordVideo { RoomId = 5, Anchor = "b", RecordStart = DateTime.Now, RecordEnd = DateTime.Now };
            db.SaveData(ref first, DBHelper.TABLE_RECORDVIDEO);
            db.SaveData(ref second, DBHelper.TABLE_RECORDVIDEO);

            db.ChangeMemo(first.Id, "备注'1");
            db.ChangeBState(first.Id, 3);
            db.ChangeBState(second.Id, 1);
            db.ChangeMemo(second.Id, "备注2");

            var videos = db.QueryRecordVideos($"where Id in ({first.Id},{second.Id}) order by Id");
            Assert.Equal(new[] { "备注'1", "备注2" }, videos.Select(v => v.Memo));
            Assert.Equal(new[] { 3, 1 }, videos.Select(v => v.BarrageState));
            Assert.Equal(1L, Convert.ToInt64(Scalar($"select count(1) from TABLE_RECORDVIDEO_EXT where RecordVideoId={first.Id}")));

            db.ErrorBState();
            Assert.Equal(new[] { 3, 0 }, db.QueryRecordVideos($"where Id in ({first.Id},{second.Id}) order by Id").Select(v => v.BarrageState));
            db.DeleteDataById(first.Id, DBHelper.TABLE_RECORDVIDEO);
            db.DeleteDataById(second.Id, DBHelper.TABLE_RECORDVIDEO);
        }
    }
}
