/*
 * Runs three update jobs, for the launcher, the client and a background pre-download, each meant
 * to run as a thread entry point that takes a "repair" string or anything else as its argument.
 * Each job builds a cDownloader through InitializeThread, uses CheckPatch to fetch and verify the
 * manifest, uses DoesPatched to build and download the patch list, then reports a completion code
 * and a status string through UpdateStatus from its finally block. Init must run first so the
 * status delegate and root directory are set. The jobs share the downloader fields and
 * cGlobals.bIsRestartLauncher. The background job reports "available" and then blocks on
 * m_StartBackgroundDownload until another thread sets it.
 */
using System;
using System.Windows.Forms;
using System.IO;
using System.Collections;
using System.Threading;

namespace Hosting
{
	class cPatcher
	{
		/// <summary>
		/// Root install directory given to every downloader and used to build cache, installer and
		/// manifest paths; set by Init.
		/// </summary>
		public string				m_sRootDirname		= null;

        /// <summary>
        /// One downloader per job; each is assigned by InitializeThread through its out parameter,
        /// so it is non-null from the moment a job starts until Close.
        /// </summary>
        internal cDownloader m_dlPatcher = null;
        internal cDownloader m_dlClient = null;
        private cDownloader m_dlBackground = null;
        /// <summary>
        /// Points at whichever downloader InitializeThread created most recently, so it follows the
        /// latest job started, not the one still running.
        /// </summary>
        private cDownloader m_dlCurrentDownloader = null;

        /// <summary>
        /// Volatile because it is read and written from different threads; in this class it is
        /// cleared only in BackgroundUpdate's finally, and only when m_bIsBGPatchStarted is set.
        /// </summary>
        private volatile bool m_bBackgroundDownloadAvailable = false;
        /// <summary>
        /// Selects the localized message in the UpdateStatus_ helpers and the DownloadPatchFiles
        /// flags in DoesPatched.
        /// </summary>
        internal enum eType { Patcher, Client, Background }

        public bool IsBGDownloadAvailable
        {
            get
            {
                return m_bBackgroundDownloadAvailable;
            }
            set
            {
                m_bBackgroundDownloadAvailable = value;
            }
        }

        public cDownloader CurrentDownloader
        {
            get
            {
                return m_dlCurrentDownloader;
            }
        }

		public InterfaceDelegate	UpdateStatus;
		/// <summary>
		/// Null until BackgroundUpdate reaches the "available" point; a new event is created on
		/// each run.
		/// </summary>
		public ManualResetEvent m_StartBackgroundDownload;

		public volatile bool m_bIsBlockRepairAfterClientLaunch = false;
        public volatile bool m_bIsBGPatchStarted = false;

		/// <summary>
		/// Must precede any update job, because every job invokes UpdateStatus, and invoking a null
		/// delegate throws NullReferenceException.
		/// </summary>
		public void Init(InterfaceDelegate _UpdateStatus, string sRootDirname)
		{
			UpdateStatus		= _UpdateStatus;
			m_sRootDirname		= sRootDirname;
		}


		/// <summary>
		/// Each downloader is closed and nulled, so a second call skips the ones already released;
		/// m_dlCurrentDownloader is only dropped, since it aliases one of the other three.
		/// </summary>
		public void Close()
		{
			if (m_dlPatcher != null)
			{
				m_dlPatcher.Close();
				m_dlPatcher = null;
			}

			if (m_dlClient != null)
			{
				m_dlClient.Close();
				m_dlClient = null;
			}

            if (m_dlBackground != null)
            {
                m_dlBackground.Close();
                m_dlBackground = null;
            }

            m_dlCurrentDownloader = null;
		}

