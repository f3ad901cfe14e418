/*
 * Wizard form asking for the ERP database server: server, database, login and password. The fields
 * start from the connection parameters read from config.xml (Server, Database, User Id, Password);
 * an empty login means Windows authentication. "Połącz" closes it with OK and "Anuluj" with Cancel;
 * closing it with the close box asks whether to stop the integration.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace telviRio.integrator
{
    public class ServerDataForm : WizardForm
    {
        private TextBox serverTextBox;
        private TextBox databaseTextBox;
        private TextBox loginTextBox;
        private TextBox passwordTextBox;

        public string serverName => serverTextBox.Text.Trim();
        public string databaseName => databaseTextBox.Text.Trim();
        public string serverLogin => loginTextBox.Text.Trim();
        public string serverPassword => passwordTextBox.Text;

        public ServerDataForm(Dictionary<string, string> connParams, string erpDisplayName, string defaultDatabaseName)
        {
            InitializeComponents(erpDisplayName);
            serverTextBox.Text = GetParam(connParams, "Server");
            databaseTextBox.Text = GetParam(connParams, "Database") ?? defaultDatabaseName;
            loginTextBox.Text = GetParam(connParams, "User Id");
            passwordTextBox.Text = GetParam(connParams, "Password");
        }

        private static string GetParam(Dictionary<string, string> connParams, string key)
        {
            string value = null;
            connParams?.TryGetValue(key, out value);
            return value;
        }

        private void InitializeComponents(string erpDisplayName)
        {
            this.Text = "Połączenie z bazą danych " + erpDisplayName;
            this.ClientSize = new Size(420, 250);

            Label infoLabel = new Label()
            {
                Text = "Podaj dane serwera bazy danych programu " + erpDisplayName + ". Pozostaw login pusty, aby połączyć się przez uwierzytelnianie Windows.",
                AutoSize = false,
                Width = 400,
                Height = 40,
                Location = new Point(10, 10)
            };
            this.Controls.Add(infoLabel);

            serverTextBox = AddField("Serwer:", 60);
            databaseTextBox = AddField("Baza danych:", 95);
            loginTextBox = AddField("Login:", 130);
            passwordTextBox = AddField("Hasło:", 165);
            passwordTextBox.PasswordChar = '*';

            AddWizardButtons("Połącz", 200, 210);

            // The form is shown again after a failed connection, so each showing starts unconfirmed
            // and with the cursor in the first empty field.
            this.VisibleChanged += (sender, e) =>
            {
                if (!Visible)
                    return;
                dedicatedBtnClicked = false;
                foreach (TextBox box in new[] { serverTextBox, databaseTextBox, loginTextBox, passwordTextBox })
                {
                    if (box.Text == "")
                    {
                        box.Focus();
                        break;
                    }
                }
            };
        }

        private TextBox AddField(string labelText, int y)
        {
            this.Controls.Add(new Label() { Text = labelText, AutoSize = true, Location = new Point(10, y + 3) });
            TextBox textBox = new TextBox() { Width = 280, Location = new Point(130, y) };
            this.Controls.Add(textBox);
            return textBox;
        }
    }
}
