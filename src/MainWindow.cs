/*
 * Runs the recorder's main window: a list of live-room recording tasks that a shared
 * VideoRecorder2 starts and stops, a clip tab that lists either local clips from the database or
 * uploaded videos fetched for the current user, and clip upload with progress shown on the clip
 * itself. The constructor gives the same TaskList to the recorder and the main view model, then
 * starts two one-second timers whose handlers run on pool threads; they turn byte counters into
 * average speeds and stop recordings when disk space drops below the minimum. Most handlers first
 * await AppHelper.Instance.CheckUserAsync and do nothing when it returns false. Clip-tab refreshes
 * go RefreshClipData, then the date combo is reloaded, then its selection change loads the list.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using VODRecorder2.Core;
using VODRecorder2.db;
using VODRecorder2.Dialog;
using VODRecorder2.Models;

namespace VODRecorder2
{
	public partial class MainWindow : Window
	{
		/// <summary>
		/// Shared by reference with the recorder and the main view model, so adding or removing
		/// here is what both of them see.
		/// </summary>
		public ObservableCollection<RecordingTask> TaskList { get; set; }

		private VideoRecorder2 Recorder;

		/// <summary>
		/// Re-entry guard for CheckAvailableSpace, because a timer tick can fire while the previous
		/// tick's check is still stopping tasks.
		/// </summary>
		private bool InCheckAvailableSpace;

		private ObservableCollection<ClipVideo> datas = new ObservableCollection<ClipVideo>();

		/// <summary>
		/// Tick counter used as the divisor for the average upload speed; it starts at 1 so the
		/// division never hits zero.
		/// </summary>
		private long uploadSec = 1L;

		/// <summary>
		/// Same role as uploadSec, for the recording download speed.
		/// </summary>
		private long downloadSec = 1L;

		public MainWindow()
		{
			InitializeComponent();
			ResizeMode = System.Windows.ResizeMode.CanMinimize;
			TaskList = new ObservableCollection<RecordingTask>();
			// The recorder gets the same collection as the window, so both work on the same task
			// objects.
			Recorder = new VideoRecorder2(TaskList, null);
			AppHelper.Instance.MainViewModel.TaskList = TaskList;
			AppHelper.Instance.MainViewModel.Recorder = Recorder;
			// The list was bound while the window was built, before it was set.
			AppHelper.Instance.MainViewModel.NotifyPropertyChanged("TaskList");
			// System.Timers.Timer raises Elapsed on a thread-pool thread, not the UI thread, so
			// these handlers must marshal any dialog through the Dispatcher.
			System.Timers.Timer downloadTimer = new System.Timers.Timer();
			downloadTimer.Elapsed += DownloadTask;
			downloadTimer.Interval = 1000d;
			downloadTimer.Enabled = true;
			System.Timers.Timer uploadTimer = new System.Timers.Timer();
			uploadTimer.Elapsed += UploadTask;
			uploadTimer.Interval = 1000d;
			uploadTimer.Enabled = true;
		}

		private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			try
			{
				// DragMove throws when the left button is no longer down by the time it runs; the
				// exception is ignored so a quick click does nothing.
				DragMove();
			}
			catch (Exception)
			{
			}
		}

		private void Button_Click_1(object sender, RoutedEventArgs e)
		{
			// ShowDialog returns a nullable bool; a null result counts as false, so the
			// application shuts down only on an explicit true.
			if ((new LogoutDialog(Recorder.getRecordingCount())
			{
				Owner = this
			}.ShowDialog() ?? false))
			{
				System.Windows.Application.Current.Shutdown();
			}
		}

		private void Button_Click_2(object sender, RoutedEventArgs e)
		{
			WindowState = System.Windows.WindowState.Minimized;
		}

		private void Window_Loaded(object sender, RoutedEventArgs e)
		{
			MainTabControl.SelectionChanged += TabControl_SelectionChanged;
			// Restores the task URLs saved by AddTask in earlier sessions.
			AddTask(DBHelper.Instance().QueryTaskUrls());
		}

		private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			// The close is cancelled with no message while anything is recording.
			if (Recorder.GetRecording())
			{
				e.Cancel = true;
				return;
			}
			StatisticsUtil.KillThread();
		}

		private void CheckRoomInfo(string url)
		{
			try
			{
				// A URL matches a platform when the platform's Host appears anywhere in it as a
				// substring.
				IEnumerable<PlatformData> matchedPlatforms =
					from item in new PlatformList()
					where url.IndexOf(item.Host) >= 0
					select item;
				if (matchedPlatforms.Count() == 0)
				{
					throw new Exception("输入的链接暂时没有提供直播录像.");
				}
				if (!(new Regex("(http|https):\\/\\/[\\w\\-_]+(\\.[\\w\\-_]+)+([\\w\\-\\.,@?^=%&amp;:/~\\+#]*[\\w\\-\\@?^=%&amp;/~\\+#])?", RegexOptions.None)).IsMatch(url))
				{
					throw new Exception("输入的链接格式不正确.");
				}
			}
			catch (Exception exception)
			{
				MessageBox.Show(exception.Message);
			}
		}

		private async void Login_Click(object sender, RoutedEventArgs e)
		{
			if (!Recorder.GetRecording())
			{
				if (AppHelper.Instance.CurrentUser != null)
				{
					StatisticsUtil.LoginOut(AppHelper.Instance.CurrentUser.uid);
					AppHelper.Instance.CurrentUser = null;
					// Logging out also clears the stored recording path in the database.
					DBHelper.Instance().UpdateUser_RecPath("", null);
					AppHelper.Instance.MainViewModel.NotifyPropertyChanged("NickName");
					AppHelper.Instance.MainViewModel.NotifyPropertyChanged("LoginImg");
				}
				else
				{
					// The button stays disabled while the login awaits, so a second click cannot
					// start a second login.
					Login.IsEnabled = false;
					await AppHelper.Instance.LoginInAsync();
					Login.IsEnabled = true;
				}
			}
			else
			{
				MessageBox.Show("正在录制直播中，请停止录制后再登出。");
			}
		}

		private void UploadTask(object sender, EventArgs e)
		{
			string text = "0KB";
			// With no uploads pending, the byte total and tick counter reset, so the next upload's
			// average starts fresh.
			if (Utils.UploadClipVideoList.Count <= 0)
			{
				uploadSec = 1;
				Utils.UploadSize = 0;
			}
			else
			{
				// The speed is the total bytes since uploads began divided by elapsed ticks. For
				// example, 3,072,000 bytes on the third tick gives 3,072,000 / 3 = 1,024,000 per
				// second; uploadSec then becomes 4.
				text = Utils.ReadableFileSize(Utils.UploadSize / uploadSec, 0);
				uploadSec++;
			}
			AppHelper.Instance.MainViewModel.UploadSpeed = text;
		}

		private void LoadLocalClipVideo()
		{
			int selectedIndex = ClipDateComboBox.SelectedIndex;
			StringBuilder strBuilder = new StringBuilder();
			string anchor = ClipVideoAnchorSearchBox.Text;
			// Index 0 is the "all time" entry that LoadLocalClipDate inserts, so only later
			// entries add a date filter.
			if (selectedIndex > 0)
			{
				// The date is parsed and formatted again, so only a yyyy-MM-dd value reaches the
				// SQL text.
				DateTime clipVideoDate = DateTime.ParseExact(ClipDateComboBox.Items.GetItemAt(selectedIndex).ToString(), "yyyy-MM-dd", CultureInfo.CurrentCulture);
				strBuilder.Append($"WHERE ClipDate like '%{clipVideoDate.ToString("yyyy-MM-dd")}%'");
			}
			if (anchor.Trim().Length > 0)
			{
				if (strBuilder.Length > 0)
				{
					strBuilder.Append(" AND ");
				}
				else
				{
					strBuilder.Append(" WHERE ");
				}
				// Single quotes are doubled so the name stays inside the SQL string literal. For
				// example, O'Neil becomes '%O''Neil%'.
				strBuilder.Append($" Anchor like '%{anchor.Replace("'", "''")}%'");
			}
			strBuilder.Append(" ORDER BY ClipDate DESC");
			List<ClipVideo> res = DBHelper.Instance().QueryDatas<ClipVideo>(DBHelper.TABLE_CLIPVIDEO, strBuilder.ToString());
			// Rows with the same Id as a clip in the upload list are replaced by that in-memory
			// object, so its live upload progress shows in the list; if Ids repeat, the last match
			// wins.
			for (int j = 0; j < res.Count; j++)
			{
				foreach (ClipVideo uploadClipVideo in Utils.UploadClipVideoList)
				{
					if (res[j].Id == uploadClipVideo.Id)
					{
						res[j] = uploadClipVideo;
					}
				}
			}
			ClipVideoListView.ItemsSource = new ObservableCollection<ClipVideo>(res);
		}

		private async void LoadUploadDate()
		{
			if ((await AppHelper.Instance.CheckUserAsync()))
			{
				List<ClipVideoUploadDate> dataList = await Utils.GetClipVideoUploadDateAsync(AppHelper.Instance.CurrentUser.uid);
				// The "all time" entry carries value "0" and sits at index 0; LoadUploadedVideo
				// sends a date only for index 1 and above.
				dataList.Insert(0, new ClipVideoUploadDate("所有时间", "0"));
				ClipDateComboBox.ItemsSource = dataList;
				if (ClipDateComboBox.Items.Count > 0)
				{
					ClipDateComboBox.SelectedIndex = 0;
				}
			}
		}

		private async void LoadUploadedVideo()
		{
			if ((await AppHelper.Instance.CheckUserAsync()))
			{
				// The list is emptied first, so the previous rows do not show under the
				// uploaded-video template while the remote query runs.
				ClipVideoListView.ItemsSource = new List<UploadedVideo>();
				string anchor = ClipVideoAnchorSearchBox.Text;
				List<UploadedVideo> res = await Utils.GetUploadedVideoListAsync(AppHelper.Instance.CurrentUser.uid, (ClipDateComboBox.SelectedIndex >= 1) ? ClipDateComboBox.SelectedValue.ToString() : "", (anchor.Trim().Length >= 1) ? anchor : "");
				// The results are shown only if the type combo still selects uploaded videos,
				// because the user may switch to local clips during the await.
				if (ClipTypeCombox.SelectedIndex == 1)
				{
					ClipVideoListView.ItemsSource = res;
				}
			}
		}

		private void ClipTypeComboxBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			RefreshClipData();
		}

		public void RefreshClipData()
		{
			// During InitializeComponent, a combo's initial selection can raise SelectionChanged
			// before the list view field is assigned.
			if( ClipVideoListView == null) {
				return;
			}
			if (ClipTypeCombox.SelectedIndex == 0)
			{
				// The template is swapped before any data loads, because local clips and uploaded
				// videos bind to different item types.
				ClipVideoListView.ItemTemplate = (System.Windows.DataTemplate)Resources["LocalClipVideoDataTemplate"];
				LoadLocalClipDate();
			}
			else
			{
				ClipVideoListView.ItemTemplate = (System.Windows.DataTemplate)Resources["UploadedVideoDataTemplate"];
				LoadUploadDate();
			}
		}

		private async void LoadLocalClipDate()
		{
			if ((await AppHelper.Instance.CheckUserAsync()))
			{
				List<string> dataList = DBHelper.Instance().QueryClipVideoStartDate();
				dataList.Insert(0, "所有时间");
				ClipDateComboBox.ItemsSource = dataList;
				// The index is read after ItemsSource is replaced. If it is already 0, setting 0
				// raises no SelectionChanged, so the list is loaded directly instead.
				int oldIndex = ClipDateComboBox.SelectedIndex;
				if (ClipDateComboBox.Items.Count > 0)
				{
					ClipDateComboBox.SelectedIndex = 0;
				}
				if (oldIndex == 0)
				{
					LoadLocalClipVideo();
				}
			}
		}

		/// <summary>
		/// Loops the clip in the preview window.
		/// </summary>
		private async void CVPriviewBtn_Click(object sender, RoutedEventArgs e)
		{
			if ((await AppHelper.Instance.CheckUserAsync()))
			{
				ClipVideo clipVideo = (ClipVideo)((FrameworkElement)sender).DataContext;
				// The clip row may point to a file that has since been moved or deleted.
				if (!new FileInfo(clipVideo.RecordPath).Exists)
				{
					System.Windows.MessageBox.Show("视频不存在!");
				}
				else
				{
					new VLCPreviewWindow
					{
						VideoPath = clipVideo.RecordPath,
						Owner = this
					}.ShowDialog();
				}
			}
		}

		/// <summary>
		/// Marks the calendar days that hold recordings of the open room, again whenever a day
		/// button shows another date.
		/// </summary>
		private void VideoDay_Loaded(object sender, RoutedEventArgs e)
		{
			FrameworkElement day = (FrameworkElement)sender;
			// Removing before adding keeps exactly one subscription, even when Loaded fires more
			// than once for the same day button.
			day.DataContextChanged -= VideoDay_DataContextChanged;
			day.DataContextChanged += VideoDay_DataContextChanged;
			// Runs the handler once directly for the date the button shows now, since no
			// DataContextChanged has fired for it.
			VideoDay_DataContextChanged(day, default(DependencyPropertyChangedEventArgs));
		}

		private void VideoDay_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
		{
			System.Windows.Controls.Primitives.CalendarDayButton day = (System.Windows.Controls.Primitives.CalendarDayButton)sender;
			// Clears any marking left over from the date this button showed before.
			day.ClearValue(Control.BackgroundProperty);
			// Day buttons whose context is not a DateTime are left unmarked.
			if (day.DataContext is DateTime)
			{
				AppHelper.Instance.VideoManagerViewModel.VideoDetailManager.DateLoad.Execute(day);
			}
		}

		private void Button_Click_4(object sender, RoutedEventArgs e)
		{
			// Clearing the search box also removes the anchor filter from both local and uploaded
			// queries.
			ClipVideoAnchorSearchBox.Text = "";
			ClipTypeCombox.SelectedIndex = 0;
			ClipDateComboBox.SelectedIndex = 0;
			// The combos may already be at 0, so no SelectionChanged reloads the list.
			RefreshClipData();
		}

		private async void ClipDateComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			if ((await AppHelper.Instance.CheckUserAsync()) && ClipVideoListView != null)
			{
				if (ClipTypeCombox.SelectedIndex == 0)
				{
					LoadLocalClipVideo();
				}
				else
				{
					LoadUploadedVideo();
				}
			}
		}

		private async void ClipVideoSearch_Click(object sender, RoutedEventArgs e)
		{
			if ((await AppHelper.Instance.CheckUserAsync()))
			{
				if (ClipTypeCombox.SelectedIndex == 0)
				{
					LoadLocalClipVideo();
				}
				else
				{
					LoadUploadedVideo();
				}
			}
		}

		private async void ClipVideoAnchorSearchBox_KeyDown(object sender, KeyEventArgs e)
		{
			if ((await AppHelper.Instance.CheckUserAsync()) && e.Key == Key.Return)
			{
				if (ClipTypeCombox.SelectedIndex == 0)
				{
					LoadLocalClipVideo();
				}
				else
				{
					LoadUploadedVideo();
				}
			}
		}

		private async void UploadVideo_Click(object sender, RoutedEventArgs e)
		{
			if (!(await AppHelper.Instance.CheckUserAsync()))
			{
				return;
			}
			// The button's DataContext is the ClipVideo of its list row.
			ClipVideo clipVideo = (ClipVideo)((FrameworkElement)sender).DataContext;
			if (!new FileInfo(clipVideo.RecordPath).Exists)
			{
				System.Windows.MessageBox.Show("没有找到此视频文件.");
			}
			else
			{
				// With no title, an input dialog asks for one; its Listener writes the text
				// straight into the clip.
				if (clipVideo.Title == null || clipVideo.Title.Length < 1)
				{
					new InputMessageDialog("请输入视频标题"){
						Listener = delegate(string text)
						{
							clipVideo.Title = text;
						}
					}.ShowDialog();
					// If the dialog closes with a blank title, the upload is abandoned.
					if (clipVideo.Title == null || clipVideo.Title.Trim().Length < 1)
					{
						return;
					}
				}
				// Progress<T> captures the UI synchronization context at construction, so this
				// callback runs on the UI thread and can show message boxes and touch the list.
				Progress<Utils.CommitClipProgressInfo> progress = new Progress<Utils.CommitClipProgressInfo>(delegate(Utils.CommitClipProgressInfo data)
				{
					clipVideo.UploadProgress = data.Status;
					switch (data.Status)
					{
					case Utils.CommitClipProgressData.FileNotFound:
					case Utils.CommitClipProgressData.ClipUploadFailed:
					case Utils.CommitClipProgressData.ScreenshotNotFound:
					case Utils.CommitClipProgressData.ScreenshotUploadFailed:
					case Utils.CommitClipProgressData.CommitFailed:
						System.Windows.MessageBox.Show(data.Code);
						clipVideo.UploadStatus = UploadStatus.NotUploaded;
						break;
					case Utils.CommitClipProgressData.ClipUploading:
					case Utils.CommitClipProgressData.ScreenshotUploding:
					case Utils.CommitClipProgressData.Committing:
						clipVideo.UploadStatus = UploadStatus.Uploading;
						break;
					// A duplicate upload is still stored as Uploaded, so the list shows it the
					// same as a finished upload.
					case Utils.CommitClipProgressData.AlreadyUploaded:
						System.Windows.MessageBox.Show("视频重复上传!");
						clipVideo.UploadStatus = UploadStatus.Uploaded;
						DBHelper.Instance().UpdateDataById(clipVideo, DBHelper.TABLE_CLIPVIDEO);
						RefreshClipData();
						break;
					// On success, Code holds the remote video id rather than a message.
					case Utils.CommitClipProgressData.Done:
						clipVideo.VideoId = data.Code;
						clipVideo.UploadStatus = UploadStatus.Uploaded;
						clipVideo.UploadDate = DateTime.Now;
						if (AppHelper.Instance.CurrentUser != null)
						{
							StatisticsUtil.UploadVideo(AppHelper.Instance.CurrentUser.uid, clipVideo.Md5);
						}
						DBHelper.Instance().UpdateDataById(clipVideo, DBHelper.TABLE_CLIPVIDEO);
						RefreshClipData();
						break;
					}
				});
				await Utils.CommitClip(AppHelper.Instance.CurrentUser.uid, clipVideo, clipVideo.Title, progress);
			}
		}

		private async void ClipVideoPlay_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				if (!(await AppHelper.Instance.CheckUserAsync()))
				{
					return;
				}
				ClipVideo clipVideo = (ClipVideo)((FrameworkElement)sender).DataContext;
				// Before playback, the file's MD5 is recomputed and compared with the stored Md5;
				// a mismatch shows an alert instead of playing.
				if (!new FileInfo(clipVideo.RecordPath).Exists)
				{
					System.Windows.MessageBox.Show("视频不存在!");
				}
				else if (clipVideo.Md5 == Utils.MakeMD5(clipVideo.RecordPath))
				{
					new VideoPlayForm
					{
						MediaPlayer = {
							Source = new Uri(clipVideo.RecordPath, UriKind.Absolute)
						}
					}.ShowDialog();
				}
				else
				{
					AlertDialog.Show(2, "视频文件内容错误.");
				}
			}
			catch (Exception ex)
			{
				System.Windows.MessageBox.Show("找不到该视频!" + ex.Message);
			}
		}

		private async void OpenClipVideoFile_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				if ((await AppHelper.Instance.CheckUserAsync()))
				{
					ClipVideo clipVideo = (ClipVideo)((FrameworkElement)sender).DataContext;
					System.Diagnostics.ProcessStartInfo processStartInfo = new ProcessStartInfo();
					processStartInfo.FileName = "explorer";
					// /select opens the containing folder with the clip file highlighted.
					processStartInfo.Arguments = "/select," + clipVideo.RecordPath;
					System.Diagnostics.Process.Start(processStartInfo);
				}
			}
			catch (Exception)
			{
				System.Windows.MessageBox.Show("找不到该文件!");
			}
		}

		private async void DeleteClipVideo_Click(object sender, RoutedEventArgs e)
		{
			if ((await AppHelper.Instance.CheckUserAsync()) && System.Windows.Forms.MessageBox.Show("确定要删除该视频吗?", "删除视频", System.Windows.Forms.MessageBoxButtons.OKCancel) == System.Windows.Forms.DialogResult.OK)
			{
				ClipVideo clipVideo = (ClipVideo)((FrameworkElement)sender).DataContext;
				// The row is found by Id, then the list reloads without it.
				DBHelper.Instance().DeleteDataById(clipVideo.Id, DBHelper.TABLE_CLIPVIDEO);
				RefreshClipData();
				LoadLocalClipVideo();
			}
		}

		private void CheckAvailableSpace()
		{
			// Free space is refreshed on every tick, even when another check is still running.
			AppHelper.Instance.MainViewModel.AvailableSpace = Utils.GetHardDiskFreeSpace(AppHelper.Instance.REC_SAVE_PATH);
			if (!InCheckAvailableSpace)
			{
				InCheckAvailableSpace = true;
				try
				{
					if (AppHelper.Instance.MainViewModel.AvailableSpace < AppHelper.Instance.MinAvailableSpace)
					{
						IEnumerable<RecordingTask> runnings =
							from item in TaskList.ToList()
							where item.TaskStatus == TaskStatus.Running
							select item;
						// Recording stops only when a task is running; with no running tasks, low
						// space raises no alert.
						if (runnings.Count() > 0)
						{
							foreach (RecordingTask task in runnings)
							{
								// The status is checked again, because it can change between the
								// query and the Stop call.
								if (task.TaskStatus == TaskStatus.Running)
								{
									// Each stop is isolated, so one failure does not leave the
									// remaining tasks recording.
									try
									{
										Recorder.Stop(task);
									}
									catch (Exception)
									{
									}
								}
							}
							// This code runs on a timer thread, so the alert is shown through the
							// window's Dispatcher.
							base.Dispatcher.Invoke((Action)delegate
							{
								AlertDialog.Show(1, Utils.GetErrorStr((int)Utils.ErrorCode.FILE_SPANCE_OVER));
							});
						}
					}
				}
				catch (Exception)
				{
				}
				InCheckAvailableSpace = false;
			}
		}

		private void DownloadTask(object sender, EventArgs e)
		{
			CheckAvailableSpace();
			// A copy of the list is read, since the UI thread may add or delete a task meanwhile.
			IEnumerable<RecordingTask> runnings =
				from item in TaskList.ToList()
				where item.TaskStatus == TaskStatus.Running
				select item;
			string netSpeed = "0KB";
			// With nothing running, the recorder's byte total and the tick counter reset;
			// otherwise the average is computed as in UploadTask.
			if (runnings.Count() <= 0)
			{
				downloadSec = 1;
				Recorder.downLoadSize = 0;
			}
			else
			{
				netSpeed = Utils.ReadableFileSize(Recorder.downLoadSize / downloadSec, 0);
				downloadSec++;
			}
			AppHelper.Instance.MainViewModel.DownloadSpeed = netSpeed;
		}

		private async void AddTaskBtn_Click(object sender, RoutedEventArgs e)
		{
			if ((await AppHelper.Instance.CheckUserAsync()))
			{
				NewTaskDialog taskDialog = new NewTaskDialog(TaskList.Count)
				{
					Owner = this
				};
				taskDialog.ShowDialog();
				// Adds whatever URLs the dialog collected once it has closed.
				AddTask(taskDialog.RoomUrlsArr);
			}
		}

		private void AddTask(List<string> urlList)
		{
			if (urlList.Count > 0)
			{
				PlatformList platformList = new PlatformList();
				foreach (string url in urlList)
				{
					// A URL is skipped if a task with exactly the same Url already exists.
					if ((from item in TaskList
						where url.Equals(item.Url)
						select item).Count() < 1)
					{
						// New tasks take the current state of the select-all checkbox.
						RecordingTask room = new RecordingTask(url)
						{
							Checked = RecCheckBox.IsChecked.Value
						};
						IEnumerable<PlatformData> matchedPlatforms =
							from item in platformList
							where url.IndexOf(item.Host) >= 0
							select item;
						// URLs that match no platform host are dropped without a message; matching
						// ones are listed, passed to the recorder and saved, and take the first
						// matching platform's name.
						if (matchedPlatforms.Count() > 0)
						{
							room.PlatformName = matchedPlatforms.First().PlatformName;
							TaskList.Add(room);
							Recorder.AddRoom(room);
							DBHelper.Instance().SaveTaskUrl(url);
						}
					}
				}
			}
		}

		private async void StartTaskButton_Click(object sender, RoutedEventArgs e)
		{
			if ((await AppHelper.Instance.CheckUserAsync()))
			{
				RecordingTask recordingTask = (RecordingTask)((FrameworkElement)sender).DataContext;
				// An empty save path blocks starting a task.
				if (AppHelper.Instance.REC_SAVE_PATH.Length < 1)
				{
					System.Windows.MessageBox.Show(Utils.GetErrorStr((int)Utils.ErrorCode.OPEN_FILE_ERROR));
				}
				else if (recordingTask.TaskStatus == TaskStatus.Prepared)
				{
					if (AppHelper.Instance.CheckSpace())
					{
						Recorder.Start(recordingTask);
					}
				}
				else
				{
					// The button toggles: any status other than Prepared stops the task.
					Recorder.Stop(recordingTask);
				}
			}
		}

		private async void OpenRecordSavePath_Click(object sender, RoutedEventArgs e)
		{
			if ((await AppHelper.Instance.CheckUserAsync()))
			{
				string recordPath = AppHelper.Instance.REC_SAVE_PATH;
				if (recordPath != null && recordPath.Length > 0)
				{
					System.Diagnostics.ProcessStartInfo processStartInfo = new ProcessStartInfo();
					processStartInfo.FileName = "explorer";
					processStartInfo.Arguments = recordPath;
					System.Diagnostics.Process.Start(processStartInfo);
				}
			}
		}

		private async void DeleteTask_Click(object sender, RoutedEventArgs e)
		{
			if ((await AppHelper.Instance.CheckUserAsync()))
			{
				RecordingTask task = (RecordingTask)((FrameworkElement)sender).DataContext;
				// Only Prepared, Error or the enum's default status may be deleted; any other
				// status is treated as active.
				if (task.TaskStatus != TaskStatus.Prepared && task.TaskStatus != TaskStatus.Error && task.TaskStatus != default(TaskStatus))
				{
					System.Windows.MessageBox.Show("请先停止录制任务!");
				}
				else if (System.Windows.Forms.MessageBox.Show("确定要删除该任务吗?", "提示", System.Windows.Forms.MessageBoxButtons.OKCancel) == System.Windows.Forms.DialogResult.OK)
				{
					TaskList.Remove(task);
					// The select-all box is recomputed from the remaining tasks. An empty list
					// leaves it checked, since no task is unchecked.
					bool allCheck = true;
					foreach (RecordingTask item in TaskList)
					{
						if (!item.Checked)
						{
							allCheck = false;
							break;
						}
					}
					RecCheckBox.IsChecked = allCheck;
					Recorder.RemoveRoom(task.Url);
					DBHelper.Instance().DeleteTaskUrl(task.Url);
				}
			}
		}

		private async void RecCheckBox_Click(object sender, RoutedEventArgs e)
		{
			if ((await AppHelper.Instance.CheckUserAsync()))
			{
				bool isChecked = RecCheckBox.IsChecked.Value;
				foreach (RecordingTask item in TaskList)
				{
					item.Checked = isChecked;
				}
			}
		}

		private async void RecItemCheckBox_Click(object sender, RoutedEventArgs e)
		{
			if ((await AppHelper.Instance.CheckUserAsync()))
			{
				RecordingTask task = (RecordingTask)((FrameworkElement)sender).DataContext;
				bool isChecked = ((CheckBox)e.Source).IsChecked.Value;
				task.Checked = isChecked;
				// Select-all shows checked only when every task is checked.
				bool allCheck = true;
				foreach (RecordingTask item in TaskList)
				{
					if (!item.Checked)
					{
						allCheck = false;
						break;
					}
				}
				RecCheckBox.IsChecked = allCheck;
			}
		}

		private async void StartRecTask_Click(object sender, RoutedEventArgs e)
		{
			if ((await AppHelper.Instance.CheckUserAsync()))
			{
				// The save path and free space are checked once for the whole batch, not per task.
				if (AppHelper.Instance.REC_SAVE_PATH.Length < 1)
				{
					System.Windows.MessageBox.Show(Utils.GetErrorStr((int)Utils.ErrorCode.OPEN_FILE_ERROR));
					return;
				}
				if (!AppHelper.Instance.CheckSpace())
				{
					return;
				}
				// Only tasks that are checked and in Prepared status start; the others are left as
				// they are.
				foreach (RecordingTask item in TaskList)
				{
					if (item.Checked && item.TaskStatus == TaskStatus.Prepared)
					{
						Recorder.Start(item);
					}
				}
			}
		}

		private async void StopRecTask_Click(object sender, RoutedEventArgs e)
		{
			if ((await AppHelper.Instance.CheckUserAsync()))
			{
				foreach (RecordingTask item in TaskList)
				{
					// Every checked task gets Stop, whatever its status.
					if (item.Checked)
					{
						Recorder.Stop(item);
					}
				}
			}
		}

		private async void OpenUrl_Click(object sender, RoutedEventArgs e)
		{
			if ((await AppHelper.Instance.CheckUserAsync()))
			{
				RecordingTask task = (RecordingTask)((FrameworkElement)sender).DataContext;
				// The task URL is handed to the shell, which opens it with the default handler.
				System.Diagnostics.Process.Start(task.Url);
			}
		}

		private async void TabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			// SelectionChanged is a bubbling routed event, so combo and list selections inside the
			// tabs also reach here; the Source check keeps only the tab control's own changes.
			if ((await AppHelper.Instance.CheckUserAsync()) && e.Source is System.Windows.Controls.TabControl)
			{
				switch (MainTabControl.SelectedIndex)
				{
				case 1:
					AppHelper.Instance.VideoManagerViewModel.Refresh();
					break;
				case 2:
					RefreshClipData();
					break;
				}
			}
		}

		private async void Button_Click(object sender, RoutedEventArgs e)
		{
			if ((await AppHelper.Instance.CheckUserAsync()))
			{
				// Opens an external page through the shell's default handler once the user check
				// passes.
				System.Diagnostics.Process.Start("https://jq.qq.com/?_wv=1027&k=GROUP_KEY");
			}
		}

		private async void Button_Click_3(object sender, RoutedEventArgs e)
		{
			if ((await AppHelper.Instance.CheckUserAsync()))
			{
				System.Diagnostics.Process.Start("http://www.vodrecorder.example");
			}
		}

		private async void ModifyFolderBtn_Click(object sender, RoutedEventArgs e)
		{
			if ((await AppHelper.Instance.CheckUserAsync()))
			{
				System.Windows.Forms.FolderBrowserDialog dialog = new System.Windows.Forms.FolderBrowserDialog();
				if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
				{
					// The chosen folder is passed to PathChange, which handles applying it as the
					// new save path.
					AppHelper.Instance.PathChange(dialog.SelectedPath);
				}
			}
		}

		private async void TaskInfo_Click(object sender, RoutedEventArgs e)
		{
			if ((await AppHelper.Instance.CheckUserAsync()))
			{
				RecordingTask task = (RecordingTask)((FrameworkElement)sender).DataContext;
				// Shows the selected task's log entries in a dialog owned by this window.
				RecInfoDialog.Show(this, task.Logs);
			}
		}
	}
}
