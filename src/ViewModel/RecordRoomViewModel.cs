using System;
using System.Windows.Input;
using VODRecorder2.Models;

namespace VODRecorder2.ViewModel
{
    /// <summary>
    /// One recorded room in the video manager's room list.
    /// </summary>
    public class RecordRoomViewModel : ViewModelBase
    {
        private readonly VideoRoomManagerViewModel _Parent;

        public RecordRoomViewModel(RecordRoom room, VideoRoomManagerViewModel parent)
        {
            RecordRoom = room;
            _Parent = parent;
        }

        public RecordRoom RecordRoom { get; }

        public long RoomID => RecordRoom.RoomId;

        public string Anchor => RecordRoom.Anchor;

        public string RoomTitle => RecordRoom.RoomTitle;

        public int VideoCount => RecordRoom.VideoCount;

        public DateTime Time => RecordRoom.Time;

        /// <summary>
        /// 平台-主播, as the room's recordings show it.
        /// </summary>
        public string PlatformName => new RecordVideo { PlatformId = RecordRoom.PlatformId, Anchor = RecordRoom.Anchor }.PlatformName;

        /// <summary>
        /// Opens this room's videos; the list passes the room itself as the parameter.
        /// </summary>
        public ICommand ToVideoView => _Parent.ToVideoView;
    }
}
