/*
 * Starts the application by running the installer form's message loop.
 */
using System;
using System.Windows.Forms;

namespace SOLVIZA
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.Run(new frmCinstaller());
        }
    }
}
