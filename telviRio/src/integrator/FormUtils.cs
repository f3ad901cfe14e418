/*
 * Asks for confirmation when the user closes a wizard window with its close box instead of a
 * dedicated button.
 */
using System.Windows.Forms;

namespace telviRio.integrator
{
    public static class FormUtils
    {
        public static void ConfirmCloseIfByUser(object sender, FormClosingEventArgs e, bool dedicatedBtnClicked)
        {
            // A close caused by a dedicated button, or by anything other than the user, passes
            // straight through. On No the close is cancelled; on Yes the whole application exits.
            if (!dedicatedBtnClicked && e.CloseReason == CloseReason.UserClosing)
            {
                DialogResult result = MessageBox.Show("Czy na pewno chcesz przerwać integrację?",
                                        "Potwierdzenie",
                                         MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                if (result == DialogResult.No)
                {
                    e.Cancel = true;
                }
                else if (result == DialogResult.Yes)
                {
                    Application.Exit();
                }
            }
        }
    }
}
