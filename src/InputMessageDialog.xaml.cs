/*
 * Shows a modal prompt for one line of text and hands the text back in two ways: through the
 * optional Listener callback, and through getContent after the dialog closes with DialogResult
 * true.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace VODRecorder2
{
    /// <summary>
    /// InputMessageDialog.xaml 的交互逻辑
    /// </summary>
    public partial class InputMessageDialog : Window
    {
        public delegate void InputListener(string text);
        public InputListener Listener { get; set; }
       

        public InputMessageDialog(string title)
        {
            InitializeComponent();
            // A null title leaves the label text that the markup defines.
            if (title != null) {
                HintLabel.Content = title;
            }
        }


        private void Sure_Click(object sender, RoutedEventArgs e)
        {
            string str = InputTextBox.Text;
            // Input that is only whitespace is refused and the dialog stays open, so neither
            // Listener nor DialogResult is reached for it.
            if (str.Trim().Length < 1) { System.Windows.MessageBox.Show("请输入正确的内容."); return; }
            // The listener gets the text untrimmed, while getContent returns it trimmed.
            Listener?.Invoke(str);
            this.DialogResult = true;
        }
        public string getContent() {
            return InputTextBox.Text.Trim();
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            this.DragMove();
        }

        private void button_cancel(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
        }
    }
}
