// Stand-in for MahApps.Metro.Controls.MetroWindow: a plain WPF window that hosts the dialogs of DialogManager.
using System.Windows;

namespace MahApps.Metro.Controls
{
    public class MetroWindow : Window
    {
    }
}
