using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace Hosting
{
    /// <summary>
    /// The launcher window. Building it starts nothing (Program's -restart_start step builds one
    /// only for its Patcher); loading it reads the settings, the registry, the language and the
    /// skin, and Shown starts the patch threads in cPatcher's order: launcher, client, background.
    /// </summary>
    class cMain : Form
    {
        public const string SETTINGS_FILE = "Settings.xml";
        public const string ENVIRONMENT_FILE = "Environment.xml";

        /// <summary>
        /// Set by PatcherUpdate when the version file can't be fetched; empty otherwise.
        /// </summary>
        public static volatile string IsPatchServerOffline = "";

        private readonly cPatcher m_Patcher = new cPatcher();
        public cPatcher Patcher { get { return m_Patcher; } }

        private readonly Dictionary<cUISettings.etButtons, Button> m_Buttons = new Dictionary<cUISettings.etButtons, Button>();
        private readonly List<Thread> m_Threads = new List<Thread>();
        private readonly cProgress m_CurrentProgress = new cProgress();
        private readonly cProgress m_OverallProgress = new cProgress();
        private readonly Stopwatch m_swETA = new Stopwatch();
        private cProgressBar m_pbCurrent;
        private cProgressBar m_pbOverall;
        private Label m_lblStatus;
        private Label m_lblETA;
        private Label m_lblPercentage;
        private ToolTip m_ToolTip;
        private WebBrowser m_Notes;
        private PopupForm m_RegionPopup;
        private bool m_bETAJobs = false;
        private bool m_bOptionsExpanded = false;
        private bool m_bStartEnabled = false;
        private bool m_bBackgroundStarted = false;
        private bool m_bRestart = false;
        private Region m_Region;
        private Point m_ptDrag;

        public cMain()
        {
            InitializeComponent();
        }

        #region Start

        private static void LoadSettings()
        {
            Dictionary<string, cGlobals.sFunctor> m = new Dictionary<string, cGlobals.sFunctor>(3);
            m["Settings"] = new cGlobals.sFunctor(cPatcherSettings.Load);
            m["LanguageMappingTable"] = new cGlobals.sFunctor(cPatcherSettings.LoadLanguageMappingTable);
            m["EnvironmentSettings"] = new cGlobals.sFunctor(cPatcherSettings.LoadEnvironment);
            cGlobals.LoadXml(Path.Combine(cGlobals.APPLICATION_DIRECTORY, SETTINGS_FILE), ref m);
            cGlobals.LoadXml(Path.Combine(cGlobals.APPLICATION_DIRECTORY, ENVIRONMENT_FILE), ref m);
            cClientSettings.LoadGameClientExecutePath();
        }

        protected override void OnLoad(EventArgs e)
        {
            cLog.Write("Launcher status: '" + Program.LauncherStatus + "', game root " + cGlobals.GetParentDir());
            LoadSettings();

            CYREVIAInstallationRegistry.Init();
            // The meta language from the settings must be loaded before the registry is read.
            string sLanguage = CYREVIAInstallationRegistry.GetRegistryLanguage(cPatcherSettings.m_sMetaLanguage);
            // Written back so that this installation has its registry entry, which the region
            // and the repair date are stored in.
            CYREVIAInstallationRegistry.SetRegistryLanguage(cPatcherSettings.m_sMetaLanguage, sLanguage);
            // The English texts first: registered later, they would overwrite the loaded language.
            cLocalizationTable.Initialize();
            // cUISettings is loaded here, so the skin and fonts below need the language loaded
            // first.
            LoadLanguage(sLanguage);

            cStats.CreatePatcherStats();

            Bitmap bmpWindow = new Bitmap(Skin(cUISettings.m_sWindow));
            cBitmapSkin.CreateControlRegion(this, bmpWindow);
            // The window takes the size of its skin bitmap, replacing the 800 x 480 default.
            ClientSize = bmpWindow.Size;
            m_pbCurrent.Set(new Bitmap(Skin(cUISettings.m_sCurrentProgressEmpty)), new Bitmap(Skin(cUISettings.m_sCurrentProgressFull)));
            m_pbOverall.Set(new Bitmap(Skin(cUISettings.m_sOverallProgressEmpty)), new Bitmap(Skin(cUISettings.m_sOverallProgressFull)));
            m_lblStatus.Font = UIFont(cUISettings.m_sStatusFont, cUISettings.m_nStatusFontSize, cUISettings.m_bStatusFontBold, cUISettings.m_bStatusFontItalic);
            m_lblStatus.ForeColor = cUISettings.m_cStatusColor;
            m_lblETA.Font = UIFont(cUISettings.m_sETAFont, cUISettings.m_nETAFontSize, cUISettings.m_bETAFontBold, cUISettings.m_bETAFontItalic);
            m_lblETA.ForeColor = cUISettings.m_cETAColor;
            m_lblPercentage.Font = UIFont(cUISettings.m_sPercentageFont, cUISettings.m_nPercentageFontSize, cUISettings.m_bPercentageFontBold, cUISettings.m_bPercentageFontItalic);
            m_lblPercentage.ForeColor = cUISettings.m_cPercentageColor;
            foreach (KeyValuePair<cUISettings.etButtons, Button> kv in m_Buttons)
            {
                SetButtonImage(kv.Key, cButtons.etEvent.Default);
            }
            // Start is not yet enabled, so the loop above left it alone and it gets the updating
            // image here.
            SetStartImage(cUISettings.m_sUpdatingImage);
            // Repair shows as disabled until the client update completes.
            m_Buttons[cUISettings.etButtons.Repair].BackgroundImage = new Bitmap(Skin(cUISettings.m_sDisableRepairButton));
            ApplyLanguage();

            m_Region = RegionSelection.RegistryLoad();
            // A saved region that is no longer among the player choices counts as missing.
            if (null == m_Region || !RegionSelection.PlayerChoices.Contains(m_Region))
            {
                RegionSelection.ErrorUserSelectionRequired = true;
            }
            base.OnLoad(e);
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            if (RegionSelection.ErrorUserSelectionRequired)
            {
                // The popup is shown without blocking, so patching goes on while the player
                // chooses.
                ShowRegionPopup();
            }
            // The patcher is set up only once the window is shown, so its first reports find a
            // window handle.
            cGlobals.eApplicationState = etLauncherProgressionState.PATCHING;
            m_Patcher.Init(new InterfaceDelegate(StatusMessageHandler), cGlobals.GetParentDir());
            StartThread(m_Patcher.PatcherUpdate, "");
        }

        private static string Skin(string sFile)
        {
            return Path.Combine(cGlobals.APPLICATION_DIRECTORY, cGlobals.LocalPath(sFile));
        }

        private static Font UIFont(string sName, float nSize, bool bBold, bool bItalic)
        {
            return new Font(sName, nSize, (bBold ? FontStyle.Bold : FontStyle.Regular) | (bItalic ? FontStyle.Italic : FontStyle.Regular));
        }

        private void StartThread(ParameterizedThreadStart start, string sArgs)
        {
            Thread t = new Thread(start);
            // Background threads do not keep the process alive after the window closes.
            t.IsBackground = true;
            // Named after the patch method, for example "PatcherUpdate".
            t.Name = start.Method.Name;
            lock (m_Threads)
            {
                // Recorded so OnFormClosed can end the thread; locked because the list is copied
                // there.
                m_Threads.Add(t);
            }
            t.Start(sArgs);
        }

        #endregion

        #region Patch threads

        /// <summary>
        /// The patch threads' reports; called on those threads, handled on the window's.
        /// </summary>
        public void StatusMessageHandler(etStatusCode eCode, string sMessage)
        {
            // Patch threads may report after the window has closed; such reports are dropped,
            // since BeginInvoke needs a live handle. BeginInvoke also keeps the patch thread from
            // waiting on the window.
            if (InvokeRequired)
            {
                if (IsHandleCreated && !IsDisposed)
                {
                    BeginInvoke(new InterfaceDelegate(StatusMessageHandler), eCode, sMessage);
                }
                return;
            }

            switch (eCode)
            {
                case etStatusCode.STATUS_UPDATE:
                    m_lblStatus.Text = sMessage;
                    break;
                case etStatusCode.ETA_SHOW:
                    // Only the exact message "JOBS" switches the ETA label to a job count; any
                    // other message shows time and speed.
                    m_bETAJobs = "JOBS" == sMessage;
                    m_lblETA.Visible = true;
                    break;
                case etStatusCode.ETA_START:
                    m_swETA.Restart();
                    break;
                case etStatusCode.ETA_STOP:
                    m_swETA.Stop();
                    m_lblETA.Text = "";
                    break;
                case etStatusCode.PROGRESS_RESET:
                    m_CurrentProgress.Reset();
                    m_OverallProgress.Reset();
                    ShowProgress();
                    break;
                case etStatusCode.PROGRESS_SHOW:
                case etStatusCode.PROGRESS_HIDE:
                    m_pbCurrent.Visible = m_pbOverall.Visible = m_lblPercentage.Visible = (etStatusCode.PROGRESS_SHOW == eCode);
                    break;
                case etStatusCode.PROGRESS_CURRENT_MAX:
                    // The progress messages carry a number as text; long.Parse throws on anything
                    // else, here on the window's thread.
                    m_CurrentProgress.Maximum = long.Parse(sMessage);
                    ShowProgress();
                    break;
                case etStatusCode.PROGRESS_CURRENT_UPDATE:
                    m_CurrentProgress.Update(long.Parse(sMessage));
                    ShowProgress();
                    break;
                case etStatusCode.PROGRESS_OVERALL_MAX:
                    m_OverallProgress.Maximum = long.Parse(sMessage);
                    ShowProgress();
                    break;
                case etStatusCode.PROGRESS_OVERALL_UPDATE:
                    m_OverallProgress.Update(long.Parse(sMessage));
                    ShowProgress();
                    break;
                case etStatusCode.STATUS_PATCHER_UPDATE_COMPLETED:
                    PatcherCompleted(sMessage);
                    break;
                case etStatusCode.STATUS_CLIENT_UPDATE_COMPLETED:
                    ClientCompleted(sMessage);
                    break;
                case etStatusCode.STATUS_BACKGROUND_UPDATE_COMPLETED:
                    cLog.Write("Background update: " + sMessage);
                    if ("available" == sMessage)
                    {
                        m_Patcher.IsBGDownloadAvailable = true;
                        m_lblStatus.Text = cLocalizationTable.BackgroundPatchAvailable;
                    }
                    else if ("downloaded" == sMessage)
                    {
                        m_lblStatus.Text = cLocalizationTable.BackgroundPatchDownloadComplete;
                    }
                    break;
            }
        }

        private void ShowProgress()
        {
            m_pbCurrent.Maximum = m_CurrentProgress.Maximum;
            m_pbCurrent.Value = m_CurrentProgress.Value;
            m_pbOverall.Maximum = m_OverallProgress.Maximum;
            m_pbOverall.Value = m_OverallProgress.Value;
            m_lblPercentage.Text = m_OverallProgress.Percent() + "%";

            long nDone = m_OverallProgress.Value;
            // In jobs mode the label shows a count such as "3 / 12" instead of time and speed.
            if (m_bETAJobs)
            {
                m_lblETA.Text = nDone + " / " + m_OverallProgress.Maximum;
            }
            else if (m_swETA.IsRunning && 0 < nDone && 1 < m_swETA.Elapsed.TotalSeconds)
            {
                // Speed is the overall units per second since ETA_START. For example, 50 of 200
                // done after 10 s gives 5 per second and 150 / 5 = 30 s remaining.
                double nSpeed = nDone / m_swETA.Elapsed.TotalSeconds;
                TimeSpan tRemaining = TimeSpan.FromSeconds((m_OverallProgress.Maximum - nDone) / nSpeed);
                m_lblETA.Text = cLocalizationTable.Time + " " + cLocalizationTable.Remaining + ": " + cGlobals.FormatTimeValue(tRemaining)
                    + "   " + cLocalizationTable.Speed + ": " + cGlobals.FormatSpeedValue(nSpeed);
            }
        }

        private void PatcherCompleted(string sStatus)
        {
            cLog.Write("Launcher update completed: '" + sStatus + "'");
            switch (sStatus)
            {
                case "restart_start":
                    // Started once this window has closed, so the stats and the log are written
                    // before the new launcher ends this process.
                    m_bRestart = true;
                    Close();
                    break;
                case "":
                    // An empty status with the offline message set is still an error.
                    // PatcherUpdate reports the fetch failure through this field, not through the
                    // status.
                    if (0 < IsPatchServerOffline.Length)
                    {
                        ShowError(IsPatchServerOffline);
                        break;
                    }
                    // The client update starts only after the launcher update succeeds.
                    // ClientCompleted then starts the background update, keeping the launcher,
                    // client, background order.
                    StartThread(m_Patcher.ClientUpdate, "");
                    break;
                default:
                    ShowError(m_lblStatus.Text);
                    break;
            }
        }

        private void ClientCompleted(string sStatus)
        {
            cLog.Write("Client update completed: '" + sStatus + "'");
            switch (sStatus)
            {
                case "":
                case "repair":
                    if ("repair" == sStatus)
                    {
                        // Stored as whole seconds since 1970-01-01 UTC, for example "86400" for a
                        // repair on 1970-01-02.
                        CYREVIAInstallationRegistry.SetRegistryValue(CYREVIAInstallationRegistry.sValueName_Repair_Date,
                            ((long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds).ToString());
                    }
                    cGlobals.eApplicationState = etLauncherProgressionState.PATCHINGCOMPLETE;
                    m_bStartEnabled = true;
                    SetButtonImage(cUISettings.etButtons.Start, cButtons.etEvent.Default);
                    SetButtonImage(cUISettings.etButtons.Repair, cButtons.etEvent.Default);
                    m_lblStatus.Text = cLocalizationTable.Complete;
                    // A repair also ends here, so the flag keeps the background update from
                    // starting a second time.
                    if (!m_bBackgroundStarted)
                    {
                        m_bBackgroundStarted = true;
                        StartThread(m_Patcher.BackgroundUpdate, "");
                    }
                    break;
                case "reboot_now":
                case "reboot_later":
                    Close();
                    break;
                default:
                    ShowError(m_lblStatus.Text);
                    break;
            }
        }

        private void ShowError(string sMessage)
        {
            cGlobals.eApplicationState = etLauncherProgressionState.PATCHERROR;
            // The Start and Repair images are kept while this flag is false, so hovering cannot
            // replace the error image.
            m_bStartEnabled = false;
            SetStartImage(cUISettings.m_sStartButtonError);
            m_lblStatus.Text = cLocalizationTable.ERROR + ": " + sMessage;
        }

        #endregion

        #region Buttons

        private void SetButtonImage(cUISettings.etButtons eButton, cButtons.etEvent eEvent)
        {
            // OptionExpanded has no Button of its own. It only picks the expanded image for the
            // options button, which stays under the OptionCollapse key.
            if (cUISettings.etButtons.OptionCollapse == eButton && m_bOptionsExpanded)
            {
                eButton = cUISettings.etButtons.OptionExpanded;
            }
            // While starting is not allowed, the updating, disabled or error image on Start and
            // Repair must stay, so mouse events leave them alone.
            if ((cUISettings.etButtons.Start == eButton && !m_bStartEnabled)
                || (cUISettings.etButtons.Repair == eButton && !m_bStartEnabled))
            {
                return;
            }
            Button b = m_Buttons[cUISettings.etButtons.OptionExpanded == eButton ? cUISettings.etButtons.OptionCollapse : eButton];
            b.BackgroundImage = cUISettings.cStaticResource.GetButton(eButton, eEvent);
            // The button takes the image's size, replacing the 20 x 20 from AddButton.
            b.Size = b.BackgroundImage.Size;
        }

        private void SetStartImage(string sFile)
        {
            m_Buttons[cUISettings.etButtons.Start].BackgroundImage = new Bitmap(Skin(sFile));
        }

        private void PlaceButtons()
        {
            foreach (KeyValuePair<cUISettings.etButtons, Button> kv in m_Buttons)
            {
                kv.Value.Location = cUISettings.cStaticResource.GetButton(kv.Key).SuitableLocation;
            }
        }

        private Button AddButton(cUISettings.etButtons eButton, int x, int y, EventHandler onClick)
        {
            Button b = new Button();
            b.FlatStyle = FlatStyle.Flat;
            b.FlatAppearance.BorderSize = 0;
            b.BackColor = Color.Transparent;
            b.TabStop = false;
            // Placeholder size until SetButtonImage sets the image.
            b.Size = new Size(20, 20);
            // The default place is stored so PlaceButtons can put the button back after a language
            // change.
            cUISettings.cStaticResource.GetButton(eButton).SuitableLocation = new Point(x, y);
            b.Location = new Point(x, y);
            b.Click += onClick;
            b.MouseEnter += delegate { SetButtonImage(eButton, cButtons.etEvent.Over); };
            b.MouseLeave += delegate { SetButtonImage(eButton, cButtons.etEvent.Default); };
            b.MouseDown += delegate { SetButtonImage(eButton, cButtons.etEvent.On); };
            m_Buttons[eButton] = b;
            Controls.Add(b);
            return b;
        }

        private void btnClose_Click(object sender, EventArgs e)
        {
            Close();
        }

        private void btnMinimise_Click(object sender, EventArgs e)
        {
            WindowState = FormWindowState.Minimized;
        }

        private void btnOptions_Click(object sender, EventArgs e)
        {
            m_bOptionsExpanded = !m_bOptionsExpanded;
            m_Buttons[cUISettings.etButtons.Language].Visible = m_bOptionsExpanded;
            m_Buttons[cUISettings.etButtons.Repair].Visible = m_bOptionsExpanded;
            SetButtonImage(cUISettings.etButtons.OptionCollapse, cButtons.etEvent.Default);
        }

        private void btnRepair_Click(object sender, EventArgs e)
        {
            // Repair is refused once the game has been started, and while patching or after an
            // error, when Start is not enabled either.
            if (m_Patcher.m_bIsBlockRepairAfterClientLaunch || !m_bStartEnabled)
            {
                cLog.Write("Repair refused: " + (m_bStartEnabled ? "the game was started" : "patching"));
                return;
            }
            // Start is disabled until ClientCompleted reports the "repair" result.
            m_bStartEnabled = false;
            SetStartImage(cUISettings.m_sUpdatingImage);
            m_Buttons[cUISettings.etButtons.Repair].BackgroundImage = new Bitmap(Skin(cUISettings.m_sDisableRepairButton));
            cGlobals.eApplicationState = etLauncherProgressionState.PATCHING;
            StartThread(m_Patcher.ClientUpdate, "repair");
        }

        private void btnStart_Click(object sender, EventArgs e)
        {
            if (!m_bStartEnabled)
            {
                return;
            }
            // Without a region the game is not started; choosing one in the popup does not start
            // it either.
            if (null == m_Region)
            {
                ShowRegionPopup();
                return;
            }

            RegionSelection.CopyEnvironmentGameForRegionInToPlace(m_Region);
            // A failed copy is only reported; the game is still started.
            if (RegionSelection.ErrorFileCopyFailed)
            {
                RegionSelection.ShowEnvironmentGameForRegionFileCopyError();
            }

            string sExecute = Path.Combine(cGlobals.GetParentDir(), cGlobals.LocalPath(cClientSettings.sExecute));
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo(sExecute, cClientSettings.sParameters);
                psi.UseShellExecute = false;
                // The client runs from its own folder.
                psi.WorkingDirectory = Path.GetDirectoryName(sExecute);
                Process.Start(psi);
                cLog.Write("Started " + sExecute + " " + cClientSettings.sParameters);
            }
            catch (Exception ex)
            {
                cLog.Warning("Start " + sExecute + ": " + ex.Message);
                cMessageBoxEx.Show(cLocalizationTable.FailedToStart + " " + sExecute + ": " + ex.Message, cMessageBoxEx.etID_BUTTON_TYPE.OK, MessageBoxIcon.Error);
                // On failure nothing changes, so Start and Repair stay usable.
                return;
            }

            cGlobals.eApplicationState = etLauncherProgressionState.LAUCHINGGAME;
            // Once the game runs, repair is refused for the rest of this session.
            m_Patcher.m_bIsBlockRepairAfterClientLaunch = true;
            // The background download is released only when it was reported available and the
            // patcher holds the event.
            if (m_Patcher.IsBGDownloadAvailable && null != m_Patcher.m_StartBackgroundDownload)
            {
                m_Patcher.m_bIsBGPatchStarted = true;
                m_Patcher.m_StartBackgroundDownload.Set();
                cLog.Write("Background download released");
            }
        }

        #endregion

        #region Language and region

        private static void LoadLanguage(string sLanguage)
        {
            cPatcherSettings.Language.Set(sLanguage);
            cLocalization.FileLoad(cPatcherSettings.m_sMetaRootLanguageFolder, cPatcherSettings.m_sMetaLanguage, sLanguage);
            cUISettings.Load(cPatcherSettings.m_sMetaRootLanguageFolder, sLanguage);
            cLog.Write("Language: " + sLanguage + " (" + cPatcherSettings.Language.ToInt() + ")");
        }

        /// <summary>
        /// The texts, button places and notes page of the current language.
        /// </summary>
        private void ApplyLanguage()
        {
            Text = cLocalizationTable.CYREVIALauncher;
            // The current status text is passed through the new language so a shown message is
            // translated too.
            m_lblStatus.Text = cLocalization.ExchangeWords(m_lblStatus.Text);
            m_ToolTip.SetToolTip(m_Buttons[cUISettings.etButtons.OptionCollapse], cLocalizationTable.ToolTipOption);
            m_ToolTip.SetToolTip(m_Buttons[cUISettings.etButtons.Language], cLocalizationTable.ToolTipLanguage);
            m_ToolTip.SetToolTip(m_Buttons[cUISettings.etButtons.Repair], cLocalizationTable.ToolTipRepair);
            PlaceButtons();

            string sNotesURL = cPatcherSettings.NotesURL;
            cLog.Write("Release notes: " + sNotesURL);
            try
            {
                // m_Notes is null when the browser could not be created; an empty URL leaves the
                // page as it is.
                if (null != m_Notes && 0 < sNotesURL.Length)
                {
                    m_Notes.Navigate(sNotesURL);
                }
            }
            catch (Exception e)
            {
                cLog.Warning("Release notes: " + e.Message);
            }
        }

        private void btnLanguage_Click(object sender, EventArgs e)
        {
            Button b = m_Buttons[cUISettings.etButtons.Language];
            PopupForm popup = new PopupForm(this, b, true, ChangeLanguage);
            for (int i = 0; i < cLocalization.GetLanguageCount(); ++i)
            {
                popup.ButtonsAddOne(cLocalization.GetLanguage(i), true, null);
            }
            popup.ButtonsCheckOne(cPatcherSettings.Language.ToString());
            popup.ButtonsRearrangeContainer();
            popup.Location = PointToScreen(new Point(b.Left, b.Bottom));
            popup.Show();
        }

        private void ChangeLanguage(string sLanguage)
        {
            cLog.Write("Language chosen: " + sLanguage);
            // Saved first so the choice is kept even if loading the language fails.
            CYREVIAInstallationRegistry.SetRegistryLanguage(cPatcherSettings.m_sMetaLanguage, sLanguage);
            LoadLanguage(sLanguage);
            ApplyLanguage();
        }

        private void ShowRegionPopup()
        {
            // Built once and reused; later calls only centre and show it again.
            if (null == m_RegionPopup)
            {
                m_RegionPopup = new PopupForm(this, null, false, ChooseRegion);
                foreach (Region region in RegionSelection.PlayerChoices)
                {
                    // Flags are looked up by "flag_" plus the lower-case short name; a missing
                    // resource gives a null flag.
                    Bitmap flag = (Bitmap)PatchConsoleClient.Flags.ResourceManager.GetObject("flag_" + region.ShortName.ToLower(), PatchConsoleClient.Flags.Culture);
                    m_RegionPopup.ButtonsAddOne(region.ToString(), false, flag);
                }
                m_RegionPopup.ButtonsRearrangeContainer();
            }
            // Centred on the launcher window.
            m_RegionPopup.Location = PointToScreen(new Point((Width - m_RegionPopup.Width) / 2, (Height - m_RegionPopup.Height) / 2));
            m_RegionPopup.Show();
        }

        private void ChooseRegion(string sRegion)
        {
            m_Region = Hosting.Region.FromString(sRegion);
            RegionSelection.ErrorUserSelectionRequired = false;
            // The choice is saved so that the next start does not ask again.
            RegionSelection.RegistrySave(m_Region);
        }

        #endregion

        #region Window

        protected override void OnMouseDown(MouseEventArgs e)
        {
            // The point pressed, in client coordinates, for dragging the borderless window.
            m_ptDrag = e.Location;
            base.OnMouseDown(e);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            if (MouseButtons.Left == e.Button)
            {
                // The window moves by how far the cursor moved from the pressed point, so that
                // point stays under the cursor.
                Location = new Point(Location.X + e.X - m_ptDrag.X, Location.Y + e.Y - m_ptDrag.Y);
            }
            base.OnMouseMove(e);
        }

        /// <summary>
        /// Ends the patch threads, prints the stats and closes the log.
        /// </summary>
        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            List<Thread> threads;
            lock (m_Threads)
            {
                // A copy is taken so no lock is held while waiting on the threads.
                threads = new List<Thread>(m_Threads);
            }
            foreach (Thread t in threads)
            {
                if (t.IsAlive)
                {
                    // Each live thread is aborted and given up to 5 seconds to end.
                    t.Abort();
                    t.Join(5000);
                }
            }
            // The patcher is closed only after its threads have ended, and the stats are printed
            // after that.
            m_Patcher.Close();
            cStats.Print();
            cLog.Write("Launcher closed");
            if (m_bRestart)
            {
                // The new launcher gets "restart_start" and this process's id.
                cGlobals.StartProcess(cGlobals.LAUNCHER_FILE_NAME, new string[] { "restart_start", "PID:" + Process.GetCurrentProcess().Id });
            }
            // The log is closed last so the restart entry is still written.
            cLog.Close();
            base.OnFormClosed(e);
        }

        /// <summary>
        /// Default layout on an 800 x 480 client area. Language and Repair start hidden until the
        /// options are expanded. OptionExpanded gets the options button's place. If the browser
        /// cannot be created the window goes on without release notes.
        /// </summary>
        private void InitializeComponent()
        {
            SuspendLayout();
            m_ToolTip = new ToolTip();
            m_pbCurrent = new cProgressBar();
            m_pbCurrent.Location = new Point(20, 400);
            m_pbOverall = new cProgressBar();
            m_pbOverall.Location = new Point(20, 416);
            m_lblStatus = new Label();
            m_lblStatus.BackColor = Color.Transparent;
            m_lblStatus.Location = new Point(20, 380);
            m_lblStatus.Size = new Size(420, 16);
            m_lblETA = new Label();
            m_lblETA.BackColor = Color.Transparent;
            m_lblETA.Location = new Point(440, 380);
            m_lblETA.Size = new Size(300, 16);
            m_lblPercentage = new Label();
            m_lblPercentage.BackColor = Color.Transparent;
            m_lblPercentage.Location = new Point(625, 408);
            m_lblPercentage.Size = new Size(50, 16);
            Controls.AddRange(new Control[] { m_pbCurrent, m_pbOverall, m_lblStatus, m_lblETA, m_lblPercentage });

            AddButton(cUISettings.etButtons.CloseWindow, 772, 8, btnClose_Click);
            AddButton(cUISettings.etButtons.MinimiszeWindow, 748, 8, btnMinimise_Click);
            AddButton(cUISettings.etButtons.Start, 630, 420, btnStart_Click);
            AddButton(cUISettings.etButtons.OptionCollapse, 20, 440, btnOptions_Click);
            AddButton(cUISettings.etButtons.Language, 125, 440, btnLanguage_Click).Visible = false;
            AddButton(cUISettings.etButtons.Repair, 230, 440, btnRepair_Click).Visible = false;
            cUISettings.cStaticResource.GetButton(cUISettings.etButtons.OptionExpanded).SuitableLocation = new Point(20, 440);

            try
            {
                m_Notes = new WebBrowser();
                m_Notes.Location = new Point(20, 40);
                m_Notes.Size = new Size(760, 320);
                m_Notes.ScriptErrorsSuppressed = true;
                Controls.Add(m_Notes);
            }
            catch (Exception e)
            {
                m_Notes = null;
                cLog.Warning("Release notes: " + e.Message);
            }

            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(800, 480);
            Name = "cMain";
            ResumeLayout(false);
        }

        #endregion
    }
}
