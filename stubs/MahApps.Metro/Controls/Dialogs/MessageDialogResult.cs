// Stand-in for MahApps.Metro.Controls.Dialogs.MessageDialogResult: the button the user chose.
namespace MahApps.Metro.Controls.Dialogs
{
    public enum MessageDialogResult
    {
        Negative = 0,
        Affirmative = 1
    }
}
