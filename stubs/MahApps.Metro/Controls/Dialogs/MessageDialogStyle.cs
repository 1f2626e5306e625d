// Stand-in for MahApps.Metro.Controls.Dialogs.MessageDialogStyle: which buttons a message dialog offers.
namespace MahApps.Metro.Controls.Dialogs
{
    public enum MessageDialogStyle
    {
        Affirmative = 0,
        AffirmativeAndNegative = 1
    }
}
