// Stand-in for Word's object model: documents of text, fields, bookmarks, properties, sections and shapes, kept in memory.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using Microsoft.Office.Core;

namespace Microsoft.Office.Interop.Word
{
    public partial class Application
    {
        internal readonly List<Document> docs = new List<Document>();
        internal Document active;
        internal int created;

        public Application()
        {
            Documents = new Documents(this);
            Dialogs = new Dialogs(this);
            Options = new Options();
            WordBasic = new WordBasic(this);
            CommandBars = new CommandBars();
            CommandBars.Add("Menu Bar", MsoBarPosition.msoBarTop, true, false);
            CommandBars.Add("Standard", MsoBarPosition.msoBarTop, false, false);
            // ActivePrinter starts as a fixed name rather than Word's default printer, and only
            // setting it or WordBasic.FilePrintSetup changes it.
            ActivePrinter = "Stand-in printer";
            FileOpenDirectory = Directory.GetCurrentDirectory();
        }

        /// <summary>
        /// This is a fixed 12.0 that can be set, while Word's Application.Version is read-only and
        /// reports the running version.
        /// </summary>
        public string Version { get; set; } = "12.0";
        public Document ActiveDocument { get { if (active == null) throw new COMException("This command is not available because no document is open."); return active; } }
        public Selection Selection { get { return ActiveDocument.Sel; } }
        public Window ActiveWindow { get { return ActiveDocument.ActiveWindow; } }
        public Documents Documents { get; private set; }
        public Dialogs Dialogs { get; private set; }
        public Options Options { get; private set; }
        public WordBasic WordBasic { get; private set; }
        public CommandBars CommandBars { get; private set; }
        public string ActivePrinter { get; set; }
        public WdAlertLevel DisplayAlerts { get; set; } = WdAlertLevel.wdAlertsAll;
        public object StatusBar { get; set; }
        public bool ScreenUpdating { get; set; } = true;
        public object WindowState { get; set; }
        public string FileOpenDirectory { get; private set; }

        /// <summary>
        /// Activate and ScreenRefresh do nothing here, since there is no window.
        /// </summary>
        public void Activate() { }
        public void ScreenRefresh() { }
        public void ChangeFileOpenDirectory(string Path) { FileOpenDirectory = Path; }

        /// <summary>Raises DocumentBeforeSave; false when a handler cancels the save.</summary>
        internal bool BeforeSave(Document doc, bool saveAsUI)
        {
            bool cancel = false;
            // A handler's change to SaveAsUI is dropped and only Cancel is read, whereas in Word
            // setting SaveAsUI to true brings up the Save As dialog.
            if (DocumentBeforeSave != null) DocumentBeforeSave(doc, ref saveAsUI, ref cancel);
            return !cancel;
        }
    }

    public class Documents : IEnumerable
    {
        private readonly Application app;
        internal Documents(Application app) { this.app = app; }
        public int Count { get { return app.docs.Count; } }
        public Document Item(object Index)
        {
            if (Index is int) return app.docs[(int)Index - 1];
            foreach (Document d in app.docs) if (string.Equals(d.Name, Convert.ToString(Index), StringComparison.OrdinalIgnoreCase)) return d;
            throw new COMException("The requested member of the collection does not exist.");
        }

        /// <summary>A new document, empty or with the content and properties of the named file.</summary>
        public Document Add(object Template, object NewTemplate = null, object DocumentType = null, object Visible = null)
        {
            Document d = new Document(app, "Document" + ++app.created);
            string t = Template as string;
            if (!string.IsNullOrEmpty(t))
            {
                d.Load(Path.GetFullPath(t));
                d.AttachedTemplate = Path.GetFullPath(t);
            }
            return Show(d);
        }

        /// <summary>Opens a saved document.</summary>
        public Document Open(string FileName)
        {
            string full = Path.GetFullPath(FileName);
            Document d = new Document(app, Path.GetFileName(full));
            d.Load(full);
            d.fullName = full;
            return Show(d);
        }

        private Document Show(Document d)
        {
            d.Saved = true;
            app.docs.Add(d);
            app.active = d;
            return d;
        }

        public IEnumerator GetEnumerator() { return app.docs.ToArray().GetEnumerator(); }
    }

    /// <summary>One character, field or picture of a story.</summary>
    internal class Item
    {
        public char Ch;
        public Field Field;
        public string Picture;
        public bool Hidden;
    }

    /// <summary>A start and end in a story that follows edits (bookmarks, the selection).</summary>
    internal class Span
    {
        public Story Story;
        public int Start, End;
        public bool Caret;
    }

    /// <summary>A run of text ending in a paragraph mark: the body, a header, a footer or a text box.</summary>
    internal class Story
    {
        public readonly Document Doc;
        public readonly string Name;
        public readonly List<Item> Items = new List<Item> { new Item { Ch = '\r' } };
        public readonly List<Span> Anchors = new List<Span>();
        public readonly List<WeakReference> Ranges = new List<WeakReference>();
        public Story(Document doc, string name) { Doc = doc; Name = name; }

        public int Last { get { return Items.Count - 1; } }

