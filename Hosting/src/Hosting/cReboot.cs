/*
 * Keeps, in static state for the life of the process, whether a reboot has been requested and the
 * name and version of the installer that last asked. SetInfo sets the flag, and nothing here
 * clears it.
 */
namespace Hosting
{
    class cReboot
    {
        private class cInfo
        {
            public bool m_bHasReboot = false;
            public string m_strLastInstallerName = "";
            public string m_strLastInstallerVersion = "";
        }

        private static cInfo m_Info = new cInfo();

        public static void SetInfo(string installerName, string installerVersion)
        {
            m_Info.m_bHasReboot = true;
            m_Info.m_strLastInstallerName = installerName;
            m_Info.m_strLastInstallerVersion = installerVersion;
        }

        /// <summary>
        /// Gives empty strings until SetInfo runs.
        /// </summary>
        public static void GetInfo(out string installerName, out string installerVersion)
        {
            installerName = m_Info.m_strLastInstallerName;
            installerVersion = m_Info.m_strLastInstallerVersion;
        }

        public static bool HasReboot()
        {
            return m_Info.m_bHasReboot;
        }
    }           
}
