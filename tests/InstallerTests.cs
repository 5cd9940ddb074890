/*
 * Runs the client update on a game folder whose TPI directory holds a copied sample installer and
 * a TPI.XML that points at a chosen setup file, then checks the registry key the installer writes
 * and the launcher log. Game builds the folder, Server starts a patch server holding one client
 * file, VersionFile runs the launcher-side update, and ClientUpdate then runs the client-side
 * update on a new cPatcher and returns the Recorder that captured its reports. Each test calls
 * them in that order.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Hosting;
using Microsoft.Win32;
using Xunit;

namespace CYREVIA.Tests
{
    /// <summary>
    /// The third-party installers that ClientUpdate runs from TPI/TPI.XML, with the stand-in
    /// plug-in stubs/tpi.
    /// </summary>
    public class InstallerTests
    {
        const string KEY = @"SOFTWARE\CYREVIA Sample Runtime";

        /// <summary>
        /// The registry key is deleted first, and the false argument means a missing key is no
        /// error, so a key left by an earlier run cannot make the installer look installed. Only
        /// the SampleInstaller.exe setup path in the template XML is swapped for sSetup. A result
        /// file is written beside the installer only when sResult is not null.
        /// </summary>
        static string Game(string sSetup, string sResult)
        {
            Registry.LocalMachine.DeleteSubKeyTree(KEY, false);
            string sRoot = H.NewDir("tpi");
            Directory.CreateDirectory(Path.Combine(sRoot, "TPI"));
            File.Copy(Path.Combine(H.Out, "SampleInstaller.exe"), Path.Combine(sRoot, "TPI", "SampleInstaller.exe"));
            File.WriteAllText(Path.Combine(sRoot, "TPI", "TPI.XML"), File.ReadAllText(Path.Combine(H.Repo, "stubs", "tpi", "TPI.XML"))
                .Replace("<SetupFileRelativePath>SampleInstaller.exe", "<SetupFileRelativePath>" + sSetup));
            if (null != sResult)
            {
                File.WriteAllText(Path.Combine(sRoot, "TPI", "SampleInstaller.result"), sResult);
            }
            return sRoot;
        }

        /// <summary>
        /// A new cPatcher is initialised with the recorder's handler and the game root, and
        /// ClientUpdate runs with empty arguments, so each call reports into a new Recorder.
        /// </summary>
        static Recorder ClientUpdate(string sRoot, Process server)
        {
            Recorder r = new Recorder();
            cPatcher p = new cPatcher();
            p.Init(r.Handler, sRoot);
            p.ClientUpdate("");
            return r;
        }

        static Process Server()
        {
            string sData = H.NewDir("patchdata");
            H.Write(Path.Combine(sData, "Client", "1.0.0.1", "Binaries", "a.txt"), "A1");
            return H.PatchServer(sData);
        }

        /// <summary>
        /// This is the launcher half of the order the window uses: launcher update before client
        /// update. Its reports go to a Recorder that is dropped.
        /// </summary>
        static void VersionFile(string sRoot)
        {
            cPatcher p = new cPatcher();
            p.Init(new Recorder().Handler, sRoot);
            p.PatcherUpdate("");
        }

        [Fact]
        public void L15_InstalledOnceThenSkipped()
        {
            Process server = Server();
            string sRoot = Game("SampleInstaller.exe", null);
            VersionFile(sRoot);
            Recorder r = ClientUpdate(sRoot, server);
            Assert.Equal("", r.Completed(etStatusCode.STATUS_CLIENT_UPDATE_COMPLETED));
            Assert.True(r.Said("Sample Runtime."));
            Assert.NotNull(Registry.LocalMachine.OpenSubKey(KEY));
            Assert.Contains("Sample Runtime:1.0 install complete.", H.LauncherLog());

            // This is a second run on the same folder. The key from the first run is still
            // present, so the installer must not be announced again and the log must say it is
            // already installed.
            r = ClientUpdate(sRoot, server);
            H.Stop(server);
            Assert.False(r.Said("Sample Runtime."));
            Assert.Contains("Sample Runtime:1.0 already installed.", H.LauncherLog());
        }

        [Fact]
        public void L15_FailingSetupIsReportedAndPatchingGoesOn()
        {
            Process server = Server();
            // The setup path names a file that is not in TPI, so the install fails. The client
            // file a.txt must still arrive and the update must still complete.
            string sRoot = Game("missing-setup.exe", null);
            VersionFile(sRoot);
            Recorder r = ClientUpdate(sRoot, server);
            H.Stop(server);
            Assert.Equal("", r.Completed(etStatusCode.STATUS_CLIENT_UPDATE_COMPLETED));
            Assert.True(File.Exists(Path.Combine(sRoot, "Binaries", "a.txt")));
            Assert.Contains("Sample Runtime:1.0 install error", H.LauncherLog());
        }

        [Fact]
        public void L15_RestartNeededAsksRebootNowOrLater()
        {
            Process server = Server();
            // With the result file set to "2", this run is expected to end in the reboot question.
            string sRoot = Game("SampleInstaller.exe", "2");
            VersionFile(sRoot);
            Recorder r = null;
            // The update runs on its own STA thread because the reboot question blocks it. The
            // test finds the box among the open forms by its title and clicks No through Invoke,
            // which runs the click on the box's thread.
            Thread t = new Thread(() => r = ClientUpdate(sRoot, server));
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
            try
            {
                // The reboot question is a message box on the patch thread: answer "later".
                Form box = null;
                Assert.True(SpinWait.SpinUntil(() => null != (box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == "CYREVIA Launcher")), 60000), "the reboot question");
                box.Invoke(new Action(() => box.Controls.OfType<Button>().Single(b => "No" == b.Text).PerformClick()));
                Assert.True(t.Join(60000));
                // Answering No turns into a reboot_later completion and a log line asking the user
                // to rerun the launcher.
                Assert.Equal("reboot_later", r.Completed(etStatusCode.STATUS_CLIENT_UPDATE_COMPLETED));
                Assert.Contains(cLocalizationTable.PleaseRerunTheLauncherAfterRebooting, H.LauncherLog());
            }
            finally
            {
                H.Stop(server);
                // cReboot keeps the request for the life of the process: this test's ends here.
                H.Field<object>(typeof(cReboot), "m_Info").GetType().GetField("m_bHasReboot").SetValue(H.Field<object>(typeof(cReboot), "m_Info"), false);
            }
        }
    }
}
