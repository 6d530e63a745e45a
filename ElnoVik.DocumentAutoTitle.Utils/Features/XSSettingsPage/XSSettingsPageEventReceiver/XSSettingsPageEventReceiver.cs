/*
 * Registers two farm timer jobs and keeps a hidden Central Administration list that holds one
 * encrypted license record per farm web server. On activation, the code finds the Central
 * Administration site URL and deletes any jobs named XStreamATLTimerControl or XSLicenseGenerator.
 * It then adds them again on one- and ten-minute schedules, calls Creating_Licenselist and runs
 * XSLicenseGenerator once. Creating_Licenselist either builds the list with a trial row per
 * server, or, when the list exists, rewrites stored dates for known servers and adds rows for
 * servers it lacks. Encrypt and Decrypt share one static DES key and IV for the ServerValue and
 * License_Copy fields, and deactivation deletes both jobs.
 */
using System;
using System.Data;

using System.Runtime.InteropServices;

using System.Text;

using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;
using Microsoft.SharePoint.Utilities;
using System.Security.Cryptography;
using System.IO;

namespace ElnoVik.DocumentAutoTitle.Utils.Features.XSSettingsPage.XSSettingsPageEventReceiver
{
    /// <summary>
    /// This class handles events raised during feature activation, deactivation, installation, uninstallation, and upgrade.
    /// </summary>
    /// <remarks>
    /// The GUID attached to this class may be used during packaging and should not be modified.
    /// </remarks>

    [Guid("b1a1a0ea-a8a1-472e-baf5-c5992c6629c1")]
    public class XSSettingsPageEventReceiver : SPFeatureReceiver
    {
        // Days before trial license expires
        private const int DAYS_TRIAL = 15;

