using System;
using System.Collections.Specialized;
using System.IO;
using System.Xml;

namespace SOLVIZA
{
    /// <summary>
    /// The changes the installer makes in GoldMine, through the GoldMine API
    /// </summary>
    sealed class GMActions
    {
        #region API helpers
            /// <summary>
            /// Sends the request to GoldMine's UI object and loads the reply into the same
            /// document, so the caller's request is replaced by the reply. A new UIClass is made on
            /// every call.
            /// </summary>
            private static XmlDocument UIExecute(XmlDocument doc)
            {
                GoldMine.UI ui = new GoldMine.UIClass();
                doc.LoadXml(ui.ExecuteCommand(doc.OuterXml));
                return doc;
            }

            /// <summary>
            /// This is the same as UIExecute but goes through the GoldMine data object. WriteRecord
            /// and GetDBAliases use it, while the area calls (Open, Move, Delete, Close) go through
            /// the UI object.
            /// </summary>
            private static XmlDocument DataExecute(XmlDocument doc)
            {
                GoldMine.GoldMineData gmData = new GoldMine.GoldMineDataClass();
                doc.LoadXml(gmData.ExecuteCommand(doc.OuterXml));
                return doc;
            }

            /// <summary>
            /// Appends a data element named by its name attribute. A null value gives an empty
            /// element, so the name is still sent.
            /// </summary>
            private static XmlElement AddDataNode(XmlElement elParent, string sName, string sValue)
            {
                XmlElement el = elParent.OwnerDocument.CreateElement("data");
                el.InnerText = sValue == null ? string.Empty : sValue;
                el.SetAttribute("name", sName);
                elParent.AppendChild(el);
                return el;
            }

            private static XmlDocument NewCall(string sCall)
            {
                XmlDocument doc = new XmlDocument();
                // sCall is put into the XML unescaped, so it must not hold a quote, '<' or '&'.
                // Every caller here passes a fixed call name.
                doc.LoadXml("<GMAPI call=\"" + sCall + "\"/>");
                return doc;
            }

            private static bool IsOK(XmlDocument doc)
            {
                // Success is read from the first attribute of the reply's first child, by position
                // rather than by name, and only the text "1" counts. A reply with no child or no
                // attribute throws, and every caller catches that.
                return doc.DocumentElement.FirstChild.Attributes[0].InnerText == "1";
            }

            private static void SetLabel(string sLabelTemplate, int nRow)
            {
                // The label is on the form, so the text goes through ThreadHelper.Invoke to the UI
                // thread. For example, "Adding Automated Process {0} of 5" with nRow 2 gives
                // "Adding Automated Process 2 of 5".
                ThreadHelper.Invoke("SetLabelText", new string[] { string.Format(sLabelTemplate, nRow) });
            }

            /// <summary>
            /// Write a manifest row into a GoldMine table: the row's elements are the fields. Where
            /// sKeyField is given and a record has the same value there, that record is updated.
            /// Elements holding rows of their own are left out. Returns the record id or null.
            /// </summary>
            private static string WriteRecord(string sTable, string sKeyField, XmlNode row, string sLinkField, string sLinkValue)
            {
                try
                {
                    XmlDocument doc = NewCall("WriteRecord");
                    AddDataNode(doc.DocumentElement, "TableName", sTable);
                    AddDataNode(doc.DocumentElement, "KeyField", sKeyField);
                    // The fields go inside a data element named Row, each one named by the
                    // upper-cased manifest element name.
                    XmlElement elRow = AddDataNode(doc.DocumentElement, "Row", null);
                    foreach (XmlNode field in row.ChildNodes)
                    {
                        // An element that has Row children of its own, like a track's Events, is a
                        // child list and not a field value. It is written separately.
                        if (field.NodeType == XmlNodeType.Element && field.SelectSingleNode("Row") == null)
                            AddDataNode(elRow, field.Name.ToUpper(), field.InnerText);
                    }
                    // The link field comes after the row's own fields. For track events it carries
                    // the id of the parent track.
                    if (!string.IsNullOrEmpty(sLinkField))
                        AddDataNode(elRow, sLinkField, sLinkValue);

                    DataExecute(doc);
                    // On success the reply text is taken as the record id. On failure it is logged
                    // as the error text.
                    if (IsOK(doc))
                        return doc.DocumentElement.FirstChild.InnerText;
                    ThreadHelper.WriteLogFileLine("WriteRecord " + sTable + ": " + doc.DocumentElement.FirstChild.InnerText);
                }
                catch (Exception e)
                {
                    ThreadHelper.WriteLogFileLine(e.ToString());
                }
                // Null tells the caller that nothing was written. AddTracksToGM then skips that
                // track's events.
                return null;
            }

