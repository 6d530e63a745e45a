using System;
using System.Linq;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Xunit;

namespace ElnoVik.DocumentAutoTitle.Tests
{
    /// <summary>J4 through the timer service, and a farm started again on the same data folder.</summary>
    public class TrialAndRestartTests : IDisposable
    {
        const string Format = "yyyy-MM-dd HH:mm tt";
        /// <summary>
        /// xUnit creates one instance per test, so each test gets a fresh farm and folder.
        /// </summary>
        readonly TestFarm farm = new TestFarm();
        readonly LicenseListParser parser = new LicenseListParser(TestFarm.CaUrl, TestFarm.LocalServerId);

        public void Dispose() { farm.Dispose(); }

        string Entry(LicenseFieldName field) { return parser.ParseAndRetrieve_needed_ListEntries(field, false); }

        void Set(LicenseFieldName field, string value)
        {
            parser.Update_needed_ListEntries(field, value);
            // The hash summary is rebuilt after every edit, so HashValid still holds once an entry
            // has been changed by hand.
            parser.Update_HashSummary(farm.CaWeb.Lists["XSLicenseList"]);
        }

        static void RunTrialJob()
        {
            // Single throws if the job is missing or registered twice.
            SPFarm.Local.TimerService.JobDefinitions.Cast<SPJobDefinition>().Single(j => j.Name == "XStreamATLTimerControl").RunNow();
        }

        bool HashValid() { return new ItemAddedorUpdated.ItemAddedorUpdated().Check_HashKeys(farm.CaWeb); }

        [Fact]
        public void TrialJobRecountsDaysAndMovesTheLastUpdatedDate()
        {
            farm.ActivateSettingsFeature();
            Set(LicenseFieldName.NumOfDays, "99");
            // Two days back, so the job has elapsed days to recount.
            Set(LicenseFieldName.LastUpdatedDate, DateTime.Now.AddDays(-2).ToString(Format));

            RunTrialJob();

            // .Days truncates: an end date 29.9 days away gives 29.
            int expected = (DateTime.Parse(Entry(LicenseFieldName.EndDate)) - DateTime.Now).Days;
            Assert.Equal(expected.ToString(), Entry(LicenseFieldName.NumOfDays));
            Assert.True(Math.Abs((DateTime.Parse(Entry(LicenseFieldName.LastUpdatedDate)) - DateTime.Now).TotalMinutes) < 2);
            Assert.True(HashValid());
        }

        [Fact]
        public void TrialJobMovesTheEndDateWhenTheClockWentBack()
        {
            farm.ActivateSettingsFeature();
            DateTime end = DateTime.Parse(Entry(LicenseFieldName.EndDate));
            // A last update three days in the future stands for a clock set back three days, so
            // the end date must move three days earlier.
            Set(LicenseFieldName.LastUpdatedDate, DateTime.Now.AddDays(3).ToString(Format));

            RunTrialJob();

            Assert.Equal(end.AddDays(-3), DateTime.Parse(Entry(LicenseFieldName.EndDate)));
            Assert.True(HashValid());
        }

        [Fact]
        public void TimerServiceRunsTheTrialJobOnItsMinuteSchedule()
        {
            farm.ActivateSettingsFeature();
            Set(LicenseFieldName.NumOfDays, "99");

            // This polls once a second, for up to 100 seconds, until a scheduled run replaces the
            // 99.
            DateTime deadline = DateTime.Now.AddSeconds(100);
            while (Entry(LicenseFieldName.NumOfDays) == "99" && DateTime.Now < deadline)
                System.Threading.Thread.Sleep(1000);

            Assert.NotEqual("99", Entry(LicenseFieldName.NumOfDays));
        }

        [Fact]
        public void RestartKeepsEntriesSettingsReceiversAndJobs()
        {
            farm.ActivateSettingsFeature();
            farm.ConfigureLibrary("Documents", true, "", "", "", "", "", ".");
            // This is compared position by position, so the lists must come back in the same order
            // after reopening.
            Func<string[]> state = () => farm.CaWeb.Lists["XSLicenseList"].Items.Cast<SPListItem>()
                .Select(i => (string)i["ServerValue"] + (string)i["HASH_KEY_SUMMARY"] + i["IsTrial"])
                .Concat(SPFarm.Local.TimerService.JobDefinitions.Cast<SPJobDefinition>().Select(j => j.GetType().FullName + j.Name + ((SPMinuteSchedule)j.Schedule).Interval))
                .Concat(farm.ContentWeb.Lists[TestFarm.SettingsListTitle].Items.Cast<SPListItem>().Select(i => (string)i["Document_Library_List_ID"] + i["Always_Set_Title"]))
                .Concat(farm.ContentWeb.Lists["Documents"].EventReceivers.Cast<SPEventReceiverDefinition>().Select(r => r.Class + r.Type))
                .ToArray();
            string[] before = state();

            // This reopens the same data folder, as a restarted host would.
            SPFarm.Close();
            SPFarm.Open(farm.DataFolder);

            Assert.Equal(before, state());
            Assert.Equal("report.", TestFarm.AddDocument(farm.ContentWeb.Lists["Documents"], "report.pdf")["Title"]);
        }
    }
}
