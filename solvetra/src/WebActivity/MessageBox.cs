using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System;
using System.Drawing.Printing;
using System.Runtime.InteropServices;

namespace solvetra.WebActivity
{
    public class MessageBox
    {
        [DllImport("user32.dll")]
        public static extern bool SetForegroundWindow(IntPtr hWnd);

        public static string[] currentAppParams;

        public string SelectRolesForm(List<Role> roles)
        {
            // Create a new form
            using System.Windows.Forms.Form form = new System.Windows.Forms.Form();

            // Create a label to display the message
            System.Windows.Forms.Label label = new System.Windows.Forms.Label();
            label.Text = "Wybierz rolę";
            label.Location = new Point(10, 10);
            label.AutoSize = true;
            form.Controls.Add(label);
            // Set the form's height
            form.Height = 220;

            form.TopMost = true;

            // Create a dropdown with the items you want to display
            System.Windows.Forms.ComboBox dropdown = new System.Windows.Forms.ComboBox();
            dropdown.Location = new Point(10, 30);
            dropdown.Size = new System.Drawing.Size(260, 30);
            dropdown.DropDownStyle = ComboBoxStyle.DropDownList;
            dropdown.DataSource = roles;
            dropdown.DisplayMember = "role";
            dropdown.ValueMember = "roleId";

            // Add the dropdown to the form
            form.Controls.Add(dropdown);

            // Create a button to close the form
            System.Windows.Forms.Button okButton = new System.Windows.Forms.Button();
            okButton.Text = "OK";
            okButton.Location = new Point(10, 70);
            okButton.Size = new System.Drawing.Size(260, 30);
            okButton.Click += new EventHandler(delegate
            {
                form.DialogResult = DialogResult.OK;
                form.Close();
            });
            form.Controls.Add(okButton);

            // Set the form's start position and border style
            form.StartPosition = FormStartPosition.CenterScreen;
            form.FormBorderStyle = FormBorderStyle.FixedDialog;
            form.MaximizeBox = false;
            form.MinimizeBox = false;

            // Add a handler for the Enter keydown event
            form.AcceptButton = okButton;

            // bring form to front
            form.Shown += (sender, args) =>
            {
                SetForegroundWindow(((Form)sender).Handle);
            };

            // Show the form modally and wait for the user to close it
            form.ShowDialog();

            // After the form is closed, get the value of the selected item
            // If the user cancelled the form, return null
            if (form.DialogResult == DialogResult.Cancel)
            {
                return null;
            }


            return dropdown.SelectedValue.ToString();
        }

        public static Form ShowFinalResultMessage(string title, string information, string result)
        {
           
            System.Windows.Forms.Label informationLabel = new System.Windows.Forms.Label
            {
                Height = 20,
                Width = 460,
                Font = new Font("Arial", 10),
                Text = information,
                BackColor = ColorTranslator.FromHtml("#FFFFFF")
            };

            Form form = new Form
            {
                StartPosition = FormStartPosition.CenterScreen,
                Text = title,
                FormBorderStyle = FormBorderStyle.FixedSingle,
                Width = 460,
                Height = 320,
                BackColor = ColorTranslator.FromHtml("#FFFFFF"),
                Controls = { informationLabel},
                Icon = Resource1.solvetra
            };

            System.Windows.Forms.TextBox textBox = new System.Windows.Forms.TextBox
            {
                Text = result,
                Multiline = true,
                ScrollBars = ScrollBars.Vertical,
                Width = 460,
                Height = 300,
                BackColor = ColorTranslator.FromHtml("#f6f6f6"),
                Padding = new Padding(5, 20, 5, 5),
                Location = new Point(0, 30)
            };

            form.Controls.Add(textBox);
            form.MaximizeBox = false;
            form.TopMost = true;

            // bring form to front
            form.Shown += (sender, args) =>
            {
                SetForegroundWindow(((Form)sender).Handle);
            };

            form.ShowDialog();
            return form;
        }

        public static void CloseFormHandler(object sender, EventArgs e)
        {
            if (sender is Form)
            {
                (sender as Form).Dispose();
            }
            else
            {
                ((Form)((Control)sender).Parent).Dispose();
            }
        }

    }
}
