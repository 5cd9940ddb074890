/*
 * Starts the launcher. It reads the command line, waits for any earlier launcher process, and
 * waits for a named mutex built from the application directory. It then either finishes a
 * self-patch and hands over to a new launcher process, or checks that the client isn't running and
 * the user is an administrator before it runs the cMain form. A process started with restart_start
 * copies the downloaded Launcher folder into place and starts a new launcher with restart_done and
 * its own PID; that new process waits for or kills the PID before going on. m_sLauncherStatus and
 * m_gMutex are static state shared by these steps, so arguments must be parsed before anything
 * else.
 */
using System;
using System.Security;
using System.Security.Permissions;
using System.Security.Principal;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.Expando;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Threading;

using Microsoft.Win32;

using TPIManager;
using System.Windows.Forms;

namespace Hosting
{
    class Program
    {
        /// <summary>
        /// ShowWindow command values for the user32 calls below; only SW_RESTORE is passed, when
        /// FocusProcess restores a minimized window.
        /// </summary>
        private const Int32 SW_HIDE = 0;
        private const Int32 SW_SHOWNORMAL = 1;
        private const Int32 SW_SHOWMINIMIZED = 2;
        private const Int32 SW_SHOWMAXIMIZED = 3;
        private const Int32 SW_SHOWNOACTIVATE = 4;
        private const Int32 SW_RESTORE = 9;
        private const Int32 SW_SHOWDEFAULT = 10;

        /// <summary>
        /// Exposes the status set by ParseCommandLine: empty for a plain start, or restart_start or
        /// restart_done during a self-patch. cStats.Print reads it to skip the log report in
        /// restart_start.
        /// </summary>
        public static string LauncherStatus
        {
            get { return m_sLauncherStatus; }
            set { m_sLauncherStatus = value; }
        }

        public static bool IsRestartingStatus()
        {
            switch (LauncherStatus)
            {
                case "restart_start":
                case "restart_done":
                    return true;
            }

            return false;
        }

