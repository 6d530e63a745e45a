using System.Collections.Generic;
using System.Net;
using Xunit;

namespace ElnoVik.DocumentAutoTitle.Tests
{
    /// <summary>The start command, the host's pages, and a second start on the same data folder.</summary>
    public class HostTests
    {
        [Fact]
        public void FeaturesLibrariesAndAccessSurviveARestart()
        {
            var browser = new Browser();
            var first = new Host();
            using (Host host = first)
            {
                host.ActivateFeatures();
                Assert.Contains("License Management", browser.Get(host.CaUrl + "/_layouts/settings.aspx"));
                string library = host.ContentUrl + "/_layouts/library.aspx?List=Documents";
                browser.Upload(library, new Dictionary<string, string>(), "file", "one.docx", "1");
                browser.Upload(library, new Dictionary<string, string>(), "file", "two.docx", "2");
                string page = browser.Get(library);
                Assert.Contains("<td class=\"FileLeafRef\">one.docx</td>", page);
                Assert.Contains("<td class=\"FileLeafRef\">two.docx</td>", page);
                Assert.Contains("<td class=\"Title\"></td>", page);
                browser.Post(library, new Dictionary<string, string> { { "id", "2" }, { "title", "Edited" } });
                Assert.Contains("<td class=\"Title\">Edited</td>", browser.Get(library));
            }
            // This starts again on the first host's data folder as "reader". Features must still
            // be active, and the settings page must refuse this user.
            using (var host = new Host(first, "reader"))
            {
                Assert.DoesNotContain("Inactive", browser.Get(host.CaUrl + "/_admin/features.aspx"));
                browser.Get(host.ContentUrl + "/_layouts/ElnoVik/DocumentAutoTitle/Utils/XSDocumentAutoTitleSettings.aspx");
                Assert.Equal(HttpStatusCode.Forbidden, browser.Status);
            }
            // This runs only after both hosts are disposed, since both used the same folder.
            first.DeleteData();
        }
    }
}
