/*
 * Keeps the main window's bound state (recording folder, free disk space and its warning colour,
 * transfer speeds, login display) and offers two commands that sync the recording task list with
 * the RoomInfoHelper room store. Shared settings, the platform list and the current user all come
 * from the AppHelper.Instance singleton, and the constructor registers this view model there.
 * Uploading replaces the remote entries with one per local task. Downloading stops and removes
 * every local task, then rebuilds TaskList, the Recorder rooms and the DBHelper task URLs from the
 * remote list.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Windows;
using VODRecorder2.Models;
using System.Data;
using System.Windows.Input;
using System.Linq;
using System.Windows.Media;
using VODRecorder2.db;
using VODRecorder2.Core;
using static VODRecorder2.Core.RoomInfoHelper;

namespace VODRecorder2.ViewModel
{
    public class MainViewModel : ViewModelBase
    {
        /// <summary>
        /// 视频录制器
        /// </summary>
        public VideoRecorder2 Recorder { get; set; }

        /// <summary>
        /// 任务列表
        /// </summary>
        public ObservableCollection<RecordingTask> TaskList { get; set; }

        /// <summary>
        /// 录制目录
        /// </summary>
        private string _RecPath;

        /// <summary>
        /// 硬盘空间
        /// </summary>
        private long _AvailableSpace;

        /// <summary>
        /// 默认颜色
        /// </summary>
        private SolidColorBrush _Default = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF666666"));

        /// <summary>
        /// 高亮颜色
        /// </summary>
        private SolidColorBrush _Red = new SolidColorBrush(Colors.Red);

        /// <summary>
        /// Speeds are kept as ready-made strings that callers set; nothing here formats or computes
        /// them.
        /// </summary>
        private string _DownloadSpeed;
        private string _UploadSpeed;

        /// <summary>
        /// 当前会话ViewModel
        /// </summary>
        public MainViewModel()
        {
            // With no AppHelper instance the constructor neither registers itself nor reads the
            // path or free space, so those fields keep their defaults.
            if (AppHelper.Instance == null)
            {
                return;
            }

            // Registering here lets code that holds only AppHelper.Instance reach this view model.
            AppHelper.Instance.MainViewModel = this;

            _RecPath = AppHelper.Instance.REC_SAVE_PATH;
            // Free space is read once, from the same path as RecPath; later values arrive only
            // through the AvailableSpace setter.
            _AvailableSpace = Utils.GetHardDiskFreeSpace(AppHelper.Instance.REC_SAVE_PATH);
        }

        /// <summary>
        /// 录制目录（MVVM）
        /// </summary>
        public string RecPath
        {
            get { return this._RecPath; }
            set { this._RecPath = value; NotifyPropertyChanged("RecPath"); }
        }

        /// <summary>
        /// 硬盘空间颜色（MVVM）
        /// </summary>
        public SolidColorBrush AvailableSpaceColor
        {
            get
            {
                // The comparison is strict, so space equal to SafeAvailableSpace still shows the
                // default grey; for example 5 against a threshold of 10 returns red.
                if (this.AvailableSpace < AppHelper.Instance.SafeAvailableSpace)
                    return _Red;
                else
                    return _Default;
            }
        }

        /// <summary>
        /// 硬盘空间（MVVM）
        /// </summary>
        public long AvailableSpace
        {
            get { return this._AvailableSpace; }
            set {
                // AvailableSpaceColor has no backing field and is derived from this value, so its
                // change notice is raised here too, or the bound brush would not refresh.
                this._AvailableSpace = value;
                NotifyPropertyChanged("AvailableSpace");
                NotifyPropertyChanged("AvailableSpaceColor");
            }
        }

        /// <summary>
        /// 下载速度（MVVM）
        /// </summary>
        public string DownloadSpeed
        {
            get { return _DownloadSpeed; }
            set
            {
                _DownloadSpeed = value;
                NotifyPropertyChanged("DownloadSpeed");
            }
        }
        /// <summary>
        /// 上传速度（MVVM）
        /// </summary>
        public string UploadSpeed
        {
            get { return _UploadSpeed; }
            set
            {
                _UploadSpeed = value;
                NotifyPropertyChanged("UploadSpeed");
            }
        }

        /// <summary>
        /// 用户名（MVVM）
        /// </summary>
        public string NickName
        {
            // Shows an empty string while no user is logged in.
            get{ return AppHelper.Instance.CurrentUser == null ? "" : AppHelper.Instance.CurrentUser.nickName;}
        }
        /// <summary>
        /// 登录图片（MVVM）
        /// </summary>
        public string LoginImg
        {
            // Returns a relative image path: the login button with no user, the logout icon once
            // someone is logged in.
            get { return AppHelper.Instance.CurrentUser == null ? "img/btn_login.png" : "img/icon_logout.png"; }
        }

        /// <summary>
        /// 主播上传命令
        /// </summary>
        public System.Windows.Input.ICommand SyncToService
        {
            get
            {
                // Each read of the property builds a new command object around this lambda.
                return new DeletgateCommand(() =>
                {
                    // When CheckUser returns false the command ends here and shows no message of
                    // its own.
                    if (!AppHelper.Instance.CheckUser())
                    {
                        return;
                    }

                    try
                    {
                        if (System.Windows.MessageBox.Show("确定上传主播信息吗？", "提示", MessageBoxButton.OKCancel) != MessageBoxResult.OK)
                        {
                            return;
                        }

                        // Every remote entry is deleted by URL before the local tasks are added,
                        // so the remote list ends up replaced rather than merged.
                        List<RoomInfoHelper.RoomInfo> roomInfoList = RoomInfoHelper.Instance.GetList();
                        if (roomInfoList != null)
                        {
                            foreach (var roomInfo in roomInfoList)
                            {
                                RoomInfoHelper.Instance.Delete(roomInfo.url);
                            }
                        }

                        DBHelper.Instance().QueryTaskUrls();

                        foreach (RecordingTask task in TaskList)
                        {
                            string platform_id = "";
                            // The first platform whose Host occurs in the URL wins; when none
                            // matches, platform_id stays an empty string.
                            if (AppHelper.Instance.PlatformList.Any(item => task.Url.IndexOf(item.Host) >= 0))
                            {
                                platform_id = AppHelper.Instance.PlatformList.First(item => task.Url.IndexOf(item.Host) >= 0).Id.ToString();
                            }
                            RoomInfoHelper.Instance.Add(new RoomInfoHelper.RoomInfo()
                            {
                                id = "",
                                platform_id = platform_id,
                                url = task.Url,
                                user_id = AppHelper.Instance.CurrentUser.uid,
                                room_num = task.Url.Substring(task.Url.LastIndexOf('/')+1)
                            });
                        }
                        System.Windows.MessageBox.Show("主播数据上传完成！");
                    }
                    catch (Exception)
                    {
                        // Deletes and adds done before an exception are not undone; only this
                        // message is shown.
                        System.Windows.MessageBox.Show("主播数据上传失败！");
                    }
                });
            }
        }


        /// <summary>
        /// 主播下载命令
        /// </summary>
        public System.Windows.Input.ICommand SyncFromService
        {
            get
            {
                return new DeletgateCommand(() =>
                {
                    if (!AppHelper.Instance.CheckUser())
                    {
                        return;
                    }

                    try
                    {
                        if (System.Windows.MessageBox.Show("确定同步主播信息吗？", "提示", MessageBoxButton.OKCancel) != MessageBoxResult.OK)
                        {
                            return;
                        }

                        List<RoomInfoHelper.RoomInfo> roomInfoList = RoomInfoHelper.Instance.GetList();

                        // An empty or null remote list stops the command before any local task is
                        // touched.
                        if (roomInfoList == null || roomInfoList.Count == 0)
                        {
                            System.Windows.MessageBox.Show("没有找到主播信息！");
                            return;
                        }

                        // Sync proceeds only when every task is Error, Prepared or Stopped; a task
                        // in any other status blocks it.
                        if (this.TaskList.Any(p => p.TaskStatus != Models.TaskStatus.Error && p.TaskStatus != Models.TaskStatus.Prepared && p.TaskStatus != Models.TaskStatus.Stopped))
                        {
                            System.Windows.MessageBox.Show("请先停止录制任务！");
                            return;
                        }

                        //先移除所有主播
                        foreach (RecordingTask task in this.TaskList)
                        {
                            // Each task is dropped from both the recorder and the database before
                            // the list is cleared, so all three stay in step.
                            Recorder.RemoveRoom(task.Url);
                            DBHelper.Instance().DeleteTaskUrl(task.Url);
                        }
                        this.TaskList.Clear();

                        foreach (var service in roomInfoList)
                        {
                            // TaskList was just cleared, so this check only skips URLs repeated
                            // within the remote list.
                            if (this.TaskList.Where(item => service.url.Equals(item.Url)).Count() < 1)
                            {
                                var task = new RecordingTask(service.url);
                                var platList = AppHelper.Instance.PlatformList.Where(item => service.url.IndexOf(item.Host) >= 0);
                                // A URL matching no platform Host is dropped completely: it is not
                                // added to TaskList, the recorder or the database.
                                if (platList.Count() > 0)
                                {
                                    task.PlatformName = platList.First().PlatformName;
                                    this.TaskList.Add(task);
                                    Recorder.AddRoom(task);
                                    DBHelper.Instance().SaveTaskUrl(service.url);
                                }
                            }
                        }
                        System.Windows.MessageBox.Show("主播数据同步完成！");
                    }
                    catch (Exception)
                    {
                        // Tasks removed before the failure are not restored, so the local list may
                        // be left partly rebuilt.
                        System.Windows.MessageBox.Show("主播数据同步失败！");
                    }
                });
            }
        }
    }
}