        /// <summary>
        /// Fixes the worker thread's culture to en-US so text formatting on the thread is the same
        /// on every machine, then creates the downloader and records it as the current one.
        /// </summary>
        internal void InitializeThread(out cDownloader m_downLoad, string sName, string sDelimitName, string sLocalXmlFile, string[] aDirectories, bool bBackgroundMode)
		{
			cGlobals.SetThreadCultureInfo("en-US");

            // The out parameter is one of the class's downloader fields, so the field is assigned
            // here, before any later step can fail.
            m_downLoad = new cDownloader(sName, sDelimitName, sLocalXmlFile, aDirectories, m_sRootDirname, UpdateStatus, bBackgroundMode);
            m_dlCurrentDownloader = m_downLoad;
		}

		/// <summary>
		/// The argument is cast to string: "repair" gives bRepair true and sStatus "repair"; null
		/// or any other string gives false and "". A non-string argument throws
		/// InvalidCastException before the job's try block.
		/// </summary>
		private void SetStatus(object args, out bool bRepair, out string sStatus)
		{
			bRepair	= "repair" == (string)args;
			sStatus	= "";
			if (bRepair)
			{
				sStatus = "repair";
			}
		}

        /// <summary>
        /// The {0,-16} format pads the empty first argument to 16 spaces, so the message lines up
        /// after the same 16-character column that manager_InstallationStarted fills with its
        /// "Installing" label.
        /// </summary>
        private void UpdateStatus_ManifestDownloadFailed(eType _type)
        {
            switch (_type)
            {
                case eType.Patcher: UpdateStatus(etStatusCode.STATUS_UPDATE, string.Format("{0,-16} {1}", "", cLocalizationTable.LauncherManifestDownloadFailed)); break;
                case eType.Client: UpdateStatus(etStatusCode.STATUS_UPDATE, string.Format("{0,-16} {1}", "", cLocalizationTable.ClientManifestDownloadFailed)); break;
                case eType.Background: UpdateStatus(etStatusCode.STATUS_UPDATE, string.Format("{0,-16} {1}", "", cLocalizationTable.BackgroundLocalManifestLoadFailed)); break;
            }
        }

        private void UpdateStatus_ManifestSignatureIsInvalid(eType _type)
        {
            switch (_type)
            {
                case eType.Patcher: UpdateStatus(etStatusCode.STATUS_UPDATE, string.Format("{0,-16} {1}", "", cLocalizationTable.LauncherManifestSignatureIsInvalid)); break;
                case eType.Client: UpdateStatus(etStatusCode.STATUS_UPDATE, string.Format("{0,-16} {1}", "", cLocalizationTable.ClientManifestSignatureIsInvalid)); break;
                case eType.Background: UpdateStatus(etStatusCode.STATUS_UPDATE, string.Format("{0,-16} {1}", "", cLocalizationTable.BackgroundManifestSignatureIsInvalid)); break;
            }
        }


        private void UpdateStatus_ManifestVersionIsInvalid(eType _type)
        {
			switch (_type)
			{
                case eType.Patcher: UpdateStatus(etStatusCode.STATUS_UPDATE, string.Format("{0,-16} {1}", "", cLocalizationTable.LauncherManifestVersionIsInvalid)); break;
                case eType.Client: UpdateStatus(etStatusCode.STATUS_UPDATE, string.Format("{0,-16} {1}", "", cLocalizationTable.ClientManifestVersionIsInvalid)); break;
                case eType.Background: UpdateStatus(etStatusCode.STATUS_UPDATE, string.Format("{0,-16} {1}", "", cLocalizationTable.BackgroundManifestVersionIsInvalid)); break;
			}
        }


        private void UpdateStatus_ManifestIsInvalid(eType _type)
        {
            switch (_type)
            {
                case eType.Patcher: UpdateStatus(etStatusCode.STATUS_UPDATE, string.Format("{0,-16} {1}", "", cLocalizationTable.LauncherManifestIsInvalid)); break;
                case eType.Client: UpdateStatus(etStatusCode.STATUS_UPDATE, string.Format("{0,-16} {1}", "", cLocalizationTable.ClientManifestIsInvalid)); break;
                case eType.Background: UpdateStatus(etStatusCode.STATUS_UPDATE, string.Format("{0,-16} {1}", "", cLocalizationTable.BackgroundManifestIsInvalid)); break;
            }
        }

