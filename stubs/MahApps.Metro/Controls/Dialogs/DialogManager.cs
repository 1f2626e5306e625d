// Stand-in for MahApps.Metro.Controls.Dialogs.DialogManager: message and progress dialogs over a MetroWindow.
using System.Threading.Tasks;
using System.Windows;

namespace MahApps.Metro.Controls.Dialogs
{
    public static class DialogManager
    {
        public static Task<MessageDialogResult> ShowMessageAsync(this MetroWindow window, string title, string message, MessageDialogStyle style = MessageDialogStyle.Affirmative)
        {
            var buttons = style == MessageDialogStyle.AffirmativeAndNegative ? MessageBoxButton.OKCancel : MessageBoxButton.OK;
            // A blocking MessageBox stands in for the in-window dialog MahApps shows, and the task
            // comes back already completed.
            var result = window != null ? MessageBox.Show(window, message, title, buttons) : MessageBox.Show(message, title, buttons);
            return Task.FromResult(result == MessageBoxResult.OK ? MessageDialogResult.Affirmative : MessageDialogResult.Negative);
        }

        public static Task<ProgressDialogController> ShowProgressAsync(this MetroWindow window, string title, string message, bool isCancelable = false)
        {
            return Task.FromResult(new ProgressDialogController(window, title, message));
        }
    }
}
