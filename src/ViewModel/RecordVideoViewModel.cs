using System;
using System.IO;
using System.Windows.Input;
using VODRecorder2.Core;
using VODRecorder2.db;
using VODRecorder2.Models;

namespace VODRecorder2.ViewModel
{
    /// <summary>
    /// One recording in the video manager's video list, with its actions.
    /// </summary>
    public class RecordVideoViewModel : ViewModelBase
    {
        private readonly VideoDetailManagerViewModel _Parent;

        public RecordVideoViewModel(RecordVideo video, VideoDetailManagerViewModel parent)
        {
            RecordVideo = video;
            _Parent = parent;
        }

        public RecordVideo RecordVideo { get; }

        public string Memo => RecordVideo.Memo;

        /// <summary>
        /// BarrageState: 1 downloading, 2 no chat, 3 downloaded, otherwise not downloaded.
        /// </summary>
        public string BarrageStatus
        {
            get
            {
                switch (RecordVideo.BarrageState)
                {
                    case 1: return "弹幕下载中";
                    case 2: return "无弹幕";
                    case 3: return "弹幕已下载";
                    default: return "弹幕未下载";
                }
            }
        }

        public void ChangeBStatus()
        {
            NotifyPropertyChanged("BarrageStatus");
        }

        /// <summary>
        /// Opens the recording in the clip editor.
        /// </summary>
        public ICommand Open => new DeletgateCommand(() =>
        {
            if (!AppHelper.Instance.CheckUser())
                return;
            new VLCPlayerForm2 { Data = { Video = RecordVideo, User = AppHelper.Instance.CurrentUser } }.ShowDialog();
        });

        /// <summary>
        /// Downloads the chat of the recording again.
        /// </summary>
        public ICommand Barrage => new DeletgateCommand(() =>
        {
            if (!AppHelper.Instance.CheckUser())
                return;
            DBHelper.Instance().ChangeBState(RecordVideo.Id, 1);
            RecordVideo.BarrageState = 1;
            ChangeBStatus();
            this.DownloadBarrage();
        });

        public ICommand EditMemo => new DeletgateCommand(() =>
        {
            if (!AppHelper.Instance.CheckUser())
                return;
            new InputMessageDialog("请输入备注") { Listener = ChangeMemo }.ShowDialog();
        });

        public ICommand Delete => new DeletgateCommand(() =>
        {
            if (AppHelper.Instance.CheckUser() && System.Windows.Forms.MessageBox.Show("确定要删除该视频吗?", "删除视频", System.Windows.Forms.MessageBoxButtons.OKCancel) == System.Windows.Forms.DialogResult.OK)
            {
                DeleteVideo();
            }
        });

        public void ChangeMemo(string memo)
        {
            DBHelper.Instance().ChangeMemo(RecordVideo.Id, memo);
            RecordVideo.Memo = memo;
            NotifyPropertyChanged("Memo");
        }

        /// <summary>
        /// Deletes the recording's video and chat files, its row, and its folder once empty.
        /// </summary>
        public void DeleteVideo()
        {
            string mp4 = RecordVideo.RecordPath;
            File.Delete(mp4);
            File.Delete(Path.Combine(Path.GetDirectoryName(mp4), Path.GetFileNameWithoutExtension(mp4) + ".csv"));
            DBHelper.Instance().DeleteDataById(RecordVideo.Id, DBHelper.TABLE_RECORDVIDEO);
            if (AppHelper.Instance.CurrentUser != null)
            {
                StatisticsUtil.VideoDelete(AppHelper.Instance.CurrentUser.uid, RecordVideo.Md5);
            }
            _Parent.RecordVideoSource.Remove(this);
            try
            {
                Utils.DeleteEmptyDir(Path.GetDirectoryName(mp4));
            }
            catch (IOException)
            {
                // The folder still holds the clip folder.
            }
        }
    }
}
