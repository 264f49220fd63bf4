// Stand-in for Word's object model: the enums, the event delegate and the typed classes (model in WordModel.cs).
namespace Microsoft.Office.Interop.Word
{
    /// <summary>
    /// Only the members in use are defined; Word's own enums have many more, so other values cast
    /// from int have no name here.
    /// </summary>
    public enum WdUnits { wdCharacter = 1, wdStory = 6 }
    public enum WdFieldType { wdFieldEmpty = -1, wdFieldDDE = 45, wdFieldDDEAuto = 46, wdFieldLink = 56, wdFieldMergeField = 59, wdFieldIncludePicture = 67 }
    public enum WdProtectionType { wdNoProtection = -1, wdAllowOnlyReading = 3 }
    public enum WdAlertLevel { wdAlertsNone = 0, wdAlertsAll = -1 }
    public enum WdDocumentType { wdTypeDocument = 0, wdTypeTemplate = 1 }
    public enum WdCompatibility { wdUsePrinterMetrics = 26 }
    public enum WdWordDialog { wdDialogFileSaveAs = 84, wdDialogFileSummaryInfo = 86 }
    public enum WdWindowState { wdWindowStateNormal = 0 }
    public enum WdMailMergeMainDocType { wdNotAMergeDocument = -1, wdFormLetters = 0 }
    public enum WdMailMergeActiveRecord { wdNextRecord = -2, wdFirstRecord = -4 }
    public enum WdMailMergeDestination { wdSendToNewDocument = 0, wdSendToPrinter = 1 }
    public enum WdBookmarkSortBy { wdSortByName = 0 }
    public enum WdGoToItem { wdGoToBookmark = -1 }
    public enum WdMovementType { wdMove = 0, wdExtend = 1 }
    public enum WdPrintOutRange { wdPrintAllDocument = 0 }
    public enum WdDefaultFilePath { wdDocumentsPath = 0 }

    public delegate void ApplicationEvents4_DocumentBeforeSaveEventHandler(Document Doc, ref bool SaveAsUI, ref bool Cancel);

    public partial class Application
    {
        public event ApplicationEvents4_DocumentBeforeSaveEventHandler DocumentBeforeSave;
    }

    public partial class Document
    {
        public bool Saved { get; set; }
    }

    public partial class Field
    {
    }
}
