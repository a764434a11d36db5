/*
 * Downloads the barrage (danmaku) comments for a recorded video and saves them as a CSV beside the
 * video file. The code first asks the API for a data URL covering the recording's start and end
 * timestamps, then downloads the CSV it points to. Each line's time is rewritten as an offset from
 * the recording start. The outcome is stored in the database and returned as a state: 0 on API
 * refusal or any exception, 2 on empty content, 3 once the file is written. The two
 * DownloadBarrage extensions run this on the thread pool and push the state to the matching view
 * model.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using VODRecorder2;
using VODRecorder2.db;
using VODRecorder2.Models;
using Newtonsoft;
using VODRecorder2.ViewModel;
using System.Collections.Generic;

namespace VODRecorder2.Core
{
    public static class BarrageExpansion
    {
        private static string API_BARRAGE_TOKEN = "/api/youmeng/getCsvDanmaku";

        /// <summary>
        /// 下载弹幕
        /// </summary>
        /// <param name="video">视频</param>
        /// <returns>弹幕下载状态 1 -> 3</returns>
        private static int Download(RecordVideo video)
        {
            using (var client = new HttpClient())
            {
                try
                {
                    var startTimeStamp = video.RecordStart.ToTimeStamp();
                    var endTimeStamp = video.RecordEnd.ToTimeStamp();
                    var url = $"{ApiHelper.Instance.ApiAddress}{API_BARRAGE_TOKEN}?platformId={video.PlatformId}&roomId={video.RoomId}&stTime={startTimeStamp}&endTime={endTimeStamp}";
                    var ret = client.GetAsync(url).Result.Content.ReadAsStringAsync().Result;
                    var dic = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, string>>(ret);
                    // Only a code of "100" counts as success, and then the data value is the
                    // second URL to fetch; any other reply sets state 0 after a two second pause.
                    if (dic.ContainsKey("code") && dic["code"] == "100")
                    {
                        url = dic["data"];
                    }
                    else
                    {
                        Task.Delay(2000).Wait();
                        DBHelper.Instance().ChangeBState(video.Id, 0);
                        return 0;
                    }

                    ret = client.GetAsync(url).Result.Content.ReadAsStringAsync().Result;
                    if (ret.IsNullOrEmpty())
                    {
                        Task.Delay(1000).Wait();
                        DBHelper.Instance().ChangeBState(video.Id, 2);
                        return 2;
                    }
                    var value = string.Empty;
                    foreach (var l in ret.Split('\n'))
                    {
                        if (!string.IsNullOrEmpty(l))
                        {
                            try
                            {
                                // The first field is parsed as a date and time and made relative
                                // to RecordStart; a comment 90 seconds after the start becomes
                                // "\"00:01:30\",<second field>". Only the second comma field is
                                // kept, and lines that fail to parse are skipped without stopping
                                // the loop.
                                var t = DateTime.Parse(@l.Split(',')[0].Replace("\"", "").Trim()) - video.RecordStart;
                                value += $"\"{t.ToString()}\",{l.Split(',')[1]}\n";
                            }
                            catch (Exception e)
                            {
                            }
                        }
                    }
                    // The CSV takes the video's name with a .csv extension in the same folder, so
                    // "dir\\clip.mp4" gives "dir\\clip.csv"; an existing file is deleted and
                    // rewritten.
                    var path = Path.Combine(Path.GetDirectoryName(video.RecordPath), Path.GetFileNameWithoutExtension(video.RecordPath) + ".csv");

                    if (File.Exists(path))
                        File.Delete(path);

                    File.WriteAllText(path, value);
                    DBHelper.Instance().ChangeBState(video.Id, 3);
                    return 3;
                }
                catch (Exception e)
                {
                    Task.Delay(1000).Wait();
                    DBHelper.Instance().ChangeBState(video.Id, 0);
                    return 0;
                }
            }
        }
        public static void DownloadBarrage(this RecordVideoViewModel video)
        {
            Task.Run(() =>
            {
                // The state is written onto the view model's RecordVideo, and ChangeBStatus is
                // then called from the background thread.
                video.RecordVideo.BarrageState = Download(video.RecordVideo);
                video.ChangeBStatus();
            });
        }
        public static void DownloadBarrage(this RecordVideo video)
        {
            Task.Run(() =>
            {
                var state = Download(video);
                // The view model is found by record Id among the loaded RecordVideoSource items;
                // if none is loaded, the new state exists only in the database.
                if (AppHelper.Instance.VideoManagerViewModel.VideoDetailManager.RecordVideoSource.Any(p => p.RecordVideo.Id == video.Id))
                {
                    var v = AppHelper.Instance.VideoManagerViewModel.VideoDetailManager.RecordVideoSource.First(p => p.RecordVideo.Id == video.Id);
                    v.RecordVideo.BarrageState = state;
                    v.ChangeBStatus();
                }
            });
        }
    }
}
