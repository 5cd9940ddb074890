/*
 * Loads and saves launcher settings held in static fields, using XML attributes. cSettings
 * supplies SetAttributeValue overloads that replace a field's value only when its attribute is
 * present. cPatcherSettings reads environment values, HTTP settings and a language-to-ISO mapping
 * from XmlReaders positioned on an element, and writes them back with XmlWriter. The selected
 * language lives in tLanguagePair and feeds both the notes URL and the game client's command line.
 * cClientSettings reads the client executable and parameters from a file whose path comes from
 * cPatcherSettings.m_sClientSettings, so Load must run before LoadGameClientExecutePath for a
 * configured path to take effect.
 */
using System;
using System.IO;
using System.Xml;
using System.Drawing;
using System.Collections.Generic;

using System.Text;

namespace Hosting
{
    public class cSettings
    {
        /// <summary>
        /// A null attribute (absent from the element) leaves the ref value untouched, so the
        /// field's initializer acts as the default. A present but malformed value makes int.Parse
        /// throw, and nothing here catches that.
        /// </summary>
        public static void SetAttributeValue(string xmlvalue, ref int defaultvalue)
        {
            if (xmlvalue != null)
            {
                defaultvalue = int.Parse(xmlvalue);
            };
        }

        /// <summary>
        /// float.Parse uses the current culture, so a value such as "1.5" may fail to parse where
        /// the decimal separator is a comma.
        /// </summary>
        public static void SetAttributeValue(string xmlvalue, ref float defaultvalue)
        {
            if (xmlvalue != null)
            {
                defaultvalue = float.Parse(xmlvalue);
            };
        }

        public static void SetAttributeValue(string xmlvalue, ref string defaultvalue)
        {
            if (xmlvalue != null)
            {
                defaultvalue = xmlvalue;
            };
        }

        /// <summary>
        /// bool.Parse accepts "True" or "False" in any letter case. That is also the form
        /// bool.ToString produces in the Save methods.
        /// </summary>
        public static void SetAttributeValue(string xmlvalue, ref bool defaultvalue)
        {
            if (xmlvalue != null)
            {
                defaultvalue = bool.Parse(xmlvalue);
            };
        }

        /// <summary>
        /// ColorTranslator.FromHtml accepts "#RRGGBB" strings and color names. ColorToHex below
        /// converts back to that form.
        /// </summary>
        public static void SetAttributeValue(string xmlvalue, ref Color defaultvalue)
        {
            if (xmlvalue != null)
            {
                defaultvalue = ColorTranslator.FromHtml(xmlvalue);
            };
        }

        public static string ColorToHex(Color cr)
        {
            return ColorTranslator.ToHtml(cr);
        }
    }

    class cPatcherSettings : cSettings
    {
        /// <summary>
        /// Both fields are static, so every tLanguagePair value shares one language. Calling Set on
        /// the copy returned by Language still changes what every later read sees.
        /// </summary>
        public struct tLanguagePair
        {
            private static string sLanguage = m_sMetaLanguage;
            /// <summary>
            /// This is the number paired with the English default until Set replaces it.
            /// </summary>
            private static ushort nNationalLanguageSupport = 1033;

            public void Set(string sL)
            {
                try
                {
                    // The name is stored before the conversion runs. If ConvertLanguage throws,
                    // ToString reports the new name while ToInt keeps the previous number.
                    sLanguage = sL;
                    nNationalLanguageSupport = cLanguageIdentifier.ConvertLanguage(sLanguage);
                    // The field is a ushort, so this check only catches 0. The failure is logged,
                    // and the 0 stays stored.
                    if (0 >= nNationalLanguageSupport)
                    {
                        cLog.Warning("Can't convert to NationalLanguageSupport type:" + sL);
                    }
                }
                catch (Exception e)
                {
                    cLog.Warning("Convert Exception on NationalLanguageSupport:" + e.Message);
                }
            }
            public override string ToString()
            {
                return sLanguage;
            }
            /// <summary>
            /// Widens the stored ushort. cClientSettings.sParameters appends this number to the
            /// client parameters.
            /// </summary>
            public uint ToInt()
            {
                return nNationalLanguageSupport;
            }
        }
        /// <summary>
        /// This placeholder in the notes URL is replaced by an ISO language string.
        /// </summary>
        private const string m_sLanguageTemplate = "{language}";
        public const string m_sMetaLanguage = "English";
        public const string m_sMetaRootLanguageFolder = "Localization";
        
