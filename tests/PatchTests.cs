using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Hosting;
using ICSharpCode.SharpZipLib.Zip;
using Xunit;

namespace CYREVIA.Tests
{
    /// <summary>
    /// The patch pipeline through cPatcher, as cMain drives it, against the patch server stand-in.
    /// </summary>
    public class PatchTests
    {
        static string Data()
        {
            string s = H.NewDir("patchdata");
            H.Write(Path.Combine(s, "Client", "1.0.0.1", "Binaries", "a.txt"), "A1");
            H.Write(Path.Combine(s, "Client", "1.0.0.1", "CYREVIAGame", "b.txt"), "B1");
            H.Write(Path.Combine(s, "Client", "1.0.0.1", "CYREVIAGame", "old.txt"), "OLD");
            H.Write(Path.Combine(s, "Client", "1.0.0.2", "Binaries", "a.txt"), "A1");
            H.Write(Path.Combine(s, "Client", "1.0.0.2", "CYREVIAGame", "b.txt"), "B2");
            H.Write(Path.Combine(s, "Client", "1.0.0.2", "CYREVIAGame", "c.txt"), "C2");
            H.Write(Path.Combine(s, "www", "CYREVIAGame", "Config", "EnvironmentGame_NA.ini"), "[NA]");
            return s;
        }

        /// <summary>
        /// The launcher thread (version file), then the client thread, as cMain starts them.
        /// </summary>
        static Recorder Patch(string sRoot, string sArgs = "")
        {
            Recorder r = new Recorder();
            cPatcher p = new cPatcher();
            p.Init(r.Handler, sRoot);
            p.PatcherUpdate("");
            p.ClientUpdate(sArgs);
            return r;
        }

        static string Read(string sRoot, string sFile)
        {
            return File.ReadAllText(Path.Combine(sRoot, sFile));
        }

        [Fact]
        public void L3_ClientPatchedFromNothingThenOnlyChangedFiles()
        {
            string sData = Data(), sRoot = H.NewDir("game");
            // The first run is expected to install 1.0.0.1. The later server, started without a
            // version argument, leads to 1.0.0.2.
            Process server = H.PatchServer(sData, "1.0.0.1");
            Recorder r = Patch(sRoot);
            H.Stop(server);
            Assert.Equal("", r.Completed(etStatusCode.STATUS_CLIENT_UPDATE_COMPLETED));
            Assert.Equal("B1", Read(sRoot, "CYREVIAGame/b.txt"));
            // old.txt is present after this run because it belongs to 1.0.0.1.
            Assert.Equal("OLD", Read(sRoot, "CYREVIAGame/old.txt"));
            Assert.Contains("Version=\"1.0.0.1\"", Read(sRoot, "ClientFiles.xml"));
            Assert.Contains(r.Reports, kv => etStatusCode.PROGRESS_OVERALL_UPDATE == kv.Key);

            // The request log beside the data folder, under its .out suffix, is deleted, so the
            // checks below see only the second run's requests.
            File.Delete(Path.Combine(sData + ".out", "requests.log"));
            server = H.PatchServer(sData);
            r = Patch(sRoot);
            H.Stop(server);
            Assert.Equal("", r.Completed(etStatusCode.STATUS_CLIENT_UPDATE_COMPLETED));
            Assert.Equal("B2", Read(sRoot, "CYREVIAGame/b.txt"));
            Assert.Equal("C2", Read(sRoot, "CYREVIAGame/c.txt"));
            Assert.False(File.Exists(Path.Combine(sRoot, "CYREVIAGame/old.txt")));
            Assert.Contains("Version=\"1.0.0.2\"", Read(sRoot, "ClientFiles.xml"));
            string[] requests = H.Requests(sData);
            // Files are fetched as zips under Client<version> paths. a.txt, equal in both
            // versions, must not be requested.
            Assert.Contains("GET /Client1.0.0.2/CYREVIAGame/b.txt.zip", requests);
            Assert.DoesNotContain("GET /Client1.0.0.2/Binaries/a.txt.zip", requests);
            // Patching also records where each region's environment ini was saved: under Patches
            // in the game root, joined with a forward slash.
            Assert.Equal(sRoot + "/Patches/EnvironmentGame_NA.ini", RegionSelection.EnvironmentGameTempPathsPerRegion[RegionSelection.PlayerChoices[0]]);
        }

