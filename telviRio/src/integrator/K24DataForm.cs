/*
 * Wizard form asking for the K24 account's login and password. A failed login shows the same form
 * again, and from then on it says that the previous attempt failed. "Zaloguj" closes it with OK and
 * "Anuluj" with Cancel; closing it with the close box asks whether to stop the integration.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace telviRio.integrator
{
    public class K24DataForm : WizardForm
    {
        private TextBox loginTextBox;
        private TextBox passwordTextBox;
        private Label errorLabel;
        private bool loginTried;

        public string K24Login => loginTextBox.Text.Trim();
        public string K24Password => passwordTextBox.Text;

        public K24DataForm()
        {
            InitializeComponents();
        }

        private void InitializeComponents()
        {
            this.Text = "Logowanie do K24";
            this.ClientSize = new Size(420, 200);

            Label infoLabel = new Label()
            {
                Text = "Zaloguj się na konto biura rachunkowego w K24, aby pobrać listę klientów.",
                AutoSize = false,
                Width = 400,
                Height = 35,
                Location = new Point(10, 10)
            };
            this.Controls.Add(infoLabel);

            this.Controls.Add(new Label() { Text = "Login (e-mail):", AutoSize = true, Location = new Point(10, 58) });
            loginTextBox = new TextBox() { Width = 280, Location = new Point(130, 55) };
            this.Controls.Add(loginTextBox);

            this.Controls.Add(new Label() { Text = "Hasło:", AutoSize = true, Location = new Point(10, 93) });
            passwordTextBox = new TextBox() { Width = 280, Location = new Point(130, 90), PasswordChar = '*' };
            this.Controls.Add(passwordTextBox);

            errorLabel = new Label()
            {
                Text = "Nie udało się zalogować. Sprawdź login i hasło i spróbuj ponownie.",
                ForeColor = Color.Red,
                AutoSize = false,
                Width = 400,
                Height = 20,
                Location = new Point(10, 125),
                Visible = false
            };
            this.Controls.Add(errorLabel);

            AddWizardButtons("Zaloguj", 200, 160).Click += (sender, e) => loginTried = true;

            this.VisibleChanged += (sender, e) =>
            {
                if (!Visible)
                    return;
                dedicatedBtnClicked = false;
                errorLabel.Visible = loginTried;
                if (loginTried)
                {
                    passwordTextBox.SelectAll();
                    passwordTextBox.Focus();
                }
            };
        }
    }
}