        /// <summary>
        /// Returns false with sStatus untouched when no patch is available, so the caller's finally
        /// reports "" or "repair" rather than "error". Each later failure sets "error". After a
        /// successful download, a manifest that fails the signature or version check is deleted so
        /// a later run cannot load it again.
        /// </summary>
        internal bool CheckPatch(ref cDownloader dn, bool bRepair, ref string sStatus, eType _type)
        {
            if (!dn.PatchAvailable())
                return false;

            if (!dn.DownloadManifest(bRepair))
            {
                UpdateStatus_ManifestDownloadFailed(_type);
                sStatus = "error"; return false;
            }

            if (!dn.CheckDigitalSignature())
            {
                dn.DeleteManifest();
                UpdateStatus_ManifestSignatureIsInvalid(_type);
                sStatus = "error";
                return false;
            }

            if (!dn.CheckManifestVersion())
            {
                dn.DeleteManifest();
                UpdateStatus_ManifestVersionIsInvalid(_type);
                sStatus = "error"; return false;
            }

            return true;
        }

        /// <summary>
        /// Logs one line per pending file with a running index, its CRC and its name. Any exception
        /// is only logged as a warning, so a logging failure never stops the patch.
        /// </summary>
        private void PrintDownloadFiles(cDownloader dn)
        {
            try
            {
                Hashtable hash = dn.DownloadFileHash.Get(false);

                cLog.Write("Download patch file list start");

                int ie = 0;
                foreach (DictionaryEntry si in hash)
                {
                    cXmlElementPatching m = (cXmlElementPatching)si.Value;
                    cLog.Write(string.Format("[{0}] {1,-20} {2,-50}", ie++, m.m_sCRC, m.m_sFilename));
                }
                cLog.Write("Download patch file list end");
            }
            catch (Exception e)
            {
                cLog.Warning(e.Message);
            }
        }

        /// <summary>
        /// Returns true both when files were downloaded and when the list is empty. Example:
        /// GeneratePatchFileList returning 0 skips the download and returns true; returning -1
        /// deletes the manifest, reports it as invalid and sets "error".
        /// </summary>
        private bool DoesPatched(ref cDownloader dn, ref string sStatus, eType _type)
        {
            // The restart flag is cleared before the launcher patch starts, so it is true
            // afterwards only if launcher files were downloaded in this run.
            if (eType.Patcher == _type)
                cGlobals.bIsRestartLauncher = false;

            int nDownloadPatchSize = dn.GeneratePatchFileList();

            if (nDownloadPatchSize < 0)
            {
                dn.DeleteManifest();
                UpdateStatus_ManifestIsInvalid(_type);
                sStatus = "error"; return false;

            }

            // A free-space failure sets "error" with no status message of its own from this
            // method.
            if (!dn.HasFreeDiskSpace())
            {
                sStatus = "error"; return false;
            }

            // Progress and ETA displays are reset only when there is something to download.
            if (nDownloadPatchSize > 0)
            {
                UpdateStatus(etStatusCode.ETA_SHOW, "");
                UpdateStatus(etStatusCode.ETA_START, "");
                UpdateStatus(etStatusCode.PROGRESS_RESET, "");
                UpdateStatus(etStatusCode.PROGRESS_SHOW, "");

                PrintDownloadFiles(dn);

                switch (_type)
                {
                case eType.Patcher:
                    // Only the launcher job sets the restart flag, and only after its download
                    // succeeds; PatcherUpdate reads it to skip cleanup and to report
                    // "restart_start".
                    if (!dn.DownloadPatchFiles(true, false)) { sStatus = "error"; return false; }
                    cGlobals.bIsRestartLauncher = true;
                    break;
                case eType.Client:
                    if (!dn.DownloadPatchFiles(true, true)) { sStatus = "error"; return false; }
                    break;
                case eType.Background:
                    if (!dn.DownloadPatchFiles(false, false)) { sStatus = "error"; return false; }
                    break;
                }
            }

            return true;
        }

