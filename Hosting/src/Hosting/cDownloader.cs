using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Xml;

using ICSharpCode.SharpZipLib.Checksum;
using ICSharpCode.SharpZipLib.Zip;

namespace Hosting
{
    /// <summary>
    /// One product's patch: the version file, the zipped manifest, the list of changed files and
    /// their download. Everything is fetched over HTTP below cPatcherSettings.PatchURL:
    ///   Patches.xml                      one element per delimit name, with Version and Signature
    ///                                    (the SHA-256 of the manifest as published)
    ///   Name+Version.xml.zip             the manifest: Manifest/File elements (cXmlElement)
    ///   DelimitName+Version/path.zip     each file, zipped alone
    /// The game root keeps the local manifest (LauncherFiles.xml, ClientFiles.xml) and the folder
    /// Patches/ with the version file, the manifests and the downloads that are not applied in
    /// place: Patches/Launcher for the next launcher, Patches/Background+Version for the next client.
    /// </summary>
    class cDownloader
    {
        public const string VERSION_FILE = "Patches.xml";
        public const string PATCHES_DIRECTORY = "Patches";
        public const string DOWNLOADED_MARKER = "Downloaded";

        public string m_sRootDirname;

        private readonly string m_sName;
        private readonly string m_sDelimitName;
        private readonly string m_sLocalXmlFile;
        private readonly string[] m_aDirectories;
        private readonly InterfaceDelegate m_UpdateStatus;
        private readonly bool m_bBackgroundMode;

        private string m_sPatchVersion = null;
        private string m_sSignature = null;
        private byte[] m_abManifest = null;
        private List<cXmlElement> m_lManifest = null;
        /// <summary>
        /// Keys go through Key() and compare ignoring case, so "Data\A.pak" and "data/a.pak" are
        /// one entry.
        /// </summary>
        private Dictionary<string, cXmlElement> m_dicLocal = new Dictionary<string, cXmlElement>(StringComparer.OrdinalIgnoreCase);
        private bool m_bTookPackage = false;

        /// <summary>
        /// Both fields are read by Close, which can run while a download is under way.
        /// </summary>
        private volatile bool m_bClosed = false;
        private volatile HttpWebRequest m_Request = null;
        private DateTime m_dtLastProgress = DateTime.MinValue;

        public cPatchingHashFiles DownloadFileHash = new cPatchingHashFiles();

        public cDownloader(string sName, string sDelimitName, string sLocalXmlFile, string[] aDirectories, string sRootDirname, InterfaceDelegate UpdateStatus, bool bBackgroundMode)
        {
            m_sName = sName;
            m_sDelimitName = sDelimitName;
            m_sLocalXmlFile = sLocalXmlFile;
            m_aDirectories = aDirectories;
            m_sRootDirname = sRootDirname;
            m_UpdateStatus = UpdateStatus;
            m_bBackgroundMode = bBackgroundMode;
        }

        private string PatchesDirname { get { return Path.Combine(m_sRootDirname, PATCHES_DIRECTORY); } }

        private string ManifestFilename { get { return Path.Combine(PatchesDirname, m_sName + m_sPatchVersion + ".xml"); } }

        private string TempDirname { get { return Path.Combine(PatchesDirname, m_sDelimitName + ".tmp"); } }

        private cStats.cPatcherStats Stats { get { return cStats.GetStats(m_sDelimitName); } }

        /// <summary>
        /// Where the files that are not applied in place go; a background download has a folder per
        /// version.
        /// </summary>
        public string GetDownloadDirname()
        {
            return Path.Combine(PatchesDirname, m_bBackgroundMode ? m_sDelimitName + m_sPatchVersion : m_sDelimitName);
        }

        /// <summary>
        /// Ends the downloads: the request under way is aborted and the next step throws
        /// ApplicationExitException.
        /// </summary>
        public void Close()
        {
            m_bClosed = true;
            // Read once into a local because HttpGet's finally may set m_Request to null between
            // the test and Abort.
            HttpWebRequest request = m_Request;
            if (null != request)
            {
                request.Abort();
            }
        }

        /// <summary>
        /// Removes what a download left half done.
        /// </summary>
        public void Cleanup()
        {
            cGlobals.DeleteDirectory(TempDirname);
        }

        private void CheckClosed()
        {
            if (m_bClosed)
            {
                // The public methods rethrow this past their catch-all handlers, so a close is
                // never logged as a failed step.
                throw new ApplicationExitException(m_sDelimitName + " download ended: the launcher closes");
            }
        }

