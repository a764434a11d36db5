/*
 * Runs an OAuth-style login in an embedded browser. The constructor opens the authorize page, and
 * the Navigating handler watches for the redirect to the callback address. When it sees that
 * redirect, it cancels it, copies the tokens and ids from its query string into UserInfo, and
 * closes the dialog with DialogResult true. UserInfo stays null until that redirect is seen.
 */
using System;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Animation;
using System.Configuration;
using VODRecorder2.Models;

namespace VODRecorder2
{
    /// <summary>
    /// Interaction logic for LoginForm.xaml
    /// </summary>
    public partial class LoginForm : Window
    {
        public UserInfo UserInfo { get; set; }
        public LoginForm()
        {
            InitializeComponent();
            WebView.Navigate(ConfigurationManager.AppSettings["PASSPORD_URL"] + "/authorize?response_type=code&client_id=YOUR_CLIENT_ID");
        }

        /// <summary>
        /// Returns the captured value of the first pName=value match, or an empty string when none
        /// matches; the value comes back as it appears, without URL decoding. For the query
        /// "?access_token=abc&amp;uid=7" and the name "uid", the group stops at the end of the
        /// string and yields "7".
        /// </summary>
        private string GetUrlParam(string url, string pName)
        {
            // The name matches in any case; the value keeps its case, as tokens need.
            Regex reg = new Regex(@"(?:^|/?|&)" + pName + @"=([^&]*)(?:&|$)", RegexOptions.IgnoreCase);
            Match m = reg.Match(url);
            string pVal = string.Empty;
            if (m.Success)
            {
                pVal = m.Groups[1].Value;
            }
            return pVal;
        }

        private void WebView_Navigating(object sender, System.Windows.Navigation.NavigatingCancelEventArgs e)
        {
            // Only a navigation whose full address begins with the configured OAUTH_URL plus
            // "/pmftool?" is intercepted; every other page loads normally.
            if (e.Uri.AbsoluteUri.StartsWith(System.Configuration.ConfigurationManager.AppSettings["OAUTH_URL"] + "/pmftool?"))
            {
                //不写入浏览记录
                e.Cancel = true;
                UserInfo = new UserInfo()
                {
                    access_token = GetUrlParam(e.Uri.Query, "access_token"),
                    refresh_token = GetUrlParam(e.Uri.Query, "refresh_token"),
                    unionid = GetUrlParam(e.Uri.Query, "unionid"),
                    uid = GetUrlParam(e.Uri.Query, "uid")
                };
                // Setting DialogResult closes the modal dialog as soon as the tokens are stored.
                DialogResult = true;
            }
        }
    }
}
