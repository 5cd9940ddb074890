/*
 * Debug test harness for the bug reporter. Its tests cover a localization save and load round
 * trip, how thread cultures affect exception text, the quiet-report entry path through
 * Program.Main, the bug reference dialog, and a progress dialog driven from a worker thread.
 * MainTest resolves a public method by name through reflection and then closes the log. Each test
 * returns true unless an exception is caught first, which only Test1_5 turns into false.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using System.Reflection;
using System.Diagnostics;
using System.IO;
using System.Threading;

using Hosting;
using BugReport;

namespace BugReport
{
    public class cTest
    {
        /// <summary>
        /// This never blocks: it returns NoName when no key is waiting or the key is not Escape,
        /// plus or minus. Keys are read without echo, and only these three are announced on the
        /// console.
        /// </summary>
        public static ConsoleKey WhatConsoleKeyPressed() { if (Console.KeyAvailable) { ConsoleKeyInfo ckey = Console.ReadKey(true); switch (ckey.Key) { case ConsoleKey.Escape: case ConsoleKey.OemPlus: case ConsoleKey.OemMinus: Console.WriteLine("Pressed " + ckey.Key.ToString()); return ckey.Key; } } return ConsoleKey.NoName; }



        /// <summary>
        /// Conditional("DEBUG") removes calls to this method from builds that do not define DEBUG.
        /// </summary>
        [Conditional("DEBUG")]
        public static void MainTest(String sArg)
        {
            cTest test   = new cTest();

            if (sArg != null)
            {
                try
                {
                    // GetMethod returns null rather than throwing when no public method has this
                    // name; the catch prints errors such as an ambiguous overload match together
                    // with the requested name.
                    MethodInfo  mi = test.GetType().GetMethod(sArg);
                }
                catch (Exception  e) { Console.WriteLine(e+" "+ sArg); }
            }

            // The log is closed whether or not a name was given.
            cLog.Close();
        }

        [Conditional("DEBUG")]
        static internal void Usage()
        {
            cLog.Write(@"
Patcher. (c) 2007 Example Studio. Internal use only.

Bug Report.

BugReport.exe -t Test1
                      test save/load xml for localization.
");

        }

        
        /// <summary>
        /// Only Test1_3 runs, with start and end lines naming the current method.
        /// </summary>
        public bool Test1()
        {
            Console.WriteLine("<Start " + System.Reflection.MethodBase.GetCurrentMethod());

            Test1_3();
        
            Console.WriteLine(">End   " + System.Reflection.MethodBase.GetCurrentMethod());

            return true;
        }

        public bool Test1_1()
        {
            // The reference language table is written to the reference folder, loaded back into
            // the same language and then printed.
            cLocalization.FileSave(cLocalizationHelper.m_sMetaRootLanguageFolder, cLocalizationHelper.m_sMetaLanguage);
            cLocalization.FileLoad(cLocalizationHelper.m_sMetaRootLanguageFolder, cLocalizationHelper.m_sMetaLanguage, cLocalizationHelper.m_sMetaLanguage);
            cLocalization.Print();
            return true;
        }


        /// <summary>
        /// This runs on a worker thread, so each culture set here applies only to that thread. The
        /// two message boxes show the missing-file exception under each culture in turn.
        /// </summary>
        void ThreadTest()
        {
            // Wont affect main exe
            try { Program.SetThreadCultureInfo("gl-ES"); StreamReader stream_reader = new StreamReader("c:\\does-not-exist"); } catch (Exception e) { MessageBox.Show(e.ToString()); }
            try { Program.SetThreadCultureInfo("ko-KR"); StreamReader stream_reader = new StreamReader("c:\\does-not-exist"); } catch (Exception e) { MessageBox.Show(e.ToString()); }
        }

        public bool Test1_2()
        {
            try 
            {
                // affect main exe
                Program.SetThreadCultureInfo("ko-KR");

                // Wont affect main exe
                Thread worker = new Thread(ThreadTest);
                // Setting the main thread's culture does not carry over to the worker, which sets
                // its own cultures in ThreadTest.
                var startInfo = new CultureInfo("ko-KR", true);
                Thread.CurrentThread.CurrentCulture = startInfo;
                Thread.CurrentThread.CurrentUICulture = startInfo;
                worker.Start();
                // This is thrown deliberately so the catch shows an exception message under this
                // thread's Korean UI culture.
                throw new ArgumentNullException("paramName");
            } 
            catch (Exception e) { MessageBox.Show(e.ToString()); }

            return true;
        }

        
        public bool Test1_3()
        {
            // Quotes are stripped and the text split on single spaces. "Client log report"
            // therefore becomes three tokens, and the empty description leaves a double space that
            // yields an empty token between -description and -file.
            try { Program.Main("\"-url \"http://crashreports.example/testreport.php\" -type \"crash\" -reporter -summary \"Client log report\" -description \"\" -file \"Test_BugReport.txt\"".Replace("\"", "").Split(' ')); }
            catch (Exception e) { MessageBox.Show(e.ToString()); }
            return true;
        }

        public bool Test1_4()
        {
            // These simulate a server outcome. A zero error code with a result lacking "Success"
            // takes the branch that opens the bug reference dialog.
            int iErrorCode        = 0;
            String sGameCrashType = "crash";
            String sResponse      = "";
            String sResult = @"dfsfddsfsReference:CYREVIA-56443asdfafdsfwedf";

            if ((0 == iErrorCode) && (false == sResult.Contains("Success")))
            {
                frmBugReference frmBugReference = new frmBugReference(sGameCrashType, sResponse, sResult);
                frmBugReference.ShowDialog();
            }

            return true;
        }


        [STAThread]
        public bool Test1_5()
        {
            try 
            {
                String[] sFileList      = { "gethering informations.", "zipping the attachments.", "send report to the server. please wait.", "receiving response" };
                // Integer division gives four steps of 25 each; three steps would give 33 each and
                // total only 99.
                int   nPercentageUnit   = 100 / sFileList.Length;
                frmProgress frmProgress = new frmProgress(nPercentageUnit);

                Thread t = new Thread(Test1_5_ThreadWorker) { Name = "Update Progress Form" };
                t.Start(frmProgress);

                // ShowDialog blocks here while the worker updates the form; Join then waits for
                // the worker once the dialog closes.
                frmProgress.ShowDialog();

                t.Join();
                return true;
            } 
            catch (Exception e) 
            { 
                MessageBox.Show(e.ToString()); 
            }

            return false;
        }

        /// <summary>
        /// The progress form arrives as the thread start parameter. Each of the four messages is
        /// set and held for about one second, then Terminate is called on the form.
        /// </summary>
        void Test1_5_ThreadWorker(Object obj)
        {
            frmProgress frmProgress = obj as frmProgress;

            String[] sFileList      = { "gethering informations.", "zipping the attachments.", "send report to the server. please wait.", "receiving response" };

            foreach (var sFile in sFileList) { frmProgress.Set(sFile); Thread.Sleep(1000); } frmProgress.Terminate(); 
        }
    }
}
