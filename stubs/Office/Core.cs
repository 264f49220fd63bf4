// Stand-in for the Office core library: ribbon, command bars, document properties.
using System;
using System.Collections;
using System.Collections.Generic;

// IDTExtensibility2, ext_ConnectMode and ext_DisconnectMode (namespace Extensibility) come with the stdole package.
namespace Microsoft.Office.Core
{
    public interface IRibbonExtensibility { string GetCustomUI(string RibbonID); }
    public interface IRibbonUI { void Invalidate(); void InvalidateControl(string ControlID); }
    public interface IRibbonControl { string Id { get; } object Context { get; } string Tag { get; } }

    public enum MsoControlType { msoControlCustom = 0, msoControlButton = 1, msoControlEdit = 2, msoControlDropdown = 3, msoControlComboBox = 4, msoControlPopup = 10 }
    public enum MsoButtonStyle { msoButtonAutomatic = 0, msoButtonIcon = 1, msoButtonCaption = 2, msoButtonIconAndCaption = 3 }
    public enum MsoBarPosition { msoBarLeft = 0, msoBarTop = 1, msoBarRight = 2, msoBarBottom = 3, msoBarFloating = 4, msoBarPopup = 5, msoBarMenuBar = 6 }
    public enum MsoDocProperties { msoPropertyTypeNumber = 1, msoPropertyTypeBoolean = 2, msoPropertyTypeDate = 3, msoPropertyTypeString = 4, msoPropertyTypeFloat = 5 }

    public delegate void _CommandBarButtonEvents_ClickEventHandler(CommandBarButton Ctrl, ref bool CancelDefault);
    public delegate void _CommandBarComboBoxEvents_ChangeEventHandler(CommandBarComboBox Ctrl);

    /// <summary>All command bars of a host; the host shows them.</summary>
    public class CommandBars : IEnumerable
    {
        public readonly List<CommandBar> Bars = new List<CommandBar>();
        public int Count { get { return Bars.Count; } }
        public event EventHandler Changed;
        public CommandBar this[object Index]
        {
            get
            {
            if (Index is int) return Bars[(int)Index - 1];
            foreach (CommandBar b in Bars) if (string.Equals(b.Name, Convert.ToString(Index), StringComparison.OrdinalIgnoreCase)) return b;
            throw new ArgumentException("No command bar " + Index);
            }
        }
        public CommandBar ActiveMenuBar { get { foreach (CommandBar b in Bars) if (b.MenuBar) return b; return null; } }
        public CommandBar Add(object Name = null, object Position = null, object MenuBar = null, object Temporary = null)
        {
            // Position and Temporary are ignored, so the new bar's Position stays msoBarLeft
            // whatever is asked, unlike Office.
            CommandBar b = new CommandBar(this, Name as string ?? "Custom " + (Bars.Count + 1), MenuBar is bool && (bool)MenuBar);
            Bars.Add(b);
            OnChanged();
            return b;
        }
        public void OnChanged() { if (Changed != null) Changed(this, EventArgs.Empty); }
        public IEnumerator GetEnumerator() { return Bars.ToArray().GetEnumerator(); }
    }

    public class CommandBar
    {
        private readonly CommandBars owner;
        /// <summary>
        /// New bars start visible here; in Office a bar made by CommandBars.Add stays hidden until
        /// Visible is set to true.
        /// </summary>
        private bool visible = true;
        public CommandBar(CommandBars owner, string name, bool menuBar) { this.owner = owner; Name = name; MenuBar = menuBar; Controls = new CommandBarControls(owner); }
        public string Name { get; set; }
        public bool MenuBar { get; private set; }
        public CommandBarControls Controls { get; private set; }
        public bool Visible { get { return visible; } set { visible = value; owner.OnChanged(); } }
        public MsoBarPosition Position { get; set; }
        public void Delete() { owner.Bars.Remove(this); owner.OnChanged(); }
    }

