/*
 * Static state shared by the installer form and worker threads: Invoke runs a named public form
 * method on the UI thread, and WriteLogFileLine appends thread-tagged lines to a log in the temp
 * folder.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using System.Xml;

namespace SOLVIZA
{
    sealed class ThreadHelper
    {
        public static XmlDocument Manifest;
        public static frmCinstaller TheForm;
        public static string sPathToOutput = Path.Combine(Path.GetTempPath(), "SOLVIZA.log");

        /// <summary>
        /// Call a public method of the form on the UI thread
        /// </summary>
        public static object Invoke(string sMethod, object[] args)
        {
            MethodInfo mi = TheForm.GetType().GetMethod(sMethod);
            // Control.Invoke blocks the caller until the method has run on the form's thread, then
            // hands back that method's return value.
            return TheForm.Invoke(new Func<object>(delegate { return mi.Invoke(TheForm, args); }));
        }

        public static void WriteLogFileLine(string sMessage)
        {
            // The log is only appended to and never created here, so logging stays off until the
            // file exists.
            if (File.Exists(sPathToOutput))
            {
                try
                {
                    TextWriter tw = new StreamWriter(sPathToOutput, true);
                    tw.WriteLine(DateTime.Now.ToUniversalTime().ToString() + " - Thread - " + Thread.CurrentThread.ManagedThreadId.ToString() + " - " + sMessage);
                    tw.Close();
                }
                catch (Exception e)
                {
                    // the log is in use, don't care
                }
            }
        }
    }
}
