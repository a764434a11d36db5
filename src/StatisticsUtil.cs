/*
 * Reports usage events to a statistics endpoint without blocking the caller. Each public event
 * method builds a dictionary with the user id, the numeric event type and the local time, then
 * adds its own fields and passes it to Statistics. Statistics starts one thread per event to send
 * the fields as a GET query and ignores both the response and any error. Started threads are kept
 * in ThreadList so that finished ones can be pruned and KillThread can abort the rest.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using VODRecorder2.Models;

namespace VODRecorder2
{
    public class StatisticsUtil
    {
        /// <summary>
        /// Values are sent as numbers counted from LOGIN_IN = 1, so RECORD_START goes out as 3 and
        /// UPLOAD_VIDEO as 12; reordering or inserting members changes what the server receives.
        /// </summary>
        public enum ActionEmun
        {
            LOGIN_IN=1,
            LOGIN_OUT,
            RECORD_START,
            RECORD_END,
            RECORD_VIDEO_CREATE,
            RECORD_VIDEO_COMPLETE,
            VIDEO_DELETE,
            TASK_ADD,
            TASK_DELETE,
            CUT_VIDEO_START,
            CUT_VIDEO_COMPLETE,
            UPLOAD_VIDEO
        }

        /// <summary>
        /// Shared by every caller with no locking, so Statistics is only safe when called from one
        /// thread.
        /// </summary>
        public static List<Thread> ThreadList { get; set; } = new List<Thread>();

        /// <summary>
        /// Each event gets a fresh dictionary holding the three fields every event carries.
        /// event_time is a culture-dependent string, because the UTC instant is converted back to
        /// local time before it is formatted.
        /// </summary>
        private static Dictionary<string, object> InitStatisticProperty(ActionEmun action, string uid)
        {
            return new Dictionary<string, object>()
            {
                ["user_id"] = uid,
                ["event_type"] = (int)action,
                ["event_time"] = DateTimeOffset.UtcNow.LocalDateTime.ToString()
            };
        }

        public static void LoginIn(string uid)
        {
            Dictionary<string, object> dic = InitStatisticProperty(ActionEmun.LOGIN_IN, uid);
            Statistics(dic);
        }

        public static void LoginOut(string uid)
        {
            Dictionary<string, object> dic = InitStatisticProperty(ActionEmun.LOGIN_OUT, uid);
            Statistics(dic);
        }

        /// <summary>
        /// Event methods only add keys distinct from the base set, so these indexer assignments
        /// never overwrite user_id, event_type or event_time.
        /// </summary>
        public static void RecordStart(string uid, int pid, long roomId)
        {
            Dictionary<string, object> dic = InitStatisticProperty(ActionEmun.RECORD_START, uid);
            dic["platform_id"] = pid;
            dic["room_id"] = roomId;
            Statistics(dic);
        }

        public static void RecordEnd(string uid, int pid, long roomid, int fileCount)
        {
            Dictionary<string, object> dic = InitStatisticProperty(ActionEmun.RECORD_END, uid);
            dic["platform_id"] = pid;
            dic["room_id"] = roomid;
            dic["video_count"] = fileCount;
            Statistics(dic);
        }

        public static void VideoCreate(string uid, int pid, long roomid, string guid)
        {
            Dictionary<string, object> dic = InitStatisticProperty(ActionEmun.RECORD_VIDEO_CREATE, uid);
            dic["platform_id"] = pid;
            dic["room_id"] = roomid;
            dic["guid"] = guid;
            Statistics(dic);
        }

        /// <summary>
        /// VideoComplete and CutVideoComplete carry no platform or room, so those events link to a
        /// recording only through guid and video_md5.
        /// </summary>
        public static void VideoComplete(string uid, string guid, string md5, float recDuration, float videoDuration, long videoSize)
        {
            Dictionary<string, object> dic = InitStatisticProperty(ActionEmun.RECORD_VIDEO_COMPLETE, uid);
            dic["video_md5"] = md5;
            dic["record_duration"] = recDuration;
            dic["guid"] = guid;
            dic["duration"] = videoDuration;
            dic["video_size"] = videoSize;
            Statistics(dic);
        }

        public static void VideoDelete(string uid, string md5) {
            Dictionary<string, object> dic = InitStatisticProperty(ActionEmun.VIDEO_DELETE, uid);
            dic["video_md5"] = md5;
            Statistics(dic);
        }

        public static void AddTask(string uid, int pid, long roomid)
        {
            Dictionary<string, object> dic = InitStatisticProperty(ActionEmun.TASK_ADD, uid);
            dic["platform_id"] = pid;
            dic["room_id"] = roomid;
            Statistics(dic);
        }

        public static void DeleteTask(string uid, int pid, long roomid)
        {
            Dictionary<string, object> dic = InitStatisticProperty(ActionEmun.TASK_DELETE, uid);
            dic["platform_id"] = pid;
            dic["room_id"] = roomid;
            Statistics(dic);
        }

        public static void CutVideo(string uid, string guid) {
            Dictionary<string, object> dic = InitStatisticProperty(ActionEmun.CUT_VIDEO_START, uid);
            dic["guid"] = guid;
            Statistics(dic);
        }

        public static void CutVideoComplete(string uid, string guid, string md5, double duration, ulong size) {
            Dictionary<string, object> dic = InitStatisticProperty(ActionEmun.CUT_VIDEO_COMPLETE, uid);
            dic["guid"] = guid;
            dic["video_md5"] = md5;
            dic["duration"] = duration;
            dic["video_size"] = size;
            Statistics(dic);
        }

        public static void UploadVideo(string uid,string md5)
        {
            Dictionary<string, object> dic = InitStatisticProperty(ActionEmun.UPLOAD_VIDEO, uid);
            dic["video_md5"] = md5;
            Statistics(dic);
        }

        /// <summary>
        /// The caller returns as soon as the thread starts, and neither the caller nor the thread
        /// reports a failure.
        /// </summary>
        public static void Statistics(Dictionary<string, object> dic) {
            try
            {
                // Drops only threads whose state is exactly Aborted or Stopped, so the list keeps
                // just the sends still in flight.
                ThreadList.RemoveAll(p => p.ThreadState == ThreadState.Aborted
                    || p.ThreadState == ThreadState.Stopped);

                Thread t = new Thread(new ThreadStart(delegate
                  {
                        try
                        {
                            StringBuilder sb = new StringBuilder();
                            sb.Append(Utils.STATISTICS_URL);
                            // Builds STATISTICS_URL?key=value&key=value from the dictionary's
                            // entries, with each value turned into a string in the current
                            // culture. For example, LoginIn("42") yields the pairs user_id=42,
                            // event_type=1 and event_time.
                            if (dic.Count > 0)
                            {
                                sb.Append("?");
                                int index = 0;
                                foreach (var item in dic)
                                {
                                    if (index > 0)
                                    {
                                        sb.Append("&");
                                    }
                                    sb.AppendFormat("{0}={1}", item.Key, item.Value);
                                    index++;
                                }
                            }
                            // EscapeUriString percent-encodes characters such as the spaces in
                            // event_time but leaves ?, & and = intact, so the query structure
                            // survives.
                            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(
                                Uri.EscapeUriString(sb.ToString()));
                            // The response is only opened and disposed, since completing the
                            // request is what counts; an error status throws a WebException into
                            // the empty catch.
                            using (HttpWebResponse res = (HttpWebResponse)req.GetResponse())
                            {
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }));
                // The thread is recorded before it starts, so KillThread can see it while its
                // request is still pending.
                ThreadList.Add(t);
                t.Start();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Ends the event threads still sending, so none keeps the closed program alive.
        /// </summary>
        public static void KillThread() {
            // Iterates a snapshot of the list and aborts only threads still running; the list is
            // then emptied.
            foreach (Thread t in ThreadList.ToList())
            {
                if (t.IsAlive)
                {
                    t.Abort();
                }
            }
            ThreadList.Clear();
        }
        
    }
}
