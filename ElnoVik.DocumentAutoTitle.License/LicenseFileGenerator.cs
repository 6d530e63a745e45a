/*
 * Defines a SharePoint timer job that copies the license value stored for the server it runs on
 * into a file under the LAYOUTS folder. Execute runs elevated, opens the root web of the first
 * Central Administration site collection, finds the XSLicenseList item whose ServerID equals the
 * local server's ID, and writes that item's ServerValue to XSAutoTitleSettingsPage\XSLicense.lf.
 * Exceptions inside Execute are caught and dropped.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using System.Security.Principal;

using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;

namespace ElnoVik.DocumentAutoTitle.License
{
    public class LicenseFileGenerator : SPJobDefinition
    {
        /// <summary>
        /// Parameterless constructor so SharePoint can recreate the persisted job definition when
        /// it loads it.
        /// </summary>
        public LicenseFileGenerator()
        { }

        public LicenseFileGenerator(string jobName, SPService service, SPServer server, SPJobLockType targetType)
            : base(jobName, service, server, targetType)
        { }

        /// <summary>
        /// Binds the job to the farm timer service with no specific server and SPJobLockType.None,
        /// so each server running the timer service may run it; the title is set to the job name.
        /// </summary>
        public LicenseFileGenerator(string jobName)
            : base(jobName, SPFarm.Local.TimerService, null, SPJobLockType.None)
        {
            this.Title = jobName;
        }

        public override void Execute(Guid contentDbId)
        {
            try
            {
                SPSecurity.RunWithElevatedPrivileges(delegate()
                {
                    // Read inside the delegate so each run looks up the item for the machine
                    // executing it.
                    SPServer aServer = SPServer.Local;
                    SPWebService contentService = SPWebService.AdministrationService;
                    SPAdministrationWebApplication webapp = contentService.WebApplications.GetValue<SPAdministrationWebApplication>();
                    string CA_URL = webapp.Sites[0].Url;

                    using (SPSite elevatedSite = new SPSite(CA_URL))
                    {
                        elevatedSite.AllowUnsafeUpdates = true;
                        using (SPWeb elevatedWeb = elevatedSite.OpenWeb())
                        {
                            elevatedWeb.AllowUnsafeUpdates = true;
                            try
                            {
                                SPList aList = elevatedWeb.Lists["XSLicenseList"];
                                string tmpServerID = aServer.Id.ToString();
                   
                                SPQuery query = new SPQuery();
                                // CAML equality on the text field ServerID against the local
                                // server's GUID string.
                                query.Query = "<Where><Eq><FieldRef Name='ServerID' /><Value Type='Text'>" + tmpServerID + "</Value></Eq></Where>";
                                SPListItem matchedItem;

                                try
                                { 
                                    SPListItemCollection foundItems = aList.GetItems(query);
                                    // The file is written only on exactly one match; zero or
                                    // several matches leave it unwritten.
                                    if (foundItems.Count == 1)
                                    {
                                        string pagelayoutfolderPath = SPUtility.GetGenericSetupPath(@"TEMPLATE\LAYOUTS");
                                        // Replace is case-sensitive, so only a lowercase
                                        // "_layouts" part of the path is changed.
                                        pagelayoutfolderPath = pagelayoutfolderPath.Replace("_layouts", "Layouts");

                                        // create xml file
                                        matchedItem = foundItems[0];
                                        // This StreamWriter constructor creates the file or
                                        // overwrites it, and WriteLine adds a line break after the
                                        // value.
                                        StreamWriter tmpLicenseKeyWriter = new StreamWriter(pagelayoutfolderPath + "\\XSAutoTitleSettingsPage\\XSLicense.lf");
                                        tmpLicenseKeyWriter.WriteLine(matchedItem["ServerValue"].ToString());
                                        tmpLicenseKeyWriter.Close();
                                    }
                                }
                                catch (SPException e)
                                {
                                }
                                aList.Update();
                            }
                            catch (Exception ex)
                            {
                            }

                            elevatedWeb.AllowUnsafeUpdates = false;
                            elevatedWeb.Dispose();
                        }
                        elevatedSite.AllowUnsafeUpdates = false;
                        elevatedSite.Dispose();
                    }
                });
            }
            catch (Exception ex)
            {
            }
        }

        private static byte[] ATLKEY = ASCIIEncoding.ASCII.GetBytes("KEY_HERE");
        private static byte[] ATLIV = ASCIIEncoding.ASCII.GetBytes("IV__HERE");
    }
}
