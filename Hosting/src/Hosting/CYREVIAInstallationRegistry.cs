using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace Hosting
{
    /// <summary>
    /// Finds and edits this installation's registry entries under HKLM; each installation is a
    /// numbered subkey below the vendor key, matched by its "Installation Path" value against the
    /// launcher's parent directory.
    /// </summary>
    [ComVisible(false)]
    public class CYREVIAInstallationRegistry
    {
        // actually, in the 64-bit registry, this is called "SOFTWARE\Wow6432Node",
        // which is 'more' correct, but it will possess the same functionality ('redirection to 32-bit registry node')
        // which is a side-effect of using the 'Registry.LocalMachine.OpenSubKey(SOFTWARE)' for both, 32- and 64-bit:
        // for more details on this, see: 'http://msdn.microsoft.com/en-us/library/windows/desktop/aa384232(v=vs.85).aspx'
        // (btw, the reason why this is even important here, is owed to the fact that, yes, we do need access to both locations (nodes)
        // depending on the particular CYREVIA installation and for this the class 'cModifyRegistry' implements proper decoupling)
        // Remark: IT IS IMPORTANT THAT THESE TWO PATHS ARE ORTHOGONALLY INDEPENDENT AND CAN'T BE CONFUSED !!!

        private const string sWin64RootKey = @"SOFTWARE\Wow6432Node";   // SUBKEY ACCESS POINT #1 !
        /// <summary>
        /// Tried second: when the Wow6432Node path exists it always wins, so both roots must stay
        /// distinct strings that can never resolve to the same lookup order by accident.
        /// </summary>
        private const string sWin32RootKey = @"SOFTWARE";               // SUBKEY ACCESS POINT #2 !


        private static readonly RegistryKey topLevel = Registry.LocalMachine;




        private const string sCYREVIAKey = @"\GamersFirst\CYREVIA";

        private const string sWin64Key = sWin64RootKey + sCYREVIAKey;

        private const string sWin32Key = sWin32RootKey + sCYREVIAKey;


        public const string sValueName_Installation_Language = "Installation Language";

        public const string sValueName_Installation_Path = "Installation Path";

        public const string sValueName_Installation_Initial_Patch = "Installation Initial Patch";

        public const string sValueName_Launcher_Region = "Launcher Region";

        // Value type: Integer (in UTC)
        public const string sValueName_Repair_Date     = "Repair Date";

        public const string sValueName_Installation_Tag = "Tag";

        public const string sValueName_SocialPopupWasShown = "SocialPopupWasShown";





        public static void Init()
        {
            // Only creates the 32-bit path when neither root exists, so an existing 64-bit node is
            // never shadowed by a fresh 32-bit one.
            if (!cModifyRegistry.IsExistSubKey(topLevel, sWin32Key) && !cModifyRegistry.IsExistSubKey(topLevel, sWin64Key))
            {
                // FAILSAFE: create this registry key ('SOFTWARE\\GalleNex\\CYREVIA') on the local machine, the 32bit way
                cModifyRegistry registry = new cModifyRegistry();
                registry.CreateSubkey(topLevel, sWin32Key);
            }
        }


        private static string GetRootKeyForThisOSType()
        {
            try
            {
                // The 64-bit node is checked first; if both exist, the 32-bit one is ignored for
                // every read and write in this class.
                if (cModifyRegistry.IsExistSubKey(topLevel, sWin64Key))
                {
                    return sWin64Key;
                }
                if (cModifyRegistry.IsExistSubKey(topLevel, sWin32Key))
                {
                    return sWin32Key;
                }
            }
            catch (Exception ex)
            {
                cLog.Warning(ex.ToString());
            }
            cLog.Warning(@"can't find correct registry key:SOFTWARE\Wow6432Node\GalleNex\CYREVIA or SOFTWARE\GalleNex\CYREVIA");
            // Callers get an empty path here, not null; readers must treat the empty string as "no
            // root found".
            return "";
        }


        // returns a list containing the paths to the CYREVIA installation-registry-entries
        // relative to the top-level key, which point to this exact CYREVIA installation
        private static List<string> GetRootKeyForThisCYREVIAInstallation()
        {
            cModifyRegistry registry = new cModifyRegistry();
            string sPath = GetRootKeyForThisOSType();

            List<string> listOfRelevantCYREVIASubkeys = new List<string>(10);

            // assemble a list of all 'CYREVIA installations' found on the executing computer
            // -- a single CYREVIA installation is marked in the registry by having the name of an installation registry sub-key sufffixed by an arbitrary number (e.g. '2' or '36')
            string[] subKeys = registry.GetSortedListSubKeyOneStep(topLevel, sPath);

            if (subKeys == null)
            {
                cLog.Warning("can't find correct registery key:" + topLevel + " " + sPath);
            }

            else
            {
                // copy only those 'CYREVIA installation' registry entries that point to this installation directory

                foreach (string sSubKeyName in subKeys)
                {
                    // Builds a path relative to HKLM, e.g. root plus "\" plus "2" for the
                    // installation in slot 2.
                    string s = sPath + Path.DirectorySeparatorChar + sSubKeyName;
                    object tmpVal = registry.Read(topLevel, s, sValueName_Installation_Path);

                    if (tmpVal != null)
                    {
                        string path = cConvertType.Value<string>(tmpVal.ToString());

                        // The match ignores case, so an entry written with different casing is
                        // still found, but a trailing separator difference is not.
                        if ((path != null) && (0 == string.Compare(cGlobals.GetParentDir(), path, true)))
                        {
                            listOfRelevantCYREVIASubkeys.Add(s);

                        }
                    }
                } // END :: foreach (string sSubKeyName in subKeys)

            } // END of: if (subKeys == null)

            // May hold several entries if more than one numbered slot points at this directory;
            // order follows the sorted subkey list.
            return listOfRelevantCYREVIASubkeys;
        } // END :: private static List<string> GetRootKeyForThisCYREVIAInstallation()







        // to find navigate the registry table and find the correct entry for your installation directory
        // this must match the launcher installapion directory
        public static string GetFirstInstallationEnvironment()
        {

            
            string returnValue = "NoEnvironmentFound";
            List<string> regKeyList;

            // Only the first matching slot counts; its last path segment, the slot number, is
            // returned as the environment name.
            regKeyList = CYREVIAInstallationRegistry.GetRootKeyForThisCYREVIAInstallation();

            // means there is at least one
            if (regKeyList.Count > 0)
            {
                string firstRegEntry = regKeyList[0];
                string[] tokens = firstRegEntry.Split('\\');

                // return the last token
                returnValue = tokens[tokens.Length - 1];
            }

            return returnValue;
        }

        public static string GetRegistryLanguage(string sMetaLanguage)
        {
            string returnValue = sMetaLanguage;   // this is a function argument, used to set the default

            try
            {
                cLog.Write("GetRegistryLanguage");
                cModifyRegistry registry = new cModifyRegistry();

                List<string> regKeyList; 
                regKeyList = GetRootKeyForThisCYREVIAInstallation();
                
                foreach (string sRootKeyName in regKeyList)
                {
                    object tmpValue = registry.Read(topLevel, sRootKeyName, sValueName_Installation_Language);

                    if (tmpValue != null)
                    {
                        string sLanguageID = cConvertType.Value<string>(tmpValue.ToString());

                        if (sLanguageID != null)
                        {
                            // NB the language ID is an unsigned word:
                            // http://msdn.microsoft.com/en-us/goglobal/bb895996.aspx
                            string lang = "";
                            ushort id;
                            // Values that are not a plain 0 to 65535 integer are skipped and the
                            // next slot is tried; the first parsable one ends the search even if
                            // it maps to no known language.
                            if (ushort.TryParse(sLanguageID, out id)) {

                                lang = cLanguageIdentifier.ConvertLanguage(id);

                                if (lang != null) {
                                    returnValue = cGlobals.Capitalize(lang);
                                }

                                break;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                cLog.Warning(ex.ToString());
            }
            return returnValue;
        } // END :: public static string GetRegistryLanguage( string sMetaLanguage )



        public static bool SetRegistryLanguage(string sMetaLanguage, string sLanguage)
        {
            try
            {
                cModifyRegistry registry = new cModifyRegistry();

                List<string> regKeyList = GetRootKeyForThisCYREVIAInstallation();

                UInt16 langID = cLanguageIdentifier.ConvertLanguage(sLanguage);

                // A zero ID means the requested language was not recognised, so the meta language
                // is used instead.
                if (0 >= langID)
                {
                    langID = cLanguageIdentifier.ConvertLanguage(sMetaLanguage);
                }

                foreach (string sTopKeyName in regKeyList)
                {
                    object tmpValue = registry.Read(topLevel, sTopKeyName, sValueName_Installation_Language);

                    if (tmpValue != null)
                    {
                        string oldLangID = cConvertType.Value<string>(tmpValue.ToString());

                        if (oldLangID != null)
                        {
                            // Writes into the first slot that already has a language value and
                            // stops; other matching slots keep their old value.
                            return registry.Write(topLevel, sTopKeyName, sValueName_Installation_Language, langID);
                        }
                    }
                } // END of foreach (string sTopKeyName in regKeyList)


                // if no registry key [has been found for the target language], check if a matching higher-level sub-key exists --> if not, CREATE 'SOFTWARE/*GalleNex/CYREVIA/1*' --> otherwise some registry WRITE functions will fail
                string sPathToTopLevel = GetRootKeyForThisOSType();

                // METHOD :: LOOK FOR FREE SLOT
                string[] subKeys = registry.GetSortedListSubKeyOneStep(topLevel, sPathToTopLevel);

                if (subKeys == null)
                {
                    cLog.Warning("can't find correct registery key:" + topLevel + " " + sPathToTopLevel);
                    return false;
                }


                // now *parse away* the numerically named keys and *add* all those into the list 'currentlyUsedRegSubKeyIndices'
                // --> this set of index numbers will be used to find a free slot/index for the following UPDATE of the registy-keys [Installation Path & Language] !
                List<UInt16> currentlyUsedRegSubKeyIndices = new List<UInt16>();

                // Non-numeric subkey names are ignored, so only numbered slots affect the choice
                // of a free index.
                foreach (string sIndex in subKeys)
                {
                    UInt16 indexVal;

                    // untwist from string ('16u')
                    if (UInt16.TryParse(sIndex, out indexVal))
                    {
                        currentlyUsedRegSubKeyIndices.Add(indexVal);
                    }
                }


                // REMARK:
                //   SLOT 0 is now FORBIDDEN and shall NEVER be used or even written !!

                // default value for a new registry entry
                UInt16 newSlotIndex = 1;

                if (0 < currentlyUsedRegSubKeyIndices.Count)
                {
                    // find an unused index for the registry-key that we are about to create -- this avoids messing up with an existing registry-sub-key


                    currentlyUsedRegSubKeyIndices.Sort();

                    // find free slot above the highest index in use
                    for (UInt16 i = 0; i < currentlyUsedRegSubKeyIndices.Count; ++i)
                    {
                        // Always tries above the highest used index: with slots 1, 2 and 5 the
                        // first candidate is 6, so gaps are never reused. A highest index of 65535
                        // wraps to 0.
                        newSlotIndex = (UInt16)(currentlyUsedRegSubKeyIndices[currentlyUsedRegSubKeyIndices.Count - 1] + i + 1);

                        if (!currentlyUsedRegSubKeyIndices.Contains(newSlotIndex))
                        {
                            // we've found free slot
                            break;
                        }
                    }

                }

                // create new additional registry entry for THIS CYREVIA installation
                string newKeyPath = sPathToTopLevel + Path.DirectorySeparatorChar + newSlotIndex;

                bool bSetNewKeyLanguage = registry.Write(topLevel, newKeyPath, sValueName_Installation_Language, langID);
                // Both values must be written for the new slot to be found again later, since
                // lookups match on the installation path.
                bool bSetNewKeyPath = registry.Write(topLevel, newKeyPath, sValueName_Installation_Path, cGlobals.GetParentDir());

                return bSetNewKeyLanguage && bSetNewKeyPath;


            } // END :: try
            catch (Exception ex)
            {
                cLog.Warning(ex.ToString());
            }

            return false;
        } // END :: public bool SetRegistryLanguage( string sMetaLanguage, string sLanguage )


        public static Region GetRegistryRegion()
        {
            cLog.Write("GetRegistryRegion");
            // Reads the first non-empty value among this installation's slots; null means no slot
            // has it.
            string str = CYREVIAInstallationRegistry.GetRegistryValue(sValueName_Launcher_Region);
            if (str == null)
            {
                cLog.Warning("No region in registry");
                return null;
            }
            Region region = Region.FromString(str);
            if (region == null)
            {
                cLog.Warning("Unrecognised region in registry: " + str);
                return null;
            }
            cLog.Write("Got region from registry: " + str);
            return region;
        }

        public static bool SetRegistryRegion(Region region)
        {
            cLog.Write("SetRegistryRegion");
            if (region == null)
            {
                cLog.Warning("Cannot set null region");
                return false;
            }
            string str = region.ToString();
            if (CYREVIAInstallationRegistry.SetRegistryValue(sValueName_Launcher_Region, str))
            {
                cLog.Write("Set region in registry: " + str);
                return true;
            }
            cLog.Warning("Could not set region in registry: " + str);
            return false;
        }

        public static string GetRegistryValue( string sValueName )
        {
            string sValue = null;

            try
            {
                cModifyRegistry registry = new cModifyRegistry();

                List<string> regKeyList;

                regKeyList = CYREVIAInstallationRegistry.GetRootKeyForThisCYREVIAInstallation();

                foreach (string sRootKeyName in regKeyList) {

                    object tmpValue = registry.Read( topLevel, sRootKeyName, sValueName );

                    if (tmpValue != null) {

                        sValue = cConvertType.Value<string>(tmpValue.ToString());

                        if (sValue != null && 0 < sValue.Length) {
                            break;
                        }
                    }
                }

            }
            catch( Exception ex )
            {
                cLog.Warning( ex.ToString() );
            }

            return sValue;
        }

        public static bool SetRegistryValue( string sValueName, string sValue )
        {
            bool bValueSet = false;

            try
            {
                cModifyRegistry registry = new cModifyRegistry();

                List<string> regKeyList;

                regKeyList = CYREVIAInstallationRegistry.GetRootKeyForThisCYREVIAInstallation();

                foreach (string sRootKeyName in regKeyList)
                {
                    // Stops at the first slot that accepts the write, so only one matching slot is
                    // updated.
                    bValueSet = registry.Write( topLevel, sRootKeyName, sValueName, sValue );

                    if (bValueSet) {
                        break;
                    }
                }

            }
            catch( Exception ex )
            {
                cLog.Warning( ex.ToString() );
            }

            return bValueSet;
        } // END :: public bool SetRegistryValue( string sValueName, string sValue )


        public static bool SetSharedRegistryValue(string valueName, string value)
        {
            try
            {
                string tlKey = GetRootKeyForThisOSType();
                // Shared values sit directly on the vendor root, not on a numbered slot, so every
                // installation sees them.
                if (string.IsNullOrEmpty(tlKey)) {
                    return false;
                }
                var registry = new cModifyRegistry();
                return registry.Write(topLevel, tlKey, valueName, value);
            }
            catch (Exception ex)
            {
                cLog.Warning(ex.ToString());
            }
            return false;
        }

        public static string GetSharedRegistryValue(string valueName)
        {
            try
            {
                string tlKey = GetRootKeyForThisOSType();
                if (string.IsNullOrEmpty(tlKey)) {
                    return null;
                }
                var registry = new cModifyRegistry();
                object value = registry.Read(topLevel, tlKey, valueName);
                return value == null ? null : value.ToString();
            }
            catch (Exception ex)
            {
                cLog.Warning(ex.ToString());
            }
            return null;
        }

        public static bool RemoveRegistryValue(string sValueName)
        {
            try
            {
                cModifyRegistry registry = new cModifyRegistry();

                List<string> regKeyList = GetRootKeyForThisCYREVIAInstallation();

                foreach (string sRootKeyName in regKeyList)
                {
                    object tmpValue = registry.Read(topLevel, sRootKeyName, sValueName);

                    if (tmpValue != null)
                    {
                        string sValue = cConvertType.Value<string>(tmpValue.ToString());

                        if (sValue != null && 0 < sValue.Length)
                        {
                            // Removes the value only from the first slot where it is non-empty.
                            return registry.DeleteKey(topLevel, sRootKeyName, sValueName);
                        }
                    }

                } // END :: foreach ( string sRootKeyName in regKeyList )
            } // END :: try 
            catch (Exception ex)
            {
                cLog.Warning(ex.ToString());
            }
            return false;
        } // END :: public bool RemoveRegistryValue( string sValueName )
    }
} // namespace Hosting
