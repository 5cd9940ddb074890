/*
 * Holds the launcher's built-in English interface strings and serves them back as named static
 * properties. Each private field supplies the default text for one key. Initialize passes every
 * key/text pair to cLocalization.Add, and each property reads its text back through
 * cLocalization.Get using the same key. The static constructor runs Initialize before any member
 * here is first used, so the defaults are registered before a property can be read. Every key is
 * spelled exactly like its field, and a property's key must match its Add key character for
 * character.
 */
namespace Hosting
{
    public static class cLocalizationTable
    {
        /// <summary>
        /// These fields are only default texts. Initialize copies them into cLocalization, and no
        /// property reads a field directly, so editing a value here changes only what gets
        /// registered.
        /// </summary>
        private static string sCYREVIALauncher = "CYREVIA Launcher";
        private static string sScanning = "Scanning";
        private static string sDecompressing = "Decompressing";
        /// <summary>
        /// The failure phrases from here down to sOutOfDiskSpace are lowercase, unlike the
        /// capitalised labels around them. A translation should keep that lowercase form.
        /// </summary>
        private static string sApplyFailed = "apply failed";
        private static string sDownloading = "Downloading";
        private static string sDownloadFailed = "file download failed";
        private static string sDecompressFailed = "decompress failed";
        private static string sCheckFailed = "check failed";
        private static string sERROR = "ERROR";
        private static string sOutOfDiskSpace = "out of disk space";
        /// <summary>
        /// The Launcher, Client and Background groups repeat the same failure kinds (scan, manifest
        /// download, signature, version and general invalidity) for three separate manifests. This
        /// gives each stage its own distinct message.
        /// </summary>
        private static string sLauncherScanFailed = "Launcher scan failed";
        private static string sLauncherManifestDownloadFailed = "Launcher manifest download failed";
        private static string sLauncherManifestSignatureIsInvalid = "Launcher manifest signature is invalid";
        private static string sLauncherManifestVersionIsInvalid = "Launcher manifest version is invalid";
        private static string sLauncherManifestIsInvalid = "Launcher manifest is invalid";
        private static string sClientManifestSignatureIsInvalid = "Client manifest signature is invalid";
        private static string sClientManifestVersionIsInvalid = "Client manifest version is invalid";
        private static string sClientManifestIsInvalid = "Client manifest is invalid";
        private static string sClientScanFailed = "Client scan failed";
        private static string sClientManifestDownloadFailed = "Client manifest download failed";
        /// <summary>
        /// The Background group also has entries with no Launcher or Client counterpart: patch
        /// available, local manifest load failed and patch download complete.
        /// </summary>
        private static string sBackgroundManifestSignatureIsInvalid = "Background manifest signature is invalid";
        private static string sBackgroundManifestVersionIsInvalid = "Background manifest version is invalid";
        private static string sBackgroundPatchAvailable = "Background patch available";
        private static string sBackgroundManifestDownloadFailed = "Background manifest download failed";
        private static string sBackgroundLocalManifestLoadFailed = "Background local manifest load failed";
        private static string sBackgroundManifestIsInvalid = "Background manifest is invalid";
        private static string sInstalling = "Installing";
        private static string sDone = "Done";
        private static string sBackgroundPatchDownloadComplete = "Background patch download complete";
        /// <summary>
        /// Also stored lowercase, like the failure phrases above. The text itself refers to an
        /// error that follows it.
        /// </summary>
        private static string sCannotContinueDueToTheFollowingError = "cannot continue due to the following error";
        /// <summary>
        /// sMinute and sMinutes are the singular and plural of one word. sDays has no singular
        /// partner in this table.
        /// </summary>
        private static string sMinutes = "minutes";
        private static string sDays = "days";
        private static string sMinute = "minute";
        private static string sUnknown = "Unknown";
        private static string sTime = "Time";
        private static string sRemaining = "Remaining";
        private static string sComplete = "Complete";
        private static string sFailedToStart = "Failed to start";
        private static string sFileNotFound = "File not found";
        /// <summary>
        /// Its key spells out the whole English sentence, so the key stays fixed even if this
        /// wording is later edited. Unlike the next two, this text carries its own final period.
        /// </summary>
        private static string sToInstallCYREVIAYouMustBeLoggedInWithAdministratorRightsWeApologizeForAnyInconvenience = "To install CYREVIA you must be logged in with Administrator rights. We apologize for any inconvenience.";
        /// <summary>
        /// These two sentences are stored without a final period because their getters append one.
        /// A translation that adds its own period would show two.
        /// </summary>
        private static string sARebootIsRequiredInOrderToContinue = "A reboot is required in order to continue";
        private static string sPleaseRerunTheLauncherAfterRebooting = "Please rerun the Launcher after rebooting";
        /// <summary>
        /// These are lowercase fragments, worded to follow a subject rather than stand alone.
        /// </summary>
        private static string sIsAvailable = "is available";
        private static string sIsRequired = "is required";
        /// <summary>
        /// Button captions: OK, Cancel, Abort, Retry and Ignore, plus the two reboot choices.
        /// </summary>
        private static string sOK = "OK";
        private static string sCancel = "Cancel";
        private static string sAbort = "Abort";
        private static string sRetry = "Retry";
        private static string sIgnore = "Ignore";
        private static string sRebootNow = "Reboot Now";
        private static string sRebootLater = "Reboot Later";
        /// <summary>
        /// Tooltip texts, kept under the sToolTip prefix.
        /// </summary>
        private static string sToolTipOption = "Show/hide options";
        private static string sToolTipLanguage = "Select language";
        private static string sToolTipRepair = "Repair files";
        private static string sPatchServerISOffline = "patchserver is offline";
        private static string sSpeed = "Speed";
        /// <summary>
        /// The language names are themselves looked up by key, so the list of languages appears in
        /// whatever text cLocalization currently holds for these keys.
        /// </summary>
        private static string sEnglish = "English";
        private static string sFrench = "French";
        private static string sGerman = "German";
        private static string sItalian = "Italian";
        private static string sRussian = "Russian";
        private static string sSpanish = "Spanish";
        private static string sCleaningUpOldFiles = "Cleaning up old files";

