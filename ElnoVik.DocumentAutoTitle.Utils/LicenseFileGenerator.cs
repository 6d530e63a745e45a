/*
 * Runs as a farm timer job and copies the local server's license item into a file. On each run it
 * elevates, opens the Central Administration site and queries XSLicenseList for the item whose
 * ServerID is the local server's id. It then writes that item's encrypted ServerValue to
 * XSLicense.lf in the XSAutoTitleSettingsPage folder under the layouts directory. Every exception
 * is caught and discarded, so a failed run leaves the previous file as it was.
 */
using System;
using System.Text;
using Microsoft.SharePoint.Administration;
using System.Security.Cryptography;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using System.IO;

namespace ElnoVik.DocumentAutoTitle.Utils
{
    public class LicenseFileGenerator : SPJobDefinition
    {
        /// <summary>
        /// SharePoint needs a parameterless constructor to rebuild saved job definitions.
        /// </summary>
        public LicenseFileGenerator()
           : base()
        {

        }

        public LicenseFileGenerator(string jobName, SPService service, SPServer server, SPJobLockType targetType)
            : base(jobName, service, server, targetType)
        {
        }  

        /// <summary>
        /// The job is bound to the timer service with no target server. SPJobLockType.None lets
        /// every server that runs the timer service execute it, and each server writes its own
        /// file.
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
                    SPServer server1 = SPServer.Local;
                    SPWebService service = SPWebService.AdministrationService;
                    SPAdministrationWebApplication web = service.WebApplications.GetValue<SPAdministrationWebApplication>();
                    string CA_URL = web.Sites[0].Url;
                    using (SPSite site = new SPSite(CA_URL))
                    {
                        site.AllowUnsafeUpdates = true;
                        using (SPWeb web1 = site.OpenWeb())
                        {
                            web1.AllowUnsafeUpdates = true;
                            try
                            {
                                SPList XSLicenseList = web1.Lists["XSLicenseList"];
                                String Server_ID = server1.Id.ToString();
                                SPListItem item;
                                SPQuery query = new SPQuery();
                                // ServerID is compared as text against the local server's Guid
                                // string.
                                query.Query = "<Where><Eq><FieldRef Name='ServerID' /><Value Type='Text'>" + Server_ID + "</Value></Eq></Where>";
                                SPListItemCollection items;
                                try
                                {
                                    items = XSLicenseList.GetItems(query);
                                    // A file is written only when exactly one item matches. No
                                    // match, or duplicate matches, leave the file untouched.
                                    if (items.Count == 1)
                                    {

                                        string _20LayoutsFolder;
                                        _20LayoutsFolder = SPUtility.GetGenericSetupPath("TEMPLATE\\LAYOUTS");
                                        // Any "_layouts" in the setup path is replaced by
                                        // "Layouts". A path without that text is left unchanged.
                                        _20LayoutsFolder = _20LayoutsFolder.Replace("_layouts", "Layouts");

                                        item = items[0];
                                        // The file is overwritten on each run. If the folder does
                                        // not exist, the exception is caught and nothing is
                                        // written.
                                        StreamWriter writer = new StreamWriter(_20LayoutsFolder + "\\XSAutoTitleSettingsPage\\XSLicense.lf");
                                        writer.WriteLine((item["ServerValue"]).ToString());
                                        writer.Close();


                                    }
                                }
                                catch (SPException err)
                                {

                                }
                                XSLicenseList.Update();
                            }
                            catch (Exception err)
                            {

                            }
                            web1.AllowUnsafeUpdates = false;
                            web1.Dispose();
                        }
                        site.AllowUnsafeUpdates = false;
                        site.Dispose();
                    }
                });
            }
            catch (Exception err)
            {
               
            }
        }
       

        private static byte[] ATLKEY = System.Text.Encoding.ASCII.GetBytes("CHANGEME");
        private static byte[] ATLIV = System.Text.Encoding.ASCII.GetBytes("IV_HERE_");
    }
}