        /// <summary>
        /// 主函数
        /// </summary>
        /// <returns>实现deployment工具所需的操作.</returns>
        [STAThread]//添加此行声明，说明其后的代码运行在单线程单元(STA)中
        static void Main(string[] args)
        {
            try
            {
                cGlobals.SetThreadCultureInfo("en-US");

                // Makes relative paths resolve against the application directory, whatever
                // directory the launcher was started from.
                Directory.SetCurrentDirectory(cGlobals.APPLICATION_DIRECTORY);

                // ParseCommandLine returns false for any first argument other than the two restart
                // switches, so such a start ends here without taking the mutex.
                if(false == ParseCommandLine(args))
                {
                    return;
                }

                // Must follow ParseCommandLine, because it acts only when the status is
                // restart_start or restart_done.
                KillSpawnProcessByPID(args);        // 이전 런쳐 프로세스를 강제 종료한다.

                // The mutex name comes from the directory, so installs in different folders don't
                // block each other. Backslashes are swapped because Windows reads a backslash in a
                // kernel object name as a namespace separator. Lowercasing makes C:\Game and
                // c:\game give the same name.
                string sAppDir = cGlobals.APPLICATION_DIRECTORY.Replace('\\', '/').ToLower();

                // Waits up to nWaitMutexUntilReleaseMilliSeconds (10000 ms) for another launcher
                // in the same directory to let go of the mutex; if no such mutex exists it passes
                // at once.
                if (false == WaitMutexUntilRelease(sAppDir, Program.nWaitMutexUntilReleaseMilliSeconds))
                {
                    cLog.Warning("Timed out waiting for Launcher mutex");
                    return;
                }

                // Creates or opens the named mutex asking for initial ownership; each early return
                // below releases it.
                if ( false == SetMutex(sAppDir) )
                {
                    cLog.Warning("Exit: Mutex failed: look at the 'launcher.log'");    
                    return;
                }

                // True only when this process was started with restart_start and a launcher patch
                // was found and copied. The mutex is released so the restart_done process it
                // started can get past WaitMutexUntilRelease.
                if(true == ProcessingRestartStart(args))
                {
                    ReleaseMutex();
                    return;     // 이 코드가 호출되었다는 말은 Patch를 끝마쳤다는 뜻이다.
                }

                // Full path of the client executable in the parent directory. Processes are
                // matched by name first and then by this path, so a same-named program elsewhere
                // doesn't count.
                string strTargetFile =  cGlobals.GetParentDir() + System.IO.Path.DirectorySeparatorChar + cClientSettings.sExecute;
                string strProcessName = System.IO.Path.GetFileNameWithoutExtension( cClientSettings.sExecute );

                // Also true when a matching process's path can't be read, so the launcher exits in
                // that case too.
                if (true == PreventProcessFocusYours(strProcessName, 1, strTargetFile))
                {
                    cLog.Warning("Exit: Prevent CYREVIA Launcher patch when '" + System.IO.Path.GetFileName(cClientSettings.sExecute) + "' running.");
                    ReleaseMutex();
                    return;
                }

                // Filled with the first built-in role the user holds; if no role is found the
                // administrator check is skipped and the launcher goes on.
                WindowsBuiltInRole wRole = 0;
                if (true == GetWindowAccountPrivilege(ref wRole))
                {
                    if (WindowsBuiltInRole.Administrator != wRole)
                    {
                        string sMessage = cLocalizationTable.ToInstallCYREVIAYouMustBeLoggedInWithAdministratorRightsWeApologizeForAnyInconvenience;
                        cMessageBoxEx.Show(sMessage, cMessageBoxEx.etID_BUTTON_TYPE.OK, MessageBoxIcon.Error);
                        cLog.Warning(sMessage);
                        ReleaseMutex();
                        return;
                    }
                }

                // Attached before the form runs, so exceptions on the UI thread reach the handler,
                // which logs them and ends the process.
                Application.ThreadException += new System.Threading.ThreadExceptionEventHandler(Application_ThreadException);

                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);

                // Blocks on the message loop until the cMain form closes.
                Application.Run(new cMain());
            }
            catch(Exception E)
            {
                // Any exception from the startup steps is only logged; the process then ends with
                // no message shown.
                cLog.Warning(E.Message);
            }
        }

        /// <summary>
        /// Creates the named mutex, or opens it if another process already made it, and stores it
        /// in m_gMutex for ReleaseMutex. Returns false only if construction throws.
        /// </summary>
        public static bool SetMutex(string strCurPath)
        {
            try
            {
                m_gMutex = new Mutex(true, strCurPath);
                return true;
            }
            catch (Exception Err)
            {
                cLog.Warning(Err.Message);
            }

            return false;
        }

        /// <summary>
        /// Releases whatever mutex m_gMutex refers to. If this thread doesn't own it, ReleaseMutex
        /// throws ApplicationException, which is logged and swallowed here.
        /// </summary>
        public static void ReleaseMutex()
        {
            try
            {
                if (null != m_gMutex)
                {
                    m_gMutex.ReleaseMutex();
                }
            }
            catch (Exception err)
            {
                cLog.Warning(err.Message);
            }
        }

        /// <summary>
        /// Opens an existing mutex of that name into m_gMutex, replacing any reference SetMutex
        /// stored. Returns false when no such mutex exists or on an unexpected error. Returns true
        /// when the mutex was opened, and also when it exists but access is denied; in that case
        /// m_gMutex keeps its old value.
        /// </summary>
        public static bool IsExistMutex(string strCurPath)
        {
            try
            {
                m_gMutex = System.Threading.Mutex.OpenExisting(strCurPath);
            }
            catch (WaitHandleCannotBeOpenedException )
            {
                return false;
            }
            catch (UnauthorizedAccessException)
            {
            }
            catch (Exception err)
            {
                cLog.Warning(err.Message);
                return false;
            }
            return true;
        }


