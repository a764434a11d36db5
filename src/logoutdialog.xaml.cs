/*
 * Asks whether to log out and shows how many recording tasks are running; Quit closes the dialog
 * with DialogResult true and Cancel with false.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace VODRecorder2
{
    /// <summary>
    /// LogoutDialog.xaml 的交互逻辑
    /// </summary>
    public partial class LogoutDialog : Window
    {
        public LogoutDialog(int count = 0)
        {
            InitializeComponent();
            // With no running tasks the hint is collapsed, so it takes no layout space instead of
            // leaving an empty line.
            if (count == 0) {
                hint_msg.Visibility = Visibility.Collapsed;
            }
            else
            {
                hint_msg.Content = count + "个录制任务正在进行中";
            }
        }


        private void button_cancel(object sender, RoutedEventArgs e)
        {

            this.DialogResult = false;
        }

        private void button_quit(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            this.DragMove();
        }
    }
}
