/*
 * Wraps kernel32 console calls so this windowed process can open a console and log to it.
 * StartConsole allocates the console and registers a control handler that flushes the log on
 * console events. EndConsole can wait for a key before releasing the console, and IsActiveConsole
 * tells callers whether console output is still wanted.
 */
using System;
using System.Windows.Forms;
using System.Runtime.InteropServices;

using Hosting;

namespace BugReport
{
    // Interface to Win32 DLL.
    public class cWin32Dll
    {
        #region Fields
            private static bool m_IsActiveConsole = false;
            /// <summary>
            /// The delegate is kept in a static field so it stays reachable while native code holds
            /// a pointer to it.
            /// </summary>
            private static HandlerRoutine m_CtrlHandler;
        #endregion



        #region Console
            [DllImport("kernel32.dll", EntryPoint = "AllocConsole", CharSet = CharSet.Unicode)]
            static extern bool AllocConsole();

            [DllImport("kernel32.dll", EntryPoint = "FreeConsole", CharSet = CharSet.Unicode)]
            static extern bool FreeConsole();

            [DllImport("Kernel32", EntryPoint = "SetConsoleCtrlHandler", CharSet = CharSet.Unicode)]
            public static extern Boolean SetConsoleCtrlHandler(HandlerRoutine Handler, Boolean Add);

            /// <summary>
            /// These values follow the native control codes; 3 and 4 are unused, so
            /// CTRL_LOGOFF_EVENT is 5 and CTRL_SHUTDOWN_EVENT follows as 6.
            /// </summary>
            public enum CtrlTypes
            {
                CTRL_C_EVENT  = 0,
                CTRL_BREAK_EVENT,
                CTRL_CLOSE_EVENT,
                CTRL_LOGOFF_EVENT = 5,
                CTRL_SHUTDOWN_EVENT
            }

            public delegate Boolean HandlerRoutine(CtrlTypes CtrlType);

            //
            // Close button prevention:
            //   http://msdn.microsoft.com/en-us/library/windows/desktop/ms686016%28v=vs.85%29.aspx
            //
            private static bool ConsoleCtrlCheck(CtrlTypes ctrlType)
            {
                // This runs for every event type. The log is flushed before returning true, which
                // marks the event as handled.
                cLog.Write("Console: END >");
                cLog.Flush();
                return true;
            }

            public static void StartConsole()
            {
                AllocConsole();
                
                m_CtrlHandler = new HandlerRoutine(ConsoleCtrlCheck);
                SetConsoleCtrlHandler(m_CtrlHandler, true);
                m_IsActiveConsole = true;
             
                cLog.Write("Console: START <");
            }

            public static void EndConsole(bool bIsPause)
            {
                if (bIsPause)
                {
                    m_IsActiveConsole = false; // Prevent Writing since we will call EndConsole twice.
                    Console.WriteLine("Press Any Key.....");
                    Console.ReadKey();
                }

                FreeConsole();
            }
            public static bool IsActiveConsole { get { return m_IsActiveConsole; } }
        #endregion
    }
}
