/*
 * Static helper for the Office add-in: file logging with caller locations, encryption of stored
 * settings, calls marshalled onto WinForms controls through emitted delegate types, and checks on
 * whether the GM application can be used under Windows elevation. SafeToInitGMAPI and its silent
 * variant rely on areElevationLevelsMatching, which is built on getElevationTypeTokens and
 * IsGMRunning. When this process is fully elevated and GM is absent, StartGMElevated launches GM,
 * may log in with saved credentials, and waits for its window. IsGMRunning also saves the running
 * executable's path into Properties.Settings. Logging writes only to a file that already exists.
 */
using Microsoft.Office.Interop.Excel;
using Microsoft.Office.Interop.Word;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Xml;

namespace RallaZa
{
    sealed class ThreadHelper
    {
        public ThreadHelper() { }

        public const string gmInfo1 = "gmInfo1";
        /// <summary>
        /// Passphrase whose MD5 hash is the TripleDES key for Encrypt and Decrypt; changing it
        /// means previously stored values no longer decrypt to their original text.
        /// </summary>
        private const string CryptoKey = "CRYPTO_KEY_PLACEHOLDER";

        [DllImport("user32.dll")]
        public static extern bool SetForegroundWindow(IntPtr hWnd);
        [DllImport("user32.dll")]
        public static extern bool SetWindowPos(IntPtr hWnd, int hWndInsertAfter, int X, int Y, int cx, int cy, uint uFlags);

        /// <summary>
        /// Win32 insert-after values and flags for SetWindowPos; flags combine by OR, e.g.
        /// SWP_NOSIZE | SWP_NOMOVE = 0x0003 keeps the window's size and position while changing its
        /// z-order.
        /// </summary>
        public const int HWND_TOP = 0;
        public const int HWND_BOTTOM = 1;
        public const uint SWP_NOSIZE = 0x0001,
                         SWP_NOMOVE = 0x0002,
                         SWP_SHOWWINDOW = 0x0040;
        /// <summary>
        /// SetLastError lets a failed call's error code be read afterwards with
        /// Marshal.GetLastWin32Error.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool GetWindowRect(IntPtr hWnd, out RECT lpRect);

        /// <summary>
        /// Declared before SAPPTITLE because static field initializers run in textual order, and
        /// SAPPTITLE's initializer reads this through GetResourceText.
        /// </summary>
        public static RalraVelOfficeResources.GMResources g_Resource = new RalraVelOfficeResources.GMResources();
        public static bool AreUDFsAvailable = false;
        /// <summary>
        /// In-memory copy of every message passed to LogException; it grows for the life of the
        /// process whether or not the log file exists.
        /// </summary>
        public static StringBuilder sbLog = new StringBuilder();
        /// <summary>
        /// Application title, read from resources once during type initialization.
        /// </summary>
        public static string SAPPTITLE = GetResourceText("txtApplicationTitle");
        /// <summary>
        /// Lock object that serializes every call to Invoke.
        /// </summary>
        private static object lk = new object();

        public static bool IsListenerRegistered = false;

        /// <summary>
        /// Single-argument overload: wraps arg in a one-element array, so a null arg becomes {null}
        /// and is logged with no argument text.
        /// </summary>
        public static void WriteInvoke(string sType, object obj, string sCall, object arg, object oRet)
        {
            object[] param = new object[] { arg };
            WriteInvoke(sType, obj, sCall, param, oRet);
        }

        /// <summary>
        /// Adds a trailing separator only to paths of existing directories. It uses a backslash
        /// when the path already contains one and a forward slash otherwise, so an existing a\b
        /// becomes a\b\ and an existing dir/sub becomes dir/sub/. Null, empty, file and nonexistent
        /// paths come back unchanged.
        /// </summary>
        public static string FixPath(string sPath)
        {
            string THEPATH = sPath;
            if (!String.IsNullOrEmpty(THEPATH))
            {
                if (Directory.Exists(THEPATH))
                {
                    if (!THEPATH.EndsWith("\\") && !THEPATH.EndsWith("/"))
                    {
                        if (THEPATH.Contains("\\"))
                            THEPATH += "\\";
                        else
                            THEPATH += "/";
                    }
                }
            }
            return THEPATH;
        }

