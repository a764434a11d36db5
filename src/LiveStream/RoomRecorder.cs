using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace LiveStream
{
    /// <summary>
    /// Records one live room: keeps its base info and live state fresh, and while recording
    /// copies each live period's stream into a file that the events hand out. All work runs on
    /// worker threads, and the events are raised there.
    /// </summary>
    public class RoomRecorder : IDisposable
    {
        public interface IEvents
        {
            void OnBaseInfoUpdated(RoomRecorder EventRoom, bool FirstTime);
            void OnBaseInfoUpdateFailed(RoomRecorder EventRoom);
            void OnLivingStateUpdated(RoomRecorder EventRoom);
            void OnStatusChanged(RoomRecorder EventRoom, RoomStatus NewStatus);
            Stream OnCreateFile(RoomRecorder EventRoom);
            void OnCloseFile(RoomRecorder EventRoom, Stream fileStream);
            void OnStopped(RoomRecorder roomRecorder);
            void OnLog(string message);
            void OnError(RoomRecorder EventRoom, Exception e);
            void OnDownloadProgress(RoomRecorder EventRoom, long received, float totalDuration);
        }

        public enum RoomStatus
        {
            GetLivingInfo,
            Prepared,
            Living,
            Loop,
            Stopped,
            Error,
            Remove
        }

        /// <summary>
        /// How often the live state is read again, and how long a recording waits between checks
        /// while the room is offline.
        /// </summary>
        public static TimeSpan RefreshInterval = TimeSpan.FromSeconds(10);

        private static readonly HttpClient StreamClient = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };

        private readonly IEvents events;
        private readonly CancellationTokenSource life = new CancellationTokenSource();
        private readonly object fileLock = new object();
        private CancellationTokenSource recording;
        private Task recordTask;
        private Stream liveStream;
        private Stream file;
        private bool disposed;

        public int PlatformID { get; }
        public string Url { get; }
        public RoomBaseInfo BaseInfo { get; private set; }
        public bool Recording { get; private set; }

        public RoomRecorder(int platformId, string url, IEvents events)
        {
            PlatformID = platformId;
            Url = url;
            this.events = events;
            Task.Run(() => RefreshLoop(life.Token));
        }

        /// <summary>
        /// Reads the base info at once and then every RefreshInterval. The first success raises
        /// OnBaseInfoUpdated(first time); later reads raise OnBaseInfoUpdated while recording and
        /// OnLivingStateUpdated otherwise. A failure before the first success raises
        /// OnBaseInfoUpdateFailed.
        /// </summary>
        private async Task RefreshLoop(CancellationToken token)
        {
            bool first = true;
            while (!token.IsCancellationRequested)
            {
                RoomBaseInfo info = null;
                try
                {
                    info = MyHttpClient.GetBaseInfo(Url);
                }
                catch (Exception e)
                {
                    Raise(() => events.OnLog($"{Url}: {e.Message}"));
                }
                if (info != null)
                {
                    BaseInfo = info;
                    if (first)
                    {
                        first = false;
                        Raise(() => events.OnBaseInfoUpdated(this, true));
                    }
                    else if (Recording)
                    {
                        Raise(() => events.OnBaseInfoUpdated(this, false));
                    }
                    else
                    {
                        Raise(() => events.OnLivingStateUpdated(this));
                    }
                }
                else if (first)
                {
                    Raise(() => events.OnBaseInfoUpdateFailed(this));
                }
                try
                {
                    await Task.Delay(RefreshInterval, token);
                }
                catch (OperationCanceledException)
                {
                }
            }
        }

        public void Start()
        {
            lock (fileLock)
            {
                if (Recording || disposed)
                    return;
                Recording = true;
                recording = new CancellationTokenSource();
                var token = recording.Token;
                recordTask = Task.Run(() => RecordLoop(token));
            }
        }

        /// <summary>
        /// Waits for the room to be live, records the live period into one file, and waits for
        /// the next period, until Stop, Dispose or a failure ends it.
        /// </summary>
        private async Task RecordLoop(CancellationToken token)
        {
            try
            {
                Raise(() => events.OnStatusChanged(this, RoomStatus.Prepared));
                while (!token.IsCancellationRequested)
                {
                    var info = MyHttpClient.GetBaseInfo(Url);
                    BaseInfo = info;
                    if (info.liveStatus != LiveStatus.Online)
                    {
                        await Task.Delay(RefreshInterval, token);
                        continue;
                    }
                    string streamUrl = MyHttpClient.GetStreamUrl(Url);
                    Raise(() => events.OnStatusChanged(this, RoomStatus.Living));
                    Download(streamUrl, token);
                    if (!token.IsCancellationRequested)
                    {
                        Raise(() => events.OnStatusChanged(this, RoomStatus.Loop));
                        Raise(() => events.OnStatusChanged(this, RoomStatus.Prepared));
                    }
                }
            }
            catch (Exception e)
            {
                if (!token.IsCancellationRequested)
                {
                    Recording = false;
                    Raise(() => events.OnError(this, e));
                    Raise(() => events.OnStatusChanged(this, RoomStatus.Error));
                }
            }
        }

        /// <summary>
        /// Copies the stream into a new file, reporting each block, until the stream ends.
        /// </summary>
        private void Download(string streamUrl, CancellationToken token)
        {
            var response = StreamClient.GetAsync(streamUrl, HttpCompletionOption.ResponseHeadersRead, token).Result;
            response.EnsureSuccessStatusCode();
            lock (fileLock)
            {
                token.ThrowIfCancellationRequested();
                liveStream = response.Content.ReadAsStreamAsync().Result;
                file = disposed ? null : events.OnCreateFile(this);
            }
            var clock = Stopwatch.StartNew();
            byte[] buffer = new byte[64 * 1024];
            try
            {
                int read;
                while ((read = liveStream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    lock (fileLock)
                    {
                        if (file == null)
                            return;
                        file.Write(buffer, 0, read);
                    }
                    Raise(() => events.OnDownloadProgress(this, read, (float)clock.Elapsed.TotalSeconds));
                }
            }
            finally
            {
                CloseFile();
            }
        }

        /// <summary>
        /// Closes the open file through OnCloseFile, once; after Dispose it is only disposed.
        /// </summary>
        private void CloseFile()
        {
            Stream closing;
            lock (fileLock)
            {
                closing = file;
                file = null;
                liveStream?.Dispose();
                liveStream = null;
            }
            if (closing == null)
                return;
            if (disposed)
                closing.Dispose();
            else
                events.OnCloseFile(this, closing);
        }

        /// <summary>
        /// Ends the download, waits for the worker to close the open file, and raises Stopped and
        /// OnStopped.
        /// </summary>
        public void Stop()
        {
            Task running;
            lock (fileLock)
            {
                recording?.Cancel();
                liveStream?.Dispose();
                running = recordTask;
            }
            try
            {
                running?.Wait();
            }
            catch (AggregateException)
            {
            }
            Recording = false;
            Raise(() => events.OnStatusChanged(this, RoomStatus.Stopped));
            Raise(() => events.OnStopped(this));
        }

        /// <summary>
        /// Stops the refresh and any recording without waiting, and raises no more events.
        /// </summary>
        public void Dispose()
        {
            lock (fileLock)
            {
                disposed = true;
                life.Cancel();
                recording?.Cancel();
                liveStream?.Dispose();
            }
            Recording = false;
        }

        private void Raise(Action raise)
        {
            if (!disposed)
                raise();
        }
    }
}
