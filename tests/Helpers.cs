using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Hosting;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CYREVIA.Tests
{
    /// <summary>
    /// The test folder is the Launcher folder of the game folder bin/game (see the project file).
    /// </summary>
    static class H
    {
        public static readonly string Out = cGlobals.APPLICATION_DIRECTORY;
        public static readonly string Root = cGlobals.GetParentDir();
        public static readonly string Repo = Path.GetFullPath(Path.Combine(Out, "..", "..", "..", ".."));

        static H()
        {
            // Localization files are named after the running program, here the test host.
            string sApp = Path.GetFileNameWithoutExtension(cGlobals.APPLICATION_NAME);
            foreach (string sDir in Directory.GetDirectories(Path.Combine(Out, "Localization")))
            {
                string sLang = Path.GetFileName(sDir);
                // For each language folder X this copies CYREVIALauncher.X.xml to <test
                // host>.X.xml, overwriting an earlier copy. A language folder without the launcher
                // file makes File.Copy throw, and H then fails to initialize.
                File.Copy(Path.Combine(sDir, "CYREVIALauncher." + sLang + ".xml"), Path.Combine(sDir, sApp + "." + sLang + ".xml"), true);
            }
            cStats.CreatePatcherStats();
        }

        /// <summary>
        /// Puts another program's strings under the test host's name.
        /// UseLocalization("CYREVIALauncher") brings back the files the static constructor set.
        /// </summary>
        public static void UseLocalization(string sProgram)
        {
            string sApp = Path.GetFileNameWithoutExtension(cGlobals.APPLICATION_NAME);
            foreach (string sDir in Directory.GetDirectories(Path.Combine(Out, "Localization")))
            {
                string sLang = Path.GetFileName(sDir);
                File.Copy(Path.Combine(sDir, sProgram + "." + sLang + ".xml"), Path.Combine(sDir, sApp + "." + sLang + ".xml"), true);
            }
        }

        public static string NewDir(string sName)
        {
            // Eight hex characters of a new GUID keep folders from repeated runs apart, giving for
            // example cyrevia-tests/patch-1a2b3c4d.
            string s = Path.Combine(Path.GetTempPath(), "cyrevia-tests", sName + "-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(s);
            return s;
        }

        public static void Write(string sPath, string sText)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(sPath));
            File.WriteAllText(sPath, sText);
        }

        public static int FreePort()
        {
            // Port 0 makes the system pick a free loopback port. The listener is stopped again so
            // the server can bind that port.
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int n = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return n;
        }

        /// <summary>
        /// Starts a stand-in server script; returns the process once it listens.
        /// </summary>
        public static Process Server(string sScript, string sArgs, int nPort)
        {
            ProcessStartInfo psi = new ProcessStartInfo("python3", Path.Combine(Repo, "stubs", sScript) + " " + sArgs + " --port " + nPort);
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            Process p = Process.Start(psi);
            // Blocks until the script writes its first line, which is taken as the sign that it
            // listens.
            p.StandardOutput.ReadLine();
            return p;
        }

        /// <summary>
        /// A patch server stand-in serving the product versions below sData.
        /// </summary>
        public static Process PatchServer(string sData, string sClient = null)
        {
            int nPort = FreePort();
            // The server records into sData + ".out", which Requests reads. Setting PatchURL
            // points the patcher at this server.
            Process p = Server("patchserver/patchserver.py", "--data " + sData + " --out " + sData + ".out" + (null == sClient ? "" : " --client " + sClient), nPort);
            cPatcherSettings.PatchURL = "http://127.0.0.1:" + nPort;
            return p;
        }

        public static string[] Requests(string sData)
        {
            string s = Path.Combine(sData + ".out", "requests.log");
            // A server that has had no requests may not have written the log, so a missing file
            // gives an empty array.
            return File.Exists(s) ? File.ReadAllLines(s) : new string[0];
        }

        public static void Stop(Process p)
        {
            // Errors, such as the process having ended already, are ignored so cleanup does not
            // fail a test.
            try { p.Kill(); p.WaitForExit(); } catch (Exception) { }
        }

        /// <summary>
        /// Runs a, with its windows, on a thread of its own.
        /// </summary>
        public static void Ui(Action a)
        {
            Exception ex = null;
            // An exception on the thread is stored and rethrown on the test thread as the inner
            // exception, so the test sees it.
            Thread t = new Thread(() => { try { a(); } catch (Exception e) { ex = e; } });
            // Windows Forms needs a single-threaded apartment.
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
            // Waits three minutes at most.
            Assert.True(t.Join(180000), "UI thread timed out");
            if (null != ex)
            {
                throw new Exception("on the UI thread", ex);
            }
        }

        /// <summary>
        /// Meant for the thread that owns the windows. DoEvents handles that thread's messages
        /// while it waits, every 20 ms, for up to nMilliseconds. The final assert checks the
        /// condition once more, so a late success still passes.
        /// </summary>
        public static void Pump(Func<bool> condition, string sWhat, int nMilliseconds = 60000)
        {
            Stopwatch sw = Stopwatch.StartNew();
            while (!condition() && sw.ElapsedMilliseconds < nMilliseconds)
            {
                Application.DoEvents();
                Thread.Sleep(20);
            }
            Assert.True(condition(), "waited for " + sWhat);
        }

        public static T Field<T>(object o, string sName)
        {
            // Passing a Type reads a static field. Otherwise the field is looked up on the
            // object's runtime type, public or not.
            Type t = o as Type ?? o.GetType();
            return (T)t.GetField(sName, BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public).GetValue(o is Type ? null : o);
        }

        public static object Call(object o, string sName, params object[] args)
        {
            Type t = o as Type ?? o.GetType();
            return t.GetMethod(sName, BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public).Invoke(o is Type ? null : o, args);
        }

        public static string LauncherLog()
        {
            // Flushed first so the text logged so far is on disk. FileShare.ReadWrite lets the
            // file be read while the logger keeps it open.
            cLog.Flush();
            using (FileStream fs = new FileStream(Path.Combine(Out, "launcher.log"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                return new StreamReader(fs).ReadToEnd();
            }
        }

        /// <summary>
        /// Ends the processes whose command line holds s (programs a test started).
        /// </summary>
        public static void KillProcesses(string s)
        {
            // Reads the process list from /proc, so this works on Linux only. Each folder whose
            // name starts with a digit is a process id.
            foreach (string sDir in Directory.GetDirectories("/proc").Where(d => char.IsDigit(Path.GetFileName(d)[0])))
            {
                try
                {
                    // cmdline holds the arguments separated by NUL characters, so s matches a
                    // substring of any argument. Reads fail for processes that end during the
                    // scan, and those are skipped.
                    if (File.ReadAllText(Path.Combine(sDir, "cmdline")).Contains(s))
                    {
                        Process.GetProcessById(int.Parse(Path.GetFileName(sDir))).Kill();
                    }
                }
                catch (Exception) { }
            }
        }
    }

    /// <summary>
    /// Records what cPatcher reports, as cMain.StatusMessageHandler receives it.
    /// </summary>
    class Recorder
    {
        public readonly List<KeyValuePair<etStatusCode, string>> Reports = new List<KeyValuePair<etStatusCode, string>>();

        /// <summary>
        /// Called from patch threads, hence the lock, which the readers take as well.
        /// </summary>
        public void Handler(etStatusCode e, string s)
        {
            lock (Reports)
            {
                Reports.Add(new KeyValuePair<etStatusCode, string>(e, s));
            }
        }

        public string Completed(etStatusCode e)
        {
            lock (Reports)
            {
                // The last message sent with code e, or null when none came, such as the result
                // string of a *_COMPLETED code.
                return Reports.Where(kv => kv.Key == e).Select(kv => kv.Value).LastOrDefault();
            }
        }

        public bool Said(string s)
        {
            lock (Reports)
            {
                // Searches only STATUS_UPDATE messages, by substring.
                return Reports.Any(kv => kv.Key == etStatusCode.STATUS_UPDATE && kv.Value.Contains(s));
            }
        }
    }
}