        /// <summary>
        /// Builds one trace line for a call on obj. An object whose runtime type name contains
        /// OfficeObject is shown by its sInternalName and wrapped obj, and anything else by
        /// ToString. With two or more args the whole list is shown in braces, and the first
        /// argument, if non-null, is then appended as well; with exactly one, only that argument is
        /// shown. oRet is described the same way as obj, or as null.
        /// </summary>
        public static void WriteInvoke(string sType, object obj, string sCall, object[] args, object oRet)
        {
            string sMessage = "Invoke " + sType + ": \"";
            // obj must not be null, because GetType is called on it unguarded.
            if (obj.GetType().ToString().IndexOf("OfficeObject", StringComparison.InvariantCultureIgnoreCase) > -1)
            {
                OfficeObject oo = (OfficeObject)obj;
                sMessage += oo.sInternalName + "\" (" + (oo.obj != null ? oo.obj.ToString() : "null") + ") call \"" + sCall + "\"";
            }
            else
                sMessage += obj.ToString() + "\" call \"" + sCall + "\"";

            if (args != null)
            {
                if (args.Length > 1)
                {
                    sMessage += " with args {";
                    foreach (object o in args)
                    {
                        if (o != null)
                            sMessage += "\"" + o.ToString() + "\", ";
                        else
                            sMessage += "null, ";
                    }
                    // Removes the trailing ", " after the last element, so args {1, null} give
                    // {"1", null}; the first argument "1" is then appended as well.
                    sMessage = sMessage.Remove(sMessage.Length - 2);
                    sMessage += "}";
                }
                if (args.Length > 0 && args[0] != null)
                    sMessage += " with argument \"" + args[0].ToString() + "\"";
            }
            if (oRet != null)
            {
                if (oRet.GetType().ToString().IndexOf("OfficeObject", StringComparison.InvariantCultureIgnoreCase) == -1)
                    sMessage += " returns \"" + oRet.ToString() + "\"";
                else
                {
                    OfficeObject oo = (OfficeObject)oRet;
                    sMessage += " returns \"" + oo.sInternalName + "\" (" + (oo.obj != null ? oo.obj.ToString() : "null") + ")";
                }
            }
            else
                sMessage += " returns null";
            WriteLogFileLine(sMessage);
        }

        /// <summary>
        /// Log file path; both writers append to it only when it already exists, so creating the
        /// file switches logging on.
        /// </summary>
        public static string sPathToOutput = "c:\\officelink.txt";

        /// <summary>
        /// Appends one error block framed by two 40-character '=' rules and stamped with the
        /// current UTC time; any failure while opening or writing is swallowed.
        /// </summary>
        public static void WriteLogFileLineErr(string sMessage)
        {
            if (System.IO.File.Exists(sPathToOutput))
            {
                TextWriter tw = null;
                try
                {
                    tw = new StreamWriter(sPathToOutput, true);
                    string sBuilder = new string('=', 40) + "\n" + DateTime.Now.ToUniversalTime() + " - " + sMessage + "\n" + new string('=', 40) + "\n";
                    tw.WriteLine(sBuilder);
                    tw.Close();
                }
                catch (Exception e)
                {
                    // Assume the file was in use or something, don't care, just dump out and don't log.  
                }
            }
        }

        public static void WriteLogFileLine(string sMessage)
        {
            if (System.IO.File.Exists(sPathToOutput))
            {
                try
                {
                    string sPrepend = string.Empty;
                    string s = Assembly.GetCallingAssembly().Location.ToLower().Replace(".dll", ".pdb");
                    if (System.IO.File.Exists(s))
                    {
                        try
                        {
                            // Frame 1 is the caller of this method; true requests file and line
                            // information, which is only present with symbols.
                            StackFrame st = new StackFrame(1, true);
                            string _s = st.GetFileName();
                            _s = _s.Substring(_s.LastIndexOfAny(new char[] { '/', '\\' }) + 1);
                            _s = _s.Substring(0, _s.LastIndexOf("."));
                            sPrepend = _s + "(" + st.GetFileLineNumber().ToString() + ", " + st.GetFileColumnNumber().ToString() + ")\t";
                        }
                        catch (Exception ex)
                        {
                            // No biggee
                        }
                    }

                    TextWriter tw = new StreamWriter(sPathToOutput, true);
                    tw.WriteLine(DateTime.Now.ToUniversalTime().ToString() + " - Thread  - " + Thread.CurrentThread.ManagedThreadId.ToString() + (Thread.CurrentThread.Name != string.Empty ? " (" + Thread.CurrentThread.Name + ")" : "") + " - " + sPrepend + sMessage);
                    tw.Close();
                }
                catch (Exception e)
                {
                }
            }
        }

