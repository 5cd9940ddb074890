/*
 * Drives the launcher window and Program.Main from start to finish. Each test prepares a patch
 * server holding the game executable and a region ini, writes the environment file and
 * client.config, and sets the registry language and region. It then opens cMain on a UI thread and
 * waits until its private start flag turns on. Assertions read the window's controls and private
 * fields, the game's argument file, the copied environment ini, the registry and the launcher log.
 * Tests that change shared statics such as the language or the crash report URL set them back at
 * the end.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Hosting;
using Xunit;

namespace CYREVIA.Tests
{
    /// <summary>
    /// The launcher window as Program.Main builds it, on the game folder bin/game, with the
    /// patch server stand-in holding a client with the game stand-in.
    /// </summary>
    public class LauncherTests
    {
        /// <summary>
        /// NA is the first player region choice. Tests write it to the registry so the window opens
        /// without the region popup, which L8 triggers by removing it.
        /// </summary>
        static readonly Hosting.Region NA = RegionSelection.PlayerChoices[0];

        /// <summary>
        /// sEnvironmentExtra is pasted as raw attribute text into the EnvironmentSettings element,
        /// so callers pass whole attributes such as LogReportEnabled="True".
        /// </summary>
        static Process Setup(string sEnvironmentExtra = "")
        {
            H.UseLocalization("CYREVIALauncher");
            CYREVIAInstallationRegistry.Init();
            string sData = H.NewDir("patchdata");
            Directory.CreateDirectory(Path.Combine(sData, "Client", "1.0.0.1", "Binaries"));
            File.Copy(Path.Combine(H.Out, "CYREVIAGame.exe"), Path.Combine(sData, "Client", "1.0.0.1", "Binaries", "CYREVIAGame.exe"));
            H.Write(Path.Combine(sData, "www", "CYREVIAGame", "Config", "EnvironmentGame_NA.ini"), "[NA]");
            Process server = H.PatchServer(sData);
            // PatchURL is read after the server has started, so the environment file points the
            // launcher at that server. NotesURL keeps {language} for the launcher to fill in,
            // which L7 sees as fr-FR.
            H.Write(Path.Combine(H.Out, cMain.ENVIRONMENT_FILE), "<Launcher><EnvironmentSettings PatchURL=\"" + cPatcherSettings.PatchURL
                + "\" NotesURL=\"" + cPatcherSettings.PatchURL + "/notes/{language}.html\" " + sEnvironmentExtra + "/></Launcher>");
            H.Write(Path.Combine(H.Root, "Binaries", "client.config"), "<Launcher><Settings Exe=\"Binaries\\CYREVIAGame.exe\" Params=\"-StatsGC\" /></Launcher>");
            // The installed manifest and game exe are removed, so every Show patches the client
            // again from the server instead of finding it already current.
            foreach (string sFile in new[] { "ClientFiles.xml", "Binaries/CYREVIAGame.exe" })
            {
                File.Delete(Path.Combine(H.Root, sFile));
            }
            // The log is opened only when it is closed, because closing the window leaves it null
            // (L11 checks this).
            if (null == cLog.Out)
            {
                cLog.Open(true);
            }
            return server;
        }

        /// <summary>
        /// Messages are pumped until m_bStartEnabled is true, so the code after Show sees the
        /// window after its client patch.
        /// </summary>
        static cMain Show()
        {
            cMain main = new cMain();
            main.Show();
            H.Pump(() => H.Field<bool>(main, "m_bStartEnabled"), "the client patch");
            return main;
        }

        [Fact]
        public void L1_L6_WindowLoadsPatchesAndStartsTheGame()
        {
            Process server = Setup();
            CYREVIAInstallationRegistry.SetRegistryLanguage("English", "English");
            CYREVIAInstallationRegistry.SetRegistryRegion(NA);
            string sArgs = Path.Combine(H.Root, "Binaries", "game_args.txt");
            // The args file is deleted first, so the file appearing after the click is the signal
            // that the game was started.
            if (File.Exists(sArgs)) File.Delete(sArgs);
            H.Ui(() =>
            {
                cMain main = Show();
                Assert.Equal("CYREVIA Launcher", main.Text);
                Assert.NotNull(main.BackgroundImage);
                Assert.Equal(800, main.ClientSize.Width);
                // Start is clicked through its private handler.
                H.Call(main, "btnStart_Click", null, EventArgs.Empty);
                H.Pump(() => File.Exists(sArgs), "the game");
                Assert.True(main.Patcher.m_bIsBlockRepairAfterClientLaunch);
                main.Close();
            });
            H.Stop(server);
            // The game's arguments are the Params from client.config followed by the language code
            // of the registry language.
            Assert.Equal("-StatsGC -language=1033", File.ReadAllText(sArgs).Trim());
            // The region's ini from the server's www folder becomes the game's EnvironmentGame.ini
            // under the game root.
            Assert.Equal("[NA]", File.ReadAllText(Path.Combine(H.Root, "CYREVIAGame", "Config", "EnvironmentGame.ini")));
            string sLog = H.LauncherLog();
            Assert.Contains("Language: English (1033)", sLog);
            Assert.Contains("Client update completed: ''", sLog);
        }

        [Fact]
        public void L7_L9_LanguageChoiceChangesTextsRegistryAndNotes()
        {
            Process server = Setup();
            // A text left empty in the table the window switches from.
            string sEnglish = Path.Combine(H.Out, "Localization", "English", Path.GetFileNameWithoutExtension(cGlobals.APPLICATION_NAME) + ".English.xml");
            // The edit goes into the English table in the output folder before the window loads
            // it, so the switch to French starts from a table with sRebootLater blank.
            File.WriteAllText(sEnglish, File.ReadAllText(sEnglish).Replace("sRebootLater=\"Reboot Later\"", "sRebootLater=\"\""));
            CYREVIAInstallationRegistry.SetRegistryLanguage("English", "English");
            CYREVIAInstallationRegistry.SetRegistryRegion(NA);
            H.Ui(() =>
            {
                cMain main = Show();
                // Options and then Language are clicked through their handlers. The language popup
                // is the last PopupForm the window owns.
                H.Call(main, "btnOptions_Click", null, EventArgs.Empty);
                H.Call(main, "btnLanguage_Click", null, EventArgs.Empty);
                PopupForm popup = main.OwnedForms.OfType<PopupForm>().Last();
                RadioButton french = popup.buttons.Single(b => "French" == b.Name);
                french.Checked = true;
                // The French choice is submitted through SubmitChoiceAndHide, as a click on the
                // popup would, and the window's title, status label and tooltip must change at
                // once.
                H.Call(popup, "SubmitChoiceAndHide", french);

                Assert.Equal("Lanceur CYREVIA", main.Text);
                Assert.Equal("Terminé", H.Field<Label>(main, "m_lblStatus").Text);
                // Exactly one button sits at Left 135, and its tooltip is the one checked in
                // French.
                Assert.Single(main.Controls.OfType<Button>(), b => 135 == b.Left);
                ToolTip tip = H.Field<ToolTip>(main, "m_ToolTip");
                Assert.Equal("Choisir la langue", tip.GetToolTip(main.Controls.OfType<Button>().Single(b => 135 == b.Left)));
                main.Close();
            });
            H.Stop(server);
            // After closing, the choice shows in three places: the notes URL built with fr-FR, the
            // registry language, and settings language code 1036.
            Assert.Contains("Release notes: " + cPatcherSettings.PatchURL + "/notes/fr-FR.html", H.LauncherLog());
            Assert.Equal("French", CYREVIAInstallationRegistry.GetRegistryLanguage("English"));
            Assert.Equal(1036u, cPatcherSettings.Language.ToInt());
            // A new start reads the choice back: a new AppDomain runs the static constructors again, as a new process does.
            Process again = Setup();
            // The new domain reuses the current setup information, so it loads the same
            // assemblies. NewStart passes the title back with SetData because the window object
            // stays in that domain.
            AppDomain start = AppDomain.CreateDomain("new start", null, AppDomain.CurrentDomain.SetupInformation);
            start.DoCallBack(NewStart);
            H.Stop(again);
            Assert.Equal("Lanceur CYREVIA", start.GetData("title"));
            AppDomain.Unload(start);
            // English is put back in both the registry and the settings, so later tests start in
            // English.
            CYREVIAInstallationRegistry.SetRegistryLanguage("English", "English");
            cPatcherSettings.Language.Set("English");
        }

        static void NewStart()
        {
            H.Ui(() =>
            {
                cMain main = Show();
                AppDomain.CurrentDomain.SetData("title", main.Text);
                main.Close();
            });
        }

        [Fact]
        public void L8_MissingRegionIsAskedAndSaved()
        {
            Process server = Setup();
            CYREVIAInstallationRegistry.SetRegistryLanguage("English", "English");
            // With the region value removed, the window opens its region popup during Show.
            CYREVIAInstallationRegistry.RemoveRegistryValue(CYREVIAInstallationRegistry.sValueName_Launcher_Region);
            H.Ui(() =>
            {
                cMain main = Show();
                PopupForm popup = H.Field<PopupForm>(main, "m_RegionPopup");
                Assert.True(popup.Visible);
                // Only one region is offered, so Single both picks it and checks that count.
                RadioButton na = popup.buttons.Single();
                Assert.Equal("North America (NA)", na.Name);
                Assert.NotNull(na.Image);
                na.Checked = true;
                H.Call(popup, "SubmitChoiceAndHide", na);
                main.Close();
            });
            H.Stop(server);
            // The choice is read back from the registry after the window has closed.
            Assert.Equal(NA, RegionSelection.RegistryLoad());
        }

        [Fact]
        public void L11_L13_CloseEndsThreadsPrintsStatsStartsTheLogReport()
        {
            string sCrashLog = Path.Combine(H.Out, "CrashReport.log");
            // The old crash log is deleted, so the wait below can only be met by this run's
            // report.
            if (File.Exists(sCrashLog)) File.Delete(sCrashLog);
            // The extra attributes turn on the log report on close and aim it at a port from
            // FreePort, with tests as the reporter name.
            Process server = Setup("LogReportEnabled=\"True\" LogReportURL=\"http://127.0.0.1:" + H.FreePort() + "/report\" LogReportReporter=\"tests\"");
            CYREVIAInstallationRegistry.SetRegistryRegion(NA);
            H.Ui(() =>
            {
                cMain main = Show();
                main.Close();
            });
            H.Stop(server);
            // Closing the window closes the log, so it is null here and is opened again before the
            // log is read.
            Assert.Null(cLog.Out);
            cLog.Open(true);
            string sLog = H.LauncherLog();
            // FILE_PATCHED is 1 because the server's client holds one file, the game exe, which
            // Setup deleted from the game folder.
            Assert.Matches(@"\[STATS\] FILE_PATCHED +\t1", sLog);
            Assert.Contains("<STATS", sLog);
            Assert.Contains("Launcher closed", sLog);
            Assert.Contains("-type log -reporter \"tests\"", sLog);
            try
            {
                // The wait ends when the reporter's CrashReport.log names tests as reporter.
                // Reporter processes are killed in finally whether or not the wait succeeds.
                Assert.True(SpinWait.SpinUntil(() => File.Exists(sCrashLog) && File.ReadAllText(sCrashLog).Contains("Reporter:          tests"), 60000), "the log report");
                Assert.Matches("Type: +log", File.ReadAllText(sCrashLog));
            }
            finally
            {
                H.KillProcesses("BugReport.exe");
            }
        }

        [Fact]
        public void L12_ErrorStartsTheReporter()
        {
            // The crash report URL and reporter are set before the error is logged. The URL is
            // cleared in finally, so errors in later tests start no reporter.
            cPatcherSettings.m_sCrashReportURL = "http://127.0.0.1:" + H.FreePort() + "/report";
            cPatcherSettings.m_sCrashReportReporter = "tests";
            if (null == cLog.Out)
            {
                cLog.Open(true);
            }
            string sCrashLog = Path.Combine(H.Out, "CrashReport.log");
            if (File.Exists(sCrashLog)) File.Delete(sCrashLog);
            cLog.Error("something broke");
            try
            {
                // The test waits for both the error type and the User build line, so it does not
                // read a report that is only partly written.
                Assert.True(SpinWait.SpinUntil(() => File.Exists(sCrashLog) && File.ReadAllText(sCrashLog).Contains("Type:              error") && File.ReadAllText(sCrashLog).Contains("User build:"), 60000));
                string sReporter = File.ReadAllText(sCrashLog);
                Assert.Contains("[CYREVIA Launcher] something broke", sReporter);
                // The report carries the error text and the path of launcher.log in the output
                // folder.
                Assert.Contains(Path.Combine(H.Out, "launcher.log"), sReporter);
            }
            finally
            {
                H.KillProcesses("BugReport.exe");
                cPatcherSettings.m_sCrashReportURL = "";
            }
        }

        [Fact]
        public void L16_StartChecksLetThisUserThroughToTheWindow()
        {
            // Program is found by name in the launcher assembly, and its Main is called through
            // reflection.
            Type program = typeof(cMain).Assembly.GetType("Hosting.Program");
            // An unknown first argument ends the launcher before any check.
            H.Ui(() => H.Call(program, "Main", (object)new[] { "-unknown" }));
            Assert.Empty(Application.OpenForms.OfType<cMain>());

            Process server = Setup();
            CYREVIAInstallationRegistry.SetRegistryRegion(NA);
            // Main blocks while its window runs. A second thread finds the window once its handle
            // exists, waits for the start flag and closes it through Invoke on the window's
            // thread. Main then returns, and the closer can be joined.
            Thread closer = new Thread(() =>
            {
                cMain main = null;
                SpinWait.SpinUntil(() => null != (main = Application.OpenForms.OfType<cMain>().FirstOrDefault()) && main.IsHandleCreated, 60000);
                SpinWait.SpinUntil(() => H.Field<bool>(main, "m_bStartEnabled"), 60000);
                main.Invoke(new Action(main.Close));
            });
            closer.Start();
            H.Ui(() => H.Call(program, "Main", (object)new string[0]));
            closer.Join();
            H.Stop(server);
            // The log shut by the closed window is opened again, and the test checks that the
            // client update inside Main went through.
            cLog.Open(true);
            Assert.Contains("Client update completed: ''", H.LauncherLog());
        }
    }
}
