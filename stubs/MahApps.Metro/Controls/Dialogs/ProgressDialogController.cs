// Stand-in for MahApps.Metro.Controls.Dialogs.ProgressDialogController: a small owned window with a message and a progress bar.
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace MahApps.Metro.Controls.Dialogs
{
    public class ProgressDialogController
    {
        private readonly Window window;
        private readonly ProgressBar progressBar = new ProgressBar { Height = 16, Margin = new Thickness(10) };

        internal ProgressDialogController(MetroWindow owner, string title, string message)
        {
            var panel = new StackPanel();
            panel.Children.Add(new TextBlock { Text = message, Margin = new Thickness(10) });
            panel.Children.Add(progressBar);
            window = new Window { Title = title, Content = panel, Owner = owner, SizeToContent = SizeToContent.WidthAndHeight, MinWidth = 300,
                WindowStartupLocation = WindowStartupLocation.CenterOwner, ResizeMode = ResizeMode.NoResize, ShowInTaskbar = false };
            // This opens a separate owned window, whereas MahApps draws its progress dialog inside
            // the MetroWindow itself.
            window.Show();
        }

        public void SetIndeterminate()
        {
            window.Dispatcher.Invoke(() => progressBar.IsIndeterminate = true);
        }

        public Task CloseAsync()
        {
            window.Dispatcher.Invoke(window.Close);
            return Task.FromResult(true);
        }
    }
}
