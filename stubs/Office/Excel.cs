// Stand-in for Excel's object model: workbooks of cells with values and formulas, named ranges, properties.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Office.Core;

namespace Microsoft.Office.Interop.Excel
{
    public enum XlRangeValueDataType { xlRangeValueDefault = 10 }
    public enum XlFileFormat { xlWorkbookNormal = -4143, xlOpenXMLWorkbook = 51 }
    public enum XlSaveAsAccessMode { xlNoChange = 1 }
    public enum XlCellType { xlCellTypeFormulas = -4123 }
    public enum XlSpecialCellsValue { xlTextValues = 2 }

    public delegate void AppEvents_WorkbookOpenEventHandler(Workbook Wb);

    public class Application
    {
        public readonly List<Workbook> Workbooks = new List<Workbook>();
        private Workbook active;
        /// <summary>
        /// Version starts at a fixed 12.0 and can be set, while Excel's Application.Version is
        /// read-only and reports the running version.
        /// </summary>
        public string Version { get; set; } = "12.0";
        public object StatusBar { get; set; }
        public event AppEvents_WorkbookOpenEventHandler WorkbookOpen;
        public CommandBars CommandBars { get; private set; }

        public Application()
        {
            CommandBars = new CommandBars();
            CommandBars.Add("Worksheet Menu Bar", MsoBarPosition.msoBarTop, true, false);
            CommandBars.Add("Standard", MsoBarPosition.msoBarTop, false, false);
        }

        public Workbook ActiveWorkbook { get { return active; } }
        public Range ActiveCell { get { return active == null ? null : new Range(active, new[] { active.ActiveCellPos }); } }
        public Names Names { get { return active == null ? null : active.Names; } }
        public Range Cells { get { return active == null ? null : new Range(active, active.CellPositions()); } }
        public string PathSeparator { get { return Path.DirectorySeparatorChar.ToString(); } }
        /// <summary>
        /// Cell2 is ignored and any sheet name before '!' is dropped, so only Cell1's address
        /// counts, whereas Excel spans from Cell1 to Cell2.
        /// </summary>
        public Range get_Range(object Cell1, object Cell2 = null) { return new Range(active, Range.Parse(Convert.ToString(Cell1))); }

        public void Calculate() { foreach (Workbook wb in Workbooks) wb.RefreshAll(); }
        public void CalculateFull() { Calculate(); }
        public void CalculateFullRebuild() { Calculate(); }

        /// <summary>A new empty workbook, made active.</summary>
        public Workbook NewWorkbook()
        {
            Workbook wb = new Workbook(this, "Book" + (Workbooks.Count + 1));
            Workbooks.Add(wb);
            active = wb;
            return wb;
        }

        /// <summary>Opens a workbook file, makes it active and raises WorkbookOpen.</summary>
        public Workbook Open(string file)
        {
            Workbook wb = new Workbook(this, Path.GetFileName(file));
            wb.Load(Path.GetFullPath(file));
            Workbooks.Add(wb);
            active = wb;
            if (WorkbookOpen != null) WorkbookOpen(wb);
            return wb;
        }
    }

    internal class Cell
    {
        public string Formula = "";
        public object Value;
        public string NumberFormat = "General";
    }

    public class Workbook
    {
        internal readonly Application app;
        internal readonly SortedDictionary<long, Cell> cells = new SortedDictionary<long, Cell>();
        internal long ActiveCellPos = Pos(1, 1);
        private readonly DocumentProperties custom = new DocumentProperties(), builtin = new DocumentProperties();

        internal Workbook(Application app, string name)
        {
            this.app = app;
            Name = name;
            Path = "";
            Saved = true;
            Names = new Names(this);
            foreach (string p in new[] { "Title", "Subject", "Author", "Keywords", "Comments" }) builtin.Set(p, "");
            builtin.Set("Creation Date", DateTime.Now);
        }

        internal static long Pos(int row, int col) { return (long)row << 16 | (uint)col; }
        internal static int Row(long pos) { return (int)(pos >> 16); }
        internal static int Col(long pos) { return (int)(pos & 0xFFFF); }
        internal long[] CellPositions() { long[] a = new long[cells.Count]; cells.Keys.CopyTo(a, 0); return a; }
        internal Cell GetCell(long pos, bool create)
        {
            Cell c;
            if (!cells.TryGetValue(pos, out c) && create) cells[pos] = c = new Cell();
            return c;
        }

