using solvetra;
using System.Windows.Forms;

namespace telviRio
{
    public class MsgBox : Form
    {
        private MsgBox(string text, string caption, MessageBoxButtons buttons,
                 MessageBoxIcon icon, MessageBoxDefaultButton defaultButton)
        {
            WindowState = FormWindowState.Minimized; // To avoid warning ("Do not show main window") at first run
            // Here you can set anything you want:
            Icon = Resource1.solveTraIcon;
            Size = new System.Drawing.Size(1, 1);
            Left = -1000;
            Show();
            TopMost = true;
            WindowState = FormWindowState.Normal;
            Hide();
            DialogResult = MessageBox.Show(text, caption, buttons, icon, defaultButton);
            // No need to keep empty Form
            Dispose();
        }

        public static DialogResult Show(string text, string caption = "Informacja", MessageBoxButtons buttons = MessageBoxButtons.OK,
                  MessageBoxIcon icon = MessageBoxIcon.Information, MessageBoxDefaultButton defaultButton = MessageBoxDefaultButton.Button1)
        {
            return new MsgBox(text, caption, buttons, icon, defaultButton).DialogResult;
        }
    }
}