        [DllImport("User32", EntryPoint = "IsWindowVisible")]
        static extern int IsWindowVisible(IntPtr hwnd);

        [DllImport("User32", EntryPoint = "FindWindowA", CharSet = CharSet.Ansi, ExactSpelling = true, SetLastError = true)]
        public static extern IntPtr FindWindowA(string lpClassName, string lpWindowName);

        /// <summary>
        /// Logs a cast failure together with a related exception. The shape matches
        /// LogException(Exception), but the second exception's lines are indented by two tabs
        /// beneath the first. The text goes both to WriteLogFileLineErr and to sbLog.
        /// </summary>
        public static void LogException(InvalidCastException ice, Exception e)
        {
            string sBuilder = string.Empty;
            string s = Assembly.GetCallingAssembly().Location.ToLower().Replace(".dll", ".pdb");
            if (System.IO.File.Exists(s))
            {
                try
                {
                    StackFrame st = new StackFrame(1, true);
                    string _s = st.GetFileName();
                    _s = _s.Substring(_s.LastIndexOfAny(new char[] { '/', '\\' }) + 1);
                    _s = _s.Substring(0, _s.LastIndexOf("."));
                    sBuilder = _s + "(" + st.GetFileLineNumber().ToString() + ", " + st.GetFileColumnNumber().ToString() + ")\n" + string.Empty.PadRight(20, '=') + "\n" + ice.ToString() + "\n\t\t" + e.ToString().Replace("\n", "\n\t\t");
                }
                catch (Exception ex)
                {
                    // Reached when symbols exist but give no file name, or a name without a dot;
                    // the same text is then written without the location line.
                    sBuilder = string.Empty.PadRight(20, '=') + "\n" + ice.ToString() + "\n\t\t" + e.ToString().Replace("\n", "\n\t\t");
                }
            }
            else
            {
                sBuilder = string.Empty.PadRight(20, '=') + "\n" + ice.ToString() + "\n\t\t" + e.ToString().Replace("\n", "\n\t\t");
            }

            WriteLogFileLineErr(sBuilder);
            sbLog.Append("\n" + new string('=', 20) + "\n" + sBuilder);
        }

        /// <summary>
        /// Formats the exception with the caller's file(line, column) above a 20-character '=' rule
        /// when symbols are available, or with the rule alone otherwise. It then writes the text to
        /// the log file and appends it to sbLog with another rule in front.
        /// </summary>
        public static void LogException(Exception e)
        {
            string sBuilder = string.Empty;
            string s = Assembly.GetCallingAssembly().Location.ToLower().Replace(".dll", ".pdb");
            if (System.IO.File.Exists(s))
            {
                try
                {
                    StackFrame st = new StackFrame(1, true);
                    string _s = st.GetFileName();
                    _s = _s.Substring(_s.LastIndexOfAny(new char[] { '/', '\\' }) + 1);
                    _s = _s.Substring(0, _s.LastIndexOf("."));
                    sBuilder = _s + "(" + st.GetFileLineNumber().ToString() + ", " + st.GetFileColumnNumber().ToString() + ")\n" + string.Empty.PadRight(20, '=') + "\n" + e.ToString();
                }
                catch (Exception ex)
                {
                    sBuilder = string.Empty.PadRight(20, '=') + "\n" + e.ToString();
                }
            }
            else
            {
                sBuilder = string.Empty.PadRight(20, '=') + "\n" + e.ToString();
            }

            WriteLogFileLineErr(sBuilder);
            sbLog.Append("\n" + new string('=', 20) + "\n" + sBuilder);
        }

        /// <summary>
        /// Encrypts UTF-8 text with TripleDES in ECB mode with PKCS7 padding, keyed by the 16-byte
        /// MD5 hash of CryptoKey, and returns Base64. Padding adds 1 to 8 bytes, so a 5-byte input
        /// becomes one 8-byte block and 12 Base64 characters, while an 8-byte input becomes 16
        /// bytes and 24 characters. A null input throws from GetBytes.
        /// </summary>
        public static string Encrypt(string toEncrypt)
        {
            byte[] keyArray;
            byte[] toEncryptArray = Encoding.UTF8.GetBytes(toEncrypt);

            MD5CryptoServiceProvider hashmd5 = new MD5CryptoServiceProvider();
            // A 16-byte key selects two-key TripleDES, with the first 8 bytes reused as the third
            // key.
            keyArray = hashmd5.ComputeHash(Encoding.UTF8.GetBytes(CryptoKey));
            hashmd5.Clear();

            TripleDESCryptoServiceProvider tdes = new TripleDESCryptoServiceProvider();
            tdes.Key = keyArray;
            tdes.Mode = CipherMode.ECB;
            tdes.Padding = PaddingMode.PKCS7;

            ICryptoTransform cTransform = tdes.CreateEncryptor();
            byte[] resultArray = cTransform.TransformFinalBlock(toEncryptArray, 0, toEncryptArray.Length);
            tdes.Clear();
            return Convert.ToBase64String(resultArray, 0, resultArray.Length);

        }