        public string Text(int a, int b, bool hidden, bool codes)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = Math.Max(a, 0); i < b && i < Items.Count; i++)
            {
                Item it = Items[i];
                if (it.Hidden && !hidden) continue;
                if (it.Field != null) sb.Append(codes ? "{" + it.Field.code + "}" : it.Field.result);
                else if (it.Picture == null) sb.Append(it.Ch);
            }
            return sb.ToString();
        }

        public string Text(int a, int b)
        {
            View v = Doc.ActiveWindow.View;
            return Text(a, b, v.ShowHiddenText, v.ShowFieldCodes);
        }

        public static List<Item> Chars(string s, bool hidden)
        {
            List<Item> list = new List<Item>();
            foreach (char c in (s ?? "").Replace("\r\n", "\r").Replace('\n', '\r')) list.Add(new Item { Ch = c, Hidden = hidden });
            return list;
        }

        /// <summary>Replaces items a..b (never the final paragraph mark) and moves the anchors after them.</summary>
        public void Replace(int a, int b, List<Item> with)
        {
            if (Doc.ProtectionType != WdProtectionType.wdNoProtection) throw new COMException("This method or property is not available because the document is protected.");
            b = Math.Min(Math.Max(b, a), Last);
            a = Math.Min(a, b);
            Items.RemoveRange(a, b - a);
            Items.InsertRange(a, with);
            int n = with.Count;
            foreach (Span s in Anchors)
            {
                bool caret = s.Caret && s.Start == s.End;
                s.Start = Move(s.Start, a, b, n, caret, false);
                s.End = Move(s.End, a, b, n, caret, true);
            }
            Ranges.RemoveAll(w => !w.IsAlive);
            foreach (WeakReference w in Ranges.ToArray()) { Range r = w.Target as Range; if (r != null) { r.start = Move(r.start, a, b, n, false, false); r.end = Move(r.end, a, b, n, false, true); } }
            Doc.Saved = false;
        }

        private static int Move(int p, int a, int b, int n, bool caret, bool end)
        {
            if (p < a) return p;
            if (p >= b && p > a) return p + n - (b - a);
            if (p > a) return end ? a + n : a;
            return caret ? a + n : a;
        }

        public void Write(StringBuilder sb)
        {
            sb.Append("S\t").Append(Name).Append('\n');
            StringBuilder run = new StringBuilder();
            for (int i = 0; i < Last; i++)
            {
                Item it = Items[i];
                string h = it.Hidden ? "1" : "0";
                if (it.Field == null && it.Picture == null)
                {
                    run.Append(it.Ch);
                    if (i + 1 < Last && Items[i + 1].Field == null && Items[i + 1].Picture == null && Items[i + 1].Hidden == it.Hidden) continue;
                    sb.Append("T\t").Append(h).Append('\t').Append(Plain.Esc(run.ToString())).Append('\n');
                    run.Length = 0;
                }
                else if (it.Field != null) sb.Append("F\t").Append(h).Append('\t').Append(Plain.Esc(it.Field.code)).Append('\t').Append(Plain.Esc(it.Field.result)).Append('\n');
                else sb.Append("I\t").Append(h).Append('\t').Append(Plain.Esc(it.Picture)).Append('\n');
            }
        }
    }

    public partial class Document
    {
        internal readonly Application app;
        internal string fullName;
        internal readonly Story Main;
        internal readonly Story[] HeaderFooter = new Story[6];
        internal readonly List<Story> ShapeStories = new List<Story>();
        internal readonly List<Bookmark> marks = new List<Bookmark>();
        internal readonly Selection Sel;
        internal readonly Dictionary<WdCompatibility, bool> compatibility = new Dictionary<WdCompatibility, bool>();
        private readonly DocumentProperties custom = new DocumentProperties(), builtin = new DocumentProperties();

        internal Document(Application app, string name)
        {
            this.app = app;
            Name = name;
            Main = new Story(this, "main");
            for (int i = 0; i < 6; i++) HeaderFooter[i] = new Story(this, (i < 3 ? "header" : "footer") + (i % 3 + 1));
            Sel = new Selection(this);
            ActiveWindow = new Window(this);
            MailMerge = new MailMerge(this);
            ProtectionType = WdProtectionType.wdNoProtection;
            foreach (string p in new[] { "Title", "Subject", "Author", "Keywords", "Comments", "Template" }) builtin.Set(p, "");
            builtin.Set("Creation Date", DateTime.Now);
        }

        internal Story StoryNamed(string name)
        {
            if (name == "main") return Main;
            foreach (Story s in HeaderFooter) if (s.Name == name) return s;
            foreach (Story s in ShapeStories) if (s.Name == name) return s;
            Story n = new Story(this, name);
            ShapeStories.Add(n);
            return n;
        }

        public string Name { get; private set; }
        public string FullName { get { return fullName ?? Name; } }
        public string Path { get { return fullName == null ? "" : System.IO.Path.GetDirectoryName(fullName); } }
        public object CustomDocumentProperties { get { return custom; } }
        public object BuiltInDocumentProperties { get { return builtin; } }
        public Range Content { get { return new Range(Main, 0, Main.Items.Count); } }
        public Sections Sections { get { return new Sections(this); } }
        public Shapes Shapes { get { return new Shapes(this); } }
        public InlineShapes InlineShapes { get { return new InlineShapes(); } }
        public Fields Fields { get { return Content.Fields; } }
        public Bookmarks Bookmarks { get { return new Bookmarks(this); } }
        public MailMerge MailMerge { get; private set; }
        public Window ActiveWindow { get; private set; }
        public Words Words { get { return new Words(Main); } }
        public WdDocumentType Type { get { return System.IO.Path.GetExtension(FullName).StartsWith(".dot", StringComparison.OrdinalIgnoreCase) ? WdDocumentType.wdTypeTemplate : WdDocumentType.wdTypeDocument; } }
        public WdProtectionType ProtectionType { get; private set; }
        public bool AutoFormatOverride { get; set; }
        public string WritePassword { get; set; }
        public object AttachedTemplate { get; set; } = "Normal.dotm";

        public void set_Compatibility(WdCompatibility Type, bool prop) { compatibility[Type] = prop; }
        /// <summary>
        /// The password is neither stored nor checked, so Unprotect always succeeds; Word requires
        /// the password the document was protected with.
        /// </summary>
        public void Protect(object Type, object NoReset = null, object Password = null, object UseIRM = null, object EnforceStyleLock = null) { ProtectionType = (WdProtectionType)Convert.ToInt32(Type); }
        public void Unprotect(object Password = null) { ProtectionType = WdProtectionType.wdNoProtection; }
        /// <summary>
        /// No revisions or pages are kept, so AcceptAllRevisions and Repaginate do nothing.
        /// </summary>
        public void AcceptAllRevisions() { }
        public void Repaginate() { }

        /// <summary>Saves to the document's file; a new document asks for a name as Word's Save As dialog does.</summary>
        public void Save()
        {
            if (!app.BeforeSave(this, fullName == null)) return;
            string file = fullName;
            if (file == null)
            {
                Dialog d = new Dialog(app, (int)WdWordDialog.wdDialogFileSaveAs);
                if (d.Display(null) != -1) return;
                file = d.chosen;
            }
            Write(file);
        }

        public void SaveAs(object FileName, object FileFormat = null, object LockComments = null, object Password = null, object AddToRecentFiles = null, object WritePassword = null,
            object ReadOnlyRecommended = null, object EmbedTrueTypeFonts = null, object SaveNativePictureFormat = null, object SaveFormsData = null, object SaveAsAOCELetter = null,
            object Encoding = null, object InsertLineBreaks = null, object AllowSubstitutions = null, object LineEnding = null, object AddBiDiMarks = null)
        {
            if (app.BeforeSave(this, false)) Write(Convert.ToString(FileName));
        }

        public void Close(object SaveChanges = null, object OriginalFormat = null, object RouteDocument = null)
        {
            // Only a bool true saves; Word also takes WdSaveOptions values such as wdSaveChanges
            // (-1), which here close without saving.
            if (SaveChanges is bool && (bool)SaveChanges) Save();
            app.docs.Remove(this);
            if (app.active == this) app.active = app.docs.Count > 0 ? app.docs[app.docs.Count - 1] : null;
        }

        /// <summary>Appends what would print (hidden text and field codes as the options say) to a file beside the document.</summary>
        public void PrintOut(object Background = null, object Append = null, object Range = null, object OutputFileName = null, object From = null, object To = null, object Item = null, object Copies = null,
            object Pages = null, object PageType = null, object PrintToFile = null, object Collate = null, object FileName = null, object ActivePrinterMacGX = null, object ManualDuplexPrint = null,
            object PrintZoomColumn = null, object PrintZoomRow = null, object PrintZoomPaperWidth = null)
        {
            Options o = app.Options;
            StringBuilder sb = new StringBuilder("Printer: " + app.ActivePrinter + "\r");
            // Instead of printing, the text of the first header, the body and the first footer is
            // appended to a file beside the document, and all the arguments are ignored.
            foreach (Story s in new[] { HeaderFooter[0], Main, HeaderFooter[3] }) sb.Append(s.Text(0, s.Items.Count, o.PrintHiddenText, o.PrintFieldCodes));
            string dir = fullName == null ? app.FileOpenDirectory : Path;
            File.AppendAllText(System.IO.Path.Combine(dir, Name + ".printout.txt"), sb.Replace("\r", Environment.NewLine).Append('\f').ToString());
        }

        private void Write(string file)
        {
            file = System.IO.Path.GetFullPath(file);
            StringBuilder sb = new StringBuilder("WORD STAND-IN DOCUMENT\n");
            foreach (DocumentProperty p in custom.List) sb.Append("P\t").Append(p.Name).Append('\t').Append(Plain.Esc(Convert.ToString(p.Value, CultureInfo.InvariantCulture))).Append('\n');
            foreach (DocumentProperty p in builtin.List) sb.Append("B\t").Append(p.Name).Append('\t').Append(Plain.Esc(Convert.ToString(p.Value, CultureInfo.InvariantCulture))).Append('\n');
            sb.Append("X\tTemplate\t").Append(Plain.Esc(Convert.ToString(AttachedTemplate))).Append('\n');
            sb.Append("X\tProtection\t").Append((int)ProtectionType).Append('\n');
            Main.Write(sb);
            foreach (Story s in HeaderFooter) s.Write(sb);
            foreach (Story s in ShapeStories) s.Write(sb);
            foreach (Bookmark b in marks) sb.Append("K\t").Append(b.Name).Append('\t').Append(b.span.Story.Name).Append('\t').Append(b.span.Start).Append('\t').Append(b.span.End).Append('\n');
            File.WriteAllText(file, sb.ToString());
            fullName = file;
            Name = System.IO.Path.GetFileName(file);
            Saved = true;
        }

        internal void Load(string file)
        {
            Story story = Main;
            WdProtectionType protection = WdProtectionType.wdNoProtection;
            string[] lines = File.ReadAllLines(file);
            if (lines.Length == 0 || lines[0] != "WORD STAND-IN DOCUMENT") { Main.Items.InsertRange(0, Story.Chars(string.Join("\r", lines), false)); return; }
            foreach (string line in lines)
            {
                string[] f = line.Split('\t');
                if (f.Length < 2) continue;
                bool hidden = f.Length > 2 && f[1] == "1";
                switch (f[0])
                {
                    case "P": custom.Set(f[1], Plain.Unesc(f[2])); break;
                    case "B": builtin.Set(f[1], Plain.Unesc(f[2])); break;
                    case "X": if (f[1] == "Template") AttachedTemplate = Plain.Unesc(f[2]); else protection = (WdProtectionType)int.Parse(f[2]); break;
                    case "S": story = StoryNamed(f[1]); break;
                    case "T": story.Items.InsertRange(story.Last, Story.Chars(Plain.Unesc(f[2]), hidden)); break;
                    case "F": story.Items.Insert(story.Last, new Item { Field = new Field(story, Plain.Unesc(f[2])) { result = Plain.Unesc(f[3]) }, Hidden = hidden }); break;
                    case "I": story.Items.Insert(story.Last, new Item { Picture = Plain.Unesc(f[2]), Hidden = hidden }); break;
                    case "K": new Bookmarks(this).Add(f[1], new Range(StoryNamed(f[2]), int.Parse(f[3]), int.Parse(f[4]))); break;
                }
            }
            ProtectionType = protection;
        }

        /// <summary>The document's visible text (field results, hidden text as the view shows it).</summary>
        public override string ToString() { return Main.Text(0, Main.Last); }
    }

    public class Range
    {
        internal readonly Story story;
        internal int start, end;
        private readonly Field code;
        internal Range(Story story, int start, int end) { this.story = story; this.start = start; this.end = end; story.Ranges.Add(new WeakReference(this)); }
        internal Range(Field code) { this.code = code; }

        public string Text
        {
            get { return code != null ? code.code : story.Text(start, end); }
            set
            {
                if (code != null) { code.code = value; code.story.Doc.Saved = false; return; }
                int a = Math.Min(start, story.Last);
                bool hidden = a < story.Last && end > a ? story.Items[a].Hidden : a > 0 && story.Items[a - 1].Hidden;
                List<Item> items = Story.Chars(value, hidden);
                story.Replace(start, end, items);
                end = start + items.Count;
            }
        }
        public Fields Fields { get { return new Fields(this); } }
        public Font Font
        {
            get { return new Font(this, null); }
            // This Font has only Hidden, so assigning a Font copies just that, and only when it is
            // not the mixed value.
            set { if (value.Hidden != 9999999) new Font(this, null).Hidden = value.Hidden; }
        }
    }

    public class Font
    {
        private readonly Range range;
        private readonly Selection sel;
        internal Font(Range range, Selection sel) { this.range = range; this.sel = sel; }

        /// <summary>-1 when all the range is hidden, 0 when none is, 9999999 when mixed.</summary>
        public int Hidden
        {
            get
            {
                int on = 0, n = 0;
                for (int i = range.start; i < range.end && i < range.story.Items.Count; i++, n++) if (range.story.Items[i].Hidden) on++;
                if (n == 0) return sel != null && sel.typeHidden ? -1 : 0;
                return on == 0 ? 0 : on == n ? -1 : 9999999;
            }
            set
            {
                if (range.start == range.end && sel != null) sel.typeHidden = value != 0;
                for (int i = range.start; i < range.end && i < range.story.Items.Count; i++) range.story.Items[i].Hidden = value != 0;
                range.story.Doc.Saved = false;
            }
        }
    }

    public class Selection
    {
        internal readonly Span s;
        internal bool typeHidden;
        internal Selection(Document d) { s = new Span { Story = d.Main, Caret = true }; d.Main.Anchors.Add(s); }

        internal void Set(Story story, int start, int end)
        {
            s.Story.Anchors.Remove(s);
            s.Story = story;
            s.Start = start;
            s.End = end;
            story.Anchors.Add(s);
        }

        public Range Range { get { return new Range(s.Story, s.Start, s.End); } }
        public string Text { get { return s.Story.Text(s.Start, s.End); } }
        public Font Font { get { return new Font(Range, this); } }

        private static bool Extend(object e) { return e is WdMovementType && (WdMovementType)e == WdMovementType.wdExtend || e is int && (int)e == 1; }
        /// <summary>
        /// Unit is ignored: HomeKey and EndKey always go to the start or end of the story, even for
        /// a line, and return 0 instead of the number of characters moved as Word does.
        /// </summary>
        public int HomeKey(object Unit, object Extend = null) { s.Start = 0; if (!Selection.Extend(Extend)) s.End = 0; return 0; }
        public int EndKey(object Unit, object Extend = null) { s.End = s.Story.Last; if (!Selection.Extend(Extend)) s.Start = s.End; return 0; }
        public void InsertParagraphAfter() { s.Story.Replace(s.End, s.End, Story.Chars("\r", typeHidden)); s.End++; }

        public void TypeText(string Text)
        {
            if (!s.Story.Doc.app.Options.ReplaceSelection) s.End = s.Start;
            List<Item> items = Story.Chars(Text, typeHidden);
            int at = s.Start;
            s.Story.Replace(s.Start, s.End, items);
            s.Start = s.End = at + items.Count;
        }

        /// <summary>Moves the insertion point to the start of the named bookmark.</summary>
        public Range GoTo(object What, object Which = null, object Count = null, object Name = null)
        {
            // What, Which and Count are ignored, so only a bookmark given by Name can be reached,
            // while Word's GoTo also moves to pages, lines, fields and more.
            Bookmark b = new Bookmarks(s.Story.Doc).Item(Name);
            Set(b.span.Story, b.span.Start, b.span.Start);
            return Range;
        }
        public Range Goto(object What, object Which = null, object Count = null, object Name = null) { return GoTo(What, Which, Count, Name); }

        public int Delete(object Unit = null, object Count = null)
        {
            // Unit and Count are ignored: one character or the selection is removed and 1 is
            // returned, whereas Word deletes Count units and returns how many it deleted.
            int end = s.Start == s.End ? Math.Min(s.Start + 1, s.Story.Last) : s.End;
            s.Story.Replace(s.Start, end, new List<Item>());
            s.End = s.Start;
            return 1;
        }
    }

    public class Fields : IEnumerable
    {
        private readonly Range range;
        internal Fields(Range range) { this.range = range; }
        private List<Field> List
        {
            get
            {
                List<Field> l = new List<Field>();
                for (int i = range.start; i < range.end && i < range.story.Items.Count; i++) if (range.story.Items[i].Field != null) l.Add(range.story.Items[i].Field);
                return l;
            }
        }
        public int Count { get { return List.Count; } }
        public Field Item(int Index) { return List[Index - 1]; }
        public IEnumerator GetEnumerator() { return List.GetEnumerator(); }

        /// <summary>Puts a new field in place of the range and updates it.</summary>
        public Field Add(object Range, object Type, object Text, object PreserveFormatting)
        {
            WdFieldType t = Type is WdFieldType || Type is int ? (WdFieldType)Convert.ToInt32(Type) : WdFieldType.wdFieldEmpty;
            string text = Text as string ?? "";
            // PreserveFormatting is ignored, so no \* MERGEFORMAT switch is added as Word adds
            // when it is true.
            return Insert((Range)Range, " " + (t == WdFieldType.wdFieldEmpty ? text : Field.Keyword(t) + " " + text) + " ");
        }

        internal static Field Insert(Range r, string code)
        {
            Field f = new Field(r.story, code);
            r.story.Replace(r.start, r.end, new List<Item> { new Item { Field = f } });
            f.Update();
            return f;
        }
    }

    public partial class Field
    {
        private static readonly Dictionary<WdFieldType, string> keywords = new Dictionary<WdFieldType, string>
        {
            { WdFieldType.wdFieldDDE, "DDE" }, { WdFieldType.wdFieldDDEAuto, "DDEAUTO" }, { WdFieldType.wdFieldLink, "LINK" },
            { WdFieldType.wdFieldMergeField, "MERGEFIELD" }, { WdFieldType.wdFieldIncludePicture, "INCLUDEPICTURE" }
        };
        internal readonly Story story;
        internal string code, result = "";
        internal Field(Story story, string code) { this.story = story; this.code = code; }

        internal static string Keyword(WdFieldType t) { return keywords[t]; }
        private int Pos
        {
            get
            {
                int p = story.Items.FindIndex(i => i.Field == this);
                if (p < 0) throw new COMException("Object has been deleted.");
                return p;
            }
        }
        private string Argument(int skip)
        {
            string rest = code.Trim();
            for (int i = 0; i < skip; i++) { int sp = rest.IndexOf(' '); rest = sp < 0 ? "" : rest.Substring(sp + 1).TrimStart(); }
            int sw = rest.IndexOf('\\');
            return (sw < 0 ? rest : rest.Substring(0, sw)).Trim().Trim('"');
        }

        public WdFieldType Type
        {
            get
            {
                string k = code.Trim().Split(' ')[0].ToUpperInvariant();
                foreach (KeyValuePair<WdFieldType, string> kv in keywords) if (kv.Value == k) return kv.Key;
                return WdFieldType.wdFieldEmpty;
            }
        }
        public Range Code { get { return new Range(this); } }

        public void Select() { int p = Pos; story.Doc.Sel.Set(story, p, p + 1); }
        public void Delete() { int p = Pos; story.Replace(p, p + 1, new List<Item>()); }

        /// <summary>Replaces the field by its result as plain text.</summary>
        public void Unlink() { int p = Pos; story.Replace(p, p + 1, Story.Chars(result, story.Items[p].Hidden)); }

        /// <summary>Recomputes the result: a DDE link to GOLDMINE DATA asks the CRM (the DDE server) for the item.</summary>
        public bool Update()
        {
            WdFieldType t = Type;
            if (t == WdFieldType.wdFieldDDE || t == WdFieldType.wdFieldDDEAuto)
            {
                int i = code.IndexOf("GOLDMINE DATA ", StringComparison.OrdinalIgnoreCase);
                string value = i < 0 ? null : Crm.Macro(Argument(3));
                if (value == null) return false;
                int pic = code.IndexOf("\\# \"", StringComparison.Ordinal);
                double d;
                if (pic >= 0 && double.TryParse(value.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out d))
                    value = d.ToString(code.Substring(pic + 4).Split('"')[0], CultureInfo.InvariantCulture);
                result = value;
            }
            else if (t == WdFieldType.wdFieldMergeField) result = "\u00ab" + Argument(1) + "\u00bb";
            else if (t == WdFieldType.wdFieldIncludePicture || t == WdFieldType.wdFieldLink)
            {
                string file = Argument(t == WdFieldType.wdFieldLink ? 2 : 1);
                return File.Exists(file) || File.Exists(file.Replace("\\\\", "\\"));
            }
            else return false;
            story.Doc.Saved = false;
            return true;
        }
    }

    public class Bookmarks : IEnumerable
    {
        private readonly Document doc;
        internal Bookmarks(Document doc) { this.doc = doc; }
        public int Count { get { return doc.marks.Count; } }
        /// <summary>
        /// DefaultSorting and ShowHidden are stored but change neither Item nor the enumeration.
        /// </summary>
        public object DefaultSorting { get; set; }
        public bool ShowHidden { get; set; }
        public Bookmark Item(object Index)
        {
            if (Index is int) return doc.marks[(int)Index - 1];
            foreach (Bookmark b in doc.marks) if (string.Equals(b.Name, Convert.ToString(Index), StringComparison.OrdinalIgnoreCase)) return b;
            throw new COMException("The requested member of the collection does not exist.");
        }

        /// <summary>Marks the range under a name of a letter then up to 39 letters, digits or underscores; an old mark of that name goes.</summary>
        public Bookmark Add(string Name, object Range)
        {
            bool ok = !string.IsNullOrEmpty(Name) && Name.Length <= 40 && char.IsLetter(Name[0]);
            foreach (char c in Name ?? "") ok &= char.IsLetterOrDigit(c) || c == '_';
            if (!ok) throw new COMException("Bad bookmark name.");
            Range r = (Range)Range;
            foreach (Bookmark old in doc.marks.ToArray()) if (string.Equals(old.Name, Name, StringComparison.OrdinalIgnoreCase)) old.Delete();
            Bookmark b = new Bookmark(doc, Name, new Span { Story = r.story, Start = r.start, End = r.end });
            r.story.Anchors.Add(b.span);
            doc.marks.Add(b);
            doc.Saved = false;
            return b;
        }
        public IEnumerator GetEnumerator() { return doc.marks.ToArray().GetEnumerator(); }
    }

    public class Bookmark
    {
        private readonly Document doc;
        internal readonly Span span;
        internal Bookmark(Document doc, string name, Span span) { this.doc = doc; Name = name; this.span = span; }
        public string Name { get; private set; }
        public Range Range { get { return new Range(span.Story, span.Start, span.End); } }
        public void Delete() { doc.marks.Remove(this); span.Story.Anchors.Remove(span); }
    }

    public class Sections
    {
        private readonly Document doc;
        internal Sections(Document doc) { this.doc = doc; }
        /// <summary>
        /// There is always exactly one section, covering the whole body.
        /// </summary>
        public int Count { get { return 1; } }
        public Section Item(int Index) { if (Index != 1) throw new COMException("The requested member of the collection does not exist."); return new Section(doc); }
    }

    public class Section
    {
        private readonly Document doc;
        internal Section(Document doc) { this.doc = doc; }
        public Range Range { get { return doc.Content; } }
        public HeadersFooters Headers { get { return new HeadersFooters(doc, 0); } }
        public HeadersFooters Footers { get { return new HeadersFooters(doc, 3); } }
    }

    public class HeadersFooters
    {
        private readonly Document doc;
        private readonly int first;
        internal HeadersFooters(Document doc, int first) { this.doc = doc; this.first = first; }
        public int Count { get { return 3; } }
        /// <summary>
        /// Index 1 is the primary header or footer and always exists; the other two exist once they
        /// hold text, whereas in Word that follows the section's page setup.
        /// </summary>
        public HeaderFooter Item(int Index) { return new HeaderFooter(doc.HeaderFooter[first + Index - 1], Index == 1); }
    }

    public class HeaderFooter
    {
        private readonly Story story;
        private readonly bool primary;
        internal HeaderFooter(Story story, bool primary) { this.story = story; this.primary = primary; }
        public bool Exists { get { return primary || story.Items.Count > 1; } }
        public Range Range { get { return new Range(story, 0, story.Items.Count); } }
    }

    public class Shapes
    {
        private readonly Document doc;
        internal Shapes(Document doc) { this.doc = doc; }
        public int Count { get { return doc.ShapeStories.Count; } }
        public Shape Item(object Index) { return new Shape(doc.ShapeStories[Convert.ToInt32(Index) - 1]); }
    }

    /// <summary>A text box.</summary>
    public class Shape
    {
        private readonly Story story;
        internal Shape(Story story) { this.story = story; }
        public void Select(object Replace = null) { story.Doc.Sel.Set(story, 0, story.Last); }
    }

    public class InlineShapes
    {
        /// <summary>Puts a picture of the file in place of the range.</summary>
        public void AddPicture(string FileName, object LinkToFile, object SaveWithDocument, object Range)
        {
            Range r = (Range)Range;
            r.story.Replace(r.start, r.end, new List<Item> { new Item { Picture = FileName } });
        }
    }

    public class Words
    {
        private readonly List<Range> words = new List<Range>();
        /// <summary>
        /// Words end only at spaces and paragraph marks, so punctuation stays part of a word,
        /// whereas Word counts punctuation marks as separate words.
        /// </summary>
        internal Words(Story s)
        {
            int start = 0;
            for (int i = 0; i < s.Items.Count; i++)
            {
                char c = s.Items[i].Field != null || s.Items[i].Picture != null ? 'x' : s.Items[i].Ch;
                char next = i + 1 < s.Items.Count && s.Items[i + 1].Field == null ? s.Items[i + 1].Ch : 'x';
                if (c == '\r' || (next != ' ' && (c == ' ' || next == '\r')) || i + 1 == s.Items.Count) { words.Add(new Range(s, start, i + 1)); start = i + 1; }
            }
        }
        public int Count { get { return words.Count; } }
        public Range First { get { return words[0]; } }
        public Range Item(int Index) { return words[Index - 1]; }
    }

    public class Window
    {
        private readonly Document doc;
        internal Window(Document doc) { this.doc = doc; View = new View(); }
        public View View { get; private set; }
        public string Caption { get { return doc.Name; } }
        public Panes Panes { get { return new Panes(); } }
    }

    public class View
    {
        public bool ShowFieldCodes { get; set; }
        public bool ShowHiddenText { get; set; }
        public bool MailMergeDataView { get; set; }
    }

    public class Panes
    {
        public int Count { get { return 1; } }
        public Panes Item(int Index) { if (Index != 1) throw new COMException("The requested member of the collection does not exist."); return this; }
        public void Activate() { }
    }

    public class Options
    {
        public bool ReplaceSelection { get; set; } = true;
        public bool AutoFormatApplyBulletedLists { get; set; }
        public bool PrintFieldCodes { get; set; }
        public bool PrintBackground { get; set; } = true;
        public bool PrintHiddenText { get; set; }
        public bool AllowFastSave { get; set; }
        public bool SavePropertiesPrompt { get; set; }
        /// <summary>
        /// Path is ignored: every kind of default path gives the user's Documents folder, or the
        /// current folder when that is empty.
        /// </summary>
        public string get_DefaultFilePath(WdDefaultFilePath Path)
        {
            string p = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            return string.IsNullOrEmpty(p) ? Directory.GetCurrentDirectory() : p;
        }
    }

    public class WordBasic
    {
        private readonly Application app;
        internal WordBasic(Application app) { this.app = app; }
        public void FilePrintSetup(object Printer, object DoNotSetAsSysDefault) { app.ActivePrinter = Convert.ToString(Printer); }
    }

    public class MailMerge
    {
        private readonly Document doc;
        internal MailMerge(Document doc) { this.doc = doc; MainDocumentType = WdMailMergeMainDocType.wdNotAMergeDocument; }
        public MailMergeDataSource DataSource { get; private set; }
        public WdMailMergeDestination Destination { get; set; }
        public object MainDocumentType { get; set; }
        public MailMergeFields Fields { get { return new MailMergeFields(doc); } }

        /// <summary>Takes the named file as the merge data source; the document becomes a form letter.</summary>
        public void OpenDataSource(object Name, object Format = null, object ConfirmConversions = null, object ReadOnly = null, object LinkToSource = null, object AddToRecentFiles = null,
            object PasswordDocument = null, object PasswordTemplate = null, object Revert = null, object WritePasswordDocument = null, object WritePasswordTemplate = null,
            object Connection = null, object SQLStatement = null, object SQLStatement1 = null, object OpenExclusive = null, object SubType = null)
        {
            string file = Convert.ToString(Name);
            // Only the file's existence is checked and no records are read, so LastRecord stays 1
            // unless set.
            if (!File.Exists(file)) throw new COMException("Word could not open the data source " + file);
            DataSource = new MailMergeDataSource(file);
            MainDocumentType = WdMailMergeMainDocType.wdFormLetters;
        }

        public void EditMainDocument() { doc.app.active = doc; }
    }

    public class MailMergeDataSource
    {
        private int record = 1;
        internal MailMergeDataSource(string file) { Name = file; }
        public string Name { get; private set; }
        public string ConnectString { get { return "Data Source=" + Name; } }
        public int FirstRecord { get; set; } = 1;
        public int LastRecord { get; set; } = 1;

        /// <summary>The record number; set to a number or to first/next record.</summary>
        public object ActiveRecord
        {
            get { return record; }
            set
            {
                int v = Convert.ToInt32(value);
                record = v == (int)WdMailMergeActiveRecord.wdFirstRecord ? 1 : v == (int)WdMailMergeActiveRecord.wdNextRecord ? record + 1 : v;
            }
        }
    }

    public class MailMergeFields
    {
        private readonly Document doc;
        internal MailMergeFields(Document doc) { this.doc = doc; }
        public int Count { get { int n = 0; foreach (Field f in doc.Fields) if (f.Type == WdFieldType.wdFieldMergeField) n++; return n; } }
        public Field Add(object Range, string Name) { return Fields.Insert((Range)Range, " MERGEFIELD " + Name + " "); }
    }

    /// <summary>Word's built-in dialogs as plain forms: Save As (a file name) and summary info (title, subject, ...).</summary>
    public class Dialogs
    {
        private readonly Application app;
        internal Dialogs(Application app) { this.app = app; }
        /// <summary>When set, answers the dialogs instead of a window: gets the title and the field values to change, returns OK.</summary>
        public static Func<string, string[], bool> Answer;
        public Dialog Item(object Index) { return new Dialog(app, Convert.ToInt32(Index)); }
    }

    public class Dialog
    {
        private static readonly string[] summary = { "Title", "Subject", "Author", "Keywords", "Comments" };
        private readonly Application app;
        private readonly int type;
        private string[] values;
        internal string chosen;
        internal Dialog(Application app, int type)
        {
            // Only Save As and summary info exist; any other dialog number throws, whereas Word
            // has many built-in dialogs.
            if (type != (int)WdWordDialog.wdDialogFileSaveAs && type != (int)WdWordDialog.wdDialogFileSummaryInfo) throw new COMException("Dialog " + type + " is not available.");
            this.app = app;
            this.type = type;
        }

        public int Show(object TimeOut = null) { int r = Display(TimeOut); if (r == -1) Execute(); return r; }

        public int Display(object TimeOut = null)
        {
            Document d = app.ActiveDocument;
            string[] names;
            if (type == (int)WdWordDialog.wdDialogFileSaveAs)
            {
                names = new[] { "File name" };
                values = new[] { d.fullName ?? System.IO.Path.Combine(app.FileOpenDirectory, d.Name + ".doc") };
            }
            else
            {
                names = summary;
                values = new string[names.Length];
                DocumentProperties p = (DocumentProperties)d.BuiltInDocumentProperties;
                for (int i = 0; i < names.Length; i++) values[i] = Convert.ToString(p.Item(names[i]).Value);
            }
            string title = type == (int)WdWordDialog.wdDialogFileSaveAs ? "Save As" : "Properties";
            // With no Answer set, a plain WinForms form is shown in place of Word's own dialog.
            bool ok = Dialogs.Answer != null ? Dialogs.Answer(title, values) : Ask(title, names, values);
            chosen = values[0];
            return ok ? -1 : 0;
        }

        public void Execute()
        {
            Document d = app.ActiveDocument;
            if (values == null) return;
            if (type == (int)WdWordDialog.wdDialogFileSaveAs) { d.SaveAs(chosen, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null); return; }
            DocumentProperties p = (DocumentProperties)d.BuiltInDocumentProperties;
            for (int i = 0; i < summary.Length; i++) p.Set(summary[i], values[i]);
            d.Saved = false;
        }

        private static bool Ask(string title, string[] names, string[] values)
        {
            using (Form f = new Form { Text = title, FormBorderStyle = FormBorderStyle.FixedDialog, ClientSize = new System.Drawing.Size(420, 40 + names.Length * 28) })
            {
                TextBox[] boxes = new TextBox[names.Length];
                for (int i = 0; i < names.Length; i++)
                {
                    f.Controls.Add(new Label { Text = names[i], Left = 8, Top = 11 + i * 28, Width = 80 });
                    f.Controls.Add(boxes[i] = new TextBox { Text = values[i], Left = 90, Top = 8 + i * 28, Width = 320 });
                }
                Button ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Left = 250, Top = 8 + names.Length * 28 };
                Button cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Left = 335, Top = ok.Top };
                f.Controls.Add(ok);
                f.Controls.Add(cancel);
                f.AcceptButton = ok;
                f.CancelButton = cancel;
                if (f.ShowDialog() != DialogResult.OK) return false;
                for (int i = 0; i < names.Length; i++) values[i] = boxes[i].Text;
                return true;
            }
        }
    }
}
