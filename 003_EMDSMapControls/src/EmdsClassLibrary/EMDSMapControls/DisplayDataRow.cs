using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Windows.Forms;


namespace EmdsMapControls
{
    public class DisplayDataRow : Form
    {
        /// <summary>
        /// InitScreen reads this, so fill it before calling. Keys fill the first grid column and
        /// values the second.
        /// </summary>
        public Dictionary<string, string> ColumnNameToDisplayName { get; set; } = new Dictionary<string, string>();

        public DisplayDataRow()
        {
            InitializeComponent();
            InitializeDataGridView();
        }

        /// <summary>
        /// Sets up the grid with its header definition.
        /// </summary>
        private void InitializeDataGridView()
        {
            // ColumnCount must be set first so that indexes 0 and 1 exist to be named.
            dataGridView.ColumnCount = 2;
            dataGridView.Columns[0].Name = "Column Name";
            dataGridView.Columns[1].Name = "Value";

            dataGridView.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        }

        /// <summary>
        /// Takes a data row (ie the displayed data row) and adds the name (column name) and value (row value) for the column pairs.
        /// Note this is LIKELY to be only one row long.
        /// </summary>
        private void PopulateDataGridView(DataRow dataRow)
        {
            foreach (DataColumn column in dataRow.Table.Columns)
            {
                // Each table column becomes one grid row of name and value. Rows are appended and
                // never cleared, so each further InitScreen call adds another set below the first.
                dataGridView.Rows.Add(column.ColumnName, dataRow[column]);
            }
        }

        /// <summary>
        /// Populates the DataGridView with key/value pairs
        /// </summary>
        public void InitScreen()
        {
            // Create a DataTable with the keys as columns and the values in a single row
            var dataTable = new DataTable();

            // Add columns to the DataTable
            foreach (var key in ColumnNameToDisplayName)
            {
                // Each key becomes one column, so an empty dictionary gives no columns and an
                // empty grid.
                dataTable.Columns.Add(key.Key, typeof(string));
            }

            // Create a new DataRow and populate it with the values
            var dataRow = dataTable.NewRow();
            foreach (var kvp in ColumnNameToDisplayName)
            {
                try
                {
                    dataRow[kvp.Key] = Convert.ToString(kvp.Value);
                }
                catch (Exception ex)
                {
                    dataRow[kvp.Key] = $"Error: {ex.Message}";
                }
            }
            dataTable.Rows.Add(dataRow);
            // The table is created fresh in this method, so index 0 is always the row added on the
            // line above.
            PopulateDataGridView(dataTable.Rows[0]);//There should only be one row, this is simpler that the alternative
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            dataGridView = new System.Windows.Forms.DataGridView();
            ((System.ComponentModel.ISupportInitialize)(dataGridView)).BeginInit();
            SuspendLayout();
            // 
            // dataGridView
            // 
            dataGridView.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            dataGridView.Dock = System.Windows.Forms.DockStyle.Fill;
            dataGridView.Location = new System.Drawing.Point(0, 0);
            dataGridView.Name = "dataGridView";
            dataGridView.RowHeadersWidth = 62;
            dataGridView.Size = new System.Drawing.Size(778, 744);
            dataGridView.TabIndex = 0;
            // 
            // DisplayDataRow
            // 
            ClientSize = new System.Drawing.Size(778, 744);
            Controls.Add(dataGridView);
            Name = "DisplayDataRow";
            Text = "Identify Display";
            ((System.ComponentModel.ISupportInitialize)(dataGridView)).EndInit();
            ResumeLayout(false);
        }

        #endregion

        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.DataGridView dataGridView;
    }
}
