/*
 * Startup work for the WPF app, plus a background loop that turns finished .ts recordings into
 * .mp4 files. Startup sets up utilities, points FFmpeg at the executables bundled beside the
 * program, starts the app helper and the room-info RPC host, and fires a version check that can
 * launch the updater and exit. Recordings added to ConvertQueue are handled by a single background
 * loop, one at a time. For each one it remuxes the .ts file, records the duration, MD5 and size,
 * saves the row, fetches the barrage, deletes the .ts file and refreshes the video list.
 */
using EmergenceGuardian.FFmpeg;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using VODRecorder2.Core;
using VODRecorder2.db;
using VODRecorder2.Models;

namespace VODRecorder2
{
    /// <summary>
    /// App.xaml 的交互逻辑
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Pending conversions, consumed only by the loop that DoConvertTask starts; a null entry
        /// stops that loop.
        /// </summary>
        public static BlockingCollection<RecordVideo> ConvertQueue = new BlockingCollection<RecordVideo>();
        /// <summary>
        /// Raised and lowered by the conversion loop around each item, so readers can see whether a
        /// conversion is under way.
        /// </summary>
        public static int ConvertMp4Count { get; set; } = 0;

        /// <summary>
        /// The FFmpeg paths are set before DoConvertTask starts, so every FFmpegProcess the loop
        /// creates finds its executable.
        /// </summary>
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            Utils.Init();
            var exeDirectory = new FileInfo(Assembly.GetEntryAssembly().Location).DirectoryName;
            // DirectoryName is null when the entry assembly's location has no parent directory,
            // and startup then stops with this exception.
            if (exeDirectory == null)
            {
                throw new FileNotFoundException("没有找到FFMPEG.exe,可能是安装目录被破坏,请重新安装本软件.");
            }
            // Both tools are expected in an ffmpeg subfolder beside the executable.
            var ffmpegPath = Path.Combine(exeDirectory, "ffmpeg\\ffmpeg.exe");
            var ffprobePath = Path.Combine(exeDirectory, "ffmpeg\\ffprobe.exe");
            FFmpegConfig.FFmpegPath = ffmpegPath;
            FFmpegConfig.FFprobePath = ffprobePath;
            AppHelper.AppStart();
            // 初始化LiveStream的进程调用接口   
            LiveStream.MyHttpClient.RPCHost = string.Format("http://{0}:{1}", Utils.GET_ROOMINFO_HOST, Utils.GET_ROOMINFO_PORT);

            // checkVer is async void and not awaited, so startup continues while the version
            // request is in flight.
            checkVer();