		/// <summary>
		/// Downloads the version file, scans local launcher files, then patches. Every exit path,
		/// including early returns, passes through finally, which sends exactly one
		/// STATUS_PATCHER_UPDATE_COMPLETED.
		/// </summary>
		public void PatcherUpdate(object args)
		{
            bool bRepair;
            string sStatus;
            SetStatus(args, out bRepair, out sStatus);

			try
			{
				cGlobals.SetThreadExecutionState(cGlobals.EXECUTION_STATE.ES_CUSTOM_WITHOUT_DISPLAY);

                InitializeThread(out m_dlPatcher, "Launcher", "Launcher", "LauncherFiles.xml", cGlobals.aPatcherDirectories, false);

                // Cleared on each run so an earlier offline message does not linger after a
                // successful version download.
                cMain.IsPatchServerOffline = "";
                if (!m_dlPatcher.DownloadVersionFile())
                {
                    cMain.IsPatchServerOffline = cLocalizationTable.PatchServerISOffline;
                    // sStatus is still "" or "repair" here, so the completion code carries no
                    // error even though the server was unreachable.
                    return;
                }

                UpdateStatus(etStatusCode.ETA_SHOW, "");
                UpdateStatus(etStatusCode.ETA_START, "");

                UpdateStatus(etStatusCode.PROGRESS_RESET, "");
                UpdateStatus(etStatusCode.PROGRESS_SHOW, "");

                UpdateStatus(etStatusCode.ETA_SHOW, "JOBS");
                if (!m_dlPatcher.ScanLocalFiles())
                {
                    UpdateStatus(etStatusCode.STATUS_UPDATE, string.Format("{0,-16} {1}", "", cLocalizationTable.LauncherScanFailed));
                    sStatus = "error"; return;
                }

                UpdateStatus(etStatusCode.ETA_STOP, "");
                UpdateStatus(etStatusCode.PROGRESS_HIDE, "");
                UpdateStatus(etStatusCode.STATUS_UPDATE, "");
                UpdateStatus(etStatusCode.ETA_START, "");

                // No available patch also returns here, and the launcher is then reported as up to
                // date with "" or "repair".
                if (!CheckPatch(ref m_dlPatcher, bRepair, ref sStatus, eType.Patcher)) return;

                if (!DoesPatched(ref m_dlPatcher, ref sStatus, eType.Patcher)) return;

                // When launcher files were replaced, old-file and manifest cleanup is skipped in
                // this run.
                if (!cGlobals.bIsRestartLauncher)
                {
                    m_dlPatcher.DeleteOldFiles();
                    m_dlPatcher.DeleteOldManifests();

                    // Empty directories under the parent directory are pruned only when the
                    // manifest-driven delete returns true.
                    if (m_dlPatcher.DeleteOldFilesByManifest(m_dlPatcher.m_sRootDirname + Path.DirectorySeparatorChar + "LauncherFiles.xml"))
                        cGlobals.RemoveEmptyDirectories(cGlobals.GetParentDir(), cGlobals.aIgnoreEmptyDirectoriesList);
                }

                UpdateStatus(etStatusCode.ETA_STOP, "");
                UpdateStatus(etStatusCode.STATUS_UPDATE, "");
			}
			catch (ApplicationExitException e)
			{
				cLog.Write(e.Message);
			}
			catch (System.Threading.ThreadAbortException)
			{
                // normal abort
            }
			catch (Exception e)
			{
                // The exception is handed to cGlobals.ErrorException with cLog.Error as the
                // writer, then the job is reported as failed.
                cGlobals.ErrorException(e, "", new cGlobals.Write(cLog.Error));

				sStatus = "error";
			}
			finally
			{
				// In a repair run that did not end in "error", empty directories under the root
				// are pruned in every case, even after an early return.
				if ("repair" == sStatus)
				{
                    cGlobals.RemoveEmptyDirectories(m_sRootDirname, cGlobals.aIgnoreEmptyDirectoriesList);
				}

                if (m_dlPatcher != null)
                    m_dlPatcher.Cleanup();

				UpdateStatus(etStatusCode.ETA_STOP, "");

				cGlobals.SetThreadExecutionState(cGlobals.EXECUTION_STATE.ES_CONTINUOUS);

                // A pending launcher restart takes priority over sStatus in the completion report.
                if (cGlobals.bIsRestartLauncher)
                {
                    UpdateStatus(etStatusCode.STATUS_PATCHER_UPDATE_COMPLETED, "restart_start");
                }
                else
                {
                    UpdateStatus(etStatusCode.STATUS_PATCHER_UPDATE_COMPLETED, sStatus);
                }
			}
		}

