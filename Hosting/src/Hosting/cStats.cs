/*
 * Collects patch statistics for three phases, Launcher, Client and Background, and writes them to
 * the log as text and as XML. It then sends at most one log report per process. Each phase is a
 * cPatcherStats holding two dictionaries of string values, so counters are parsed, changed and
 * turned back into strings on every update. CreatePatcherStats must run first, since GetStats,
 * IsReport, IsPatchFail and Print look phases up in m_PatcherStats. The static m_xmlWriter links
 * WriteXML with the cStatsDictionary printers, which write into whatever element WriteXML has
 * open.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using System.IO;

using TPIManager;

namespace Hosting
{
    public static class cStats
    {
        public enum etStatus
        {
            Launcher,
            Client,
            Background
        }

        /// <summary>
        /// Starting at 100 keeps these values clear of etHttp's 0 to 4. This matters because
        /// cStatsDictionary.Print switches on the raw integer of any enum key, so an etOverall key
        /// at 0 would be formatted as a time span.
        /// </summary>
        public enum etOverall
        {
            PATCH_SUCCESS = nDefault_etOverallType,
            FILE_REQUIRED_PATCH,//[ Before Download ] Total File count of client patch
            FILE_PATCHED        //[ After  Download ] File count actually patched
        }

        public enum etHttp
        {
            SPEND_TIME,
            DOWNLOAD_SIZE,
            DOWNLOAD_FILE_COUNT,
            AVERAGE_DOWNLOAD,
            TIME_OUTS_COUNT
        }

        public enum etOutput
        {
            NORMAL,
            XML
        }

        /// <summary>
        /// Keyed by etStatus names rather than the enum itself; filled by CreatePatcherStats.
        /// </summary>
        private static Dictionary<string, cPatcherStats> m_PatcherStats = new Dictionary<string, cPatcherStats>();
        /// <summary>
        /// Stops Print from sending the log report more than once per process.
        /// </summary>
        private static bool m_bHasSentLogReport = false;

        private const int nDefault_etOverallType = 100;
        private const int nDefault_etHttp = 200;

        public const short nSkipReportByPatchSecond = 2;    

        public class cPatcherStats
        {
            public Dictionary<etOverall, string> m_dicOverall = new Dictionary<etOverall, string>();
            public Dictionary<etHttp, string> m_dicHTTP = new Dictionary<etHttp, string>();

            /// <summary>
            /// Starts every counter at 0 and PATCH_SUCCESS at FALSE, so a phase that never runs
            /// counts as failed. AVERAGE_DOWNLOAD is added later by CalculateBeforePrint.
            /// </summary>
            public cPatcherStats() 
            {
                cStatsDictionary<etOverall, string>.Update(etOverall.PATCH_SUCCESS, "FALSE", ref m_dicOverall);
                cStatsDictionary<etOverall, string>.Update(etOverall.FILE_REQUIRED_PATCH, "0", ref m_dicOverall);
                cStatsDictionary<etOverall, string>.Update(etOverall.FILE_PATCHED, "0", ref m_dicOverall);

                cStatsDictionary<etHttp, string>.Update(etHttp.SPEND_TIME, "0", ref m_dicHTTP);
                cStatsDictionary<etHttp, string>.Update(etHttp.DOWNLOAD_SIZE, "0", ref m_dicHTTP);
                cStatsDictionary<etHttp, string>.Update(etHttp.DOWNLOAD_FILE_COUNT, "0", ref m_dicHTTP);
                cStatsDictionary<etHttp, string>.Update(etHttp.TIME_OUTS_COUNT, "0", ref m_dicHTTP);
            }

            /// <summary>
            /// A phase is worth reporting only when FILE_PATCHED parses to a number above 0; an
            /// unparsable value counts as 0.
            /// </summary>
            public bool IsReport()
            {
                uint nFilePatch = 0;
                uint.TryParse(m_dicOverall[etOverall.FILE_PATCHED], out nFilePatch);
                if (nFilePatch <= 0)
                {
                    return false;
                }

                return true;
            }

            public bool IsPatchFail()
            {
                return false == IsPatchSuccess();
            }

            /// <summary>
            /// bool.TryParse ignores case, so the default FALSE and any spelling of True both
            /// parse; anything else gives false.
            /// </summary>
            private bool IsPatchSuccess()
            {
                bool bIsPatchSuccess;
                bool.TryParse(m_dicOverall[etOverall.PATCH_SUCCESS], out bIsPatchSuccess);

                return bIsPatchSuccess;
            }

            public void Print(etOutput outType)
            {
                cStatsDictionary<etOverall, string>.Print(ref m_dicOverall, outType);
                cStatsDictionary<etHttp, string>.Print(ref m_dicHTTP, outType);
            }

            /// <summary>
            /// Sets AVERAGE_DOWNLOAD to size divided by total seconds; for example, DOWNLOAD_SIZE
            /// 5242880 over SPEND_TIME 00:00:10 gives 524288. A zero size or zero time gives 0
            /// rather than dividing by zero. Print calls this before printing so the key exists.
            /// </summary>
            public void CalculateBeforePrint()
            {
                if (0 == cConvertType.Value<long>(m_dicHTTP[etHttp.DOWNLOAD_SIZE])
                    || 0.0 == cConvertType.Value<TimeSpan>(m_dicHTTP[etHttp.SPEND_TIME]).TotalSeconds)
                {
                    m_dicHTTP[etHttp.AVERAGE_DOWNLOAD] = "0";
                }
                else
                {
                    m_dicHTTP[etHttp.AVERAGE_DOWNLOAD] = (cConvertType.Value<long>(m_dicHTTP[etHttp.DOWNLOAD_SIZE]) / cConvertType.Value<TimeSpan>(m_dicHTTP[etHttp.SPEND_TIME]).TotalSeconds).ToString();
                }
            }

            /// <summary>
            /// Adds nData to a running total kept as a string; a missing key is created with nData.
            /// For SPEND_TIME, nData is in TimeSpan ticks of 100 ns, so 20000000 added to 00:00:03
            /// gives 00:00:05. The size, file and timeout counts are summed as longs.
            /// AVERAGE_DOWNLOAD falls through the switch and is left alone.
            /// </summary>
            public void Accumulate(etHttp type, long nData)
            {
                switch (type)
                {
                    case etHttp.SPEND_TIME:
                        {
                            string str = "";
                            if (false == m_dicHTTP.TryGetValue(type, out str))
                            {//Add
                                m_dicHTTP[type] = (new TimeSpan(nData)).ToString();
                            }
                            else//Update
                            {
                                m_dicHTTP[type] = (cConvertType.Value<TimeSpan>(m_dicHTTP[type]) + new TimeSpan(nData)).ToString();
                            }
                        }
                        break;

                    case etHttp.DOWNLOAD_SIZE:
                    case etHttp.DOWNLOAD_FILE_COUNT:
                    case etHttp.TIME_OUTS_COUNT:
                        {
                            string str = "";
                            if (false == m_dicHTTP.TryGetValue(type, out str))
                            {//Add
                                m_dicHTTP[type] = (nData).ToString();
                            }
                            else//Update
                            {
                                m_dicHTTP[type] = (cConvertType.Value<long>(m_dicHTTP[type]) + nData).ToString();
                            }                        
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Clears and rebuilds all three phases, so a second call resets every counter; the
        /// sent-report flag is not touched.
        /// </summary>
        public static void CreatePatcherStats()
        {
            if(0 < m_PatcherStats.Count)
            {
                m_PatcherStats.Clear();
            }
            m_PatcherStats.Add(etStatus.Launcher.ToString(), new cPatcherStats());
            m_PatcherStats.Add(etStatus.Client.ToString(), new cPatcherStats());
            m_PatcherStats.Add(etStatus.Background.ToString(), new cPatcherStats());
        }

        /// <summary>
        /// Parses the status name to etStatus and looks up its entry, which throws
        /// KeyNotFoundException if CreatePatcherStats has not run.
        /// </summary>
        public static cPatcherStats GetStats(string strStatus)
        {
            cStats.etStatus eStatus;
            cConvertType.TryParseEnum<cStats.etStatus>(strStatus, out eStatus);

            return m_PatcherStats[eStatus.ToString()];
        }

        public static bool HasSentLogReport { get { return m_bHasSentLogReport; } }
        /// <summary>
        /// Prints every phase to the log and as XML, then sends the log report. The inner try keeps
        /// a printing failure from blocking the report. The report goes out only when the status is
        /// not restart_start, reporting is enabled in cPatcherSettings, some phase patched at least
        /// one file, and none has been sent yet.
        /// </summary>
        public static void Print()
        {
            try
            {
                try
                {
                    // Runs before printing so AVERAGE_DOWNLOAD exists for each phase.
                    GetStats(etStatus.Launcher.ToString()).CalculateBeforePrint();
                    GetStats(etStatus.Client.ToString()).CalculateBeforePrint();
                    GetStats(etStatus.Background.ToString()).CalculateBeforePrint();

                    cLog.Write("[STATS] " + string.Format("{0,-25}\t{1}", cGlobals.GetAssembly().Name, cGlobals.GetAssembly().Version));

                    cLog.Write("[STATS] " + string.Format("{0,-25}", "\t ==LAUNCHER PATCH=="));
                    GetStats(etStatus.Launcher.ToString()).Print(etOutput.NORMAL);
                    cLog.LineSpace(2);

                    cLog.Write("[STATS] " + string.Format("{0,-25}", "\t ==CLIENT PATCH=="));
                    GetStats(etStatus.Client.ToString()).Print(etOutput.NORMAL);
                    cLog.LineSpace(2);

                    cLog.Write("[STATS] " + string.Format("{0,-25}", "\t ==BACKGROUND PATCH=="));
                    GetStats(etStatus.Background.ToString()).Print(etOutput.NORMAL);

                    WriteXML();
                }
                catch (Exception err)
                {
                    cLog.Warning(err.ToString());
                }

                if (Program.LauncherStatus != "restart_start" && cPatcherSettings.m_bLogReportEnabled && IsReport() && false == m_bHasSentLogReport)
                {
                    // Any phase still at its FALSE default makes the report say Failed, even a
                    // phase that patched nothing.
                    if (IsPatchFail())
                    {
                        cLog.ReportLog("Launcher log report", string.Format("{0}, {1} {2}", "Failed", "Application", cGlobals.eApplicationState.ToString()));
                    }
                    else
                    {
                        cLog.ReportLog("Launcher log report", string.Format("{0}, {1} {2}", "Success", "Application", cGlobals.eApplicationState.ToString()));
                    }                    

                    m_bHasSentLogReport = true;
                }
            }
            catch (Exception err)
            {
                cLog.WarningWithStackFrame(err.ToString());
            }
        }

        /// <summary>
        /// True when any phase patched at least one file.
        /// </summary>
        public static bool IsReport()
        {
            if (true == GetStats(etStatus.Launcher.ToString()).IsReport() || 
                true == GetStats(etStatus.Client.ToString()).IsReport() ||
                true == GetStats(etStatus.Background.ToString()).IsReport())
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// True when any phase lacks a PATCH_SUCCESS that parses as true.
        /// </summary>
        public static bool IsPatchFail()
        {
            if (GetStats(etStatus.Launcher.ToString()).IsPatchFail() ||
                GetStats(etStatus.Client.ToString()).IsPatchFail() ||
                GetStats(etStatus.Background.ToString()).IsPatchFail())
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Set by WriteXML for the printers and disposed at the end of its using block, so XML
        /// printing works only inside that block.
        /// </summary>
        public static XmlWriter m_xmlWriter;

        /// <summary>
        /// Writes a STATS element carrying the assembly name and version, then one Patch element
        /// per phase filled by that phase's Print(XML). The two-argument WriteStartElement takes a
        /// local name and a namespace URI, so each phase becomes Patch with xmlns set to the phase
        /// name. Nothing is written when cLog.Out is null.
        /// </summary>
        public static void WriteXML()
        {
            try
            { 
                XmlWriterSettings xmlSettings = new XmlWriterSettings();
                xmlSettings.NewLineOnAttributes = true;
                xmlSettings.Indent = true;
                xmlSettings.Encoding = Encoding.UTF8;

		        if(null != cLog.Out)
		        {
			        using (m_xmlWriter = XmlWriter.Create(cLog.Out, xmlSettings))
			        {
				        m_xmlWriter.WriteStartDocument(); 
				        m_xmlWriter.WriteStartElement("STATS");
				        m_xmlWriter.WriteAttributeString("Assembly", cGlobals.GetAssembly().Name);
				        m_xmlWriter.WriteAttributeString("Version", cGlobals.GetAssembly().Version.ToString());

				        m_xmlWriter.WriteStartElement("Patch", "Launcher");
				        GetStats(etStatus.Launcher.ToString()).Print(etOutput.XML);
				        m_xmlWriter.WriteEndElement();

				        m_xmlWriter.WriteStartElement("Patch", "Client");
				        GetStats(etStatus.Client.ToString()).Print(etOutput.XML); 
				        m_xmlWriter.WriteEndElement();

				        m_xmlWriter.WriteStartElement("Patch", "Background");
				        GetStats(etStatus.Background.ToString()).Print(etOutput.XML);
				        m_xmlWriter.WriteEndElement();

				        m_xmlWriter.WriteEndElement();
				        m_xmlWriter.WriteEndDocument();
			        }
		        }
            }
            catch (Exception err)
            {
                cLog.WarningWithStackFrame(err.Message);
            }
        }
    
        /// <summary>
        /// Fills and prints the stats dictionaries; the printers write to the log, or to
        /// m_xmlWriter for XML output.
        /// </summary>
        public static class cStatsDictionary<L, R>
        {
            /// <summary>
            /// Adds the key or overwrites its value.
            /// </summary>
            public static void Update(L l, R r, ref Dictionary<L, R> dic)
            {
                dic[l] = r;
            }

            /// <summary>
            /// Uses the key type's simple name, such as etOverall, as the text header or, for XML,
            /// as the element name.
            /// </summary>
            public static void Print(ref Dictionary<L, R> dic, etOutput outType)
            {
                try
                {
                    string str = "[STATS] " + typeof(L).UnderlyingSystemType.Name;

                    if(etOutput.XML == outType)
                    {
                        str = typeof(L).UnderlyingSystemType.Name; 
                    }
                    
                    cStatsDictionary<L, R>.Print(str, ref dic, outType);
                }
                catch (Exception err)
                {
                    cLog.WarningWithStackFrame(err.Message);
                }
            }

            /// <summary>
            /// An empty dictionary writes nothing, not even the header or element. Keys are sorted
            /// by the default comparer, which orders enums by value, so etHttp prints SPEND_TIME,
            /// DOWNLOAD_SIZE, DOWNLOAD_FILE_COUNT, AVERAGE_DOWNLOAD, TIME_OUTS_COUNT.
            /// </summary>
            public static void Print(string str, ref Dictionary<L, R> dic, etOutput outType)
            {
                try
                {
                    if (0 < dic.Count)
                    {
                        if ( etOutput.XML == outType) { m_xmlWriter.WriteStartElement(str);}
                        else { cLog.LineSpace(1); cLog.Write(str); }

                        //by key value in dic then sort
                        List<L> list = new List<L>(dic.Keys);
                        list.Sort();
                        for (int i = 0; i < list.Count; ++i)
                        {
                            L key = list[i];
                            R value;

                            dic.TryGetValue(key, out value);

                            cStatsDictionary<L, R>.Print(new KeyValuePair<L, R>(key, value), outType);

                        }

                        if (etOutput.XML == outType) { m_xmlWriter.WriteEndElement(); }
                    }
                }
                catch (Exception err)
                {
                    cLog.WarningWithStackFrame(err.Message);
                }
            }

            /// <summary>
            /// Writes one entry, either as an attribute on the open XML element or as a log line
            /// with the key padded to 25 characters. Enum keys whose integer equals SPEND_TIME,
            /// DOWNLOAD_SIZE or AVERAGE_DOWNLOAD go to the time, size and speed formatters. Every
            /// other key prints its raw string.
            /// </summary>
            public static void Print(KeyValuePair<L, R> kv, etOutput outType)
            {
                try
                {
                    if (kv.Key is Enum)
                    {
                        Int32 enumValue = Convert.ToInt32(kv.Key);

                        switch (enumValue)
                        {
                            case (int)etHttp.SPEND_TIME:
                                WriteFormatToTimeSpan(kv, 0, outType);
                                return;
                            case (int)etHttp.DOWNLOAD_SIZE:
                                WriteFormatToSize(kv, 0, outType);
                                return;
                            case (int)etHttp.AVERAGE_DOWNLOAD:
                                WriteFormatToSpeed(kv, 0, outType);
                                return;
                            default:
                                break;
                        }
                    }

                    if (etOutput.XML == outType)
                    {
                        m_xmlWriter.WriteAttributeString(kv.Key.ToString(), kv.Value.ToString());
                    }
                    else
                    {
                        cLog.Write("[STATS] " + string.Format("{0,-25}\t{1}", kv.Key.ToString(), kv.Value.ToString()));
                    }
                }
                catch (Exception err)
                {
                    cLog.WarningWithStackFrame(err.Message);
                }
            }

            /// <summary>
            /// An unparsable value prints as a zero TimeSpan. Text output goes through
            /// cGlobals.FormatTimeValue, while XML keeps the TimeSpan's own string.
            /// </summary>
            private static void WriteFormatToTimeSpan(KeyValuePair<L, R> kv, int nIndent, etOutput outType)
            {
                R value = kv.Value;
                TimeSpan newTime;
                TimeSpan.TryParse(value.ToString(), out newTime);

                if (etOutput.XML == outType)
                {
                    m_xmlWriter.WriteAttributeString(kv.Key.ToString(), newTime.ToString());
                }
                else
                {
                    cLog.Write("[STATS] " + string.Format("{0}{1,-25}\t{2}", IndentTab(nIndent), kv.Key.ToString(), cGlobals.FormatTimeValue(newTime)));
                }
            }

            /// <summary>
            /// An unparsable value becomes 0. The log line goes through cGlobals.FormatSizeValue,
            /// while XML gets the plain number.
            /// </summary>
            private static void WriteFormatToSize(KeyValuePair<L, R> kv, int nIndent, etOutput outType)
            {
                R value = kv.Value;
                double newSize;
                double.TryParse(value.ToString(), out newSize);

                if (etOutput.XML == outType)
                {
                    m_xmlWriter.WriteAttributeString(kv.Key.ToString(), newSize.ToString());
                }
                else
                {
                    cLog.Write("[STATS] " + string.Format("{0}{1,-25}\t{2}", IndentTab(nIndent), kv.Key.ToString(), cGlobals.FormatSizeValue(newSize)));
                }
            }

            /// <summary>
            /// Works like WriteFormatToSize, but the log line uses cGlobals.FormatSpeedValue.
            /// </summary>
            private static void WriteFormatToSpeed(KeyValuePair<L, R> kv, int nIndent, etOutput outType)
            {
                R value = kv.Value;
                double newSize;
                double.TryParse(value.ToString(), out newSize);

                if (etOutput.XML == outType)
                {
                    m_xmlWriter.WriteAttributeString(kv.Key.ToString(), newSize.ToString());
                }
                else
                {
                    cLog.Write("[STATS] " + string.Format("{0}{1,-25}\t{2}", IndentTab(nIndent), kv.Key.ToString(), cGlobals.FormatSpeedValue(newSize)));
                }
            }

            /// <summary>
            /// Returns nIndent tab characters; the callers here pass 0, giving an empty string.
            /// </summary>
            private static string IndentTab(int nIndent)
            {
                string strIndent = "";
                for (int i = 0; i < nIndent; ++i)
                {
                    strIndent += "\t";
                }

                return strIndent;
            }
        }
    }
}
