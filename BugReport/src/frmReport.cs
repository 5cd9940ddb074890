/*
 * Runs a crash-report window. The constructor sets the UI language, reads command-line switches
 * into the report fields and, if asked, starts dxdiag and pulls the critical-error callstack out
 * of a game log. When the user presses Send, SendReport waits for the dxdiag output.
 * SendReportProgress then builds a multipart form body in memory, zips the attachments into its
 * file part through Zip, and posts it to the given URL. Unless the reporter is quiet, the upload
 * runs on a worker thread while a progress dialog blocks the UI thread. Log records each stage
 * with a timestamp.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Diagnostics;
using System.Net;
using System.IO;
using System.Threading;
using System.Text;

using ICSharpCode.SharpZipLib.Zip;

using Hosting;

namespace BugReport
{
    /// <summary>
    /// Handles one crash report per process: both Send and Don't Send end with Application.Exit,
    /// and a bad command line ends it with Environment.Exit(1).
    /// </summary>
    public class frmReport : Form
    {
        private string URL = "";
        private string Type = "";
        private string Reporter = "";
        private string Title = "";
        private string Summary = "";
        private string Description = "";
        /// <summary>
        /// Full paths of the files to upload, zipped in list order. The same paths are mirrored
        /// into frmDetailView through AddInclude so the user can see what will be sent.
        /// </summary>
        private List<string> Attachments = new List<string>();
        /// <summary>
        /// Stays empty unless -dxdiag is given. StartDxdiag sets it to null when dxdiag cannot be
        /// launched, so later checks use IsNullOrEmpty.
        /// </summary>
        private string DxdiagFileName = "";
        /// <summary>
        /// Path of the game log searched for the critical-error callstack; it is also an
        /// attachment.
        /// </summary>
        private string LogFileName = "";
        
        private bool m_bQuiet;
        private string ErrorCode = "";
        /// <summary>
        /// The constructor calls InitialiseLogging before parsing, so the log path is always worked
        /// out. -disableapplog only stops Log from writing after the switch is parsed.
        /// </summary>
        private bool LogEnabled = true;
        private bool m_bIsUserBuild;

        /// <summary>
        /// Response body and status outcome written by the upload thread. SendReport reads them
        /// only after Join, so they are final by then.
        /// </summary>
        private string m_sResponse;
        private bool m_bResponseSuccess;

        private frmDetail frmDetailView;

        private string appLogPath;
        /// <summary>
        /// Assigned only on the non-quiet path of SendReport. In quiet mode it stays null, and
        /// SendReportProgress then skips every progress update.
        /// </summary>
        private frmProgress frmProgress;
        
        #region Accessors

        internal bool Quiet
        {
            get{ return m_bQuiet; }
            set{ m_bQuiet = value; }
        }

        private bool IsUserBuild
        {
            get{ return m_bIsUserBuild; }
            set { m_bIsUserBuild = value; }
        }

        #endregion

        public frmReport(string[] args)
        {
            // InitializeComponent must run first because parsing, logging of the title and the
            // layout changes below all touch its controls.
            InitializeComponent();
            InitialiseLogging();

            Log("-----------------------------------------------------------------------------------------");
            Log("Crash Reporter starting...");

            // Created before the language is set and the arguments are parsed, because
            // ChangeToSelectedLanguage translates it and the -file, -dxdiag and -log switches add
            // includes to it.
            frmDetailView = new frmDetail();

            #region Language implementation
            GetSelectedLanguageFromWindowRegistry();
            #endregion

            // ParseCommandLine reads its Reporter and Title defaults from cLocalizationTable, so
            // the language has to be selected before this call.
            if (!ParseCommandLine(args))
            {
                DisplayMessageBox(cLocalizationTable.MsgBoxInvalid_command_line_parameters, MessageBoxIcon.Error);
                Environment.Exit(1);
            }

            // The height removed from the form is the collapsed panel's height. For example, a
            // 186-pixel log panel makes the window 186 pixels shorter.
            if (IsUserBuild)
            {
                // Hide the log detail window from the user.
                int shiftDown = Split2.Panel1.Height;
                Split2.Panel1Collapsed = true;

                // Move the lower layout panel upwards to fill the hole.
                Height = Height - shiftDown;
            }

            if (!string.IsNullOrEmpty(DxdiagFileName))
            {
                // dxdiag is started here so it can run while the user reads the form; SendReport
                // later waits for its output file.
                StartDxdiag();
            }

            if (!string.IsNullOrEmpty(LogFileName))
            {
                RecoverCallstackFromLog();
            }
        }

        /// <summary>
        /// Returns false unless URL, Type, Reporter, Title and Summary are all non-empty. Reporter
        /// and Title are preset from localization, so a command line with only -url, -type and
        /// -summary is enough.
        /// </summary>
        private bool ParseCommandLine(string[] args)
        {
            Log("Parsing command line: " + string.Join(", ", args));

            Reporter = cLocalizationTable.Reporter;
            Title = cLocalizationTable.Title;

            for (int i = 0; i < args.Length; ++i)
            {
                // Each switch takes the following argument as its value. When the switch is the
                // last argument, next stays null.
                string next = null;
                if (i + 1 < args.Length)
                {
                    next = args[i + 1];
                }

                switch (args[i].ToLower())
                {
                    case "-url":
                        URL = next;
                        break;
                    case "-type":
                        Type = next;
                        break;
                    case "-reporter":
                        Reporter = next;
                        break;
                    case "-title":
                        Title = next;
                        break;
                    case "-summary":
                        Summary = next;
                        break;
                    case "-description":
                        Description = next;
                        break;
                    case "-file":
                    {
                        // continue skips the switch when it has no value, so no empty path reaches
                        // FileInfo.
                        if (string.IsNullOrEmpty(next)) continue;

                        string fullName = new FileInfo(next).FullName;
                        Attachments.Add(fullName);

                        frmDetailView.AddInclude(fullName);
                        break;
                    }
                    case "-dxdiag":
                    {
                        // Ignores next and always uses dxdiag.txt in the current directory, turned
                        // into a full path.
                        DxdiagFileName = new FileInfo("dxdiag.txt").FullName;
                        Attachments.Add(DxdiagFileName);

                        frmDetailView.AddInclude(DxdiagFileName);
                        break;
                    }
                    case "-log":
                    {
                        if (string.IsNullOrEmpty(next)) continue;
                        LogFileName = new FileInfo(next).FullName;
                        Attachments.Add(LogFileName);

                        frmDetailView.AddInclude(LogFileName);
                        break;
                    }
                    case "-quiet":
                        Quiet= true;
                        break;
                    case "-errorcode":
                        ErrorCode = next;
                        break;
                    case "-disableapplog":
                        LogEnabled = false;
                        break;
                    case "-user":
                        IsUserBuild = true;
                        break;
                    case "-t":
                    case "-test":
                        TestCommandLine(next);
                        Environment.Exit(1);
                        break;
                }
            }

            // The error code replaces the whole title text, but only for non-user builds.
            if (!string.IsNullOrEmpty(ErrorCode) && !IsUserBuild)
            {
                lblTitle.Text = "ERROR CODE: " + ErrorCode;
            }

            Log("Printing parameters...");
            Log("URL:               " + URL);
            Log("Type:              " + Type);
            Log("Reporter:          " + Reporter);
            Log("Title:             " + Title);
            Log("Summary:           " + Summary);
            Log("Description:       " + Description);
            Log("Files:             " + string.Join(", ", Attachments.ToArray()));
            Log("DxDiag:            " + DxdiagFileName);
            Log("Log:               " + LogFileName);
            Log("Quiet:             " + Quiet.ToString());
            Log("ErrorCode:         " + ErrorCode);
            Log("User build:        " + IsUserBuild.ToString());
            Log("");

            // Plain comparisons against "" are used here, so a field is only rejected when it is
            // exactly empty.
            return (URL != "" && Type != "" && Reporter != "" && Title != "" && Summary != "");
        }

        private static void TestCommandLine(string sArg)
        {
            try
            {
                cWin32Dll.StartConsole();

                if (sArg != null && sArg.Length > 1)
                {
                    sArg.ToLower();
                    sArg = sArg.Replace("test", "Test");
                    return;
                }

                sArg = null;
            }
            finally
            {
                cWin32Dll.EndConsole(true);
            }

        }

        private void frmReport_Load(object sender, EventArgs e)
        {
            // The designer texts contain placeholder patterns, and these lines swap in the parsed
            // Title and Reporter. This runs at form load, after the ERROR CODE title may already
            // have replaced lblTitle's text.
            Text = Text.Replace(cLocalizationHelper.TitlePattern, Title);
            lblTitle.Text = lblTitle.Text.Replace(cLocalizationHelper.TitlePattern, Title);
            lblTitle.Text = lblTitle.Text.Replace(cLocalizationHelper.ReporterPattern, Reporter);
            lblLowerDesc.Text = lblLowerDesc.Text.Replace(cLocalizationHelper.ReporterPattern, Reporter);

            //Moved from the designer's properties for this control because the button could've lost focus when clicked on by the mouse
            cmdSend.Focus();
        }

        private void DisplayMessageBox(string sMessage, MessageBoxIcon icon)
        {
            // The message is always logged. The box is shown only when the reporter is not quiet,
            // so quiet runs never block on user input.
            Log("Message: " + sMessage);

            if (!Quiet)
            {
                MessageBox.Show(sMessage, cLocalizationTable.Title, MessageBoxButtons.OK, icon);
            }
        }

        /// <summary>
        /// Returns false only when an exception escapes. A server failure still returns true after
        /// it has been reported or logged.
        /// </summary>
        public bool SendReport()
        {
            Log("Sending report...");

            if (!string.IsNullOrEmpty(DxdiagFileName))
            {
                // Blocks for up to about 60 seconds for dxdiag to finish writing its report.
                WaitForDxdiagFile();
            }

            try
            {
                if (Quiet)
                {
                    // Quiet mode uploads on the calling thread without a dialog.
                    SendReportProgress();
                }
                else
                {
                    // Reset before the worker starts, so any failure inside SendReportProgress
                    // leaves false behind.
                    m_bResponseSuccess = false;

                    frmProgress = new frmProgress(25);
                    frmProgress.Set(cLocalizationTable.SendReportProgress1);

                    Thread SendThread = new Thread(new ParameterizedThreadStart(SendReportProgress))
                        {
                            Name = "Update Progress bar"
                        };
                    SendThread.Start(frmProgress);
                    // ShowDialog blocks the UI thread while the worker uploads. Join then makes
                    // sure the worker's results are written before they are read.
                    frmProgress.ShowDialog();
                    SendThread.Join();

                    // Success needs both a status below 400 and a body containing "Success". If
                    // the status flag is false, the second test is skipped, so a null response is
                    // never touched here.
                    if (!m_bResponseSuccess || !m_sResponse.Contains("Success"))
                    {
                        // Don't show an unexplained error message - to avoid user confusion - unless we're in a developer branch
                        if (!m_bResponseSuccess)
                        {
                            Log("Server returned an error code");
                            // The error text is shown only when the executable path contains the
                            // developer-branch segment; other users get only a log line.
                            if (Application.ExecutablePath.Contains(@"\CYREVIA\Branches"))
                            {
                                DisplayMessageBox("An error occurred while trying to communicate with the crash report server.\r\n" + m_sResponse, MessageBoxIcon.Error);
                            }
                        }
                        else
                        {
                            Log("Showing crash reference window...");
                            // A successful status with a body lacking "Success" opens the
                            // reference window with the raw response.
                            frmBugReference bugReference = new frmBugReference(Type, Summary, m_sResponse);
                            bugReference.ShowDialog();
                        }
                    }
                }
            }
            catch (Exception e)
            {
                DisplayMessageBox(e.Message, MessageBoxIcon.Error);
                return false;
            }

            return true;
        }

        public void SendReportProgress()
        {
            // The parameterless overload, used by the quiet path.
            SendReportProgress(null);
        }
        /// <summary>
        /// The obj argument is not read; progress goes through the frmProgress field. The body
        /// layout is boundary line, then each text field header and value followed by another
        /// boundary line, then the file header, the zip bytes and a closing boundary line.
        /// </summary>
        public void SendReportProgress(object obj)
        {
            try
            {
                // The boundary is a fixed dash prefix followed by the current tick count in
                // hexadecimal.
                string boundary = "----------------------------" + DateTime.Now.Ticks.ToString("x");

                string FORM_FIELD = "Content-Disposition: form-data; name=\"{0}\";\r\n\r\n";
                string FIELD_TEMPLATE = "Content-Disposition: form-data; name=\"{0}\"; filename=\"ignored\"\r\n Content-Type: application/octet-stream\r\n\r\n";

                byte[] BOUNDARY_TERM = Encoding.ASCII.GetBytes("\r\n--" + boundary + "\r\n");
                MemoryStream mo = new MemoryStream();

                mo.Write(BOUNDARY_TERM, 0, BOUNDARY_TERM.Length);

                {
                    string formitem = string.Format(FORM_FIELD, "type") + Type;
                    byte[] item = Encoding.UTF8.GetBytes(formitem);
                    mo.Write(item, 0, item.Length);
                    mo.Write(BOUNDARY_TERM, 0, BOUNDARY_TERM.Length);
                }
                {
                    string formitem = string.Format(FORM_FIELD, "reporter") + Reporter;
                    byte[] item = Encoding.UTF8.GetBytes(formitem);
                    mo.Write(item, 0, item.Length);
                    mo.Write(BOUNDARY_TERM, 0, BOUNDARY_TERM.Length);
                }
                {
                    string formitem = string.Format(FORM_FIELD, "summary") + Summary;
                    byte[] item = Encoding.UTF8.GetBytes(formitem);
                    mo.Write(item, 0, item.Length);
                    mo.Write(BOUNDARY_TERM, 0, BOUNDARY_TERM.Length);
                }
                {
                    string formitem = string.Format(FORM_FIELD, "description") + Description;
                    byte[] item = Encoding.UTF8.GetBytes(formitem);
                    mo.Write(item, 0, item.Length);
                    mo.Write(BOUNDARY_TERM, 0, BOUNDARY_TERM.Length);
                }

                // Prepare file stream for zips
                {
                    string header = string.Format(FIELD_TEMPLATE, "file");
                    byte[] hitem = Encoding.UTF8.GetBytes(header);
                    mo.Write(hitem, 0, hitem.Length);
                }

                // The worker updates progress text at each stage: before zipping, before sending,
                // and after the body is written.
                if (frmProgress != null)
                {
                    frmProgress.Set(cLocalizationTable.SendReportProgress2);
                }

                // Zip crash files into file stream.
                Zip(Attachments, mo, 1, 65535);

                // Zip leaves the memory stream open, which is why this boundary can still be
                // written after the archive.
                mo.Write(BOUNDARY_TERM, 0, BOUNDARY_TERM.Length);

                if (frmProgress != null)
                {
                    frmProgress.Set(cLocalizationTable.SendReportProgress3);
                }

                // Send request
                {
                    HttpWebRequest httprequest = (HttpWebRequest)WebRequest.Create(URL);
                    // Turning Expect100Continue off sends the body at once instead of first
                    // waiting for a 100 Continue reply.
                    httprequest.ServicePoint.Expect100Continue = false;
                    httprequest.Timeout = 60000;//1 minute
                    httprequest.Method = "POST";
                    httprequest.ContentType = "multipart/form-data; boundary=" + boundary;
                    httprequest.KeepAlive = true;
                    // The length must match what is written below. GetBuffer can return a larger
                    // array than the data, so only mo.Length bytes are sent.
                    httprequest.ContentLength = mo.Length;

                    using (Stream requestStream = httprequest.GetRequestStream())
                    {
                        requestStream.Write(mo.GetBuffer(), 0, (int)mo.Length);

                        Log("Sent report.");
                        if (frmProgress != null)
                        {
                            frmProgress.Set(cLocalizationTable.SendReportProgress4);
                        }

                        // HttpWebRequest throws WebException for error statuses. Such a failure is
                        // caught below and logged, and m_bResponseSuccess keeps the false that
                        // SendReport set; the usings release the streams on that path too.
                        using (HttpWebResponse httpresponse = (HttpWebResponse)httprequest.GetResponse())
                        using (StreamReader sr = new StreamReader(httpresponse.GetResponseStream()))
                        {
                            m_sResponse = sr.ReadToEnd();
                            // A status of 400 or above makes m_bResponseSuccess false, and
                            // SendReport then takes its error branch.
                            m_bResponseSuccess = ((int)httpresponse.StatusCode < 400);
                        }
                    }
                }

                mo.Close();

                Log("Received response: " + m_sResponse);
            }
            catch (Exception e)
            {
                // Every failure, whether zipping, the network or the server, ends here as a log
                // line only. SendReport judges the outcome from the two response fields.
                Log(e.ToString());
            }
            finally
            {
                if (frmProgress != null)
                {
                    // Runs on success and failure alike, so the progress dialog does not stay open
                    // after the upload attempt.
                    frmProgress.Terminate();
                }
            }
        }

        /// <summary>
        /// Zips the passed in files into the passed in memory stream.
        /// </summary>
        /// <param name="lFilenames">The files to be zipped.</param>
        /// <param name="ms">The stream that receives the zip data.</param>
        /// <param name="nCompressionLevel">A specification of how much we want to compress the data.</param>
        /// <param name="nBufferSize">The size for an IO buffer.</param>
        private void Zip(List<string> lFilenames, MemoryStream ms, int nCompressionLevel, int nBufferSize)
        {
            // Zips with level 1 and a 65535-byte buffer as passed by SendReportProgress. An
            // unreadable file is reported and skipped, so the archive holds the files that could
            // be opened.
            try
            {
                Log("Zipping: " + string.Join(", ", lFilenames.ToArray()));

                using (ZipOutputStream s = new ZipOutputStream(ms))
                {
                    s.SetLevel(nCompressionLevel);
                    byte[] buffer = new byte[nBufferSize];

                    foreach (string filename in lFilenames)
                    {
                        try
                        {
                            FileInfo fInfo = new FileInfo(filename);

                            // FileShare.ReadWrite lets files that another process still has open
                            // for writing, such as a live log, be read.
                            using (FileStream fs = new FileStream(fInfo.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                            {
                                // Only the file name is stored in the entry, so folder paths are
                                // not part of the archive.
                                ZipEntry entry = new ZipEntry(fInfo.Name);
                                entry.DateTime = fInfo.LastWriteTimeUtc;
                                s.PutNextEntry(entry);

                                int readIn;
                                do
                                {
                                    // The last pass reads 0 bytes and writes nothing, which ends
                                    // the copy. A 150,000-byte file takes three full reads plus
                                    // one final read of 15,000 bytes.
                                    readIn = fs.Read(buffer, 0, buffer.Length);
                                    s.Write(buffer, 0, readIn);
                                }
                                while (readIn > 0);
                            }
                        }
                        catch (Exception e)
                        {
                            DisplayMessageBox(e.ToString(), MessageBoxIcon.Error);
                        }
                    }

                    //--Don't close when end of using statement hit. We need access to the memory stream.
                    s.IsStreamOwner = false;

                    //--Force write of all buffered compressed data before stream closes.
                    s.Finish();
                    // Close runs with IsStreamOwner false, so the memory stream stays usable for
                    // the caller.
                    s.Close();
                }
            }
            catch (Exception e)
            {
                DisplayMessageBox(e.ToString(), MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Starts dxdiag in the background with its /t text-output option. Process.Start returns at
        /// once, so the report file shows up later and WaitForDxdiagFile has to poll for it.
        /// </summary>
        private void StartDxdiag()
        {
            Log("Starting dxdiag...");
            
            try
            {
                // If it's already there, zap it so we know it's a new one...
                if (File.Exists(DxdiagFileName))
                {
                    // Clearing the attributes first lets a read-only leftover file be deleted.
                    File.SetAttributes(DxdiagFileName, FileAttributes.Normal);
                    File.Delete(DxdiagFileName);
                }
            }
            catch (Exception)
            {
                // A failed delete is only a warning; the stale file may then be taken as fresh if
                // it is less than ten minutes old.
                DisplayMessageBox(cLocalizationTable.MsgBoxUnable_to_delete + DxdiagFileName + ".", MessageBoxIcon.Warning);
            }

            try
            {
                Process.Start("dxdiag.exe", "/t \"" + DxdiagFileName + "\"");
            }
            catch (Exception)
            {
                DisplayMessageBox("Unable to run dxdiag.exe.", MessageBoxIcon.Warning);
                // Dropping the file from the attachments keeps Zip from reporting a missing file,
                // and the null disables the later wait.
                Attachments.Remove(DxdiagFileName);
                DxdiagFileName = null;
            }
        }

        /// <summary>
        /// Polls once a second, up to 60 times. The file counts only if its last write is under 600
        /// seconds old; a file written 700 seconds ago keeps the loop waiting until the attempts
        /// run out.
        /// </summary>
        private bool WaitForDxdiagFile()
        {
            try
            {
                Log("Waiting for dxdiag...");
                const int nRetryCount = 60;
                for (int i = 0; i < nRetryCount; ++i)
                {
                    FileInfo fInfo = new FileInfo(DxdiagFileName);
                    if (fInfo.Exists)
                    {
                        if ((DateTime.Now - fInfo.LastWriteTime).TotalSeconds < 10 * 60)
                        {
                            return true;
                        }
                    }

                    Thread.Sleep(1000);
                }

                DisplayMessageBox(cLocalizationTable.MsgBoxUnable_to_create + DxdiagFileName + ".", MessageBoxIcon.Warning);
            }
            catch (Exception e)
            {
                Log(e.ToString());
            }

            return false;
        }

        /// <summary>
        /// Called by the constructor and by each ReadLogTimer tick. Stopping the timer first means
        /// only one retry is ever pending.
        /// </summary>
        private void RecoverCallstackFromLog()
        {
            if (ReadLogTimer.Enabled)
            {
                ReadLogTimer.Stop();
            }

            if (IsUserBuild)
            {
                // Don't need callstack info for user crashes.
                return;
            }

            Log("Recovering callstack from log...");

            try
            {
                using (FileStream fs = File.Open(LogFileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (StreamReader sr = new StreamReader(fs))
                {
                    //--Seek the log to 64k before the end of the file, in case the log has grown since
                    //  we last read it, but optimising out the need to read the entire log.
                    sr.BaseStream.Seek(0, SeekOrigin.End);
                    // Only the last 64 KB is scanned. A 200,000-byte log is read from offset
                    // 134,464, and a 30,000-byte log from 0 because of Math.Max.
                    long nEnd = sr.BaseStream.Position - 65536;
                    sr.BaseStream.Seek(Math.Max(nEnd, 0), SeekOrigin.Begin);
                    // The reader may already hold data buffered from the old position, so it has
                    // to be discarded after the seek.
                    sr.DiscardBufferedData();

                    txtError.Enabled = true;

                    for (string sLine = sr.ReadLine(); sLine != null; sLine = sr.ReadLine())
                    {
                        // The first line read after the seek may be partial. Once the marker line
                        // is found, everything after it becomes the callstack, and the ReadToEnd
                        // leaves the loop with nothing more to read.
                        if (sLine.Contains("=== Critical error: ==="))
                        {
                            string f = sr.ReadToEnd();
                            // Converts bare line feeds to CR LF so the multi-line TextBox shows
                            // the lines apart.
                            f = f.Replace("\n", "\r\n");
                            frmDetailView.SetCallstack(f);
                            txtError.Text = f;
                        }
                    }
                }
            }
            catch (IOException)
            {
                Log("Failed recovering callstack.");
                // A locked or unreadable log arms the timer to try again, except in quiet mode,
                // where no retry happens.
                ReadLogTimer.Enabled = (!Quiet);
            }
        }

        /// <summary>
        /// The text typed by the user replaces any -description given on the command line.
        /// </summary>
        private void cmdSend_Click(object sender, EventArgs e)
        {
            // Copy the text in the custom report field to the Description of the report to be sent.
            Description = txtCustomReport.Text;
            bool bSubmitBug = true;

            // Show warning if in a developer branch to prevent accidentally sending bugs from the wrong branch of code
            if (Application.ExecutablePath.Contains(@"\CYREVIA\Branches"))
            {
                const string sMessage = "It looks like you're in a developer branch. Are you sure you want to submit this report?";
                const string sTitle = "CYREVIA Error Report";
                bSubmitBug = DialogResult.Yes == MessageBox.Show(sMessage, sTitle, MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
            }

            // The form is hidden before sending, so only the progress dialog or message boxes stay
            // visible during the upload.
            Hide();
            
            if (bSubmitBug)
            {
                SendReport();
            }
            else
            {
                Log("In developer branch: User has chosen not to send this bug report.");
            }

            // This has to be called to ensure the crash reporter shuts down cleanly.
            // If it doesn't shut down properly, the launcher will try to attach to its existing
            // instance and relaunch when a subsequent crash or hang happens.
            Application.Exit();
        }

        private void cmdNoSend_Click(object sender, EventArgs e)
        {
            Application.Exit();
        }

        /// <summary>
        /// Calling ShowDialog on a form that is already visible would throw, so it is opened only
        /// while hidden.
        /// </summary>
        private void linkViewData_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            if (!frmDetailView.Visible)
            {
                frmDetailView.ShowDialog();
            }
        }

        #region Random language selection

        /// <summary>
        /// Runs each visible caption through ExchangeWords; the form title is included.
        /// </summary>
        private void TranslateWords()
        {
            Log("Translating words...");
            lblTitle.Text = cLocalization.ExchangeWords(lblTitle.Text);
            label2.Text = cLocalization.ExchangeWords(label2.Text);
            linkViewData.Text = cLocalization.ExchangeWords(linkViewData.Text);
            label1.Text = cLocalization.ExchangeWords(label1.Text);
            lblLowerDesc.Text = cLocalization.ExchangeWords(lblLowerDesc.Text);
            cmdNoSend.Text = cLocalization.ExchangeWords(cmdNoSend.Text);
            cmdSend.Text = cLocalization.ExchangeWords(cmdSend.Text);
            Text = cLocalization.ExchangeWords(Text);
        }

        private void ChangeToSelectedLanguage(string sLanguage)
        {
            Log("Setting language to: " + sLanguage);

            // The language folder is initialised, the language chosen, its file loaded, and only
            // then are both forms translated.
            cLocalization.InitLanguage(cLocalizationHelper.m_sMetaRootLanguageFolder);
            cLocalizationHelper.Language = sLanguage;
            cLog.Write("Selected Language:" + cLocalizationHelper.Language);
            cLocalization.FileLoad(cLocalizationHelper.m_sMetaRootLanguageFolder, cLocalizationHelper.m_sMetaLanguage, cLocalizationHelper.Language);
        
            // Localize forms
            frmDetailView.TranslateWords();
            TranslateWords();
        }

        /// <summary>
        /// The compiler removes calls to this method unless DEBUG is defined. The designer leaves
        /// Testbutton1 hidden.
        /// </summary>
        [Conditional("DEBUG")]
        private void InitializeComponentTestbutton1()
        {
            Testbutton1.Visible = true;
        }

        private void Testbutton1_Click(object sender, EventArgs e)
        {
            // Switches to a random language from the same language list.
            ChangeToSelectedLanguage(cLocalization.GetLanguageRandom(cLocalizationHelper.m_sMetaLanguage));
        }

        /// <summary>
        /// Reads the language from the installation registry and applies it during construction.
        /// </summary>
        private void GetSelectedLanguageFromWindowRegistry()
        {
            ChangeToSelectedLanguage(CYREVIAInstallationRegistry.GetRegistryLanguage(cLocalizationHelper.m_sMetaLanguage));
        }
        #endregion

        /// <summary>
        /// The path is relative to the current directory. If a Logs folder exists inside a sibling
        /// game folder, CrashReport.log goes there; otherwise it is written in the current
        /// directory.
        /// </summary>
        private void InitialiseLogging()
        {
            if (LogEnabled)
            {
                string logName = "CrashReport.log";

                // Create path to log file using AppGame launcher log directory
                appLogPath = Path.Combine("..", "CYREVIAGame");
                appLogPath = Path.Combine(appLogPath, "Logs");
                if (Directory.Exists(Path.GetFullPath(appLogPath)))
                {
                    appLogPath = Path.Combine(appLogPath, logName);
                }
                else
                {
                    appLogPath = logName;
                }
            }
        }

        /// <summary>
        /// Each call opens, appends a line and closes the file, so lines made just before a crash
        /// are already on disk. Any exception is swallowed so logging can never stop the reporter.
        /// </summary>
        public void Log(string message)
        {
            if (LogEnabled)
            {
                try
                {
                    // The file is created empty first, then appended to on every call.
                    if (!File.Exists(appLogPath))
                    {
                        using (StreamWriter sw = File.CreateText(appLogPath))
                        {
                            sw.Close();
                        }
                    }

                    StreamWriter fs = File.AppendText(appLogPath);
                    // Each line is a timestamp in yyyy-MM-dd HH:mm:ss format, a tab, then the
                    // message.
                    fs.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "\t" + message);
                    fs.Flush();
                    fs.Close();
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Fires only after RecoverCallstackFromLog has hit an IOException and enabled the timer.
        /// </summary>
        private void ReadLogTimer_Tick(object sender, EventArgs e)
        {
            RecoverCallstackFromLog();
        }

        #region Windows Form Designer generated code

        private IContainer components;
        private SplitContainer Split1;
        private Label lblTitle;
        private Button cmdNoSend;
        private Button cmdSend;
        private Label lblLowerDesc;
        private Label label1;
        private LinkLabel linkViewData;
        private Label label2;
        private TextBox txtCustomReport;
        private Button Testbutton1;
        private TableLayoutPanel tableLayoutPanel1;
        private TextBox txtError;
        private SplitContainer Split2;
        /// <summary>
        /// Enabled only by RecoverCallstackFromLog after a failed read; it has no interval set
        /// here, so it ticks at the timer's default.
        /// </summary>
        private System.Windows.Forms.Timer ReadLogTimer;

        /// <summary>
        /// Disposes the components container, which owns ReadLogTimer, then the base form.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the window: a fixed title strip on top, then a lower split with the read-only
        /// callstack box above the text, buttons and report box.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new Container();
            ComponentResourceManager resources = new ComponentResourceManager(typeof(frmReport));
            this.Split1 = new SplitContainer();
            this.lblTitle = new Label();
            this.Split2 = new SplitContainer();
            this.txtError = new TextBox();
            this.tableLayoutPanel1 = new TableLayoutPanel();
            this.linkViewData = new LinkLabel();
            this.lblLowerDesc = new Label();
            this.label2 = new Label();
            this.label1 = new Label();
            this.cmdSend = new Button();
            this.Testbutton1 = new Button();
            this.cmdNoSend = new Button();
            this.txtCustomReport = new TextBox();
            this.ReadLogTimer = new System.Windows.Forms.Timer(this.components);
            this.Split1.Panel1.SuspendLayout();
            this.Split1.Panel2.SuspendLayout();
            this.Split1.SuspendLayout();
            this.Split2.Panel1.SuspendLayout();
            this.Split2.Panel2.SuspendLayout();
            this.Split2.SuspendLayout();
            this.tableLayoutPanel1.SuspendLayout();
            this.SuspendLayout();
            // 
            // Split1
            // 
            this.Split1.Dock = DockStyle.Fill;
            this.Split1.FixedPanel = FixedPanel.Panel1;
            this.Split1.IsSplitterFixed = true;
            this.Split1.Location = new Point(0, 0);
            this.Split1.Name = "Split1";
            this.Split1.Orientation = Orientation.Horizontal;
            this.Split1.Panel1.BackColor = SystemColors.ActiveCaption;
            this.Split1.Panel1.Controls.Add(this.lblTitle);
            this.Split1.Panel2.Controls.Add(this.Split2);
            this.Split1.Size = new Size(572, 506);
            this.Split1.SplitterDistance = 74;
            this.Split1.SplitterWidth = 1;
            this.Split1.TabIndex = 0;
            this.Split1.TabStop = false;
            // 
            // lblTitle
            // 
            this.lblTitle.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
            this.lblTitle.Location = new Point(12, 9);
            this.lblTitle.Margin = new Padding(0, 0, 3, 0);
            this.lblTitle.Name = "lblTitle";
            this.lblTitle.Size = new Size(425, 50);
            this.lblTitle.TabIndex = 1;
            this.lblTitle.Text = "CYREVIA has encountered a problem. We're very sorry for the inconvenience.";
            this.lblTitle.TextAlign = ContentAlignment.MiddleLeft;
            // 
            // Split2
            // 
            this.Split2.Dock = DockStyle.Fill;
            this.Split2.Location = new Point(0, 0);
            this.Split2.Name = "Split2";
            this.Split2.Orientation = Orientation.Horizontal;
            this.Split2.Panel1.Controls.Add(this.txtError);
            this.Split2.Panel2.Controls.Add(this.tableLayoutPanel1);
            this.Split2.Panel2.Controls.Add(this.cmdSend);
            this.Split2.Panel2.Controls.Add(this.Testbutton1);
            this.Split2.Panel2.Controls.Add(this.cmdNoSend);
            this.Split2.Panel2.Controls.Add(this.txtCustomReport);
            this.Split2.Size = new Size(572, 431);
            this.Split2.SplitterDistance = 186;
            this.Split2.TabIndex = 11;
            // 
            // txtError
            // 
            this.txtError.Dock = DockStyle.Fill;
            this.txtError.Enabled = false;
            this.txtError.Location = new Point(0, 0);
            this.txtError.Multiline = true;
            this.txtError.Name = "txtError";
            this.txtError.ReadOnly = true;
            this.txtError.ScrollBars = ScrollBars.Vertical;
            this.txtError.Size = new Size(572, 186);
            this.txtError.TabIndex = 3;
            // 
            // tableLayoutPanel1
            // 
            this.tableLayoutPanel1.ColumnCount = 2;
            this.tableLayoutPanel1.ColumnStyles.Add(new ColumnStyle());
            this.tableLayoutPanel1.ColumnStyles.Add(new ColumnStyle());
            this.tableLayoutPanel1.Controls.Add(this.linkViewData, 0, 1);
            this.tableLayoutPanel1.Controls.Add(this.lblLowerDesc, 0, 0);
            this.tableLayoutPanel1.Controls.Add(this.label2, 0, 2);
            this.tableLayoutPanel1.Controls.Add(this.label1, 1, 1);
            this.tableLayoutPanel1.Location = new Point(3, 3);
            this.tableLayoutPanel1.Name = "tableLayoutPanel1";
            this.tableLayoutPanel1.RowCount = 3;
            this.tableLayoutPanel1.RowStyles.Add(new RowStyle());
            this.tableLayoutPanel1.RowStyles.Add(new RowStyle());
            this.tableLayoutPanel1.RowStyles.Add(new RowStyle());
            this.tableLayoutPanel1.RowStyles.Add(new RowStyle());
            this.tableLayoutPanel1.Size = new Size(557, 86);
            this.tableLayoutPanel1.TabIndex = 10;
            // 
            // linkViewData
            // 
            this.linkViewData.AutoSize = true;
            this.linkViewData.Location = new Point(0, 44);
            this.linkViewData.Margin = new Padding(0);
            this.linkViewData.Name = "linkViewData";
            this.linkViewData.Size = new Size(54, 13);
            this.linkViewData.TabIndex = 4;
            this.linkViewData.TabStop = true;
            this.linkViewData.Text = "Click here";
            this.linkViewData.LinkClicked += new LinkLabelLinkClickedEventHandler(this.linkViewData_LinkClicked);
            // 
            // lblLowerDesc
            // 
            this.tableLayoutPanel1.SetColumnSpan(this.lblLowerDesc, 2);
            this.lblLowerDesc.Location = new Point(0, 0);
            this.lblLowerDesc.Margin = new Padding(0, 0, 3, 0);
            this.lblLowerDesc.Name = "lblLowerDesc";
            this.lblLowerDesc.Size = new Size(554, 44);
            this.lblLowerDesc.TabIndex = 10;
            this.lblLowerDesc.Text = "We've created an error report that will help us improve CYREVIA. The information is sent anonymously and does not contain any personal data.";
            // 
            // label2
            // 
            this.label2.AutoEllipsis = true;
            this.label2.AutoSize = true;
            this.tableLayoutPanel1.SetColumnSpan(this.label2, 2);
            this.label2.Dock = DockStyle.Bottom;
            this.label2.Location = new Point(0, 73);
            this.label2.Margin = new Padding(0, 0, 3, 0);
            this.label2.Name = "label2";
            this.label2.Size = new Size(554, 13);
            this.label2.TabIndex = 11;
            this.label2.Text = "Please tell us what you were doing when the problem occurred.";
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new Point(54, 44);
            this.label1.Margin = new Padding(0, 0, 3, 0);
            this.label1.Name = "label1";
            this.label1.Size = new Size(204, 13);
            this.label1.TabIndex = 10;
            this.label1.Text = "to see what data the error report contains.";
            // 
            // cmdSend
            // 
            this.cmdSend.Location = new Point(384, 209);
            this.cmdSend.Name = "cmdSend";
            this.cmdSend.Size = new Size(81, 23);
            this.cmdSend.TabIndex = 1;
            this.cmdSend.Text = "&Send";
            this.cmdSend.UseVisualStyleBackColor = true;
            this.cmdSend.Click += new EventHandler(this.cmdSend_Click);
            // 
            // Testbutton1
            // 
            this.Testbutton1.AutoSize = true;
            this.Testbutton1.BackColor = Color.Transparent;
            this.Testbutton1.Location = new Point(9, 209);
            this.Testbutton1.Name = "Testbutton1";
            this.Testbutton1.Size = new Size(28, 25);
            this.Testbutton1.TabIndex = 6;
            this.Testbutton1.Text = "&T";
            this.Testbutton1.UseVisualStyleBackColor = false;
            this.Testbutton1.Visible = false;
            this.Testbutton1.Click += new EventHandler(this.Testbutton1_Click);
            // 
            // cmdNoSend
            // 
            this.cmdNoSend.DialogResult = DialogResult.Cancel;
            this.cmdNoSend.Location = new Point(472, 209);
            this.cmdNoSend.Name = "cmdNoSend";
            this.cmdNoSend.Size = new Size(89, 23);
            this.cmdNoSend.TabIndex = 2;
            this.cmdNoSend.Text = "&Don't Send";
            this.cmdNoSend.UseVisualStyleBackColor = true;
            this.cmdNoSend.Click += new EventHandler(this.cmdNoSend_Click);
            // 
            // txtCustomReport
            // 
            this.txtCustomReport.Location = new Point(6, 92);
            this.txtCustomReport.Multiline = true;
            this.txtCustomReport.Name = "txtCustomReport";
            this.txtCustomReport.ScrollBars = ScrollBars.Vertical;
            this.txtCustomReport.Size = new Size(554, 101);
            this.txtCustomReport.TabIndex = 5;
            // 
            // ReadLogTimer
            // 
            this.ReadLogTimer.Tick += new EventHandler(this.ReadLogTimer_Tick);
            // 
            // frmReport
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.CancelButton = this.cmdNoSend;
            this.ClientSize = new Size(572, 506);
            this.Controls.Add(this.Split1);
            this.FormBorderStyle = FormBorderStyle.FixedSingle;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "frmReport";
            this.Text = "{Param: TITLE}";
            this.Load += new EventHandler(this.frmReport_Load);
            this.Split1.Panel1.ResumeLayout(false);
            this.Split1.Panel2.ResumeLayout(false);
            this.Split1.ResumeLayout(false);
            this.Split2.Panel1.ResumeLayout(false);
            this.Split2.Panel1.PerformLayout();
            this.Split2.Panel2.ResumeLayout(false);
            this.Split2.Panel2.PerformLayout();
            this.Split2.ResumeLayout(false);
            this.tableLayoutPanel1.ResumeLayout(false);
            this.tableLayoutPanel1.PerformLayout();
            this.ResumeLayout(false);
        }

        #endregion
    }
}