            /// <summary>
            /// Delete every record of a table
            /// </summary>
            private static void DeleteAll(string sTable)
            {
                try
                {
                    // The table name goes as the call's text, and the reply text is the work area
                    // that Move, Delete and Close address.
                    XmlDocument doc = NewCall("Open");
                    doc.DocumentElement.InnerText = sTable;
                    UIExecute(doc);
                    // If the open fails there is no area to close, so this returns before the
                    // loop.
                    if (!IsOK(doc))
                        return;
                    string sArea = doc.DocumentElement.FirstChild.InnerText;
                    // The loop always goes to the top and deletes it, never stepping forward. It
                    // ends once the reply text to Move TOP is not "1", or when a delete fails.
                    while (true)
                    {
                        doc = NewCall("Move");
                        AddDataNode(doc.DocumentElement, "Area", sArea);
                        AddDataNode(doc.DocumentElement, "Command", "TOP");
                        if (UIExecute(doc).DocumentElement.FirstChild.InnerText != "1")
                            break;
                        doc = NewCall("Delete");
                        AddDataNode(doc.DocumentElement, "Area", sArea);
                        if (!IsOK(UIExecute(doc)))
                            break;
                    }
                    // The area is closed after either way out of the loop. An exception skips the
                    // close.
                    doc = NewCall("Close");
                    AddDataNode(doc.DocumentElement, "Area", sArea);
                    UIExecute(doc);
                }
                catch (Exception e)
                {
                    ThreadHelper.WriteLogFileLine(e.ToString());
                }
            }

            /// <summary>
            /// Copy the files the rows name (FILENAME) from sPath into the GoldMine folder and
            /// register each row in sTable, with the copied file's path in sPathField
            /// </summary>
            private static void AddFilesToGM(string sPath, string sTable, string sPathField, XmlNodeList rows, string sLabelTemplate)
            {
                // If &GoldDir gives an empty string, Path.Combine yields the bare file name, which
                // is relative to the current directory.
                string sTarget = GetMacro(null, "&GoldDir");
                int nRow = 0;
                foreach (XmlNode row in rows)
                {
                    SetLabel(sLabelTemplate, ++nRow);
                    XmlNode nodeFile = row.SelectSingleNode("FILENAME");
                    try
                    {
                        string sFile = nodeFile.InnerText;
                        // sPath is joined by plain concatenation, so it must end with a separator.
                        // A file of the same name in the target folder is overwritten.
                        File.Copy(sPath + sFile, Path.Combine(sTarget, sFile), true);
                        // FILENAME is the key field, so running again updates the record for the
                        // same file instead of adding another one.
                        WriteRecord(sTable, "FILENAME", row, sPathField, Path.Combine(sTarget, sFile));
                    }
                    catch (Exception e)
                    {
                        // A row without FILENAME, or one whose copy fails, is logged and the next
                        // row still runs.
                        ThreadHelper.WriteLogFileLine(e.ToString());
                    }
                }
            }
        #endregion

        #region Public Methods
            /// <summary>
            /// Evaluate a GoldMine macro; empty when GoldMine gives no value
            /// </summary>
            public static string GetMacro(GoldMine.UI ui, string sMacro)
            {
                string sRet = null;
                try
                {
                    // Callers that already hold a UI object can pass it in. Null makes a new one.
                    if (ui == null)
                        ui = new GoldMine.UIClass();
                    XmlDocument doc = NewCall("Macro");
                    doc.DocumentElement.InnerText = sMacro;
                    doc.LoadXml(ui.ExecuteCommand(doc.OuterXml));
                    // Unlike IsOK, this reads success from the "code" attribute by name.
                    if (doc.DocumentElement.FirstChild.Attributes["code"].InnerText == "1")
                        sRet = doc.DocumentElement.FirstChild.InnerText;
                }
                catch (Exception e)
                {
                    ThreadHelper.WriteLogFileLine("Macro: " + sMacro + "\n" + e.ToString());
                }
                // This never returns null, so callers can compare the result with string.Empty.
                return (sRet == null) ? string.Empty : sRet;
            }

            /// <summary>
            /// The database aliases of GoldMine, keyed by the upper-cased path of the database
            /// </summary>
            public static HybridDictionary GetDBAliasEntries()
            {
                HybridDictionary hdRet = new HybridDictionary();
                try
                {
                    XmlDocument doc = DataExecute(NewCall("GetDBAliases"));
                    if (IsOK(doc))
                    {
                        foreach (XmlNode n in doc.SelectNodes("GMAPI/data/data"))
                        {
                            AliasEntry entry = new AliasEntry();
                            entry.ServerType = n.SelectSingleNode("data[@name='SERVERTYPE']").InnerText;
                            // Paths are upper-cased so lookups ignore case. A later alias with the
                            // same path replaces the earlier one.
                            hdRet[n.SelectSingleNode("data[@name='PATH']").InnerText.ToUpper()] = entry;
                        }
                    }
                }
                catch (Exception e)
                {
                    ThreadHelper.WriteLogFileLine(e.ToString());
                }
                return hdRet;
            }

