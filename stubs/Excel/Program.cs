// Stand-in for Excel's program: the add-in's ribbon or menus over the active workbook's cells.
using System;
using System.Windows.Forms;
using Microsoft.Office.Core;
using Xl = Microsoft.Office.Interop.Excel;

namespace OfficeHost
{
    public class ExcelForm : HostForm
    {
        private readonly Xl.Application app = new Xl.Application();
        private readonly DataGridView grid = new DataGridView { Dock = DockStyle.Fill, AllowUserToAddRows = false, RowHeadersWidth = 50 };
        private bool filling;
        private readonly string file;

        [STAThread]
        public static void Main(string[] args)
        {
            Application.Run(new ExcelForm(args));
            Environment.Exit(0);
        }

        public ExcelForm(string[] args) : base(args)
        {
            app.Version = version;
            file = FileArg(args);
            if (file == null) app.NewWorkbook();
            Controls.Add(grid);
            grid.BringToFront();
            grid.CellBeginEdit += (s, e) => grid.CurrentCell.Value = app.get_Range(Address(e.RowIndex, e.ColumnIndex)).Formula;
            grid.CellEndEdit += (s, e) => Run(() => app.get_Range(Address(e.RowIndex, e.ColumnIndex)).Formula = Convert.ToString(grid.CurrentCell.Value));
            grid.CurrentCellChanged += (s, e) => { if (!filling && grid.CurrentCell != null) app.get_Range(Address(grid.CurrentCell.RowIndex, grid.CurrentCell.ColumnIndex)).Select(); };
            AddMenu("&File",
                "&New", (Action)(() => app.NewWorkbook()),
                "&Open...", (Action)(() => { string f = Prompt("Open", Environment.CurrentDirectory); if (f != null) app.Open(f); }),
                "&Save", (Action)(() => app.ActiveWorkbook.Save()),
                "Save &As...", (Action)(() => { string f = Prompt("Save As", app.ActiveWorkbook.FullName); if (f != null) app.ActiveWorkbook.SaveAs(f, null, null, null, null, null, Xl.XlSaveAsAccessMode.xlNoChange, null, null, null, null, null); }),
                "E&xit", (Action)Close);
            AddMenu("F&ormulas",
                "&Define Name...", (Action)DefineName,
                "&Calculate Now", (Action)app.Calculate);
        }

        /// <summary>A workbook named on the command line opens once the add-in is connected, as Excel does.</summary>
        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            if (file != null) Run(() => app.Open(file));
        }

        protected override object App { get { return app; } }
        protected override CommandBars CommandBars { get { return app.CommandBars; } }
        protected override string RibbonId { get { return "Microsoft.Excel.Workbook"; } }

        /// <summary>
        /// Builds A1 addresses from zero-based indexes; for example, row 0 and column 27 give
        /// "AB1". It makes at most two letters, so columns past ZZ (index 701) get no valid name,
        /// whereas Excel's columns run to three letters.
        /// </summary>
        private static string Address(int row, int col) { return (col < 26 ? "" : ((char)('A' + col / 26 - 1)).ToString()) + (char)('A' + col % 26) + (row + 1); }

        /// <summary>Names the selected block of cells.</summary>
        private void DefineName()
        {
            if (grid.SelectedCells.Count == 0) return;
            int r1 = int.MaxValue, c1 = int.MaxValue, r2 = 0, c2 = 0;
            foreach (DataGridViewCell c in grid.SelectedCells)
            {
                r1 = Math.Min(r1, c.RowIndex); c1 = Math.Min(c1, c.ColumnIndex);
                r2 = Math.Max(r2, c.RowIndex); c2 = Math.Max(c2, c.ColumnIndex);
            }
            string name = Prompt("Name for " + Address(r1, c1) + ":" + Address(r2, c2), "");
            if (!string.IsNullOrEmpty(name)) app.ActiveWorkbook.Names.Add(name, Address(r1, c1) + ":" + Address(r2, c2));
        }

        protected override void ShowDocument()
        {
            if (grid.IsCurrentCellInEditMode || app.ActiveWorkbook == null) return;
            Text = app.ActiveWorkbook.Name + " - Excel (stand-in " + version + ")";
            int rows = 20, cols = 8;
            // The grid spans the used cells plus one spare row and column, at least 20 rows by 8
            // columns, unlike Excel's fixed full-size sheet.
            foreach (Xl.Range c in app.Cells) { rows = Math.Max(rows, c.Row + 1); cols = Math.Max(cols, c.Column + 1); }
            filling = true;
            if (grid.ColumnCount != cols)
            {
                grid.ColumnCount = cols;
                for (int i = 0; i < cols; i++) grid.Columns[i].HeaderText = Address(0, i).TrimEnd('1');
            }
            if (grid.RowCount != rows) grid.RowCount = rows;
            string[,] text = new string[rows, cols];
            foreach (Xl.Range c in app.Cells) text[c.Row - 1, c.Column - 1] = Convert.ToString(c.Text);
            for (int r = 0; r < rows; r++)
            {
                grid.Rows[r].HeaderCell.Value = (r + 1).ToString();
                for (int c = 0; c < cols; c++) if ((string)grid[c, r].Value != text[r, c]) grid[c, r].Value = text[r, c];
            }
            filling = false;
        }
    }
}
