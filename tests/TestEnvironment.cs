using System;
using System.Configuration;
using System.Data.SQLite;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Collections.Generic;
using System.Linq;
using VODRecorder2;
using VODRecorder2.Core;
using VODRecorder2.db;
using VODRecorder2.Models;

namespace VODRecorder2.Tests
{
    /// <summary>
    /// Starts the program's parts as App.Application_Startup does, and the server stand-in, once.
    /// </summary>
    public static class TestEnvironment
    {
        private static readonly object Gate = new object();
        private static Process server;
        private static readonly List<string> Log = new List<string>();

        public static string DbPath => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "app.db");

        /// <summary>
        /// Settings, database and AppHelper, as the program starts them.
        /// </summary>
        public static void Start()
        {
            lock (Gate)
            {
                if (AppHelper.Instance != null)
                    return;
                // Mono's HttpUtility would otherwise read its encoder from the web settings, which
                // replaces the settings ConfigurationManager reads with empty web ones.
                System.Web.Util.HttpEncoder.Current = new System.Web.Util.HttpEncoder();
                Utils.Init();
                LiveStream.MyHttpClient.RPCHost = string.Format("http://{0}:{1}", Utils.GET_ROOMINFO_HOST, Utils.GET_ROOMINFO_PORT);
                AppHelper.AppStart();
            }
        }

        /// <summary>
        /// The server stand-in, started once as its own process (as the README starts it) with
        /// the tests' settings; its request log lines are collected.
        /// </summary>
        public static List<string> ServerLog
        {
            get
            {
                lock (Gate)
                {
                    if (server == null)
                    {
                        string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Server.exe");
                        string config = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile;
                        bool mono = Type.GetType("Mono.Runtime") != null;
                        server = Process.Start(new ProcessStartInfo(mono ? "mono" : exe, (mono ? $"\"{exe}\" " : "") + $"\"{config}\"")
                        {
                            UseShellExecute = false,
                            RedirectStandardOutput = true,
                        });
                        server.OutputDataReceived += (s, e) => { if (e.Data != null) lock (Log) Log.Add(e.Data); };
                        server.BeginOutputReadLine();
                        AppDomain.CurrentDomain.DomainUnload += (s, e) => server.Kill();
                        WaitFor(() => { lock (Log) return Log.Count > 0; });
                    }
                    lock (Log) return Log.ToList();
                }
            }
        }

        /// <summary>
        /// Starts everything with a signed-in user.
        /// </summary>
        public static UserInfo SignIn(string uid = "tester")
        {
            Start();
            _ = ServerLog;
            AppHelper.Instance.CurrentUser = new UserInfo { uid = uid, nickName = uid };
            return AppHelper.Instance.CurrentUser;
        }

        /// <summary>
        /// Forgets the open database, so the next DBHelper.Instance() opens (and upgrades) the
        /// file again.
        /// </summary>
        public static void ReopenDatabase(bool delete)
        {
            SQLiteConnection.ClearAllPools();
            typeof(DBHelper).GetField("mContext", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            if (delete)
                File.Delete(DbPath);
        }

        public static void WaitFor(Func<bool> condition, int seconds = 20)
        {
            var clock = Stopwatch.StartNew();
            while (!condition())
            {
                if (clock.Elapsed.TotalSeconds > seconds)
                    throw new TimeoutException("condition not reached");
                Thread.Sleep(100);
            }
        }

        /// <summary>
        /// A short H.264/AAC mp4 made with ffmpeg.
        /// </summary>
        public static string MakeVideo(string path, int seconds = 2)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var ffmpeg = Process.Start(new ProcessStartInfo("ffmpeg",
                $"-nostdin -loglevel error -y -f lavfi -i testsrc=size=160x120:rate=25 -f lavfi -i sine -t {seconds} -c:v libx264 -preset ultrafast -qp 0 -c:a aac \"{path}\"")
            { UseShellExecute = false });
            ffmpeg.WaitForExit();
            return path;
        }
    }
}