        /// <summary>
        /// Reverses Encrypt. Null or empty input, text that is not Base64, and ciphertext that
        /// fails decryption under the current key all come back unchanged, so plain values in
        /// settings pass through as they are. Only errors other than CryptographicException, such
        /// as FormatException for non-Base64 text, are logged.
        /// </summary>
        public static string Decrypt(string cipherString)
        {
            if (!String.IsNullOrEmpty(cipherString))
            {
                try
                {
                    byte[] keyArray;

                    byte[] toDecryptArray = Convert.FromBase64String(cipherString);

                    MD5CryptoServiceProvider hashmd5 = new MD5CryptoServiceProvider();
                    keyArray = hashmd5.ComputeHash(Encoding.UTF8.GetBytes(CryptoKey));
                    hashmd5.Clear();

                    TripleDESCryptoServiceProvider tdes = new TripleDESCryptoServiceProvider();
                    tdes.Key = keyArray;
                    tdes.Mode = CipherMode.ECB;
                    tdes.Padding = PaddingMode.PKCS7;

                    ICryptoTransform cTransform = tdes.CreateDecryptor();
                    byte[] resultArray = cTransform.TransformFinalBlock(toDecryptArray, 0, toDecryptArray.Length);
                    tdes.Clear();
                    return Encoding.UTF8.GetString(resultArray);

                }
                catch (CryptographicException)
                {
                    return cipherString;
                }
                catch (Exception e)
                {
                    LogException(e);
                    return cipherString;
                }
            }
            return cipherString;
        }

        public static bool GMMenuRendered = false;

        /// <summary>
        /// Dynamic module, created in the static constructor, that receives one emitted delegate
        /// type per control type name and method name.
        /// </summary>
        static readonly System.Reflection.Emit.ModuleBuilder builder;
        static readonly System.Reflection.Emit.AssemblyBuilder myAsmBuilder;
        /// <summary>
        /// Cache from "TypeName.methodName" to the delegate type emitted for it, so each type is
        /// emitted once per key; keys use the short type name without namespace.
        /// </summary>
        static readonly Hashtable methodLookup = new Hashtable();
        /// <summary>
        /// Runs methodName on the thread that owns obj through Control.Invoke and returns its
        /// result. A delegate type matching the method's parameter and return types is emitted on
        /// first use and cached, and Delegate.CreateDelegate then binds it to obj. Returns null for
        /// a null obj, and also returns null after logging when the method is missing or overloaded
        /// or the call throws. The whole call, including the wait on the UI thread, runs under lk.
        /// </summary>
        public static object Invoke(System.Windows.Forms.Control obj, string methodName, params object[] paramValues)
        {
            object retObj = null;
            Monitor.Enter(lk);
            try
            {
                if (obj != null)
                {
                    try
                    {
                        Delegate dlg = null;
                        Type delegateType;

                        Type t1 = obj.GetType();
                        string sKey = t1.Name + "." + methodName;
                        if (methodLookup.Contains(sKey))
                        {
                            delegateType = (Type)methodLookup[sKey];
                        }
                        else
                        {
                            ParameterInfo[] paramsInfo = t1.GetMethod(methodName).GetParameters();
                            Type[] pTypes = new Type[paramsInfo.Length];
                            int q = 0;
                            foreach (ParameterInfo pi in paramsInfo)
                                pTypes[q++] = pi.ParameterType;

                            
                            // Derives from MulticastDelegate and gets the (object, IntPtr)
                            // constructor and the Invoke method that every delegate type has; the
                            // runtime supplies their bodies.
                            TypeBuilder tb = builder.DefineType("Del_" + t1.Name + "_" + methodName, TypeAttributes.Public | TypeAttributes.Sealed, typeof(System.MulticastDelegate));
                            ConstructorBuilder cb = tb.DefineConstructor(MethodAttributes.RTSpecialName | MethodAttributes.HideBySig | MethodAttributes.SpecialName, CallingConventions.Standard, new Type[] { typeof(object), typeof(System.IntPtr) });
                            // CodeTypeMask has the same value, 3, as MethodImplAttributes.Runtime,
                            // which marks the body as runtime-supplied, as delegate members
                            // require.
                            cb.SetImplementationFlags(MethodImplAttributes.CodeTypeMask);
                            // FamANDAssem (2) | Family (4) gives 6, the value of
                            // MethodAttributes.Public.
                            MethodBuilder mb = tb.DefineMethod("Invoke", MethodAttributes.Virtual | MethodAttributes.FamANDAssem | MethodAttributes.Family | MethodAttributes.HideBySig, 
                                obj.GetType().GetMethod(methodName).ReturnType, pTypes);

                            mb.SetImplementationFlags(MethodImplAttributes.CodeTypeMask);
                            delegateType = tb.CreateType();
                            methodLookup.Add(sKey, delegateType);
                        }
                        dlg = Delegate.CreateDelegate(delegateType, obj, methodName);
                        // Control.Invoke runs the delegate on the thread that owns obj's handle
                        // and blocks until it returns.
                        retObj = obj.Invoke(dlg, paramValues);
                    }
                    catch (Exception ex)
                    {
                        LogException(ex);
                    }
                }
            }
            finally
            {
                Monitor.Exit(lk);
            }
            return retObj;
        }

