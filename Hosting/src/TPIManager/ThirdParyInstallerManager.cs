/*
 * Reads a list of installer plug-ins from TPI.XML in a given folder and runs each one's setup in
 * turn, relaying progress as events. The constructor parses the file into a map from plug-in DLL
 * path to setup path, both relative to that folder. Run and Repair share RunInstallers, which
 * loads each DLL by reflection and checks whether installation is needed and allowed. It then
 * either installs or reports a skip, and brackets the whole pass with DeploymentStarted and
 * DeploymentFinished. Per-installer events from each plug-in are re-raised unchanged through the
 * manager's own events.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Xml;
using TPI;

namespace TPIManager
{
    public sealed class ThirdParyInstallerManager
    {
        private string m_tpiPath;
        /// <summary>
        /// The key is the DllRelativePath and the value is the SetupFileRelativePath of each
        /// complete InstallerInfo entry.
        /// </summary>
        private Dictionary<string, string> m_installers;
        
        /// <summary>
        /// Parsing errors, a missing file, or a DLL path listed twice propagate out of the
        /// constructor; the last happens because Dictionary.Add throws on a duplicate key.
        /// </summary>
        public ThirdParyInstallerManager(string tpiPath)
        {
            String tpiConfigFile = tpiPath + System.IO.Path.DirectorySeparatorChar + "TPI.XML";
            m_installers = new Dictionary<string, string>();
            LoadInstallerDictionary(tpiConfigFile);            
            m_tpiPath = tpiPath;
        }

        /// <summary>
        /// Installs only what IsInstalled reports as absent.
        /// </summary>
        public void Run()
        {
            RunInstallers(false);
        }

        /// <summary>
        /// Skips the IsInstalled check, so every loadable installer that CanInstall allows is run
        /// again.
        /// </summary>
        public void Repair()
        {
            RunInstallers(true);
        }

        public event EventHandler<DeploymentStartedEventArgs> DeploymentStarted;
        public event EventHandler<DeploymentFinishedEventArgs> DeploymentFinished;
        public event EventHandler<DeploymentErrorEventArgs> DeploymentError;
        public event EventHandler<InstallationSkippedEventArgs> InstallationSkipped;
        
        public event EventHandler<TPI.InstallationStartedEventArgs> InstallationStarted;
        public event EventHandler<TPI.InstallationFinishedEventArgs> InstallationFinished;
        public event EventHandler<TPI.InstallationErrorEventArgs> InstallationError;
                
        /// <summary>
        /// A DLL that fails to load or holds no implementing type yields null and is passed over
        /// without a skip event. An exception from any plug-in call stops the remaining installers
        /// and is reported as DeploymentError. DeploymentFinished still fires from the finally
        /// block.
        /// </summary>
        private void RunInstallers(bool forceInstallation)
        {
            OnDeploymentStarted();
            
            try
            {
                foreach (KeyValuePair<string, string> installer in m_installers)
                {
                    IThirdPartyInstaller thirdPartyInstaller = LoadFromDLL(m_tpiPath + System.IO.Path.DirectorySeparatorChar + installer.Key);

                    if (thirdPartyInstaller != null)
                    {
                        if (forceInstallation || !thirdPartyInstaller.IsInstalled())
                        {
                            string reason;
                            
                            if (thirdPartyInstaller.CanInstall(out reason))
                            {
                                // Handlers are attached only just before Install, so skipped
                                // installers raise no forwarded events. LoadFromDLL creates a new
                                // instance on each pass, so handlers do not pile up across runs.
                                thirdPartyInstaller.InstallationStarted += OnInstallationStarted;
                                thirdPartyInstaller.InstallationFinished += OnInstallationFinished;
                                thirdPartyInstaller.InstallationError += OnInstallationError;
                                                                
                                thirdPartyInstaller.Install(m_tpiPath + System.IO.Path.DirectorySeparatorChar + installer.Value);
                            }
                            else
                            {
                                OnInstallationSkipped(thirdPartyInstaller.Name, thirdPartyInstaller.Version, reason);
                            }
                        }
                        else
                        {
                            OnInstallationSkipped(thirdPartyInstaller.Name, thirdPartyInstaller.Version, "already installed");
                        }
                    }
                }
            }
            catch (System.Exception exception)
            {
                OnDeploymentError(exception);
            }
            finally
            {
                OnDeploymentFinished();
            }
        }
        
        private void LoadInstallerDictionary(string filename)
        {            
            // Nodes are read in document order. MoveToContent skips whitespace, comments and
            // processing instructions, so the name checks see elements.
            using (XmlTextReader reader = new XmlTextReader(filename))
            {
                // With no resolver, external DTDs and entities referenced by the file are not
                // fetched.
                reader.XmlResolver = null;
            
                while (reader.Read())
                {
                    reader.MoveToContent();

                    if (reader.NodeType == XmlNodeType.Element && (reader.Name == "InstallerInfo"))
                    {
                        bool hasName            = false;
                        bool hasDllPath         = false;
                        bool hasSetupFilePath   = false;
                    
                        String dllPath          = "";
                        String setupFilePath    = "";
                    
                        // Children of InstallerInfo may appear in any order, and the loop ends as
                        // soon as all three have been seen. Any other node name throws, including
                        // the closing InstallerInfo tag when it is reached with a child missing.
                        while ((!hasName || !hasDllPath || !hasSetupFilePath) && reader.Read())
                        {
                            reader.MoveToContent();
                        
                            if (reader.Name == "Name")
                            {
                                hasName = true;
                                // Name must be present, but its text is read and discarded.
                                reader.ReadString();                            
                            }
                            else if (reader.Name == "DllRelativePath")
                            {
                                hasDllPath = true;
                                dllPath = reader.ReadString();
                            }
                            else if (reader.Name == "SetupFileRelativePath")
                            {
                                hasSetupFilePath = true;
                                setupFilePath = reader.ReadString();
                            }
                            else
                            {
                                throw new ApplicationException("Bad TPI.XML format.");
                            }
                        }
                    
                        // Fails only when the reader reached the end of the file before all three
                        // children appeared.
                        if (hasName && hasDllPath && hasSetupFilePath)
                        {
                            m_installers.Add(dllPath, setupFilePath);
                        }
                    }
                }
            }
        }
        
        /// <summary>
        /// Loads the assembly by the identity read from the file, then scans every type. Each type
        /// implementing an interface named IThirdPartyInstaller is created through its
        /// parameterless constructor; when several match, the last one created is returned.
        /// </summary>
        private IThirdPartyInstaller LoadFromDLL(string filename)
        {
            IThirdPartyInstaller loadedDLL = null;
            
            try
            {
                System.Reflection.AssemblyName assemblyLoadInfo = System.Reflection.AssemblyName.GetAssemblyName(filename);
                Assembly assembly = Assembly.Load(assemblyLoadInfo);

                Type[] types = assembly.GetTypes();
                for (int i = 0; i < types.Length; i++)
                {
                    // Matches by the simple interface name rather than by comparing against the
                    // TPI type itself.
                    Type type = types[i].GetInterface("IThirdPartyInstaller");
                    if (type != null)
                    {
                        object obj = assembly.CreateInstance(types[i].FullName);
                        loadedDLL = obj as IThirdPartyInstaller;
                    }
                }
                
                return loadedDLL;
            }
            catch (Exception exception)
            {
                // The error is reported here, and the instance found so far, or null, is returned,
                // so RunInstallers moves on to the next entry.
                OnDeploymentError(exception);
                return loadedDLL;
            }
        }

        private void OnDeploymentStarted()
        {
            if (DeploymentStarted != null)
            {
                DeploymentStarted(this, new DeploymentStartedEventArgs(m_installers.Count)); // Throw GetInstallerCount so consumer doesn't need crack TPI.XML
            }
        }

        private void OnDeploymentFinished()
        {
            if (DeploymentFinished != null)
            {
                DeploymentFinished(this, new DeploymentFinishedEventArgs());
            }
        }
        
        private void OnDeploymentError(Exception exception)
        {
            if (DeploymentError != null)
            {
                DeploymentError(this, new DeploymentErrorEventArgs(exception));
            }
        }
        
        /// <summary>
        /// Forwarding keeps the plug-in as the sender, so subscribers can see which installer
        /// raised the event.
        /// </summary>
        private void OnInstallationStarted(object sender, TPI.InstallationStartedEventArgs e)
        {
            if (InstallationStarted != null)
            {
                InstallationStarted(sender, e);
            }
        }

        private void OnInstallationFinished(object sender, TPI.InstallationFinishedEventArgs e)
        {
            if (InstallationFinished != null)
            {
                InstallationFinished(sender, e);
            }
        }

        private void OnInstallationError(object sender, TPI.InstallationErrorEventArgs e)
        {
            if (InstallationError != null)
            {
                InstallationError(sender, e);
            }
        }
        
        private void OnInstallationSkipped(string installerName, string installerVersion, string reason)
        {
            if (InstallationSkipped != null)
            {
                InstallationSkipped(this, new InstallationSkippedEventArgs(installerName, installerVersion, reason));
            }
        }
    }
}
