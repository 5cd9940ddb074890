/*
 * Holds file-manifest records read from XML attributes and tracks how each file fared during
 * patching. cXmlElement copies six attributes from the reader's current element, using defaults
 * for missing or empty ones, and writes four of them back out. cXmlElementPatching adds a success
 * flag and a stage, and can be built from a plain cXmlElement by copying its six fields.
 * cPatchingHashFiles keys these records by name in a Hashtable and answers counts and lookups
 * filtered by the success flag.
 */
using System;
using System.Xml;
using System.Collections;

namespace Hosting
{
    internal class cXmlElement
    {
        public string m_sFilename;
        public string m_sTimestamp;
        public string m_sSize;
        public string m_sCRC;

        public string m_sDownloadSize;
        public string m_sMD5;

        public cXmlElement()
        {
        }

        /// <summary>
        /// Reads one attribute of the element the reader is on. GetAttribute yields null when the
        /// attribute is absent, so both null and "" fall back to sInitialValue. If the reader
        /// throws, the exception is logged as a warning and sOut stays "" rather than taking the
        /// default.
        /// </summary>
        private void ReadAttribute(ref XmlReader reader, out string sOut, string sAttribute, string sInitialValue)
        {
            sOut = "";
            try
            {
                sOut = reader.GetAttribute(sAttribute);
                if (null == sOut || "" == sOut)
                {
                    sOut = sInitialValue;
                }
            }
            catch (System.Exception ex)
            {
                cLog.Warning(ex.ToString());
            }
        }

        /// <summary>
        /// The reader must be positioned on the element that carries the attributes. Size, CRC,
        /// DownloadSize and MD5 default to "0"; Filename and Timestamp default to "".
        /// </summary>
        public cXmlElement(XmlReader reader)
        {
            ReadAttribute(ref reader, out m_sFilename, "Filename", "");
            ReadAttribute(ref reader, out m_sTimestamp, "Timestamp", "");
            ReadAttribute(ref reader, out m_sSize, "Size", "0");
            ReadAttribute(ref reader, out m_sCRC, "CRC", "0");

            ReadAttribute(ref reader, out m_sDownloadSize, "DownloadSize", "0");
            ReadAttribute(ref reader, out m_sMD5, "MD5", "0");
        }

        /// <summary>
        /// Writes only Filename, Timestamp, Size and CRC. DownloadSize and MD5 are not emitted, so
        /// reading this output back gives them the "0" default.
        /// </summary>
        public void WriteXmlElements(ref XmlWriter writer)
        {
            writer.WriteAttributeString("Filename", this.m_sFilename);
            writer.WriteAttributeString("Timestamp", this.m_sTimestamp);
            writer.WriteAttributeString("Size", this.m_sSize);
            writer.WriteAttributeString("CRC", this.m_sCRC);
        }
    }

    internal class cXmlElementPatching : cXmlElement
    {
        public enum etStatusPatching { NONE, StatusDownload , StatusUnzip, StatusCheck, StatusApply};
        public bool m_bIsSuccess;
        
        public etStatusPatching m_eStatus;

        public cXmlElementPatching()
        {
            this.m_bIsSuccess = false;
            this.m_eStatus = etStatusPatching.NONE;
        }

        /// <summary>
        /// m_bIsSuccess and m_eStatus keep their field defaults, false and NONE, which match what
        /// the parameterless constructor sets.
        /// </summary>
        public cXmlElementPatching(cXmlElement xmlElement)
        {
            this.m_sFilename = xmlElement.m_sFilename;
            this.m_sTimestamp = xmlElement.m_sTimestamp;
            this.m_sSize = xmlElement.m_sSize;
            this.m_sCRC = xmlElement.m_sCRC;
            this.m_sDownloadSize = xmlElement.m_sDownloadSize;
            this.m_sMD5 = xmlElement.m_sMD5;
        }
    }

    internal class cPatchingHashFiles
    {
        /// <summary>
        /// Maps a name to a cXmlElementPatching. Every value must be of that type, because the
        /// counting and filtering members cast each entry.
        /// </summary>
        private Hashtable m_PatchingHashFiles = new Hashtable();

        public cPatchingHashFiles()
        {
        }

        public int Count
        {
            get
            {
                return this.m_PatchingHashFiles.Count;
            }
        }

        /// <summary>
        /// Walks every entry on each call, so the cost grows with the table size.
        /// </summary>
        public int CountSuccess
        {
            get
            {
                int nCount = 0;
                foreach (DictionaryEntry dictionaryEntry in this.m_PatchingHashFiles)
                {
                    if (((cXmlElementPatching)dictionaryEntry.Value).m_bIsSuccess == true)
                    {
                        ++nCount;
                    }
                }
                return nCount;
            }
        }

        /// <summary>
        /// Computed rather than stored: with 5 entries of which 3 succeeded, this returns 5 - 3 =
        /// 2.
        /// </summary>
        public int CountFailed
        {
            get
            {
                return this.Count - this.CountSuccess;
            }
        }

        /// <summary>
        /// Uses the indexer, so adding an existing name replaces its record instead of throwing.
        /// </summary>
        public void Add(string sName, cXmlElementPatching xe)
        {
            this.m_PatchingHashFiles[sName] = xe;
        }

        public void Clear()
        {
            this.m_PatchingHashFiles.Clear();
        }

        /// <summary>
        /// Returns null in two cases: when the name is absent, because the Hashtable indexer yields
        /// null, and when the record's success flag differs from bIsSuccess.
        /// </summary>
        public cXmlElementPatching Get(string sName, bool bIsSuccess)
        {
            cXmlElementPatching element = (cXmlElementPatching)this.m_PatchingHashFiles[sName];

            if (null == element)
            {
                return null;
            }

            return (element.m_bIsSuccess == bIsSuccess) ? element : null;
        }

        /// <summary>
        /// Builds a new Hashtable holding the same record references, so changing a returned record
        /// also changes the one stored here.
        /// </summary>
        public Hashtable Get(bool bIsSuccess)
        {
            Hashtable hashtable = new Hashtable();
            foreach (DictionaryEntry dictionaryEntry in this.m_PatchingHashFiles)
            {
                if (bIsSuccess == ((cXmlElementPatching)dictionaryEntry.Value).m_bIsSuccess)
                {
                    hashtable.Add(dictionaryEntry.Key, dictionaryEntry.Value);
                }
            }
            return hashtable;
        }

        /// <summary>
        /// Sets the stage first, then the flag. For an absent name the cast gives null and the
        /// field access throws NullReferenceException, which is logged as a warning instead of
        /// propagating.
        /// </summary>
        public void Set(string sName, bool bIsSuccess, cXmlElementPatching.etStatusPatching _eStatus)
        {
            try
            {
                ((cXmlElementPatching)this.m_PatchingHashFiles[sName]).m_eStatus = _eStatus;
                this.Set(sName, bIsSuccess);
            }
            catch (Exception ex)
            {
                cLog.Warning(ex.Message);
            }
        }

        /// <summary>
        /// Unlike the three-argument overload, an absent name lets the NullReferenceException reach
        /// the caller.
        /// </summary>
        public void Set(string sName, bool bIsSuccess)
        {
            ((cXmlElementPatching)this.m_PatchingHashFiles[sName]).m_bIsSuccess = bIsSuccess;
        }
    }
}