		/// <summary>
		/// Unlike the launcher job, no version file is fetched; a full local scan runs only when
		/// the local manifest cannot be loaded or repair is requested. Third-party installers run
		/// whether or not patching succeeded, and file cleanup runs only after a successful patch.
		/// </summary>
		public void ClientUpdate(object args)
		{
            bool bRepair;
            string sStatus;
            SetStatus(args, out bRepair, out sStatus);

			try
			{
				cGlobals.SetThreadExecutionState(cGlobals.EXECUTION_STATE.ES_CUSTOM_WITHOUT_DISPLAY);

                InitializeThread(out m_dlClient, "Client", "Client", "ClientFiles.xml", cGlobals.aClientDirectories, false);

                UpdateStatus(etStatusCode.ETA_SHOW, "JOBS");
                UpdateStatus(etStatusCode.ETA_START, "");

                UpdateStatus(etStatusCode.PROGRESS_RESET, "");

                // Applied to two cache pairs: when both the old and the new name exist, the old
                // file is deleted; when only the old one exists, it is moved to the new name.
                TreatUnrealCacheFile(m_sRootDirname + Path.DirectorySeparatorChar + "CYREVIAGame" + Path.DirectorySeparatorChar + "Content" + Path.DirectorySeparatorChar + "LocalShaderCache-PC-D3D-SM2.upk", m_sRootDirname + Path.DirectorySeparatorChar + "CYREVIAGame" + Path.DirectorySeparatorChar + "Content" + Path.DirectorySeparatorChar + "LocalShaderCache-PC-D3D-SM2.upkf");
                TreatUnrealCacheFile(m_sRootDirname + Path.DirectorySeparatorChar + "CYREVIAGame" + Path.DirectorySeparatorChar + "Content" + Path.DirectorySeparatorChar + "LocalShaderCache-PC-D3D-SM3.upk", m_sRootDirname + Path.DirectorySeparatorChar + "CYREVIAGame" + Path.DirectorySeparatorChar + "Content" + Path.DirectorySeparatorChar + "LocalShaderCache-PC-D3D-SM3.upkf");

                // LoadLocalManifest is evaluated first in every run; in repair mode the scan runs
                // even when the manifest loaded.
                if (!m_dlClient.LoadLocalManifest(true) || bRepair)
                {
                    UpdateStatus(etStatusCode.PROGRESS_RESET, "");
                    if (!m_dlClient.ScanLocalFiles())
                    {
                        UpdateStatus(etStatusCode.STATUS_UPDATE, string.Format("{0,-16} {1}", "", cLocalizationTable.ClientScanFailed));
                        sStatus = "error"; return;
                    }

                    UpdateStatus(etStatusCode.PROGRESS_RESET, "");
                    UpdateStatus(etStatusCode.ETA_STOP, "");
                    UpdateStatus(etStatusCode.PROGRESS_HIDE, "");
                    UpdateStatus(etStatusCode.STATUS_UPDATE, "");
                    UpdateStatus(etStatusCode.ETA_START, "");
                }

                // The result is ignored, so a failed environment download does not stop the
                // update.
                m_dlClient.DownloadEnvironmentFile();

                // Records patch success so the installer step below still runs after a failed or
                // absent patch, while cleanup stays gated on it.
                bool bDone = false;

                if (CheckPatch(ref m_dlClient, bRepair, ref sStatus, eType.Client)
                    && DoesPatched(ref m_dlClient, ref sStatus, eType.Client))
                {
                    bDone = true;
                }

                //////////////////////////////////
                // 3rd party library process
                try
                {
					// migration to TPI
					TPIManager.ThirdParyInstallerManager _manager = new TPIManager.ThirdParyInstallerManager(m_sRootDirname + Path.DirectorySeparatorChar + "TPI");
					// Handlers are attached before Run so every event raised during Run is logged
					// and shown.
					_manager.InstallationStarted += manager_InstallationStarted;
					_manager.InstallationFinished += manager_InstallationFinished;
					_manager.InstallationError += manager_InstallationError;
					_manager.DeploymentStarted += manager_DeploymentStarted;
					_manager.DeploymentFinished += manager_DeploymentFinished;
					_manager.DeploymentError += manager_DeploymentError;
					_manager.InstallationSkipped += manager_InstallationSkipped;
					_manager.Run();

					// The installation handlers below call cReboot.SetInfo when an installer needs
					// a restart or is skipped for a pending reboot.
					if (cReboot.HasReboot())
					{
						string strMessage1 = cLocalizationTable.ARebootIsRequiredInOrderToContinue;
						string strMessage2 = strMessage1 + cLocalizationTable.PleaseRerunTheLauncherAfterRebooting;
						UpdateStatus(etStatusCode.STATUS_UPDATE, strMessage1);

						// Button2 is the default button, so the dialog opens with the second
						// choice preselected.
						cMessageBoxEx.etID_BUTTON answer = cMessageBoxEx.Show(strMessage2
																			, cMessageBoxEx.etID_BUTTON_TYPE.REBOOT_Now_Later
																			, MessageBoxIcon.Question
																			, MessageBoxDefaultButton.Button2);

						// Every answer other than REBOOT_NOW is reported as "reboot_later".
						switch (answer)
						{
							case cMessageBoxEx.etID_BUTTON.REBOOT_NOW
								: sStatus = "reboot_now";
								break;
							default
								: sStatus = "reboot_later";
								break;
						}
						// Returning here skips old-file cleanup even after a successful patch; the
						// reboot status is still reported by finally.
						return;
					}
				}
                catch (Exception ex)
                {
                    // Installer failures are only logged; they never change sStatus.
                    cLog.Warning(ex.ToString());
                }

                if (!bDone)
                {
                    // sStatus is "error" if CheckPatch or DoesPatched failed, or still "" or
                    // "repair" if no patch was available.
                    return;
                }

                m_dlClient.DeleteOldFiles();
                // Old packages are removed only in repair mode; old files and manifests are
                // removed on every successful patch.
                if (bRepair) m_dlClient.DeleteOldPackages();
                m_dlClient.DeleteOldManifests();

                UpdateStatus(etStatusCode.ETA_STOP, "");
                UpdateStatus(etStatusCode.STATUS_UPDATE, "");

                // A successful normal run reports "", and a successful repair run reports
                // "repair".
                if (bRepair) sStatus = "repair";
			}
			catch (ApplicationExitException e)
			{
				cLog.Write(e.Message);
			}
			catch (System.Threading.ThreadAbortException)
			{
                // normal abort
            }
			catch (Exception e)
			{
                cGlobals.ErrorException(e, "", new cGlobals.Write(cLog.Error));

				sStatus = "error";
			}
			finally
			{
                if (m_dlClient != null)
                    m_dlClient.Cleanup();

				UpdateStatus(etStatusCode.ETA_STOP, "");

				cGlobals.SetThreadExecutionState(cGlobals.EXECUTION_STATE.ES_CONTINUOUS);
                UpdateStatus(etStatusCode.STATUS_CLIENT_UPDATE_COMPLETED, sStatus);
			}
		}


