using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Util;
using VODRecorder2.Core;
using VODRecorder2.Models;

namespace VODRecorder2
{
    public class Utils
    {
        public static string GET_ROOMINFO_HOST;//获取房间信息主机host
        public static int GET_ROOMINFO_PORT;//获取房间信息端口
        public static string GET_ROOMINFO_METHOD;//获取房间信息方法

        public static string PUT_VIDEO_URL;//通知服务器新文件提交
        public static string UPLOAD_URL;//上传文件
        public static string GET_UPLOADER_VIDEO_MONTH_LIST;//获取视频
        public static string STATISTICS_URL;//统计

        public static long UploadSize = 0;
        public static List<ClipVideo> UploadClipVideoList = new List<ClipVideo>();

        public static string REFRESH_TOKEN = "/v1/api/token";
        public static string USER_INFO = "/v1/api/userInfo";
        public static string PMF_TOOL_VER = "/lanvoza/getUpClientLastVersion";
        public static string PMF_TOOL_PAGEAGE = "/lanvoza/getUpClientDownloadUrl";

        public class CommitClipProgressInfo
        {
            public CommitClipProgressData Status;
            public string Code;
            public string title;
        }

        /// <summary>
        /// 错误码
        /// </summary>
        public enum ErrorCode
        {
            /// <summary>
            /// 无错误
            /// </summary>
            None = 0,
            /// <summary>
            /// RoomUrl错误
            /// </summary>
            ROOM_URL_ERROR = 900,
            /// <summary>
            /// 请先检查房间号
            /// </summary>
            CHECK_ROOM_ERROR = 997,
            /// <summary>
            /// 请重新设置路径。
            /// </summary>
            OPEN_FILE_ERROR = 998,
            /// <summary>
            /// 超时
            /// </summary>
            TIME_OUT = 999,
            /// <summary>
            /// 获取房间信息出错
            /// </summary>
            GET_ROOMINFO_ERROR = 1000,
            /// <summary>
            /// 获取流地址出错
            /// </summary>
            GET_LIVEURL_ERROR = 1001,
            /// <summary>
            /// 存储空间不足
            /// </summary>
            FILE_SPANCE_SALFE = 1002,
            /// <summary>
            /// 严重磁盘占用问题
            /// </summary>
            FILE_SPANCE_OVER = 1003
        }

        public enum CommitClipProgressData
        {
            FileNotFound = 0,
            ClipUploading = 1,
            ClipUploadFailed = 2,
            ScreenshotNotFound = 3,
            ScreenshotUploding = 4,
            ScreenshotUploadFailed = 5,
            Committing = 6,
            CommitFailed = 7,
            Done = 8,
            AlreadyUploaded = 9
        }

        /// <summary>
        /// Must run before any request uses these fields. A missing or non-numeric port makes
        /// int.Parse throw.
        /// </summary>
        public static void Init()
        {
            GET_ROOMINFO_HOST = ReadSetting("GET_ROOMINFO_HOST");
            GET_ROOMINFO_PORT = int.Parse(ReadSetting("GET_ROOMINFO_PORT"));
            GET_ROOMINFO_METHOD = ReadSetting("GET_ROOMINFO_METHOD");
            PUT_VIDEO_URL = ReadSetting("PUT_VIDEO_URL");
            UPLOAD_URL = ReadSetting("UPLOAD_URL");
            STATISTICS_URL = ReadSetting("STATISTICS_URL");
            GET_UPLOADER_VIDEO_MONTH_LIST = ReadSetting("GET_UPLOADER_VIDEO_MONTH_LIST");
        }

        /// <summary>
        /// 读取配置文件
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public static string ReadSetting(string key)
        {
            string result = "";
            try
            {
                // Returns null for a key that is not in appSettings, and "" only when the
                // configuration itself cannot be read.
                result = ConfigurationManager.AppSettings[key];
            }
            catch (ConfigurationErrorsException)
            {
                result = "";
            }
            return result;
        }

        /// <summary>
        /// 修改配置文件
        /// </summary>
        /// <param name="key"></param>
        /// <param name="value"></param>
        public static void AddUpdateAppSettings(string key, string value)
        {
            try
            {
                Configuration configFile = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
                var settings = configFile.AppSettings.Settings;
                if (settings[key] == null)
                {
                    settings.Add(key, value);
                }
                else
                {
                    settings[key].Value = value;
                }
                // Only the changed settings are written back to the exe config file.
                configFile.Save(ConfigurationSaveMode.Modified);
                // Without the refresh, ReadSetting would keep returning the cached old value.
                ConfigurationManager.RefreshSection(configFile.AppSettings.SectionInformation.Name);
            }
            catch (ConfigurationErrorsException)
            {
                Console.WriteLine("Error writing app settings");
            }
        }

