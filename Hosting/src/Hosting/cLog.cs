/*
 * Writes timestamped lines to launcher.log, and to the console when one is active, through one
 * shared synchronized writer that the static constructor opens on first use. The launcher itself
 * moves an old log aside, starts a fresh one and writes diagnostic lines about the user, UAC and
 * WMI hardware data; restarted instances and other programs append instead. Warning, Error and
 * WarningWithStackFrame flush at once, the latter two adding a stack trace, and Error also starts
 * the bug report program with the log file and the configured URL and reporter. No method writes
 * to the file until Open or Append has set the writer, or after Close.
 */
using System;
using System.IO;
using System.Collections;
using System.Windows;
using System.Windows.Forms;
using System.Diagnostics;
using System.Management;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace Hosting
{
    /// <summary>
    /// ログ出力類.
    /// </summary>
    static public class cLog
    {
        ///< ファイル名
        private static TextWriter m_tw = null;
		/// <summary>
		/// A relative name, so the log lands in the process's current directory; rotation appends
		/// .1, and the bug reporter is handed this same name.
		/// </summary>
		private static string m_sFilename = "launcher.log";

        /// <summary>
        /// コンストラクタ
        /// </summary>
        static cLog()
        {

            // args[0] is the program path, so the restart switch is args[1], alone or followed by
            // the PID, as ParseCommandLine takes it.
            string[] args = Environment.GetCommandLineArgs();
            if (1 < args.Length)
            {
                // 再起動アプリだった場合は
                // ログ名は使い捨てにして
                // ログを残す
                switch (args[1].ToLower())
                {
                    case "-restart_start":
                    case "-restart_done":
                        // A restarted instance keeps appending to the existing log and writes no
                        // diagnostic header.
                        Open(true);
                        return;
                }
            }

            // Only the launcher starts a fresh log: another program in its folder (BugReport)
            // appends, or it would move away the log it is asked to send.
            if (cGlobals.APPLICATION_NAME != Path.GetFileName(cGlobals.LAUNCHER_FILE_NAME))
            {
                Open(true);
                return;
            }

            // Open(false) rotates the previous log to launcher.log.1 before the diagnostics are
            // written at the top of the new file.
            Open(false);
            WriteDiagnoseMessages();
        }

        /// <summary>
        /// デバッグ対象かどうか
        /// </summary>
        [System.Diagnostics.Conditional("DEBUG")]
        private static void IsDebugMode(ref bool bIsValue)
        {
            // The Conditional attribute removes every call unless DEBUG is defined, so in other
            // builds the caller's flag keeps its prior value.
            bIsValue = true;
        }

        /// <summary>
        /// テスト対象かどうか
        /// </summary>
        [System.Diagnostics.Conditional("SKIP_DIAGNOSE")]
        private static void IsTestMode(ref bool bIsValue)
        {
        }


        /// <summary>
        /// The shared writer, or null before Open or Append succeeds and after Close.
        /// </summary>
        public static TextWriter Out
        {
            get
            {
                return m_tw;
            }
        }

        /// <summary>
        /// ファイルのオープン
        /// </summary>
        public static bool Open(bool bAppend)
        {
            try
            {
                bool bFile = File.Exists(m_sFilename);
                if (false == bAppend)
                {
                    if (bFile)
                    {
                        // If an existing log cannot be moved aside the method returns false
                        // without opening a writer, so on first use later writes reach only the
                        // console.
                        if (false == cGlobals.MoveFile(m_sFilename, m_sFilename+".1", true))
                        { 
                            return false;
                        }
                    }
                }

                Append(m_sFilename);
            }
            catch (Exception e)
            {
                // Write reaches the file here only if a writer was already open; otherwise the
                // error shows only on the console.
                Write(e.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// ファイルのオープン
        /// </summary>
		public static bool Append(string sFileName)
		{
			try
			{
				// Synchronized makes each single writer call thread-safe, and the lock(m_tw)
				// blocks elsewhere keep multi-call sequences together; AppendText creates the file
				// if it is missing.
				m_tw = TextWriter.Synchronized(File.AppendText(sFileName));

                // A blank line, the open banner, the assembly name and the version mark where each
                // session begins in an appended log.
                Write("");
				Write("open "+sFileName);

                Write("Assembly:" + cGlobals.GetAssembly().Name);
                Write("Version:" + cGlobals.GetAssembly().Version.ToString());
			}
			catch (Exception e)
			{
				Write(e.Message);
				return false;
			}

            return true;
		}

        /// <summary>
        /// フラッシュ
        /// </summary>
		public static void Flush()
		{
			try
			{
				if( null == m_tw )
				{
					return;
				}
				m_tw.Flush();
			}
			catch( System.IO.IOException e )
			{
                // Only IOException is caught and shown in a message box; other exceptions reach
                // the caller.
                cMessageBoxEx.Show(e.ToString(),
                    cMessageBoxEx.etID_BUTTON_TYPE.OK,
                    MessageBoxIcon.Error);
			}
		}

        /// <summary>
        /// クローズ
        /// </summary>
		public static void Close()
		{
            if (null == m_tw)
			{
				return;
			}
			m_tw.Close();
			// Clearing the field sends later writes to the console only, makes Warning and Error
			// do nothing, and lets Open be called again.
			m_tw = null;
		}

        /// <summary>
        /// 行間
        /// </summary>
        /// <param name="int nCount"> 空行数. </param>
        public static void LineSpace(int nCount)
        {
            if (null == m_tw)
            {
                return;
            }

            lock (m_tw)
            {
                // A count of zero or less writes no lines.
                for (int i = 0; i < nCount; i++)
                {
                    m_tw.WriteLine("");
                    if (cWin32Dll.IsActiveConsole)
                    {
                        System.Console.WriteLine("");
                    }
                }
            }
        }

        private static string GetTimeThread()
        {
            // The prefix is the long time, the current OS thread id and a space, so lines from
            // interleaved threads can be told apart.
            return (DateTime.Now.ToLongTimeString() + " " + AppDomain.GetCurrentThreadId().ToString() + " ");
        }

        /// <summary>
        /// コンソールに書き込む.
        /// </summary>
        /// <param name="string sMessage"> メッセージ. </param>
        private static void ConsoleWrite(string sMessage)
        {
            // The empty catch keeps any console failure from reaching the caller.
            try
            {
                if (cWin32Dll.IsActiveConsole)
                {
                    // 同期を行わなくても
                    // システムがコンソールに対して同期する
                    Console.WriteLine(GetTimeThread() + sMessage);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// 書き込み
        /// </summary>
		public static void Write(string sMessage)
		{
            // コンソールに使うので
            // 呼ぶ
            ConsoleWrite(sMessage);

            // The console copy above is written even while no log file is open.
            if (null == m_tw)
			{
				return;
			}

            lock (m_tw)
            {
                m_tw.WriteLine(GetTimeThread() + sMessage);
            }
		}

        /// <summary>
        /// 警告
        /// </summary>
		public static void Warning(string sMessage)
		{
			string sOut = "WARNING: " + sMessage;
			// Unlike Write, nothing at all is written, not even to the console, while no log file
			// is open.
			if (null == m_tw)
			{
				return;
			}

            // Monitor locks are re-entrant, so Write and Flush may lock m_tw again on this thread;
            // holding it keeps the line and the flush together against other threads locking m_tw.
            lock (m_tw)
            {
                Write(sOut);
                Flush();
            }
		}

        /// <summary>
        /// エラー
        /// </summary>
		public static void Error(string sMessage)
		{
            string sOut = "ERROR: " + sMessage;
			if (null == m_tw)
			{
				return;
			}

            // The message, its stack trace and the flush stay under one lock so other locked
            // output cannot fall between them.
            lock (m_tw)
            {
                Write(sOut);
                WriteStackFrame();
                Flush();

                // The unprefixed message becomes the report summary, and the report is only
                // attempted when crash reporting is configured.
                ReportError(sMessage, "");
            }
		}

        /// <summary>
        /// ファイル名を取得
        /// </summary>
        /// <param name="int nFrame"> 呼ばれた関数からのオフセット( main を 1 として数える ). </param>
        public static string __FILE__(int nFrame)
        {
            // Frame 0 is this method, so nFrame 1 is the direct caller; the file name is null when
            // no symbol file is available.
            StackTrace st = new StackTrace(true);
            return st.GetFrame(nFrame).GetFileName();
        }

        /// <summary>
        /// 行を取得
        /// </summary>
        /// <param name="int nFrame"> 呼ばれた関数からのオフセット( main を 1 として数える ). </param>
        public static int __LINE__(int nFrame)
        {
            // Same frame numbering as __FILE__; the line number is 0 when no symbol information is
            // available.
            StackTrace st = new StackTrace(true);
            return st.GetFrame(nFrame).GetFileLineNumber();
        }

		/// <summary>
        /// スタックフレームを書き込む
		/// </summary>
		private static void WriteStackFrame()
		{
            try
            {
                StringBuilder sb = new StringBuilder();

                StackFrame[] sfs = new StackTrace(true).GetFrames();
                for (int i = 0; i < sfs.Length; ++i)
                {
                    // Frames 0 and 1 are WriteStackFrame and its direct caller (Error or
                    // WarningWithStackFrame), so the trace starts at the code that reported the
                    // problem.
                    if (2 <= i)
                    {
                        StackFrame sf = sfs[i];
                        MethodBase mb = sf.GetMethod();

                        // classname::member(argtype argname)
                        sb.AppendFormat("{0}.{1}", mb.DeclaringType, mb.Name);

                        // Each line reads like Hosting.cFoo.Bar(System.String sName, System.Int32
                        // nCount) ->cFoo.cs:42, and the file part is dropped when the frame has no
                        // source information.
                        ParameterInfo[] pi = mb.GetParameters();
                        sb.AppendFormat("(");
                        for (int p = 0; p < pi.Length; ++p)
                        {
                            sb.AppendFormat("{0} {1}", pi[p].ParameterType.ToString(), pi[p].Name);
                            if (pi.Length > (p + 1))
                            {
                                sb.AppendFormat(", ");
                            }
                        }
                        sb.AppendFormat(")");

                        // Path.GetFileName returns null for a null path, which the check below
                        // handles.
                        string sFilename = Path.GetFileName(sf.GetFileName());
                        if (null != sFilename && 0 < sFilename.Length)
                        {
                            sb.AppendFormat(" ->{0}:{1}", sFilename, sf.GetFileLineNumber());
                        }
                        sb.AppendLine();
                    }
                }
                sb.AppendLine();

                // The whole trace goes out as one Write, so only its first line carries the time
                // and thread prefix.
                Write(sb.ToString());
            }
            catch (Exception e)
            {
                // A failure while walking the stack is logged instead of thrown.
                Write("ERROR: " + e.ToString());
            }
		}

		/// <summary>
		/// スタックフレームごと送る.
		/// </summary>
		/// <param name="string sMsg"> 書き込むメッセージ. </param>
		public static void WarningWithStackFrame(string sMsg)
		{
			if (null == m_tw)
			{
				return;
			}

            lock (m_tw)
            {
                // Warning also locks and flushes; the outer lock keeps the warning line and the
                // trace next to each other.
                Warning(sMsg);
                WriteStackFrame();
                Flush();
            }
		}


        /// <summary>
        /// ユーザー名の取得
        /// </summary>
        private static void StartDiagnoseMessageUserName()
        {
            try
            {
                ArrayList a = new ArrayList();
                // Only the UserName property is requested, and each returned property is written
                // as name: value.
                a.Add("UserName");

                Hosting.cOSInfoWMI.Win32_ComputerSystem cs
                    = new Hosting.cOSInfoWMI.Win32_ComputerSystem();

                ArrayList alComputerSystem = cs.GetWMI(a);
                foreach (PropertyData pData in alComputerSystem)
                {
                    Write(pData.Name + ": " + pData.Value);
                }
            }
            catch (Exception e)
            {
                cLog.WarningWithStackFrame(e.Message);
            }
        }

        private static void StartDiagnoseMessageUAC()
        {
            try
            {
                // EnableLUA under the system policies key decides the line: above 0 gives e.g.
                // User Access Control Enable: 1, while 0 or less gives Disable; a missing key or
                // value writes nothing.
                if (cModifyRegistry.IsExistSubKey(
                    Registry.LocalMachine,
                    "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Policies\\System"))
                {
                    cModifyRegistry mr = new cModifyRegistry();
                    object o = mr.Read(Registry.LocalMachine, 
                        "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Policies\\System",
                        "EnableLUA");
                    if (null != o)
                    {
                        int nValue = cConvertType.Value<int>(o.ToString());
                        string sOut = "User Access Control";
                        if (0 < nValue)
                        {
                            sOut += " Enable: ";
                        }
                        else
                        {
                            sOut += " Disable: ";
                        }
                        Write(sOut + nValue.ToString());
                    }
                }
            }
            catch (Exception e)
            {
                // A failure here becomes a warning with a stack trace and does not stop the
                // remaining diagnostics.
                cLog.WarningWithStackFrame(e.Message);
            }
        }

        /// <summary>
        /// 診断先頭メッセージを吐き出す
        /// </summary>
        private static void WriteDiagnoseMessages()
        {
            bool bTest = false;

            // IsTestMode's body sets nothing, so bTest stays false and the diagnostics are
            // written.
            IsTestMode(ref bTest);

            if (false == bTest)
            {
                StartDiagnoseMessages();
            }

        }

        /// <summary>
        /// 診断先頭メッセージ
        /// </summary>
        private static void StartDiagnoseMessages()
        {
            // 最初に日時を出す
            Write("[CYREVIA Launcher] " + DateTime.Now.ToLongDateString() + ", " + DateTime.Now.ToLongTimeString());

            // The user name and UAC lines come first, then each WMI class below prints its own
            // lines.
            StartDiagnoseMessageUserName();
            StartDiagnoseMessageUAC();

            ArrayList a = new ArrayList();
            a.Add(new cOSInfoWMI.Win32_OperatingSystem());
            a.Add(new cOSInfoWMI.Win32_Processor());
            a.Add(new cOSInfoWMI.Win32_ComputerSystem());
            a.Add(new cOSInfoWMI.Win32_NetworkAdapterConfiguration());
            a.Add(new cOSInfoWMI.Win32_LogicalDisk());
            a.Add(new cOSInfoWMI.Win32_VideoController());
            a.Add(new cOSInfoWMI.Win32_SoundDevice());

            foreach (cOSInfoWMI.IWin32 i in a)
            {
                // Write is passed as the print delegate, so WMI output gets the same prefix and
                // console echo as every other line.
                i.Print(new cOSInfoWMI.IWin32.PrintDelegate(Write));
            }

            // One flush at the end puts the whole diagnostic header on disk.
            Flush();
        }

        private static string AddSummaryDetail(string sSummary)
        {
            // e.g. "[CYREVIA Launcher] Summary: " followed by the long date in the current culture.
            return "[CYREVIA Launcher] " + sSummary + ": " + System.DateTime.Now.ToLongDateString();
        }

        /// <summary>
        /// コマンドライン引数用にエスケープする
        /// </summary>
        /// <param name="string sValue"> 引数の値. </param>
        private static string EscapeArgument(string sValue)
        {
            // Null becomes an empty string, which the caller still wraps in quotes.
            if (null == sValue)
            {
                return "";
            }
            // Backslashes before a double quote are doubled and the quote gets its own backslash,
            // so a\" (one backslash, one quote) becomes a\\\" and the usual Windows argument
            // parser reads it back as a\".
            string s = Regex.Replace(sValue, "(\\\\*)\"", "$1$1\\\"");
            // Trailing backslashes are doubled because the caller adds a closing quote: C:\dir\
            // becomes C:\dir\\, so that quote is not escaped.
            return Regex.Replace(s, "(\\\\+)$", "$1$1");
        }

        /// <summary>
        /// エラー通知
        /// </summary>
        /// <param name="string sSummary"> サマリ. </param>
        /// <param name="string sDescription"> 記述. </param>
        private static void ReportError(string sSummary, string sDescription)
        {
            string sAddedSummary = AddSummaryDetail(sSummary);

            // A report goes out only when both the crash report URL and the reporter are set;
            // otherwise the error stays in the log only.
            if (
                (null != cPatcherSettings.m_sCrashReportURL && 0 < cPatcherSettings.m_sCrashReportURL.Length)
                && (null != cPatcherSettings.m_sCrashReportReporter && 0 < cPatcherSettings.m_sCrashReportReporter.Length)
                && (null != sAddedSummary && 0 < sAddedSummary.Length)
                )
            {
                // 実行ファイルに渡す為構成する
                string sArgs =  " -url \"" + EscapeArgument(cPatcherSettings.m_sCrashReportURL) +"\""
                + " -type error"
                + " -reporter \"" + EscapeArgument(cPatcherSettings.m_sCrashReportReporter) +"\""
                + " -summary \"" + EscapeArgument(sAddedSummary) + "\"" 
                + (sDescription != null
                        && sDescription.Length > 0
                        ? " -description \"" + EscapeArgument(sDescription) + "\""
                        : "")
                + " -file \"" + m_sFilename + "\""
                ;

                // Arguments read -url, -type error, -reporter, -summary, an optional -description
                // only for a non-empty description, then -file with the relative log name.
                Report("REPORT BUG",
                    sAddedSummary, sDescription, sArgs);
            }
        }

        /// <summary>
        /// ログ通知
        /// </summary>
        /// <param name="string sSummary"> サマリ. </param>
        /// <param name="string sDescription"> 記述. </param>
        public static void ReportLog(string sSummary, string sDescription)
        {
            string sAddedSummary = AddSummaryDetail(sSummary);

            // Uses the separate log report URL and reporter, and unlike ReportError always passes
            // -description, as an empty quoted value when the description is null.
            if (
                (null != cPatcherSettings.m_sLogReportURL && 0 < cPatcherSettings.m_sLogReportURL.Length)
                && (null != cPatcherSettings.m_sLogReportReporter && 0 < cPatcherSettings.m_sLogReportReporter.Length)
                && (null != sAddedSummary && 0 < sAddedSummary.Length)
                )
            {
                // 実行ファイルに渡す為構成する
                string sArgs = " -url \"" + EscapeArgument(cPatcherSettings.m_sLogReportURL) +"\""
                + " -type log"
                + " -reporter \"" + EscapeArgument(cPatcherSettings.m_sLogReportReporter) + "\""
                + " -summary \"" + EscapeArgument(sAddedSummary) + "\""
                + " -description \"" + EscapeArgument(sDescription) + "\""
                + " -file \"" + m_sFilename + "\""
                ;

                Report("REPORT LOG",
                    sAddedSummary, sDescription, sArgs);
            }
        }



        private static void Report(string Title, string sSummary, string sDescription, string sArgs)
        {
            try
            {
                // The full command line is logged and flushed before the reporter starts, so the
                // file it is handed already holds this entry.
                string s = string.Format("{0}:{1}:{2}:{3}", Title, sSummary, sDescription, sArgs);
                cLog.Write(s);
                cLog.Flush();
                string sFile = cGlobals.BUG_REPORT_FILE_NAME;
                // The report program is started with the built arguments and not waited for; a
                // start failure only becomes a warning.
                Process.Start(sFile, sArgs);
            }
            catch (Exception e)
            {
                cLog.Warning(Title + ": Stop processing: " + e.Message);
            }
        }
    }
}
