/*
 * Builds a modal dialog at run time with a description, one radio button per item, and OK and
 * Anuluj buttons. It returns the Tag value of the checked button, or null when the dialog is not
 * closed with OK. All widths come from measuring the sample text, and the description wraps inside
 * that width. Sections are stacked top to bottom, 10 px apart, each placed from the bottom of the
 * one before.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System;

namespace solvetra.WebActivity
{
    public class RadioItem
    {
        public string value { get; set; }
        public string label { get; set; }

        public RadioItem(string value, string label)
        {
            this.value = value;
            this.label = label;
        }
    }

    public class MessageBoxRadio
    {
        public string FormRadioBox(string title, string description, List<RadioItem> items, string label, string current, string text)
        {
            // Create a new form
            System.Windows.Forms.Form form = new System.Windows.Forms.Form();
            form.Text = title;
            form.Icon = Resource1.solvetra;
            form.TopMost = true;

            // The sample text gives the size of the description box, the description fills it
            System.Windows.Forms.Label descriptionLabel = new System.Windows.Forms.Label();
            // E.g. a sample measuring 300 px makes the description and the group 300 px wide and
            // the client area 320 px, leaving 10 px on each side.
            Size textSize = TextRenderer.MeasureText(text ?? "", descriptionLabel.Font);
            descriptionLabel.Text = description;
            descriptionLabel.Location = new Point(10, 10);
            // A maximum height of 0 sets no height limit, so AutoSize wraps the description at the
            // sample's width and grows downward; the minimum keeps it at least as tall as the
            // sample.
            descriptionLabel.MaximumSize = new Size(textSize.Width, 0);
            descriptionLabel.MinimumSize = new Size(textSize.Width, textSize.Height);
            descriptionLabel.AutoSize = true;
            form.Controls.Add(descriptionLabel);
            int top = descriptionLabel.Bottom + 10;

            // Create a group with one radio button per item, the current value is checked
            System.Windows.Forms.GroupBox groupBox = new System.Windows.Forms.GroupBox();
            groupBox.Text = label;
            groupBox.Location = new Point(10, top);
            // 30 px plus 25 px per row; e.g. 3 items put the buttons at 20, 45 and 70 px and make
            // the group 105 px tall.
            groupBox.Size = new Size(textSize.Width, 30 + items.Count * 25);
            List<RadioButton> radioButtons = new List<RadioButton>();
            foreach (RadioItem item in items)
            {
                RadioButton radioButton = new RadioButton();
                radioButton.Text = item.label;
                radioButton.Tag = item.value;
                radioButton.Checked = item.value == current;
                radioButton.Location = new Point(10, 20 + radioButtons.Count * 25);
                radioButton.AutoSize = true;
                radioButtons.Add(radioButton);
                groupBox.Controls.Add(radioButton);
            }
            // When no item equals current, the first is checked, so OK returns an item's value
            // whenever there are items.
            if (radioButtons.Count > 0 && !radioButtons.Exists(r => r.Checked))
            {
                radioButtons[0].Checked = true;
            }
            form.Controls.Add(groupBox);
            top = groupBox.Bottom + 10;

            // Create the buttons to confirm or cancel the choice
            System.Windows.Forms.Button okButton = new System.Windows.Forms.Button();
            okButton.Text = "OK";
            okButton.Location = new Point(10, top);
            okButton.Size = new System.Drawing.Size(120, 30);
            okButton.DialogResult = DialogResult.OK;
            form.Controls.Add(okButton);

            System.Windows.Forms.Button cancelButton = new System.Windows.Forms.Button();
            cancelButton.Text = "Anuluj";
            cancelButton.Location = new Point(140, top);
            cancelButton.Size = new System.Drawing.Size(120, 30);
            cancelButton.DialogResult = DialogResult.Cancel;
            form.Controls.Add(cancelButton);

            // Set the form's size, start position and border style
            form.ClientSize = new Size(textSize.Width + 20, top + 40);
            form.StartPosition = FormStartPosition.CenterScreen;
            form.FormBorderStyle = FormBorderStyle.FixedDialog;
            form.MaximizeBox = false;
            form.MinimizeBox = false;
            form.AcceptButton = okButton;
            form.CancelButton = cancelButton;

            // bring form to front
            form.Shown += (sender, args) =>
            {
                ((Form)sender).Activate();
            };

            // Show the form modally and wait for the user to close it
            form.ShowDialog();

            // If the user cancelled the form, return null
            if (form.DialogResult != DialogResult.OK)
            {
                return null;
            }

            // With an empty item list nothing is checked, and OK also gives null.
            RadioButton checkedButton = radioButtons.Find(r => r.Checked);
            return checkedButton != null ? (string)checkedButton.Tag : null;
        }
    }
}
