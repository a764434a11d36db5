using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Web;
using Newtonsoft.Json;

namespace LiveStream
{
    /// <summary>
    /// Calls the room-info service: GET RPCHost/GET_ROOMINFO_METHOD?url=... answers
    /// {"code":100,"data":...}; any other code is a failure.
    /// </summary>
    public static class MyHttpClient
    {
        /// <summary>
        /// Address of the room-info service, e.g. http://host:port.
        /// </summary>
        public static string RPCHost { get; set; }

        private static readonly HttpClient Client = new HttpClient();

        /// <summary>
        /// The room's base info, with its current live state.
        /// </summary>
        public static RoomBaseInfo GetBaseInfo(string roomUrl)
        {
            return Call<RoomBaseInfo>(roomUrl, "");
        }

        /// <summary>
        /// The address of the room's live stream.
        /// </summary>
        public static string GetStreamUrl(string roomUrl)
        {
            return Call<string>(roomUrl, "&stream=1");
        }

        private static T Call<T>(string roomUrl, string query)
        {
            string address = $"{RPCHost}/{VODRecorder2.Utils.GET_ROOMINFO_METHOD}?url={HttpUtility.UrlEncode(roomUrl)}{query}";
            var reply = JsonConvert.DeserializeObject<Dictionary<string, object>>(Client.GetStringAsync(address).Result);
            if (!reply.ContainsKey("code") || reply["code"].ToString() != "100")
            {
                throw new Exception($"room info failed: {roomUrl}");
            }
            return JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(reply["data"]));
        }
    }
}
