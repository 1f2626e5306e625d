using System.Drawing;
using System.Windows.Forms;

namespace CustomCofiguration.Forms
{
    /// <summary>Small window with a running progress bar, shown while a save is in progress.</summary>
    public class ProgressBarForm : Form
    {
        public ProgressBarForm()
        {
            var bar = new ProgressBar { Style = ProgressBarStyle.Marquee, MarqueeAnimationSpeed = 30, Location = new Point(12, 36), Size = new Size(276, 20) };
            var lbl = new Label { Text = "Saving...", AutoSize = true, Location = new Point(12, 12) };
            Controls.Add(lbl);
            Controls.Add(bar);
            ClientSize = new Size(300, 70);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            ControlBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            Text = "Please wait";
        }
    }
}