        private static string m_sPatchURL = "";
        private static string m_sNotesURL = "";

        public static string PatchURL
        {
            get { return m_sPatchURL; }
            set { m_sPatchURL = value; }
        }

        public static string NotesURL
        {
            get
            {
                try
                {
                    // Example: a language named "French" gives "LANG_FRENCH". That string must
                    // parse as an etPrimeLang name and then be a key in the mapping table.
                    string sLanguageTemplate = "LANG_" + Language.ToString().ToUpper().Trim();
                    cLanguageIdentifier.etPrimeLang etLangPrime = cLanguageIdentifier.etPrimeLang.LANG_USER_DEFAULT;
                    if (cConvertType.TryParseEnum<cLanguageIdentifier.etPrimeLang>(sLanguageTemplate, out etLangPrime))
                    {
                        string sLanguageISO = "";
                        if (m_dicLanguageMappingTable.TryGetValue(etLangPrime, out sLanguageISO))
                        {
                            // With a NotesURL of "notes/{language}" and a mapping to "fr-FR", this
                            // returns "notes/fr-FR". A URL without the placeholder comes back
                            // unchanged.
                            return m_sNotesURL.Replace(m_sLanguageTemplate, sLanguageISO);
                        }
                    }
                }
                catch (Exception e)
                {
                    cLog.WarningWithStackFrame(e.Message);
                }
                // Reached when the name does not parse, the table lacks the language, or an
                // exception was logged. The placeholder then becomes "en-US".
                return m_sNotesURL.Replace(m_sLanguageTemplate, "en-US");
            }
            set { m_sNotesURL = value; }
        }

        private static tLanguagePair m_Language = new tLanguagePair();

        public static tLanguagePair Language
        {
            get
            {
                return m_Language;
            }
        }

        /// <summary>
        /// Absent attributes keep their current values, so a repeated call only overrides what the
        /// element actually names.
        /// </summary>
        internal static void LoadEnvironment(XmlReader reader)
        {
            SetAttributeValue(reader.GetAttribute("PatchURL"), ref m_sPatchURL);
            SetAttributeValue(reader.GetAttribute("NotesURL"), ref m_sNotesURL);

            SetAttributeValue(reader.GetAttribute("CrashReportURL"), ref m_sCrashReportURL);
            SetAttributeValue(reader.GetAttribute("CrashReportReporter"), ref m_sCrashReportReporter);

            SetAttributeValue(reader.GetAttribute("LogReportEnabled"), ref m_bLogReportEnabled);
            SetAttributeValue(reader.GetAttribute("LogReportURL"), ref m_sLogReportURL);
            SetAttributeValue(reader.GetAttribute("LogReportReporter"), ref m_sLogReportReporter);
        }

        internal static void Load(XmlReader reader)
        {
            SetAttributeValue(reader.GetAttribute("ClientSettings"), ref m_sClientSettings);
            SetAttributeValue(reader.GetAttribute("HttpTimeout"), ref m_nHttpTimeout);
            SetAttributeValue(reader.GetAttribute("HttpReadWriteTimeout"), ref m_nHttpReadWriteTimeout);
            SetAttributeValue(reader.GetAttribute("HttpKeepAlive"), ref m_bHttpKeepAlive);
            SetAttributeValue(reader.GetAttribute("HttpMaxAttempts"), ref m_nHttpMaxAttempts);
            SetAttributeValue(reader.GetAttribute("CheckDownloadedFiles"), ref m_bCheckDownloadedFiles);
        }
        /// <summary>
        /// Only the attribute values are used. Each value must convert to etPrimeLangISO and then
        /// to etPrimeLang, and the ISO text is stored under that etPrimeLang, so the attribute
        /// names written by SaveLanguageMappingTable are ignored when reading. If two values
        /// convert to the same etPrimeLang, the later one is kept.
        /// </summary>
        internal static void LoadLanguageMappingTable(XmlReader reader)
        {
            try
            {
                for (int i = 0; i < reader.AttributeCount; i++)
                {
                    string sISOLanguage = reader.GetAttribute(i);

                    cLanguageIdentifier.etPrimeLangISO etLangISO = new cLanguageIdentifier.etPrimeLangISO();
                    if (cLanguageIdentifier.Convert(sISOLanguage, out etLangISO))
                    {
                        cLanguageIdentifier.etPrimeLang  etLangPrime = new cLanguageIdentifier.etPrimeLang();
                        if (cLanguageIdentifier.Convert(etLangISO, out etLangPrime))
                        {
                            m_dicLanguageMappingTable[etLangPrime] = sISOLanguage;
                            continue;
                        }
                    }
                    // GetAttribute(i) does not move the reader, so reader.Name here is the
                    // element's name.
                    cLog.Warning("Failed to Load " + reader.Name + ":" + sISOLanguage);
                }
            }
            catch (Exception e)
            {
                // An exception ends the loop, so attributes after the failing one are not read.
                cLog.Warning(e.Message);
            }
        }

