/*
 * Opens a fixed web page through the shell and records in an installation registry value that it
 * was shown. Callers can then ask whether it was shown this session, in any session, or whether
 * the registry write failed to stick.
 */
using System;

namespace Hosting
{
    class FacebookPopup
    {
        public bool HasBeenShownThisSession { get; private set; }

        public bool HasBeenShownEver
        {
            get { return RegistryRead(); }
            set
            {
                // This flag only ever turns true here; writing false leaves the session flag as it
                // was.
                HasBeenShownThisSession |= value;
                RegistryWrite(value.ToString());
            }
        }

        public bool RegistryWriteFailedThisSession
        {
            get
            {
                // Don't read the registry to avoid it creating the value if it failed to write
                return HasBeenShownThisSession ? !RegistryRead() : false;
            }
        }

        public void Show()
        {
            try
            {
                System.Diagnostics.Process.Start(url);
            }
            catch (Exception e)
            {
                cLog.Warning(this.GetType().Name + " exception: " + e.ToString());
            }
            finally
            {
                // Done in finally so the page counts as shown even when launching it threw.
                HasBeenShownEver = true;
            }
        }

        bool RegistryRead()
        {
            var result = CYREVIAInstallationRegistry.GetRegistryValue(registryName);
            return result != null ? result == Boolean.TrueString : false;
        }

        void RegistryWrite(string value)
        {
            CYREVIAInstallationRegistry.SetRegistryValue(registryName, value);
        }

        const string registryName = "SocialPopupWasShown";
        const string url = "http://www.launcherportal.example/launchers/cyrevia/fblaunch.php";
    }
}