        /// <summary>
        /// A static constructor runs once, before the first access to any static member of this
        /// class. That is what guarantees the registrations exist before any getter's first Get
        /// call.
        /// </summary>
        static cLocalizationTable()
        {
            Initialize();
        }

        /// <summary>
        /// This method is public, so it can also be called directly. Each call repeats every Add
        /// with the same keys and texts, and how a repeated key is handled is up to
        /// cLocalization.Add. The registration order differs from the field order only for
        /// sDecompressFailed; nothing in this class depends on that order.
        /// </summary>
        public static void Initialize()
        {
            cLocalization.Add("sCYREVIALauncher", sCYREVIALauncher);
            cLocalization.Add("sScanning", sScanning);
            cLocalization.Add("sDecompressing", sDecompressing);
            cLocalization.Add("sApplyFailed", sApplyFailed);
            cLocalization.Add("sDownloading", sDownloading);
            cLocalization.Add("sDownloadFailed", sDownloadFailed);
            cLocalization.Add("sCheckFailed", sCheckFailed);
            cLocalization.Add("sERROR", sERROR);
            cLocalization.Add("sOutOfDiskSpace", sOutOfDiskSpace);
            cLocalization.Add("sLauncherScanFailed", sLauncherScanFailed);
            cLocalization.Add("sLauncherManifestDownloadFailed", sLauncherManifestDownloadFailed);
            cLocalization.Add("sLauncherManifestSignatureIsInvalid", sLauncherManifestSignatureIsInvalid);
            cLocalization.Add("sLauncherManifestVersionIsInvalid", sLauncherManifestVersionIsInvalid);
            cLocalization.Add("sLauncherManifestIsInvalid", sLauncherManifestIsInvalid);
            cLocalization.Add("sClientManifestSignatureIsInvalid", sClientManifestSignatureIsInvalid);
            cLocalization.Add("sClientManifestVersionIsInvalid", sClientManifestVersionIsInvalid);
            cLocalization.Add("sClientManifestIsInvalid", sClientManifestIsInvalid);
            cLocalization.Add("sClientScanFailed", sClientScanFailed);
            cLocalization.Add("sClientManifestDownloadFailed", sClientManifestDownloadFailed);
            cLocalization.Add("sBackgroundManifestSignatureIsInvalid", sBackgroundManifestSignatureIsInvalid);
            cLocalization.Add("sBackgroundManifestVersionIsInvalid", sBackgroundManifestVersionIsInvalid);
            cLocalization.Add("sBackgroundPatchAvailable", sBackgroundPatchAvailable);
            cLocalization.Add("sDecompressFailed", sDecompressFailed);
            cLocalization.Add("sBackgroundManifestDownloadFailed", sBackgroundManifestDownloadFailed);
            cLocalization.Add("sBackgroundLocalManifestLoadFailed", sBackgroundLocalManifestLoadFailed);
            cLocalization.Add("sBackgroundManifestIsInvalid", sBackgroundManifestIsInvalid);
            cLocalization.Add("sInstalling", sInstalling);
            cLocalization.Add("sDone", sDone);
            cLocalization.Add("sBackgroundPatchDownloadComplete", sBackgroundPatchDownloadComplete);
            cLocalization.Add("sCannotContinueDueToTheFollowingError", sCannotContinueDueToTheFollowingError);
            cLocalization.Add("sMinutes", sMinutes);
            cLocalization.Add("sDays", sDays);
            cLocalization.Add("sMinute", sMinute);
            cLocalization.Add("sUnknown", sUnknown);
            cLocalization.Add("sTime", sTime);
            cLocalization.Add("sRemaining", sRemaining);
            cLocalization.Add("sComplete", sComplete);
            cLocalization.Add("sFailedToStart", sFailedToStart);
            cLocalization.Add("sFileNotFound", sFileNotFound);
            // The key string is as long as the sentence it stands for and must match the getter's
            // key exactly.
            cLocalization.Add("sToInstallCYREVIAYouMustBeLoggedInWithAdministratorRightsWeApologizeForAnyInconvenience", sToInstallCYREVIAYouMustBeLoggedInWithAdministratorRightsWeApologizeForAnyInconvenience);
            cLocalization.Add("sARebootIsRequiredInOrderToContinue", sARebootIsRequiredInOrderToContinue);
            cLocalization.Add("sPleaseRerunTheLauncherAfterRebooting", sPleaseRerunTheLauncherAfterRebooting);
            cLocalization.Add("sIsAvailable", sIsAvailable);
            cLocalization.Add("sIsRequired", sIsRequired);
            cLocalization.Add("sOK", sOK);
            cLocalization.Add("sCancel", sCancel);
            cLocalization.Add("sAbort", sAbort);
            cLocalization.Add("sRetry", sRetry);
            cLocalization.Add("sIgnore", sIgnore);
            cLocalization.Add("sRebootNow", sRebootNow);
            cLocalization.Add("sRebootLater", sRebootLater);
            cLocalization.Add("sToolTipOption", sToolTipOption);
            cLocalization.Add("sToolTipLanguage", sToolTipLanguage);
            cLocalization.Add("sToolTipRepair", sToolTipRepair);
            cLocalization.Add("sPatchServerISOffline", sPatchServerISOffline);
            cLocalization.Add("sSpeed", sSpeed);
            cLocalization.Add("sEnglish", sEnglish);
            cLocalization.Add("sFrench", sFrench);
            cLocalization.Add("sGerman", sGerman);
            cLocalization.Add("sItalian", sItalian);
            cLocalization.Add("sRussian", sRussian);
            cLocalization.Add("sSpanish", sSpanish);
            cLocalization.Add("sCleaningUpOldFiles", sCleaningUpOldFiles);
        }

