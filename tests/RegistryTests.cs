/*
 * Tests CYREVIAInstallationRegistry as the store for the installation's language and region, then
 * checks that a language set through cPatcherSettings reaches cClientSettings.sParameters and the
 * notes URL. Registry entries and the static settings carry over from one test to the next, so
 * each test either sets English first or ends by setting it again.
 */
using System.IO;
using System.Collections.Generic;
using Hosting;
using Xunit;

namespace CYREVIA.Tests
{
    /// <summary>
    /// This installation's registry entries, and what the launcher takes from them.
    /// </summary>
    public class RegistryTests
    {
        [Fact]
        public void LanguageRoundTripsAndReachesTheGameParameters()
        {
            CYREVIAInstallationRegistry.Init();
            Assert.True(CYREVIAInstallationRegistry.SetRegistryLanguage("English", "French"));
            Assert.Equal("French", CYREVIAInstallationRegistry.GetRegistryLanguage("English"));
            // An unknown language falls back to the meta language.
            Assert.True(CYREVIAInstallationRegistry.SetRegistryLanguage("English", "Klingon"));
            // The read gives back English, not the French default passed here, so the earlier set
            // stored its first argument in place of the unknown Klingon.
            Assert.Equal("English", CYREVIAInstallationRegistry.GetRegistryLanguage("French"));

            // Changing the patcher language is expected to rewrite the game parameters so that the
            // language option is their last argument. The reset below keeps later tests on
            // English.
            cPatcherSettings.Language.Set("French");
            Assert.EndsWith(" -language=1036", cClientSettings.sParameters);
            cPatcherSettings.Language.Set("English");
        }

        [Fact]
        public void RegionRoundTrips()
        {
            CYREVIAInstallationRegistry.Init();
            // Pins the language first, because other tests leave it changed.
            CYREVIAInstallationRegistry.SetRegistryLanguage("English", "English");
            Region region = new Region("North America", "NA");
            Assert.True(CYREVIAInstallationRegistry.SetRegistryRegion(region));
            Assert.Equal(region, CYREVIAInstallationRegistry.GetRegistryRegion());
            // RegionSelection.RegistryLoad reads the same entry and must give a Region equal to
            // the one written.
            Assert.Equal(region, RegionSelection.RegistryLoad());

            // A raw name that matches no region makes RegistryLoad return null instead of a
            // Region.
            Assert.True(CYREVIAInstallationRegistry.SetRegistryValue(CYREVIAInstallationRegistry.sValueName_Launcher_Region, "Nowhere"));
            Assert.Null(RegionSelection.RegistryLoad());
        }

        [Fact]
        public void NotesUrlTakesTheIsoNameOfTheLanguage()
        {
            // Routes the LanguageMappingTable section of Settings.xml to LoadLanguageMappingTable,
            // so the mapping that turns French into fr-FR is loaded before NotesURL is read.
            Dictionary<string, cGlobals.sFunctor> m = new Dictionary<string, cGlobals.sFunctor>();
            m["LanguageMappingTable"] = new cGlobals.sFunctor(cPatcherSettings.LoadLanguageMappingTable);
            Assert.True(cGlobals.LoadXml(Path.Combine(H.Out, "Settings.xml"), ref m));
            // The {language} placeholder is filled when the URL is read. With French set it reads
            // back as .../fr-FR.html, and with English as .../en-US.html.
            cPatcherSettings.NotesURL = "http://127.0.0.1/notes/{language}.html";

            cPatcherSettings.Language.Set("French");
            Assert.Equal("http://127.0.0.1/notes/fr-FR.html", cPatcherSettings.NotesURL);
            cPatcherSettings.Language.Set("English");
            Assert.Equal("http://127.0.0.1/notes/en-US.html", cPatcherSettings.NotesURL);
        }
    }
}