        [Fact]
        public void L4_RepairFetchesDamagedFileAndRemovesOldPackages()
        {
            string sData = Data(), sRoot = H.NewDir("game");
            Process server = H.PatchServer(sData);
            // The current version is installed first. Then b.txt is damaged, and an old background
            // package folder is added.
            Patch(sRoot);
            File.WriteAllText(Path.Combine(sRoot, "CYREVIAGame/b.txt"), "XX");
            Directory.CreateDirectory(Path.Combine(sRoot, "Patches", "Background1.0.0.1"));

            Recorder r = Patch(sRoot, "repair");
            H.Stop(server);
            Assert.Equal("repair", r.Completed(etStatusCode.STATUS_CLIENT_UPDATE_COMPLETED));
            Assert.Equal("B2", Read(sRoot, "CYREVIAGame/b.txt"));
            Assert.False(Directory.Exists(Path.Combine(sRoot, "Patches", "Background1.0.0.1")));
        }

        [Fact]
        public void L5_BackgroundDownloadIsTakenUpByTheNextClientPatch()
        {
            string sData = Data(), sRoot = H.NewDir("game");
            Process server = H.PatchServer(sData, "1.0.0.1");
            Recorder r = Patch(sRoot);
            // A second patcher on the same root runs BackgroundUpdate on its own thread. It first
            // reports available and then waits on m_StartBackgroundDownload.
            cPatcher p = new cPatcher();
            p.Init(r.Handler, sRoot);
            Thread t = new Thread(p.BackgroundUpdate);
            t.Start("");
            SpinWait.SpinUntil(() => "available" == r.Completed(etStatusCode.STATUS_BACKGROUND_UPDATE_COMPLETED), 30000);
            // What cMain's start button does once the game runs.
            p.m_bIsBGPatchStarted = true;
            // The flag is set first, then the event that releases the waiting thread.
            p.m_StartBackgroundDownload.Set();
            Assert.True(t.Join(30000));
            H.Stop(server);
            Assert.Equal("downloaded", r.Completed(etStatusCode.STATUS_BACKGROUND_UPDATE_COMPLETED));
            // A finished background download is a Background<version> folder under Patches holding
            // a Downloaded file. The game files stay at the old version until the next client
            // patch.
            string sPackage = Path.Combine(sRoot, "Patches", "Background1.0.0.2");
            Assert.True(File.Exists(Path.Combine(sPackage, "Downloaded")));
            Assert.Equal("B1", Read(sRoot, "CYREVIAGame/b.txt"));

            File.Delete(Path.Combine(sData + ".out", "requests.log"));
            server = H.PatchServer(sData);
            r = Patch(sRoot);
            H.Stop(server);
            Assert.Equal("", r.Completed(etStatusCode.STATUS_CLIENT_UPDATE_COMPLETED));
            Assert.Equal("B2", Read(sRoot, "CYREVIAGame/b.txt"));
            Assert.DoesNotContain(H.Requests(sData), s => s.Contains("/Client1.0.0.2/CYREVIAGame/"));
            Assert.False(Directory.Exists(sPackage));

            // The patcher is closed while the background thread waits: the thread still ends and reports.
            sRoot = H.NewDir("game");
            server = H.PatchServer(sData, "1.0.0.1");
            r = Patch(sRoot);
            p = new cPatcher();
            p.Init(r.Handler, sRoot);
            Exception ex = null;
            t = new Thread(() => { try { p.BackgroundUpdate(""); } catch (Exception e) { ex = e; } });
            t.Start();
            SpinWait.SpinUntil(() => "available" == r.Completed(etStatusCode.STATUS_BACKGROUND_UPDATE_COMPLETED), 30000);
            // Close comes before the event, so the thread wakes on a closed patcher. It must end
            // within the join timeout without throwing and report error.
            p.Close();
            p.m_StartBackgroundDownload.Set();
            Assert.True(t.Join(30000));
            H.Stop(server);
            Assert.Null(ex);
            Assert.Equal("error", r.Completed(etStatusCode.STATUS_BACKGROUND_UPDATE_COMPLETED));
        }

