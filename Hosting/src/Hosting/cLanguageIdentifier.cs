using System;

namespace Hosting
{
    /// <summary>
    /// The languages the launcher knows, by name, Windows language id (LCID) and ISO name. The
    /// tables below are kept in the order of the two enums.
    /// </summary>
    public static class cLanguageIdentifier
    {
        public enum etPrimeLang { LANG_ENGLISH, LANG_FRENCH, LANG_GERMAN, LANG_ITALIAN, LANG_RUSSIAN, LANG_SPANISH, LANG_USER_DEFAULT }

        /// <summary>
        /// ISO names with '_' for '-', since '-' is no enum character: en_US stands for "en-US".
        /// </summary>
        public enum etPrimeLangISO { en_US, fr_FR, de_DE, it_IT, ru_RU, es_ES }

        private static readonly string[] m_aNames = { "English", "French", "German", "Italian", "Russian", "Spanish" };
        private static readonly ushort[] m_aLCID = { 1033, 1036, 1031, 1040, 1049, 3082 };

        public static bool Convert(string sISO, out etPrimeLangISO etISO)
        {
            return Enum.TryParse(sISO.Replace('-', '_'), true, out etISO) && Enum.IsDefined(typeof(etPrimeLangISO), etISO);
        }

        public static bool Convert(etPrimeLangISO etISO, out etPrimeLang etPrime)
        {
            etPrime = (etPrimeLang)(int)etISO;
            return Enum.IsDefined(typeof(etPrimeLangISO), etISO);
        }

        /// <summary>
        /// The LCID of a language name, in any case; 0 when the name is unknown.
        /// </summary>
        public static ushort ConvertLanguage(string sLanguage)
        {
            int i = Array.FindIndex(m_aNames, s => 0 == string.Compare(s, sLanguage, true));
            return (ushort)(0 > i ? 0 : m_aLCID[i]);
        }

        /// <summary>
        /// The language name of an LCID; null when the id is unknown.
        /// </summary>
        public static string ConvertLanguage(ushort nLCID)
        {
            int i = Array.IndexOf(m_aLCID, nLCID);
            return 0 > i ? null : m_aNames[i];
        }
    }
}
