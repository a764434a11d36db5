// Plain stand-in for the maker's servers (passport, version check, account API, upload, clip
// lists, statistics) and for the room-info service, which resolves live rooms on the internet
// and cannot be had here. It listens on loopback at the addresses of the program's settings and
// answers from what it was sent and holds. Sign-in is not rebuilt: the authorize page takes any
// account name. Live rooms are made up from their URL, and their stream is a test picture and
// tone that ffmpeg makes.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using Newtonsoft.Json;

namespace Server
{
    public class StandInServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly Dictionary<string, Func<HttpListenerContext, object>> routes = new Dictionary<string, Func<HttpListenerContext, object>>();
        private readonly NameValueCollection settings;
        private readonly object sync = new object();
        private readonly Random random = new Random();

        private readonly Dictionary<string, string> refreshTokens = new Dictionary<string, string>();
        private readonly Dictionary<string, string> accessTokens = new Dictionary<string, string>();
        private readonly Dictionary<string, List<Dictionary<string, string>>> userRooms = new Dictionary<string, List<Dictionary<string, string>>>();
        private readonly Dictionary<string, MemoryStream> uploads = new Dictionary<string, MemoryStream>();
        private readonly Dictionary<string, long> uploadSizes = new Dictionary<string, long>();
        private readonly Dictionary<string, Dictionary<string, string>> videos = new Dictionary<string, Dictionary<string, string>>();
        private readonly Dictionary<string, List<KeyValuePair<DateTime, string>>> chat = new Dictionary<string, List<KeyValuePair<DateTime, string>>>();

        /// <summary>
        /// Length of one live period of a room, in seconds.
        /// </summary>
        private const int StreamSeconds = 60;

        /// <summary>
        /// The newest client version; never newer than the build, so no update starts.
        /// </summary>
        private const string ClientVersion = "1.0";

        public StandInServer(NameValueCollection settings)
        {
            this.settings = settings;
            string api = settings["API_URL"];
            string roomInfo = $"http://{settings["GET_ROOMINFO_HOST"]}:{settings["GET_ROOMINFO_PORT"]}";
            string passport = settings["PASSPORD_URL"];
            Route(settings["OAUTH_URL"] + "/lanvoza/getUpClientLastVersion", c => Ok(ClientVersion));
            Route(passport + "/authorize", Authorize);
            Route(passport + "/v1/api/token", Token);
            Route(passport + "/v1/api/userInfo", UserInfo);
            Route(api + "/api/youmeng/getUserRooms", GetUserRooms);
            Route(api + "/api/youmeng/addUserRoom", AddUserRoom);
            Route(api + "/api/youmeng/deleteUserRooms", DeleteUserRooms);
            Route(api + "/api/youmeng/getCsvDanmaku", GetCsvDanmaku);
            Route(api + "/api/youmeng/danmaku.csv", DanmakuCsv);
            Route(settings["UPLOAD_URL"], Upload);
            Route(settings["PUT_VIDEO_URL"], PutVideo);
            Route(settings["GET_VIDEO_URL"], GetVideos);
            Route(settings["GET_UPLOADER_VIDEO_MONTH_LIST"], GetVideoMonths);
            // Statistics events are only acknowledged; Handle logs each one.
            Route(settings["STATISTICS_URL"], c => Ok(""));
            Route(roomInfo + "/" + settings["GET_ROOMINFO_METHOD"], RoomInfo);
            Route(roomInfo + "/live", Live);
        }

        private void Route(string url, Func<HttpListenerContext, object> handler)
        {
            var uri = new Uri(url);
            string prefix = uri.GetLeftPart(UriPartial.Authority) + "/";
            if (!listener.Prefixes.Contains(prefix))
                listener.Prefixes.Add(prefix);
            routes[uri.GetLeftPart(UriPartial.Path).TrimEnd('/')] = handler;
        }