        /// <summary>
        /// Creates the run-only dynamic assembly and module that Invoke emits into; the static
        /// field initializers above run before this body.
        /// </summary>
        static ThreadHelper()
        {
            AssemblyName n = new AssemblyName();
            n.Name = "temp";
            myAsmBuilder = System.Threading.Thread.GetDomain().DefineDynamicAssembly(n, AssemblyBuilderAccess.Run);
            builder = myAsmBuilder.DefineDynamicModule("TempModule");
        }

        public static string GetResourceText(string resourceName)
        {
            return g_Resource.GetString(resourceName);
        }

        /// <summary>
        /// True only when a top-level window with class name sApp exists and is visible; the title
        /// is not checked, and FindWindowA returns only the first match.
        /// </summary>
        public static bool FindWin(string sApp)
        {
            IntPtr ptr = FindWindowA(sApp, null);
            if (ptr != IntPtr.Zero)
            {
                return Convert.ToBoolean(IsWindowVisible(ptr));
            }
            return false;
        }

        public static List<string> listThreads = new List<string>();

        public static string ThreadOrder = string.Empty;

        public static bool MergeRunning = false;

        public static string InstanceProperties = string.Empty;

        /// <summary>
        /// Non-interactive form of the elevation check. It returns true when not on Vista, or when
        /// the levels match (which includes GM not running) and either GM is running or this
        /// process is not at Full. So with this process at Full and no GM, it returns false instead
        /// of offering to start GM.
        /// </summary>
        public static bool SafeToInitGMAPISilently()
        {
            bool retVal = false;
            if (!VistaTools.IsReallyVista())
            {
                WriteLogFileLine("Not running Vista.");
                retVal = true;
            }
            else
            {
                TOKEN_ELEVATION_TYPE tetThis = TOKEN_ELEVATION_TYPE.Normal;
                bool isGMRunning = false;
                if (areElevationLevelsMatching(ref tetThis, ref isGMRunning))
                {
                    if (isGMRunning || tetThis != TOKEN_ELEVATION_TYPE.Full)
                        retVal = true;
                }
            }
            return retVal;
        }
        /// <summary>
        /// Interactive check outside connection time: bIsOnConnection is false and showMessage is
        /// true.
        /// </summary>
        public static bool SafeToInitGMAPI(bool isWord)
        {
            return SafeToInitGMAPI(isWord, false, true);
        }
        /// <summary>
        /// Decides whether GM's API may be used, starting or restarting GM elevated when needed.
        /// Off Vista it returns true, and it also returns true when levels match and either GM is
        /// running or this process is not at Full. With this process at Full and GM absent, GM is
        /// started elevated, after a prompt or silently, unless ReallyDontAsk returns
        /// bIsOnConnection. With GM running at another level it offers a restart; any other
        /// mismatch gives false.
        /// </summary>
        public static bool SafeToInitGMAPI(bool isWord, bool bIsOnConnection, bool showMessage)
        {
            bool retVal = false;
            if (!VistaTools.IsReallyVista())
            {
                WriteLogFileLine("Not running Vista.");
                retVal = true;
            }
            else
            {
                TOKEN_ELEVATION_TYPE tetThis = TOKEN_ELEVATION_TYPE.Normal;
                bool isGMRunning = false;
                if (areElevationLevelsMatching(ref tetThis, ref isGMRunning))
                {
                    if (isGMRunning || tetThis != TOKEN_ELEVATION_TYPE.Full)
                    {
                        WriteLogFileLine("Office is not elevated and GM isn't running - or both applications are running same level - so we should be able to run just fine.");
                        retVal = true;
                    }
                    else
                    {
                        WriteLogFileLine("Office is elevated, must start GM elevated.");
                        // A No answer returns false. When showMessage is false or DontAsk is set,
                        // control falls to the ReallyDontAsk test instead, so GM can still be
                        // started without a prompt.
                        if (showMessage && !Properties.Settings.Default.DontAsk)
                        {
                            if (MessageBox.Show(GetResourceText("txtStartGMElevatedQuestion"), GetResourceText("txtApplicationTitle"), MessageBoxButtons.YesNo) == DialogResult.Yes)
                            {
                                Process pGM = new Process();
                                retVal = StartGMElevated(ref pGM);
                            }
                        }
                        else if(!Properties.Settings.Default.ReallyDontAsk)
                        {
                            Process pGM = new Process();
                            retVal = StartGMElevated(ref pGM);
                        }
                        else
                            retVal = bIsOnConnection;
                    }
                }
                else if (isGMRunning && tetThis == TOKEN_ELEVATION_TYPE.Full)
                {
                    WriteLogFileLine("Office is elevated, GM is not.");
                    if (MessageBox.Show(GetResourceText("txtRestartGMElevatedQuestion"), GetResourceText("txtApplicationTitle"), MessageBoxButtons.YesNo) == DialogResult.Yes)
                    {
                        // IsGMRunning sets p to the running GM process, which is killed before a
                        // fresh Process is handed to StartGMElevated; a No answer leaves retVal
                        // false.
                        Process p = new Process();
                        IsGMRunning(ref p);
                        p.Kill();
                        p = null;
                        p = new Process();
                        retVal = StartGMElevated(ref p);
                    }
                }
                else if (showMessage)
                {
                    WriteLogFileLine("GM is higher elevation than Office!");
                    // The resource text is a format string whose one placeholder receives Word or
                    // Excel.
                    MessageBox.Show(string.Format(GetResourceText("txtGMHighPriv"), (isWord ? "Word" : "Excel")), GetResourceText("txtApplicationTitle"));
                }
            }
            WriteLogFileLine("SafeToInitGMAPI returns " + retVal.ToString());
            return retVal;
        }