        /// <summary>
        /// Writes a Launcher root with one EnvironmentSettings element carrying the attributes
        /// LoadEnvironment reads. Any exception is logged and turns into a false result.
        /// </summary>
        internal static bool SaveEnvironment(string sFilename)
        {
            try
            {
                XmlWriterSettings settings = new XmlWriterSettings();
                settings.NewLineOnAttributes = true;
                settings.Indent = true;

                using (XmlWriter writer = XmlWriter.Create(sFilename, settings))
                {
                    writer.WriteStartDocument();
                    writer.WriteStartElement("Launcher");
                    writer.WriteStartElement("EnvironmentSettings");
                    writer.WriteAttributeString("PatchURL", m_sPatchURL);
                    writer.WriteAttributeString("NotesURL", m_sNotesURL);
                    writer.WriteAttributeString("CrashReportURL", m_sCrashReportURL);
                    writer.WriteAttributeString("CrashReportReporter", m_sCrashReportReporter);

                    writer.WriteAttributeString("LogReportEnabled", m_bLogReportEnabled.ToString());
                    writer.WriteAttributeString("LogReportURL", m_sLogReportURL);
                    writer.WriteAttributeString("LogReportReporter", m_sLogReportReporter);
                    writer.WriteEndElement();
                    writer.WriteEndElement();
                    writer.WriteEndDocument();
                }
            }
            catch (Exception e)
            {
                cLog.Warning(e.ToString());
                return false;
            }
            return true;
        }

        /// <summary>
        /// Writes Settings and then LanguageMappingTable as siblings under Launcher. Numbers and
        /// bools are written with ToString, which the Parse calls in the SetAttributeValue
        /// overloads read back.
        /// </summary>
        internal static bool Save(string sFilename)
        {
            try
            {
                XmlWriterSettings settings = new XmlWriterSettings();
                settings.NewLineOnAttributes = true;
                settings.Indent = true;

                using (XmlWriter writer = XmlWriter.Create(sFilename, settings))                {
                    writer.WriteStartDocument();
                    writer.WriteStartElement("Launcher");
                    writer.WriteStartElement("Settings");
                    writer.WriteAttributeString("ClientSettings", m_sClientSettings);
                    writer.WriteAttributeString("HttpTimeout", m_nHttpTimeout.ToString());
                    writer.WriteAttributeString("HttpReadWriteTimeout", m_nHttpReadWriteTimeout.ToString());
                    writer.WriteAttributeString("HttpKeepAlive", m_bHttpKeepAlive.ToString());
                    writer.WriteAttributeString("HttpMaxAttempts", m_nHttpMaxAttempts.ToString());
                    writer.WriteAttributeString("CheckDownloadedFiles", m_bCheckDownloadedFiles.ToString());
                    writer.WriteEndElement();
                    SaveLanguageMappingTable(writer);
                    writer.WriteEndElement();
                    writer.WriteEndDocument();
                }
            }
            catch (Exception e)
            {
                cLog.Warning(e.ToString());
                return false;
            }
            return true;
        }
        private static void SaveLanguageMappingTable(XmlWriter xmlwriter)
        {
            try
            {
                xmlwriter.WriteStartElement("LanguageMappingTable");
                foreach (KeyValuePair <cLanguageIdentifier.etPrimeLang, string>  kv in m_dicLanguageMappingTable)
                {
                    // Attribute names drop the "LANG_" prefix, so a key named LANG_FRENCH would be
                    // written as FRENCH, with the ISO string as its value.
                    xmlwriter.WriteAttributeString(kv.Key.ToString().Replace("LANG_", ""), kv.Value);
                }
                xmlwriter.WriteEndElement();
            }
            catch (Exception e)
            {
                cLog.Warning(e.Message);
            }
        }