        public void Start()
        {
            listener.Start();
            Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try
                    {
                        context = await listener.GetContextAsync();
                    }
                    catch (Exception)
                    {
                        return;
                    }
                    _ = Task.Run(() => Handle(context));
                }
            });
        }

        public void Dispose()
        {
            listener.Close();
        }

        private void Handle(HttpListenerContext context)
        {
            try
            {
                Console.WriteLine($"{context.Request.HttpMethod} {context.Request.Url}");
                string key = context.Request.Url.GetLeftPart(UriPartial.Path).TrimEnd('/');
                object reply = routes.TryGetValue(key, out var handler) ? handler(context) : Code("404");
                if (reply is string text)
                {
                    Write(context, "text/html; charset=utf-8", text);
                }
                else if (reply != null)
                {
                    Write(context, "application/json; charset=utf-8", JsonConvert.SerializeObject(reply));
                }
            }
            catch (Exception)
            {
                context.Response.StatusCode = 500;
            }
            finally
            {
                try { context.Response.Close(); } catch (Exception) { }
            }
        }

        private static void Write(HttpListenerContext context, string type, string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            context.Response.ContentType = type;
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
        }

        private static Dictionary<string, object> Ok(object data) => new Dictionary<string, object> { ["code"] = "100", ["msg"] = "", ["data"] = data };

        private static Dictionary<string, object> Code(string code) => new Dictionary<string, object> { ["code"] = code, ["msg"] = "refused" };

        private static NameValueCollection Query(HttpListenerContext c) => HttpUtility.ParseQueryString(c.Request.Url.Query);

        private static NameValueCollection Form(HttpListenerContext c)
        {
            using (var reader = new StreamReader(c.Request.InputStream, Encoding.UTF8))
                return HttpUtility.ParseQueryString(reader.ReadToEnd());
        }

        private string NewToken()
        {
            const string letters = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";
            lock (random)
                return new string(Enumerable.Range(0, 24).Select(i => letters[random.Next(letters.Length)]).ToArray());
        }

        /// <summary>
        /// Issues tokens for a user name and returns them as a dictionary.
        /// </summary>
        private Dictionary<string, string> Issue(string user)
        {
            var tokens = new Dictionary<string, string> { ["access_token"] = NewToken(), ["refresh_token"] = NewToken() };
            lock (sync)
            {
                accessTokens[tokens["access_token"]] = user;
                refreshTokens[tokens["refresh_token"]] = user;
            }
            return tokens;
        }

        #region passport and version
        /// <summary>
        /// Without an account name, a form asking for one; with it, a page that goes back to the
        /// program's OAUTH_URL/pmftool address carrying new tokens.
        /// </summary>
        private object Authorize(HttpListenerContext c)
        {
            string user = Query(c)["uid"];
            if (string.IsNullOrWhiteSpace(user))
            {
                return "<html><body><form method=\"get\" action=\"authorize\">账号 <input name=\"uid\"/> <input type=\"submit\" value=\"登录\"/></form></body></html>";
            }
            var tokens = Issue(user);
            string back = $"{settings["OAUTH_URL"]}/pmftool?access_token={tokens["access_token"]}&refresh_token={tokens["refresh_token"]}&unionid={HttpUtility.UrlEncode("u" + user)}&uid={HttpUtility.UrlEncode(user)}";
            // The browser is sent on by the page itself, so the program sees the navigation.
            return $"<html><head><meta http-equiv=\"refresh\" content=\"0;url={back}\"/></head><body><a href=\"{back}\">继续</a></body></html>";
        }

        /// <summary>
        /// Swaps a refresh token it issued for new tokens; the old one is spent.
        /// </summary>
        private object Token(HttpListenerContext c)
        {
            var form = Form(c);
            string user;
            lock (sync)
            {
                if (form["grant_type"] != "refresh_token" || form["refresh_token"] == null || !refreshTokens.TryGetValue(form["refresh_token"], out user))
                    return new Dictionary<string, string> { ["error"] = "invalid_grant" };
                refreshTokens.Remove(form["refresh_token"]);
            }
            return Issue(user);
        }

        private object UserInfo(HttpListenerContext c)
        {
            string token = Form(c)["access_token"];
            lock (sync)
            {
                if (token == null || !accessTokens.TryGetValue(token, out string user))
                    return new Dictionary<string, string> { ["error"] = "invalid_token" };
                return new Dictionary<string, string> { ["nickname"] = user };
            }
        }
        #endregion

        #region account rooms
        private List<Dictionary<string, string>> RoomsOf(string user)
        {
            if (!userRooms.TryGetValue(user ?? "", out var rooms))
                userRooms[user ?? ""] = rooms = new List<Dictionary<string, string>>();
            return rooms;
        }

        private object GetUserRooms(HttpListenerContext c)
        {
            lock (sync)
                return Ok(RoomsOf(Query(c)["userId"]).ToList());
        }

        private object AddUserRoom(HttpListenerContext c)
        {
            var q = Query(c);
            if (string.IsNullOrEmpty(q["userId"]) || string.IsNullOrEmpty(q["url"]))
                return Code("400");
            lock (sync)
            {
                var rooms = RoomsOf(q["userId"]);
                rooms.RemoveAll(r => r["url"] == q["url"]);
                string id = (rooms.Count == 0 ? 1 : rooms.Max(r => int.Parse(r["id"])) + 1).ToString();
                rooms.Add(new Dictionary<string, string> { ["id"] = id, ["user_id"] = q["userId"], ["platform_id"] = q["platform_id"], ["room_num"] = q["room_num"], ["url"] = q["url"] });
                return Ok(id);
            }
        }

        private object DeleteUserRooms(HttpListenerContext c)
        {
            var q = Query(c);
            lock (sync)
                return Ok(RoomsOf(q["userId"]).RemoveAll(r => r["url"] == q["url"]).ToString());
        }
        #endregion

        #region chat
        /// <summary>
        /// Seconds since 1970-01-01 in local time, as the program counts them.
        /// </summary>
        private static long Stamp(DateTime time) => (long)(time - TimeZone.CurrentTimeZone.ToLocalTime(new DateTime(1970, 1, 1))).TotalSeconds;

        private void AddChat(string room, string text)
        {
            lock (sync)
            {
                if (!chat.TryGetValue(room, out var lines))
                    chat[room] = lines = new List<KeyValuePair<DateTime, string>>();
                lines.Add(new KeyValuePair<DateTime, string>(DateTime.Now, text));
            }
        }

        /// <summary>
        /// The address of the room's chat between stTime and endTime; refused for a room that
        /// never had any.
        /// </summary>
        private object GetCsvDanmaku(HttpListenerContext c)
        {
            var q = Query(c);
            lock (sync)
            {
                if (q["roomId"] == null || !chat.ContainsKey(q["roomId"]))
                    return Code("10020");
            }
            return Ok($"{settings["API_URL"]}/api/youmeng/danmaku.csv?roomId={q["roomId"]}&stTime={q["stTime"]}&endTime={q["endTime"]}");
        }

        private object DanmakuCsv(HttpListenerContext c)
        {
            var q = Query(c);
            long start = long.Parse(q["stTime"]), end = long.Parse(q["endTime"]);
            var text = new StringBuilder();
            lock (sync)
            {
                if (chat.TryGetValue(q["roomId"] ?? "", out var lines))
                {
                    foreach (var line in lines.Where(l => Stamp(l.Key) >= start && Stamp(l.Key) <= end))
                        text.Append($"\"{line.Key:yyyy-MM-dd HH:mm:ss}\",\"{line.Value}\"\n");
                }
            }
            Write(c, "text/csv; charset=utf-8", text.ToString());
            return null;
        }
        #endregion

        #region upload and clips
        /// <summary>
        /// One frame of a file: the body is written at offset; frames must come in order.
        /// </summary>
        private object Upload(HttpListenerContext c)
        {
            var q = Query(c);
            string name = q["name"];
            long offset = long.Parse(q["offset"]), total = long.Parse(q["total"]);
            lock (sync)
            {
                if (!uploads.TryGetValue(name, out var data) || offset == 0)
                    uploads[name] = data = new MemoryStream();
                if (offset != data.Length)
                    return Code("10012");
                c.Request.InputStream.CopyTo(data);
                uploadSizes[name] = total;
                return Ok(data.Length);
            }
        }

        private bool Complete(string name, out byte[] bytes)
        {
            bytes = null;
            if (!uploads.TryGetValue(name, out var data) || data.Length != uploadSizes[name])
                return false;
            bytes = data.ToArray();
            return true;
        }

        /// <summary>
        /// Commits "md5_mp4" once its video, whose MD5 it must match, and its "md5_jpg" cover are
        /// both complete: "100" with a new video id, "10015" when that video was committed before.
        /// </summary>
        private object PutVideo(HttpListenerContext c)
        {
            var q = Query(c);
            string name = q["video_url"] ?? "";
            string md5 = name.EndsWith("_mp4") ? name.Substring(0, name.Length - 4) : name;
            lock (sync)
            {
                if (videos.Values.Any(v => v["md5"] == md5))
                    return Code("10015");
                if (!Complete(md5 + "_mp4", out byte[] video) || !Complete(md5 + "_jpg", out _))
                    return Code("10010");
                using (var hash = MD5.Create())
                {
                    if (BitConverter.ToString(hash.ComputeHash(video)).Replace("-", "") != md5.ToUpperInvariant())
                        return Code("10011");
                }
                string id = (videos.Count + 1).ToString();
                videos[id] = new Dictionary<string, string>
                {
                    ["id"] = id,
                    ["md5"] = md5,
                    ["user_id"] = q["user_id"],
                    ["title"] = q["title"],
                    ["record_time"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                    ["video_url"] = name,
                    ["status"] = "审核中",
                    ["name"] = q["host_name"],
                    ["duration"] = q["duration"],
                };
                return Ok(id);
            }
        }

        private IEnumerable<Dictionary<string, string>> VideosOf(string user) => videos.Values.Where(v => v["user_id"] == user);

        private object GetVideos(HttpListenerContext c)
        {
            var q = Query(c);
            string date = q["date"] ?? "", host = q["host_name"] ?? "";
            lock (sync)
                return Ok(VideosOf(q["user_id"]).Where(v => v["record_time"].StartsWith(date) && (v["name"] ?? "").Contains(host)).ToList());
        }

        private object GetVideoMonths(HttpListenerContext c)
        {
            lock (sync)
                return Ok(VideosOf(Query(c)["userId"]).GroupBy(v => v["record_time"].Substring(0, 7)).OrderByDescending(g => g.Key)
                    .Select(g => new Dictionary<string, string> { ["vmonth"] = g.Key, ["vcount"] = g.Count().ToString() }).ToList());
        }
        #endregion

        #region room info and live streams
        /// <summary>
        /// The room number is the URL's last path part; a URL without a number there is a room
        /// it does not know.
        /// </summary>
        private static string RoomNumber(string url)
        {
            if (url == null || !Uri.TryCreate(url, UriKind.Absolute, out var uri))
                return null;
            string last = uri.AbsolutePath.TrimEnd('/').Split('/').Last();
            return last.Length > 0 && last.All(char.IsDigit) ? last : null;
        }

        /// <summary>
        /// Base info of a known room, which is always live; with stream=1, its stream address.
        /// </summary>
        private object RoomInfo(HttpListenerContext c)
        {
            var q = Query(c);
            string room = RoomNumber(q["url"]);
            if (room == null)
                return Code("404");
            if (q["stream"] == "1")
                return Ok($"http://{settings["GET_ROOMINFO_HOST"]}:{settings["GET_ROOMINFO_PORT"]}/live?room={room}");
            return Ok(new Dictionary<string, object>
            {
                ["room_id"] = long.Parse(room),
                ["room_name"] = $"直播间{room}",
                ["anchor_nick"] = $"主播{room}",
                ["room_url"] = q["url"],
                ["liveStatus"] = 1,
            });
        }

        /// <summary>
        /// Streams one live period as MPEG-TS in real time, and posts a chat line for the room
        /// each second while it runs.
        /// </summary>
        private object Live(HttpListenerContext c)
        {
            string room = Query(c)["room"];
            if (room == null || !room.All(char.IsDigit))
                return Code("404");
            var info = new ProcessStartInfo("ffmpeg",
                $"-nostdin -hide_banner -loglevel error -re -f lavfi -i testsrc=size=320x240:rate=25 -f lavfi -i sine=frequency=440 -t {StreamSeconds} -c:v libx264 -preset ultrafast -g 25 -c:a aac -f mpegts pipe:1")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                CreateNoWindow = true
            };
            c.Response.ContentType = "video/mp2t";
            c.Response.SendChunked = true;
            using (var ffmpeg = Process.Start(info))
            {
                var clock = Stopwatch.StartNew();
                long said = -1;
                byte[] buffer = new byte[16 * 1024];
                try
                {
                    int read;
                    while ((read = ffmpeg.StandardOutput.BaseStream.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        c.Response.OutputStream.Write(buffer, 0, read);
                        c.Response.OutputStream.Flush();
                        long second = (long)clock.Elapsed.TotalSeconds;
                        if (second != said)
                        {
                            said = second;
                            AddChat(room, $"弹幕 {second}");
                        }
                    }
                }
                finally
                {
                    if (!ffmpeg.HasExited)
                        ffmpeg.Kill();
                }
            }
            return null;
        }
        #endregion
    }
}
