/*
 * Shows a modal WPF alert whose title and icon depend on an integer kind. The static Show call
 * blocks until the cancel button closes the window, and a left-button press on the window starts a
 * drag.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;

namespace VODRecorder2
{
    /// <summary>
    /// AlertDialog.xaml 的交互逻辑
    /// </summary>
    public partial class AlertDialog : Window
    {
        public static void Show(int type, string message)
        {
            new AlertDialog(type, message).ShowDialog();
        }

        public AlertDialog(int type, string message)
        {
            InitializeComponent();

            // Only types 1 and 2 are handled; any other value leaves the title, icon and text as
            // InitializeComponent set them, so the message is dropped.
            if (type == 1)
            {
                // tip
                title.Content = "温馨提示";
                BitmapImage bimg = new BitmapImage(new Uri("img/icon_tishi.png", UriKind.RelativeOrAbsolute));
                hint_img.Source = bimg;
                hint_msg.Text = message;
            }
            else if (type == 2)
            {
                // err
                title.Content = "错误提示";
                BitmapImage bimg = new BitmapImage(new Uri("img/icon_ifm.png", UriKind.RelativeOrAbsolute));
                hint_img.Source = bimg;
                hint_msg.Text = message;
            }
        }

        // 取消按钮
        private void Button_cancel(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove needs the left button held down, which this event guarantees.
            this.DragMove();
        }
    }
}
