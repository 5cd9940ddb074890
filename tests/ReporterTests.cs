/*
 * Drives the BugReport error reporter through the same command-line switches that its Program.Main
 * hands to frmReport. The tests cover posting a quiet report to a local report server, the detail
 * window, the exit code when the URL is missing, localized texts, the player and developer
 * layouts, declining to send, and dxdiag handling. Controls are read by their field names given as
 * strings, so renaming a control in frmReport, frmDetail or frmBugReference breaks these tests.
 * Registry language and the shared CrashReport.log carry state between tests.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using BugReport;
using Hosting;
using ICSharpCode.SharpZipLib.Zip;
using Xunit;

namespace CYREVIA.Tests
{
    /// <summary>
    /// The error reporter, BugReport.exe, as its Program.Main builds frmReport.
    /// </summary>
    public class ReporterTests
    {
        /// <summary>
        /// Writes a log with a critical-error marker followed by two stack lines. Later tests
        /// expect the two lines after the marker to come out as the callstack.
        /// </summary>
        static string Log()
        {
            string s = H.NewDir("crash") + "/crash.log";
            File.WriteAllText(s, "start\n=== Critical error: ===\nat Game.Crash()\nat Game.Main()\n");
            return s;
        }

        static T Control<T>(Form f, string sName)
        {
            return H.Field<T>(f, sName);
        }

        [Fact]
        public void R1_R4_QuietReportIsZippedAndPosted()
        {
            H.UseLocalization("BugReport");
            CYREVIAInstallationRegistry.SetRegistryLanguage("English", "English");
            string sStore = H.NewDir("reports"), sLog = Log();
            int nPort = H.FreePort();
            Process server = H.Server("reportserver/reportserver.py", "--store " + sStore, nPort);
            // Program is reached by reflection through frmReport's assembly and invoked with one
            // string array as the whole argument list. The -quiet switch sends without user
            // interaction.
            H.Ui(() => H.Call(typeof(frmReport).Assembly.GetType("BugReport.Program"), "Main", (object)new[] {
                "-url", "http://127.0.0.1:" + nPort + "/report", "-type", "crash", "-summary", "it crashed", "-log", sLog, "-quiet" }));
            H.Stop(server);
            // The test expects the first stored report under the folder named 1.
            string sReport = Path.Combine(sStore, "1");
            Assert.Equal("crash", File.ReadAllText(Path.Combine(sReport, "type.txt")));
            Assert.Equal("it crashed", File.ReadAllText(Path.Combine(sReport, "summary.txt")));
            // No switch passes the reporter name, yet CYREVIA must be stored as the reporter.
            Assert.Equal("CYREVIA", File.ReadAllText(Path.Combine(sReport, "reporter.txt")));
            using (ZipFile zip = new ZipFile(Path.Combine(sReport, "report.zip")))
            {
                // The log is zipped under its bare file name, without its folder.
                Assert.Equal("crash.log", zip[0].Name);
            }
        }

        [Fact]
        public void R3_R5_DetailWindowListsFilesAndCallstack()
        {
            H.UseLocalization("BugReport");
            string sLog = Log(), sExtra = Path.Combine(Path.GetDirectoryName(sLog), "extra.txt");
            File.WriteAllText(sExtra, "x");
            H.Ui(() =>
            {
                frmReport f = new frmReport(new[] { "-url", "http://127.0.0.1:1/r", "-type", "crash", "-summary", "s", "-file", sExtra, "-log", sLog });
                Assert.Contains("at Game.Crash()", Control<TextBox>(f, "txtError").Text);
                frmDetail d = H.Field<frmDetail>(f, "frmDetailView");
                // Files are listed in the order of their switches: -file first, then -log.
                Assert.Equal(new[] { sExtra, sLog }, H.Field<ListBox>(d, "lstFiles").Items.Cast<string>());
                // Only the lines after the marker form the callstack, and their \n endings from
                // the log come out as \r\n.
                Assert.Equal("at Game.Crash()\r\nat Game.Main()\r\n", H.Field<TextBox>(d, "txtCallstack").Text);
            });
        }

        [Fact]
        public void R6_MissingUrlEndsWithExitCode1()
        {
            // Runs under mono as a separate process, since an exit code is asserted and Main
            // ending the process would end the test run. -url is left out on purpose.
            ProcessStartInfo psi = new ProcessStartInfo("mono", Path.Combine(H.Out, "BugReport.exe") + " -type crash -summary s -quiet");
            psi.UseShellExecute = false;
            // CrashReport.log is expected in this working directory.
            psi.WorkingDirectory = H.NewDir("r6");
            Process p = Process.Start(psi);
            Assert.True(p.WaitForExit(60000));
            Assert.Equal(1, p.ExitCode);
            Assert.Contains("Message: Invalid command line parameters.", File.ReadAllText(Path.Combine(psi.WorkingDirectory, "CrashReport.log")));
        }

        [Fact]
        public void R7_TextsInTheInstallationLanguage()
        {
            H.UseLocalization("BugReport");
            CYREVIAInstallationRegistry.SetRegistryLanguage("English", "French");
            try
            {
                H.Ui(() =>
                {
                    frmReport f = new frmReport(new[] { "-url", "http://127.0.0.1:1/r", "-type", "crash", "-summary", "s" });
                    Assert.Equal("&Envoyer", Control<Button>(f, "cmdSend").Text);
                    Assert.Equal("Cliquez ici", Control<LinkLabel>(f, "linkViewData").Text);
                    Assert.Equal("Fermer", H.Field<Button>(H.Field<frmDetail>(f, "frmDetailView"), "btnClose").Text);
                    // The reference label must fit its text when word-wrapped at its own size. A
                    // longer French text that spills below the label fails the test.
                    Label id = Control<Label>(new frmBugReference("crash", "s", "Reference:CYREVIA-1"), "lblReportID");
                    Assert.True(TextRenderer.MeasureText(id.Text, id.Font, id.Size, TextFormatFlags.WordBreak).Height <= id.Height, id.Text + " is cut");
                });
            }
            finally
            {
                CYREVIAInstallationRegistry.SetRegistryLanguage("English", "English");
            }
        }

        [Fact]
        public void R8_PlayerAndDeveloperBuilds()
        {
            H.UseLocalization("BugReport");
            CYREVIAInstallationRegistry.SetRegistryLanguage("English", "English");
            H.Ui(() =>
            {
                // -user collapses Panel1 of Split2 and leaves the error code out of the title.
                // Without -user, code 42 gives the title "ERROR CODE: 42".
                frmReport user = new frmReport(new[] { "-url", "u", "-type", "crash", "-summary", "s", "-user", "-errorcode", "42" });
                Assert.True(Control<SplitContainer>(user, "Split2").Panel1Collapsed);
                Assert.DoesNotContain("ERROR CODE", Control<Label>(user, "lblTitle").Text);
                frmReport developer = new frmReport(new[] { "-url", "u", "-type", "crash", "-summary", "s", "-errorcode", "42" });
                Assert.False(Control<SplitContainer>(developer, "Split2").Panel1Collapsed);
                Assert.Equal("ERROR CODE: 42", Control<Label>(developer, "lblTitle").Text);
                // With -disableapplog, this summary must not reach CrashReport.log, while the
                // earlier "s" summary does.
                new frmReport(new[] { "-url", "u", "-type", "crash", "-summary", "no app log", "-disableapplog" });
            });
            string sLog = File.ReadAllText(Path.Combine(H.Out, "CrashReport.log"));
            Assert.Contains("Summary:           s", sLog);
            Assert.DoesNotContain("Summary:           no app log", sLog);
        }

        [Fact]
        public void R2_DontSendSendsNothing()
        {
            H.UseLocalization("BugReport");
            string sStore = H.NewDir("reports");
            int nPort = H.FreePort();
            Process server = H.Server("reportserver/reportserver.py", "--store " + sStore, nPort);
            H.Ui(() =>
            {
                frmReport f = new frmReport(new[] { "-url", "http://127.0.0.1:" + nPort + "/report", "-type", "crash", "-summary", "s" });
                f.Show();
                // Invokes the No Send handler directly instead of simulating a click.
                H.Call(f, "cmdNoSend_Click", null, EventArgs.Empty);
                H.Pump(() => !f.Visible, "the window to close");
            });
            // Gives any request that was sent anyway time to reach the server before it stops, so
            // an empty store means nothing was posted.
            Thread.Sleep(500);
            H.Stop(server);
            Assert.Empty(Directory.GetDirectories(sStore));
        }

        [Fact]
        public void R9_DxdiagWritesItsFileOrIsWarnedAndLeftOut()
        {
            H.UseLocalization("BugReport");
            string sCrashLog = Path.Combine(H.Out, "CrashReport.log");
            H.Ui(() =>
            {
                // With no dxdiag to run, nothing is attached and the failure goes to
                // CrashReport.log instead.
                frmReport f = new frmReport(new[] { "-url", "u", "-type", "crash", "-summary", "s", "-dxdiag", "-quiet" });
                Assert.Empty(H.Field<System.Collections.Generic.List<string>>(f, "Attachments"));
            });
            Assert.Contains("Message: Unable to run dxdiag.exe.", File.ReadAllText(sCrashLog));

            // A dxdiag on the PATH, started from a folder whose path holds a space, gets that path whole.
            string sBin = H.NewDir("bin"), sWork = H.NewDir("with space"), sPath = Environment.GetEnvironmentVariable("PATH"), sCwd = Directory.GetCurrentDirectory();
            // A shell script stands in for dxdiag and writes to its second argument only when the
            // first is /t.
            File.WriteAllText(Path.Combine(sBin, "dxdiag.exe"), "#!/bin/sh\n[ \"$1\" = /t ] && echo DxDiag > \"$2\"\n");
            Process.Start("chmod", "+x " + Path.Combine(sBin, "dxdiag.exe")).WaitForExit();
            // The colon separator puts the script's folder first in a Unix PATH.
            Environment.SetEnvironmentVariable("PATH", sBin + ":" + sPath);
            Directory.SetCurrentDirectory(sWork);
            try
            {
                H.Ui(() => new frmReport(new[] { "-url", "u", "-type", "crash", "-summary", "s", "-dxdiag", "-quiet" }));
                // The file appearing inside the spaced folder shows the output path reached the
                // script as one argument. The wait allows for the process finishing after the form
                // is built.
                Assert.True(SpinWait.SpinUntil(() => File.Exists(Path.Combine(sWork, "dxdiag.txt")), 10000));
            }
            finally
            {
                // Restores the directory and PATH even on failure, since both are process-wide and
                // other tests depend on them.
                Directory.SetCurrentDirectory(sCwd);
                Environment.SetEnvironmentVariable("PATH", sPath);
            }
        }
    }
}
