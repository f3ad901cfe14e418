using System;
using System.Drawing;
using System.Windows.Forms;

namespace telviRio.integrator
{
    partial class IntegrationReportForm
    {
        private System.ComponentModel.IContainer components = null;
        private DataGridView dgvUsers;
        private Label lblUsers;
        private Button btnConfirm;
        private Button btnHelp;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.dgvUsers = new DataGridView();
            this.lblUsers = new Label();
            this.btnConfirm = new Button();

            ((System.ComponentModel.ISupportInitialize)(this.dgvUsers)).BeginInit();
            this.SuspendLayout();

            // lblUsers
            this.lblUsers.AutoSize = true;
            this.lblUsers.Location = new Point(12, 15);
            this.lblUsers.Text = "Lista użytkowników w " + this.erpName + ". Osoby, które posiadają \"✓\" mają również konto klienta w k24.\nAby zakończyć pracę z integratorem, kliknij \"Zatwierdź i zakończ\".";

            // dgvUsers
            this.dgvUsers.Location = new Point(15, 50);
            this.dgvUsers.Size = new Size(825, 380);
            this.dgvUsers.AllowUserToAddRows = false;
            this.dgvUsers.ReadOnly = true;
            this.dgvUsers.RowHeadersVisible = false;
            this.dgvUsers.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.dgvUsers.Columns.Add("Lp", "Lp");
            this.dgvUsers.Columns["Lp"].Width = 40;

            DataGridViewTextBoxColumn NameClm = new DataGridViewTextBoxColumn { Name = "Nazwa", HeaderText = "Nazwa", Width = 250, SortMode = DataGridViewColumnSortMode.Programmatic };
            this.dgvUsers.Columns.Add(NameClm);

            DataGridViewTextBoxColumn NIPClm = new DataGridViewTextBoxColumn { Name = "NIP", HeaderText = "NIP", Width = 130, SortMode = DataGridViewColumnSortMode.Programmatic };
            this.dgvUsers.Columns.Add(NIPClm);

            DataGridViewTextBoxColumn EmailClm = new DataGridViewTextBoxColumn { Name = "Email", HeaderText = "Email w k24", Width = 280, SortMode = DataGridViewColumnSortMode.Programmatic };
            this.dgvUsers.Columns.Add(EmailClm);

            DataGridViewTextBoxColumn confirmationClm = new DataGridViewTextBoxColumn
            {
                Name = "Invited",
                HeaderText = "Połączono z k24",
                Width = 120,
                ReadOnly = true,
                DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleCenter },
                SortMode = DataGridViewColumnSortMode.Programmatic
            };
            this.dgvUsers.Columns.Add(confirmationClm);

            this.dgvUsers.Columns["NIP"].SortMode = DataGridViewColumnSortMode.Programmatic;

            this.dgvUsers.ColumnHeaderMouseClick += new DataGridViewCellMouseEventHandler(this.DgvUsers_ColumnHeaderMouseClick);

            // btnConfirm
            this.btnConfirm.Text = "Zatwierdź i zakończ";
            this.btnConfirm.Location = new Point(720, 445);
            this.btnConfirm.Size = new Size(120, 30);
            this.btnConfirm.Click += new EventHandler(this.BtnConfirm_Click);

            // btnHelp
            this.btnHelp = new Button();
            this.btnHelp.Text = "Pomoc";
            this.btnHelp.Location = new Point(15, 445);
            this.btnHelp.Size = new Size(100, 30);
            this.btnHelp.Click += new EventHandler(this.BtnHelp_Click);
            this.Controls.Add(this.btnHelp);

            // IntegrationReportForm
            this.ClientSize = new Size(855, 490);
            this.Controls.Add(this.lblUsers);
            this.Controls.Add(this.dgvUsers);
            this.Controls.Add(this.btnConfirm);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "Raport integracji użytkowników";

            ((System.ComponentModel.ISupportInitialize)(this.dgvUsers)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }



    }
}