        /// <summary>
        /// Works in two phases: it confirms a patch and reports "available", then blocks until
        /// m_StartBackgroundDownload is set, and only then downloads. A "Downloaded" marker file in
        /// the download directory makes later runs stop after the manifest check.
        /// </summary>
        public void BackgroundUpdate(object args)
        {
            bool bRepair;
            string sStatus;
            SetStatus(args, out bRepair, out sStatus);

            try
            {
                cGlobals.SetThreadExecutionState(cGlobals.EXECUTION_STATE.ES_CUSTOM_WITHOUT_DISPLAY);

                // Background mode passes no directory list and uses "Background" as the delimit
                // name, while reading the client manifest file name.
                InitializeThread(out m_dlBackground, "Client", "Background", "ClientFiles.xml", null, true);
                if (!CheckPatch(ref m_dlBackground, bRepair, ref sStatus, eType.Background)) return;

                // With the marker present the job ends with "" or "repair", and finally still
                // deletes the background manifest.
                if (File.Exists(m_dlBackground.GetDownloadDirname() + Path.DirectorySeparatorChar + "Downloaded"))
                {
                    cLog.Write("Background patch already downloaded");
                    return;
                }
                // The event is created before "available" is reported, so code reacting to that
                // status finds it non-null.
                m_StartBackgroundDownload = new ManualResetEvent(false);
                cLog.Write("Background patch available");
                sStatus = "available";
                UpdateStatus(etStatusCode.STATUS_BACKGROUND_UPDATE_COMPLETED, sStatus);
                // Blocks with no timeout; the wait ends only when the event is set or the thread
                // is interrupted.
                m_StartBackgroundDownload.WaitOne();
                if (!m_dlBackground.LoadLocalManifest(false))
                {
                    UpdateStatus(etStatusCode.STATUS_UPDATE, string.Format("{0,-16} {1}", "", cLocalizationTable.BackgroundLocalManifestLoadFailed));
                    sStatus = "error"; return;
                }

                if (!DoesPatched(ref m_dlBackground, ref sStatus, eType.Background)) return;

                // File.Create throws DirectoryNotFoundException when the directory is missing, so
                // it is created first.
                if (!Directory.Exists(m_dlBackground.GetDownloadDirname()))
                {
                    Directory.CreateDirectory(m_dlBackground.GetDownloadDirname());
                }
                // The stream returned by File.Create is closed at once; only the file's existence
                // marks the download as finished.
                File.Create(m_dlBackground.GetDownloadDirname() + Path.DirectorySeparatorChar + "Downloaded").Close();

                UpdateStatus(etStatusCode.ETA_STOP, "");
                UpdateStatus(etStatusCode.STATUS_UPDATE, "");

                sStatus = "downloaded";
            }
            catch (ApplicationExitException e)
            {
                cLog.Write(e.Message);
            }
            catch (System.Threading.ThreadAbortException)
            {
                // normal abort
            }
            catch (Exception e)
            {
                cGlobals.ErrorException(e, "", new cGlobals.Write(cLog.Error));

                sStatus = "error";
            }
            finally
            {
                // Cleanup runs only if InitializeThread got far enough to assign the downloader.
                if (m_dlBackground != null)
                    m_dlBackground.Cleanup();

                UpdateStatus(etStatusCode.ETA_STOP, "");

                // Deleting the background manifest here, on every exit path that still holds the
                // downloader, means a later foreground client update cannot treat a finished
                // background download as the current patch state and skip the real patch before
                // the game is launched.
                if (m_dlBackground != null)
                    m_dlBackground.DeleteManifest(); // to resolve that downloading from backgound ends normally and launch game before real patch occurs
                // When a background patch was started, the availability, repair-block and started
                // flags are all cleared together; otherwise they keep their values.
                if (m_bIsBGPatchStarted) 
                {
                    IsBGDownloadAvailable = false;
                    m_bIsBlockRepairAfterClientLaunch = false;
                    m_bIsBGPatchStarted = false;
                }

                cGlobals.SetThreadExecutionState(cGlobals.EXECUTION_STATE.ES_CONTINUOUS);
                UpdateStatus(etStatusCode.STATUS_BACKGROUND_UPDATE_COMPLETED, sStatus);
            }
        }

