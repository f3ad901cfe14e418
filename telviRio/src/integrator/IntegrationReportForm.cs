/*
 * Shows one grid row per company: first the matched list with a tick in the last column, then the
 * unmatched list with that cell empty, numbered continuously. Each row's Tag holds its K24Person.
 * Clicking a column header sorts the rows by that column's text, and clicking the same header
 * again reverses the order. The confirm button closes the form and then raises OnFinalizeClicked,
 * and the help button opens helpUrl.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows.Forms;

using telviRio.integrator;

namespace telviRio.integrator
{
    public partial class IntegrationReportForm : Form
    {
        private readonly List<K24Person> _connectedPeople;
        private readonly List<K24Person> _missingPeople;
        /// <summary>
        /// These two fields remember the previous header click, so a second click on the same
        /// column reverses the order.
        /// </summary>
        private string _lastSortedColumn = null;
        private SortOrder _lastSortOrder = SortOrder.None;
        private string erpName;
        private string helpUrl;

        public event EventHandler OnFinalizeClicked;

        public IntegrationReportForm(List<K24Person> connectedPeople, List<K24Person> missingPeople, string erpName, string helpUrl)
        {
            Debug.Print(DateTime.Now.ToShortTimeString() + " [ Open report ]");
            _connectedPeople = connectedPeople;
            _missingPeople = missingPeople;
            this.erpName = erpName;
            this.helpUrl = helpUrl;

            InitializeComponent();
            PopulateUsers();
        }

        private void DgvUsers_ColumnHeaderMouseClick(object sender, DataGridViewCellMouseEventArgs e)
        {
            string clickedColumn = dgvUsers.Columns[e.ColumnIndex].Name;

            SortOrder newSortOrder;
            // Example: the first click on NIP sorts ascending and a second click on NIP sorts
            // descending. A third click, or any click on a different column, sorts ascending
            // again.
            if (_lastSortedColumn == clickedColumn && _lastSortOrder == SortOrder.Ascending)
            {
                newSortOrder = SortOrder.Descending;
            }
            else
            {
                newSortOrder = SortOrder.Ascending;
            }

            dgvUsers.Sort(new RowComparer(newSortOrder, clickedColumn));
            dgvUsers.Columns[clickedColumn].HeaderCell.SortGlyphDirection = newSortOrder;

            // The glyphs on all other columns are cleared so only one header shows a sort arrow.
            foreach (DataGridViewColumn col in dgvUsers.Columns)
            {
                if (col.Name != clickedColumn)
                {
                    col.HeaderCell.SortGlyphDirection = SortOrder.None;
                }
            }

            _lastSortedColumn = clickedColumn;
            _lastSortOrder = newSortOrder;
        }

        private void PopulateUsers()
        {
            int i = 0;
            foreach (var p in _connectedPeople)
            {
                // ++i numbers rows from 1 and keeps counting into the unmatched list, so with 3
                // matched and 2 unmatched people the numbers run from 1 to 5.
                int rowIndex = dgvUsers.Rows.Add(++i, p.name, p.NIP, p.email, "✓");
                dgvUsers.Rows[rowIndex].Tag = p;
            }

            foreach (var p in _missingPeople)
            {
                // Only in this loop is a null email replaced by an empty string.
                int rowIndex = dgvUsers.Rows.Add(++i, p.name, p.NIP, p.email ?? "", "");
                dgvUsers.Rows[rowIndex].Tag = p;
            }
        }

        private void BtnConfirm_Click(object sender, EventArgs e)
        {
            DialogResult = DialogResult.OK;
            Close();
            // The event fires after Close has been called, and the handler in the GUI controller
            // then exits the application.
            OnFinalizeClicked?.Invoke(this, EventArgs.Empty);
        }

        private void BtnHelp_Click(object sender, EventArgs e)
        {
            try
            {
                // explorer.exe hands helpUrl to the shell. Any launch failure is shown as an error
                // message instead of propagating.
                Process.Start("explorer.exe", helpUrl);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Nie udało się otworzyć przeglądarki:\n" + ex.Message,
                                "Błąd", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }

    /// <summary>
    /// Compares two grid rows by the text of one named column, case-insensitively in the current
    /// culture. The result is negated for descending order.
    /// </summary>
    public class RowComparer : IComparer
    {
        private SortOrder _order;
        private string _columnName;

        public RowComparer(SortOrder order, string columnName)
        {
            _order = order;
            _columnName = columnName;
        }

        public int Compare(object x, object y)
        {
            DataGridViewRow rowX = x as DataGridViewRow;
            DataGridViewRow rowY = y as DataGridViewRow;

            // A null cell value becomes a null string, which string.Compare orders before any
            // non-null string. Numbers compare as text, so "10" sorts before "2".
            string strX = rowX.Cells[_columnName].Value?.ToString();
            string strY = rowY.Cells[_columnName].Value?.ToString();

            int result = string.Compare(strX, strY, StringComparison.CurrentCultureIgnoreCase);
            return (_order == SortOrder.Ascending) ? result : -result;
        }
    }
}