        /// <summary>
        /// True for any string that fits in Int32. Convert.ToInt32 turns null into 0, so null also
        /// counts as a number.
        /// </summary>
        public static bool IsNumber(string oText)
        {
            try
            {
                Convert.ToInt32(oText);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// 获取错误信息
        /// </summary>
        /// <param name="code"></param>
        /// <returns></returns>
        public static string GetErrorStr(int code)
        {
            // Codes not listed here, including None, give an empty string. Room-info and
            // stream-address failures share one message.
            switch (code)
            {
                case (int)ErrorCode.ROOM_URL_ERROR:
                    {
                        return "请输入正确的房间地址！";
                    }
                case (int)ErrorCode.CHECK_ROOM_ERROR:
                    {
                        return "请先检查房间信息!";
                    }
                case (int)ErrorCode.OPEN_FILE_ERROR:
                    {
                        return "请重新设置路径!";
                    }
                case (int)ErrorCode.GET_ROOMINFO_ERROR:
                case (int)ErrorCode.GET_LIVEURL_ERROR:
                    {
                        return "获取房间信息失败！";
                    }
                case (int)ErrorCode.TIME_OUT:
                    {
                        return "请求超时！";
                    }
                case (int)ErrorCode.FILE_SPANCE_SALFE:
                    {
                        // The message includes the current warning and stop thresholds from
                        // AppHelper.
                        return "注意！录制空间已不足" + AppHelper.Instance.SafeAvailableSpace + "G，\n 当不足" + AppHelper.Instance.MinAvailableSpace + "G时，将停止录制";
                    }
                case (int)ErrorCode.FILE_SPANCE_OVER:
                    {
                        return "录制空间不足，请更换录制路径或删除视频";
                    }
                default:
                    {
                        return "";
                    }
            }
        }

        /// <summary>
        /// POST提交请求
        /// </summary>
        /// <param name="Url"></param>
        /// <param name="postDataStr"></param>
        /// <returns></returns>
        public static string HttpPost(string Url, string postDataStr)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(Url);
            request.Method = "POST";
            request.ContentType = "application/x-www-form-urlencoded";
            // The length is taken in characters. This equals the byte count only because the body
            // is written as ASCII.
            request.ContentLength = postDataStr.Length;
            StreamWriter writer = new StreamWriter(request.GetRequestStream(), Encoding.ASCII);
            writer.Write(postDataStr);
            writer.Flush();
            HttpWebResponse response = (HttpWebResponse)request.GetResponse();
            // The response's content-encoding value is used as the charset name, with UTF-8 when
            // it is absent.
            string encoding = response.ContentEncoding;
            if (encoding == null || encoding.Length < 1)
            {
                encoding = "UTF-8"; //默认编码  
            }
            StreamReader reader = new StreamReader(
             response.GetResponseStream(), Encoding.GetEncoding(encoding)
            );

            return reader.ReadToEnd();
        }

        /// <summary>
        /// 清理文件夹
        /// </summary>
        /// <param name="srcPath">文件夹路径</param>
        public static void ClearDir(string srcPath)
        {
            try
            {
                DirectoryInfo dir = new DirectoryInfo(srcPath);
                FileSystemInfo[] fileinfo = dir.GetFileSystemInfos();      //返回目录中所有文件和子目录
                foreach (FileSystemInfo i in fileinfo)
                {
                    if (i is DirectoryInfo)                                 //判断是否文件夹
                    {
                        DirectoryInfo subdir = new DirectoryInfo(i.FullName);
                        subdir.Delete(true);                                //删除子目录和文件
                    }
                    else
                    {
                        File.Delete(i.FullName);                            //删除指定文件
                    }
                }
            }
            catch (Exception e)
            {
                MessageBox.Show("删除失败!");
            }
        }

        /// <summary>
        /// 获取磁盘剩余容量
        /// </summary>
        /// <param name="str_HardDiskName"></param>
        /// <returns></returns>
        public static long GetHardDiskFreeSpace(string str_HardDiskName)
        {
            long FreeSpace = 0;
            if (str_HardDiskName == null || str_HardDiskName.Length < 1)
            {
                return 0;
            }
            try
            {
                // Reduces any path to its root, e.g. "C:\", so it can be compared with
                // DriveInfo.Name.
                str_HardDiskName = new DirectoryInfo(str_HardDiskName).Root.Name;

                System.IO.DriveInfo[] drives = System.IO.DriveInfo.GetDrives();
                foreach (System.IO.DriveInfo drive in drives)
                {
                    if (drive.Name == str_HardDiskName)
                    {
                        // The result is whole GiB rounded down, e.g. 5.9 GiB gives 5.
                        FreeSpace = drive.TotalFreeSpace / (1024 * 1024 * 1024);
                    }
                }
            }
            catch (Exception e)
            {

            }
            // Returns 0 for an empty path, an unknown drive or any error.
            return FreeSpace;
        }

        /// <summary>
        /// 计算MD5值
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public static string MakeMD5(string path)
        {
            string ret = "";
            using (var md5 = MD5.Create())
            {
                using (var stream = File.OpenRead(path))
                {
                    var hash = md5.ComputeHash(stream);
                    var sb = new StringBuilder();
                    for (int i = 0; i < hash.Length; i++)
                    {
                        sb.Append(hash[i].ToString("x2"));
                    }
                    // Gives 32 uppercase hex characters. The server-side names are built from this
                    // form.
                    ret = sb.ToString().ToUpper();
                }
            }
            return ret;
        }

        /// <summary>
        /// 提交视频信息
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="duration"></param>
        /// <param name="platform"></param>
        /// <param name="room"></param>
        /// <returns></returns>
        public static async Task PutVideoAsync(string fileName, long duration, string platform, string room)
        {
            // Reports the result in a message box instead of returning it, and host_id is always
            // sent empty.
            HttpClient http = new HttpClient();
            string requestUrl = string.Format("{4}?video_url={0}&duration={1}&platform_id={2}&room_num={3}&host_id=", fileName, duration, platform, room, PUT_VIDEO_URL);
            try
            {
                var response = await http.GetAsync(Uri.EscapeUriString(requestUrl));
                response.EnsureSuccessStatusCode();
                Dictionary<string, string> info = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, string>>(await response.Content.ReadAsStringAsync());
                if (info["code"] == "100")
                {
                    MessageBox.Show(string.Format("上传成功。"));
                }
                else
                {
                    MessageBox.Show(string.Format("上传失败。({0})", info["code"]));
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(string.Format("上传失败。"));
            }
        }

        /// <summary>
        /// 获取已上传视频信息
        /// </summary>
        /// <param name="uid"></param>
        /// <param name="dateTime"></param>
        /// <param name="host_name"></param>
        /// <returns></returns>
        public static async Task<List<UploadedVideo>> GetUploadedVideoListAsync(string uid, string dateTime, string host_name)
        {
            // Returns the server's list only for code 100, and an empty list otherwise.
            using (HttpClient client = new HttpClient())
            {
                string str = string.Format(
                    "{0}?user_id={1}&platform_id={2}&date={3}&host_name={4}",
                    ConfigurationManager.AppSettings["GET_VIDEO_URL"],
                    uid,
                    "",
                    dateTime == "全部时间" ? "" : dateTime,
                    host_name
                    );
                var response = await client.GetAsync(str);
                string content = await response.Content.ReadAsStringAsync();
                APIResult apiResult = Newtonsoft.Json.JsonConvert.DeserializeObject<APIResult>(content);
                if (apiResult.Code == 100)
                {
                    return apiResult.Data;
                }
                else
                {
                    return new List<UploadedVideo>();
                }
            }
        }

        public class APIResult
        {
            public int Code { get; set; }
            public string Msg { get; set; }
            public List<UploadedVideo> Data { get; set; }
        }

        public class UploadDateApiResult
        {
            public int code { get; set; }
            public string msg { get; set; }
            public List<ClipVideoUploadDate> data { get; set; }
        }

        /// <summary>
        /// 获取剪藏视频上传月份
        /// </summary>
        /// <param name="uid"></param>
        /// <returns></returns>
        public static async Task<List<ClipVideoUploadDate>> GetClipVideoUploadDateAsync(string uid)
        {
            using (HttpClient client = new HttpClient())
            {
                string str = string.Format(
                    "{0}?userId={1}",
                    GET_UPLOADER_VIDEO_MONTH_LIST,
                    uid
                    );
                var response = await client.GetAsync(str);
                string content = await response.Content.ReadAsStringAsync();
                UploadDateApiResult apiResult = Newtonsoft.Json.JsonConvert.DeserializeObject<UploadDateApiResult>(content);
                if (apiResult.code == 100)
                {
                    return apiResult.data;
                }
                else
                {
                    return new List<ClipVideoUploadDate>();
                }
            }
        }

        /// <summary>
        /// bytesize转人类可以看懂的文件大小
        /// </summary>
        /// <param name="size">byte数值</param>
        /// <param name="unit">单位index</param>
        /// <returns>转换后人好看懂的单位</returns>
        public static string ReadableFileSize(double size, int unit = 0)
        {
            // The unit argument is the index of the starting unit, e.g. pass 1 when the size is
            // already in KB. For example, 1536 with unit 0 gives "1.5 KB".
            string[] units = new string[] { "B", "KB", "MB", "GB", "TB", "PB", "EB", "ZB", "YB" };
            while (size >= 1024)
            {
                size /= 1024;
                unit++;
            }
            // The format shows at most one decimal place.
            return string.Format("{0:0.#} {1}", size, units[unit]);
        }

        /// <summary>
        /// Sends the commit as a GET with every field in the query string, and returns the server's
        /// "data" value when the code is "100".
        /// </summary>
        public static async Task<string> PutVideoAsync(string uploadURL, string fileName, string duration, string platform, string room, string title, string userId, string host, string roomName, string webUrl)
        {
            string url = Uri.EscapeUriString(string.Format("{4}?video_url={0}&duration={1}&platform_id={2}&room_num={3}&title={5}&user_id={6}&host_name={7}&room_name={8}&url={9}", fileName, duration, platform, room, uploadURL, title, userId, host, roomName, webUrl));
            using (HttpClient http = new HttpClient())
            {
                bool alreadyUploaded = false;
                try
                {
                    // Allows up to five minutes for the server to answer the commit.
                    http.Timeout = new TimeSpan(0, 5, 0);
                    var response = await http.GetAsync(url);
                    response.EnsureSuccessStatusCode();
                    Dictionary<string, string> info = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, string>>(await response.Content.ReadAsStringAsync());
                    switch (info["code"])
                    {
                        case "100":
                            return info["data"];
                        // The server reports code "10015" when this video was already committed.
                        case "10015":
                            alreadyUploaded = true;
                            throw new Exception("此视频已经上传成功。");
                        default:
                            throw new Exception(string.Format("上传失败。({0})", info["code"]));
                    }
                }
                catch (Exception ex) when (!alreadyUploaded)
                {
                    // Every other failure is rethrown with the original exception as its inner
                    // exception, and CommitClip reads that inner exception; the "10015" exception
                    // passes unwrapped, which CommitClip reports as AlreadyUploaded.
                    throw new Exception(ex.Message, ex);
                }
            }
        }

        public static async Task<bool> CommitClip(string uid, ClipVideo clipVideo, string title, IProgress<CommitClipProgressInfo> progress)
        {
            // Both the clip and its cover image must exist before any stream is opened, so a
            // missing file reports a status and returns without starting an upload.
            if (!new FileInfo(clipVideo.RecordPath).Exists)
            {
                progress.Report(new CommitClipProgressInfo { Status = CommitClipProgressData.FileNotFound });
                return false;
            }
            // The cover path is the clip path with every ".mp4" replaced by ".jpg", e.g.
            // "D:\rec\a.mp4" becomes "D:\rec\a.jpg".
            if (!new FileInfo(clipVideo.RecordPath.Replace(".mp4", ".jpg")).Exists)
            {
                progress.Report(new CommitClipProgressInfo { Status = CommitClipProgressData.ScreenshotNotFound });
                return false;
            }
            // The same hash names both uploaded files and the commit, so the server can tie them
            // together.
            string md5 = clipVideo.Md5;
            progress.Report(new CommitClipProgressInfo { Status = CommitClipProgressData.ClipUploading });
            using (FileStream videofs = new FileStream(clipVideo.RecordPath, FileMode.Open))
            {
                using (FileStream jpgfs = new FileStream(clipVideo.RecordPath.Replace(".mp4", ".jpg"), FileMode.Open))
                {
                    // The clip stays in UploadClipVideoList only while its files are being sent.
                    UploadClipVideoList.Add(clipVideo);
                    bool result = await UploadAsync(uid, videofs, jpgfs, title, progress, md5);
                    UploadClipVideoList.Remove(clipVideo);
                    if (result == true)
                    {
                        try
                        {
                            progress.Report(new CommitClipProgressInfo { Status = CommitClipProgressData.Committing });
                            // The remote name "<md5>_mp4" must match the name given to the video
                            // upload. Duration is turned into ticks and shown as a time, e.g. 90.5
                            // seconds gives "0:01:30".
                            // Done carries the server's video id in Code.
                            string videoId = await PutVideoAsync(ConfigurationManager.AppSettings["PUT_VIDEO_URL"], md5 + "_mp4", new DateTime(SecToTicks(clipVideo.Duration)).ToString("H:mm:ss"), clipVideo.PlatformId.ToString(), clipVideo.RoomId.ToString(), title, uid, clipVideo.Anchor, clipVideo.RoomTitle, clipVideo.RoomUrl);
                            progress.Report(new CommitClipProgressInfo { Status = CommitClipProgressData.Done, title = title, Code = videoId });
                        }
                        catch (OperationCanceledException ex)
                        {
                            progress.Report(new CommitClipProgressInfo { Code = ex.InnerException.Message, Status = CommitClipProgressData.CommitFailed });
                        }
                        catch (HttpRequestException ex)//网络不可用
                        {
                            progress.Report(new CommitClipProgressInfo { Code = ex.InnerException.Message, Status = CommitClipProgressData.CommitFailed });
                        }
                        catch (Exception ex)//已经上传了
                        {
                            // An exception without an inner one is reported as AlreadyUploaded;
                            // one with an inner exception is reported as CommitFailed with the
                            // inner message.
                            if (ex.InnerException != null)
                            {
                                progress.Report(new CommitClipProgressInfo { Code = ex.InnerException.Message, Status = CommitClipProgressData.CommitFailed });
                            }
                            else
                            {
                                progress.Report(new CommitClipProgressInfo { Code = ex.Message, Status = CommitClipProgressData.AlreadyUploaded });
                            }
                            return false;
                        }
                    }
                    else
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        public static void DeleteEmptyDir(string path)
        {
            // Only files are counted. Directory.Delete without recursion throws if subfolders
            // remain.
            if (Directory.GetFiles(path).Length < 1)
            {
                Directory.Delete(path);
            }
        }

        /// <summary>
        /// Turns the callback-based Http.UploadFile into a task that completes with true only after
        /// both the video and the cover have been fully sent.
        /// </summary>
        private static Task<bool> UploadAsync(string uid, FileStream videoFS, FileStream jpgFS, string title, IProgress<CommitClipProgressInfo> progress, string md5)
        {
            var tcs = new TaskCompletionSource<bool>();
            // The callback can run many times. TrySetResult is used so that a later call after the
            // task has completed does not throw.
            Http.UploadFile(ConfigurationManager.AppSettings["UPLOAD_URL"], videoFS, md5 + ".mp4", md5 + "_mp4", 0, (bool err, long UploadedSize, long TotalSize) => {
                if (err)
                {
                    progress.Report(new CommitClipProgressInfo { Status = CommitClipProgressData.ClipUploadFailed });
                    tcs.TrySetResult(false);
                    return false;
                }
                else
                {
                    // UploadSize is a running total across all uploads and is not reset here.
                    UploadSize += Http.UploadFrameBytes;
                    // A transfer counts as complete once the uploaded count is within one of the
                    // total size. The cover upload starts only at that point, so the two files are
                    // sent one after the other.
                    if (UploadedSize + 1 >= TotalSize)
                    {
                        progress.Report(new CommitClipProgressInfo { Status = CommitClipProgressData.ScreenshotUploding });
                        Http.UploadFile(ConfigurationManager.AppSettings["UPLOAD_URL"], jpgFS, md5 + ".jpg", md5 + "_jpg", 0, (bool err_p, long UploadedSize_p, long TotalSize_p) => {
                            if (err_p)
                            {
                                progress.Report(new CommitClipProgressInfo { Status = CommitClipProgressData.ScreenshotUploadFailed });
                                tcs.TrySetResult(false);
                                return false;
                            }
                            else
                            {
                                UploadSize += Http.UploadFrameBytes;
                                // Only the end of the cover upload completes the task with true.
                                if (UploadedSize_p + 1 >= TotalSize_p)
                                {
                                    tcs.TrySetResult(true);
                                }
                                else
                                {
                                    progress.Report(new CommitClipProgressInfo { Status = CommitClipProgressData.ScreenshotUploding });
                                }
                            }
                            return true;
                        }, null);
                    }
                    else
                    {
                        progress.Report(new CommitClipProgressInfo { Status = CommitClipProgressData.ClipUploading });
                    }
                }
                return true;
            }, null);
            return tcs.Task;
        }

        /// <summary>
        /// 转换时间到ticks
        /// </summary>
        /// <param name="sec"></param>
        /// <returns></returns>
        private static long SecToTicks(float sec)
        {
            // One second is 10,000,000 ticks, e.g. 1.5 s gives 15,000,000.
            return (long)(sec * TimeSpan.TicksPerSecond);
        }
    }
}