		/// <summary>
		/// Cases: old and new both present, the old file is deleted; only old present, it is moved
		/// to the new name; old absent, nothing happens. Any exception is logged with its stack
		/// frame and not rethrown, so the client update continues.
		/// </summary>
		private void TreatUnrealCacheFile(string sFrom, string sTO)
		{
				try
				{
					bool bhasOld = false;
					if (File.Exists(sFrom))
						bhasOld = true;

					bool bhasNew = false;
					if (File.Exists(sTO))
						bhasNew = true;

					if (bhasOld)
					{
						if (bhasNew)
						{
							// remove old file
							cGlobals.ClearAttribute(sFrom);

							File.Delete(sFrom);
							cLog.Write("[Unreal cache file]:(exist old,new both) Delete file " + sFrom);
						}
						else
						{
							cGlobals.MoveFile(sFrom, sTO, true);
							cLog.Write("[Unreal cache file]:(exist only old) Move file " + sFrom + " to " + sTO);
						}
					}

				}
				catch (Exception e)
				{
					cLog.WarningWithStackFrame(e.Message);
				}
		}

		#region third party manager items

		/// <summary>
		/// The deployment handlers only log; they do not touch the status line.
		/// </summary>
		void manager_DeploymentStarted(object sender, TPIManager.DeploymentStartedEventArgs e)
		{
			cLog.Write("Checking 3rd party libraries.");
		}

