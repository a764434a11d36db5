/*
 * Collects live-room addresses typed one per line. It keeps only those that look like http or
 * https URLs and contain a known platform host, up to the number of free recording slots.
 * RoomUrlsArr is the result: after Add it holds only the accepted addresses, while Cancel closes
 * the window with it unchanged.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;

namespace VODRecorder2
{
    /// <summary>
    /// NewTaskDialog.xaml 的交互逻辑
    /// </summary>
    public partial class NewTaskDialog : Window
    {
        /// <summary>
        /// Total number of rooms that may be monitored at once; the limit alert quotes this value
        /// rather than the slots still free.
        /// </summary>
        static int MAXCOUNT = 5;
        public List<string> RoomUrlsArr = new List<string>();
        public int CanRecCount = MAXCOUNT;

        public NewTaskDialog(int count = 0)
        {
            InitializeComponent();
            // Free slots, clamped at zero: with count 3 this is 2, and with count 7 it is 0, so
            // then every valid address hits the limit alert.
            this.CanRecCount = (MAXCOUNT - count) > 0 ? (MAXCOUNT - count) : 0;
        }

        private void button_add(object sender, RoutedEventArgs e)
        {
            string text = RoomUrls.Text;
            // Only CRLF separates lines, and empty lines are dropped. Lines are not trimmed, so a
            // line of spaces is kept here and then rejected by CheckIsFormat.
            this.RoomUrlsArr = text.Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries).ToList();
            List<string> arr = new List<string>();
            List<string> rejected = new List<string>();
            foreach (string item in this.RoomUrlsArr)
            {
                if (!CheckIsUrlFormat(item))
                {
                    rejected.Add(item);
                    continue;
                }
                if (CheckIsSupportPlatform(item))
                {
                    // Once the free slots are full, the limit alert is shown and the loop stops,
                    // so later lines are neither accepted nor counted as rejected.
                    if (arr.Count < CanRecCount)
                    {
                        arr.Add(item);
                    }
                    else
                    {
                        new AlertDialog(2, string.Format("很抱歉，最多同时监控{0}个房间!", MAXCOUNT)) { Owner = this }.ShowDialog();
                        break;
                    }
                }
                else {
                    rejected.Add(item);
                    continue;
                }
            }
            if (rejected.Count > 0) {
                new AlertDialog(2, "很抱歉，输入的部分地址不符合规则或者客户端暂时不支持该地址") { Owner = this }.ShowDialog();
            }
            // The list is refilled in place, so it ends with the accepted addresses in input
            // order.
            this.RoomUrlsArr.Clear();
            this.RoomUrlsArr.AddRange(arr);
            this.Close();
        }

        private void button_cancel(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void Button_min(object sender, RoutedEventArgs e)
        {
            
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            this.DragMove();
        }

        public bool CheckIsUrlFormat(string strValue) {
            // Requires an http or https scheme in any letter case, at least one dot-terminated
            // label, and one more host or path character; anything may follow.
            return CheckIsFormat("^([hH][tT]{2}[pP]:\\/\\/|[hH][tT]{2}[pP][sS]:\\/\\/)(([A-Za-z0-9-~]+)\\.)+([A-Za-z0-9-~\\/])+([\\s\\S]*)+$", strValue);
        }
        public bool CheckIsSupportPlatform(string url)
        {
            // An address counts as supported when any platform's Host appears anywhere in it as a
            // case-sensitive substring.
            return new List<PlatformData>(new PlatformList()).Where((item) => {
                return url.IndexOf(item.Host) >= 0;
            }).Count() > 0;
        }
        public bool CheckIsFormat(string strRegex, string strValue)
        {
            // Null, empty and whitespace-only values fail before the pattern is tried.
            if (strValue != null && strValue.Trim() != "")
            {
                System.Text.RegularExpressions.Regex reg = new System.Text.RegularExpressions.Regex(strRegex);
                if (reg.IsMatch(strValue))
                {
                    return true;
                }
                return false;
            }
            return false;
        }
    }
}
