using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using VODRecorder2.db;
using VODRecorder2.Models;
using Xunit;

namespace VODRecorder2.Tests
{
    public class ClipListTests
    {
        [Fact]
        public void EachClipDayIsListedOnceAndFindsItsClips()
        {
            TestEnvironment.Start();
            var db = DBHelper.Instance();
            var saved = new List<long>();
            foreach (var made in new[] { new DateTime(2025, 5, 1, 9, 0, 0), new DateTime(2025, 5, 1, 18, 0, 0), new DateTime(2025, 5, 3, 9, 0, 0) })
            {
                var clip = new ClipVideo { Anchor = "clip-day", RecordStart = new DateTime(2025, 4, 30), ClipDate = made };
                db.SaveData(ref clip, DBHelper.TABLE_CLIPVIDEO);
                saved.Add(clip.Id);
            }

            var days = db.QueryClipVideoStartDate();
            Assert.Equal(days.Distinct(), days);
            Assert.Equal(days.OrderByDescending(d => d), days);
            Assert.DoesNotContain("2025-04-30", days);
            // The filter LoadLocalClipVideo builds for a listed day.
            foreach (var day in new[] { "2025-05-01", "2025-05-03" })
            {
                Assert.Contains(day, days);
                var clips = db.QueryDatas<ClipVideo>(DBHelper.TABLE_CLIPVIDEO, $"WHERE ClipDate like '%{day}%' AND  Anchor like '%clip-day%' ORDER BY ClipDate DESC");
                Assert.Equal(day == "2025-05-01" ? 2 : 1, clips.Count);
            }
            saved.ForEach(id => db.DeleteDataById(id, DBHelper.TABLE_CLIPVIDEO));
        }

        [Fact]
        public void KillThreadEndsEventsThatGetNoAnswer()
        {
            TestEnvironment.Start();
            var silent = new TcpListener(IPAddress.Loopback, 0);
            silent.Start();
            string statisticsUrl = Utils.STATISTICS_URL;
            try
            {
                Utils.STATISTICS_URL = $"http://127.0.0.1:{((IPEndPoint)silent.LocalEndpoint).Port}/statistics";
                StatisticsUtil.LoginOut("waiting");
                var sending = StatisticsUtil.ThreadList.ToList();
                Assert.Contains(sending, t => t.IsAlive);

                StatisticsUtil.KillThread();
                TestEnvironment.WaitFor(() => sending.All(t => !t.IsAlive), 5);
                Assert.Empty(StatisticsUtil.ThreadList);
            }
            finally
            {
                Utils.STATISTICS_URL = statisticsUrl;
                silent.Stop();
            }
        }
    }
}
