/*
 * Defines the argument types passed with deployment workflow events. A start carries how many
 * installers can be deployed, an error carries its exception, and a skipped installation carries
 * the installer's name, version and reason; a finish carries nothing. All derive from
 * DeploymentEventArgs, so one handler type can accept any of them, and each value is set only in
 * its constructor. The #undef followed by #define leaves USE_OUTPUT_DEBUG_STRING defined in this
 * file.
 */
#undef USE_OUTPUT_DEBUG_STRING
#define USE_OUTPUT_DEBUG_STRING
using System;
using System.Management;

namespace TPIManager
{
    public class DeploymentEventArgs : EventArgs
    {
        public DeploymentEventArgs()
            : base()
        {
        }
    }
    
    public class DeploymentStartedEventArgs : DeploymentEventArgs
    {
        private int m_numInstallers;

        public DeploymentStartedEventArgs(int numInstallers) : base() { m_numInstallers = numInstallers; }
        /// <summary>
        /// The number of installers currently deployable.
        /// </summary>
        public int NumInstallers { get { return m_numInstallers; } }
    }

    public class DeploymentFinishedEventArgs : DeploymentEventArgs
    {
        public DeploymentFinishedEventArgs() : base() 
        { 
        }
    }

    /// <summary>
    /// Event that indicated that an error occurred during the deployment
    /// workflow.
    /// </summary>
    public class DeploymentErrorEventArgs: DeploymentEventArgs
    {
        private Exception m_exception;
        public DeploymentErrorEventArgs(Exception exception) : base() { m_exception = exception; }
        public Exception Exception { get { return m_exception; } }
    }


    public class InstallationSkippedEventArgs : DeploymentEventArgs
    {
        private string m_installerName;
        private string m_installerVersion;
        private string m_reason;

        /// <summary>
        /// Stores the three strings as given, null included, for the read-only properties below.
        /// </summary>
        public InstallationSkippedEventArgs(string installerName, string installerVersion, string reason) : base() 
        {
            m_installerName = installerName; 
            m_installerVersion = installerVersion; 
            m_reason = reason;
        }

        public string InstallerName { get { return m_installerName; } }
        public string InstallerVersion { get { return m_installerVersion; } }
        public string Reason { get { return m_reason; } }
    }
}