            /// <summary>
            /// Remove an extracted template. The temp folder itself is never removed.
            /// </summary>
            public static void DeleteTemps(string sPath)
            {
                try
                {
                    if (string.IsNullOrEmpty(sPath))
                        return;
                    char cSep = Path.DirectorySeparatorChar;
                    // Backslashes become the platform separator before the path is resolved, so a
                    // Windows-style path also resolves on other platforms.
                    string sDir = Path.GetFullPath(sPath.Replace('\\', cSep)).TrimEnd(cSep);
                    string sTemp = Path.GetFullPath(Path.GetTempPath()).TrimEnd(cSep);
                    // Only a folder strictly inside the temp folder is deleted, and case is
                    // ignored. The separator appended to sTemp keeps the temp folder itself, and
                    // siblings such as "Temp2", from matching.
                    if (sDir.StartsWith(sTemp + cSep, StringComparison.OrdinalIgnoreCase) && Directory.Exists(sDir))
                        Directory.Delete(sDir, true);
                }
                catch (Exception e)
                {
                    ThreadHelper.WriteLogFileLine(e.ToString());
                }
            }

            /// <summary>
            /// Have GoldMine pack and rebuild its files
            /// </summary>
            public static void MaintainFiles()
            {
                try
                {
                    XmlDocument doc = UIExecute(NewCall("Maintenance"));
                    if (!IsOK(doc))
                        ThreadHelper.WriteLogFileLine("Maintenance: " + doc.DocumentElement.FirstChild.InnerText);
                }
                catch (Exception e)
                {
                    ThreadHelper.WriteLogFileLine(e.ToString());
                }
            }

            public static void DeleteLookups()
            {
                DeleteAll("LOOKUP");
            }

            public static void DeleteCalEntries()
            {
                DeleteAll("CAL");
            }

            /// <summary>
            /// Rows are written in manifest order, matched on sKeyField. A failed row is logged by
            /// WriteRecord and the rest still run.
            /// </summary>
            public static void AddFieldsToGM(string sTable, string sKeyField, XmlNodeList rows, string sLabelTemplate)
            {
                int nRow = 0;
                foreach (XmlNode row in rows)
                {
                    SetLabel(sLabelTemplate, ++nRow);
                    WriteRecord(sTable, sKeyField, row, null, null);
                }
            }

            public static void AddDocumentTemplatesToGM(ref string sPath, XmlNodeList rows, string sLabelTemplate)
            {
                AddFilesToGM(sPath, "FORMS", "TEMPLATE", rows, sLabelTemplate);
            }

            public static void AddReportsToGM(ref string sPath, XmlNodeList rows, string sLabelTemplate)
            {
                AddFilesToGM(sPath, "REPORTS", "FILEPATH", rows, sLabelTemplate);
            }

            /// <summary>
            /// Add the Automated Processes: each Row is a track, its Events/Row its events
            /// </summary>
            public static void AddTracksToGM(XmlNode nodeTracks)
            {
                XmlNodeList rows = nodeTracks.SelectNodes("Row");
                // With 3 tracks the label reads "Adding Automated Process 1 of 3", then 2 of 3,
                // and so on.
                string sLabelTemplate = "Adding Automated Process {0} of " + Convert.ToString(rows.Count);
                int nRow = 0;
                foreach (XmlNode row in rows)
                {
                    SetLabel(sLabelTemplate, ++nRow);
                    // With no key field no existing record is matched, so each track is written as
                    // a new record.
                    string sTrackID = WriteRecord("TRACKS", string.Empty, row, null, null);
                    // Events are written only if their track was written. Each event gets the new
                    // track's id in TRACKID.
                    if (sTrackID != null)
                    {
                        foreach (XmlNode ev in row.SelectNodes("Events/Row"))
                            WriteRecord("TRACKEVT", string.Empty, ev, "TRACKID", sTrackID);
                    }
                }
            }

            /// <summary>
            /// The GoldMine folder (system, database or program) that holds the file, ending with
            /// a separator; empty if none does
            /// </summary>
            public static string GetDataDir(string sFileName)
            {
                // The folders are tried in this order, and the first one that holds the file wins.
                // A macro that gives an empty value is skipped.
                foreach (string sMacro in new string[] { "&SysDir", "&GoldDir", "&ExeDir" })
                {
                    string sDir = GetMacro(null, sMacro);
                    if (sDir == string.Empty)
                        continue;
                    // A separator is added only when the value lacks one, so the concatenation
                    // below forms a path.
                    if (!sDir.EndsWith("\\") && !sDir.EndsWith("/"))
                        sDir += Path.DirectorySeparatorChar;
                    if (File.Exists(sDir + sFileName))
                        return sDir;
                }
                return string.Empty;
            }
        #endregion
    }
}
