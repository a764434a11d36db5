/*
 * Singleton wrapper around the favourite-room API endpoints. Each call first runs
 * AppHelper.CheckUser, which may open the login dialog. If no user results, GetList returns null
 * and Add and Delete do nothing. Requests are built as query strings carrying the current user's
 * uid, with room URLs URL-encoded, and exceptions are rethrown to the caller. RoomInfo mirrors the
 * JSON fields of a room record.
 */
using System;
using System.Collections.Generic;
using System.Web;

namespace VODRecorder2.Core
{
    /// <summary>
    /// 收藏房间帮助类
    /// </summary>
    public class RoomInfoHelper
    {
        public static RoomInfoHelper Instance = new RoomInfoHelper();

        private RoomInfoHelper() { }

        public string API_USERROOM_GET = "/api/youmeng/getUserRooms";
        public string API_USERROOM_ADD = "/api/youmeng/addUserRoom";
        public string API_USERROOM_DEL = "/api/youmeng/deleteUserRooms";

        /// <summary>
        ///     获取收藏房间列表
        /// </summary>
        /// <returns></returns>
        public List<RoomInfo> GetList()
        {
            try
            {
                if (!AppHelper.Instance.CheckUser())
                    return null;

                var url = $"{API_USERROOM_GET}?userId={AppHelper.Instance.CurrentUser.uid}";

                // The reply body is deserialized into a list of RoomInfo; the lambda is handed to
                // ApiHelper, which supplies the raw string.
                var ret = ApiHelper.Instance.Get(val => Newtonsoft.Json.JsonConvert.DeserializeObject<List<RoomInfo>>(val), url);
                
                return ret;
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// 添加收藏
        /// </summary>
        /// <param name="info"></param>
        public void Add(RoomInfo info)
        {
            try
            {
                if (!AppHelper.Instance.CheckUser())
                    return;

                // info.url is URL-encoded so that characters such as & or ? inside it do not break
                // the query string.
                var url = $"{API_USERROOM_ADD}?userId={AppHelper.Instance.CurrentUser.uid}&platform_id={info.platform_id}&room_num={info.room_num}&url={HttpUtility.UrlEncode(info.url)}";

                ApiHelper.Instance.Get(url);
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// 删除收藏
        /// </summary>
        /// <param name="url"></param>
        public void Delete(string url)
        {
            try
            {
                if (!AppHelper.Instance.CheckUser())
                    return;

                // The url parameter is overwritten with the full request path, with the room URL
                // encoded in the url query field.
                url = $"{API_USERROOM_DEL}?userId={AppHelper.Instance.CurrentUser.uid}&url={HttpUtility.UrlEncode(url)}";

                ApiHelper.Instance.Get(url);
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Property names match the JSON keys exactly, so Newtonsoft can map them without
        /// attributes; every field is kept as a string.
        /// </summary>
        public struct RoomInfo
        {
            public string id { get; set; }
            public string user_id { get; set; }
            public string platform_id { get; set; }
            public string room_num { get; set; }
            public string url { get; set; }
        }
    }
}