        public string Name { get; private set; }
        public string Path { get; private set; }
        public string FullName { get { return Path.Length == 0 ? Name : System.IO.Path.Combine(Path, Name); } }
        public string Title { get { return Convert.ToString(builtin.Item("Title").Value); } }
        public bool Saved { get; set; }
        public object CustomDocumentProperties { get { return custom; } }
        public object BuiltinDocumentProperties { get { return builtin; } }
        public Names Names { get; private set; }

        /// <summary>Recomputes every formula cell.</summary>
        public void RefreshAll()
        {
            // Excel's RefreshAll refreshes external data ranges and pivot tables; here it
            // re-evaluates every formula starting with "=", as Calculate does.
            foreach (Cell c in cells.Values) if (c.Formula.StartsWith("=")) c.Value = Formula.Eval(c.Formula.Substring(1));
        }

        public void Save()
        {
            if (Path.Length == 0) SaveAs(System.IO.Path.Combine(Directory.GetCurrentDirectory(), Name + ".xls"), null, null, null, null, null, XlSaveAsAccessMode.xlNoChange, null, null, null, null, null);
            else { Write(FullName); Saved = true; }
        }

        public void SaveAs(object Filename, object FileFormat, object Password, object WriteResPassword, object ReadOnlyRecommended, object CreateBackup,
            XlSaveAsAccessMode AccessMode, object ConflictResolution, object AddToMru, object TextCodepage, object TextVisualLayout, object Local)
        {
            string full = System.IO.Path.GetFullPath(Convert.ToString(Filename));
            Write(full);
            Path = System.IO.Path.GetDirectoryName(full);
            Name = System.IO.Path.GetFileName(full);
            Saved = true;
        }

        public void SaveCopyAs(object Filename) { Write(System.IO.Path.GetFullPath(Convert.ToString(Filename))); }

        // File format: one line per item, tab separated: P custom property, B built-in property, N name,
        // C cell (formula, number format, last computed value: "n" number or "s" text; kept until the next calculation).
        private void Write(string file)
        {
            StringBuilder sb = new StringBuilder("EXCEL STAND-IN WORKBOOK\n");
            foreach (DocumentProperty p in custom.List) sb.Append("P\t").Append(p.Name).Append('\t').Append(Plain.Esc(Convert.ToString(p.Value, CultureInfo.InvariantCulture))).Append('\n');
            foreach (DocumentProperty p in builtin.List) sb.Append("B\t").Append(p.Name).Append('\t').Append(Plain.Esc(Convert.ToString(p.Value, CultureInfo.InvariantCulture))).Append('\n');
            foreach (Name n in Names.List) sb.Append("N\t").Append(n.Name).Append('\t').Append(n.RefersTo).Append('\n');
            foreach (KeyValuePair<long, Cell> kv in cells)
                sb.Append("C\t").Append(Range.Address(kv.Key)).Append('\t').Append(Plain.Esc(kv.Value.Formula)).Append('\t').Append(kv.Value.NumberFormat).Append('\t')
                    .Append(kv.Value.Value is double ? "n" + ((double)kv.Value.Value).ToString("R", CultureInfo.InvariantCulture) : "s" + Plain.Esc(Convert.ToString(kv.Value.Value))).Append('\n');
            File.WriteAllText(file, sb.ToString());
        }

        internal void Load(string file)
        {
            Path = System.IO.Path.GetDirectoryName(file);
            Name = System.IO.Path.GetFileName(file);
            foreach (string line in File.ReadAllLines(file))
            {
                string[] f = line.Split('\t');
                if (f.Length < 3) continue;
                if (f[0] == "P") custom.Set(f[1], Plain.Unesc(f[2]));
                else if (f[0] == "B") builtin.Set(f[1], Plain.Unesc(f[2]));
                else if (f[0] == "N") Names.Add(f[1], f[2]);
                else if (f[0] == "C")
                {
                    long pos = Range.Parse(f[1])[0];
                    Cell c = GetCell(pos, true);
                    if (f.Length > 4 && f[2].StartsWith("=")) { c.Formula = Plain.Unesc(f[2]); c.Value = f[4].StartsWith("n") ? (object)double.Parse(f[4].Substring(1), CultureInfo.InvariantCulture) : Plain.Unesc(f[4].Substring(1)); }
                    else Range.SetFormula(c, Plain.Unesc(f[2]));
                    if (f.Length > 3) cells[pos].NumberFormat = f[3];
                }
            }
            Saved = true;
        }
    }