        public static string m_sCrashReportURL = "";
        public static string m_sCrashReportReporter = "";

        public static bool m_bLogReportEnabled = false;
        public static string m_sLogReportURL = "";
        public static string m_sLogReportReporter = "";

        /// <summary>
        /// This path is relative to cGlobals.GetParentDir(); LoadGameClientExecutePath joins the
        /// two.
        /// </summary>
        public static string m_sClientSettings = "Binaries\\client.config";

        /// <summary>
        /// The defaults are 100000 and 300000. They are replaced by the HttpTimeout and
        /// HttpReadWriteTimeout attributes when those are present.
        /// </summary>
        public static int m_nHttpTimeout = 100 * 1000;
        public static int m_nHttpReadWriteTimeout = 300 * 1000;
        public static bool m_bHttpKeepAlive = true;
        public static int m_nHttpMaxAttempts = 100;
        public static bool m_bCheckDownloadedFiles = true;


        /// <summary>
        /// Keyed by etPrimeLang. LoadLanguageMappingTable fills it, and NotesURL and
        /// SaveLanguageMappingTable read it. The 10 is only an initial capacity.
        /// </summary>
        private static Dictionary<cLanguageIdentifier.etPrimeLang, string> m_dicLanguageMappingTable = new Dictionary<cLanguageIdentifier.etPrimeLang, string>(10);
    }

    class cClientSettings : cSettings
    {
        private static string m_sExecute = "Binaries\\USER-CYREVIAGame_USE_ME.exe";
        private static string m_sParams = "-user_build_simulation -StatsGC -NoSendStaleStats -pktlag=0";

        public static string sExecute
        {
            get { return m_sExecute; }
        }

        /// <summary>
        /// With the defaults, this yields the stored params followed by " -language=1033". The
        /// value passed is the shared language's number, not its name.
        /// </summary>
        public static string sParameters
        {
            get {  return m_sParams + " -language=" + cPatcherSettings.Language.ToInt(); }
        }

        internal static void Load(XmlReader reader)
        {
            SetAttributeValue(reader.GetAttribute("Exe"), ref m_sExecute);
            SetAttributeValue(reader.GetAttribute("Params"), ref m_sParams);
        }

        /// <summary>
        /// Writes the same Exe and Params attributes that Load reads, under Launcher/Settings.
        /// </summary>
        private static bool Save(string sFilename)
        {
            try
            {
                XmlWriterSettings settings = new XmlWriterSettings();
                settings.NewLineOnAttributes = true;
                settings.Indent = true;

                using (XmlWriter writer = XmlWriter.Create(sFilename, settings))
                {
                    writer.WriteStartDocument();
                    writer.WriteStartElement("Launcher");
                    writer.WriteStartElement("Settings");
                    writer.WriteAttributeString("Exe", m_sExecute);
                    writer.WriteAttributeString("Params", m_sParams);
                    writer.WriteEndElement();
                    writer.WriteEndElement();
                    writer.WriteEndDocument();
                }
            }
            catch (Exception e)
            {
                cLog.Warning(e.ToString());
                return false;
            }
            return true;
        }

        public static void LoadGameClientExecutePath()
        {
            // With the default m_sClientSettings, the path is the parent directory, a separator,
            // then Binaries\client.config.
            string sGameClientSetting = cGlobals.GetParentDir() + Path.DirectorySeparatorChar + cPatcherSettings.m_sClientSettings;
            Dictionary<string, cGlobals.sFunctor> xmladapter = new Dictionary<string, cGlobals.sFunctor>(1);
            // Registers Load under the element name "Settings" in the table handed to
            // cGlobals.LoadXml. Load reads only the Exe and Params attributes.
            xmladapter["Settings"] = new cGlobals.sFunctor(new cGlobals.InterfaceXmlDelegate(Load));

            cGlobals.LoadXml(sGameClientSetting, ref xmladapter);
        }
    }
}
