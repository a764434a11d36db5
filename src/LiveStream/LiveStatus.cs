namespace LiveStream
{
    /// <summary>
    /// 直播状态, as the room-info service reports it.
    /// </summary>
    public enum LiveStatus
    {
        Offline = 0,
        Online = 1
    }

    /// <summary>
    /// 录制器状态, carried by the recorder's progress reports.
    /// </summary>
    public enum RecorderStatus
    {
        Idle,
        Running,
        Stoping
    }

    /// <summary>
    /// 房间基本信息
    /// </summary>
    public class RoomBaseInfo
    {
        public long room_id { get; set; }
        public string room_name { get; set; }
        public string anchor_nick { get; set; }
        public string room_url { get; set; }
        public LiveStatus liveStatus { get; set; }
    }
}
