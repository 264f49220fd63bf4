// Stand-in for Word's program: the add-in's ribbon or menus over the active document's text.
using System;
using System.Windows.Forms;
using Microsoft.Office.Core;
using Word = Microsoft.Office.Interop.Word;

namespace OfficeHost
{
    public class WordForm : HostForm
    {
        private readonly Word.Application app = new Word.Application();
        private readonly TextBox text = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, Dock = DockStyle.Fill, WordWrap = false };

        [STAThread]
        public static void Main(string[] args)
        {
            Application.Run(new WordForm(args));
            Environment.Exit(0);
        }

        public WordForm(string[] args) : base(args)
        {
            app.Version = version;
            string file = FileArg(args);
            if (file != null) app.Documents.Open(file); else app.Documents.Add("");
            TextBox input = new TextBox { Dock = DockStyle.Bottom };
            // Unlike Word, the shown text cannot be edited in place: each line typed in the bottom
            // box is added at the selection with a closing paragraph mark, and the read-only box
            // above only shows the document.
            input.KeyDown += (s, e) => { if (e.KeyCode == Keys.Enter) { string t = input.Text; input.Clear(); Run(() => app.Selection.TypeText(t + "\r")); e.SuppressKeyPress = true; } };
            Controls.Add(text);
            Controls.Add(input);
            text.BringToFront();
            AddMenu("&File",
                "&New", (Action)(() => app.Documents.Add("")),
                "&Open...", (Action)(() => { string f = Prompt("Open", app.FileOpenDirectory); if (f != null) app.Documents.Open(f); }),
                "&Save", (Action)(() => app.ActiveDocument.Save()),
                "Save &As...", (Action)(() => app.Dialogs.Item(Word.WdWordDialog.wdDialogFileSaveAs).Show()),
                "&Print", (Action)(() => app.ActiveDocument.PrintOut()),
                "&Close", (Action)(() => app.ActiveDocument.Close(false)),
                "E&xit", (Action)Close);
            AddMenu("&View",
                "&Field Codes", (Action)(() => app.ActiveWindow.View.ShowFieldCodes = !app.ActiveWindow.View.ShowFieldCodes),
                "&Hidden Text", (Action)(() => app.ActiveWindow.View.ShowHiddenText = !app.ActiveWindow.View.ShowHiddenText),
                "&Start of Document", (Action)(() => app.Selection.HomeKey(Word.WdUnits.wdStory)),
                "&End of Document", (Action)(() => app.Selection.EndKey(Word.WdUnits.wdStory)));
        }

        protected override object App { get { return app; } }
        protected override CommandBars CommandBars { get { return app.CommandBars; } }
        protected override string RibbonId { get { return "Microsoft.Word.Document"; } }

        protected override void ShowDocument()
        {
            string t = app.Documents.Count == 0 ? "" : app.ActiveDocument.ToString().Replace("\r", Environment.NewLine);
            Text = (app.Documents.Count == 0 ? "" : app.ActiveDocument.Name + " - ") + "Word (stand-in " + version + ")";
            if (text.Text != t) text.Text = t;
        }
    }
}
