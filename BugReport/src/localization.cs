/*
 * Holds the reporter's built-in English UI text and serves it through cLocalization. On first use,
 * cLocalizationTable's static constructor registers each default string under its key. Each public
 * property then looks its key up at call time, so it returns whatever cLocalization holds at that
 * moment. Some properties decorate the stored text: button captions gain a leading ampersand,
 * message prefixes a trailing space and the detail label a colon. cLocalizationHelper supplies the
 * current language name, the reference language and folder, and two placeholder tokens.
 */
using System;
using System.Windows.Forms;
using System.Resources;
using System.IO;
using Hosting;

namespace BugReport
{
    /// <summary>
    /// Language starts as the reference language and is a plain settable value; setting it loads
    /// nothing here.
    /// </summary>
    public static class cLocalizationHelper
    {
        /// <summary>
        /// This reads the constant declared below, which works because a const is substituted at
        /// compile time rather than initialized in order.
        /// </summary>
        private static string m_sLanguage = m_sMetaLanguage;

        // Language
        public static string Language { get { return m_sLanguage; } set { m_sLanguage = value; } }

        // The language the development team use.
        public const string m_sMetaLanguage = "English";

        // This is where the development team store their reference language.
        public const string m_sMetaRootLanguageFolder = "Localization";

        /// <summary>
        /// These are literal tokens, braces and spacing included; nothing in this file replaces
        /// them.
        /// </summary>
        public const string TitlePattern = "{Param: TITLE}";
        public const string ReporterPattern = "{Param: REPORTER}";
    };
    
    /// <summary>
    /// The field values are only defaults: Initialize copies them into cLocalization once, and the
    /// getters never read the fields.
    /// </summary>
    public static class cLocalizationTable
    {
        // Form : Detail
        private static string sfrmDetail_frmDetail          = "Error Report Contents";
        private static string sfrmDetail_label2             = "The following files will be included in this error report";
        private static string sfrmDetail_btnClose           = "Close";

        // Form : Report
        private static string sfrmReport_lblTitle           = "CYREVIA has encountered a problem. We're very sorry for the inconvenience.";
        private static string sfrmReport_lblLowerDesc       = "We've created an error report that will help us improve CYREVIA. The information is sent anonymously and does not contain any personal data.";
        private static string sfrmReport_label1             = "to see what data the error report contains.";
        private static string sfrmReport_label2             = "Please tell us what you were doing when the problem occurred.";
        private static string sfrmReport_linkViewData       = "Click here";
        private static string sfrmReport_cmdSend            = "Send";
        private static string sfrmReport_cmdNoSend          = "Don't Send";

        // MessageBox dialogs.
        private static string sMsgBoxUnable_to_delete = "Unable to delete";
        private static string sMsgBoxUnable_to_create = "Unable to create";
        private static string sMsgBoxFailed_to_read_file = "Failed to read file";
        private static string sMsgBoxFile_not_found = "File not found";
        private static string sMsgBoxInvalid_command_line_parameters = "Invalid command line parameters.";

        // Extra description java sent us.
        private static string sReporter = "CYREVIA";
        /// <summary>
        /// Title and reporter defaults are registered like the rest, so they can differ per
        /// language.
        /// </summary>
        private static string sTitle = "CYREVIA Error Report";

        // Display dialog after sent successfuly.
        private static string sShowCrashReferenceText = "Thank you for submitting a report.";

        // Close
        private static string sClose = "Close.";

        // frmProgress
        private static string sSendReportProgress1 = "Gathering information.";
        private static string sSendReportProgress2 = "Zipping attachments.";
        private static string sSendReportProgress3 = "Sending report to the server. Please wait.";
        private static string sSendReportProgress4 = "Receiving response";
        private static string sProgress = "Progress";
        private static string sReportID = "Report ID";