        #region Localization Properties

        /// <summary>
        /// Each getter calls cLocalization.Get on every read and caches nothing. It returns
        /// whatever text cLocalization holds for the key at that moment, which need not be the
        /// field default.
        /// </summary>
        public static string CYREVIALauncher
        {
            get { return cLocalization.Get("sCYREVIALauncher"); }
        }

        public static string Scanning
        {
            get { return cLocalization.Get("sScanning"); }
        }

        public static string Decompressing
        {
            get { return cLocalization.Get("sDecompressing"); }
        }

        public static string ApplyFailed
        {
            get { return cLocalization.Get("sApplyFailed"); }
        }

        public static string Downloading
        {
            get { return cLocalization.Get("sDownloading"); }
        }
        /// <summary>
        /// DownloadFailed and DecompressFailed return the lowercase phrases registered under their
        /// keys.
        /// </summary>
        public static string DownloadFailed
        {
            get { return cLocalization.Get("sDownloadFailed"); }
        }

        public static string DecompressFailed
        {
            get { return cLocalization.Get("sDecompressFailed"); }
        }

        public static string CheckFailed
        {
            get { return cLocalization.Get("sCheckFailed"); }
        }

        /// <summary>
        /// The property name keeps the key's upper case: ERROR reads sERROR.
        /// </summary>
        public static string ERROR
        {
            get { return cLocalization.Get("sERROR"); }
        }