        /// <summary>
        /// Handles unhandled UI-thread exceptions: writes the full exception, closes the log and
        /// exits with code 1. A mutex still owned is then abandoned, and WaitMutexUntilRelease in
        /// the next launcher treats that as acquired.
        /// </summary>
        private static void Application_ThreadException(object sender, System.Threading.ThreadExceptionEventArgs e)
        {
            cLog.Error(e.Exception.ToString());
            cLog.Close();
            Environment.Exit(1);
        }

        /// <summary>
        /// Returns false only when a mutex named sName exists and WaitOne times out; on success
        /// this thread owns it. A mutex abandoned by a process that died counts as acquired. Other
        /// errors are logged and also return true, so startup is not blocked.
        /// </summary>
        internal static bool WaitMutexUntilRelease(string sName, int nMilliSeconds)
        {
            try
            {
                if(true == IsExistMutex(sName))
                {
                    if(false == m_gMutex.WaitOne(nMilliSeconds, false))
                    {
                        return false;
                    }
                }
            }
            catch(AbandonedMutexException )
            {
            }
            catch (Exception err)
            {
                cLog.Warning(err.Message);
            }

            return true;
        }

        /// <summary>
        /// Waits for the process with id nPID to end, killing it between waits. Each round waits up
        /// to nWaitForExitMilliSeconds, then calls Kill and counts the try. The loop stops once the
        /// process has exited or nTryCountUntil kills were made. With 2000 ms and 15, it waits at
        /// most about 30 seconds. The check sits at the bottom of a do-while, so at least one round
        /// runs even when nTryCountUntil is 0.
        /// </summary>
        internal static void WaitUntilTerminatedProcess(int nPID, int nWaitForExitMilliSeconds, int nTryCountUntil)
        {
            try
            {
                int nTryCount = 0;
                Process gProcess = cGlobals.FindProcessById(nPID);
                if (null != gProcess)
                {
                    do
                    {
                        if (true == gProcess.HasExited || true == gProcess.WaitForExit(nWaitForExitMilliSeconds))
                            break;
                        gProcess.Kill();
                        nTryCount++;
                        cLog.Write("[" + nTryCount + "]Kill Process:" + gProcess.Id.ToString());

                    } while (nTryCountUntil > nTryCount);
                }
            }
            catch (Win32Exception SysErr)
            {
                // 프로세스가 죽지 않았을 경우.
                cLog.Write(SysErr.Message);
            }
            catch (NotSupportedException e)
            {
                cLog.Warning(e.Message);
            }
            catch (InvalidOperationException err)
            {
                cLog.Write(err.Message);
            }
            catch (SystemException err)
            {
                cLog.Write(err.Message);
            }
            catch (Exception err)
            {
                cLog.Warning(err.Message);
            }
        }

        /// <summary>
        /// [-PID:xxxxx] 형태로 넘어오는 PID를 receiving 한다.
        /// </summary>
        /// <param name="args"></param>
        /// <returns></returns>
        public static bool ParsingPID(string[] args, ref int nPID)
        {
            string strPID = "";

            try
            {
                // Takes the first argument beginning with -PID:, so -PID:4312 gives 4312. If no
                // such argument exists or conversion throws, nPID is left unchanged and false is
                // returned.
                foreach (string Param in args)
                {
                    if (Param.StartsWith("-PID:"))
                    {
                        // Replace removes every occurrence of -PID:, not only the leading one.
                        strPID = Param.Replace("-PID:", "");
                        break;
                    }
                }

                if (0 < strPID.Length)
                {
                    nPID = cConvertType.Value<int>(strPID);
                    return true;
                }
            }
            catch (Exception err)
            {
                cLog.Warning(err.Message);
            }

            return false;
        }

