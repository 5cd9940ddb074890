/*
 * Adds Windows Firewall authorized-application entries for the two game executables under the
 * installation's parent directory. It also adds one for the voice service, but only when
 * cClientSettings.IsUpgrade is false. Each path goes through WhitelistExecutableWithPath, which
 * creates COM objects by CLSID, fills in a name and an image path, and adds the entry to the
 * current profile's authorized applications. Each call catches and logs its own failure, so one
 * failed path doesn't stop the rest. The NetFwTypeLib interfaces below declare, as type-equivalent
 * COM imports, the members this code calls.
 */
using System;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using NetFwTypeLib;
using System.IO;

namespace Hosting
{
    static class WindowsFirewall
    {
        public static void WhitelistGameAndVivoxService()
        {
            // assemble the CYREVIA-client-process path referring to the 'patching'/'updated' + locally-installed game-version 
            string updatedClientExecutablePath = cGlobals.GetParentDir() + Path.DirectorySeparatorChar + cClientSettings.sExecutablePath;
            // Both the updated and the base executable paths are built the same way, by joining
            // the parent directory and the relative path from cClientSettings.
            WindowsFirewall.WhitelistExecutableWithPath(updatedClientExecutablePath);

            // ALSO FIREWALL-ADD + PLUS ADD THE 'OLD' EXECUTABLE PATH SOFT-LINK !
            string baseClientExecutablePath = cGlobals.GetParentDir() + Path.DirectorySeparatorChar + cClientSettings.sBaseExecutablePath;
            WindowsFirewall.WhitelistExecutableWithPath(baseClientExecutablePath);

            if (!cClientSettings.IsUpgrade)
            {
                string vivoxPath = cGlobals.GetParentDir() + Path.DirectorySeparatorChar + "Binaries\\VivoxVoiceService.exe";
                WindowsFirewall.WhitelistExecutableWithPath(vivoxPath);
            }
        } // END :: WhitelistGameAndVivoxService()

        private static void WhitelistExecutableWithPath(string applicationPath)
        {
            // The entry name is "CYREVIA: " followed by the file name, so a path ending in
            // "Game.exe" is added as "CYREVIA: Game.exe".
            string name = "CYREVIA: " + Path.GetFileName(applicationPath);
            string operation = string.Format("Adding a firewall exception for '{0}' ({1})", name, applicationPath);
            
            try
            {
                // Activator creates the COM class registered under this CLSID. If the object
                // doesn't support INetFwMgr, the cast throws, and the catch below logs the
                // warning.
                Type tManager = Type.GetTypeFromCLSID(new Guid("{304CE942-6E39-40D8-943A-B913C40C9CD4}"));
                var manager = (INetFwMgr)Activator.CreateInstance(tManager);

                Type tApp = Type.GetTypeFromCLSID(new Guid("{EC9846B3-2762-4A6B-A214-6ACB603462D2}"));
                var app = (INetFwAuthorizedApplication)Activator.CreateInstance(tApp);
                app.Name = name;
                app.ProcessImageFileName = applicationPath;
                // The entry is added to the profile reached through LocalPolicy and then
                // CurrentProfile.
                manager.LocalPolicy.CurrentProfile.AuthorizedApplications.Add(app);

                cLog.Write(operation + " succeeded");
            }
            catch (Exception ex)
            {
                cLog.Warning(operation + "failed: " + ex.ToString());
            }
        } // END :: private static void WhitelistExecutableWithPath( string applicationPath )
    }
}

// The interop code below is adapted from an example provided by Microsoft (http://msdn.microsoft.com/en-us/library/ee831824.aspx).

namespace NetFwTypeLib
{
    /// <summary>
    /// DispId 1 and 2 tie Name and ProcessImageFileName to their dispatch IDs, and both strings are
    /// marshaled as BSTR.
    /// </summary>
    [ComImport, TypeIdentifier, Guid("B5E64FFA-C2C5-444E-A301-FB5E00018050")]
    [ComVisible(false)]
    public interface INetFwAuthorizedApplication
    {
        string Name
        {
            [DispId(1)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
            [DispId(1)]
            [param: In]
            [param: MarshalAs(UnmanagedType.BStr)]
            set;
        }

        string ProcessImageFileName
        {
            [DispId(2)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
            [DispId(2)]
            [param: In]
            [param: MarshalAs(UnmanagedType.BStr)]
            set;
        }
    }

    [ComImport, TypeIdentifier, Guid("644EFD52-CCF9-486C-97A2-39F352570B30")]
    [ComVisible(false)]
    public interface INetFwAuthorizedApplications : System.Collections.IEnumerable
    {
        /// <summary>
        /// Add is dispatch ID 2 and passes the application entry as a COM interface pointer.
        /// </summary>
        [DispId(2)]
        void Add([In, MarshalAs(UnmanagedType.Interface)] INetFwAuthorizedApplication app);
    }

    [ComImport, Guid("F7898AF5-CAC4-4632-A2EC-DA06E5111AF2"), TypeIdentifier]
    [ComVisible(false)]
    public interface INetFwMgr
    {
        /// <summary>
        /// LocalPolicy is the first step in the chain from the manager to the policy to the profile
        /// that WhitelistExecutableWithPath walks.
        /// </summary>
        INetFwPolicy LocalPolicy { [DispId(1)] [return: MarshalAs(UnmanagedType.Interface)] get; }
    }

    [ComImport, Guid("D46D2478-9AC9-4008-9DC7-5563CE5536CC"), TypeIdentifier]
    [ComVisible(false)]
    public interface INetFwPolicy
    {
        INetFwProfile CurrentProfile { [DispId(1)] [return: MarshalAs(UnmanagedType.Interface)] get; }
    }
}