        public static string OutOfDiskSpace
        {
            get { return cLocalization.Get("sOutOfDiskSpace"); }
        }

        /// <summary>
        /// Launcher manifest messages. The Client and Background groups below follow the same
        /// pattern with their own keys.
        /// </summary>
        public static string LauncherScanFailed
        {
            get { return cLocalization.Get("sLauncherScanFailed"); }
        }

        public static string LauncherManifestDownloadFailed
        {
            get { return cLocalization.Get("sLauncherManifestDownloadFailed"); }
        }

        public static string LauncherManifestSignatureIsInvalid
        {
            get { return cLocalization.Get("sLauncherManifestSignatureIsInvalid"); }
        }

        public static string LauncherManifestVersionIsInvalid
        {
            get { return cLocalization.Get("sLauncherManifestVersionIsInvalid"); }
        }

        public static string LauncherManifestIsInvalid
        {
            get { return cLocalization.Get("sLauncherManifestIsInvalid"); }
        }

        /// <summary>
        /// Client manifest messages, in the same pattern as the Launcher group.
        /// </summary>
        public static string ClientManifestSignatureIsInvalid
        {
            get { return cLocalization.Get("sClientManifestSignatureIsInvalid"); }
        }

        public static string ClientManifestVersionIsInvalid
        {
            get { return cLocalization.Get("sClientManifestVersionIsInvalid"); }
        }

        public static string ClientManifestIsInvalid
        {
            get { return cLocalization.Get("sClientManifestIsInvalid"); }
        }

        public static string ClientScanFailed
        {
            get { return cLocalization.Get("sClientScanFailed"); }
        }

        public static string ClientManifestDownloadFailed
        {
            get { return cLocalization.Get("sClientManifestDownloadFailed"); }
        }

        /// <summary>
        /// Background manifest messages. These also include the patch-available and
        /// download-complete notices further down.
        /// </summary>
        public static string BackgroundManifestSignatureIsInvalid
        {
            get { return cLocalization.Get("sBackgroundManifestSignatureIsInvalid"); }
        }

        public static string BackgroundManifestVersionIsInvalid
        {
            get { return cLocalization.Get("sBackgroundManifestVersionIsInvalid"); }
        }

        public static string BackgroundPatchAvailable
        {
            get { return cLocalization.Get("sBackgroundPatchAvailable"); }
        }

        public static string BackgroundManifestDownloadFailed
        {
            get { return cLocalization.Get("sBackgroundManifestDownloadFailed"); }
        }

        public static string BackgroundLocalManifestLoadFailed
        {
            get { return cLocalization.Get("sBackgroundLocalManifestLoadFailed"); }
        }

        public static string BackgroundManifestIsInvalid
        {
            get { return cLocalization.Get("sBackgroundManifestIsInvalid"); }
        }

        public static string Installing
        {
            get { return cLocalization.Get("sInstalling"); }
        }

        public static string Done
        {
            get { return cLocalization.Get("sDone"); }
        }

        public static string BackgroundPatchDownloadComplete
        {
            get { return cLocalization.Get("sBackgroundPatchDownloadComplete"); }
        }

        /// <summary>
        /// Returns the lowercase phrase stored under its key, with nothing added.
        /// </summary>
        public static string CannotContinueDueToTheFollowingError
        {
            get { return cLocalization.Get("sCannotContinueDueToTheFollowingError"); }
        }

        /// <summary>
        /// Minutes, Days and Minute each return one word. Any phrase built from them is assembled
        /// outside this class.
        /// </summary>
        public static string Minutes
        {
            get { return cLocalization.Get("sMinutes"); }
        }

        public static string Days
        {
            get { return cLocalization.Get("sDays"); }
        }

        public static string Minute
        {
            get { return cLocalization.Get("sMinute"); }
        }

        /// <summary>
        /// Unknown, Time, Remaining and Complete are single words, each translated on its own.
        /// </summary>
        public static string Unknown
        {
            get { return cLocalization.Get("sUnknown"); }
        }

