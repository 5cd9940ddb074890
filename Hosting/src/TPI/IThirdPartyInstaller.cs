/*
 * Defines what the installer manager expects of each third-party plug-in, plus the objects its
 * events carry. A plug-in gives its identity through Name and Version, answers IsInstalled and
 * CanInstall, and runs a setup file through Install, signalling start, finish or error through the
 * three events. Finish and error event arguments derive from the start arguments, so every event
 * names the installer and version it concerns.
 */
using System;

namespace TPI
{
    /// <summary>
    /// What the installer manager asks of a plug-in: its identity, whether it is there, and its
    /// setup run with start, finish and error events.
    /// </summary>
    public interface IThirdPartyInstaller
    {
        string Name { get; }
        string Version { get; }

        bool IsInstalled();
        /// <summary>
        /// reason tells why installing is not possible. The sample plug-in leaves it null when it
        /// returns true.
        /// </summary>
        bool CanInstall(out string reason);
        void Install(string setupFile);

        event EventHandler<InstallationStartedEventArgs> InstallationStarted;
        event EventHandler<InstallationFinishedEventArgs> InstallationFinished;
        event EventHandler<InstallationErrorEventArgs> InstallationError;
    }

    /// <summary>
    /// A setup's outcome, built by each plug-in from the setup's exit code.
    /// </summary>
    public class InstallationResult
    {
        /// <summary>
        /// Success and Restart are separate flags. The sample plug-in maps exit code 0 to success,
        /// 2 to success with restart, and any other code to failure, keeping the raw code in
        /// ReturningCode.
        /// </summary>
        public InstallationResult(bool success, bool restart, int returningCode)
        {
            Success = success;
            Restart = restart;
            ReturningCode = returningCode;
        }

        /// <summary>
        /// Private setters keep a result unchanged once built.
        /// </summary>
        public bool Success { get; private set; }
        public bool Restart { get; private set; }
        public int ReturningCode { get; private set; }
    }

    public class InstallationStartedEventArgs : EventArgs
    {
        public InstallationStartedEventArgs(string installerName, string installerVersion)
        {
            InstallerName = installerName;
            InstallerVersion = installerVersion;
        }

        public string InstallerName { get; private set; }
        public string InstallerVersion { get; private set; }
    }

    public class InstallationFinishedEventArgs : InstallationStartedEventArgs
    {
        public InstallationFinishedEventArgs(string installerName, string installerVersion, InstallationResult installationResult)
            : base(installerName, installerVersion)
        {
            InstallationResult = installationResult;
        }

        public InstallationResult InstallationResult { get; private set; }
    }

    public class InstallationErrorEventArgs : InstallationStartedEventArgs
    {
        public InstallationErrorEventArgs(string installerName, string installerVersion, Exception exception)
            : base(installerName, installerVersion)
        {
            Exception = exception;
        }

        public Exception Exception { get; private set; }
    }
}
