using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;
using CylaLia.Connection;
using CylaLia.WMS.API.BusinessObjects;

namespace CustomCofiguration.Example
{
    /// Opens Custom Configuration on a company as 002 does: Example.exe server database user password [screenshot.png].
    /// With a screenshot file it saves the form's picture once shown and closes it.
    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            if (args.Length < 4)
            {
                Console.Error.WriteLine("usage: CustomCofiguration.Example.exe server database user password [screenshot.png]");
                return 2;
            }
            var connection = new WMSConnection(WMSBaseInfo.Manager, args[2], args[3], args[0], args[1], "", true);
            if (!connection.Connected)
            {
                Console.Error.WriteLine("AuthenticateUser - " + connection.GetAuthenticateUserResults().ToString().Replace("atur", ""));
                return 1;
            }
            var form = new frmMain(connection);
            if (args.Length > 4)
                form.Shown += (s, e) =>
                {
                    var timer = new Timer { Interval = 1500 };
                    timer.Tick += (s2, e2) =>
                    {
                        timer.Stop();
                        var area = Rectangle.Intersect(form.Bounds, Screen.PrimaryScreen.Bounds);
                        using (var bitmap = new Bitmap(area.Width, area.Height))
                        {
                            using (var g = Graphics.FromImage(bitmap)) g.CopyFromScreen(area.Location, Point.Empty, area.Size);
                            bitmap.Save(args[4], ImageFormat.Png);
                        }
                        form.Close();
                    };
                    timer.Start();
                };
            form.ShowDialog();
            return 0;
        }
    }
}