        private void Status(string sWhat, string sFile)
        {
            // The step name is left-aligned and padded to 16 characters so the file names line up.
            m_UpdateStatus(etStatusCode.STATUS_UPDATE, string.Format("{0,-16} {1}", sWhat, sFile));
        }

        #region HTTP

        /// <summary>
        /// Only transient network failures are retried; a name lookup failure or an HTTP error
        /// status such as 404 throws at once.
        /// </summary>
        private static bool IsRetried(WebException e)
        {
            switch (e.Status)
            {
                case WebExceptionStatus.Timeout:
                case WebExceptionStatus.ConnectionClosed:
                case WebExceptionStatus.ReceiveFailure:
                case WebExceptionStatus.KeepAliveFailure:
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Fetches sUrl into sTarget, or into memory when sTarget is null. A timed-out request is
        /// tried again, up to HttpMaxAttempts in all; any other failure throws at once.
        /// </summary>
        private byte[] HttpGet(string sUrl, string sTarget, long nOverallDone)
        {
            // The loop has no end test; it leaves only by the return or by a throw.
            for (int nAttempt = 1; ; ++nAttempt)
            {
                CheckClosed();
                Stopwatch sw = Stopwatch.StartNew();
                try
                {
                    HttpWebRequest request = (HttpWebRequest)WebRequest.Create(sUrl);
                    request.Timeout = cPatcherSettings.m_nHttpTimeout;
                    request.ReadWriteTimeout = cPatcherSettings.m_nHttpReadWriteTimeout;
                    request.KeepAlive = cPatcherSettings.m_bHttpKeepAlive;
                    // Published so that Close can abort a GetResponse or Read that is blocking.
                    m_Request = request;

                    using (WebResponse response = request.GetResponse())
                    using (Stream input = response.GetResponseStream())
                    using (Stream output = null == sTarget ? (Stream)new MemoryStream() : File.Create(sTarget))
                    {
                        // ContentLength is -1 when the server sends no length.
                        m_UpdateStatus(etStatusCode.PROGRESS_CURRENT_MAX, response.ContentLength.ToString());
                        byte[] buffer = new byte[65536];
                        long nDone = 0;
                        for (int n = input.Read(buffer, 0, buffer.Length); 0 < n; n = input.Read(buffer, 0, buffer.Length))
                        {
                            CheckClosed();
                            output.Write(buffer, 0, n);
                            nDone += n;
                            // nOverallDone is the bytes of earlier files, so with 300 bytes done
                            // before and 50 read here the overall shows 350.
                            Progress(nDone, nOverallDone + nDone);
                        }
                        // Counted only on success, and the time is that of the last attempt, since
                        // the stopwatch restarts each try.
                        Stats.Accumulate(cStats.etHttp.SPEND_TIME, sw.Elapsed.Ticks);
                        Stats.Accumulate(cStats.etHttp.DOWNLOAD_SIZE, nDone);
                        Stats.Accumulate(cStats.etHttp.DOWNLOAD_FILE_COUNT, 1);
                        // When writing to a file the bytes are in sTarget and null is returned.
                        return null == sTarget ? ((MemoryStream)output).ToArray() : null;
                    }
                }
                catch (WebException e)
                {
                    // An abort from Close arrives as a WebException; checking first turns it into
                    // ApplicationExitException instead of a retry.
                    CheckClosed();
                    // With m_nHttpMaxAttempts 3, attempts 1 and 2 are retried and the third
                    // failure throws. The next attempt starts at once.
                    if (!IsRetried(e) || nAttempt >= cPatcherSettings.m_nHttpMaxAttempts)
                    {
                        throw;
                    }
                    Stats.Accumulate(cStats.etHttp.TIME_OUTS_COUNT, 1);
                    cLog.Warning("[" + nAttempt + "/" + cPatcherSettings.m_nHttpMaxAttempts + "] " + e.Status + " " + sUrl);
                }
                finally
                {
                    // Runs on return too, so m_Request is null between attempts and after the
                    // call.
                    m_Request = null;
                }
            }
        }

        private void Progress(long nCurrent, long nOverall)
        {
            // At most one progress update per 100 ms; the values in between are dropped.
            if ((DateTime.Now - m_dtLastProgress).TotalMilliseconds < 100)
            {
                return;
            }
            m_dtLastProgress = DateTime.Now;
            m_UpdateStatus(etStatusCode.PROGRESS_CURRENT_UPDATE, nCurrent.ToString());
            m_UpdateStatus(etStatusCode.PROGRESS_OVERALL_UPDATE, nOverall.ToString());
        }

        private string Url(string sPath)
        {
            // A PatchURL ending in "/patch/" and the path "Data\x.zip" give
            // ".../patch/Data/x.zip".
            return cPatcherSettings.PatchURL.TrimEnd('/') + "/" + sPath.Replace('\\', '/');
        }

        #endregion

        #region Version file and manifest

        private bool LoadVersionFile(byte[] abVersionFile)
        {
            XmlDocument doc = new XmlDocument();
            // No DTD or external entity is fetched while parsing.
            doc.XmlResolver = null;
            doc.Load(new MemoryStream(abVersionFile));
            // The first child element of the root with the delimit name; null when the product is
            // not listed.
            XmlElement e = doc.DocumentElement[m_sDelimitName];
            // GetAttribute returns an empty string for a missing attribute, which the next check
            // turns into null.
            m_sPatchVersion = null == e ? null : e.GetAttribute("Version");
            m_sSignature = null == e ? null : e.GetAttribute("Signature");
            if (string.IsNullOrEmpty(m_sPatchVersion))
            {
                m_sPatchVersion = null;
                return false;
            }
            cLog.Write(m_sDelimitName + " version on the patch server: " + m_sPatchVersion);
            return true;
        }

        /// <summary>
        /// Fetches Patches.xml and keeps it in Patches/, where the other downloaders and a
        /// -restart_start launcher read it.
        /// </summary>
        public bool DownloadVersionFile()
        {
            string sSaved = Path.Combine(PatchesDirname, VERSION_FILE);
            try
            {
                cLog.Write("Download version file " + Url(VERSION_FILE));
                byte[] ab = HttpGet(Url(VERSION_FILE), null, 0);
                Directory.CreateDirectory(PatchesDirname);
                File.WriteAllBytes(sSaved, ab);
                // Its result is ignored: true here means fetched and saved, and PatchAvailable
                // tells whether this product is listed.
                LoadVersionFile(ab);
                return true;
            }
            catch (ApplicationExitException)
            {
                throw;
            }
            catch (Exception e)
            {
                cLog.Warning("Download version file failed: " + e.Message);
                if (File.Exists(sSaved))
                {
                    // Also removes a copy saved by an earlier run, so no other downloader reads a
                    // version file that could not be fetched now.
                    File.Delete(sSaved);
                }
            }
            return false;
        }

        /// <summary>
        /// True when the version file announces this product. A downloader that fetched no version
        /// file itself reads the one left in Patches/.
        /// </summary>
        public bool PatchAvailable()
        {
            // The saved file is read only when no version is known yet.
            if (null == m_sPatchVersion)
            {
                string sSaved = Path.Combine(PatchesDirname, VERSION_FILE);
                try
                {
                    if (File.Exists(sSaved))
                    {
                        LoadVersionFile(File.ReadAllBytes(sSaved));
                    }
                }
                catch (Exception e)
                {
                    cLog.Warning(sSaved + ": " + e.Message);
                }
            }
            if (null == m_sPatchVersion)
            {
                cLog.Write("No " + m_sDelimitName + " patch announced");
            }
            return null != m_sPatchVersion;
        }

        /// <summary>
        /// Fetches the zipped manifest; outside a repair a copy kept from an earlier run is used
        /// when it is the announced one.
        /// </summary>
        public bool DownloadManifest(bool bRepair)
        {
            try
            {
                // Cleared so that CheckManifestVersion parses the new bytes before
                // GeneratePatchFileList uses them.
                m_lManifest = null;
                if (!bRepair && File.Exists(ManifestFilename))
                {
                    m_abManifest = File.ReadAllBytes(ManifestFilename);
                    // The kept copy counts only when its SHA-256 equals the announced Signature;
                    // otherwise it is fetched and overwritten.
                    if (IsAnnounced())
                    {
                        cLog.Write("Use manifest " + ManifestFilename);
                        return true;
                    }
                }
                string sZip = m_sName + m_sPatchVersion + ".xml.zip";
                cLog.Write("Download manifest " + Url(sZip));
                m_abManifest = Unzip(HttpGet(Url(sZip), null, 0));
                Directory.CreateDirectory(PatchesDirname);
                // Stored unzipped, as IsAnnounced hashes it, so the Signature is the hash of the
                // unzipped XML.
                File.WriteAllBytes(ManifestFilename, m_abManifest);
                return true;
            }
            catch (ApplicationExitException)
            {
                throw;
            }
            catch (Exception e)
            {
                cLog.Warning("Download manifest failed: " + e.Message);
            }
            return false;
        }

        private static byte[] Unzip(byte[] abZip)
        {
            using (ZipInputStream zip = new ZipInputStream(new MemoryStream(abZip)))
            using (MemoryStream output = new MemoryStream())
            {
                // Only the first entry is read; any further entries in the zip are ignored.
                if (null == zip.GetNextEntry())
                {
                    throw new InvalidDataException("empty zip");
                }
                zip.CopyTo(output);
                return output.ToArray();
            }
        }

        private static string Hex(byte[] ab)
        {
            // Bytes 0xAB, 0x01 give "AB01": uppercase, no separators.
            return BitConverter.ToString(ab).Replace("-", "");
        }

        /// <summary>
        /// The manifest must be the one the version file announced: its SHA-256 is the Signature.
        /// </summary>
        public bool CheckDigitalSignature()
        {
            bool bValid = IsAnnounced();
            if (!bValid)
            {
                cLog.Warning("Manifest signature is invalid: " + ManifestFilename);
            }
            return bValid;
        }

        private bool IsAnnounced()
        {
            using (SHA256 sha = SHA256.Create())
            {
                // False when the product was not listed (no Signature) or no manifest is loaded.
                // The hex is compared ignoring case.
                return null != m_abManifest && null != m_sSignature
                    && 0 == string.Compare(Hex(sha.ComputeHash(m_abManifest)), m_sSignature, true);
            }
        }

        private static List<cXmlElement> ReadElements(XmlReader reader)
        {
            List<cXmlElement> l = new List<cXmlElement>();
            while (reader.Read())
            {
                // File elements are collected at any depth below the reader's position.
                if (XmlNodeType.Element == reader.NodeType && "File" == reader.Name)
                {
                    l.Add(new cXmlElement(reader));
                }
            }
            return l;
        }

        /// <summary>
        /// The manifest's Version must be the announced one.
        /// </summary>
        public bool CheckManifestVersion()
        {
            try
            {
                using (XmlReader reader = XmlReader.Create(new MemoryStream(m_abManifest)))
                {
                    // Skips the declaration, comments and whitespace to the root element, whose
                    // Version is read.
                    reader.MoveToContent();
                    string sVersion = reader.GetAttribute("Version");
                    // An exact string match: "1.2" and "1.2.0" differ. A missing attribute gives
                    // null and fails too.
                    if (sVersion != m_sPatchVersion)
                    {
                        cLog.Warning("Manifest version " + sVersion + " is not the announced " + m_sPatchVersion);
                        return false;
                    }
                    // m_lManifest is set only after the version matched.
                    m_lManifest = ReadElements(reader);
                    return true;
                }
            }
            catch (Exception e)
            {
                cLog.Warning("Manifest is invalid: " + e.Message);
            }
            return false;
        }

        public void DeleteManifest()
        {
            m_abManifest = null;
            m_lManifest = null;
            // Without a version ManifestFilename would name no version's file, so nothing is
            // deleted then.
            if (null != m_sPatchVersion && File.Exists(ManifestFilename))
            {
                File.Delete(ManifestFilename);
            }
        }

        private static Version VersionOf(string sName, string sPrefix, string sSuffix)
        {
            Version v;
            // "Client1.2.3.xml" with prefix "Client" and suffix ".xml" gives 1.2.3; text that is
            // no version leaves v null and the file is skipped.
            Version.TryParse(sName.Substring(sPrefix.Length, sName.Length - sPrefix.Length - sSuffix.Length), out v);
            return v;
        }

        /// <summary>
        /// Deletes the manifests of versions older than the current one.
        /// </summary>
        public void DeleteOldManifests()
        {
            if (!Directory.Exists(PatchesDirname))
            {
                return;
            }
            // Throws when no version is announced or it is not a dotted number.
            Version vCurrent = new Version(m_sPatchVersion);
            foreach (string sFile in Directory.GetFiles(PatchesDirname, m_sName + "*.xml"))
            {
                Version v = VersionOf(Path.GetFileName(sFile), m_sName, ".xml");
                // Version compares by parts, so 1.10 is newer than 1.9. The current and newer
                // manifests are kept.
                if (null != v && v < vCurrent)
                {
                    cLog.Write("Delete old manifest " + sFile);
                    File.Delete(sFile);
                }
            }
        }

        /// <summary>
        /// Deletes the background downloads of versions not newer than the current one.
        /// </summary>
        public void DeleteOldPackages()
        {
            if (!Directory.Exists(PatchesDirname))
            {
                return;
            }
            Version vCurrent = new Version(m_sPatchVersion);
            foreach (string sDir in Directory.GetDirectories(PatchesDirname, "Background*"))
            {
                Version v = VersionOf(Path.GetFileName(sDir), "Background", "");
                // <= removes the current version's folder as well; only newer downloads are kept.
                if (null != v && v <= vCurrent)
                {
                    cLog.Write("Delete old package " + sDir);
                    cGlobals.DeleteDirectory(sDir);
                }
            }
        }

        #endregion

        #region Local files

        private static string Key(string sFilename)
        {
            return sFilename.Replace('\\', '/');
        }

        private string LocalFile(string sFilename)
        {
            return Path.Combine(m_sRootDirname, cGlobals.LocalPath(sFilename));
        }

        /// <summary>
        /// Size and CRC of a file, as the manifest writes them.
        /// </summary>
        private static void Measure(string sPath, out long nSize, out string sCRC, out string sMD5)
        {
            // FileShare.ReadWrite lets a file that another process holds open still be measured.
            Crc32 crc = new Crc32();
            using (MD5 md5 = MD5.Create())
            using (FileStream fs = new FileStream(sPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                byte[] buffer = new byte[65536];
                nSize = 0;
                for (int n = fs.Read(buffer, 0, buffer.Length); 0 < n; n = fs.Read(buffer, 0, buffer.Length))
                {
                    crc.Update(new ArraySegment<byte>(buffer, 0, n));
                    md5.TransformBlock(buffer, 0, n, null, 0);
                    nSize += n;
                }
                // Finishes the MD5 over all blocks; md5.Hash is readable only after this.
                md5.TransformFinalBlock(buffer, 0, 0);
                // Eight uppercase hex digits, so 0x1A2B gives "00001A2B"; comparisons ignore case.
                sCRC = crc.Value.ToString("X8");
                sMD5 = Hex(md5.Hash).ToLower();
            }
        }

        /// <summary>
        /// Size and CRC of every file in the product's folders.
        /// </summary>
        public bool ScanLocalFiles()
        {
            try
            {
                m_dicLocal.Clear();
                List<string> lFiles = new List<string>();
                foreach (string sDir in m_aDirectories)
                {
                    string sFull = Path.Combine(m_sRootDirname, sDir);
                    if (Directory.Exists(sFull))
                    {
                        // Folders that do not exist are skipped; all subfolders are included.
                        lFiles.AddRange(Directory.GetFiles(sFull, "*", SearchOption.AllDirectories));
                    }
                }
                m_UpdateStatus(etStatusCode.PROGRESS_OVERALL_MAX, lFiles.Count.ToString());
                for (int i = 0; i < lFiles.Count; ++i)
                {
                    CheckClosed();
                    cXmlElement e = new cXmlElement();
                    // A root "C:\G" and file "C:\G\Data\a.pak" give the key "Data/a.pak".
                    e.m_sFilename = Key(lFiles[i].Substring(m_sRootDirname.Length + 1));
                    long nSize;
                    Measure(lFiles[i], out nSize, out e.m_sCRC, out e.m_sMD5);
                    e.m_sSize = nSize.ToString();
                    e.m_sTimestamp = File.GetLastWriteTimeUtc(lFiles[i]).ToString("o");
                    // The indexer overwrites, so a repeated key keeps the last file.
                    m_dicLocal[e.m_sFilename] = e;
                    Status(cLocalizationTable.Scanning, e.m_sFilename);
                    m_UpdateStatus(etStatusCode.PROGRESS_OVERALL_UPDATE, (i + 1).ToString());
                }
                cLog.Write(m_sDelimitName + ": scanned " + lFiles.Count + " local files");
                return true;
            }
            catch (ApplicationExitException)
            {
                throw;
            }
            catch (Exception e)
            {
                cLog.Warning("Scan failed: " + e.Message);
            }
            return false;
        }

        /// <summary>
        /// Takes the local manifest as the state of the installed files. With bVerify, an entry
        /// whose file is missing or of another size is dropped, so that the file is fetched again.
        /// </summary>
        public bool LoadLocalManifest(bool bVerify)
        {
            string sPath = Path.Combine(m_sRootDirname, m_sLocalXmlFile);
            try
            {
                // m_dicLocal is left as it was when there is no local manifest.
                if (!File.Exists(sPath))
                {
                    cLog.Write("No local manifest " + sPath);
                    return false;
                }
                m_dicLocal.Clear();
                using (XmlReader reader = XmlReader.Create(sPath))
                {
                    foreach (cXmlElement e in ReadElements(reader))
                    {
                        FileInfo fi = new FileInfo(LocalFile(e.m_sFilename));
                        // Only the size is checked: a file changed in content but not in length is
                        // kept as listed.
                        if (bVerify && (!fi.Exists || fi.Length.ToString() != e.m_sSize))
                        {
                            cLog.Write("Changed since the last patch: " + e.m_sFilename);
                            continue;
                        }
                        m_dicLocal[Key(e.m_sFilename)] = e;
                    }
                }
                return true;
            }
            catch (Exception e)
            {
                cLog.Warning("Load local manifest failed: " + e.Message);
            }
            return false;
        }

        /// <summary>
        /// Lists the manifest's files whose size or CRC differ from the local ones, or that are
        /// missing. Returns their count, or -1 when the manifest can't be read.
        /// </summary>
        public int GeneratePatchFileList()
        {
            // The manifest is parsed on demand; -1 when no bytes are loaded or their version does
            // not match.
            if (null == m_lManifest && (null == m_abManifest || !CheckManifestVersion()))
            {
                return -1;
            }
            DownloadFileHash.Clear();
            foreach (cXmlElement e in m_lManifest)
            {
                cXmlElement local;
                // MD5 is not compared here; a missing entry, another size or another CRC lists the
                // file.
                if (!m_dicLocal.TryGetValue(Key(e.m_sFilename), out local)
                    || local.m_sSize != e.m_sSize
                    || 0 != string.Compare(local.m_sCRC, e.m_sCRC, true))
                {
                    DownloadFileHash.Add(Key(e.m_sFilename), new cXmlElementPatching(e));
                }
            }
            Stats.m_dicOverall[cStats.etOverall.FILE_REQUIRED_PATCH] = DownloadFileHash.Count.ToString();
            // Nothing to patch counts as a successful patch.
            if (0 == DownloadFileHash.Count)
            {
                Stats.m_dicOverall[cStats.etOverall.PATCH_SUCCESS] = "TRUE";
            }
            cLog.Write(m_sDelimitName + " " + m_sPatchVersion + ": " + DownloadFileHash.Count + " of " + m_lManifest.Count + " files to patch");
            return DownloadFileHash.Count;
        }

        private IEnumerable<cXmlElementPatching> Pending
        {
            get { return DownloadFileHash.Get(false).Values.Cast<cXmlElementPatching>(); }
        }

        /// <summary>
        /// Enough free space for the zipped and the unzipped files together.
        /// </summary>
        public bool HasFreeDiskSpace()
        {
            // A file of 40 MB zipped and 100 MB unzipped needs 140 MB. long.Parse throws on a size
            // that is missing or not a number.
            long nNeeded = Pending.Sum(e => long.Parse(e.m_sDownloadSize) + long.Parse(e.m_sSize));
            long nFree = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(m_sRootDirname))).AvailableFreeSpace;
            if (nNeeded > nFree)
            {
                cLog.Warning("Out of disk space: " + nNeeded + " bytes needed, " + nFree + " free");
                Status(cLocalizationTable.OutOfDiskSpace, cGlobals.FormatSizeValue(nNeeded));
                return false;
            }
            return true;
        }

        /// <summary>
        /// Fetches every listed file, checks it (size and CRC, MD5 when CheckDownloadedFiles) and
        /// puts it in place (bApply) or below GetDownloadDirname(). With bUsePackages a file that a
        /// finished background download of this version holds is taken from there instead.
        /// </summary>
        public bool DownloadPatchFiles(bool bUsePackages, bool bApply)
        {
            string sPackage = Path.Combine(PatchesDirname, "Background" + m_sPatchVersion);
            // The background folder is used only when its Downloaded marker exists.
            bool bPackage = bUsePackages && File.Exists(Path.Combine(sPackage, DOWNLOADED_MARKER));
            // A snapshot, since the loop changes each entry's status through Set.
            List<cXmlElementPatching> lFiles = Pending.ToList();
            // Progress is counted in zipped bytes, also for files taken from the background
            // folder.
            long nOverall = lFiles.Sum(e => long.Parse(e.m_sDownloadSize));
            long nDone = 0;
            m_UpdateStatus(etStatusCode.PROGRESS_OVERALL_MAX, nOverall.ToString());
            Directory.CreateDirectory(TempDirname);

            foreach (cXmlElementPatching e in lFiles)
            {
                CheckClosed();
                string sKey = Key(e.m_sFilename);
                string sTarget = bApply ? LocalFile(e.m_sFilename) : Path.Combine(GetDownloadDirname(), cGlobals.LocalPath(e.m_sFilename));
                // Only the file name is kept; files are handled one at a time and each leaves the
                // temp folder before the next.
                string sUnzipped = Path.Combine(TempDirname, Path.GetFileName(sTarget));
                string sPackaged = Path.Combine(sPackage, cGlobals.LocalPath(e.m_sFilename));

                // A packaged copy is checked against the manifest like a download.
                if (bPackage && File.Exists(sPackaged) && IsValid(sPackaged, e))
                {
                    cLog.Write("Take " + sKey + " from the background download");
                    // Copied, not moved, so the background folder stays whole until DeleteOldFiles
                    // removes it.
                    File.Copy(sPackaged, sUnzipped, true);
                    m_bTookPackage = true;
                }
                else
                {
                    Status(cLocalizationTable.Downloading, sKey);
                    DownloadFileHash.Set(sKey, false, cXmlElementPatching.etStatusPatching.StatusDownload);
                    string sZip = sUnzipped + ".zip";
                    try
                    {
                        // For example "Client1.2/Data/a.pak.zip" below PatchURL. Only WebException
                        // is caught here; a close or a file error goes to the caller.
                        HttpGet(Url(m_sDelimitName + m_sPatchVersion + "/" + sKey + ".zip"), sZip, nDone);
                    }
                    catch (WebException ex)
                    {
                        cLog.Warning("Download " + sKey + " failed: " + ex.Message);
                        Status(cLocalizationTable.DownloadFailed, sKey);
                        return false;
                    }

                    Status(cLocalizationTable.Decompressing, sKey);
                    DownloadFileHash.Set(sKey, false, cXmlElementPatching.etStatusPatching.StatusUnzip);
                    try
                    {
                        // The whole file is unzipped in memory.
                        File.WriteAllBytes(sUnzipped, Unzip(File.ReadAllBytes(sZip)));
                        // The zip is deleted only after unzipping succeeded; otherwise it stays in
                        // the temp folder until Cleanup.
                        File.Delete(sZip);
                    }
                    catch (Exception ex)
                    {
                        cLog.Warning("Decompress " + sKey + " failed: " + ex.Message);
                        Status(cLocalizationTable.DecompressFailed, sKey);
                        return false;
                    }

                    DownloadFileHash.Set(sKey, false, cXmlElementPatching.etStatusPatching.StatusCheck);
                    // Checked before anything is replaced, so a file that fails never reaches
                    // sTarget.
                    if (!IsValid(sUnzipped, e))
                    {
                        Status(cLocalizationTable.CheckFailed, sKey);
                        return false;
                    }
                }

                DownloadFileHash.Set(sKey, false, cXmlElementPatching.etStatusPatching.StatusApply);
                Directory.CreateDirectory(Path.GetDirectoryName(sTarget));
                // A failed move stops the whole patch; files moved before stay in place.
                if (!cGlobals.MoveFile(sUnzipped, sTarget, true))
                {
                    Status(cLocalizationTable.ApplyFailed, sKey);
                    return false;
                }
                // Marked done only after the move.
                DownloadFileHash.Set(sKey, true, cXmlElementPatching.etStatusPatching.StatusApply);
                Stats.m_dicOverall[cStats.etOverall.FILE_PATCHED] = DownloadFileHash.CountSuccess.ToString();

                // Advances by the zipped size, matching nOverall.
                nDone += long.Parse(e.m_sDownloadSize);
                m_UpdateStatus(etStatusCode.PROGRESS_OVERALL_UPDATE, nDone.ToString());
                cLog.Write("Patched " + sKey + " -> " + sTarget);
            }

            // Reached only when every file passed; each failure returned earlier.
            Stats.m_dicOverall[cStats.etOverall.PATCH_SUCCESS] = "TRUE";
            Status(cLocalizationTable.Done, "");
            return true;
        }

        private bool IsValid(string sPath, cXmlElement e)
        {
            long nSize;
            string sCRC, sMD5;
            Measure(sPath, out nSize, out sCRC, out sMD5);
            // Size is compared as text, CRC ignoring case, and MD5 only when CheckDownloadedFiles
            // is set.
            bool bValid = nSize.ToString() == e.m_sSize && 0 == string.Compare(sCRC, e.m_sCRC, true)
                && (!cPatcherSettings.m_bCheckDownloadedFiles || 0 == string.Compare(sMD5, e.m_sMD5, true));
            if (!bValid)
            {
                cLog.Warning("Check failed: " + e.m_sFilename + " size " + nSize + " CRC " + sCRC + " MD5 " + sMD5);
            }
            return bValid;
        }

        /// <summary>
        /// Deletes the files the local manifest sOldManifest lists and the current manifest does
        /// not, then writes the current manifest there. False when there was no old manifest.
        /// </summary>
        public bool DeleteOldFilesByManifest(string sOldManifest)
        {
            if (null == m_lManifest)
            {
                return false;
            }
            bool bOld = File.Exists(sOldManifest);
            if (bOld)
            {
                // Keys ignore case and slash form, so a file listed under another spelling is not
                // deleted.
                HashSet<string> current = new HashSet<string>(m_lManifest.Select(e => Key(e.m_sFilename)), StringComparer.OrdinalIgnoreCase);
                List<cXmlElement> lOld;
                using (XmlReader reader = XmlReader.Create(sOldManifest))
                {
                    lOld = ReadElements(reader);
                }
                foreach (cXmlElement e in lOld.Where(o => !current.Contains(Key(o.m_sFilename))))
                {
                    string sFile = LocalFile(e.m_sFilename);
                    if (File.Exists(sFile))
                    {
                        cGlobals.ClearAttribute(sFile);
                        File.Delete(sFile);
                        cLog.Write("Deleted old file " + sFile);
                    }
                }
            }

            // Written even when there was no old manifest, so the first patch creates it.
            XmlWriterSettings settings = new XmlWriterSettings();
            settings.Indent = true;
            using (XmlWriter writer = XmlWriter.Create(sOldManifest, settings))
            {
                // A using variable can't be passed by ref, so WriteXmlElements gets this copy.
                XmlWriter w = writer;
                w.WriteStartElement("Manifest");
                w.WriteAttributeString("Name", m_sName);
                w.WriteAttributeString("Version", m_sPatchVersion);
                foreach (cXmlElement e in m_lManifest)
                {
                    w.WriteStartElement("File");
                    e.WriteXmlElements(ref w);
                    w.WriteEndElement();
                }
                w.WriteEndElement();
            }
            cLog.Write("Wrote " + sOldManifest);
            // Tells whether an old manifest existed, not whether the write happened.
            return bOld;
        }

        /// <summary>
        /// After a patch: files the new manifest dropped are deleted, the local manifest is
        /// written and a background download that was taken up is removed.
        /// </summary>
        public void DeleteOldFiles()
        {
            Status(cLocalizationTable.CleaningUpOldFiles, "");
            DeleteOldFilesByManifest(Path.Combine(m_sRootDirname, m_sLocalXmlFile));
            // The background folder is removed only when at least one file was taken from it.
            if (m_bTookPackage)
            {
                cGlobals.DeleteDirectory(Path.Combine(PatchesDirname, "Background" + m_sPatchVersion));
            }
        }

        #endregion

        /// <summary>
        /// Fetches each region's EnvironmentGame file into Patches/, for the start button to copy
        /// into place.
        /// </summary>
        public void DownloadEnvironmentFile()
        {
            RegionSelection.EnvironmentGameCopyTargetPath = Path.Combine(m_sRootDirname, "CYREVIAGame", "Config", "EnvironmentGame.ini");
            foreach (Region region in RegionSelection.PlayerChoices)
            {
                string sTemp = Path.Combine(PatchesDirname, Path.GetFileName(cGlobals.LocalPath(region.EnvironmentGamePath)));
                try
                {
                    Directory.CreateDirectory(PatchesDirname);
                    HttpGet(Url(region.EnvironmentGamePath), sTemp, 0);
                    // Only regions whose download succeeded get an entry; a failure is logged and
                    // the next region is tried.
                    RegionSelection.EnvironmentGameTempPathsPerRegion[region] = sTemp;
                    cLog.Write("Downloaded " + region.EnvironmentGamePath + " for " + region);
                }
                catch (ApplicationExitException)
                {
                    throw;
                }
                catch (Exception e)
                {
                    cLog.Warning("Download " + region.EnvironmentGamePath + " failed: " + e.Message);
                }
            }
        }
    }
}
