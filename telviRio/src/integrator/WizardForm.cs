/*
 * A wizard window of the integrator: a fixed dialog whose two dedicated buttons close it with OK or
 * Cancel; closing it with the close box asks whether to stop the integration.
 */
using System.Drawing;
using System.Windows.Forms;

namespace telviRio.integrator
{
    public class WizardForm : Form
    {
        protected bool dedicatedBtnClicked;

        public WizardForm()
        {
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.FormClosing += (sender, e) => FormUtils.ConfirmCloseIfByUser(sender, e, dedicatedBtnClicked);
        }

        protected Button AddWizardButtons(string okText, int x, int y)
        {
            Button okButton = AddWizardButton(okText, DialogResult.OK, x, y);
            Button cancelButton = AddWizardButton("Anuluj", DialogResult.Cancel, x + 110, y);
            this.AcceptButton = okButton;
            this.CancelButton = cancelButton;
            // CancelButton gives the button DialogResult.Cancel, which would close the form before
            // its Click handler marks the close as the button's.
            cancelButton.DialogResult = DialogResult.None;
            return okButton;
        }

        private Button AddWizardButton(string text, DialogResult result, int x, int y)
        {
            Button button = new Button() { Text = text, Width = 100, Location = new Point(x, y) };
            button.Click += (sender, e) =>
            {
                dedicatedBtnClicked = true;
                DialogResult = result;
            };
            this.Controls.Add(button);
            return button;
        }
    }
}
