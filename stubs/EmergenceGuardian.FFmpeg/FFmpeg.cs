// Stand-in for the EmergenceGuardian.FFmpeg library, which is not served here. It runs the
// system's ffmpeg and ffprobe and offers only the members this program calls.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;

namespace EmergenceGuardian.FFmpeg
{
    /// <summary>
    /// Paths of the two programs; a path that does not exist falls back to the program on PATH.
    /// </summary>
    public static class FFmpegConfig
    {
        public static string FFmpegPath { get; set; }
        public static string FFprobePath { get; set; }

        internal static string Resolve(string path, string name)
        {
            return path != null && File.Exists(path) ? path : name;
        }
    }

    public class FFmpegProcess
    {
        /// <summary>
        /// Raised for each line ffmpeg writes while it runs.
        /// </summary>
        public event DataReceivedEventHandler DataReceived;

        /// <summary>
        /// Runs ffmpeg with the given arguments and returns when it ends.
        /// </summary>
        public void RunFFmpeg(string arguments)
        {
            Run(FFmpegConfig.Resolve(FFmpegConfig.FFmpegPath, "ffmpeg"), "-nostdin " + arguments, DataReceived);
        }

        internal static string Run(string program, string arguments, DataReceivedEventHandler handler)
        {
            var output = new StringBuilder();
            using (var process = new Process())
            {
                process.StartInfo = new ProcessStartInfo(program, arguments)
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true
                };
                process.OutputDataReceived += (s, e) =>
                {
                    if (e.Data == null) return;
                    lock (output) output.Append(e.Data).Append('\n');
                    handler?.Invoke(s, e);
                };
                process.ErrorDataReceived += (s, e) =>
                {
                    if (e.Data != null) handler?.Invoke(s, e);
                };
                process.Start();
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
                process.WaitForExit();
            }
            return output.ToString();
        }
    }

    public class MediaStreamInfo
    {
        /// <summary>
        /// Codec name as ffprobe gives it, e.g. "h264" or "aac".
        /// </summary>
        public string Format { get; set; }
    }

    public class MediaFileInfo
    {
        public TimeSpan FileDuration { get; set; }
        public List<MediaStreamInfo> FileStreams { get; } = new List<MediaStreamInfo>();
    }

    public static class MediaInfo
    {
        public static MediaFileInfo GetFileInfo(string path)
        {
            string text = Probe($"-v error -show_entries stream=codec_name:format=duration -of default=noprint_wrappers=1 \"{path}\"", null);
            var info = new MediaFileInfo();
            foreach (string line in text.Split('\n'))
            {
                if (line.StartsWith("codec_name="))
                {
                    info.FileStreams.Add(new MediaStreamInfo { Format = line.Substring("codec_name=".Length) });
                }
                else if (line.StartsWith("duration=") && double.TryParse(line.Substring("duration=".Length), NumberStyles.Float, CultureInfo.InvariantCulture, out double seconds))
                {
                    info.FileDuration = TimeSpan.FromSeconds(seconds);
                }
            }
            return info;
        }

        /// <summary>
        /// Lists the video frames as CSV lines "frame,key_frame,pts_time", one a frame, calling
        /// the handler for each line.
        /// </summary>
        public static string GetFrames(string path, DataReceivedEventHandler handler)
        {
            return Probe($"-v error -select_streams v:0 -show_entries frame=key_frame,pts_time -of csv \"{path}\"", handler);
        }

        private static string Probe(string arguments, DataReceivedEventHandler handler)
        {
            return FFmpegProcess.Run(FFmpegConfig.Resolve(FFmpegConfig.FFprobePath, "ffprobe"), arguments, handler);
        }
    }
}

namespace EmergenceGuardian.FFmpeg.Options
{
    /// <summary>
    /// The older clip editor imports this namespace; no member of it is called.
    /// </summary>
    public class ProcessOptions
    {
    }
}