    public class CommandBarControls : IEnumerable
    {
        private readonly CommandBars owner;
        public readonly List<CommandBarControl> List = new List<CommandBarControl>();
        public CommandBarControls(CommandBars owner) { this.owner = owner; }
        public int Count { get { return List.Count; } }
        public CommandBarControl this[object Index] { get { return List[Convert.ToInt32(Index) - 1]; } }
        public CommandBarControl Add(object Type = null, object Id = null, object Parameter = null, object Before = null, object Temporary = null)
        {
            // Id, Parameter and Temporary are ignored, so an Id does not give a built-in control
            // as in Office, and an edit control (msoControlEdit) becomes a plain button.
            MsoControlType t = Type is MsoControlType ? (MsoControlType)Type : Type is int ? (MsoControlType)(int)Type : MsoControlType.msoControlButton;
            CommandBarControl c;
            if (t == MsoControlType.msoControlPopup) c = new CommandBarPopup(owner);
            else if (t == MsoControlType.msoControlComboBox || t == MsoControlType.msoControlDropdown) c = new CommandBarComboBox();
            else c = new CommandBarButton();
            c.owner = owner; c.parent = this;
            if (Before is int && (int)Before >= 1 && (int)Before <= List.Count) List.Insert((int)Before - 1, c); else List.Add(c);
            owner.OnChanged();
            return c;
        }
        public IEnumerator GetEnumerator() { return List.ToArray().GetEnumerator(); }
    }

    public class CommandBarControl
    {
        internal CommandBars owner;
        internal CommandBarControls parent;
        private string caption = "";
        public string Caption { get { return caption; } set { caption = value ?? ""; if (owner != null) owner.OnChanged(); } }
        public string Tag { get; set; }
        public string TooltipText { get; set; }
        public bool BeginGroup { get; set; }
        public bool Visible { get; set; } = true;
        public bool Enabled { get; set; } = true;
        public void Delete() { if (parent != null) parent.List.Remove(this); if (owner != null) owner.OnChanged(); }
        public virtual void Execute() { }
    }

    public class CommandBarButton : CommandBarControl
    {
        public int FaceId { get; set; }
        public MsoButtonStyle Style { get; set; }
        public event _CommandBarButtonEvents_ClickEventHandler Click;
        public override void Execute() { bool cancel = false; if (Click != null) Click(this, ref cancel); }
    }

    public class CommandBarPopup : CommandBarControl
    {
        public CommandBarPopup(CommandBars owner) { CommandBar = new CommandBar(owner, "", false); }
        public CommandBar CommandBar { get; private set; }
        public CommandBarControls Controls { get { return CommandBar.Controls; } }
    }

    public class CommandBarComboBox : CommandBarControl
    {
        public readonly List<string> Items = new List<string>();
        public string Text { get; set; }
        public int ListCount { get { return Items.Count; } }
        public int DropDownLines { get; set; }
        public int Width { get; set; }
        public event _CommandBarComboBoxEvents_ChangeEventHandler Change;
        /// <summary>
        /// Index is ignored and the item always goes last; in Office it sets the item's position.
        /// </summary>
        public void AddItem(string Text, object Index = null) { Items.Add(Text); if (owner != null) owner.OnChanged(); }
        public void Clear() { Items.Clear(); if (owner != null) owner.OnChanged(); }
        public override void Execute() { if (Change != null) Change(this); }
    }

    /// <summary>Custom or built-in properties of a document or workbook.</summary>
    public class DocumentProperties : IEnumerable
    {
        public readonly List<DocumentProperty> List = new List<DocumentProperty>();
        public int Count { get { return List.Count; } }
        public DocumentProperty Item(object Index)
        {
            if (Index is int) return List[(int)Index - 1];
            foreach (DocumentProperty p in List) if (string.Equals(p.Name, Convert.ToString(Index), StringComparison.OrdinalIgnoreCase)) return p;
            throw new ArgumentException("Invalid property name " + Index);
        }
        public DocumentProperty Add(string Name, bool LinkToContent, object Type = null, object Value = null, object LinkSource = null)
        {
            foreach (DocumentProperty p in List) if (string.Equals(p.Name, Name, StringComparison.OrdinalIgnoreCase)) throw new ArgumentException("Property exists: " + Name);
            DocumentProperty d = new DocumentProperty(this, Name, Value);
            List.Add(d);
            return d;
        }
        public void Set(string name, object value)
        {
            foreach (DocumentProperty p in List) if (string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase)) { p.Value = value; return; }
            List.Add(new DocumentProperty(this, name, value));
        }
        public IEnumerator GetEnumerator() { return List.ToArray().GetEnumerator(); }
    }

    public class DocumentProperty
    {
        private readonly DocumentProperties owner;
        public DocumentProperty(DocumentProperties owner, string name, object value) { this.owner = owner; Name = name; Value = value; }
        public string Name { get; set; }
        public object Value { get; set; }
        /// <summary>
        /// Always reports a string; Office gives the type the property was added with, which Add
        /// here ignores.
        /// </summary>
        public MsoDocProperties Type { get { return MsoDocProperties.msoPropertyTypeString; } }
        public void Delete() { owner.List.Remove(this); }
    }
}