        /// <summary>
        /// 새로 Spawn된 프로세스의 PID값을 받아 강제로 종료한다.
        /// </summary>
        /// <param name="args"></param>
        private static void KillSpawnProcessByPID(string[] args)
        {
            // Only a restarted launcher has a previous process to wait for; a plain start skips
            // this.
            switch(m_sLauncherStatus)
            {
                case "restart_start":
                case "restart_done":
                    {
                        int nPID = -1;
                        if (true == ParsingPID(args, ref nPID) )
                        {
                            // Up to 15 rounds of a 2000 ms wait, killing the process after each
                            // wait it survives.
                            WaitUntilTerminatedProcess(nPID, 2000, 15);
                        }
                    }
                    break;
            }
        }//private static void KillSpawnProcessByPID()

        #region Launcher::자체 패치 프로세스

        /// <summary>
        /// 처음 런쳐가 다운받은 압축파일을 풀고 
        /// 다음 런쳐에게 넘어가라는 명령을 받기 때문에 
        /// 매우 조심해서 건드려야 하는 곳임.
        /// </summary>
        /// <returns></returns>
        private static bool ProcessingRestartStart(string[] args)
        {
            try
            {
                // Only the restart_start process patches itself; in any other status this returns
                // false and Main goes on as usual.
                if ("restart_start" == m_sLauncherStatus)
                {
                    // This cMain is used only for its Patcher, whose status messages go to its
                    // StatusMessageHandler; it is not run as a form here.
                    cMain gLauncher_First_Processor = new cMain();
                    gLauncher_First_Processor.Patcher.Init(new InterfaceDelegate(gLauncher_First_Processor.StatusMessageHandler),
                                                            cGlobals.GetParentDir()
                                                            );

                    // Fills Patcher.m_dlPatcher through the out parameter, which the next lines
                    // read.
                    gLauncher_First_Processor.Patcher.InitializeThread(out gLauncher_First_Processor.Patcher.m_dlPatcher,
                                                                        "Launcher",
                                                                        "Launcher",
                                                                        "LauncherFiles.xml",
                                                                        cGlobals.aPatcherDirectories,
                                                                        false
                                                                        );
                    cDownloader gDownloader = gLauncher_First_Processor.Patcher.m_dlPatcher;
                    // Without an available patch this returns false, so Main continues into the
                    // normal launcher run in this same process.
                    if (false == gDownloader.PatchAvailable())
                    {
                        cLog.Warning("file not foundPatches.xml");
                        return false;
                    }

                    // Copies the downloaded Launcher folder over parent/Launcher, then deletes the
                    // whole download directory. The copy must come first because its source lies
                    // inside that directory.
                    string strDest = System.IO.Path.Combine( cGlobals.GetParentDir(), "Launcher");
                    string strSrc = System.IO.Path.Combine( gDownloader.GetDownloadDirname(), "Launcher");
                    DirectoryInfo diSource = new DirectoryInfo(strSrc);
                    DirectoryInfo diTarget = new DirectoryInfo(strDest);

                    cGlobals.CopyAll(diSource, diTarget);
                    cGlobals.DeleteDirectory(gDownloader.GetDownloadDirname());

                    // The new process gets restart_done and this process's id, so it can wait for
                    // or kill this process before it runs.
                    string[] args_PID = { "restart_done", "PID:" + Process.GetCurrentProcess().Id.ToString() };

                    cGlobals.StartProcess(cGlobals.LAUNCHER_FILE_NAME, args_PID);

                    // On true, Main releases the mutex and exits, letting the new launcher take
                    // over.
                    return true;        //EarlyReturn
                }
            }
            catch(Exception err)
            {
                cLog.Warning(err.Message);
            }

            return false;
        }
        #endregion