        [Fact]
        public void Errors_ServerOffline()
        {
            // PatchURL points at a port from FreePort where the test starts no server.
            // PatcherUpdate still completes, and the offline text is left in
            // cMain.IsPatchServerOffline.
            cPatcherSettings.PatchURL = "http://127.0.0.1:" + H.FreePort();
            Recorder r = new Recorder();
            cPatcher p = new cPatcher();
            p.Init(r.Handler, H.NewDir("game"));
            p.PatcherUpdate("");
            Assert.Equal(cLocalizationTable.PatchServerISOffline, cMain.IsPatchServerOffline);
            Assert.Equal("", r.Completed(etStatusCode.STATUS_PATCHER_UPDATE_COMPLETED));
        }

        /// <summary>
        /// Writes a zip with one entry named sEntry holding ab, replacing any file at sZip.
        /// Disposing the streams finishes the archive.
        /// </summary>
        static void Zip(string sZip, string sEntry, byte[] ab)
        {
            using (FileStream fs = File.Create(sZip))
            using (ZipOutputStream zo = new ZipOutputStream(fs))
            {
                zo.PutNextEntry(new ZipEntry(sEntry));
                zo.Write(ab, 0, ab.Length);
            }
        }

        /// <summary>
        /// Publishes the client manifest again with edit applied, its signature renewed or not.
        /// </summary>
        static void Republish(string sOut, Func<string, string> edit, bool bSign)
        {
            string sZip = Path.Combine(sOut, "Client1.0.0.1.xml.zip");
            string sXml;
            using (ZipFile z = new ZipFile(sZip))
            {
                sXml = new StreamReader(z.GetInputStream(0)).ReadToEnd();
            }
            byte[] ab = Encoding.UTF8.GetBytes(edit(sXml));
            Zip(sZip, "Client1.0.0.1.xml", ab);
            if (bSign)
            {
                string sHash = BitConverter.ToString(System.Security.Cryptography.SHA256.Create().ComputeHash(ab)).Replace("-", "");
                string sVersions = File.ReadAllText(Path.Combine(sOut, "Patches.xml"));
                File.WriteAllText(Path.Combine(sOut, "Patches.xml"), System.Text.RegularExpressions.Regex.Replace(sVersions,
                    "(<Client [^>]*Signature=\")[0-9A-F]+", "${1}" + sHash));
            }
        }

        /// <summary>
        /// breakIt gets the server's output folder, the data folder plus .out, after the server has
        /// started, so the change is what the server then serves. Every case must end in error and
        /// leave no ClientFiles.xml.
        /// </summary>
        static Recorder PatchBroken(Action<string> breakIt)
        {
            string sData = Data(), sRoot = H.NewDir("game");
            Process server = H.PatchServer(sData, "1.0.0.1");
            breakIt(sData + ".out");
            Recorder r = Patch(sRoot);
            H.Stop(server);
            Assert.Equal("error", r.Completed(etStatusCode.STATUS_CLIENT_UPDATE_COMPLETED));
            Assert.False(File.Exists(Path.Combine(sRoot, "ClientFiles.xml")));
            return r;
        }

