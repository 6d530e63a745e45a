extern alias Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web.UI.WebControls;
using Xunit;

namespace ElnoVik.DocumentAutoTitle.Tests
{
    /// <summary>A started host with the three features active, shared by the page tests.</summary>
    public sealed class ActiveHost : IDisposable
    {
        /// <summary>
        /// One host serves every test in the class, so saved settings and receivers carry over from
        /// test to test. Disposal stops it and deletes its data.
        /// </summary>
        public readonly Host Host = new Host();
        public ActiveHost() { Host.ActivateFeatures(); }
        public void Dispose() { Host.Stop(); Host.DeleteData(); }
    }

    /// <summary>J2 with J1 end to end, J8, J9 and J10, through HTTP as a browser sends it.</summary>
    public class PageTests : IClassFixture<ActiveHost>
    {
        /// <summary>
        /// Form field names use '$' between naming containers, while element ids use '_', as in the
        /// ids passed to Browser.Text.
        /// </summary>
        const string Main = "ctl00$PlaceHolderMain$";
        readonly Host host;
        readonly Browser browser = new Browser();

        public PageTests(ActiveHost active) { host = active.Host; }

        string Settings { get { return host.ContentUrl + "/_layouts/ElnoVik/DocumentAutoTitle/Utils/XSDocumentAutoTitleSettings.aspx"; } }
        string Licensing { get { return host.CaUrl + "/_admin/ElnoVik/XSATLLicensing.aspx"; } }
        string Management { get { return host.CaUrl + "/_layouts/ElnoVik/DocumentAutoTitle/License/XSLicenseManagementMainForm.aspx"; } }

        /// <summary>
        /// This imitates __doPostBack by resending the page's own fields with the event target and
        /// argument set. An empty target means a plain button submit, where the button's name and
        /// value in the fields pick the handler. The edit runs last, so it can overwrite any field.
        /// </summary>
        string PostBack(string url, string page, string target, string argument = "", Action<Dictionary<string, string>> edit = null)
        {
            Dictionary<string, string> fields = Browser.Fields(page);
            fields["__EVENTTARGET"] = target;
            fields["__EVENTARGUMENT"] = argument;
            if (edit != null) edit(fields);
            return browser.Post(url, fields);
        }

        string UploadAndReadTitle(string library, string name)
        {
            string url = host.ContentUrl + "/_layouts/library.aspx?List=" + library;
            browser.Upload(url, new Dictionary<string, string>(), "file", name, "content");
            // The Title cell must come directly before the FileLeafRef cell. The name is escaped
            // because its '.' is a regex metacharacter. If no row matches, the result is "", the
            // same as an untitled row.
            return Regex.Match(browser.Get(url), "<td class=\"Title\">([^<]*)</td><td class=\"FileLeafRef\">" + Regex.Escape(name)).Groups[1].Value;
        }

        [Fact]
        public void SettingsPageSavesTickedLibrariesAndTheirDocumentsGetTitled()
        {
            string page = browser.Get(Settings);
            // In a GridView, ctl01 is the header row, so ctl02 and ctl03 are the first two data
            // rows.
            Assert.Equal("Documents", Browser.Text(page, "ctl00_PlaceHolderMain_uxGridDocumentLibLists_ctl02_labelcontrol"));
            Assert.Equal("Reports", Browser.Text(page, "ctl00_PlaceHolderMain_uxGridDocumentLibLists_ctl03_labelcontrol"));
            Assert.Equal("Documents", Browser.Text(page, "ctl00_PlaceHolderMain_uxCurrentDocLibName"));

            page = PostBack(Settings, page, "CurrentDocumentLibrary", "Reports", f =>
            {
                f[Main + "uxTitle"] = "on"; f[Main + "uxFileExtension"] = "on";
                f[Main + "uxPrefixText"] = "on"; f[Main + "uxPrefix"] = "Pre-"; f[Main + "uxPrefixLast"] = "_";
                f[Main + "uxPostfixText"] = "on"; f[Main + "uxPostfix"] = "-v"; f[Main + "uxPostfixLast"] = "!";
            });
            Assert.Equal("Reports", Browser.Text(page, "ctl00_PlaceHolderMain_uxCurrentDocLibName"));
            Assert.Equal("", Browser.Fields(page)[Main + "uxPrefix"]);

            // Saving twice must still leave exactly two receivers (added and updated), so a
            // repeated Save adds no duplicates.
            for (int save = 0; save < 2; save++)
                page = PostBack(Settings, page, "", "", f => { f[Main + "uxGridDocumentLibLists$ctl02$checkboxcontrol"] = "on"; f[Main + "uxSave"] = "Save"; });
            Assert.Contains("alert('Changes saved.');", page);
            Assert.Equal(2, Receivers("Documents").Count());
            Assert.Equal("Pre-", Browser.Fields(browser.Get(Settings))[Main + "uxPrefix"]);
            // "Pre-" + "_" + "report" + "-v" + "!". The extension is dropped because
            // uxFileExtension is ticked.
            Assert.Equal("Pre-_report-v!", UploadAndReadTitle("Documents", "report.docx"));
            // Reports was never ticked, so its uploads get no title and it has no receivers.
            Assert.Equal("", UploadAndReadTitle("Reports", "untouched.docx"));
            Assert.Empty(Receivers("Reports"));

            // Deselect all followed by Save must remove the receivers again.
            page = PostBack(Settings, browser.Get(Settings), "", "", f => f[Main + "uxDeselectAllListItem"] = "Deselect all");
            PostBack(Settings, page, "", "", f => f[Main + "uxSave"] = "Save");
            Assert.Equal("", UploadAndReadTitle("Documents", "after.docx"));
            Assert.Empty(Receivers("Documents"));
        }

