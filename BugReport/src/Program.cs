/*
 * Entry point that fixes the main thread to the en-US culture and sets up Windows Forms. It then
 * builds the report form from the command-line arguments and either shows it or, in quiet mode,
 * sends the report at once. A quiet run from a developer branch folder is only logged.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using System.Threading;
using System.Globalization;

using Hosting;

namespace BugReport
{
    internal static class Program
    {
        /// <summary>
        /// Any culture name the runtime rejects is swallowed, so the thread keeps its current
        /// cultures; formatting and UI-resource culture are always set together.
        /// </summary>
        public static void SetThreadCultureInfo(String sLocale) { try { CultureInfo ci = new CultureInfo(sLocale, true); Thread.CurrentThread.CurrentCulture = ci; Thread.CurrentThread.CurrentUICulture = ci; } catch (Exception) { } }

        [STAThread]
        internal static void Main(string[] args)
        { 
            SetThreadCultureInfo("en-US");

            Application.EnableVisualStyles();
            try
            {
                // This throws InvalidOperationException once a window already exists in the
                // process, which is harmless here.
                Application.SetCompatibleTextRenderingDefault(false);
            }
            catch (System.InvalidOperationException)
            {
                // it's NOT a problem
            }

            frmReport f = new frmReport(args);
                       
            if (!f.Quiet)
            {
                // Interactive run
                Application.Run(f);
            }
            else
            {
                // Test in dev build
    		    if (!Application.ExecutablePath.Contains(@"\CYREVIA\Branches"))
    		    {
    		        f.SendReport();
    		    }
    		    else
    		    {
    		        f.Log("In developer branch: Automatically ignoring quiet bug report.");
    		    }
            }
        }
    }
}
