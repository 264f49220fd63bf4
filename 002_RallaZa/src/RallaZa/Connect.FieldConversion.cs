/*
 * Turns Word fields whose DDE code carries a data marker into plain text or into Word merge
 * fields, and opens and closes the Word documents that hold them. FlattenField parses the macro
 * out of the field code and looks it up in the record dictionaries or evaluates it with GetMacro.
 * It formats dates through DetermineIfDateAndFormat and writes the result over the field.
 * convertFieldForMultipleMerge instead maps the macro to a form's merge-field name and inserts a
 * merge field in its place. Both rely on Word's current selection: the field is selected, its
 * shown text is read, the field is deleted, and the new content goes to that selection.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Windows.Forms;
using System.IO;
using System.Xml.Serialization;

using Extensibility;
using Microsoft.Office.Core;
using Microsoft.Office.Interop;
using RallaZa.Properties;

namespace RallaZa
{
    /// <summary>The object for implementing an Add-in.</summary>
    /// <seealso class='IDTExtensibility2' />
    public partial class Connect : Object, Extensibility.IDTExtensibility2, IRibbonExtensibility
    {

        /// <summary>
        /// Reports whether the text contains the name of any listed expression function, so callers
        /// evaluate it as an expression instead of treating it as a plain field reference. Null or
        /// empty text returns false. The test is a case-insensitive substring search, not a word
        /// match, so a listed name inside a longer word also counts; "STATE" returns true through
        /// "AT".
        /// </summary>
        private bool isDbaseXpression(string sField)
        {
            bool retval = false;

            if (!string.IsNullOrEmpty(sField))
            {
                // Every test runs even after a match, and the order has no effect on the result.
                // Several names, such as RTRIM or PADL, already contain shorter listed names like
                // TRIM or PAD.
                retval |= (sField.IndexOf("DELETED", StringComparison.InvariantCultureIgnoreCase) != -1); 
                retval |= (sField.IndexOf("RECCOUNT", StringComparison.InvariantCultureIgnoreCase) != -1); 
                retval |= (sField.IndexOf("RECNO", StringComparison.InvariantCultureIgnoreCase) != -1); 
                retval |= (sField.IndexOf("ASC", StringComparison.InvariantCultureIgnoreCase) != -1); 
                retval |= (sField.IndexOf("CHR", StringComparison.InvariantCultureIgnoreCase) != -1); 
                retval |= (sField.IndexOf("EMPTY", StringComparison.InvariantCultureIgnoreCase) != -1); 
                retval |= (sField.IndexOf("UPPER", StringComparison.InvariantCultureIgnoreCase) != -1); 
                retval |= (sField.IndexOf("LOWER", StringComparison.InvariantCultureIgnoreCase) != -1); 
                retval |= (sField.IndexOf("PROPER", StringComparison.InvariantCultureIgnoreCase) != -1); 
                retval |= (sField.IndexOf("STR", StringComparison.InvariantCultureIgnoreCase) != -1); 
                retval |= (sField.IndexOf("VAL", StringComparison.InvariantCultureIgnoreCase) != -1); 
                retval |= (sField.IndexOf("LEFT", StringComparison.InvariantCultureIgnoreCase) != -1); 
                retval |= (sField.IndexOf("RIGHT", StringComparison.InvariantCultureIgnoreCase) != -1); 
                retval |= (sField.IndexOf("MID", StringComparison.InvariantCultureIgnoreCase) != -1); 
                retval |= (sField.IndexOf("SUBSTR", StringComparison.InvariantCultureIgnoreCase) != -1); 
                retval |= (sField.IndexOf("STRTRAN", StringComparison.InvariantCultureIgnoreCase) != -1); 
                retval |= (sField.IndexOf("TRIM", StringComparison.InvariantCultureIgnoreCase) != -1); 
                retval |= (sField.IndexOf("RTRIM", StringComparison.InvariantCultureIgnoreCase) != -1); 
                retval |= (sField.IndexOf("LTRIM", StringComparison.InvariantCultureIgnoreCase) != -1); 
                retval |= (sField.IndexOf("ALLTRIM", StringComparison.InvariantCultureIgnoreCase) != -1); 
                retval |= (sField.IndexOf("LEN", StringComparison.InvariantCultureIgnoreCase) != -1); 
                retval |= (sField.IndexOf("LENGTH", StringComparison.InvariantCultureIgnoreCase) != -1); 
                retval |= (sField.IndexOf("CTOD", StringComparison.InvariantCultureIgnoreCase) != -1); 
                retval |= (sField.IndexOf("STOD", StringComparison.InvariantCultureIgnoreCase) != -1); 
                retval |= (sField.IndexOf("DTOC", StringComparison.InvariantCultureIgnoreCase) != -1); 
                retval |= (sField.IndexOf("DTOS", StringComparison.InvariantCultureIgnoreCase) != -1); 
                retval |= (sField.IndexOf("ACCDATE", StringComparison.InvariantCultureIgnoreCase) != -1); 
                retval |= (sField.IndexOf("AT", StringComparison.InvariantCultureIgnoreCase) != -1); 
                retval |= (sField.IndexOf("RAT", StringComparison.InvariantCultureIgnoreCase) != -1); 
                retval |= (sField.IndexOf("PAD", StringComparison.InvariantCultureIgnoreCase) != -1); 
                retval |= (sField.IndexOf("PADR", StringComparison.InvariantCultureIgnoreCase) != -1); 
                retval |= (sField.IndexOf("LTRIMPAD", StringComparison.InvariantCultureIgnoreCase) != -1); 
                retval |= (sField.IndexOf("PADL", StringComparison.InvariantCultureIgnoreCase) != -1); 
                retval |= (sField.IndexOf("DAY", StringComparison.InvariantCultureIgnoreCase) != -1); 
                retval |= (sField.IndexOf("MONTH", StringComparison.InvariantCultureIgnoreCase) != -1); 
                retval |= (sField.IndexOf("YEAR", StringComparison.InvariantCultureIgnoreCase) != -1); 
                retval |= (sField.IndexOf("DOY", StringComparison.InvariantCultureIgnoreCase) != -1); 
                retval |= (sField.IndexOf("DOW", StringComparison.InvariantCultureIgnoreCase) != -1); 
                retval |= (sField.IndexOf("DOBINDAYS", StringComparison.InvariantCultureIgnoreCase) != -1); 
                retval |= (sField.IndexOf("AGE", StringComparison.InvariantCultureIgnoreCase) != -1); 
                retval |= (sField.IndexOf("DATE", StringComparison.InvariantCultureIgnoreCase) != -1); 
                retval |= (sField.IndexOf("TIME", StringComparison.InvariantCultureIgnoreCase) != -1); 
                retval |= (sField.IndexOf("FMTTIME", StringComparison.InvariantCultureIgnoreCase) != -1); 
                retval |= (sField.IndexOf("WDATE", StringComparison.InvariantCultureIgnoreCase) != -1); 
                retval |= (sField.IndexOf("RANDOM", StringComparison.InvariantCultureIgnoreCase) != -1); 
                retval |= (sField.IndexOf("SEQUENCE", StringComparison.InvariantCultureIgnoreCase) != -1); 
                retval |= (sField.IndexOf("HTTPSTR", StringComparison.InvariantCultureIgnoreCase) != -1); 
                retval |= (sField.IndexOf("HTML2TXT", StringComparison.InvariantCultureIgnoreCase) != -1); 
                retval |= (sField.IndexOf("INT", StringComparison.InvariantCultureIgnoreCase) != -1); 
                retval |= (sField.IndexOf("CEILING", StringComparison.InvariantCultureIgnoreCase) != -1); 
                retval |= (sField.IndexOf("FLOOR", StringComparison.InvariantCultureIgnoreCase) != -1); 
                retval |= (sField.IndexOf("WORD", StringComparison.InvariantCultureIgnoreCase) != -1); 
                retval |= (sField.IndexOf("USER2FULL", StringComparison.InvariantCultureIgnoreCase) != -1); 
                retval |= (sField.IndexOf("FULL2USER", StringComparison.InvariantCultureIgnoreCase) != -1); 
                retval |= (sField.IndexOf("USERINGRP", StringComparison.InvariantCultureIgnoreCase) != -1); 
                retval |= (sField.IndexOf("USERINGRP", StringComparison.InvariantCultureIgnoreCase) != -1);
                retval |= (sField.IndexOf("COLOR", StringComparison.InvariantCultureIgnoreCase) != -1);
            }
            return retval;
        }

        /// <summary>
        /// Returns the text of Word's current selection, or an empty string when there is no
        /// selection or no text, or when a call throws. In that last case the exception message is
        /// logged. FlattenField calls it after selecting a field to capture what the field showed.
        /// </summary>
        private string GetFieldTextBase()
        {
            string retval = string.Empty;
            try
            {
                object oSelection = InvokeAppSelection();
                if (oSelection != null)
                {
                    object oText = InvokeGetProperty(oSelection, "Text");
                    if (oText != null)
                    {
                        object oRet = GetBaseOfficeObject(oText);
                        if (oRet != null)
                        {
                            retval = oRet.ToString();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ThreadHelper.WriteLogFileLineErr(ex.Message);
            }

            return retval;
        }

        /// <summary>
        /// Replaces one field in ActiveDocument with plain text and returns whether a value for it
        /// was found. The value path needs a DDE field with the data marker, bUseValue false,
        /// mergeData set and at least one dictionary. On it, the macro is resolved from dictFields,
        /// from dictCSFields in the additional-contact scope, or by GetMacro. Every other marked
        /// field is replaced by the text it showed. Non-DDE fields are flattened to their shown
        /// text only when bUseValue is true.
        /// </summary>
        private bool FlattenField( object ActiveDocument, object oField, HybridDictionary dictFields, HybridDictionary dictCSFields, MergeData mergeData, bool bUseValue )
        {
            bool found = false;

            try
            {
                if (IsFieldDDE(oField))
                {
                	// The additional-contact scope sends name and address lookups to dictCSFields.
                	// It also turns on the CONTACT1 handling and the trailing-"1" stripping below.
                	bool bIsContact1 = mergeData != null && mergeData.iScope == FormContactScope.Additional;

                    string sCodeText = getFieldCodeText(oField);

                    // IndexOf gives -1 when the 13-character marker is absent, which makes iPos
                    // 13. Adding 14 skips the marker and the one character after it, so iPos
                    // points at the macro. Example: a marker at index 10 gives iPos 24.
                    int iPos = sCodeText.IndexOf("GOLDMINE DATA", StringComparison.InvariantCultureIgnoreCase) + 14;
                    // Holds only when the marker is found at index 1 or later. Otherwise the field
                    // is left untouched and false is returned.
                    if (iPos > 14)
                    {
                        // The field must be selected first, because GetFieldTextBase and
                        // SetTextOnPage both work on the selection.
                        InvokeSelect(oField);
                        
                        // Every branch inside this block returns, so the code after it runs only
                        // when the plain-value path applies.
                        if (!bUseValue && mergeData != null)
                        {
                            if (dictFields != null || dictCSFields != null)
                            {
                                // Read before Delete, because afterwards the selection no longer
                                // shows the field's result.
                                string sOldValue = GetFieldTextBase();
                                try
                                {
                                    // A failed delete is ignored, and the replacement text is
                                    // still written at the selection.
                                    InvokeMethod(oField, "Delete", null);
                                }
                                catch
                                {
                                }

                                // iEnd is the index just before the first backslash, normally the
                                // space before a switch. With no backslash IndexOf gives -1, iEnd
                                // becomes -2, and the shown text is restored instead.
                                int iEnd = sCodeText.IndexOf("\\") - 1;
                                if (iEnd >= 0)
                                {
                                    // Takes the text from iPos up to but not including iEnd.
                                    // Example: iPos 24 and a backslash at 34 give iEnd 33 and a
                                    // 9-character macro before trimming.
                                    string sMacro = sCodeText.Substring(iPos, iEnd - iPos).Trim();
                                    // The full macro text is kept, so the expression around a
                                    // field reference can be rebuilt later with the quoted value
                                    // in its place.
                                    string sNewFieldText = sMacro;
                                    // The result only chooses which log line is written; the
                                    // branches below test the expression parts again.
                                    bool bIsXbaseString = isDbaseXpression(sMacro);

                                    if (bIsXbaseString)
                                    {
                                        ThreadHelper.WriteLogFileLine("Flattening Xbase expression " + sMacro);
                                    }
                                    else
                                    {
                                        ThreadHelper.WriteLogFileLine("Flattening " + sMacro);
                                    }

                                    string sValue = string.Empty;

                                    // hDict serves the contact-level names (CONTACT, EMAIL, TITLE
                                    // and address parts) in the ampersand branch.
                                    HybridDictionary hDict = dictFields;
                                    if (bIsContact1)
                                    {
                                        hDict = dictCSFields;
                                    }
                                    
                                    if (sMacro.IndexOf("->") > -1)
                                    {
                                        // Field reference
                                        string sFileArea = sMacro.Substring(0, sMacro.IndexOf("->"));
                                        // When the reference sits inside a function call, only the
                                        // text after the last "(" is the file area.
                                        // "UPPER(CONTACT1" gives "CONTACT1".
                                        if (sFileArea.IndexOf("(") != -1)
                                        {
                                            sFileArea = sFileArea.Substring(sFileArea.LastIndexOf("(") + 1);
                                        }

                                        // Everything after "->" is taken, including any closing
                                        // characters of an enclosing expression, and trimmed next.
                                        string sFieldName = sMacro.Substring(sMacro.IndexOf("->") + 2);
                                        // Drops the last character while any stop character
                                        // remains anywhere in the name. "CITY)" becomes "CITY",
                                        // and for "CITY, X" everything from the comma on is
                                        // removed.
                                        while (sFieldName.IndexOfAny(new char[] { ']', ')', '}', ',', ' ', '@', '\\', '/', '"' }) != -1)
                                        {
                                            sFieldName = sFieldName.Remove(sFieldName.Length - 1);
                                        }

                                        // Only in the additional-contact scope are CONTACT1
                                        // references resolved from dictCSFields first.
                                        if (bIsContact1 && sFileArea.Equals("CONTACT1", StringComparison.InvariantCultureIgnoreCase))
                                        {
                                            // A trailing "1" is removed before the lookup, so
                                            // "PHONE1" is looked up as "PHONE". Keys are compared
                                            // in upper case.
                                            if (sFieldName.EndsWith("1"))
                                            {
                                                sFieldName = sFieldName.Substring(0, sFieldName.Length - 1);
                                            }

                                            // A hit returns at once, so the general dictFields
                                            // lookup below never runs for it.
                                            if(dictCSFields.Contains(sFieldName.ToUpper()))
                                            {
                                                string sTemp = dictCSFields[sFieldName.ToUpper()].ToString();
                                                // extra is the macro with the reference removed, and
                                                // it is empty when the macro is only the reference.
                                                // "UPPER(CONTACT1->CITY)" leaves "UPPER()", which
                                                // names a listed function.
                                                string extra = sNewFieldText.Replace(sFileArea + "->" + sFieldName, string.Empty);
                                                if (!string.IsNullOrEmpty(extra) && isDbaseXpression(extra))
                                                {
                                                    // The value goes back in as a quoted string literal
                                                    // and the whole expression is evaluated. In that
                                                    // example, UPPER is applied to the stored text.
                                                    string eval = sNewFieldText.Replace(sFileArea + "->" + sFieldName, "\"" + sTemp + "\"");
                                                    sTemp = GoldMineUISystem.GetMacro(eval);
                                                }
                                                else
                                                {
                                                    // Without a surrounding expression, the value is
                                                    // reformatted only if it parses as a date.
                                                    sTemp = DetermineIfDateAndFormat(sTemp, sCodeText, sFieldName);
                                                }

                                                // The text is written at the selection, where the
                                                // deleted field was.
                                                SetTextOnPage(sTemp);
                                                
                                                return true; // We don't want to worry about general Contact.Company or whatever -> match below
                                            }
                                        }

                                        // Looked up by the upper-cased field name. When the name
                                        // is absent, the field is replaced by empty text and false
                                        // is returned.
                                        if (dictFields.Contains(sFieldName.ToUpper()))
                                        {
                                            string sTemp = dictFields[sFieldName.ToUpper()].ToString();

                                            // The field list is loaded the first time it is needed
                                            // and reused for the type check.
                                            if (GoldMineUISystem.FieldList == null)
                                            {
                                                GoldMineUISystem.ReadGMFieldsOneWayOrAnother(true);
                                            }

                                            if (GoldMineUISystem.FieldList != null)
                                            {
                                                bool bFieldIsDate = false;
                                                bool bFieldFound = false;
                                                // Finds the field's definition by case-insensitive
                                                // name to learn whether its type code is "D".
                                                foreach (GMField field in GoldMineUISystem.FieldList)
                                                {
                                                    if (field.sName.Equals(sFieldName, StringComparison.InvariantCultureIgnoreCase))
                                                    {
                                                        bFieldIsDate = field.sType == "D";
                                                        bFieldFound = true;
                                                        break;
                                                    }
                                                }

                                                // Known non-date fields keep the raw dictionary
                                                // value. Only date fields and fields missing from
                                                // the list are evaluated or formatted.
                                                if (bFieldIsDate || !bFieldFound)
                                                {
                                                    string extra = sNewFieldText.Replace(sFileArea + "->" + sFieldName, string.Empty);
                                                    if (!string.IsNullOrEmpty(extra) && isDbaseXpression(extra))
                                                    {
                                                        // An eight-character date value is formatted
                                                        // directly instead of being evaluated as an
                                                        // expression.
                                                        if (bFieldIsDate && sTemp.Length == 8)
                                                        {
                                                            sTemp = DetermineIfDateAndFormat(sTemp, sCodeText, sFieldName);
                                                        }
                                                        else
                                                        {
                                                            string eval = sNewFieldText.Replace(sFileArea + "->" + sFieldName, "\"" + sTemp + "\"");
                                                            string sCheck = GoldMineUISystem.GetMacro(eval);
                                                            // An empty evaluation result for a non-empty value
                                                            // falls back to date formatting; otherwise the
                                                            // evaluation result is the text.
                                                            if (string.IsNullOrEmpty(sCheck) && !string.IsNullOrEmpty(sTemp))
                                                            {
                                                                sTemp = DetermineIfDateAndFormat(sTemp, sCodeText, sFieldName);
                                                            }
                                                            else
                                                            {
                                                                sTemp = sCheck;
                                                            }
                                                        }
                                                    }
                                                    else
                                                    {
                                                        sTemp = DetermineIfDateAndFormat(sTemp, sCodeText, sFieldName);
                                                    }
                                                }
                                            }
                                            else
                                            {
                                                // Without a field list, the same expression-or-date
                                                // handling runs with no type check.
                                                string extra = sNewFieldText.Replace(sFileArea + "->" + sFieldName, string.Empty);
                                                if (!string.IsNullOrEmpty(extra) && isDbaseXpression(extra))
                                                {
                                                    string eval = sNewFieldText.Replace(sFileArea + "->" + sFieldName, "\"" + sTemp + "\"");
                                                    sTemp = GoldMineUISystem.GetMacro(eval);
                                                }
                                                else
                                                {
                                                    sTemp = DetermineIfDateAndFormat(sTemp, sCodeText, sFieldName);
                                                }
                                            }

                                            // A null result writes nothing, so the field is simply
                                            // removed.
                                            if (sTemp != null)
                                            {
                                                SetTextOnPage(sTemp);
                                            }

                                            // found is true whenever the name is in dictFields,
                                            // even if the written text is empty.
                                            found = true;
                                        }
                                        else
                                        {
                                            SetTextOnPage(string.Empty);
                                        }

                                        return found;
                                    }
                                    else if (sMacro.IndexOf("&") != -1)
                                    {
                                        // Takes the text from the first "&" to the end.
                                        // "UPPER(&City)" gives "&City)", which the next loop trims
                                        // to "&City".
                                        string sAmpMacro = sMacro.Substring(sMacro.IndexOf("&"));
                                        while (sAmpMacro.IndexOfAny(new char[] { ']', ')', '}', ',', ' ', '@', '\\', '/', '"' }) != -1)
                                        {
                                            sAmpMacro = sAmpMacro.Remove(sAmpMacro.Length - 1);
                                        }

                                        string sText = string.Empty;
                                        // Dictionary keys omit the leading "&", so "&CITY" is
                                        // looked up as "CITY". The dictFields check decides the
                                        // branch even in the additional-contact scope.
                                        if (dictFields.Contains(sAmpMacro.ToUpper().Substring(1)))
                                        {
                                            if (bIsContact1)
                                            {
                                                // In that scope a trailing "1" is dropped except
                                                // from "&ADDRESS1", so "&PHONE1" reads "PHONE" from
                                                // dictCSFields. A missing key leaves empty text, but
                                                // found is still true.
                                                if (sAmpMacro.EndsWith("1") && !sAmpMacro.Equals("&ADDRESS1", StringComparison.InvariantCultureIgnoreCase))
                                                {
                                                    sAmpMacro = sAmpMacro.Substring(0, sAmpMacro.Length - 1);
                                                }

                                                if (dictCSFields.Contains(sAmpMacro.ToUpper().Substring(1)))
                                                {
                                                    sText = dictCSFields[sAmpMacro.ToUpper().Substring(1)].ToString();
                                                }
                                            }
                                            else
                                            {
                                                sText = dictFields[sAmpMacro.ToUpper().Substring(1)].ToString();
                                            }
                                            found = true;
                                        }
                                        else if (sAmpMacro.Equals("&EmailAddress", StringComparison.InvariantCultureIgnoreCase))
                                        {
                                            // A missing EMAIL entry leaves empty text but still
                                            // counts as found.
                                            if (hDict.Contains("EMAIL"))
                                            {
                                                sText = hDict["EMAIL"].ToString();
                                            }
                                            found = true;
                                        }
                                        else if (sAmpMacro.Equals("&FirstName", StringComparison.InvariantCultureIgnoreCase) || (bIsContact1 && sAmpMacro.Equals("&Dear", StringComparison.InvariantCultureIgnoreCase)))
                                        {
                                            // The first name is the CONTACT text before its first
                                            // space, or the whole text when it has no space.
                                            // "&Dear" maps here only in the additional-contact
                                            // scope.
                                            string sName = hDict["CONTACT"].ToString();
                                            string sNewInfo = sName;

                                            if (sName.IndexOf(" ") != -1)
                                            {
                                                sNewInfo = sName.Substring(0, sName.IndexOf(" ")).Trim();
                                            }

                                            sText = sNewInfo;
                                            found = true;
                                        }
                                        else if (sAmpMacro.Equals("&LastName", StringComparison.InvariantCultureIgnoreCase))
                                        {
                                            string sName = hDict["CONTACT"].ToString();
                                            string sNewInfo = sName;

                                            // The last name is everything after the first space,
                                            // so a three-word contact "A B C" gives "B C".
                                            if (sName.IndexOf(" ") != -1)
                                            {
                                                sNewInfo = sName.Substring(sName.IndexOf(" ") + 1).Trim();
                                            }

                                            sText = sNewInfo;
                                            found = true;
                                        }
                                        else if (sAmpMacro.Equals("&LastFirstName", StringComparison.InvariantCultureIgnoreCase))
                                        {
                                            string sName = hDict["CONTACT"].ToString();
                                            string sNewInfo = sName;

                                            // With a space and both parts non-empty, "A B" becomes
                                            // "B, A". Otherwise the whole CONTACT text is used.
                                            if (sName.IndexOf(" ") != -1)
                                            {
                                                string sLN = sName.Substring(sName.IndexOf(" ") + 1).Trim();
                                                string sFN = sName.Substring(0, sName.IndexOf(" ")).Trim();
                                                if (!string.IsNullOrEmpty(sFN) && !string.IsNullOrEmpty(sLN))
                                                {
                                                    sNewInfo = sLN + ", " + sFN;
                                                }
                                            }

                                            sText = sNewInfo;
                                            found = true;
                                        }
                                        else if (sAmpMacro.Equals("&Signature", StringComparison.InvariantCultureIgnoreCase))
                                        {
                                            // UpdateSig works on the document itself. sText stays
                                            // empty and found stays false, so the field's place
                                            // gets empty text.
                                            UpdateSig(ActiveDocument);
                                        }
                                        else if(sAmpMacro.IndexOf("Address", StringComparison.InvariantCultureIgnoreCase) != -1 ||
                                            sAmpMacro.Equals("&CityStateZip", StringComparison.InvariantCultureIgnoreCase))
                                        {
                                            // Builds a multi-line block. Name lines are added for
                                            // macros containing NAME. Address lines are added
                                            // unless the macro is "&CityStateZip". City, state,
                                            // zip and country are added unless it is exactly
                                            // "&Address".
                                            string sNewInfo = string.Empty;

                                            if (sAmpMacro.IndexOf("NAME", StringComparison.InvariantCultureIgnoreCase) != -1)
                                            {
                                                string sContact = hDict["CONTACT"].ToString();
                                                // Company always comes from dictFields, while
                                                // contact, title and address parts come from hDict.
                                                string sCompany = dictFields["COMPANY"].ToString();
                                                if (!string.IsNullOrEmpty(sContact))
                                                {
                                                    sNewInfo += sContact + "\n";
                                                }

                                                if (!string.IsNullOrEmpty(sCompany))
                                                {
                                                    sNewInfo += sCompany + "\n";
                                                }

                                                if (sAmpMacro.IndexOf("TITLE", StringComparison.InvariantCultureIgnoreCase) != -1)
                                                {
                                                    string sTitle = hDict["TITLE"].ToString().Trim();
                                                    if (!string.IsNullOrEmpty(sTitle))
                                                    {
                                                        sNewInfo += sTitle + "\n";
                                                    }
                                                }
                                            }

                                            if (!sAmpMacro.Equals("&CityStateZip", StringComparison.InvariantCultureIgnoreCase))
                                            {
                                                // ADDRESS1 to ADDRESS3 each get their own line, and
                                                // only when non-empty.
                                                string sAddress1 = hDict["ADDRESS1"].ToString();
                                                string sAddress2 = hDict["ADDRESS2"].ToString();
                                                string sAddress3 = hDict["ADDRESS3"].ToString();

                                                if (!string.IsNullOrEmpty(sAddress1))
                                                {
                                                    sNewInfo += sAddress1 + "\n";
                                                }

                                                if (!string.IsNullOrEmpty(sAddress2))
                                                {
                                                    sNewInfo += sAddress2 + "\n"; ;
                                                }

                                                if (!string.IsNullOrEmpty(sAddress3))
                                                {
                                                    sNewInfo += sAddress3 + "\n";
                                                }
                                            }

                                            if (!sAmpMacro.Equals("&Address", StringComparison.InvariantCultureIgnoreCase))
                                            {
                                                string sCity = hDict["CITY"].ToString();
                                                string sState = hDict["STATE"].ToString();
                                                string sZip = hDict["ZIP"].ToString();
                                                string sCountry = hDict["COUNTRY"].ToString();

                                                // City is followed by ", " and state by " ", so a
                                                // missing part simply drops out. With no state the
                                                // line is the city, a comma, a space and the zip.
                                                if (!string.IsNullOrEmpty(sCity))
                                                {
                                                    sNewInfo += sCity;
                                                    sNewInfo += ", ";
                                                }

                                                if (!string.IsNullOrEmpty(sState))
                                                {
                                                    sNewInfo += sState;
                                                    sNewInfo += " ";
                                                }

                                                if (!string.IsNullOrEmpty(sZip))
                                                {
                                                    sNewInfo += sZip + "\n";
                                                }

                                                // Country is added only for the full address forms,
                                                // never for "&CityStateZip".
                                                if (!sAmpMacro.Equals("&CityStateZip", StringComparison.InvariantCultureIgnoreCase) &&
                                                    !string.IsNullOrEmpty(sCountry))
                                                {
                                                    sNewInfo += sCountry;
                                                }
                                            }

                                            // Strips the newlines left by the last appended part,
                                            // so the block ends on its text.
                                            while (sNewInfo.EndsWith("\n"))
                                            {
                                                sNewInfo = sNewInfo.Substring(0, sNewInfo.Length - 1);
                                            }

                                            sText = sNewInfo;

                                            found = true;
                                        }
                                        else
                                        {
                                            // Any other macro goes to the evaluator, and found is
                                            // true only for a non-empty result.
                                            sValue = GoldMineUISystem.GetMacro(sAmpMacro);

                                            if (!string.IsNullOrEmpty(sValue))
                                            {
                                                found = true;
                                                sText = sValue;
                                            }
                                        }

                                        // Text around the ampersand macro forms an expression. The
                                        // macro is replaced by its quoted value and the whole text
                                        // evaluated.
                                        string extra = sNewFieldText.Replace(sAmpMacro, string.Empty);
                                        if (!string.IsNullOrEmpty(extra) && isDbaseXpression(extra))
                                        {
                                            string sPrev = sText;
                                            string eval = sNewFieldText.Replace(sAmpMacro, "\"" + sText + "\"");

                                            sText = GoldMineUISystem.GetMacro(eval);
                                            // When the evaluated text equals the value ignoring
                                            // case, the value's original casing is kept.
                                            if (sText.Equals(sPrev, StringComparison.InvariantCultureIgnoreCase))
                                                sText = sPrev;
                                        }
                                        else
                                        {
                                            // sAmpMacro is passed as the code text, and the
                                            // trimming loop already removed any backslash from it.
                                            // A date value therefore gets the WDATE rule only if
                                            // the macro contains WDATE, and the short date form
                                            // otherwise.
                                            sText = DetermineIfDateAndFormat(sText, sAmpMacro, sAmpMacro);
                                        }

                                        // The ampersand path always writes its text, empty when
                                        // nothing matched.
                                        SetTextOnPage(sText);
                                        return found;
                                    }
                                    else
                                    {
                                        // With no reference and no ampersand, the whole macro is
                                        // evaluated either way, since extra is the full macro
                                        // text. found stays false on this path.
                                        string extra = sNewFieldText;
                                        if (!string.IsNullOrEmpty(extra) && isDbaseXpression(extra))
                                        {
                                            sValue = GoldMineUISystem.GetMacro(extra);
                                        }
                                        else
                                        {
                                            sValue = GoldMineUISystem.GetMacro(sMacro);
                                        }

                                        SetTextOnPage(sValue);
                                        return found;
                                    }
                                }
                                else
                                {
                                    // Without a switch in the code text, the field is flattened to
                                    // the text it showed before it was deleted.
                                    SetTextOnPage(sOldValue);
                                    return found;
                                }
                            }
                        }

                        // Reached when bUseValue is true, mergeData is null or both dictionaries
                        // are null. The field is replaced by what it currently shows.
                        string sOldText = GetFieldTextBase();

                        // we want the value instead to avoid the RALRAVEL Data blah blah.

                        try
                        {
                            InvokeMethod(oField, "Delete", null);
                        }
                        catch
                        {
                        }

                        // Used only to log the macro together with the text that is kept.
                        int iEndPos = sCodeText.IndexOf("\\") - 1;

                        if (iEndPos >= 0)
                        {
                            string sMacro = sCodeText.Substring(iPos, iEndPos - iPos).ToUpper().Trim();
                            ThreadHelper.WriteLogFileLine("Flattening " + sMacro + " to value " + sOldText);
                        }

                        SetTextOnPage(sOldText);
                    }
                }
                else
                {
                    // Non-DDE fields are flattened only when bUseValue is true and they have field
                    // code text. found stays false.
                    if (bUseValue && oField != null)
                    {
                        InvokeSelect(oField);

                        string s = getFieldCodeText(oField);
                        if (!string.IsNullOrEmpty(s))
                        {
                            string sOldText = GetFieldTextBase();

                            // we want the value instead to avoid the RALRAVEL Data blah blah.
                            
                            try
                            {
                                InvokeMethod(oField, "Delete", null);
                            }
                            catch
                            {
                            }
                            
                            SetTextOnPage(sOldText);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The found value so far is returned, and the field may already have been deleted
                // at that point.
                ThreadHelper.LogException(ex);
            }

            return found;
        }

        /// <summary>
        /// Reformats sVal as a date when it parses as one and returns it unchanged otherwise,
        /// including when anything throws. The output form comes from sWordFieldCode: a "\@"
        /// picture switch, a WDATE call, or else the short date.
        /// </summary>
        private string DetermineIfDateAndFormat(string sVal, string sWordFieldCode, string sGMFieldName)
        {
            string retVal = sVal;
            try
            {
                DateTime dt;
                // IsAllNumbers guards the integer conversions. An impossible month or day makes
                // the DateTime constructor throw, and sVal is returned.
                if (sVal.Length == 8 && IsAllNumbers(sVal))
                {
                    // Eight digits are read as a four-digit year, a two-digit month and a
                    // two-digit day.
                    dt = new DateTime(Convert.ToInt32(sVal.Substring(0, 4)), Convert.ToInt32(sVal.Substring(4, 2)), Convert.ToInt32(sVal.Substring(6)));
                }
                else
                {
                    try
                    {
                        // Other text is parsed with the current culture, and unparseable text
                        // returns sVal at once.
                        dt = Convert.ToDateTime(sVal);
                    }
                    catch
                    {
                        return retVal;
                    }
                }

                // The picture format is the text between the first pair of double quotes after the
                // field name, used as a custom DateTime.ToString pattern. A code holding the name
                // then \@ "MMMM d" gives the pattern MMMM d.
                if (sWordFieldCode.IndexOf("\\@") > -1)
                {
                    //New Date ( \*MERGEFORMAT @ "MMMM dd',' yy" ) 
                    int iPos = sWordFieldCode.ToUpper().IndexOf(sGMFieldName) + (sGMFieldName.Length + 1);
                    if (iPos > 0)
                    {
                        string sDateFormat = sWordFieldCode.Substring(iPos);
                        sDateFormat = sDateFormat.Substring(sDateFormat.IndexOf("\"") + 1);
                        sDateFormat = sDateFormat.Substring(0, sDateFormat.IndexOf("\""));
                        retVal = dt.ToString(sDateFormat);
                    }
                }
                else if (sWordFieldCode.ToUpper().IndexOf("WDATE") != -1)
                {
                    //New Date ( \*MERGEFORMAT  WDATE(TODAY(),1) )
                    int iPos = sWordFieldCode.ToUpper().IndexOf(sGMFieldName) + (sGMFieldName.Length + 1);
                    if (iPos > 0)
                    {
                        // Takes the text after the field name up to the first ")" and keeps what
                        // follows its first comma. Only the digits of that text are then kept.
                        // With no digits, Convert.ToInt32 throws and sVal is returned.
                        string sDateFormat = sWordFieldCode.Substring(iPos);
                        int iEnd = sDateFormat.IndexOf(")");
                        sDateFormat = sDateFormat.Substring(0, iEnd);
                        if (sDateFormat.IndexOf(',') > -1)
                        {
                            sDateFormat = sDateFormat.Substring(sDateFormat.IndexOf(',') + 1);
                        }

                        String sDigits = string.Empty;
                        foreach (char c in sDateFormat.ToCharArray())
                        {
                            if ("0123456789".IndexOf(c) != -1)
                            {
                                sDigits += c;
                            }
                        }
                        sDateFormat = sDigits;
                        int iVal = Convert.ToInt32(sDateFormat);
                        // Folds the style number into 1 to 3 by subtracting 3; 7 becomes 4 and
                        // then 1. So 1, 4 and 7 give the weekday abbreviation plus short date, 3,
                        // 6 and 9 the long date, and 2, 5, 8 or 0 the short date.
                        while (iVal >= 4)
                        {
                            iVal -= 3;
                        }
                        switch (iVal)
                        {
                            case 1:
                                retVal = dt.ToString("ddd") + ", " + dt.ToShortDateString();
                                break;
                            case 3:
                                // Long and short date patterns follow the current culture.
                                retVal = dt.ToLongDateString();
                                break;
                            default:
                                retVal = dt.ToShortDateString();
                                break;
                        }
                    }
                    else
                    {
                        retVal = dt.ToShortDateString();
                    }
                }
                else
                {
                    //General Date
                    retVal = dt.ToShortDateString();
                }
            }
            catch
            {
            }

            return retVal;
        }

        /// <summary>
        /// Removes every case-insensitive occurrence of sValue, together with the rest of that
        /// switch up to the next backslash. "\* MERGEFORMAT \* CHARFORMAT" with sValue "\*
        /// CHARFORMAT" matches at index 15. No backslash follows, so the result is "\* MERGEFORMAT
        /// " with a trailing space.
        /// </summary>
        private string removeCodeValue(string sTarget, string sValue)
        {
            string retval = sTarget;
            int iStartPos = 0;
            while (iStartPos != -1)
            {
                // Each pass searches the shortened string from the start, so the loop ends only
                // when no occurrence remains.
                iStartPos = retval.IndexOf(sValue, StringComparison.InvariantCultureIgnoreCase);
                if (iStartPos != -1)
                {
                    // At index 0, the offset is found in the string after the first character but
                    // applied to the whole string. The cut therefore starts one character before
                    // the next backslash, normally a space that Trim removes; "\T \* X" becomes
                    // "\* X".
                    if (iStartPos == 0)
                    {
                        int iEndPos = retval.Substring(iStartPos + 1).IndexOf("\\");
                        if (iEndPos != -1)
                        {
                            retval = retval.Substring(iEndPos).Trim();
                        }
                        else
                        {
                            retval = string.Empty;
                        }
                    }
                    else
                    {
                        // The character just before the match, normally its separating space, is
                        // dropped along with the left part.
                        string L = retval.Substring(0, iStartPos - 1).Trim();
                        string R = retval.Substring(iStartPos);

                        // Adding one makes the offset relative to the match, so R starts at the
                        // next backslash. With none, everything from the match on is dropped.
                        int iEndPos = retval.Substring(iStartPos + 1).IndexOf("\\") + 1;

                        if (iEndPos > 0)
                        {
                            R = R.Substring(iEndPos);
                        }
                        else
                        {
                            R = string.Empty;
                        }

                        retval = L + " " + R.Trim();
                    }
                }
            }

            return retval;
        }

        /// <summary>
        /// Replaces a DDE field holding the data marker with a Word merge field named by the
        /// mapping for sFormNo, keeping switches except CHARFORMAT and \T. Returns true when a
        /// merge field is added, or when no mapping exists and the application version is 11.0 or
        /// later. On older versions without a mapping, the document stops being a merge document
        /// and false is returned.
        /// </summary>
        private bool convertFieldForMultipleMerge(object ActiveDocument, string sFormNo, object oField )
        {
            ThreadHelper.WriteLogFileLine("Entering convertFieldForMultipleMerge");

            bool found = false;

            try
            {
                if (IsFieldDDE(oField))
                {
                    InvokeSelect(oField);

                    string sCodeText = getFieldCodeText(oField);

                    // Same marker arithmetic as in FlattenField: only a marker at index 1 or later
                    // passes the check.
                    int iPos = sCodeText.IndexOf("GOLDMINE DATA", StringComparison.InvariantCultureIgnoreCase) + 14;

                    if (iPos > 14)
                    {
                        int iEnd = sCodeText.IndexOf("\\") - 1;

                        // A code without a backslash switch holds the macro up to its end.
                        if (iEnd < 0) iEnd = sCodeText.TrimEnd().Length;
                        // The macro is upper-cased before the form lookup.
                        string sMacro = sCodeText.Substring(iPos, iEnd - iPos).ToUpper();

                        // The suffix starts just before the first backslash and carries the
                        // field's switches over to the new field.
                        string suffix = sCodeText.Substring(iEnd).Trim();

                        try
                        {
                            // Both switches are removed before the suffix is reused, and any
                            // exception drops all switches.
                            suffix = removeCodeValue(suffix, "\\* CHARFORMAT");
                            suffix = removeCodeValue(suffix, "\\T");
                            suffix.Trim();
                        }
                        catch
                        {
                            suffix = string.Empty;
                        }

                        // A null or empty result means the form has no mapping for this macro.
                        string sWordField = GoldMineUISystem.FormGetFieldName(sFormNo, sMacro);

                        if (sWordField != null && sWordField.Length > 0)
                        {
                            // Name and switches are joined by a space and trimmed, so an empty
                            // suffix leaves just the name.
                            sWordField = sWordField + " " + suffix;
                            sWordField = sWordField.Trim();
                        }

                        if (sWordField == null || sWordField.Length == 0)
                        {
                            // Without a mapping, four known macros are looked up again by their
                            // mixed-case spelling. The fax macro's name comes from settings.
                            if (sMacro.Equals("&AccountNo", StringComparison.InvariantCultureIgnoreCase))
                            {
                                // we have a special combo field of account no + record key. see if they have defined it properly.
                                sWordField = GoldMineUISystem.FormGetFieldName(sFormNo, "&AccountNo");
                                if (sWordField != null && sWordField.Length > 0)
                                {
                                    sWordField = sWordField + " " + suffix;
                                    sWordField = sWordField.Trim();
                                }
                            }
                            else if (sMacro.Equals(Settings.Default.FaxNumberMacro, StringComparison.InvariantCultureIgnoreCase))
                            {
                                sWordField = GoldMineUISystem.FormGetFieldName(sFormNo, Settings.Default.FaxNumberMacro);
                                if (sWordField != null && sWordField.Length > 0)
                                {
                                    sWordField = sWordField + " " + suffix;
                                    sWordField = sWordField.Trim();
                                }
                            }
                            else if (sMacro.Equals("&Contact", StringComparison.InvariantCultureIgnoreCase))
                            {
                                sWordField = GoldMineUISystem.FormGetFieldName(sFormNo, "&Contact");
                                if (sWordField != null && sWordField.Length > 0)
                                {
                                    sWordField = sWordField + " " + suffix;
                                    sWordField = sWordField.Trim();
                                }
                            }
                            else if (sMacro.Equals("&Company", StringComparison.InvariantCultureIgnoreCase))
                            {
                                sWordField = GoldMineUISystem.FormGetFieldName(sFormNo, "&Company");
                                if (sWordField != null && sWordField.Length > 0)
                                {
                                    sWordField = sWordField + " " + suffix;
                                    sWordField = sWordField.Trim();
                                }
                            }
                        }

                        if (sWordField == null || sWordField.Trim().Length == 0)
                        {
                            // Still no name: on version 11.0 or later, the field stays as it is
                            // and true is returned.
                            if (GetAppVersion() >= 11.0)
                            {
                                // Word 2003 or later
                                found = true;
                            }
                            else
                            {
                                // Older versions bring Word forward in a normal window and turn
                                // the document into a plain document.
                                WordActivate();
                                InvokeAppSetProperty("WindowState", new object[] { Microsoft.Office.Interop.Word.WdWindowState.wdWindowStateNormal });

                                object mailMergeObj = InvokeGetProperty(ActiveDocument, "MailMerge");
                                // assume that they don't want this field to be converted.
                                // set the doc to NormalDocument instead of MergeLetter
                                InvokeSetProperty(mailMergeObj, "MainDocumentType", new object[] { Microsoft.Office.Interop.Word.WdMailMergeMainDocType.wdNotAMergeDocument });
                            }
                            return found;
                        }

                        // The field is selected again so the new field is added over its range.
                        InvokeSelect(oField);

                        object oOptions = InvokeAppGetProperty("Options");

                        // Options belongs to the application, so these settings apply beyond this
                        // document.
                        InvokeSetProperty(oOptions, "ReplaceSelection", true);
                        InvokeSetProperty(oOptions, "AutoFormatApplyBulletedLists", true);

                        object oSelection = InvokeAppSelection();
                        object oRange = InvokeRange(oSelection);

                        object oFields = InvokeFields(ActiveDocument);
                        // The Fields.Add arguments are range, field type, text and
                        // PreserveFormatting. The text is the merge-field name followed by the
                        // kept switches, and the field replaces the selected range.
                        InvokeAdd(oFields, new Object[] { oRange, Microsoft.Office.Interop.Word.WdFieldType.wdFieldMergeField, sWordField, true });

                        found = true;
                    }
                }
            }
            catch (Exception ex)
            {
                ThreadHelper.LogException(ex);
            }

            ThreadHelper.WriteLogFileLine("Exiting convertFieldForMultipleMerge with " + found.ToString());
            return found;
        }

        /// <summary>
        /// Marks the document saved and then closes it with SaveChanges false, so Word shows no
        /// save prompt. Errors are logged.
        /// </summary>
        public void CloseDoc(object ActiveDocument)
        {
            try
            {
                InvokeSetProperty(ActiveDocument, "Saved", true);
                InvokeMethod(ActiveDocument, "Close", new Object[] { false, missing, missing });
            }
            catch (Exception ex)
            {
                ThreadHelper.LogException(ex);
            }
        }

        /// <summary>
        /// Closes every unsaved, blank document and then adds a new document based on
        /// mergeData.sGMFile. Returns the new document, or null when any step throws. The ref
        /// parameter is only read.
        /// </summary>
        private object OpenTheDoc( ref MergeData mergeData )
        {
            object doc = null;

            try
            {
                // If GMW was closed earlier without closing the FORM LETTER, there is a problem. Documents.Add will return the first
                // unchanged doc instead of this new FORM LETTER, which last I tested was left in the docs list, unchanged. So
                // here, just to be safe, we close any blank, empty documents.
                object dcol = InvokeAppGetProperty("Documents");

                int iDocs = Convert.ToInt32(GetBaseOfficeObject(InvokeGetProperty(dcol, "Count")));

                // Iterates with a 1-based index because Word collections start at 1, from the last
                // document down, so closing one does not shift the documents still to be checked.
                for (int i = iDocs; i >= 1; i--)
                {
                    object oDoc = InvokeItem(dcol, i);
                    
                    string sDocPath = Convert.ToString(GetBaseOfficeObject(InvokeGetProperty(oDoc, "Path")));

                    // An empty Path means the document has never been saved; saved documents are
                    // never closed here.
                    if (string.IsNullOrEmpty(sDocPath))
                    {
                        // Not yet saved. Check for 0 words or \r char
                        bool bCloseIt = false;

                        try
                        {
                            // Blank means no words, or one word that is only a paragraph or line
                            // break. A document whose words cannot be read is closed as well.
                            object oContents = InvokeGetProperty(oDoc, "Words");
                            int iTotal = Convert.ToInt32(GetBaseOfficeObject(InvokeGetProperty(oContents, "Count")));
                            if (iTotal == 1)
                            {
                                object oText = InvokeGetProperty(oContents, "First");

                                string sText = Convert.ToString(GetBaseOfficeObject(InvokeGetProperty(oText, "Text")));
                                if (sText.Equals("\r") || sText.Equals("\n"))
                                {
                                    bCloseIt = true;
                                }
                            }
                            else if (iTotal == 0)
                            {
                                bCloseIt = true;
                            }
                        }
                        catch (Exception ex1)
                        {
                            ThreadHelper.LogException(ex1);
                            bCloseIt = true;
                        }

                        if (bCloseIt)
                        {
                            // Closed without saving, so no prompt appears.
                            InvokeMethod(oDoc, "Close", new Object[] { false, missing, missing });
                        }
                    }
                }

                // The Documents.Add arguments are template, NewTemplate, DocumentType and Visible,
                // so the new document is visible and based on the merge file.
                doc = InvokeAdd(dcol, new Object[] { mergeData.sGMFile, missing, missing, true });
            }
            catch (Exception ex)
            {
                ThreadHelper.LogException(ex);
            }
            return doc;
        }
    }
}