        [Fact]
        public void SelectAllValuesReachEveryLibraryWhenALibraryIsClickedNext()
        {
            string page = PostBack(Settings, browser.Get(Settings), "", "", f => f[Main + "uxSelectAllListItem"] = "Select all");
            // After Select all, the values typed before clicking a library also appear for the
            // clicked library, not only for the current one.
            page = PostBack(Settings, page, "CurrentDocumentLibrary", "Reports", f => { f[Main + "uxPrefixText"] = "on"; f[Main + "uxPrefix"] = "All-"; });
            Assert.Equal("Reports", Browser.Text(page, "ctl00_PlaceHolderMain_uxCurrentDocLibName"));
            Assert.Equal("All-", Browser.Fields(page)[Main + "uxPrefix"]);
        }

        [Fact]
        public void LibraryRowsPassTheirTitleWholeToTheClickScript()
        {
            // An apostrophe and a backslash both need escaping inside a single-quoted script
            // string.
            const string title = "Ann's Q1\\Q2";
            var table = new System.Data.DataTable();
            table.Columns.Add("Checkboxbutton");
            table.Columns.Add("Checkboxlabel");
            table.Rows.Add(title, title);
            var grid = new GridView { AutoGenerateColumns = false, DataSource = table };
            grid.Columns.Add(new TemplateField { ItemTemplate = new Utils::ElnoVik.DocumentAutoTitle.Utils.Layouts.ElnoVik.DocumentAutoTitle.Utils.CheckBoxTemplate() });
            grid.Columns.Add(new TemplateField { ItemTemplate = new Utils::ElnoVik.DocumentAutoTitle.Utils.Layouts.ElnoVik.DocumentAutoTitle.Utils.LabelTemplate() });
            grid.DataBind();
            foreach (string id in new[] { "checkboxcontrol", "labelcontrol" })
            {
                string onclick = ((WebControl)grid.Rows[0].FindControl(id)).Attributes["onclick"];
                // This accepts one single-quoted argument with backslash escapes. Regex.Unescape
                // turns \' and \\ back into ' and \.
                Assert.Equal(title, Regex.Unescape(Regex.Match(onclick, @"^\w+\('((?:[^'\\]|\\.)*)'\)$").Groups[1].Value));
            }
        }

        /// <summary>The library's receiver definitions as the farm saved them.</summary>
        System.Collections.Generic.IEnumerable<System.Xml.Linq.XElement> Receivers(string library)
        {
            // This reads the persisted database file directly, so the assertion covers what the
            // farm saved rather than what a cached object shows.
            return System.Xml.Linq.XElement.Load(System.IO.Path.Combine(host.DataFolder, "database.xml")).Descendants("List")
                .Single(l => (string)l.Attribute("Title") == library).Elements("Receiver");
        }

