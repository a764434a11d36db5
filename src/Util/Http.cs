using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web;
using Newtonsoft.Json;

namespace Util
{
    /// <summary>
    /// Uploads a file in frames: each frame is one POST of raw bytes to
    /// url?file=&amp;name=&amp;offset=&amp;total=, answered {"code":100,...} on success.
    /// </summary>
    public static class Http
    {
        public const int UploadFrameBytes = 512 * 1024;

        private static readonly HttpClient Client = new HttpClient();

        /// <summary>
        /// Sends stream from start, off the caller's thread, and after each frame calls
        /// callback(false, uploadedSoFar, totalSize); a callback that returns false stops the
        /// upload. A failed frame calls callback(true, uploadedSoFar, totalSize) once and stops.
        /// </summary>
        public static void UploadFile(string url, Stream stream, string fileName, string remoteName, long start, Func<bool, long, long, bool> callback, object state)
        {
            Task.Run(async () =>
            {
                long total = stream.Length;
                long sent = start;
                byte[] buffer = new byte[UploadFrameBytes];
                do
                {
                    int length;
                    try
                    {
                        stream.Seek(sent, SeekOrigin.Begin);
                        length = stream.Read(buffer, 0, (int)Math.Min(UploadFrameBytes, total - sent));
                        string address = $"{url}?file={HttpUtility.UrlEncode(fileName)}&name={HttpUtility.UrlEncode(remoteName)}&offset={sent}&total={total}";
                        var response = await Client.PostAsync(address, new ByteArrayContent(buffer, 0, length));
                        response.EnsureSuccessStatusCode();
                        var reply = JsonConvert.DeserializeObject<Dictionary<string, object>>(await response.Content.ReadAsStringAsync());
                        if (!reply.ContainsKey("code") || reply["code"].ToString() != "100")
                        {
                            throw new HttpRequestException($"upload refused: {reply}");
                        }
                    }
                    catch (Exception)
                    {
                        callback(true, sent, total);
                        return;
                    }
                    sent += length;
                    if (!callback(false, sent, total))
                    {
                        return;
                    }
                }
                while (sent < total);
            });
        }
    }
}
