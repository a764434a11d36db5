using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Data;

namespace VODRecorder2
{
    /// <summary>
    /// Lists a task's log lines as they arrive.
    /// </summary>
    public partial class RecInfoDialog : Window
    {
        public RecInfoDialog(ObservableCollection<string> logs)
        {
            InitializeComponent();
            // The recorder adds lines from its worker threads.
            BindingOperations.EnableCollectionSynchronization(logs, logs);
            LogList.ItemsSource = logs;
        }

        public static void Show(Window owner, ObservableCollection<string> logs)
        {
            new RecInfoDialog(logs) { Owner = owner }.ShowDialog();
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