        /// <summary>
        /// Order matters here: the old jobs are removed before the new ones are added, the list is
        /// created only after both jobs exist, and the license job runs its first pass last, so it
        /// finds the list already in place.
        /// </summary>
        public override void FeatureActivated(SPFeatureReceiverProperties properties)
        {
            // The Central Administration web application is read from the administration web
            // service, and its first site collection supplies the URL reopened below;
            // Creating_Licenselist repeats the same lookup on its own.
            SPWebService administrationService = SPWebService.AdministrationService;
            SPAdministrationWebApplication appAdminWebApp = administrationService.WebApplications.GetValue<SPAdministrationWebApplication>();
            string CA_URL = "";
            CA_URL = appAdminWebApp.Sites[0].Url;
            // Everything inside runs under elevated privileges; the site and web opened here are
            // used only to turn AllowUnsafeUpdates on and off around the job changes.
            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                using (SPSite site_CA2 = new SPSite(CA_URL))
                {
                    site_CA2.AllowUnsafeUpdates = true;
                    using (SPWeb web_CA2 = site_CA2.OpenWeb())
                    {
                        web_CA2.AllowUnsafeUpdates = true;
                        try
                        {
                            // Jobs are matched by exact name, so activating the feature again
                            // replaces both jobs instead of adding duplicates.
                            foreach (SPJobDefinition job in SPFarm.Local.TimerService.JobDefinitions)
                            {
                                if (job.Name == "XStreamATLTimerControl")
                                {
                                    job.Delete();
                                }
                                else if (job.Name == "XSLicenseGenerator")
                                {
                                    job.Delete();
                                }
                            }

                            // The ATL updater job gets a minute schedule with Interval 1 and a
                            // start window spanning the whole minute (seconds 0 to 59), so it runs
                            // every minute.
                            ServiceATLUpdater mJobDef = new ServiceATLUpdater("XStreamATLTimerControl");
                            SPMinuteSchedule mSchedule = new SPMinuteSchedule();
                            mSchedule.BeginSecond = 0;
                            mSchedule.EndSecond = 59;
                            mSchedule.Interval = 1;
                            mJobDef.Schedule = mSchedule;
                            // The job definition is saved with Update and then also added to the
                            // local timer service's job collection.
                            mJobDef.Update();
                            SPFarm.Local.TimerService.JobDefinitions.Add(mJobDef);

                            // The license generator gets the same kind of minute schedule, but
                            // Interval 10 makes it run every ten minutes.
                            LicenseFileGenerator mJobDefLic = new LicenseFileGenerator("XSLicenseGenerator");
                            SPMinuteSchedule mScheduleLic = new SPMinuteSchedule();
                            mScheduleLic.BeginSecond = 0;
                            mScheduleLic.EndSecond = 59;
                            mScheduleLic.Interval = 10;
                            mJobDefLic.Schedule = mScheduleLic;
                            mJobDefLic.Update();
                            SPFarm.Local.TimerService.JobDefinitions.Add(mJobDefLic);
                        }
                        catch (Exception ad)
                        {
                            // Any failure while deleting or registering jobs is rethrown, so
                            // activation stops before the license list is touched.
                            throw;
                        }


                        // Builds the license list, or brings it up to date, before the license
                        // job's first run.
                        Creating_Licenselist();
                        // Run the Job of LicenseList Creator First Time
                        try
                        {
                            // The job is found again by name and executed in this process; an
                            // exception from this first run is caught and ignored, so activation
                            // still succeeds.
                            foreach (SPJobDefinition job in SPFarm.Local.TimerService.JobDefinitions)
                            {

                                if (job.Name == "XSLicenseGenerator")
                                {
                                    job.Execute(Guid.Empty);
                                }

                            }
                        }
                        catch (Exception ad)
                        {
                        }

                        // Run the Job of LicenseList Creator First Time Ends Here

                        web_CA2.AllowUnsafeUpdates = false;
                        // The using blocks would also dispose these objects; AllowUnsafeUpdates is
                        // reset first so the flags are cleared before disposal.
                        web_CA2.Dispose();
                    }
                    site_CA2.AllowUnsafeUpdates = false;
                    site_CA2.Dispose();
                }

            });

        }

        /// <summary>
        /// Deletes both timer jobs by name under elevated privileges and rethrows any failure, so a
        /// failed delete stops deactivation; the license list is left in place.
        /// </summary>
        public override void FeatureDeactivating(SPFeatureReceiverProperties properties)
        {
            SPSecurity.RunWithElevatedPrivileges(delegate()
            {

                try
                {
                    foreach (SPJobDefinition job in SPFarm.Local.TimerService.JobDefinitions)
                    {
                        if (job.Name == "XStreamATLTimerControl")
                        {
                            job.Delete();
                        }
                        else if (job.Name == "XSLicenseGenerator")
                        {
                            job.Delete();
                        }
                    }
                }
                catch (Exception ad)
                {
                    throw;
                }

            });


        }


        /// <summary>
        /// No work is done when the feature is installed or uninstalled.
        /// </summary>
        public override void FeatureInstalled(SPFeatureReceiverProperties properties)
        {
        }


        public override void FeatureUninstalling(SPFeatureReceiverProperties properties)
        {


        }

        /// <summary>
        /// Creates or updates the hidden XSLicenseList on the Central Administration root web;
        /// every exception inside the inner try is caught and discarded, so a failure partway
        /// through leaves whatever rows were already saved.
        /// </summary>
        public void Creating_Licenselist()
        {
            SPSecurity.RunWithElevatedPrivileges(delegate()
            {

                SPWebService administrationService = SPWebService.AdministrationService;
                SPAdministrationWebApplication appAdminWebApp = administrationService.WebApplications.GetValue<SPAdministrationWebApplication>();
                string CA_URL = "";
                CA_URL = appAdminWebApp.Sites[0].Url;

                using (SPSite site_CA2 = new SPSite(CA_URL))
                {
                    site_CA2.AllowUnsafeUpdates = true;
                    using (SPWeb web_CA2 = site_CA2.OpenWeb())
                    {
                        web_CA2.AllowUnsafeUpdates = true;
                        try
                        {
                            // The list counts as present only if a list has both the XMLForm base
                            // template and the exact, case-sensitive title XSLicenseList; a
                            // same-named list of another template does not count.
                            bool islistexists = false;
                            foreach (SPList list in web_CA2.Lists)
                            {
                                if (list.BaseTemplate == SPListTemplateType.XMLForm)
                                {
                                    if (list.Title.Equals("XSLicenseList"))
                                    {
                                        islistexists = true;
                                    }
                                }
                            }

                            if (!islistexists)
                            {
                                //This Area will be executed only if List is not
                                //previously exists

                                Guid guidlist = web_CA2.Lists.Add("XSLicenseList", "This is a list of license settings for the ElnoVik Document Auto Title product.", SPListTemplateType.XMLForm);
                                // The new list is hidden and saved, then looked up again by title
                                // before the columns are added.
                                SPList list1 = web_CA2.Lists[guidlist];
                                list1.Hidden = true;
                                list1.Update();
                                web_CA2.Update();
                                SPList LicenseList = web_CA2.Lists["XSLicenseList"];
                                // ServerID and ServerValue are required; HASH_KEY_SUMMARY,
                                // License_Copy and IsTrial are optional and are filled in later or
                                // on some rows only.
                                LicenseList.Fields.Add("ServerID", SPFieldType.Text, true);
                                LicenseList.Fields.Add("ServerValue", SPFieldType.Note, true);
                                LicenseList.Fields.Add("HASH_KEY_SUMMARY", SPFieldType.Text, false);
                                LicenseList.Fields.Add("License_Copy", SPFieldType.Text, false);
                                LicenseList.Fields.Add("IsTrial", SPFieldType.Boolean, false);
                                LicenseList.Update();
                                // One list row is added for each web server in the farm
                                // configuration.
                                SPGlobalAdmin admin = new SPGlobalAdmin();
                                SPWebServerCollection servers = admin.Config.WebServers;

                                // Each record is eleven fields joined with the separator string,
                                // with a separator after the last field too, so a parser splitting
                                // on it finds an empty trailing piece.
                                string key = "";
                                string letter_separate = "|-*-|";
                                string NOT_ENTERED = "NOT_ENTERED";

                                // Each row stores the server Id in clear in ServerID and the whole
                                // encrypted record in ServerValue, which is how later code pairs
                                // servers with rows.
                                foreach (SPWebServer server in servers)
                                {
                                    SPListItem newItem = LicenseList.Items.Add();
                                    newItem["ServerID"] = server.Id.ToString();
                                    key = "";
                                    //serverId
                                    key = key + server.Id.ToString() + letter_separate;

                                    //InstalledDate
                                    key = key + DateTime.Now.ToString("yyyy-MM-dd HH:mm tt") + letter_separate;

                                    //DaysRemaining
                                    key = key + DAYS_TRIAL + letter_separate;

                                    //LastUpdatedDate
                                    key = key + DateTime.Now.ToString("yyyy-MM-dd HH:mm tt") + letter_separate;

                                    //IsTrial
                                    key = key + "true" + letter_separate;

                                    //EndDate
                                    DateTime day = DateTime.Now;
                                    // The end date is written as now plus 16 days, while the
                                    // DaysRemaining field written above holds DAYS_TRIAL, which is
                                    // 15.
                                    day = day.AddDays(16);
                                    key = key + day.ToString("yyyy-MM-dd HH:mm tt") + letter_separate;

                                    //IsExpired
                                    key = key + "false" + letter_separate;

                                    //IsEligableToEntendTrial
                                    key = key + "true" + letter_separate;

                                    // Key
                                    key = key + NOT_ENTERED + letter_separate;

                                    //Key Text
                                    key = key + NOT_ENTERED + letter_separate;

                                    //Key Installed Date
                                    key = key + NOT_ENTERED + letter_separate;

                                    //Encrypt
                                    string Encrypted = Encrypt(key).ToString();

                                    // Encrypt throws on an empty string, but the record always
                                    // contains the separators, so it is never empty here.
                                    newItem["ServerValue"] = Encrypted;
                                    newItem["IsTrial"] = true;
                                    newItem.Update();
                                }

                                //Generating Unique Hash Key
                                string letter = "";



                                // All ServerValue strings are joined in list order, encoded as
                                // UTF-16 and hashed with SHA-512; the Base64 hash is then written
                                // to every row, so every row holds the same summary of the whole
                                // list.
                                foreach (SPListItem item in LicenseList.Items)
                                {

                                    letter += item["ServerValue"].ToString();

                                }

                                // Because Encoding.Unicode is UTF-16, each character becomes two
                                // bytes before hashing; the Base64 of the 64-byte SHA-512 hash is
                                // 88 characters.
                                byte[] bytes = Encoding.Unicode.GetBytes(letter);
                                SHA512 shaM = new SHA512Managed();
                                shaM.ComputeHash(bytes);
                                string HASH_KEY_SUMMARY = Convert.ToBase64String(shaM.Hash);

                                // Each row is saved on its own because the summary can only be
                                // computed after every ServerValue exists.
                                foreach (SPListItem item in LicenseList.Items)
                                {

                                    item["HASH_KEY_SUMMARY"] = HASH_KEY_SUMMARY;
                                    item.Update();

                                }
                                LicenseList.Update();
                            }
                            else
                            {
                                // This Area will be executed if license list exists
                                SPList LicenseList = web_CA2.Lists["XSLicenseList"];

                                // The existing-list path pairs current farm servers with rows by
                                // ServerID, updates the rows it finds and adds rows for servers
                                // that have none.
                                SPGlobalAdmin admin = new SPGlobalAdmin();
                                SPWebServerCollection servers = admin.Config.WebServers;

                                //Getting Rows needed to be built in XSList
                                int numberofItemsReq = servers.Count - LicenseList.Items.Count;

                                // numberofItemsReq is the server count minus the row count; with 3
                                // servers and 2 rows it is 1, and the array below gets length 2.
                                string letter_separate = "|-*-|";
                                string NOT_ENTERED = "NOT_ENTERED";
                                string prevLicenseCopy = "";
                                // The array holds the Ids of servers with no matching row; slots
                                // that are never filled stay null and match no server below.
                                string[] unRelevantItems = new string[numberofItemsReq + 1];
                                int unRelevantIndex = 0;
                                int DaysRemain = 0;
                                SPListItemCollection lstItems = LicenseList.Items;
                                // DaysRemain is overwritten for each matched server, so after the
                                // loop it reflects the last matched server in farm order.
                                foreach (SPWebServer server in servers)
                                {
                                    
                                    bool islistEntryFound = false;
                                    foreach (SPListItem item in lstItems)
                                    {

                                        // Ids are compared as strings while ignoring case; a
                                        // server may match more than one row, and every match is
                                        // visited.
                                        if (Convert.ToString(item["ServerID"]).Equals(server.Id.ToString(), StringComparison.CurrentCultureIgnoreCase) == true)
                                        {
                                            islistEntryFound = true;
                                            // Only the first non-empty License_Copy found is
                                            // decrypted and kept; it is reused later for the rows
                                            // of servers that were added.
                                            if (string.IsNullOrEmpty(prevLicenseCopy)==true && !string.IsNullOrEmpty(Convert.ToString(item["License_Copy"])))
                                            {
                                                prevLicenseCopy = Decrypt(Convert.ToString(item["License_Copy"]));
                                            }
                                        }
                                    
                                    }
                                    
                                    // A server with no row is recorded, and the loop moves on to
                                    // the next server without parsing dates.
                                    if (islistEntryFound == false)
                                    {
                                        unRelevantItems[unRelevantIndex] = server.Id.ToString();
                                        unRelevantIndex++;
                                        continue;
                                    }
                                    else
                                    {
                                        // The parser is built from the Central Administration URL
                                        // and the server Id, so it reads and writes that server's
                                        // record on its own, outside lstItems.
                                        LicenseListParser licParser = new LicenseListParser(CA_URL, server.Id.ToString());
                                        try
                                        {
                                            try
                                            {

                                                // Each of the three dates is read, parsed with the
                                                // current culture, and written back as yyyy-MM-dd
                                                // HH:mm tt, which brings older stored formats to a
                                                // single layout; the 24-hour hour is followed by an
                                                // AM/PM designator.
                                                DateTime endDate = DateTime.Parse(licParser.ParseAndRetrieve_needed_ListEntries(LicenseFieldName.EndDate, false));
                                                licParser.Update_needed_ListEntries(LicenseFieldName.EndDate, endDate.ToString("yyyy-MM-dd HH:mm tt"));
                                                // Each rewritten date is also appended to a local
                                                // text file through writemE, tagged with the field
                                                // name.
                                                writemE(endDate.ToString("yyyy-MM-dd HH:mm tt") + "endDAte");
                                                DateTime LastUpdatedDate = DateTime.Parse(licParser.ParseAndRetrieve_needed_ListEntries(LicenseFieldName.LastUpdatedDate, false));
                                                licParser.Update_needed_ListEntries(LicenseFieldName.LastUpdatedDate, LastUpdatedDate.ToString("yyyy-MM-dd HH:mm tt"));
                                                writemE(LastUpdatedDate.ToString("yyyy-MM-dd HH:mm tt") + "LastUpdatedDate");
                                                DateTime InstalledDate = DateTime.Parse(licParser.ParseAndRetrieve_needed_ListEntries(LicenseFieldName.InstalledDate, false));
                                                licParser.Update_needed_ListEntries(LicenseFieldName.InstalledDate, InstalledDate.ToString("yyyy-MM-dd HH:mm tt"));
                                                writemE(InstalledDate.ToString("yyyy-MM-dd HH:mm tt") + "InstalledDate");
                                               
                                            }
                                            catch (Exception ec)
                                            {
                                                // If culture parsing fails, each date is read again
                                                // and passed through DateFromString, which swaps the
                                                // first two parts before parsing.
                                                string strEndDate = Convert.ToString(licParser.ParseAndRetrieve_needed_ListEntries(LicenseFieldName.EndDate, false));
                                                licParser.Update_needed_ListEntries(LicenseFieldName.EndDate, DateFromString(strEndDate).ToString("yyyy-MM-dd HH:mm tt"));


                                                string strLastUpdatedDate = Convert.ToString(licParser.ParseAndRetrieve_needed_ListEntries(LicenseFieldName.LastUpdatedDate, false));
                                                licParser.Update_needed_ListEntries(LicenseFieldName.LastUpdatedDate, DateFromString(strLastUpdatedDate).ToString("yyyy-MM-dd HH:mm tt"));


                                                string strInstalledDate = Convert.ToString(licParser.ParseAndRetrieve_needed_ListEntries(LicenseFieldName.InstalledDate, false));
                                                licParser.Update_needed_ListEntries(LicenseFieldName.InstalledDate, DateFromString(strInstalledDate).ToString("yyyy-MM-dd HH:mm tt"));



                                            }
                                        }
                                        finally
                                        {
                                            // The finally block runs whether the try or the
                                            // fallback succeeded; it parses EndDate once more and
                                            // keeps the whole days left, so with 5.9 days left
                                            // DaysRemain is 5, and a past date gives zero or a
                                            // negative count.
                                            DateTime cDT = DateTime.Parse(licParser.ParseAndRetrieve_needed_ListEntries(LicenseFieldName.EndDate, false));

                                            DaysRemain = (cDT - DateTime.Now).Days;
                                        }




                                    }

                                }


                                // if previous list has licenses


                                foreach (SPWebServer server in servers)
                                {
                                    // Rows are added only when the array has more than one slot,
                                    // meaning at least one server lacked a row; the two branches
                                    // differ by whether a License_Copy was found earlier.
                                    if (unRelevantItems.Length > 1 && string.IsNullOrEmpty(prevLicenseCopy) == false)
                                    {
                                        // When a license copy exists, the new server's record is
                                        // written as already licensed: IsTrial false, IsExpired
                                        // true, not eligible to extend, end date now, with the
                                        // decrypted copy as Key Text and now as Key Installed
                                        // Date.
                                        for (int d = 0; d < unRelevantItems.Length; d++)
                                        {

                                            if (server.Id.ToString().Equals(unRelevantItems[d], StringComparison.CurrentCultureIgnoreCase))
                                            {
                                                // The new row's ServerID is the server Id, so the
                                                // next run finds it through the match above.
                                                SPListItem newItem = LicenseList.Items.Add();
                                                newItem["ServerID"] = server.Id.ToString();
                                                string newKey = "";
                                                //ServerId
                                                newKey = newKey + server.Id.ToString() + letter_separate;

                                                //InstalledDate
                                                newKey = newKey + DateTime.Now.ToString("yyyy-MM-dd HH:mm tt") + letter_separate;

                                                //DaysRemaining
                                                newKey = newKey + DAYS_TRIAL + letter_separate;

                                                //LastUpdatedDate
                                                newKey = newKey + DateTime.Now.ToString("yyyy-MM-dd HH:mm tt") + letter_separate;

                                                //IsTrial
                                                newKey = newKey + "false" + letter_separate;

                                                //EndDate
                                                newKey = newKey + DateTime.Now.ToString("yyyy-MM-dd HH:mm tt") + letter_separate;

                                                //IsExpired
                                                newKey = newKey + "true" + letter_separate;

                                                //IsEligableToEntendTrial
                                                newKey = newKey + "false" + letter_separate;

                                                // Key
                                                newKey = newKey + NOT_ENTERED + letter_separate;

                                                //Key Text
                                                newKey = newKey + prevLicenseCopy + letter_separate;

                                                //Key Installed Date
                                                newKey = newKey + DateTime.Now.ToString("yyyy-MM-dd HH:mm tt") + letter_separate;

                                                //Encrypt
                                                string EncryptedN = Encrypt(newKey).ToString();

                                                newItem["ServerValue"] = EncryptedN;
                                                // The license copy is encrypted again for this row's
                                                // License_Copy field.
                                                newItem["License_Copy"] = Encrypt(prevLicenseCopy);

                                                newItem.Update();

                                                // The list is saved after each added row.
                                                LicenseList.Update();
                                            }
                                        }
                                    }
                                    else if (unRelevantItems.Length > 1 && string.IsNullOrEmpty(prevLicenseCopy) == true)
                                    {
                                        // Without a license copy, the new record is a trial with
                                        // IsTrial true and IsExpired true; its end date is now
                                        // plus DaysRemain plus one day, so with DaysRemain 5 it
                                        // ends six days from now.
                                        for (int d = 0; d < unRelevantItems.Length; d++)
                                        {

                                            if (server.Id.ToString().Equals(unRelevantItems[d], StringComparison.CurrentCultureIgnoreCase))
                                            {
                                                SPListItem newItem = LicenseList.Items.Add();
                                                newItem["ServerID"] = server.Id.ToString();
                                                string newKey = "";
                                                //ServerId
                                                newKey = newKey + server.Id.ToString() + letter_separate;

                                                //InstalledDate
                                                newKey = newKey + DateTime.Now.ToString("yyyy-MM-dd HH:mm tt") + letter_separate;

                                                //DaysRemaining
                                                newKey = newKey + DAYS_TRIAL + letter_separate;

                                                //LastUpdatedDate
                                                newKey = newKey + DateTime.Now.ToString("yyyy-MM-dd HH:mm tt") + letter_separate;

                                                //IsTrial
                                                newKey = newKey + "true" + letter_separate;

                                                //EndDate
                                                newKey = newKey + DateTime.Now.AddDays(DaysRemain+1).ToString("yyyy-MM-dd HH:mm tt") + letter_separate;

                                                //IsExpired
                                                newKey = newKey + "true" + letter_separate;

                                                //IsEligableToEntendTrial
                                                newKey = newKey + "true" + letter_separate;

                                                // Key
                                                newKey = newKey + NOT_ENTERED + letter_separate;

                                                //Key Text
                                                newKey = newKey + prevLicenseCopy + letter_separate;

                                                //Key Installed Date
                                                newKey = newKey + NOT_ENTERED + letter_separate;

                                                //Encrypt
                                                string Encrypted = Encrypt(newKey).ToString();

                                                // Key Text here holds the empty prevLicenseCopy;
                                                // Encrypt is given that empty string for
                                                // License_Copy and throws ArgumentNullException,
                                                // which the outer catch swallows after this row's
                                                // fields are set but before it is saved.
                                                newItem["ServerValue"] = Encrypted;
                                                newItem["License_Copy"] = Encrypt(prevLicenseCopy);

                                                newItem.Update();

                                                LicenseList.Update();
                                            }
                                        }
                                    }



                                    //Generating Unique Hash Key
                                    string HashKeyString = "";



                                    // The summary hash sits inside the per-server loop, so it is
                                    // recomputed and written to every row once per farm server;
                                    // each pass includes any rows added so far.
                                    foreach (SPListItem item in LicenseList.Items)
                                    {

                                        HashKeyString += item["ServerValue"].ToString();

                                    }

                                    // Same hashing as the create path: UTF-16 bytes, SHA-512,
                                    // Base64, stored on every row.
                                    byte[] Hashbytes = Encoding.Unicode.GetBytes(HashKeyString);
                                    SHA512 HashSHAM = new SHA512Managed();
                                    HashSHAM.ComputeHash(Hashbytes);
                                    string HASH_KEY_SUMMARY = Convert.ToBase64String(HashSHAM.Hash);

                                    foreach (SPListItem item in LicenseList.Items)
                                    {

                                        item["HASH_KEY_SUMMARY"] = HASH_KEY_SUMMARY;
                                        item.Update();

                                    }

                                    LicenseList.Update();

                                }
                            }

                        }
                        catch (Exception ad)
                        {

                        }

                        // Unsafe updates are turned off again on the web and the site before the
                        // using blocks end.
                        web_CA2.AllowUnsafeUpdates = false;
                        web_CA2.Dispose();
                    }
                    site_CA2.AllowUnsafeUpdates = false;
                    site_CA2.Dispose();
                }
            });
        }
        /// <summary>
        /// Appends one line to a fixed local text file and silently ignores any I/O error, so
        /// logging never stops the caller.
        /// </summary>
        public void writemE(string strname)
        {
            try
            {
                // The writer opens the file in append mode, creating it if needed, and is closed
                // after each line.
                StreamWriter file4 = new StreamWriter(@"C:\log.txt", true);
                file4.WriteLine(strname);
                file4.Close();
            }

            catch
            {
            }
        }
        /// <summary>
        /// Swaps the first two-character field and the two characters at positions 3 and 4, keeping
        /// whatever follows index 6; an input laid out as MM/dd/rest becomes dd/MM/rest. It is then
        /// parsed with the current culture and throws if the input is shorter than six characters.
        /// </summary>
        public DateTime DateFromString(string date)
        {
            string month = date.Substring(0, 2);
            string day = date.Substring(3, 2);
            string date1 = day + "/" + month + "/" + date.Substring(6);
            return DateTime.Parse(date1);

        }
        /// <summary>
        /// The key and IV are the ASCII bytes of fixed strings; DES needs both to be eight bytes,
        /// and Encrypt and Decrypt must use the same pair for stored values to round-trip.
        /// </summary>
        private static byte[] ATLKEY = System.Text.Encoding.ASCII.GetBytes("KEY-HERE");
        private static byte[] ATLIV = System.Text.Encoding.ASCII.GetBytes("IV--HERE");

        /// <summary>
        /// Encrypts the UTF-8 text of the string with DES in the provider's default mode and
        /// padding and returns Base64; an empty or null input throws ArgumentNullException.
        /// </summary>
        public static string Encrypt(string originalString)
        {
            if (String.IsNullOrEmpty(originalString))
            {
                throw new ArgumentNullException("The string which needs to be encrypted can not be null.");
            }
            // A new provider, memory stream and crypto stream are built for each call, so no
            // cipher state is shared between calls.
            DESCryptoServiceProvider cryptoProvider = new DESCryptoServiceProvider();
            cryptoProvider.Key = ATLKEY;
            cryptoProvider.IV = ATLIV;
            MemoryStream memoryStream = new MemoryStream();
            CryptoStream cryptoStream = new CryptoStream(memoryStream, cryptoProvider.CreateEncryptor(cryptoProvider.Key, cryptoProvider.IV), CryptoStreamMode.Write);
            StreamWriter writer = new StreamWriter(cryptoStream);
            writer.Write(originalString);
            writer.Flush();
            // FlushFinalBlock writes the padded last block; without it the output would lack its
            // final bytes and Decrypt would fail.
            cryptoStream.FlushFinalBlock();
            writer.Flush();
            // GetBuffer can be longer than the data written, so only the first Length bytes are
            // encoded.
            return Convert.ToBase64String(memoryStream.GetBuffer(), 0, (int)memoryStream.Length);
        }

        /// <summary>
        /// Reverses Encrypt: it Base64-decodes, decrypts with the same key and IV and reads the
        /// result as text; an empty or null input throws ArgumentNullException, and malformed
        /// Base64 or a wrong key throws from the decode or the decryptor.
        /// </summary>
        public static string Decrypt(string cryptedString)
        {
            if (String.IsNullOrEmpty(cryptedString))
            {
                throw new ArgumentNullException("The string which needs to be decrypted can not be null.");
            }
            DESCryptoServiceProvider cryptoProvider = new DESCryptoServiceProvider();
            cryptoProvider.Key = ATLKEY;
            cryptoProvider.IV = ATLIV;
            // The memory stream wraps the decoded bytes, and the crypto stream decrypts them as
            // they are read.
            MemoryStream memoryStream = new MemoryStream(Convert.FromBase64String(cryptedString));
            CryptoStream cryptoStream = new CryptoStream(memoryStream,
            cryptoProvider.CreateDecryptor(cryptoProvider.Key, cryptoProvider.IV), CryptoStreamMode.Read);
            StreamReader reader = new StreamReader(cryptoStream);
            // ReadToEnd returns the full plaintext; StreamReader detects the encoding, defaulting
            // to UTF-8, which matches the writer in Encrypt.
            return reader.ReadToEnd();
        }
    }
}
