extern alias License;
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Xunit;

namespace ElnoVik.DocumentAutoTitle.Tests
{
    /// <summary>J3, J6 and J7: the three feature receivers, activated through the farm.</summary>
    public class FeatureTests : IDisposable
    {
        readonly TestFarm farm = new TestFarm();

        public void Dispose() { farm.Dispose(); }

        /// <summary>
        /// Sorted, so comparisons do not depend on the order of the timer jobs.
        /// </summary>
        static string[] JobNames() { return SPFarm.Local.TimerService.JobDefinitions.Cast<SPJobDefinition>().Select(j => j.Name).OrderBy(n => n).ToArray(); }

        static string[] Entries(SPWeb ca)
        {
            // Decrypted and sorted. An equal array after reactivation means the entries were kept,
            // not rewritten.
            return ca.Lists["XSLicenseList"].Items.Cast<SPListItem>().Select(i => LicenseListParser.Decrypt((string)i["ServerValue"])).OrderBy(v => v).ToArray();
        }

        [Fact]
        public void SettingsFeatureWritesOneTrialEntryPerServerAndKeepsThemOnReactivation()
        {
            farm.ActivateSettingsFeature();
            string[] first = Entries(farm.CaWeb);
            Assert.Equal(new[] { "XSLicenseGenerator", "XStreamATLTimerControl" }, JobNames());
            // One trial entry for each server in the farm's settings.
            Assert.Equal(2, first.Length);
            var parser = new LicenseListParser(TestFarm.CaUrl, TestFarm.LocalServerId);
            Assert.Equal("true", parser.ParseAndRetrieve_needed_ListEntries(LicenseFieldName.IsTrial, false));
            // Trial length in days.
            Assert.Equal("15", parser.ParseAndRetrieve_needed_ListEntries(LicenseFieldName.NumOfDays, false));
            Assert.True(farm.CaWeb.Lists["XSLicenseList"].Hidden);

            Guid id = farm.FeatureId("ElnoVik.DocumentAutoTitle.Utils_XSSettingsPage");
            SPFarm.Local.Features.Remove(id);
            // Deactivation removes both jobs. Reactivation must add them back exactly once.
            Assert.Empty(JobNames());
            SPFarm.Local.Features.Add(id);

            Assert.Equal(first, Entries(farm.CaWeb));
            Assert.Equal(new[] { "XSLicenseGenerator", "XStreamATLTimerControl" }, JobNames());
        }

        [Fact]
        public void LicensingPageKeepsTheSameTwoJobs()
        {
            farm.ActivateSettingsFeature();
            // The licensing page's update must not add a second copy of either job.
            new License::ElnoVik.DocumentAutoTitle.License.Layouts.ElnoVik.DocumentAutoTitle.License.XSProductLicensing().Updating_License_And_CheckingUserInterference();

            Assert.Equal(new[] { "XSLicenseGenerator", "XStreamATLTimerControl" }, JobNames());
        }

        [Fact]
        public void LicenseFeatureAddsTheProductOnceAndPrefixesAdminLinksOnce()
        {
            Guid id = farm.FeatureId("ElnoVik.DocumentAutoTitle.License_XSLicense");
            SPFarm.Local.Features.Add(id);
            // A forced second activation must neither add a second product row nor prefix the
            // links again.
            SPFarm.Local.Features.Add(id, true);

            SPListItem product = farm.CaWeb.Lists["XSProductList"].Items.Cast<SPListItem>().Single();
            Assert.Equal("Fabrikam Labs Document Auto Title|" + TestFarm.CaUrl + "/_admin/ElnoVik/XSATLLicensing.aspx", product["ProductName"]);
            Assert.Equal("XSLicenseList", product["LicenseListName"]);
            string[] urls = XDocument.Load(farm.Hive("FEATURES", "ElnoVik.DocumentAutoTitle.License_XSLicense", "XMLContainer", "LicenseManagement.xml"))
                .Descendants().Where(e => e.Name.LocalName == "UrlAction").Select(e => (string)e.Attribute("Url")).ToArray();
            // Only the admin link takes the Central Administration URL. The layouts link stays
            // relative.
            Assert.Equal(new[] { "/_layouts/ElnoVik/DocumentAutoTitle/License/XSLicenseManagementMainForm.aspx", TestFarm.CaUrl + "/_admin/ElnoVik/XSATLLicensing.aspx" }, urls);

            SPFarm.Local.Features.Remove(id);
            Assert.Equal(0, farm.CaWeb.Lists["XSProductList"].Items.Count);
        }

        [Fact]
        public void CustomActionFeaturePrefixesOnceAndDeactivationDeletesTheSettingsLists()
        {
            var site = new SPSite(TestFarm.ContentUrl);
            Guid id = farm.FeatureId("ElnoVik.DocumentAutoTitle.CustomAction_XSCustomAction");
            site.Features.Add(id);
            // A forced reactivation must leave each link prefixed once.
            site.Features.Add(id, true);
            string[] urls = XDocument.Load(farm.Hive("FEATURES", "ElnoVik.DocumentAutoTitle.CustomAction_XSCustomAction", "XMLContainer", "AutoTitle_CA.xml"))
                .Descendants().Where(e => e.Name.LocalName == "UrlAction").Select(e => (string)e.Attribute("Url")).ToArray();
            Assert.Equal(new[] { "/_layouts/ElnoVik/DocumentAutoTitle/Utils/XSDocumentAutoTitleSettings.aspx", TestFarm.CaUrl + "/_admin/ElnoVik/XSATLLicensing.aspx" }, urls);

            farm.ConfigureLibrary("Documents", true, "", "", "", "", "", "");
            site.Features.Remove(id);

            Assert.DoesNotContain(TestFarm.SettingsListTitle, site.AllWebs.SelectMany(w => w.Lists.Cast<SPList>()).Select(l => l.Title));
            // Only the two libraries from the farm's settings remain.
            Assert.Equal(2, farm.ContentWeb.Lists.Count);
        }
    }
}