        #region Private 자체 패치에서만 쓰이는 부분
        /// <summary>
        /// Reads only args[0], lowercased. No arguments gives true for a plain start.
        /// -restart_start or -restart_done sets the status with dashes removed (for example
        /// -RESTART_DONE becomes restart_done) and returns true. Anything else returns false, which
        /// makes Main exit.
        /// </summary>
        private static bool ParseCommandLine(string[] args)
        {
            // 런치 상태에 대하여 처리 하는 부분(자체 패치용.)
            if (1 <= args.Length)
            {
                switch (args[0].ToLower())
                {
                    case "-restart_start":
                    case "-restart_done":
                        m_sLauncherStatus = args[0].ToLower().Replace("-", "");
                        cLog.Write("RESTART STATUS:" + m_sLauncherStatus);

                        return true;    // EarlyReturn

                    case "-t":
                    case "-test":

                        string testDir;
                        if (1 < args.Length)
                        {
                            testDir = args[1];

                            // Case-Sensitive
                            testDir.ToLower();
                            testDir = testDir.Replace("test", "Test");
                        }
                        else
                        {
                            testDir = null;
                        }
                        // The test switches end with false whether or not a directory argument
                        // follows, so Main exits.
                        return false;

                    default:
                        return false;   //EarlyReturn
                }
            }

            return true;
        }
        #endregion

        /// <summary>
        /// Brings an existing client window forward, restoring it first with SW_RESTORE when
        /// IsIconic reports it minimized.
        /// </summary>
        static void FocusProcess(IntPtr hWnd)
        {
            if(true == IsIconic(hWnd))
            {
                ShowWindowAsync(hWnd, SW_RESTORE);
            }

            SetForegroundWindow(hWnd);
        }

        /// <summary>
        /// P/Invoke declarations for the user32 window calls used by FocusProcess.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "SetForegroundWindow")]
        static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32.dll", EntryPoint = "ShowWindowAsync")]
        static extern bool ShowWindowAsync(IntPtr hWnd, int nCmdShow);

        [DllImport("user32.dll", EntryPoint = "IsIconic")]
        static extern bool IsIconic(IntPtr hWnd);

        /// <summary>
        /// Set by SetMutex and overwritten by IsExistMutex; ReleaseMutex acts on whichever was
        /// stored last.
        /// </summary>
        private static Mutex m_gMutex = null;
        private static string m_sLauncherStatus = ""; //CAUTION::m_sLauncherStatus 이 변수는 Restart_start 상황일 때와 Restart_done상황일 때는 반드시 점검해서 true false를 잡아줘야 함.
        /// <summary>
        /// 10000 ms: how long Main waits for another launcher in the same directory.
        /// </summary>
        private static int nWaitMutexUntilReleaseMilliSeconds = 10000;

        /// <summary>
        /// Returns true when at least nCount processes named sName are running and one of them runs
        /// from sImagePath, compared ignoring case; that process's main window is then focused. Any
        /// exception, such as reading MainModule of a process this one can't inspect, is logged and
        /// also returns true.
        /// </summary>
        private static bool PreventProcessFocusYours(string sName, int nCount, string sImagePath)
        {
            try
            {
                Process[] gProcessArray = Process.GetProcessesByName(sName);

                if (nCount <= gProcessArray.Length)
                {
                    for (int i = 0 ; i < gProcessArray.Length; ++i)
                    {
                        ProcessModule gMainModule = gProcessArray[i].MainModule;
                        if (0 == String.Compare(sImagePath, gMainModule.FileName, true))
                        {
                            FocusProcess(gProcessArray[i].MainWindowHandle);
                            return true;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                cLog.Error(e.ToString());
                return true;
            }

            return false;
        }

        /// <summary>
        /// Checks the enum's roles in ascending value order and returns the first one the user is
        /// in; Administrator has the lowest value, so it is tried first. A user in no built-in role
        /// gets false and wRole stays unchanged. An error from IsInRole for one role is logged and
        /// the next role is tried.
        /// </summary>
        private static bool GetWindowAccountPrivilege(ref WindowsBuiltInRole wRole)
        {
            WindowsIdentity identity = WindowsIdentity.GetCurrent();
            WindowsPrincipal principal = new WindowsPrincipal(identity);

            Array Values = Enum.GetValues(typeof(WindowsBuiltInRole));
            foreach (WindowsBuiltInRole value in Values)
            {
                try
                {
                    if (true == principal.IsInRole(value))
                    {
                        wRole = value;
                        return true;
                    }
                }
                catch (Exception err)
                {
                    cLog.WarningWithStackFrame(err.Message);
                }
            }

            return false;
        }
    }
}
