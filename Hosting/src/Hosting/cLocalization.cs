/*
 * Holds two process-wide static tables: localized strings, and the languages found as subfolders
 * under a root folder, each table keyed by an upper-cased, underscore-for-space key. FileLoad
 * scans the subfolders and snapshots the current strings into m_strLocalizationOld through
 * Destroy. It then rebuilds the language table and loads the meta language file before the chosen
 * one, so the chosen language's entries overwrite the shared keys. Each file is read through
 * cGlobals.LoadXml with Load(XmlReader) registered for the StringTable element, and every
 * attribute there becomes one entry. ExchangeWords uses the old snapshot against the new table to
 * rewrite text still showing the previous language's strings, and FileSave writes the live table
 * back as sorted attributes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Xml;
using System.Windows.Forms;
using Hosting;

namespace Hosting
{
    /**
     * xml로 된 컨텐츠 파일을 로딩하고 있으면 string debug=DEBUG; 이런 식으로 나옴
     * 따라서 attribute 방식으로 변경함 <MESSAGE debug="DEBUG" />
     */
    public class cLocalization : cSettings
    {
        /**
         * Release 함수 호출전 변수 활용
         * value로 key를 찾지 않으므로 map 대신 hash로 변경함.
         */
        private static Dictionary<string, string> m_strLocalization = new Dictionary<string, string>(nPreAllocSize);
        /// <summary>
        /// Maps an upper-cased language key to the folder name as found on disk, since InitLanguage
        /// passes the same name as both key and value.
        /// </summary>
        private static Dictionary<string, string> m_strLanguage = new Dictionary<string, string>(10);
        /// <summary>
        /// Initial capacity of the string table; being const it is usable in the static field
        /// initializer above.
        /// </summary>
        private const ushort nPreAllocSize = 2000;
        /// <summary>
        /// Written as an XML comment at the top of every saved file.
        /// </summary>
        private const string m_strXmlComment = "KEY=\"VALUE\"\r\n        KEY: reference unique key\r\n        VALUE: localize sentence";
        private const string m_strXmlTitle = "Localization";
        /// <summary>
        /// Name of the element whose attributes hold the entries; Load registers its handler under
        /// this name and Save writes it inside the Localization root.
        /// </summary>
        private const string m_strXmlSubTitle = "StringTable";

        /** 
         * 로드하기전 예전 값들을 저장한다.
         * 캐쉬 단계에서 교체하면 len 순으로 정렬을 해도 다 바뀔 우려가 있여 이를 개선한다.
         */
        private static Dictionary<string, string> m_strLocalizationOld = null;

        /** 
         * add key:value, reference unique key, localize sentence
         * 이미 존재하여도 사전 순으로 마지막 값이 덮어 씀
         */
        public static void Add(string strKey, string strValue)
        {
            // The key is normalized in AddDic, and a repeated key keeps the last value added.
            AddDic(ref m_strLocalization, strKey, strValue);
        }

        public static void AddLanguage(string strKey, string strValue)
        {
            AddDic(ref m_strLanguage, strKey, strValue);
        }

        public static string Get(string strKey)
        {
            // On a miss this returns the caller's key unchanged, so untranslated keys show as
            // themselves.
            return GetDic(ref m_strLocalization, strKey);
        }

        public static string GetLanguage(string strKey)
        {
            return GetDic(ref m_strLanguage, strKey);
        }

        /**
         * 키 이름 순으로 정렬하여 랜던 접근
         */
        public static string GetLanguage(int nKeyIndex)
        {
            // Keys are copied and sorted on every call so a given index always maps to the same
            // language; the result is the upper-cased key, not the folder name.
            List<string> n = new List<string>(m_strLanguage.Keys);
            n.Sort();

            // Modulo wraps large indices, e.g. with 3 languages index 4 yields sorted[1]; callers
            // must ensure the table is not empty, as GetLanguageRandom does.
            return n[(nKeyIndex % n.Count)];
        }

        public static bool IsExistLanguase(string sLanguage)
        {
            if (null == sLanguage)
            {
                return false;
            }

            foreach (KeyValuePair<string, string > lang in m_strLanguage)
            {
                // Both sides are upper-cased, so any casing of the argument matches the stored
                // keys.
                if (lang.Key.ToUpper() == sLanguage.ToUpper())
                {
                    return true;
                }
            }

            return false;
        }

        public static int GetLanguageCount()
        {
            return m_strLanguage.Count;
        }

        public static string GetLanguageRandom(string sMetaLanguage)
        {
            // With no languages loaded the meta language is returned, which also keeps GetLanguage
            // away from a modulo by zero.
            if (0 >= m_strLanguage.Count)
            {
                return sMetaLanguage;
            }

            // Next(Count) yields 0..Count-1, so the modulo in GetLanguage leaves the index
            // unchanged.
            Random r = new Random();
            return GetLanguage(r.Next(m_strLanguage.Count));
        }

        private static List<string> GetListLanguage(string sMetaRootLanguageFolder)
        {
            /// 디렉토리 접속 확인
            string sSearch = cGlobals.APPLICATION_DIRECTORY + Path.DirectorySeparatorChar + sMetaRootLanguageFolder;
            List<string> lsLanguage = new List<string>(10);
            if (Directory.Exists(sSearch))
            {
                /// Directory is exist?
                string[] LanguagePaths = Directory.GetDirectories(sSearch);

                foreach (string LangaugePath in LanguagePaths)
                {
                    // Extracts the last path segment: for "C:\App\Lang\ko" the parent is
                    // "C:\App\Lang", the remainder "\ko", and dropping one separator leaves "ko".
                    string sDir = Path.GetDirectoryName(LangaugePath);
                    string sPath = LangaugePath.Substring(sDir.Length);
                    string sLanguage = sPath.Substring((Path.DirectorySeparatorChar).ToString().Length);

                    string sLocFile = GetLocalizationFileName(sLanguage);
                    string sLocPath = cGlobals.APPLICATION_DIRECTORY + Path.DirectorySeparatorChar + sMetaRootLanguageFolder + Path.DirectorySeparatorChar + sLanguage + Path.DirectorySeparatorChar + sLocFile;
                    // A subfolder counts as a language only if it holds the file named by
                    // GetLocalizationFileName for that language.
                    if (File.Exists(sLocPath))
                    {
                        lsLanguage.Add(sLanguage);
                    }
                }
            }

            return lsLanguage;
        }

        /// <summary>
        /// folder path parsing
        /// GetFileName(Path.GetDirectoryName())
        /// </summary>
        public static void InitLanguage(string sMetaRootLanguageFolder)
        {
            try
            {
                // Cleared first so languages whose folder or file has disappeared since the last
                // scan are dropped.
                m_strLanguage.Clear();

                /// 디렉토리 접속 확인
                string sSearch = cGlobals.APPLICATION_DIRECTORY + Path.DirectorySeparatorChar + sMetaRootLanguageFolder;
                List<string> lsLanguage = GetListLanguage(sMetaRootLanguageFolder);

                // Stored with the original folder name as value, so the on-disk casing stays
                // available.
                foreach (string kv in lsLanguage)
                    AddLanguage(kv, kv);
            }
            catch (Exception ex)
            {
                cLog.WarningWithStackFrame(ex.Message);
            }
        }

        public static void FileLoad(string sMetaRootLanguageFolder, string sMetaLanguage, string sLanguage)
        {
            /// 디렉토리 접속 확인
            List<string> lsLanguage = GetListLanguage(sMetaRootLanguageFolder);
            // When no language folder qualifies, nothing is touched: the current strings and the
            // old snapshot both stay as they were. Otherwise Destroy runs before any loading so
            // the snapshot holds the previous strings that ExchangeWords needs.
            if (0 < lsLanguage.Count)
            {
                /// Release가 성공하면 변경된게 있단 소리이므로 해당 언어에 의한 변경이 발생하면
                Destroy();

                InitLanguage(sMetaRootLanguageFolder);
                // The meta language is loaded first as the base; loading the chosen language
                // second overwrites only the keys it defines, so missing translations keep the
                // meta text.
                Load(sMetaRootLanguageFolder, sMetaLanguage);
                if (sMetaLanguage != sLanguage)
                {
                    Load(sMetaRootLanguageFolder, sLanguage);
                }
            }
        }

        public static void FileSave(string sMetaRootLanguageFolder, string sLanguage)
        {
            try
            {
                // The folder is created if missing, and an existing file is moved aside to a
                // ".old" name before writing.
                string sLocFile = GetLocalizationFileName(sLanguage);
                string sLocFolder = cGlobals.APPLICATION_DIRECTORY + Path.DirectorySeparatorChar + sMetaRootLanguageFolder + Path.DirectorySeparatorChar + sLanguage;
                if (false == Directory.Exists(sLocFolder))
                {
                    Directory.CreateDirectory(sLocFolder);
                }
                string sLocPath = sLocFolder + Path.DirectorySeparatorChar + sLocFile;

                if (File.Exists(sLocPath))
                {
                    cGlobals.MoveFile(sLocPath, sLocPath + ".old", true);
                }

                // Writes the whole live table; sLanguage only chooses the destination path, not
                // which entries are saved.
                Save(sLocPath);
            }
            catch (Exception ex)
            {
                cLog.WarningWithStackFrame(ex.Message);
            }
        }

        /**
         * 디버깅용 함수
         * 파일에 저장하지는 않지만 지문을 로딩하고 str 순으로 정렬 하여 출력한다.
         * @return
         */
        public static void Print()
        {
            // Sorted so the log lists entries in key order.
            List<string> lsStrLocalizationKey = new List<string>(m_strLocalization.Keys);
            lsStrLocalizationKey.Sort();

            cLog.Write("\nPrint Localization [key] = [value]");
            foreach (string sKey in lsStrLocalizationKey)
            {
                cLog.Write("\t" + sKey + "=" + m_strLocalization[sKey]);
            }
        }

        /**
         * LocalizationOld로 RealizationNew간 비교 수행.
         * 교체해 주어 리턴함.
         */
        public static string ExchangeWords(string strOri)
        {
            string strResult = strOri;
            try
            {
                // Before the first FileLoad that found languages there is no snapshot, and the
                // input is returned unchanged.
                if (null != m_strLocalizationOld)
                {
                    List<string> ls = new List<string>(m_strLocalization.Keys);
                    // Order matters because each Replace works on the output of the previous ones;
                    // e.g. replacing an old "Save" before an old "Save All" would leave "Save All"
                    // unmatchable.
                    ls.Sort(cGlobals.CompareExchangeWordsByLengthDesc);
                    foreach (string key in ls)
                    {
                        // An empty old value has nothing to find, and Replace would throw on it.
                        if (m_strLocalizationOld.ContainsKey(key) && 0 < m_strLocalizationOld[key].Length)
                        {
                            strResult = strResult.Replace(m_strLocalizationOld[key], m_strLocalization[key]);
                        }
                    }
                    // Logs only when at least one replacement changed the text.
                    if (strOri != strResult)
                    {
                        cLog.Write("ExchangeWords:RESULT:" + strOri + "=" + strResult);
                    }
                }
            }
            catch (Exception ex)
            {
                cLog.WarningWithStackFrame(ex.Message);
            }

            // On an exception this returns the text with whatever replacements were already
            // applied.
            return strResult;
        }

        /// 릴리즈 함수
        private static void Destroy()
        {
            // A copy is taken because the next line clears the live table that ExchangeWords will
            // compare against.
            m_strLocalizationOld = new Dictionary<string, string>(m_strLocalization);
            m_strLocalization.Clear();
        }

        /** 
         * dictionary add, dic 레퍼런스로 넘김
         * hash는 정렬 필요 없음, 대문자 변환
         * add key:value, reference unique key, localize sentence
         * 이미 존재하여도 사전 순으로 마지막 값이 덮어 씀
         */
        private static void AddDic(ref Dictionary<string, string> dic, string strKey, string strValue)
        {
            try
            {
                // Normalization shared with GetDic, e.g. "Main menu" becomes "MAIN_MENU"; a null
                // key throws here and is only logged, adding nothing.
                strKey = strKey.Replace(" ", "_");
                strKey = strKey.ToUpper();

                // The indexer overwrites an existing key where Dictionary.Add would throw.
                dic[strKey] = strValue;
            }
            catch (Exception ex)
            {
                cLog.WarningWithStackFrame(ex.Message);
            }
        }

        /**
         * 대문자 미 변환
         */
        private static string GetDic(ref Dictionary<string, string> dic, string strKey)
        {
            // Stays empty if the key is null, because the exception occurs before the lookup.
            string strReturn = "";
            try
            {
                string strOri = strKey;
                strKey = strKey.Replace(" ", "_");
                strKey = strKey.ToUpper();

                // TryGetValue sets strReturn to null on a miss, so the next line must restore the
                // original key.
                if (!dic.TryGetValue(strKey, out strReturn))
                {
                    strReturn = strOri;
                }
            }
            catch (Exception ex)
            {
                cLog.WarningWithStackFrame(ex.Message);
            }

            return strReturn;
        }

        /// <summary>
        /// xml load callback 하여 정리된 정보를 load key / value 변환함
        /// </summary>
        /// <param name="reader"></param>
        private static void Load(XmlReader reader)
        {
            try
            {
                // MoveToContent skips whitespace and comments so the reader sits on the element
                // itself.
                if (XmlNodeType.Element == reader.MoveToContent())
                {
                    if (reader.HasAttributes)
                    {
                        for (int i = 0; i < reader.AttributeCount; ++i)
                        {
                            reader.MoveToAttribute(i);
                            // Every attribute becomes one entry, with its name normalized by Add;
                            // child content of the element is not read.
                            Add(reader.Name, reader.Value);
                        }

                        // Returns the reader from the last attribute to the element node.
                        reader.MoveToElement(); /// rollback position
                    }
                }
                else
                {
                    cLog.Warning(reader.Name + "is not a " + XmlNodeType.Element.ToString() + ": " + reader.NodeType.ToString());
                }
            }
            catch (Exception ex)
            {
                cLog.Warning(ex.ToString());
            }
        }

        /// <summary>
        /// save value
        /// </summary>
        /// <param name="sFilename"></param>
        private static void Save(string sFilename)
        {

            try
            {
                XmlWriterSettings xmlw = new XmlWriterSettings();
                //* comment를 적절한 곳에 넣고 indent를 true로 설정함.
                //* N등식 꼴 indent true 시 "v = k;"가 " v" "   =" "k;"꼴이 되어 강제로 한줄에 적혀지게 바꿔줌.
                xmlw.Indent = true;
                // Puts each attribute, i.e. each entry, on its own line.
                xmlw.NewLineOnAttributes = true;
                xmlw.Encoding = System.Text.Encoding.UTF8;

                List<string> ls = new List<string>(m_strLocalization.Keys);
                // Sorted so the file lists entries in key order.
                ls.Sort();

                using (XmlWriter writer = XmlWriter.Create(sFilename, xmlw))
                {
                    writer.WriteStartDocument();
                    //* comment로 title(root node의 첫째 node)을 제외 시키기때문에 title 과 comment의 순서를 변경들 해도 load에 이상 없음
                    writer.WriteComment(m_strXmlComment);
                    writer.WriteStartElement(m_strXmlTitle);
                    //* =를 기준으로 indent를 true 시킬때 강제 한줄에 적혀지게 바꿔주기 위해 변수로 따로 뺌
                    writer.WriteStartElement(m_strXmlSubTitle);

                    foreach (string key in ls)
                    {
                        string value = m_strLocalization[key];
                        // Keys are written in their normalized upper-case form, so a saved file
                        // reloads to the same keys.
                        writer.WriteAttributeString(key, value);
                    }

                    // Closes StringTable, then the Localization root.
                    writer.WriteEndElement();
                    writer.WriteEndElement();
                    writer.WriteEndDocument();
                }
            }
            catch (Exception ex)
            {
                cLog.WarningWithStackFrame(ex.ToString());
            }
        }

        private static void Load(string sMetaRootLanguageFolder, string sLanguage)
        {
            string sLocFile = GetLocalizationFileName(sLanguage);
            string sPath = cGlobals.APPLICATION_DIRECTORY + Path.DirectorySeparatorChar + sMetaRootLanguageFolder + Path.DirectorySeparatorChar + sLanguage + Path.DirectorySeparatorChar + sLocFile;

            Dictionary<string, cGlobals.sFunctor> functorSetting = new Dictionary<string, cGlobals.sFunctor>(2);
            // The XmlReader overload is chosen here by the delegate type and becomes the handler
            // for StringTable elements.
            functorSetting[m_strXmlSubTitle] = new cGlobals.sFunctor(cLocalization.Load);
            cGlobals.LoadXml(sPath, ref functorSetting);
        }

        /**
         * filename
         */
        public static string GetLocalizationFileName(string sLanguage)
        {
            // For an application name "Host.exe" and language "ko" this yields "Host.ko.xml";
            // GetFileNameWithoutExtension drops any directory and the extension.
            string sFileNameOnlyTemp = Path.GetFileNameWithoutExtension(cGlobals.APPLICATION_NAME); // C# 프로세스 이름
            return sFileNameOnlyTemp + "." + sLanguage + ".xml";
        }
    }
}