        [Fact]
        public void Errors_ManifestChangedAfterPublishing()
        {
            // Size 2 matches the two-byte files such as A1. The new size is not re-signed, so the
            // signature in Patches.xml no longer matches the manifest.
            Recorder r = PatchBroken(sOut => Republish(sOut, s => s.Replace("Size=\"2\"", "Size=\"3\""), false));
            Assert.True(r.Said(cLocalizationTable.ClientManifestSignatureIsInvalid));
        }

        [Fact]
        public void Errors_ManifestOfAnotherVersion()
        {
            Recorder r = PatchBroken(sOut => Republish(sOut, s => s.Replace("Version=\"1.0.0.1\"", "Version=\"1.0.0.9\""), true));
            Assert.True(r.Said(cLocalizationTable.ClientManifestVersionIsInvalid));
        }

        [Fact]
        public void Errors_FileFailsItsCheck()
        {
            // The published a.txt becomes A9, still 2 bytes, so the size agrees but the file check
            // fails.
            Recorder r = PatchBroken(sOut => Zip(Path.Combine(sOut, "Client1.0.0.1", "Binaries", "a.txt.zip"), "a.txt", Encoding.ASCII.GetBytes("A9")));
            Assert.True(r.Said(cLocalizationTable.CheckFailed));
        }

        [Fact]
        public void Errors_NotEnoughDisk()
        {
            // The manifest is re-signed with a size of 999999999999999999 bytes, so the disk space
            // check fails.
            Recorder r = PatchBroken(sOut => Republish(sOut, s => s.Replace("Size=\"2\"", "Size=\"999999999999999999\""), true));
            Assert.True(r.Said(cLocalizationTable.OutOfDiskSpace));
        }

        /// <summary>
        /// The launcher as its users run it: a newer launcher on the server is downloaded, the
        /// launcher restarts through -restart_start and -restart_done, and the new one finds
        /// nothing more to patch.
        /// </summary>
        [Fact]
        public void L2_LauncherPatchesItselfAndRestarts()
        {
            string sGame = H.NewDir("selfpatch"), sData = H.NewDir("patchdata");
            string sLauncher = Path.Combine(sGame, "Launcher");
            Directory.CreateDirectory(sLauncher);
            // The built launcher, without its log files, plus the skin and Localization folders is
            // copied into the Launcher subfolder of a new game folder.
            foreach (string f in Directory.GetFiles(H.Out).Where(f => !Path.GetFileName(f).StartsWith("launcher.log")))
            {
                File.Copy(f, Path.Combine(sLauncher, Path.GetFileName(f)));
            }
            foreach (string d in new[] { "skin", "Localization" })
            {
                cGlobals.CopyAll(new DirectoryInfo(Path.Combine(H.Out, d)), new DirectoryInfo(Path.Combine(sLauncher, d)));
            }
            H.Write(Path.Combine(sData, "Launcher", "1.0.0.2", "Launcher", "CYREVIALauncher.exe"), "");
            File.Copy(Path.Combine(H.Out, "CYREVIALauncher.exe"), Path.Combine(sData, "Launcher", "1.0.0.2", "Launcher", "CYREVIALauncher.exe"), true);
            H.Write(Path.Combine(sData, "Launcher", "1.0.0.2", "Launcher", "ReleaseNotes.txt"), "1.0.0.2");
            Process server = H.PatchServer(sData);
            H.Write(Path.Combine(sLauncher, "Environment.xml"), "<Launcher><EnvironmentSettings PatchURL=\"" + cPatcherSettings.PatchURL + "\" /></Launcher>");
            try
            {
                // The launcher is started under mono as its own process. The wait ends on
                // LauncherFiles.xml in the game root, for up to two minutes.
                ProcessStartInfo psi = new ProcessStartInfo("mono", Path.Combine(sLauncher, "CYREVIALauncher.exe"));
                psi.UseShellExecute = false;
                Process.Start(psi);
                Assert.True(SpinWait.SpinUntil(() => File.Exists(Path.Combine(sGame, "LauncherFiles.xml")), 120000), "the restarted launcher found nothing to patch");
                Assert.Equal("1.0.0.2", File.ReadAllText(Path.Combine(sLauncher, "ReleaseNotes.txt")));
                Assert.False(Directory.Exists(Path.Combine(sGame, "Patches", "Launcher")));
                string sLog = File.ReadAllText(Path.Combine(sLauncher, "launcher.log"));
                Assert.Contains("Launcher update completed: 'restart_start'", sLog);
                Assert.Contains("RESTART STATUS:restart_done", sLog);
            }
            finally
            {
                // Launcher processes are killed in finally, so none outlives a failed wait.
                H.KillProcesses(sLauncher);
                H.Stop(server);
            }
        }

