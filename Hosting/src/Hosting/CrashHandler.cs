/*
 * Writes a minidump of the running process, with thread and exception information, to a file in
 * the temp folder named by the current UTC time. It returns that file's full path, or null if any
 * step throws.
 */
using System;
using System.Runtime.InteropServices;
using System.IO;

namespace Hosting
{
    /// <summary>
    /// Writes a minidump of the current process to the temp folder.
    /// </summary>
    [ComVisible(false)]
    public static class CrashHandler
    {
        public static string CreateMiniDump()
        {
            string strMiniDumpPath;
            try
            {
                DateTime now = DateTime.UtcNow;
                // Date and time parts are not zero-padded, so 09:05:03 UTC appears as 9-5-3 in the
                // name.
                string strFilename = string.Format("CYREVIALauncher_MD_{0}-{1}-{2}_{3}-{4}-{5}UTC.mdmp",
                    now.Year, now.Month, now.Day,
                    now.Hour, now.Minute, now.Second);
                strMiniDumpPath = Path.Combine(Path.GetTempPath(), strFilename);

                FileStream fscrash = File.OpenWrite(strMiniDumpPath);
                using (fscrash)
                {
                    MiniDump.Write(fscrash.SafeFileHandle,
                        MiniDump.Option.WithThreadInfo,
                        MiniDump.ExceptionInfo.Present);
                }
            }
            catch (Exception)
            {
                strMiniDumpPath = null;
            }
            return strMiniDumpPath;
        }
    }
}
