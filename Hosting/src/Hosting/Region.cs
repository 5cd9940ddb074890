using System;
using System.IO;
using System.Windows.Forms;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Hosting
{
    // Launcher-side regions
    //
    // Defines what regions the launcher will offer to the player at
    // launcher start, and what the ingame environment and logins will
    // be for a given region.

    // Region list stored as:
    //     NAME (XX)
    // e.g.
    //     North America (NA)

    // Regions stored in registry as:
    //     North America (NA)
    //
    // i.e exact same string to Region selection Stored in list box
    [ComVisible(false)]
    public class Region : IEquatable<Region>
    {
        public string Name { get; private set; }

        public string ShortName { get; private set; }

        public string EnvironmentGamePath { get; private set; }


        /// <summary>
        /// The config path gets the short name as a suffix, e.g. "NA" gives
        /// CYREVIAGame\Config\EnvironmentGame_NA.ini.
        /// </summary>
        public Region(string name, string shortName)
        {
            this.Name = name;
            this.ShortName = shortName;

            // Use the original path to form the suffixed path
            string basename = System.IO.Path.GetFileNameWithoutExtension(@"CYREVIAGame\Config\EnvironmentGame.ini");
            this.EnvironmentGamePath = @"CYREVIAGame\Config\EnvironmentGame.ini".Replace(basename,
                                                                                string.Format(@"{0}_{1}", basename, this.ShortName));
        }


        public bool Equals(Region other)
        {
            if (object.ReferenceEquals(other, null)) return false;

            // Equality uses name and short name only; the derived path follows from the short name
            // and is not compared.
            return
                this.Name == other.Name &&
                this.ShortName == other.ShortName;
        }

        public override bool Equals(object obj)
        {
            return obj is Region ? this.Equals((Region)obj) : false;
        }

        public override int GetHashCode()
        {
            // Consistent with Equals, so regions work as keys in
            // EnvironmentGameTempPathsPerRegion.
            return this.Name.GetHashCode() ^ this.ShortName.GetHashCode();
        }

        public static bool operator ==(Region left, Region right)
        {
            return object.ReferenceEquals(left, null) ? object.ReferenceEquals(right, null) : left.Equals(right);
        }

        public static bool operator !=(Region left, Region right)
        {
            return !(left == right);
        }

        public override string ToString()
        {
            // Output matches Format, so FromString(ToString()) gives back an equal region; this is
            // the form stored in the registry.
            return string.Format("{0} ({1})", this.Name, this.ShortName);
        }


        // Parsing/regionisation a given string to a Region object

        public static Region FromString(string s)
        {
            if (s == null) return null;

            Match match = Region.Format.Match(s);
            if (!match.Success) return null;

            return new Region(match.Groups[1].Value, match.Groups[2].Value);
        }

        /// <summary>
        /// The short name must be exactly two characters: "North America (NA)" parses, "North
        /// America (NAM)" does not.
        /// </summary>
        public static Regex Format = new Regex(@"^(.*?) \((..)\)$");
    } // END :: public class Region : IEquatable<Region>


    // collects all per-region-info,
    // abstracts and wraps and aggregates everything around the region "business logic"
    static class RegionSelection
    {
        // null region not otherwise represented
        public static Region NoRegion = new Region("No Region", "NO");

        // Player selectable regions, used to constrain registry-saved region
        public static List<Region> PlayerChoices { get; private set; }

        public static bool ErrorUserSelectionRequired { get; set; }
        public static bool ErrorFileCopyFailed { get; private set; }
        public static string ErrorFileCopyMessage { get; private set; }

        // temporary paths for the EnvironmentGame files downloaded
        // from the test urls per region
        public static Dictionary<Region, string> EnvironmentGameTempPathsPerRegion { get; private set; }

        // where the EnvironmentGame.ini will be copied in to place
        public static string EnvironmentGameCopyTargetPath { get; set; }



        static RegionSelection()
        {
            // -- static class constructor --

            RegionSelection.PlayerChoices = new List<Region>();
            // Only one region is offered; the registry value is checked against this list.
            RegionSelection.PlayerChoices.Add(new Region("North America", "NA"));

            RegionSelection.EnvironmentGameTempPathsPerRegion = new Dictionary<Region, string>();
        }

        public static void CopyEnvironmentGameForRegionInToPlace(Region region)
        {
            Exception caughtException = null;
            string patchFilePath;
            // With no temporary file for the region, nothing is copied and the copy counts as
            // failed.
            if (RegionSelection.EnvironmentGameTempPathsPerRegion.TryGetValue(region, out patchFilePath))
            {
                // fetched the path to the 'patch' for the EnvironmentGame.ini successfully --> now let's try to copy the file 
                try
                {
                    // ensure target directory exists
                    System.IO.Directory.CreateDirectory(Path.GetDirectoryName(RegionSelection.EnvironmentGameCopyTargetPath));
                    // overwrite existing file with its patch
                    System.IO.File.Copy(patchFilePath, RegionSelection.EnvironmentGameCopyTargetPath, true);

                    cLog.Warning("CopyEnvironmentGameForRegionInToPlace succeeded");
                    RegionSelection.ErrorFileCopyFailed = false;
                    

                } 
                catch (Exception ex)
                {
                    caughtException = ex;
                    cLog.Warning("CopyEnvironmentGameForRegionInToPlace failed: " + ex.ToString());
                    RegionSelection.ErrorFileCopyFailed = true;
                }
            }
            else {
                RegionSelection.ErrorFileCopyFailed = true;
            }


            if (RegionSelection.ErrorFileCopyFailed)
            {
                string innerFormattedMessage = "Could not download and copy '{0}' file for region '{1}' in to place. However, a version downloaded in a previous session may still be in place.{2}";
                // The exception text is appended only when the copy itself threw, not when the
                // region had no file.
                RegionSelection.ErrorFileCopyMessage = string.Format(innerFormattedMessage,
                                                     Path.GetFileName(@"CYREVIAGame\Config\EnvironmentGame.ini"), region,
                                                     caughtException == null ? string.Empty : Environment.NewLine + Environment.NewLine + caughtException.ToString());
            }
            else {
                RegionSelection.ErrorFileCopyMessage = null;
            }
        } // END :: CopyEnvironmentGameForRegionInToPlace(...)


        public static void ShowEnvironmentGameForRegionFileCopyError()
        {
            MessageBox.Show(RegionSelection.ErrorFileCopyMessage,
                            "Warning", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }



        
        public static Region RegistryLoad()
        {
            return CYREVIAInstallationRegistry.GetRegistryRegion();
        }

        public static bool RegistrySave(Region region)
        {
            return CYREVIAInstallationRegistry.SetRegistryRegion(region);
        }

    } // END :: static class RegionSelection
}