        /// <summary>
        /// This runs once, before the first access to any member of this class, and after the field
        /// initializers. Initialize therefore sees the default strings and the table is filled
        /// before any getter calls Get. Touching cLocalizationHelper does not trigger it.
        /// </summary>
        static cLocalizationTable()
        {
           Initialize();
        }
        /// <summary>
        /// Each key equals its field's name, and the getters must use exactly the same key; a
        /// mismatch on either side looks up a key that was never registered here.
        /// </summary>
        private static void Initialize()
        {
            // Form : Detail
            cLocalization.Add("sfrmDetail_frmDetail"        , sfrmDetail_frmDetail);
            cLocalization.Add("sfrmDetail_label2"           , sfrmDetail_label2);
            cLocalization.Add("sfrmDetail_btnClose"         , sfrmDetail_btnClose);

            // Form : Report
            cLocalization.Add("sfrmReport_lblTitle"         , sfrmReport_lblTitle);
            cLocalization.Add("sfrmReport_lblLowerDesc"     , sfrmReport_lblLowerDesc);
            cLocalization.Add("sfrmReport_label1"           , sfrmReport_label1);
            cLocalization.Add("sfrmReport_label2"           , sfrmReport_label2);
            cLocalization.Add("sfrmReport_linkViewData"     , sfrmReport_linkViewData);
            cLocalization.Add("sfrmReport_cmdSend"          , sfrmReport_cmdSend);
            cLocalization.Add("sfrmReport_cmdNoSend"        , sfrmReport_cmdNoSend);

            // Close
            cLocalization.Add("sClose"                      , sClose);
            cLocalization.Add("sShowCrashReferenceText"     , sShowCrashReferenceText);

            // MessageBox dialogs.
            cLocalization.Add("sMsgBoxUnable_to_delete", sMsgBoxUnable_to_delete);
            cLocalization.Add("sMsgBoxUnable_to_create", sMsgBoxUnable_to_create);
            cLocalization.Add("sMsgBoxFailed_to_read_file", sMsgBoxFailed_to_read_file);
            cLocalization.Add("sMsgBoxFile_not_found", sMsgBoxFile_not_found);
            cLocalization.Add("sMsgBoxInvalid_command_line_parameters", sMsgBoxInvalid_command_line_parameters);

            // Extra description java sent us.
            cLocalization.Add("sReporter", sReporter);
            cLocalization.Add("sTitle", sTitle);

            //  frmProgress
            cLocalization.Add("sSendReportProgress1" , sSendReportProgress1);
            cLocalization.Add("sSendReportProgress2" , sSendReportProgress2);
            cLocalization.Add("sSendReportProgress3" , sSendReportProgress3);
            cLocalization.Add("sSendReportProgress4" , sSendReportProgress4);
            cLocalization.Add("sProgress", sProgress);
            cLocalization.Add("sReportID", sReportID);
        }
        
        // Form : Detail
        public static string frmDetail_frmDetail    { get { return cLocalization.Get("sfrmDetail_frmDetail"); } }
        /// <summary>
        /// The colon is added after lookup, so stored translations should leave it out; "The
        /// following files will be included in this error report" comes back ending in ":".
        /// </summary>
        public static string frmDetail_label2       { get { return cLocalization.Get("sfrmDetail_label2") + ":"; } }
        public static string frmDetail_btnClose     { get { return cLocalization.Get("sfrmDetail_btnClose"); } }

        // Form : Report
        public static string frmReport_lblTitle     { get { return cLocalization.Get("sfrmReport_lblTitle"); } }
        public static string frmReport_lblLowerDesc { get { return cLocalization.Get("sfrmReport_lblLowerDesc"); } }
        public static string frmReport_label1       { get { return cLocalization.Get("sfrmReport_label1"); } }
        public static string frmReport_label2       { get { return cLocalization.Get("sfrmReport_label2"); } }
        public static string frmReport_linkViewData { get { return cLocalization.Get("sfrmReport_linkViewData"); } }
        /// <summary>
        /// The leading "&amp;" makes the first letter the button's keyboard mnemonic in Windows
        /// Forms, so Send gets Alt+S and Don't Send gets Alt+D.
        /// </summary>
        public static string frmReport_cmdSend      { get { return "&"+cLocalization.Get("sfrmReport_cmdSend"); } }
        public static string frmReport_cmdNoSend    { get { return "&"+cLocalization.Get("sfrmReport_cmdNoSend"); } }

        // MessageBox dialogs.
        public static string MsgBoxUnable_to_delete                 { get { return cLocalization.Get("sMsgBoxUnable_to_delete")+" "; } }
        public static string MsgBoxUnable_to_create                 { get { return cLocalization.Get("sMsgBoxUnable_to_create")+" "; } }
        public static string MsgBoxFailed_to_read_file              { get { return cLocalization.Get("sMsgBoxFailed_to_read_file")+" "; } }
        public static string MsgBoxFile_not_found                   { get { return cLocalization.Get("sMsgBoxFile_not_found")+" "; } }
        /// <summary>
        /// Unlike the other message texts, this one gets no trailing space; the default is a full
        /// sentence ending in a period.
        /// </summary>
        public static string MsgBoxInvalid_command_line_parameters  { get { return cLocalization.Get("sMsgBoxInvalid_command_line_parameters"); } }

        // Extra description java sent us.
        public static string Reporter { get { return cLocalization.Get("sReporter"); } }
        public static string Title    { get { return cLocalization.Get("sTitle"); } }

        // Close
        public static string ShowCrashReferenceText { get { return cLocalization.Get("sShowCrashReferenceText"); } }
        public static string Close                  { get { return cLocalization.Get("sClose"); } }

        // frmProgress
        public static string SendReportProgress1    { get { return cLocalization.Get("sSendReportProgress1"); } }
        public static string SendReportProgress2    { get { return cLocalization.Get("sSendReportProgress2"); } }
        public static string SendReportProgress3    { get { return cLocalization.Get("sSendReportProgress3"); } }
        public static string SendReportProgress4    { get { return cLocalization.Get("sSendReportProgress4"); } }
        public static string Progress               { get { return cLocalization.Get("sProgress"); } }
        public static string ReportID               { get { return cLocalization.Get("sReportID"); } }
    }
}
