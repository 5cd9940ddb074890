/*
 * Runs a console check of a patch manifest URL. Run validates the arguments, splits the URL into a
 * base and a manifest file name, and picks the patch type from that name. CheckFilesFromManifest
 * then downloads the manifest through the patcher from cMain and requests each listed file's size
 * over HTTP. The steps share state only through the static fields, so Run must fill them first. A
 * file passes when the reported length equals the manifest's download size, and any mismatch or
 * failed request fails the whole check.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.IO;

namespace Hosting
{
    [ComVisible(false)]
    public static class cPatchtest
    {
        public const string PATCH_TEST = "patchtest";

        enum ePatchType
        {
            NONE = 0,
            Launcher = 1,
            Client = 2,
            Background = 3,
        }

        /// <summary>
        /// Manifest URL with its final '/name' segment removed; every per-file URL is built on it.
        /// </summary>
        static string m_sPatchURLBase = null;
        static string m_sPatchManifestFileName = "";
        static Version m_verCurrent = null;
        /// <summary>
        /// Defaults to HEAD; Run replaces it only when a third argument names GET or HEAD.
        /// </summary>
        static string m_sHttpRequestMethod = "HEAD";
        internal static string HttpRequestMethod
        {
            get
            {
                return m_sHttpRequestMethod;
            }
        }

        /// <summary>
        /// Set by GetDistinctPatchType and read by the switch in CheckFilesFromManifest; NONE makes
        /// the check fail.
        /// </summary>
        static ePatchType m_ePatchType = ePatchType.NONE;

        /// <summary>
        /// Conditional("DEBUG") drops every call to Run from builds compiled without DEBUG, so the
        /// check runs only in debug builds.
        /// </summary>
        [Conditional("DEBUG")]
        public static void Run(string[] args)
        {
            try
            {
                cWin32Dll.StartConsole();

                Usage();

                string sArgs = "";
                foreach (string s in args)
                    sArgs += " " + s;
                // Accepts two or three elements; args[0] is not examined here, the URL is args[1]
                // and the optional request method is args[2].
                if (null == args || 2 > args.Length || 3 < args.Length)
                {
                    cLog.Warning("Wrong arguments, at least 2 or 3 arguments required: " + sArgs);
                    return;
                }                
                cLog.Write("arguments: " + sArgs);
                if (!args[1].StartsWith("http://"))                
                {
                    cLog.Warning("Wrong http url: " + args[1]);
                    return;
                }
                m_sPatchManifestFileName = Path.GetFileName(args[1]);
                // Example: for a URL ending in /Patches/Client1.2.xml.zip the file name is
                // Client1.2.xml.zip and the base is the URL ending at /Patches.
                m_sPatchURLBase = args[1].Replace("/" + m_sPatchManifestFileName, "");

                if (3 == args.Length)
                {
                    // Any third value other than exactly HEAD or GET, case included, stops the
                    // run.
                    switch (args[2])
                    {
                        case "HEAD":
                        case "GET":
                            m_sHttpRequestMethod = args[2];
                            break;
                        default:
                            cLog.Warning("we only support 'HEAD' or 'GET' but not " + args[2]);
                            return;
                    }
                }                
                if (!GetDistinctPatchType())
                    return;
                cLog.Write("recognized " + m_ePatchType.ToString() + " patch");

                if (CheckFilesFromManifest())
                {
                    Console.ForegroundColor = ConsoleColor.Green;
                    cLog.Write("END: SUCCESS");
                    cLog.Flush();
                    Console.ResetColor();
                }
                else
                {
                    Console.ForegroundColor = ConsoleColor.Red;
                    cLog.Write("END: ERROR");
                    cLog.Flush();
                    Console.ResetColor();
                    // Only failing runs open the log file in Notepad, after the flush above so it
                    // already holds the END line.
                    Process.Start("notepad", cLog.Filename);
                }
            }
            catch (Exception e)
            {
                cLog.Warning(e.ToString());
            }
            finally
            {
                // Runs on every exit, including the early returns for bad arguments, so the
                // console opened at the start is closed.
                cWin32Dll.EndConsole();
            }
        }
        /// <summary>
        /// Writes the fixed help text to the log; Run prints it before checking arguments.
        /// </summary>
        internal static void Usage()
        {
            string strUsage =
                @"
Patcher. (c) 2007 Northwind Games, Inc.

CYREVIA Launcher.

CYREVIALauncher.exe -patchtest [manifest full URL] [GET|HEAD]
 After download manifest, test download from individual node of CDN
 you could find manifest URL from launcher.log search key word as 'Download manifest'

 example) 
 CYREVIALauncher.exe -patchtest http://patch-eu.beta.patchhost.example/Patches/Client0.9.8.525874.xml.zip
 CYREVIALauncher.exe -patchtest http://cdn-node-014.patchhost.example/EU/CYREVIA/BETA/PATCHES/Client0.9.8.525874.xml.zip GET
 CYREVIALauncher.exe -patchtest http://cdn-node-017.patchhost.example/EU/CYREVIA/BETA/PATCHES/Client0.9.8.525874.xml.zip HEAD
";
            cLog.Write(strUsage);
        }   
        
        
        static bool GetDistinctPatchType()
        {
            try 
            {
                // Tests run in this order and the first hit wins, so a name containing both Client
                // and Background, such as BackgroundClient1.0.xml.zip, is taken as Client.
                if (m_sPatchManifestFileName.Contains("Launcher"))
                {
                    m_ePatchType = ePatchType.Launcher;
                    return true;
                }
                if (m_sPatchManifestFileName.Contains("Client"))
                {
                    m_ePatchType = ePatchType.Client;
                    return true;
                }
                if (m_sPatchManifestFileName.Contains("Background"))
                {
                    m_ePatchType = ePatchType.Background;
                    return true;
                }
                cLog.Warning("can't recognize patch type:" + m_sPatchManifestFileName + " (" + m_sPatchManifestFileName+ ")");
                m_ePatchType = ePatchType.NONE;
            }
            catch (Exception e)
            {
                cLog.Warning(e.Message);
            }
            return false;
        }
        static bool CheckFilesFromManifest()
        {
            try
            {

                cMain main = new cMain();
                // Points the shared patcher settings at the base URL split off in Run, before the
                // patcher is initialised.
                cPatcherSettings.PatchURL = m_sPatchURLBase;
                main.Patcher.Init(main.StatusMessageHandler, cGlobals.GetParentDir());
                switch (m_ePatchType)
                {
                    case ePatchType.Launcher:
                        main.Patcher.InitializeThread(out main.Patcher.m_dlPatcher, "Launcher", "Launcher",
                            "LauncherFiles.xml", cGlobals.aPatcherDirectories, false);
                        break;
                    case ePatchType.Client:
                        main.Patcher.InitializeThread(out main.Patcher.m_dlClient, "Client", "Client",
                            "ClientFiles.xml", cGlobals.aClientDirectories, false);
                        break;
                    case ePatchType.Background:
                        // Background patches reuse the Client name and ClientFiles.xml but pass no
                        // directory list and true for the last argument.
                        main.Patcher.InitializeThread(out main.Patcher.m_dlBackground, "Client", "Background",
                            "ClientFiles.xml", null, true);
                        break;
                    default:
                        cLog.Warning("can't recognize patch type:" + m_sPatchManifestFileName);
                        return false;
                }

                // InitializeThread fills the downloader field for the chosen type; the rest of the
                // check works through this downloader.
                cDownloader currentDL = main.Patcher.CurrentDownloader;
                if (!m_sPatchManifestFileName.EndsWith(".zip"))
                {
                    cLog.Warning("Manifest file doesn't end with .zip:" + m_sPatchManifestFileName);
                    return false;
                }
                // Removes every .zip from the name, so Client1.2.xml.zip gives Client1.2.xml.
                currentDL.PatchXmlFile = m_sPatchManifestFileName.Replace(".zip", "");

                // GetVersion fills m_verCurrent from the manifest file name; its string form
                // becomes the version used in the per-file URLs below.
                if (!currentDL.GetVersion(m_sPatchManifestFileName, ref m_verCurrent) )
                {
                    cLog.Warning("can't recognize Version from " + m_sPatchManifestFileName);
                    return false;
                }
                currentDL.PatchVersion = m_verCurrent.ToString();

                if (!currentDL.DownloadManifest(true))
                {
                    cLog.Warning("download manifest failed:" + m_sPatchManifestFileName);
                    return false;
                }

                // Only a negative count is an error, and then the downloaded manifest is deleted.
                // Zero files passes: the loop does nothing and the check reports success.
                int nFiles = currentDL.GeneratePatchFileList(true);
                if (0 > nFiles)
                {
                    currentDL.DeleteManifest();
                    cLog.Warning("GeneratePatchFileList failed:" + m_sPatchManifestFileName);
                    return false;
                }
                main.Patcher.PrintDownloadFiles(currentDL);

                // Every file URL starts with the base, a slash, and the downloader's
                // PatchDelimitName followed directly by the version.
                string sPatchSubfix = currentDL.PatchDelimitName + currentDL.PatchVersion;
                string sPatchUrlSource = m_sPatchURLBase + @"/" + sPatchSubfix;

                // Each checked file advances the progress by this share; with 8 files it is 12.5
                // percent per file. The 100 default only remains when the list is empty, and then
                // the loop never runs.
                float nPercentRatio = 100.0f;
                if ( 0 < currentDL.DownloadFileHash.Count )
                {
                    nPercentRatio = 100.0f / currentDL.DownloadFileHash.Count;
                    cLog.Write(currentDL.DownloadFileHash.Count.ToString() + " files needs to check. please wait .....");
                }
                float nPercent = 0.0f;
                // Iterates the entries returned by Get(false). Each one is then marked true on a
                // match, or false with a status saying whether the request or the size check
                // failed.
                foreach (System.Collections.DictionaryEntry de in
                    currentDL.DownloadFileHash.Get(false))
                {
                    // Progress is advanced before the file is checked, so the first line already
                    // shows one file's share.
                    PrintConsoleProgress(ref nPercent, nPercentRatio, sPatchUrlSource);
                    cXmlElementPatching elementPatching = (cXmlElementPatching)de.Value;
                    string strPathsOnly = System.IO.Path.GetDirectoryName(elementPatching.m_sFilename);
                    string strFileOnly = System.IO.Path.GetFileName(elementPatching.m_sFilename);
                    // The source URL joins base, patch folder, relative path and file name plus
                    // .zip with URL slashes; a file at the patch root has no path part.
                    string sUrlDownloadSource = string.Format("{0}/{1}{2}.zip", sPatchUrlSource, 0 < strPathsOnly.Length ? strPathsOnly.Replace('\\', '/') + "/" : "", strFileOnly);
                    UInt64 nHttpRequestContentLength = 0;
                    if (!currentDL.RequestFileSizeFromHttp(sUrlDownloadSource, out nHttpRequestContentLength))
                    {
                        // StatusDownload records that the size request itself failed.
                        currentDL.DownloadFileHash.Set(de.Key.ToString(), false, cXmlElementPatching.etStatusPatching.StatusDownload);
                        cLog.Warning("Http Request failed:" + sUrlDownloadSource);
                    }
                    else if (elementPatching.m_sDownloadSize != nHttpRequestContentLength.ToString())
                    {
                        // The comparison is between strings, so the manifest size must be written
                        // exactly as the decimal length, with no leading zeros or spaces.
                        currentDL.DownloadFileHash.Set(de.Key.ToString(), false, cXmlElementPatching.etStatusPatching.StatusCheck);
                        cLog.Warning(string.Format("[Expect:{0,-10}/{1,-10}] {2,-50} ", elementPatching.m_sDownloadSize, nHttpRequestContentLength, sUrlDownloadSource));                        
                    }
                    else
                    {
                        currentDL.DownloadFileHash.Set(de.Key.ToString(), true);
                    }
                }
                
                {
                    // Writes a run of tabs past the progress text and returns to column 0, so the
                    // summary starts where the progress line was.
                    Console.Write(string.Format("\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t"));
                    Console.CursorLeft = 0;
                    // The same Get(false) call, made after the loop marked matching entries true,
                    // is read as the list of failures.
                    System.Collections.Hashtable htblFailed = currentDL.DownloadFileHash.Get(false);
                    if (0 < htblFailed.Count)
                    {
                        StringBuilder sb = new StringBuilder(htblFailed.Count * 40);
                        foreach (System.Collections.DictionaryEntry de in
                            htblFailed)
                        {
                            sb.AppendLine(string.Format("FAILED {0,15}: {1} ", ((cXmlElementPatching)de.Value).m_eStatus.ToString(), de.Key.ToString()));
                        }
                        cLog.Warning(htblFailed.Count + " failed check list \n" + sb.ToString());
                        return false;
                    }
                    else
                        cLog.Write("all the file size is matched:" + currentDL.DownloadFileHash.Count );
                }

                return true;


            }
            catch (Exception e)
            {
                cLog.Warning(e.ToString());
            }
            return false;
        }
        /// <summary>
        /// Adds one file's share to the running percent and redraws the progress line only when the
        /// rounded value changes.
        /// </summary>
        static void PrintConsoleProgress(ref float nPercent, float nPercentRatio, string sPatchUrlSource)
        {
            float nPercentPrev = nPercent;
            nPercent += nPercentRatio;
            // Math.Round rounds halves to even. With 8 files the percent goes 12.5, 25, 37.5,
            // which print as 12, 25 and 38. With 1000 files (0.1 each), a line is drawn about
            // every tenth file.
            if (Math.Round((double)nPercentPrev) != Math.Round((double)nPercent))
            {
                Console.ForegroundColor = ConsoleColor.Green;
                Console.Write(string.Format("{0,3}% {1}", Math.Round((double)nPercent), sPatchUrlSource + @"/"));
                // The cursor returns to column 0 so the next update overwrites this one in place.
                Console.CursorLeft = 0;
                Console.ResetColor();
            }
        }
    }
}