        [Fact]
        public void LicenseManagementPageShowsTheFarmAndOpensTheProductsLicensingPage()
        {
            string page = browser.Get(Management);
            Assert.Equal("2", Browser.Text(page, "ctl00_PlaceHolderMain_uxServerCount"));
            Assert.Matches(@"^\d{6}-\d{5}-\d{6}-\d*$", Browser.Text(page, "ctl00_PlaceHolderMain_uxServerCode"));
            Assert.Equal("1", Browser.Text(page, "ctl00_PlaceHolderMain_uxNumberOfSiteCollection"));
            Assert.Equal("{6f1c2b3a-0d4e-4f5a-9b6c-7d8e9f0a1b2c}", Browser.Text(page, "ctl00_PlaceHolderMain_uxFarmID"));
            Assert.Matches("Fabrikam Labs Document Auto Title</a></td><td>1.0.1.0</td><td>Server Type</td><td>No Registration</td><td>N/A</td>", page);
            // The logo's src is resolved against the management page's URL. "IHDR" is the first
            // chunk of any PNG file.
            string logo = Regex.Match(page, "<img[^>]*src=\"([^\"]*ATLLogo.png)\"").Groups[1].Value;
            Assert.Contains("IHDR", browser.Get(new Uri(new Uri(Management), logo).ToString()));
            Assert.Equal(System.Net.HttpStatusCode.OK, browser.Status);

            // ctl02 is the first product row and ctl01 is the link inside it. The reply opens the
            // licensing page in a new window.
            page = PostBack(Management, page, Main + "uxProductLists$ctl02$ctl01");
            Assert.Contains("window.open('" + Licensing + "')", page);
        }

        [Fact]
        public void LicensingPageListsServersGeneratesKeysAndAnswersValidate()
        {
            string page = browser.Get(Licensing);
            Assert.Equal("1.0.1.0", Browser.Text(page, "ctl00_PlaceHolderMain_uxProductVersionLabel"));
            Assert.Matches("<td>SP-WFE1</td><td>[-0-9a-f]{36}</td><td>Not Registered</td><td><a disabled=\"disabled\">activate</a></td><td>1[56]</td>", page);
            Assert.Matches("<td>SP-WFE2</td>", page);

            page = PostBack(Licensing, page, Main + "uxGenerateKey");
            Assert.Matches(@"^\d+-\d+-\d+-\d+$", Browser.Fields(page)[Main + "uxKey"]);
            Assert.StartsWith("Please copy the given license key", Browser.Text(page, "ctl00_PlaceHolderMain_uxLicenseGetInfo"));

            // With no file attached, Validate reports that the key is missing.
            page = PostBack(Licensing, page, Main + "uxValidate");
            Assert.Equal("License key is not found, please upload your license.", Browser.Text(page, "ctl00_PlaceHolderMain_uxUserAlert"));

            // These hidden fields carry the file as the upload dialog hands it back (HiddenString,
            // hfFileName). The content is echoed into the page's textarea.
            page = PostBack(Licensing, page, Main + "uxValidate", "", f => { f[Main + "uxHiddenFileContent"] = "not a licence"; f[Main + "uxHiddenFileName"] = "broken.lf"; });
            Assert.Equal("License file is corrupted, please contact Elnovik.", Browser.Text(page, "ctl00_PlaceHolderMain_uxUserAlert"));
            Assert.Equal("License file broken.lf has been attached.", Browser.Text(page, "ctl00_PlaceHolderMain_uxFileName"));
            Assert.Contains("not a licence</textarea>", page);
        }

        [Fact]
        public void UploadDialogHandsOnOnlyCheckedLicenceFiles()
        {
            string url = host.CaUrl + "/_layouts/ElnoVik/DocumentAutoTitle/License/XSLicenseSupport.aspx";
            string page = browser.Get(url);
            Assert.Contains("new RegExp('(.lf)$', 'i')", page);
            Assert.Contains("alert('Invalid License file format only *.lf files are allowed.')", page);
            var fields = Browser.Fields(page);
            // The button's name and value select the upload handler.
            fields["btPostBack"] = "Upload";

            // The server looks only at HiddenRegExpCheck. When it is empty, even a .lf file is
            // dropped. When it is "Success", the content and name come back in hidden fields.
            fields["HiddenRegExpCheck"] = "";
            Assert.Equal("", Browser.Fields(browser.Upload(url, fields, "LicenseFileUpload", "skipped.lf", "ignored"))["HiddenString"]);

            fields["HiddenRegExpCheck"] = "Success";
            Dictionary<string, string> answer = Browser.Fields(browser.Upload(url, fields, "LicenseFileUpload", "farm.lf", "licence text"));
            Assert.Equal("licence text", answer["HiddenString"]);
            Assert.Equal("farm.lf", answer["hfFileName"]);
        }
    }
}
