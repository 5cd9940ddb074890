/*
 * Base for installers that run an external setup program and report its progress through events.
 * Subclasses decide whether the product is present, whether it may be installed, and how the setup
 * exit code maps to an InstallationResult. Install launches the setup with the stored options and
 * blocks until it exits. It raises Started, then Finished with the mapped result, or Error if
 * anything in that sequence throws. FindKey gives subclasses a check for whether a key exists
 * under HKEY_LOCAL_MACHINE.
 */
using System;
using Microsoft.Win32;
using System.Diagnostics;

namespace TPI
{
    public abstract class ThirdPartyInstaller : IThirdPartyInstaller
    {
        private string m_name;
        private string m_version;
        private string m_commandLineOptions;
        
        public abstract bool IsInstalled();

        public abstract bool CanInstall(out string reason);
        
        /// <summary>
        /// Called with the exit code of the setup process once the process has ended.
        /// </summary>
        protected abstract InstallationResult GetInstallationResult(int returningCode);
        
        public ThirdPartyInstaller(string name, string version, string commandLineOptions)
        {
            m_name = name;
            m_version = version;
            m_commandLineOptions = commandLineOptions;
        }
        
        public string Name
        {
            get
            {
                return m_name;
            }
        }
        
        public string Version
        {
            get
            {
                return m_version;
            }
        }
        
        /// <summary>
        /// Runs synchronously on the caller's thread. Because the events are raised inside the try
        /// block, an exception thrown by a Started or Finished handler is also reported through
        /// InstallationError.
        /// </summary>
        public void Install(string setupFile)
        {            
            try
            {
                using (Process process = new Process())
                {
                    process.StartInfo.FileName = setupFile;
                    process.StartInfo.Arguments = m_commandLineOptions;
                    process.StartInfo.CreateNoWindow = true;
                    process.StartInfo.ErrorDialog = false;
                    // Shell execution is off, so setupFile must name an executable file, not a
                    // document associated with one.
                    process.StartInfo.UseShellExecute = false;
                    process.EnableRaisingEvents = true;
                              
                    process.Start();
                    OnStarted();
                    process.WaitForExit();                        
                    OnFinished(GetInstallationResult(process.ExitCode));
                }
             }
             catch (System.Exception exception)
             {
                OnError(exception);
             }            
        }

        public event EventHandler<InstallationStartedEventArgs> InstallationStarted;
        public event EventHandler<InstallationFinishedEventArgs> InstallationFinished;
        public event EventHandler<InstallationErrorEventArgs> InstallationError;
        
        protected void OnStarted()
        {
            if (InstallationStarted != null)
            {
                InstallationStarted(this, new InstallationStartedEventArgs(m_name, m_version));
            }
        }
        
        protected void OnFinished(InstallationResult installationResult)
        {
            if (InstallationFinished != null)
            {
                InstallationFinished(this, new InstallationFinishedEventArgs(m_name, m_version, installationResult));
            }
        }
                
        protected void OnError(Exception exception)
        {
            if (InstallationError != null)
            {
                InstallationError(this, new InstallationErrorEventArgs(m_name, m_version, exception));
            }
        }
        
        /// <summary>
        /// Returns true only when the subkey opens. An exception, such as denied access, raises
        /// InstallationError and yields false.
        /// </summary>
        protected bool FindKey(String key)
        {
            try
            {
                using (RegistryKey registryKey = Registry.LocalMachine.OpenSubKey(key))
                {
                    return (registryKey == null) ? false : true;
                }
            }
            catch (Exception exception)
            {
                OnError(exception);
                return false;
            }
        }
    }
}
