using System;
using System.IO;
using System.Linq;
using Microsoft.SharePoint;
using Xunit;

namespace ElnoVik.DocumentAutoTitle.Tests
{
    /// <summary>J1, with the trial entries that J3's activation writes, and J5's licence file.</summary>
    public class AutoTitleTests : IDisposable
    {
        /// <summary>
        /// The title written for every document once the trial or licence check fails.
        /// </summary>
        const string Expired = "Document Auto Title product license has expired";
        readonly TestFarm farm = new TestFarm();

        public void Dispose() { farm.Dispose(); }

        SPList Configure()
        {
            farm.ActivateSettingsFeature();
            // Arguments after the library name: whether the extension is dropped, then prefix,
            // field, separator, suffix, field, end, as Composed puts them together.
            return farm.ConfigureLibrary("Documents", true, "Pre-", "Created", "_", "-Post", "ID", ".");
        }

        /// <summary>
        /// The title the rules give. For example, item 3 named "report" gives "Pre-" + its Created
        /// value + "_report-Post3.".
        /// </summary>
        static string Composed(SPListItem item, string name)
        {
            return "Pre-" + Convert.ToString(item["Created"]) + "_" + name + "-Post" + item.ID + ".";
        }

        [Fact]
        public void AddedDocumentsAreTitledByTheRules()
        {
            SPList documents = Configure();

            SPListItem report = TestFarm.AddDocument(documents, "report.docx");
            SPListItem plan = TestFarm.AddDocument(documents, "plan.v2.xlsx");

            Assert.Equal(Composed(report, "report"), report["Title"]);
            // Only the last extension is dropped, so "plan.v2.xlsx" keeps "plan.v2".
            Assert.Equal(Composed(plan, "plan.v2"), plan["Title"]);
            // A library with no rules keeps a null title.
            Assert.Null(TestFarm.AddDocument(farm.ContentWeb.Lists["Reports"], "other.docx")["Title"]);
        }

        [Fact]
        public void EditedDocumentIsTitledAgainWithItsExtensionWhenNotExcluded()
        {
            farm.ActivateSettingsFeature();
            SPList documents = farm.ConfigureLibrary("Documents", false, "A", "", "", "", "", "");
            SPListItem item = TestFarm.AddDocument(documents, "memo.txt");
            item["Title"] = "typed by hand";
            item.Update();

            // The hand-typed title is replaced on update. Empty parts add nothing, so the title is
            // "A" plus the full file name.
            Assert.Equal("Amemo.txt", documents.Items[0]["Title"]);
        }

        void UpdateLocalEntry(LicenseFieldName field, string value, bool refreshHash)
        {
            var parser = new LicenseListParser(TestFarm.CaUrl, TestFarm.LocalServerId);
            // Fails when the local server has no entry to change. Without refreshing the hash, the
            // entries no longer match their summary.
            Assert.True(parser.Update_needed_ListEntries(field, value));
            if (refreshHash) parser.Update_HashSummary(farm.CaWeb.Lists["XSLicenseList"]);
        }

        [Fact]
        public void ExpiredTrialWritesTheExpiredTitle()
        {
            SPList documents = Configure();
            UpdateLocalEntry(LicenseFieldName.EndDate, DateTime.Now.AddDays(-2).ToString("yyyy-MM-dd HH:mm tt"), true);

            Assert.Equal(Expired, TestFarm.AddDocument(documents, "late.docx")["Title"]);
        }

        [Fact]
        public void TamperedEntriesWriteTheExpiredTitle()
        {
            SPList documents = Configure();
            // The end date is in the future, but the hash is stale, so the expired title shows the
            // hash is checked as well as the date.
            UpdateLocalEntry(LicenseFieldName.EndDate, DateTime.Now.AddDays(300).ToString("yyyy-MM-dd HH:mm tt"), false);

            Assert.Equal(Expired, TestFarm.AddDocument(documents, "forged.docx")["Title"]);
        }

        [Fact]
        public void ServerWithoutEntryWritesTheExpiredTitle()
        {
            SPList documents = Configure();
            SPList licences = farm.CaWeb.Lists["XSLicenseList"];
            licences.GetItems(new SPQuery { Query = "<Where><Eq><FieldRef Name='ServerID' /><Value Type='Text'>" + TestFarm.LocalServerId + "</Value></Eq></Where>" })[0].Delete();

            Assert.Equal(Expired, TestFarm.AddDocument(documents, "stray.docx")["Title"]);
        }

        [Fact]
        public void DeactivatedServerLeavesTheTitleAlone()
        {
            SPList documents = Configure();
            // Unlike an expired trial, an unregistered server writes no title at all.
            UpdateLocalEntry(LicenseFieldName.Unregistered, "true", true);

            Assert.Null(TestFarm.AddDocument(documents, "kept.docx")["Title"]);
        }

        [Fact]
        public void LicenceFileHoldsTheLocalEntryAndTitlesWhenTheListIsGone()
        {
            SPList documents = Configure();
            SPListItem entry = farm.CaWeb.Lists["XSLicenseList"].Items.Cast<SPListItem>().Single(i => (string)i["ServerID"] == TestFarm.LocalServerId);
            string file = farm.Hive("LAYOUTS", "XSAutoTitleSettingsPage", "XSLicense.lf");
            // The file holds the same encrypted value as the list entry.
            Assert.Equal((string)entry["ServerValue"], File.ReadAllText(file).Trim());

            SPWeb ca = farm.CaWeb;
            ca.Lists.Delete(ca.Lists["XSLicenseList"].ID);

            SPListItem item = TestFarm.AddDocument(documents, "offline.docx");
            // With the list gone, the file alone keeps titling working.
            Assert.Equal(Composed(item, "offline"), item["Title"]);
        }
    }
}
