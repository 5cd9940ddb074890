/*
 * Opens and closes a debug console window through kernel32 calls and logs when that console starts
 * and when a console control event arrives. StartConsole and EndConsole are marked
 * Conditional("DEBUG"), so calls to them are dropped from builds without DEBUG defined, and
 * IsActiveConsole then stays false.
 */
using System;
using System.Runtime.InteropServices;
using System.Diagnostics;

namespace Hosting
{
    public class cWin32Dll
    {
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern bool AllocConsole();

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern bool FreeConsole();

        /// <summary>
        /// These values must match the Win32 control-event codes that are passed to the handler.
        /// </summary>
        public enum CtrlTypes
        {
            CTRL_C_EVENT = 0,
            CTRL_BREAK_EVENT = 1,
            CTRL_CLOSE_EVENT = 2,
            CTRL_LOGOFF_EVENT = 5,
            CTRL_SHUTDOWN_EVENT = 6
        }

        public delegate bool HandlerRoutine(CtrlTypes CtrlType);

        [DllImport("Kernel32", CharSet = CharSet.Unicode)]
        public static extern bool SetConsoleCtrlHandler(HandlerRoutine Handler, bool Add);

        /// <summary>
        /// Holds the delegate so the garbage collector cannot reclaim it while kernel32 still keeps
        /// a pointer to it.
        /// </summary>
        private static HandlerRoutine m_ConsoleCtrlHandler;

        private static bool ConsoleCtrlCheck(CtrlTypes ctrlType)
        {
            cLog.Write("Console: END >");
            cLog.Flush();
            // Returning true marks the event as handled. For Ctrl+C this stops the default
            // termination, while close, logoff and shutdown still end the process.
            return true;
        }

        [Conditional("DEBUG")]
        public static void StartConsole()
        {
            try
            {
                AllocConsole();
                m_ConsoleCtrlHandler = new HandlerRoutine(ConsoleCtrlCheck);
                SetConsoleCtrlHandler(m_ConsoleCtrlHandler, true);
                m_IsActiveConsole = true;
                cLog.Write("Console: START <");
            }
            catch (Exception e)
            {
                cLog.WarningWithStackFrame(e.Message);
            }
        }

        [Conditional("DEBUG")]
        public static void EndConsole(bool bIsPause)
        {
            try
            {
                // Skips the work unless StartConsole has set the flag. Clearing the flag
                // afterwards makes a second call do nothing.
                if (m_IsActiveConsole)
                {
                    if (bIsPause)
                    {
                        Console.WriteLine("Press Any Key.....");
                        Console.ReadKey();
                    }
                    FreeConsole();
                    m_IsActiveConsole = false;
                }
            }
            catch (Exception e)
            {
                cLog.WarningWithStackFrame(e.Message);
            }
        }

        private static bool m_IsActiveConsole = false;
        public static bool IsActiveConsole
        {
            get { return m_IsActiveConsole; }
        }
    }
}
