/*
 * Keeps the application-wide state for recording and login: one shared instance holds the
 * recording folder, the platform list, the current user and references to view models. AppStart
 * must run first; until then Instance is null. The constructor loads the recording folder from the
 * database. If none is stored, it creates a fixed folder under the application base directory and
 * saves that path. CheckSpace and PathChange measure free disk space against two thresholds.
 * CheckUser and LoginIn open a login dialog, and Login then refreshes tokens and loads the
 * nickname from the passport service before saving the user and updating the UI.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using VODRecorder2.db;
using VODRecorder2.ViewModel;

namespace VODRecorder2.Core
{
    /// <summary>
    ///     小助手
    /// </summary>
    public class AppHelper
    {
        /// <summary>
        /// Set only by AppStart and exposed through Instance; a second AppStart call replaces it
        /// with a freshly loaded instance.
        /// </summary>
        private static AppHelper _Instance = null;
        /// <summary>
        /// Assigned from outside after construction; CheckSpace, PathChange and both login methods
        /// dereference it, so it must be set before they run.
        /// </summary>
        public MainViewModel MainViewModel;

        public VideoManagerViewModel VideoManagerViewModel;

        /// <summary>
        ///     平台
        /// </summary>
        public PlatformList PlatformList;

        /// <summary>
        ///     当前录制目录
        /// </summary>
        public string REC_SAVE_PATH;

        /// <summary>
        ///     当前用户
        /// </summary>
        public Models.UserInfo CurrentUser;

        private AppHelper()
        {
            // The IsNullOrEmpty extension from StringExpansion also treats a whitespace-only path
            // as missing and falls back to the default folder.
            REC_SAVE_PATH = DBHelper.Instance().QueryRecPath();
            if (REC_SAVE_PATH.IsNullOrEmpty())
            {
                REC_SAVE_PATH = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"泡面番视频下载");

                if (!Directory.Exists(REC_SAVE_PATH))
                    Directory.CreateDirectory(REC_SAVE_PATH);

                // Only the path argument is given here, while Login passes only the serialized
                // user, so each caller updates one side of the stored user record.
                DBHelper.Instance().UpdateUser_RecPath(null, REC_SAVE_PATH);
            }
            CurrentUser = DBHelper.Instance().QueryUserInfo();
            PlatformList = new PlatformList();
        }

        /// <summary>
        ///     应用启动
        /// </summary>
        public static void AppStart()
        {
            _Instance = new AppHelper();
            // Runs only after the instance exists, so the database call happens on every start
            // before any UI uses Instance.
            DBHelper.Instance().ErrorBState();
        }

        public static AppHelper Instance => _Instance;

        /// <summary>
        /// Both thresholds are compared directly with Utils.GetHardDiskFreeSpace results and share
        /// its unit; MinAvailableSpace blocks recording and SafeAvailableSpace only warns.
        /// </summary>
        public decimal MinAvailableSpace = 5;

        public decimal SafeAvailableSpace = 10;

        /// <summary>
        ///     检测硬盘剩余空间
        /// </summary>
        public bool CheckSpace()
        {
            // The measured value is pushed to the view model first. Example: free space 7 is not
            // below 5 but is below 10, so the warning shows and the method returns true; free
            // space 3 shows the error and returns false.
            MainViewModel.AvailableSpace = Utils.GetHardDiskFreeSpace(REC_SAVE_PATH);

            if (MainViewModel.AvailableSpace < MinAvailableSpace)
            {
                AlertDialog.Show(1, Utils.GetErrorStr((int)Utils.ErrorCode.FILE_SPANCE_OVER));
                return false;
            }

            if (MainViewModel.AvailableSpace < SafeAvailableSpace)
            {
                AlertDialog.Show(1, Utils.GetErrorStr((int)Utils.ErrorCode.FILE_SPANCE_SALFE));
            }

            return true;
        }

        /// <summary>
        ///     录制路径改变
        /// </summary>
        /// <param name="path"></param>
        public void PathChange(string path)
        {
            // An unchanged path skips the measurement, the database write and the view model
            // update.
            if (REC_SAVE_PATH == path)
                return;

            // The new folder's drive is measured, and warned about, before the change is saved.
            var freeSpace = Utils.GetHardDiskFreeSpace(path);
            // Unlike CheckSpace, low space here only alerts: the new path is still saved below
            // whatever the measurement says.
            if (freeSpace < MinAvailableSpace)
            {
                MainViewModel.AvailableSpace = freeSpace;
                AlertDialog.Show(1, Utils.GetErrorStr((int)Utils.ErrorCode.FILE_SPANCE_OVER));
            }
            else if (freeSpace < SafeAvailableSpace)
            {
                MainViewModel.AvailableSpace = freeSpace;
                AlertDialog.Show(1, Utils.GetErrorStr((int)Utils.ErrorCode.FILE_SPANCE_SALFE));
            }

            // The database is written before the field and the view model, so the stored path,
            // REC_SAVE_PATH and the displayed path end up equal.
            DBHelper.Instance().UpdateUser_RecPath(null, path);
            REC_SAVE_PATH = path;
            MainViewModel.RecPath = path;
            MainViewModel.AvailableSpace = freeSpace;
        }

        /// <summary>
        ///     获取录制部分文件目录
        /// </summary>
        public string GetFilePath(int platformId, string anchor)
        {
            // Each platform and anchor pair gets its own subfolder, for example "<recording
            // folder>\\Name-anchor".
            return Path.Combine(REC_SAVE_PATH, Platform_Anchor(platformId, anchor));
        }

        private string Platform_Anchor(int platformId, string anchor)
        {
            // An id missing from PlatformList still gives a folder, with an empty platform part,
            // such as "-anchor".
            if (PlatformList.Any(p => p.Id == platformId))
            {
                var platformName = PlatformList.First(p => p.Id == platformId).PlatformName;
                return $"{platformName}-{anchor}";
            }
            return $"-{anchor}";
        }

        /// <summary>
        ///     检测是否需要登录
        /// </summary>
        /// <returns></returns>
        public bool CheckUser()
        {
            // A missing user triggers the login dialog; the result reflects whether a user exists
            // afterwards, because Login clears CurrentUser on any failure.
            if (CurrentUser == null)
            {
                LoginIn();
                if (CurrentUser == null)
                    return false;
            }
            return true;
        }

        public void LoginIn()
        {
            var loginForm = new LoginForm();
            loginForm.ShowDialog();
            // Only a positive dialog result continues to the token exchange; otherwise CurrentUser
            // stays as it was.
            if (loginForm.DialogResult.Value)
            {
                // CurrentUser comes from the form's UserInfo through Clone, and Login then
                // overwrites its tokens and nickname.
                CurrentUser = loginForm.UserInfo.Clone();
                Login();
            }
            loginForm.Close();
        }

        public void Login()
        {
            // Two sequential requests against the PASSPORD_URL base: a refresh_token grant for new
            // tokens, then a user info request with the new access token. Each result is read
            // synchronously through Result.
            using (var client = new HttpClient())
            {
                client.BaseAddress = new Uri(ConfigurationManager.AppSettings["PASSPORD_URL"]);
                var content = new FormUrlEncodedContent(new[]
                {
                        new KeyValuePair<string, string>("client_id", "YOUR_CLIENT_ID"),
                        new KeyValuePair<string, string>("grant_type", "refresh_token"),
                        new KeyValuePair<string, string>("refresh_token", CurrentUser.refresh_token),
                    });

                // The response body is parsed as a flat JSON object of string values; the presence
                // of access_token is the only success test.
                var result = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, string>>(client.PostAsync(Utils.REFRESH_TOKEN, content).Result.Content.ReadAsStringAsync().Result);
                if (result.ContainsKey("access_token"))
                {
                    CurrentUser.access_token = result["access_token"];
                    CurrentUser.refresh_token = result["refresh_token"];
                    using (var client_user_info = new HttpClient())
                    {
                        client_user_info.BaseAddress = new Uri(ConfigurationManager.AppSettings["PASSPORD_URL"]);
                        content = new FormUrlEncodedContent(new[]
                        {
                            new KeyValuePair<string, string>("client_id", "YOUR_CLIENT_ID"),
                            new KeyValuePair<string, string>("access_token", CurrentUser.access_token),
                        });

                        // The second request reuses the content variable and result dictionary,
                        // now holding the user info reply.
                        result = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, string>>(client_user_info.PostAsync(Utils.USER_INFO, content).Result.Content.ReadAsStringAsync().Result);
                        if (result.ContainsKey("nickname"))
                        {
                            CurrentUser.nickName = result["nickname"];
                            // The whole user, tokens and nickname included, is serialized to JSON
                            // and stored. The main window then reloads its clip data and the login
                            // is reported to StatisticsUtil with the user's uid.
                            var val = Newtonsoft.Json.JsonConvert.SerializeObject(CurrentUser);
                            DBHelper.Instance().UpdateUser_RecPath(val, null);
                            ((MainWindow)Application.Current.MainWindow).RefreshClipData();
                            StatisticsUtil.LoginIn(CurrentUser.uid);
                        }
                        else
                        {
                            // A failed step clears CurrentUser, so CheckUser and CheckUserAsync
                            // report false and callers stop.
                            CurrentUser = null;
                            MessageBox.Show("登录失败!");
                        }
                    }
                }
                else
                {
                    CurrentUser = null;
                    MessageBox.Show("登录失败!");
                }

                // These notifications run on both success and failure, so the bound nickname and
                // login image always reflect the new CurrentUser.
                MainViewModel.NotifyPropertyChanged("NickName");
                MainViewModel.NotifyPropertyChanged("LoginImg");
            }
        }

        /// <summary>
        /// Async counterpart of CheckUser with the same rule: false only when no user exists after
        /// the login attempt.
        /// </summary>
        public async Task<bool> CheckUserAsync()
        {
            if (CurrentUser == null)
            {
                await LoginInAsync();
                if (CurrentUser == null)
                    return false;
            }
            return true;
        }

        public async Task LoginInAsync()
        {
            var loginForm = new LoginForm();
            loginForm.ShowDialog();
            if (loginForm.DialogResult.Value)
            {
                CurrentUser = loginForm.UserInfo.Clone();
                await LoginAsync();
            }
            loginForm.Close();
        }

        /// <summary>
        /// Mirrors Login, but awaits the token refresh request; the user info request that follows
        /// still blocks on Result.
        /// </summary>
        public async Task LoginAsync()
        {
            using (var client = new HttpClient())
            {
                client.BaseAddress = new Uri(ConfigurationManager.AppSettings["PASSPORD_URL"]);
                var content = new FormUrlEncodedContent(new[]
                {
                        new KeyValuePair<string, string>("client_id", "YOUR_CLIENT_ID"),
                        new KeyValuePair<string, string>("grant_type", "refresh_token"),
                        new KeyValuePair<string, string>("refresh_token", CurrentUser.refresh_token),
                    });

                var result = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, string>>(await (await client.PostAsync(Utils.REFRESH_TOKEN, content)).Content.ReadAsStringAsync());
                if (result.ContainsKey("access_token"))
                {
                    CurrentUser.access_token = result["access_token"];
                    CurrentUser.refresh_token = result["refresh_token"];
                    using (var client_user_info = new HttpClient())
                    {
                        client_user_info.BaseAddress = new Uri(ConfigurationManager.AppSettings["PASSPORD_URL"]);
                        content = new FormUrlEncodedContent(new[]
                        {
                            new KeyValuePair<string, string>("client_id", "YOUR_CLIENT_ID"),
                            new KeyValuePair<string, string>("access_token", CurrentUser.access_token),
                        });

                        result = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, string>>(client_user_info.PostAsync(Utils.USER_INFO, content).Result.Content.ReadAsStringAsync().Result);
                        if (result.ContainsKey("nickname"))
                        {
                            CurrentUser.nickName = result["nickname"];
                            var val = Newtonsoft.Json.JsonConvert.SerializeObject(CurrentUser);
                            DBHelper.Instance().UpdateUser_RecPath(val, null);
                            ((MainWindow)Application.Current.MainWindow).RefreshClipData();
                            StatisticsUtil.LoginIn(CurrentUser.uid);
                        }
                        else
                        {
                            CurrentUser = null;
                            MessageBox.Show("登录失败!");
                        }
                    }
                }
                else
                {
                    CurrentUser = null;
                    MessageBox.Show("登录失败!");
                }

                MainViewModel.NotifyPropertyChanged("NickName");
                MainViewModel.NotifyPropertyChanged("LoginImg");
            }
        }
    }
}
