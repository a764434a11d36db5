/*
 * Drives a two-page video browser. A parent view model holds the shared ViewID and the selected
 * room, and two child view models render the room list (ViewID 0) and the selected room's
 * recordings (ViewID 1). Each child builds a SQL where clause from its filters, passes it to
 * DBHelper and refills its observable collection with wrapper view models. Choosing a room sets
 * CurrentRoom, switches ViewID to 1 and loads that room's recording dates. The parent's ViewID
 * setter tells both children to re-evaluate IsShow, so only one page shows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Input;
using VODRecorder2.Core;

namespace VODRecorder2.ViewModel
{
    public class VideoRoomManagerViewModel : ViewModelBase
    {
        public VideoRoomManagerViewModel() { }
        public VideoRoomManagerViewModel(VideoManagerViewModel parent)
        {
            _Parent = parent;
            RecordPlatformSource = new PlatformList();
            // An entry with Id -1 at index 0 stands for all platforms; RecordRoomSearch adds a
            // platform filter only for Id 0 or above.
            PlatformData p = new PlatformData { Id = -1, PlatformName = "所有平台" };
            RecordPlatformSource.Insert(0, p);
            // Selecting the entry runs the setter's search while RecordRoomSource is still null,
            // so that search returns early. The explicit call after the collection is created runs
            // the first real query.
            RecordPlatformSelected = p;
            RecordRoomSource = new System.Collections.ObjectModel.ObservableCollection<RecordRoomViewModel>();
            RecordRoomSearch();
        }
        private VideoManagerViewModel _Parent;
        public List<PlatformData> RecordPlatformSource { get; set; }

        private PlatformData _RecordPlatformSelected;
        public PlatformData RecordPlatformSelected
        {
            get { return _RecordPlatformSelected; }
            set { _RecordPlatformSelected = value; NotifyPropertyChanged("RecordPlatformSelected"); RecordRoomSearch(); }
        }

        private string _AnchorSearchText;
        public string AnchorSearchText
        {
            get { return _AnchorSearchText; }
            set { _AnchorSearchText = value; NotifyPropertyChanged("AnchorSearchText"); }
        }
        public bool IsShow
        {
            get
            {
                return _Parent.ViewID == 0;
            }
        }
        public System.Collections.ObjectModel.ObservableCollection<RecordRoomViewModel> RecordRoomSource { get; set; }
        public ICommand Default
        {
            get
            {
                return new DeletgateCommand(() =>
                {
                    AnchorSearchText = "";
                    // Index 0 is always the all-platforms entry inserted by the constructor.
                    RecordPlatformSelected = RecordPlatformSource[0];
                    RecordRoomSearch();
                });
            }
        }
        public ICommand ToVideoView
        {
            get
            {
                // CurrentRoom must be set before LoadRoom, which reads its RoomID.
                // RoomPlatformName is re-announced because its getter reads the new CurrentRoom.
                return new DeletgateCommand<RecordRoomViewModel>(p =>
                {
                    _Parent.CurrentRoom = p;
                    _Parent.ViewID = 1;
                    _Parent.VideoDetailManager.LoadRoom();
                    _Parent.VideoDetailManager.NotifyPropertyChanged("RoomPlatformName");
                });
            }

        }
        public ICommand Search
        {
            get
            {
                return new DeletgateCommand<string>(p =>
                {
                    if (!Core.AppHelper.Instance.CheckUser() ) {
                        return;
                    }                        
                    // A non-null argument is written to the backing field, so no change event
                    // fires. A null argument, as sent by Refresh, keeps the current text.
                    if (p != null)
                        _AnchorSearchText = p;
                    RecordRoomSearch();
                });
            }
        }
        private void RecordRoomSearch()
        {
            if (RecordRoomSource == null)
                return;

            // The first clause gets " where " and later ones " and ". For example, platform 3 with
            // text a'b yields a platformId = 3 filter and an Anchor like '%a''b%' filter, with the
            // quote doubled.
            StringBuilder builder = new StringBuilder();
            if (RecordPlatformSelected.Id >= 0)
            {
                if (builder.Length > 0)
                    builder.Append(" and ");
                else
                    builder.Append(" where ");
                builder.Append(string.Format(" platformId = {0} ", RecordPlatformSelected.Id));
            }
            if (AnchorSearchText.IsNotNullOrEmpty())
            {
                if (builder.Length > 0)
                    builder.Append(" and ");
                else
                    builder.Append(" where ");
                builder.Append(string.Format(" Anchor like '%{0}%'", AnchorSearchText.Replace("'", "''")));
            }
            var list = db.DBHelper.Instance().QueryRecordRooms(builder.ToString());

            // The collection is cleared and refilled in place, so bindings to it stay attached.
            RecordRoomSource.Clear();
            list.ForEach(p => RecordRoomSource.Add(new RecordRoomViewModel(p, this)));
        }
    }
    public class VideoDetailManagerViewModel : ViewModelBase
    {
        public VideoDetailManagerViewModel() { }
        public VideoDetailManagerViewModel(VideoManagerViewModel parent)
        {
            _Parent = parent;
            RecordVideoSource = new System.Collections.ObjectModel.ObservableCollection<RecordVideoViewModel>();
        }
        VideoManagerViewModel _Parent;
        public List<DateTime> VideoDate { get; set; } = new List<DateTime>();
        public void LoadRoom()
        {
            // Date drops the time of day and Distinct removes repeats, leaving one midnight value
            // per day with recordings, which matches the calendar's day values.
            VideoDate = db.DBHelper.Instance().QueryRecordVideoStartDate(_Parent.CurrentRoom.RoomID)
                .Select(p => p.Date).Distinct().ToList();
            // Clearing the picked date runs RecordVideoSearch through the setter, listing every
            // video of the new room.
            VideoDatePickerSelected = null;
        }
        public ICommand DateLoad
        {
            get
            {
                return new DeletgateCommand<System.Windows.Controls.Primitives.CalendarDayButton>(p =>
                {
                    // Each calendar day button carries its DateTime as DataContext. Days found in
                    // VideoDate are shaded gray, and other days are left unchanged.
                    var dataContext = (DateTime)p.DataContext;
                    if (VideoDate.Contains(dataContext))
                    {
                        p.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.LightGray);
                    }
                });
            }
        }
        public string RoomPlatformName
        {
            get
            {
                return _Parent.CurrentRoom.PlatformName;
            }
        }

        private DateTime? _VideoDatePickerSelected;
        public DateTime? VideoDatePickerSelected
        {
            get { return _VideoDatePickerSelected; }
            set { _VideoDatePickerSelected = value; NotifyPropertyChanged("VideoDatePickerSelected"); RecordVideoSearch(); }
        }
        private string _AnchorSearchText;
        public string AnchorSearchText
        {
            get { return _AnchorSearchText; }
            set { _AnchorSearchText = value; NotifyPropertyChanged("AnchorSearchText"); }
        }
        public System.Collections.ObjectModel.ObservableCollection<RecordVideoViewModel> RecordVideoSource { get; set; }
        public ICommand Default
        {
            get
            {
                return new DeletgateCommand(() =>
                {
                    AnchorSearchText = "";
                    VideoDatePickerSelected = null;
                    RecordVideoSearch();
                });
            }
        }
        public ICommand Search
        {
            get
            {
                return new DeletgateCommand<string>(p =>
                {
                    if (!Core.AppHelper.Instance.CheckUser()) {
                        return;
                    }      

                    if (p != null)
                        _AnchorSearchText = p;
                    RecordVideoSearch();
                });
            }
        }
        private void RecordVideoSearch()
        {
            if (RecordVideoSource == null)
                return;

            StringBuilder builder = new StringBuilder();
            // The RoomId clause always comes first, so the builder is never empty and every later
            // filter is joined with " and ".
            builder.Append(string.Format(" where RoomId={0}", _Parent.CurrentRoom.RoomID));
            if (VideoDatePickerSelected != null)
            {
                if (builder.Length > 0)
                    builder.Append(" and ");
                else
                    builder.Append(" where ");
                // Matches RecordStart as text containing the picked day in yyyy-MM-dd form.
                builder.Append(string.Format(" RecordStart like '%{0}%'", VideoDatePickerSelected.Value.ToString("yyyy-MM-dd")));
            }
            if (AnchorSearchText.IsNotNullOrEmpty())
            {
                if (builder.Length > 0)
                    builder.Append(" and ");
                else
                    builder.Append(" where ");
                var escaped = AnchorSearchText.Replace("'", "''");
                // The same quote-doubled text is matched against anchor, room title and memo, and
                // the three tests are grouped in parentheses so the OR does not escape the AND
                // chain.
                builder.Append(string.Format(" (Anchor like '%{0}%' or RoomTitle like '%{1}%' or Memo like '%{2}%')", escaped, escaped, escaped));
            }
            // Newest recordings first.
            builder.Append(" order by RecordStart desc");
            var list = db.DBHelper.Instance().QueryRecordVideos(builder.ToString());

            RecordVideoSource.Clear();
            list.ForEach(p => RecordVideoSource.Add(new RecordVideoViewModel(p, this)));
        }
        public bool IsShow
        {
            get
            {
                return _Parent.ViewID == 1;
            }
        }
        public ICommand ToRoomView
        {
            get
            {
                return new DeletgateCommand(() =>
                {
                    _Parent.ViewID = 0;
                });
            }

        }
    }

    public class VideoManagerViewModel : ViewModelBase
    {
        public VideoManagerViewModel()
        {
            //非winform调试情况下
            if (Core.AppHelper.Instance == null)
                return;
            // Registers this instance on AppHelper before creating the children. Both children
            // keep this parent to read ViewID and CurrentRoom.
            Core.AppHelper.Instance.VideoManagerViewModel = this;
            VideoRoomManager = new VideoRoomManagerViewModel(this);
            VideoDetailManager = new VideoDetailManagerViewModel(this);
        }
        public void Refresh()
        {
            // Queued on the dispatcher, so it returns at once and the reset runs later on the
            // dispatcher's thread. It returns to the room list and reruns the room search with the
            // current filters.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                ViewID = 0;
                VideoRoomManager.Search.Execute(null);
            }));
        }
        public VideoRoomManagerViewModel VideoRoomManager { get; set; }
        public VideoDetailManagerViewModel VideoDetailManager { get; set; }

        private int _ViewID;
        public int ViewID
        {
            get { return _ViewID; }
            set
            {
                // No event is raised for ViewID itself; both children re-announce IsShow instead.
                // The children must already exist, so this fails if the constructor returned
                // early.
                _ViewID = value;
                VideoRoomManager.NotifyPropertyChanged("IsShow");
                VideoDetailManager.NotifyPropertyChanged("IsShow");
            }
        }

        /// <summary>
        /// The room picked in the room list, read by the detail view model's query and its platform
        /// label.
        /// </summary>
        public RecordRoomViewModel CurrentRoom { get; set; }
    }
}