        /// <summary>
        /// A server whose first answer comes after the launcher's HttpTimeout.
        /// </summary>
        static System.Net.HttpListener SlowOnce(string sVersionFile)
        {
            int nPort = H.FreePort();
            System.Net.HttpListener l = new System.Net.HttpListener();
            l.Prefixes.Add("http://127.0.0.1:" + nPort + "/");
            l.Start();
            cPatcherSettings.PatchURL = "http://127.0.0.1:" + nPort;
            new Thread(() =>
            {
                for (int n = 0; ; ++n)
                {
                    System.Net.HttpListenerContext c;
                    try
                    {
                        c = l.GetContext();
                    }
                    catch (Exception)
                    {
                        return;
                    }
                    // n counts accepted requests: request 0 waits 1500 ms, later ones 0.
                    int nDelay = 0 == n ? 1500 : 0;
                    ThreadPool.QueueUserWorkItem(_ =>
                    {
                        try
                        {
                            Thread.Sleep(nDelay);
                            byte[] ab = Encoding.UTF8.GetBytes(sVersionFile);
                            c.Response.OutputStream.Write(ab, 0, ab.Length);
                            c.Response.Close();
                        }
                        catch (Exception) { }
                    });
                }
            }) { IsBackground = true }.Start();
            return l;
        }

        [Fact]
        public void Errors_TimedOutRequestIsTriedAgainUpToHttpMaxAttempts()
        {
            // The current timeout and attempt limit are kept so finally can restore them.
            int nTimeout = cPatcherSettings.m_nHttpTimeout, nAttempts = cPatcherSettings.m_nHttpMaxAttempts;
            string sVersionFile = "<Patches><Launcher Version=\"1.0.0.1\" Signature=\"0\" /></Patches>";
            try
            {
                cPatcherSettings.m_nHttpTimeout = 500;
                // With 2 attempts, DownloadVersionFile is expected to succeed with one time-out
                // counted. With 1 attempt, it is expected to fail with the count still 0.
                foreach (int n in new[] { 2, 1 })
                {
                    cPatcherSettings.m_nHttpMaxAttempts = n;
                    System.Net.HttpListener l = SlowOnce(sVersionFile);
                    // Stats are created again each round, so the time-out count starts fresh.
                    cStats.CreatePatcherStats();
                    cPatcher p = new cPatcher();
                    p.Init(new Recorder().Handler, H.NewDir("game"));
                    // Only the launcher download object is set up on a new folder, so
                    // DownloadVersionFile can be called directly.
                    p.InitializeThread(out p.m_dlPatcher, "Launcher", "Launcher", "LauncherFiles.xml", cGlobals.aPatcherDirectories, false);
                    Assert.Equal(2 == n, p.m_dlPatcher.DownloadVersionFile());
                    Assert.Equal(2 == n ? "1" : "0", cStats.GetStats("Launcher").m_dicHTTP[cStats.etHttp.TIME_OUTS_COUNT]);
                    l.Close();
                }
            }
            finally
            {
                cPatcherSettings.m_nHttpTimeout = nTimeout;
                cPatcherSettings.m_nHttpMaxAttempts = nAttempts;
            }
        }
    }
}