        public static string Time
        {
            get { return cLocalization.Get("sTime"); }
        }

        public static string Remaining
        {
            get { return cLocalization.Get("sRemaining"); }
        }

        public static string Complete
        {
            get { return cLocalization.Get("sComplete"); }
        }

        public static string FailedToStart
        {
            get { return cLocalization.Get("sFailedToStart"); }
        }

        public static string FileNotFound
        {
            get { return cLocalization.Get("sFileNotFound"); }
        }

        /// <summary>
        /// The stored text ends with its own period.
        /// </summary>
        public static string ToInstallCYREVIAYouMustBeLoggedInWithAdministratorRightsWeApologizeForAnyInconvenience
        {
            get { return cLocalization.Get("sToInstallCYREVIAYouMustBeLoggedInWithAdministratorRightsWeApologizeForAnyInconvenience"); }
        }

        /// <summary>
        /// Worked example: the stored "A reboot is required in order to continue" is returned as "A
        /// reboot is required in order to continue." The period is added on every read.
        /// </summary>
        public static string ARebootIsRequiredInOrderToContinue
        {
            get { return cLocalization.Get("sARebootIsRequiredInOrderToContinue") + "."; }
        }

        /// <summary>
        /// This getter also appends ".". Only these two sentence getters do so.
        /// </summary>
        public static string PleaseRerunTheLauncherAfterRebooting
        {
            get { return cLocalization.Get("sPleaseRerunTheLauncherAfterRebooting") + "."; }
        }

        /// <summary>
        /// These getters return the lowercase fragments as stored, with no punctuation added.
        /// </summary>
        public static string IsAvailable
        {
            get { return cLocalization.Get("sIsAvailable"); }
        }

        public static string IsRequired
        {
            get { return cLocalization.Get("sIsRequired"); }
        }

        /// <summary>
        /// Button caption getters, one per registered caption key.
        /// </summary>
        public static string OK
        {
            get { return cLocalization.Get("sOK"); }
        }

        public static string Cancel
        {
            get { return cLocalization.Get("sCancel"); }
        }

        public static string Abort
        {
            get { return cLocalization.Get("sAbort"); }
        }

        public static string Retry
        {
            get { return cLocalization.Get("sRetry"); }
        }

        public static string Ignore
        {
            get { return cLocalization.Get("sIgnore"); }
        }

        public static string RebootNow
        {
            get { return cLocalization.Get("sRebootNow"); }
        }

        public static string RebootLater
        {
            get { return cLocalization.Get("sRebootLater"); }
        }

        /// <summary>
        /// Tooltip getters, each reading its sToolTip key.
        /// </summary>
        public static string ToolTipOption
        {
            get { return cLocalization.Get("sToolTipOption"); }
        }

        public static string ToolTipLanguage
        {
            get { return cLocalization.Get("sToolTipLanguage"); }
        }

        public static string ToolTipRepair
        {
            get { return cLocalization.Get("sToolTipRepair"); }
        }

        /// <summary>
        /// The key keeps the field's spelling, including the capital IS. A getter whose key
        /// differed in any character would not reach the text registered here.
        /// </summary>
        public static string PatchServerISOffline
        {
            get { return cLocalization.Get("sPatchServerISOffline"); }
        }

        public static string Speed
        {
            get { return cLocalization.Get("sSpeed"); }
        }

        /// <summary>
        /// Each language name is fetched through the table like any other string rather than
        /// returned as fixed English.
        /// </summary>
        public static string English
        {
            get { return cLocalization.Get("sEnglish"); }
        }

        public static string French
        {
            get { return cLocalization.Get("sFrench"); }
        }

        public static string German
        {
            get { return cLocalization.Get("sGerman"); }
        }

        public static string Italian
        {
            get { return cLocalization.Get("sItalian"); }
        }

        public static string Russian
        {
            get { return cLocalization.Get("sRussian"); }
        }

        public static string Spanish
        {
            get { return cLocalization.Get("sSpanish"); }
        }

        /// <summary>
        /// This is the last entry. A new string needs a field, an Add in Initialize and a getter
        /// here, all using the same key.
        /// </summary>
        public static string CleaningUpOldFiles
        {
            get { return cLocalization.Get("sCleaningUpOldFiles"); }
        }

        #endregion
    }
}