            // The returned task is not kept; the loop runs for the life of the process and catches
            // errors per item.
            DoConvertTask();
        }

        /// <summary>
        /// This is the only consumer of ConvertQueue. It polls Count every 5 seconds instead of
        /// blocking, so Take is called only after an item was seen.
        /// </summary>
        private Task DoConvertTask()
        {
            return Task.Run(async () =>
            {
                while (true)
                {
                    try
                    {
                        if (ConvertQueue.Count > 0)
                        {
                            // Counts the item as in conversion from before Take until it is
                            // finished or has failed.
                            ConvertMp4Count++;
                            var video = ConvertQueue.Take();
                            // A null item ends the loop for good, and nothing restarts it.
                            if (video == null)
                            {
                                break;
                            }
                            var filename = Path.GetFileNameWithoutExtension(video.RecordPath);
                            // The source keeps RecordPath's folder and name but takes a .ts
                            // extension, e.g. rec\abc.flv gives rec\abc.ts, and an extensionless
                            // rec\abc also gives rec\abc.ts.
                            var tsPath = new FileInfo(Path.Combine(Path.GetDirectoryName(video.RecordPath), string.Format("{0}.ts", filename)));
                            if (!tsPath.Exists)
                            {
                                throw new Exception("convert input data not found!");
                            }

                            if (tsPath.Length == 0)
                            {
                                // The empty .ts is deleted before the throw, so only non-empty .ts
                                // files remain after a failure.
                                File.Delete(tsPath.FullName);
                                throw new Exception("ts file is zero bytes!");
                            }

                            // An extensionless RecordPath is treated as a folder that receives
                            // video.mp4, e.g. rec\abc\video.mp4. Otherwise the .mp4 goes into the
                            // anchor's folder, which is created if missing.
                            if (!Path.HasExtension(video.RecordPath))
                            {
                                video.RecordPath = Path.Combine(video.RecordPath, "video.mp4");
                            }
                            else
                            {
                                var anchorFolder = AppHelper.Instance.GetFilePath(video.PlatformId, video.Anchor);
                                if (!Directory.Exists(anchorFolder))
                                {
                                    Directory.CreateDirectory(anchorFolder);
                                }

                                video.RecordPath = Path.Combine(anchorFolder, filename + ".mp4");
                            }
                     
                            var mp4Path = new FileInfo(video.RecordPath);
                            FFmpegProcess process = new FFmpegProcess();
                            // Streams are copied without re-encoding, so this is a remux; it runs
                            // to its end however long the recording is.
                            process.RunFFmpeg(string.Format("-i \"{0}\" -c:v copy -c:a copy -f mp4 \"{1}\"", tsPath, mp4Path));
                            // mp4Path was created before FFmpeg ran, but FileInfo reads its state
                            // on first access, so Exists and Length here see the new file.
                            if (!mp4Path.Exists)
                            {
                                throw new Exception("convert output data not found!");
                            }

                            var time = MediaInfo.GetFileInfo(mp4Path.ToString()).FileDuration;
                            // Duration is stored in seconds, e.g. 1 h 30 min gives 5400.
                            video.Duration = (float)time.TotalSeconds;
                            video.Md5 = Utils.MakeMD5(mp4Path.ToString());
                            video.TotalSize = mp4Path.Length;
                            if (AppHelper.Instance.CurrentUser != null)
                            {
                                StatisticsUtil.VideoComplete(AppHelper.Instance.CurrentUser.uid, video.GUID, video.Md5, (float)(DateTime.UtcNow - video.RecordTime).TotalSeconds, video.Duration.Value, video.TotalSize);
                            }
                            // SaveData takes video by ref, and the Id passed to ChangeBState is
                            // read after that save.
                            DBHelper.Instance().SaveData<RecordVideo>(ref video, DBHelper.TABLE_RECORDVIDEO);
                            DBHelper.Instance().ChangeBState(video.Id, 1);
                            // 弹幕文件夹 
                            BarrageExpansion.DownloadBarrage(video);
                            if (tsPath.Exists)
                            {
                                File.Delete(tsPath.FullName);
                            }
                            // The view model is checked and refreshed while holding the lock on
                            // the shared AppHelper instance.
                            lock (AppHelper.Instance)
                            {
                                if (AppHelper.Instance.VideoManagerViewModel != null)
                                {
                                    AppHelper.Instance.VideoManagerViewModel.Refresh();
                                }
                            }
                            await Task.Delay(new TimeSpan(0, 0, 1));
                            ConvertMp4Count--;
                        }
                        else
                        {
                            await Task.Delay(new TimeSpan(0, 0, 5));
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failed item is no longer in conversion; a non-empty .ts stays and the
                        // user is told.
                        ConvertMp4Count--;
                        // The loop runs on a thread-pool thread, so the dialog is posted to the UI
                        // dispatcher.
                        Dispatcher.BeginInvoke(new Action(() => AlertDialog.Show(2, "视频转换失败: " + ex.Message)));
                        await Task.Delay(new TimeSpan(0, 0, 1));
                    }
                }
            });
        }

        /// <summary>
        /// Any failure in the request or parsing is swallowed, so the app keeps running on the
        /// installed version.
        /// </summary>
        public async void checkVer()
        {
            try
            {

                string appStr = Assembly.GetExecutingAssembly().GetName().Version.ToString();
                double ver = Convert.ToDouble(appStr.Substring(0, 3));
                var reVer = await VersionAsync();
                if (reVer != null)
                {
                    double retVal = Convert.ToDouble(reVer);
                    if (ver < retVal)
                    {

                        string exeDirectory = new FileInfo(Assembly.GetEntryAssembly().Location).DirectoryName;
                        // A newer server version launches the updater from the program folder,
                        // then shuts this app down.
                        Process.Start(Path.Combine(exeDirectory + "\\VODUpdater.exe"));
                        Application.Current.Shutdown();
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Returns the reply's data field when its code is "100", otherwise null; exceptions are
        /// rethrown to checkVer, which discards them.
        /// </summary>
        private async Task<string> VersionAsync()
        {
            try
            {
                using (var client = new HttpClient())
                {
                    var urlData = await client.GetAsync(ConfigurationManager.AppSettings["OAUTH_URL"] + Utils.PMF_TOOL_VER);
                    var t = await urlData.Content.ReadAsStringAsync();
                    Dictionary<string, string> reply = JsonConvert.DeserializeObject<Dictionary<string, string>>(t);
                    if (reply.ContainsKey("code") && reply["code"] == "100")
                    {
                        return reply["data"];
                    }
                    return null;
                }
            }
            catch (Exception)
            {
                throw;
            }
        }
    }
}