        /// <summary>
        /// Returns this process's elevation type and whether GM is running through the refs. The
        /// result is true when not on Vista (refs untouched), when GM is not running, or when both
        /// types are equal. It is false on a mismatch or on any exception, which is logged, so
        /// callers check isGMRunning to tell these apart.
        /// </summary>
        public static bool areElevationLevelsMatching(ref TOKEN_ELEVATION_TYPE tetThis, ref bool isGMRunning)
        {
            if (!VistaTools.IsReallyVista())
                return true;

            try
            {
                TOKEN_ELEVATION_TYPE tetGM = TOKEN_ELEVATION_TYPE.Normal;
                if (getElevationTypeTokens(ref tetThis, ref tetGM))
                {
                    isGMRunning = true;
                    return tetThis.Equals(tetGM);
                }
                else
                    isGMRunning = false;

                return true;
            }
            catch (Exception e)
            {
                LogException(e);
            }
            return false;
        }

        /// <summary>
        /// Returns whether GM is running and fills both elevation types. Off Vista both are Normal
        /// and only the window check is used. On Vista, tetGM is read from GM's process handle; if
        /// that read throws, GM counts as Full, and if GM is not found, tetGM keeps its incoming
        /// value.
        /// </summary>
        public static bool getElevationTypeTokens(ref TOKEN_ELEVATION_TYPE tetThis, ref TOKEN_ELEVATION_TYPE tetGM)
        {
            if (!VistaTools.IsReallyVista())
            {
                tetThis = TOKEN_ELEVATION_TYPE.Normal;
                tetGM = TOKEN_ELEVATION_TYPE.Normal;
                return ThreadHelper.IsGMRunning();
            }

            Process pGM = null;
            tetThis = VistaTools.GetElevationType();
            if (IsGMRunning(ref pGM))
            {
                try
                {
                    tetGM = VistaTools.GetElevationType(pGM.Handle);
                }
                catch { tetGM = TOKEN_ELEVATION_TYPE.Full; }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Off Vista this is always true. Otherwise it is true when GM's token reads Full or
        /// Normal, with a read failure counted as Full. It is false for a null process, a zero
        /// handle, or an exception from the Handle getter, which is logged.
        /// </summary>
        public static bool isGMElevated(Process p)
        {
            if (!VistaTools.IsReallyVista())
                return true;

            try
            {
                if (p != null && p.Handle != IntPtr.Zero)
                {
                    TOKEN_ELEVATION_TYPE tetGM = TOKEN_ELEVATION_TYPE.Full;
                    try
                    {
                        tetGM = VistaTools.GetElevationType(p.Handle);
                    }
                    catch { tetGM = TOKEN_ELEVATION_TYPE.Full; }
                    return (tetGM == TOKEN_ELEVATION_TYPE.Full || tetGM == TOKEN_ELEVATION_TYPE.Normal) ;
                }
            }
            catch (Exception e)
            {
                LogException(e);
            }
            return false;
        }

        /// <summary>
        /// Appends &lt;data name="sName"&gt;sValue&lt;/data&gt; to elParent; InnerText escapes
        /// markup, so a password containing &lt; is stored as &amp;lt; in the XML.
        /// </summary>
        private static void helpAddDataNode(XmlElement elParent, string sName, string sValue)
        {
            XmlElement elData = elParent.OwnerDocument.CreateElement("data");
            elData.InnerText = sValue;
            elData.SetAttribute("name", sName);
            elParent.AppendChild(elData);
        }

        /// <summary>
        /// Launches the GM executable elevated and returns whether it ends up running at Full or
        /// Normal level; off Vista it returns true without starting anything. A missing or stale
        /// saved path opens a file dialog, where Cancel returns false and the chosen path is saved.
        /// After a successful start, saved credentials trigger a login command. The method then
        /// waits until GM's window is visible and pGM holds its process.
        /// </summary>
        public static bool StartGMElevated(ref Process pGM)
        {
            bool success = false;
            if (!VistaTools.IsReallyVista())
                return true;

            if (string.IsNullOrEmpty(Properties.Settings.Default.GMExePath) || !System.IO.File.Exists(Properties.Settings.Default.GMExePath))
            {
                OpenFileDialog thisDialog = new OpenFileDialog();
                DialogResult results;
                string sFile;
                // Repeats until the chosen file is named GMW7.exe or GMW.exe, compared
                // case-insensitively.
                do
                {
                     thisDialog.Title = "Please choose your GoldMine Executable file";
                     thisDialog.Filter = "GoldMine 7.5 Executable (GMW7.exe)|GMW7.exe|GoldMine 8.5 or Later Executable (GMW.exe)|GMW.exe";
                     thisDialog.CheckFileExists = true;
                
                    thisDialog.CheckPathExists = true;

                    thisDialog.ShowHelp = false;
                    thisDialog.FileName = (Properties.Settings.Default.GMExePath == null ? string.Empty : Properties.Settings.Default.GMExePath);
                    results = thisDialog.ShowDialog(new Win32Window(Process.GetCurrentProcess().MainWindowHandle));
                    if (results != DialogResult.OK)
                        return false;
                    sFile = thisDialog.FileName;
                } while (!sFile.EndsWith("GMW7.exe", StringComparison.InvariantCultureIgnoreCase) && !sFile.EndsWith("GMW.exe", StringComparison.InvariantCultureIgnoreCase));

                Properties.Settings.Default.GMExePath = sFile;
                Properties.Settings.Default.Save();
            }
            if (!string.IsNullOrEmpty(Properties.Settings.Default.GMExePath) && System.IO.File.Exists(Properties.Settings.Default.GMExePath))
            {
                string sFilePath = Properties.Settings.Default.GMExePath;

                // Splits at the last backslash into file name and directory, keeping the trailing
                // backslash: D:\App\GMW.exe gives GMW.exe and D:\App\.
                success = VistaTools.StartElevated(sFilePath.Substring(sFilePath.LastIndexOf("\\") + 1), sFilePath.Substring(0, sFilePath.LastIndexOf("\\") + 1), string.Empty);
                if (success)
                {
                    if (!string.IsNullOrEmpty(Properties.Settings.Default.GMUser))
                    {
                        // Waits in 100 ms steps for a gmw or gmw7 process, but only while
                        // IsThreadActive stays true; with it false, the login is sent at once.
                        while (!IsGMProcRunning() && IsThreadActive)
                            Thread.Sleep(100);

                        // The login goes out as XML, e.g. <GMAPI call="Login"><data
                        // name="User">…</data><data name="pass">…</data></GMAPI>; the stored user
                        // and password are decrypted first, and the password is trimmed.
                        GoldMine.UI ui = new GoldMine.UIClass();
                        XmlDocument doc = new XmlDocument();
                        doc.LoadXml("<GMAPI call=\"Login\"/>");
                        string uid = Decrypt(Properties.Settings.Default.GMUser);
                        string pass = Decrypt(Properties.Settings.Default.GMPassword).Trim();
                        helpAddDataNode(doc.DocumentElement, "User", uid);
                        helpAddDataNode(doc.DocumentElement, "pass", pass);
                        ui.ExecuteCommand(doc.OuterXml);
                        ui = null;
                    }
                }

                // Only a started process is waited for; a failed or declined start has none.
                while (success && !IsGMRunning(ref pGM))
                    Thread.Sleep(100);
            }

            // The result rests on the elevation of the process found by IsGMRunning, so a started
            // GM whose token reads neither Full nor Normal counts as a failure.
            if (success)
                success = isGMElevated(pGM);

            return success;
        }

        /// <summary>
        /// False when GM's window is not found; off Vista, IsGMRunning leaves pGM null, but
        /// isGMElevated(Process) returns true before touching it.
        /// </summary>
        public static bool isGMElevated()
        {
            Process pGM = null;
            if (!IsGMRunning(ref pGM))
                return false;
            return isGMElevated(pGM);
        }

        /// <summary>
        /// Passes a throwaway Process so that only the boolean result is kept.
        /// </summary>
        public static bool IsGMRunning()
        {
            Process pGM = new Process();
            return IsGMRunning(ref pGM);
        }

        /// <summary>
        /// Checks process names only, which carry no extension, so it is true as soon as a gmw or
        /// gmw7 process exists, before any window is shown.
        /// </summary>
        public static bool IsGMProcRunning()
        {
            Process[] q = Process.GetProcesses();
            foreach (Process p in q)
            {
                if (p.ProcessName.Equals("gmw", StringComparison.InvariantCultureIgnoreCase) || p.ProcessName.Equals("gmw7", StringComparison.InvariantCultureIgnoreCase))
                    return true;
            }
            return false;
        }
        /// <summary>
        /// The result comes only from a visible top-level window of class GMFrame. On Vista it also
        /// returns the first gmw or gmw7 process through GMProcess and saves that process's
        /// executable path to settings when it differs from the stored path. Errors reading
        /// MainModule are ignored and leave GMProcess set; off Vista, GMProcess is untouched.
        /// </summary>
        public static bool IsGMRunning(ref Process GMProcess)
        {
            bool running = false;
            running = ThreadHelper.FindWin("GMFrame");
            if (running && VistaTools.IsReallyVista())
            {
                Process[] p = Process.GetProcesses();
                foreach(Process p1 in p)
                {
                    if (p1.ProcessName.Equals("gmw", StringComparison.InvariantCultureIgnoreCase) || p1.ProcessName.Equals("gmw7", StringComparison.InvariantCultureIgnoreCase))
                    {
                        GMProcess = p1;
                        try
                        {
                            if (!string.IsNullOrEmpty(p1.MainModule.FileName))
                            {
                                if (string.IsNullOrEmpty(Properties.Settings.Default.GMExePath) || !Properties.Settings.Default.GMExePath.Equals(p1.MainModule.FileName, StringComparison.InvariantCultureIgnoreCase))
                                {
                                    Properties.Settings.Default.GMExePath = p1.MainModule.FileName;
                                    Properties.Settings.Default.Save();
                                }
                            }
                        }
                        catch { }
                        break;
                    }
                }
            }
            return running;
        }

        public static bool IsDisconnected = false;
        /// <summary>
        /// Gates StartGMElevated's wait for GM's process before it sends the login.
        /// </summary>
        public static bool IsThreadActive = false;

    }
}
