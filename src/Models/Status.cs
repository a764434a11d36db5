namespace VODRecorder2.Models
{
    /// <summary>
    /// 下载任务状态, stored as INTEGER; 0 is the idle state.
    /// </summary>
    public enum TaskStatus
    {
        Idle = 0,
        Prepareing,
        Prepared,
        Running,
        Stopping,
        Stopped,
        Error,
        Todo
    }

    /// <summary>
    /// 房间状态
    /// </summary>
    public enum RoomStatus
    {
        NotOnline = 0,
        Living,
        Looping
    }

    /// <summary>
    /// 上传状态
    /// </summary>
    public enum UploadStatus
    {
        NotUploaded = 0,
        Uploading,
        Uploaded
    }

    /// <summary>
    /// 审核状态
    /// </summary>
    public enum ReviewStatus
    {
        NotReviewed = 0,
        Reviewing,
        Pass,
        NotPass
    }
}
