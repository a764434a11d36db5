/*
 * Holds one uploaded video's fields as received, with RecordTime giving a display form of
 * record_time.
 */
using System;

namespace VODRecorder2
{
    public class UploadedVideo
    {
        public string id { get; set; }

        public string title { get; set; }

        public string record_time { get; set; }

        /// <summary>
        /// Parses record_time with the current culture and returns only the year-month-day part; a
        /// null or unparsable value yields an empty string instead of an exception.
        /// </summary>
        public string RecordTime {
            get {
                try
                {
                    DateTime dt = DateTime.Parse(record_time);
                    return dt.ToString("yyyy-MM-dd");
                }
                catch (Exception)
                {
                    return "";
                }
            }
        }

        public string video_url { get; set; }

        public string status { get; set; }

        public string name { get; set; }

    }
}
