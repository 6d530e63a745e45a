using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ElnoVik.DocumentAutoTitle.Tests
{
    /// <summary>A fresh farm in a temporary data folder, deployed the way the start command deploys it.</summary>
    public sealed class TestFarm : IDisposable
    {
        public const string CaUrl = "http://localhost:18081";
        public const string ContentUrl = "http://localhost:18080";
        public const string SettingsListTitle = "XStream Document Auto Title Settings";
        /// <summary>
        /// A unique folder per instance, so farms never share data.
        /// </summary>
        public readonly string DataFolder = Path.Combine(Path.GetTempPath(), "spfarm-" + Guid.NewGuid().ToString("N"));

        public TestFarm()
        {
            SPFarmHost.Deploy.FirstStart(Repository, DataFolder, CaUrl, ContentUrl);
            // SPFarm.Local now refers to this farm. Only one farm is open at a time, which is why
            // the assembly disables parallel test runs.
            SPFarm.Open(DataFolder);
        }

        public static string Repository { get { return SPFarmHost.Deploy.RepositoryRoot(AppDomain.CurrentDomain.BaseDirectory); } }

        /// <summary>
        /// For example, Hive("FEATURES", "X", "Feature.xml") gives
        /// &lt;DataFolder&gt;/hive/TEMPLATE/FEATURES/X/Feature.xml.
        /// </summary>
        public string Hive(params string[] path) { return Path.Combine(new[] { DataFolder, "hive", "TEMPLATE" }.Concat(path).ToArray()); }

        public Guid FeatureId(string folder)
        {
            // The id is read from the deployed Feature.xml, so it follows the package instead of a
            // copied constant.
            return new Guid((string)XElement.Load(Hive("FEATURES", folder, "Feature.xml")).Attribute("Id"));
        }

        /// <summary>Activates the XSSettingsPage feature on the farm: trial entries and timer jobs.</summary>
        public void ActivateSettingsFeature()
        {
            SPFarm.Local.Features.Add(FeatureId("ElnoVik.DocumentAutoTitle.Utils_XSSettingsPage"));
        }

        public SPWeb CaWeb { get { return new SPSite(CaUrl).OpenWeb(); } }
        public SPWeb ContentWeb { get { return new SPSite(ContentUrl).OpenWeb(); } }

        /// <summary>The settings item and the receivers as the settings page's Save writes them.</summary>
        public SPList ConfigureLibrary(string library, bool exclude, params string[] parts)
        {
            // parts[i] fills names[i], so at least six parts are required. Fewer throws
            // IndexOutOfRangeException.
            string[] names = { "Prefix_Text", "Prefix_List_Column", "Prefix_Post_Text", "Postfix_Text", "Postfix_List_Column", "Postfix_Post_Text" };
            SPWeb web = ContentWeb;
            // The settings list is created on the first call only. Its first three fields are
            // required.
            if (!web.Lists.Cast<SPList>().Any(l => l.Title == SettingsListTitle))
            {
                web.Lists.Add(SettingsListTitle, "", SPListTemplateType.GenericList);
                SPList created = web.Lists[SettingsListTitle];
                created.Fields.Add("Document_Library_List_ID", SPFieldType.Text, true);
                created.Fields.Add("Exclude_File_Extension", SPFieldType.Boolean, true);
                created.Fields.Add("Always_Set_Title", SPFieldType.Boolean, true);
                foreach (string name in names)
                    created.Fields.Add(name, SPFieldType.Text, false);
            }
            SPList lib = web.Lists[library];
            // Every call adds a new settings item, even for a library that was configured before.
            SPListItem settings = web.Lists[SettingsListTitle].Items.Add();
            settings["Document_Library_List_ID"] = lib.ID.ToString();
            settings["Exclude_File_Extension"] = exclude;
            settings["Always_Set_Title"] = true;
            // A blank part is saved as the page's no-entry marker.
            for (int i = 0; i < names.Length; i++) settings[names[i]] = parts[i] == "" ? "*)@&^$#!*" : parts[i];
            settings.Update();
            // Each library gets one receiver per event, both handled by the same class, matching
            // the count of two the page tests expect.
            foreach (SPEventReceiverType type in new[] { SPEventReceiverType.ItemAdded, SPEventReceiverType.ItemUpdated })
            {
                SPEventReceiverDefinition definition = lib.EventReceivers.Add();
                definition.Assembly = "ElnoVik.DocumentAutoTitle, Version=1.00.01.00, Culture=neutral, PublicKeyToken=36de670b0b7790cc";
                definition.Class = "ElnoVik.DocumentAutoTitle.ItemAddedorUpdated.ItemAddedorUpdated";
                definition.Type = type;
                definition.Update();
            }
            return lib;
        }

        /// <summary>Uploads a document (its name only) and reads the saved item back.</summary>
        public static SPListItem AddDocument(SPList library, string name)
        {
            SPListItem item = library.Items.Add();
            item["Name"] = name;
            item.Update();
            // The item is read back with a query so the returned item carries the Title that the
            // receivers wrote. [0] throws if nothing matches.
            return library.GetItems(new SPQuery { Query = "<Where><Eq><FieldRef Name='FileLeafRef' /><Value Type='Text'>" + name + "</Value></Eq></Where>" })[0];
        }

        public static string LocalServerId { get { return SPServer.Local.Id.ToString(); } }

        public void Dispose()
        {
            SPFarm.Close();
            // A folder that cannot be deleted is left behind rather than failing the test.
            try { Directory.Delete(DataFolder, true); } catch (IOException) { }
        }
    }
}