		void manager_DeploymentFinished(object sender, TPIManager.DeploymentFinishedEventArgs e)
		{
			cLog.Write("third party library checks complete.");
		}

		void manager_DeploymentError(object sender, TPIManager.DeploymentErrorEventArgs e)
		{
			cLog.Warning("third party libraries error " + e.Exception.Message + ".");
		}

		/// <summary>
		/// Shows the localized Installing label in the 16-character column used by the other status
		/// messages, followed by the installer name.
		/// </summary>
		void manager_InstallationStarted(object sender, TPI.InstallationStartedEventArgs e)
		{
			cLog.Write(e.InstallerName + " install started.");
			UpdateStatus(etStatusCode.STATUS_UPDATE, string.Format("{0,-16} {1}", cLocalizationTable.Installing, e.InstallerName + "."));
		}

		/// <summary>
		/// A restart request is recorded through cReboot whether or not the installation reported
		/// success; without one, success or the returned error code is only logged. The status line
		/// is cleared afterwards.
		/// </summary>
		void manager_InstallationFinished(object sender, TPI.InstallationFinishedEventArgs e)
		{
			if (e.InstallationResult.Restart)
			{
				cLog.Write(e.InstallerName + ":" + e.InstallerVersion + " install complete but need to restart.");
				cReboot.SetInfo(e.InstallerName, e.InstallerVersion);
			}
			else
			{
				if (e.InstallationResult.Success)
				{
					cLog.Write(e.InstallerName + ":" + e.InstallerVersion + " install complete.");
				}
				else
				{
					cLog.Write(e.InstallerName + ":" + e.InstallerVersion + " install complete. but failed ErrorCode:" + e.InstallationResult.ReturningCode);
				}
			}
			UpdateStatus(etStatusCode.STATUS_UPDATE, "");
		}

		void manager_InstallationError(object sender, TPI.InstallationErrorEventArgs e)
		{
			cLog.Warning(e.InstallerName + ":" + e.InstallerVersion + " install error " + e.Exception.Message + ".");
		}

		/// <summary>
		/// Only the exact, case-sensitive reason "pending reboot" is recorded through cReboot;
		/// every reason is logged.
		/// </summary>
		void manager_InstallationSkipped(object sender, TPIManager.InstallationSkippedEventArgs e)
		{
			if (e.Reason == "pending reboot")
			{
				cReboot.SetInfo(e.InstallerName, e.InstallerVersion);
			}
			cLog.Write(e.InstallerName + ":" + e.InstallerVersion + " " + e.Reason + ".");
		}

	
		#endregion
	}
}