    public class Names
    {
        private readonly Workbook wb;
        internal readonly List<Name> List = new List<Name>();
        internal Names(Workbook wb) { this.wb = wb; }
        public int Count { get { return List.Count; } }
        public Name Item(object Index, object IndexLocal, object RefersTo)
        {
            // IndexLocal and RefersTo are ignored, whereas Excel can also find a name by its
            // RefersTo formula.
            if (Index is int) return List[(int)Index - 1];
            foreach (Name n in List) if (string.Equals(n.Name, Convert.ToString(Index), StringComparison.OrdinalIgnoreCase)) return n;
            throw new COMException("Name not found: " + Index);
        }
        /// <summary>Defines a workbook name referring to cells given as "A1:C5".</summary>
        public Name Add(string Name, string RefersTo)
        {
            // The leading "=" is stripped and the name is not validated, so RefersTo reads back
            // without "=", while Excel returns a formula and rejects illegal names.
            Name n = new NameClass(wb, Name, RefersTo.TrimStart('='));
            List.Add(n);
            wb.Saved = false;
            return n;
        }
    }

    public interface Name { string Name { get; } string RefersTo { get; } Range RefersToRange { get; } }

    public class NameClass : Name
    {
        private readonly Workbook wb;
        internal NameClass(Workbook wb, string name, string refersTo) { this.wb = wb; Name = name; RefersTo = refersTo; }
        public string Name { get; private set; }
        public string RefersTo { get; private set; }
        public Range RefersToRange { get { return new Range(wb, Range.Parse(RefersTo)); } }
    }

    public class Range : IEnumerable
    {
        private readonly Workbook wb;
        private readonly long[] pos;
        internal Range(Workbook wb, long[] pos) { this.wb = wb; this.pos = pos; }

        public int Count { get { return pos.Length; } }
        public int Row { get { return Workbook.Row(pos[0]); } }
        public int Column { get { return Workbook.Col(pos[0]); } }
        public Range Cells { get { return this; } }
        public Range Columns
        {
            get
            {
                List<long> cols = new List<long>();
                foreach (long p in pos) if (!cols.Exists(c => Workbook.Col(c) == Workbook.Col(p))) cols.Add(p);
                return new Range(wb, cols.ToArray());
            }
        }

        public object Select() { wb.ActiveCellPos = pos[0]; return true; }
        public Range get_Offset(object RowOffset, object ColumnOffset)
        {
            long[] a = new long[pos.Length];
            for (int i = 0; i < a.Length; i++)
                a[i] = Workbook.Pos(Workbook.Row(pos[i]) + Convert.ToInt32(RowOffset), Workbook.Col(pos[i]) + Convert.ToInt32(ColumnOffset));
            return new Range(wb, a);
        }

        private Cell First { get { return wb.GetCell(pos[0], false) ?? new Cell(); } }
        /// <summary>
        /// Only the first cell's value is returned, while Excel's Value2 of a multi-cell range is a
        /// two-dimensional array.
        /// </summary>
        public object Value2 { get { return First.Value; } }
        public object Text
        {
            get
            {
                Cell c = First;
                // Any number format other than General is applied as a date format to the number
                // read as an OLE date, so numeric formats are not applied as Excel's Text applies
                // them.
                if (c.Value is double && c.NumberFormat != "General") return DateTime.FromOADate((double)c.Value).ToString(c.NumberFormat);
                return Convert.ToString(c.Value);
            }
        }
        /// <summary>
        /// Reading gives only the first cell's format, whereas Excel returns null when the cells'
        /// formats differ.
        /// </summary>
        public object NumberFormat { get { return First.NumberFormat; } set { foreach (long p in pos) wb.GetCell(p, true).NumberFormat = Convert.ToString(value); } }
        public object Formula
        {
            get { return First.Formula; }
            set { foreach (long p in pos) SetFormula(wb.GetCell(p, true), value); wb.Saved = false; }
        }
        public void set_Value(object RangeValueDataType, object value)
        {
            // The value is stored as given and its text copied into Formula without evaluation, so
            // a string starting with "=" is not calculated; Excel enters such a string as a
            // formula.
            foreach (long p in pos) { Cell c = wb.GetCell(p, true); c.Value = value; c.Formula = Convert.ToString(value, CultureInfo.InvariantCulture); }
            wb.Saved = false;
        }

