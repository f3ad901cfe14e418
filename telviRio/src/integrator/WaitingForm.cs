/*
 * A small window saying what the integrator is waiting for (connecting to a database or to K24).
 * RunWithLoading shows it, runs the work on the calling (UI) thread, so that message boxes shown
 * by the work stay on that thread, closes it and returns what the work returned; an exception
 * from the work closes it as well and goes on to the caller.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace telviRio.integrator
{
    public class WaitingForm : Form
    {
        public WaitingForm(string message)
        {
            this.Text = "Proszę czekać";
            this.ClientSize = new Size(360, 80);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.ControlBox = false;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.ShowInTaskbar = false;

            this.Controls.Add(new Label()
            {
                Text = message + "...",
                AutoSize = false,
                Width = 340,
                Height = 20,
                Location = new Point(10, 12)
            });
            this.Controls.Add(new ProgressBar()
            {
                Style = ProgressBarStyle.Marquee,
                Width = 340,
                Height = 20,
                Location = new Point(10, 42)
            });
        }

        public static T RunWithLoading<T>(string message, Func<T> work)
        {
            WaitingForm form = new WaitingForm(message);
            form.Show();
            // Lets the new window appear and paint before the work holds the UI thread.
            Application.DoEvents();
            form.Refresh();
            try
            {
                return work();
            }
            finally
            {
                form.Close();
            }
        }
    }
}
