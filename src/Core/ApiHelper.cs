/*
 * Sends GET requests through one shared HttpClient held by a lazily created single instance. It
 * returns the response's data field only when the JSON code is 100, and can convert that text with
 * a caller-supplied function.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Net.Http;
using System.Web;
using Newtonsoft.Json;

namespace VODRecorder2.Core
{
    public class ApiHelper
    {
        static ApiHelper _Instance = null;
        public static ApiHelper Instance
        {
            get
            {
                if (_Instance == null)
                {
                    _Instance = new ApiHelper();
                }
                return _Instance;
            }
        }

        HttpClient HttpClient = null;

        /// <summary>
        /// Read from the API_URL app setting when the instance is built, and used as the prefix
        /// whenever no base URL is passed.
        /// </summary>
        public string ApiAddress = ConfigurationManager.AppSettings["API_URL"];

        private ApiHelper()
        {
            HttpClient = new HttpClient();
        }

        public string Get(string url, string baseUrl = null)
        {
            if (baseUrl == null)
            {
                baseUrl = ApiAddress;
            }
            // Blocks on the async calls, and joins base and url by plain concatenation, so base B
            // with url /items requests B/items.
            var res = JsonConvert.DeserializeObject<Dictionary<string, object>>(HttpClient.GetAsync($"{baseUrl}{url}").Result.Content.ReadAsStringAsync().Result);
            if (res.ContainsKey("code") && res["code"].ToString() == "100")
            {
                return res["data"].ToType<string>(null);
            }
            else
            {
                return null;
            }
        }

        public T Get<T>(Func<string, T> func, string url, string baseUrl = null)
        {
            var res = Get(url, baseUrl);
            // A null or empty result skips func and returns T's default, such as 0 for int.
            if (res.IsNullOrEmpty())
            {
                return default(T);
            }
            else
            {
                return func(res);
            }
        }

    }
}