        /// <summary>
        /// Type and Value are ignored, so the result is always the formula cells whose value is
        /// text.
        /// </summary>
        public Range SpecialCells(XlCellType Type, object Value)
        {
            List<long> found = new List<long>();
            foreach (long p in pos)
            {
                Cell c = wb.GetCell(p, false);
                if (c != null && c.Formula.StartsWith("=") && c.Value is string) found.Add(p);
            }
            if (found.Count == 0) throw new COMException("No cells were found.");
            return new Range(wb, found.ToArray());
        }

        public IEnumerator GetEnumerator() { foreach (long p in pos) yield return new Range(wb, new[] { p }); }

        internal static void SetFormula(Cell c, object value)
        {
            string s = Convert.ToString(value, CultureInfo.InvariantCulture);
            double d;
            c.Formula = s;
            if (s.StartsWith("=")) c.Value = Excel.Formula.Eval(s.Substring(1));
            else if (double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out d)) c.Value = d;
            else c.Value = s.Length == 0 ? null : s;
        }

        internal static string Address(long p)
        {
            string col = "";
            for (int c = Workbook.Col(p); c > 0; c = (c - 1) / 26) col = (char)('A' + (c - 1) % 26) + col;
            return col + Workbook.Row(p);
        }

        /// <summary>Cells of an address such as "A1", "$A$1:$C$5" or "Sheet1!A1:C5", row by row.</summary>
        internal static long[] Parse(string address)
        {
            string a = address.Substring(address.IndexOf('!') + 1).Replace("$", "").ToUpperInvariant();
            string[] ends = a.Split(':');
            long p1 = One(ends[0]), p2 = One(ends[ends.Length - 1]);
            List<long> list = new List<long>();
            for (int r = Workbook.Row(p1); r <= Workbook.Row(p2); r++)
                for (int c = Workbook.Col(p1); c <= Workbook.Col(p2); c++) list.Add(Workbook.Pos(r, c));
            return list.ToArray();
        }

        private static long One(string a)
        {
            int i = 0, col = 0;
            while (i < a.Length && char.IsLetter(a[i])) col = col * 26 + (a[i++] - 'A' + 1);
            return Workbook.Pos(int.Parse(a.Substring(i), CultureInfo.InvariantCulture), col);
        }
    }

    /// <summary>The worksheet functions the add-in writes: GMMacro("x") asks the CRM, TRIM, text and numbers.</summary>
    internal static class Formula
    {
        internal static object Eval(string f)
        {
            int i = 0;
            try
            {
                object v = Expr(f, ref i);
                // Only a quoted string, a number, or a one-argument GMMACRO or TRIM call is
                // understood; operators such as + or & and any other function give #NAME?, where
                // Excel would compute them.
                return i == f.Trim().Length || f.Substring(i).Trim().Length == 0 ? v : "#NAME?";
            }
            catch (Exception) { return "#NAME?"; }
        }

        private static object Expr(string f, ref int i)
        {
            while (f[i] == ' ') i++;
            if (f[i] == '"')
            {
                StringBuilder sb = new StringBuilder();
                for (i++; ; i++)
                {
                    if (f[i] == '"') { if (i + 1 < f.Length && f[i + 1] == '"') { sb.Append('"'); i++; } else { i++; return sb.ToString(); } }
                    else sb.Append(f[i]);
                }
            }
            int start = i;
            while (i < f.Length && (char.IsLetterOrDigit(f[i]) || f[i] == '.' || f[i] == '_')) i++;
            string word = f.Substring(start, i - start);
            double d;
            if (i == f.Length || f[i] != '(')
            {
                if (double.TryParse(word, NumberStyles.Float, CultureInfo.InvariantCulture, out d)) return d;
                throw new FormatException(word);
            }
            i++;
            object arg = Expr(f, ref i);
            while (f[i] == ' ') i++;
            if (f[i++] != ')') throw new FormatException(f);
            switch (word.ToUpperInvariant())
            {
                case "GMMACRO": return Crm.Macro(Convert.ToString(arg, CultureInfo.InvariantCulture)) ?? "#N/A";
                case "TRIM": return string.Join(" ", Convert.ToString(arg, CultureInfo.InvariantCulture).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));
                default: throw new FormatException(word);
            }
        }
    }
}
