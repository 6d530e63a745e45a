/*
 * Sets up and tears down license tracking for the product on the farm's Central Administration
 * site. On activation it deletes and recreates two farm timer jobs, one every minute and one every
 * ten minutes, builds or extends a hidden license list, and then starts the ten-minute job at
 * once. On deactivation it deletes both jobs. The list holds one item per farm web server; each
 * item carries a delimited field string encrypted with DES by Encrypt, and all items carry one
 * SHA-512 summary of those strings. Timer-job collection changes run with
 * RemoteAdministratorAccessDenied cleared, and the earlier value is put back in a finally block.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;

namespace ElnoVik.DocumentAutoTitle.Utils.Features.XSSettingsPage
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
        /// <summary>
        /// Trial length in days. It is written into each new server's value string, and the end
        /// date is set DAYS_TRIAL + 1 days from now, so 15 gives an end date 16 days ahead.
        /// </summary>
        private const int DAYS_TRIAL=15;

        /// <summary>
        /// The order is fixed: the jobs are recreated first, then Creating_Licenselist makes sure
        /// the list and items exist, and only then is the generator job run. Running it last
        /// matters because its Execute reads XSLicenseList.
        /// </summary>
        public override void FeatureActivated(SPFeatureReceiverProperties properties)
        {

            SPWebService service = SPWebService.AdministrationService;
            // The Central Administration URL is the URL of the first site collection in the
            // administration web application. It is read before elevation and reused inside the
            // delegate.
            SPAdministrationWebApplication adminWebApp = service.WebApplications.GetValue<SPAdministrationWebApplication>();
            string CA_URL = "";
            CA_URL = adminWebApp.Sites[0].Url;

            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                using (SPSite site = new SPSite(CA_URL))
                {
                    site.AllowUnsafeUpdates = true;
                    using (SPWeb web = site.OpenWeb())
                    {
                        web.AllowUnsafeUpdates = true;
                        // The current flag is saved so that the finally block can restore it
                        // whether the job changes succeed or throw.
                        bool remoteDeniedBeforeJobs = SPWebService.ContentService.RemoteAdministratorAccessDenied;
                        try
                        {
                            SPWebService.ContentService.RemoteAdministratorAccessDenied = false;

                            // Any existing job with either name is deleted first, so activating
                            // the feature again replaces the jobs instead of adding second copies.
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

                            ServiceATLUpdater updaterJob = new ServiceATLUpdater("XStreamATLTimerControl");
                            // BeginSecond 0 and EndSecond 59 let the timer start the job anywhere
                            // inside each minute window, and Interval 1 makes it run every minute.
                            SPMinuteSchedule updaterSchedule = new SPMinuteSchedule();
                            updaterSchedule.BeginSecond = 00;
                            updaterSchedule.EndSecond = 59;
                            updaterSchedule.Interval = 1;
                            updaterJob.Schedule = updaterSchedule;
                            // The job definition is saved with Update before it is added to the
                            // farm timer service's job collection.
                            updaterJob.Update();
                            SPFarm.Local.TimerService.JobDefinitions.Add(updaterJob);

                            LicenseFileGenerator generatorJob = new LicenseFileGenerator("XSLicenseGenerator");
                            SPMinuteSchedule generatorSchedule = new SPMinuteSchedule();
                            generatorSchedule.BeginSecond = 00;
                            generatorSchedule.EndSecond = 59;
                            // An interval of 10 makes the license file generator run every ten
                            // minutes.
                            generatorSchedule.Interval = 10;
                            generatorJob.Schedule = generatorSchedule;
                            generatorJob.Update();
                            SPFarm.Local.TimerService.JobDefinitions.Add(generatorJob);

                        }
                        catch (Exception)
                        {
                            // The exception is rethrown, so activation fails, but only after
                            // finally has restored the remote-access flag.
                            throw;
                        }
                        finally
                        {
                            SPWebService.ContentService.RemoteAdministratorAccessDenied = remoteDeniedBeforeJobs;
                        }

                        // Creating_Licenselist elevates and opens the site again on its own and
                        // catches its own exceptions, so a list failure does not stop activation.
                        Creating_Licenselist();

                        bool remoteDeniedBeforeRunNow = SPWebService.ContentService.RemoteAdministratorAccessDenied;
                        try
                        {
                            SPWebService.ContentService.RemoteAdministratorAccessDenied = false;

                            foreach (SPJobDefinition job in SPFarm.Local.TimerService.JobDefinitions)
                            {
                                if (job.Name == "XSLicenseGenerator")
                                {
                                    // RunNow writes the license file right away instead of up to
                                    // ten minutes later. Any exception while starting it is
                                    // ignored, so activation still completes.
                                    job.RunNow();
                                }
                            }

                        }
                        catch (Exception)
                        {
                        }
                        finally
                        {
                            SPWebService.ContentService.RemoteAdministratorAccessDenied = remoteDeniedBeforeRunNow;
                        }

                        // Unsafe updates are switched back off before the objects are disposed.
                        web.AllowUnsafeUpdates = false;
                        web.Dispose();
                    }
                    site.AllowUnsafeUpdates = false;
                    site.Dispose();
                }
            });

        }


        /// <summary>
        /// Only the two timer jobs are deleted. The license list and its items stay on the Central
        /// Administration site, so a later activation takes the existing-list path.
        /// </summary>
        public override void FeatureDeactivating(SPFeatureReceiverProperties properties)
        {

           
            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                // The remote-access flag is saved and restored in the same way as during
                // activation.
                bool remoteDeniedBeforeJobs = SPWebService.ContentService.RemoteAdministratorAccessDenied;
                try
                {
                    SPWebService.ContentService.RemoteAdministratorAccessDenied = false;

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
                catch (Exception)
                {
                    throw;
                }
                finally
                {
                    SPWebService.ContentService.RemoteAdministratorAccessDenied = remoteDeniedBeforeJobs;
                }
            });

        }

        /// <summary>
        /// There are two paths. If the list is missing, it is created hidden with five fields and
        /// filled with one trial item per farm web server. If it exists, stored dates for known
        /// servers are rewritten into one format and items are added for servers not yet listed.
        /// Both paths end by stamping every item with the SHA-512 hash of all ServerValue strings.
        /// Any exception inside is caught and discarded, so callers never see a failure.
        /// </summary>
        public void Creating_Licenselist()
        {
            SPSecurity.RunWithElevatedPrivileges(delegate()
                {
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

                                bool ListExists = false;

                                foreach (SPList list in web1.Lists)
                                {
                                    // A list counts as present only if it is a generic list and
                                    // its title equals "XSLicenseList" exactly, including case.
                                    if ((list.BaseTemplate == SPListTemplateType.GenericList) && (list.Title.Equals("XSLicenseList")))
                                    {
                                        ListExists = true;
                                    }
                                }

                                if (!ListExists)
                                {
                                    Guid listid = web1.Lists.Add
                                         (
                                            "XSLicenseList",
                                            "This is a list of license settings for the ElnoVik Document Auto Title product.",
                                            SPListTemplateType.GenericList
                                        );


                                    SPList TestList = web1.Lists[listid];
                                    // A hidden list does not appear in the site's navigation or
                                    // content pages.
                                    TestList.Hidden = true;
                                    TestList.Update();
                                    web1.Update();


                                    SPList XSLicenseList = web1.Lists["XSLicenseList"];

                                    // The third argument marks ServerID and ServerValue as
                                    // required fields. HASH_KEY_SUMMARY, License_Copy and IsTrial
                                    // are optional.
                                    XSLicenseList.Fields.Add("ServerID", SPFieldType.Text, true);
                                    XSLicenseList.Fields.Add("ServerValue", SPFieldType.Note, true);
                                    XSLicenseList.Fields.Add("HASH_KEY_SUMMARY", SPFieldType.Text, false);
                                    XSLicenseList.Fields.Add("License_Copy", SPFieldType.Text, false);
                                    XSLicenseList.Fields.Add("IsTrial", SPFieldType.Boolean, false);


                                    XSLicenseList.Update();

                                    SPGlobalAdmin spLocal = new SPGlobalAdmin();
                                    // The farm configuration's web servers decide how many items
                                    // are created, one per server.
                                    SPWebServerCollection services = spLocal.Config.WebServers;

                                    // Every field in the value string is followed by del, so a
                                    // string of 11 fields also ends with the delimiter. nt marks
                                    // fields that are not filled yet.
                                    string del = "|-*-|";
                                    string nt = "NOT_ENTERED";

                                    //foreach service create listitem
                                    foreach (SPWebServer svc in services)
                                    {
                                        SPListItem newItem = XSLicenseList.Items.Add();

                                        newItem["ServerID"] = svc.Id.ToString();

                                        string temp_Encrypt = "";
                                        // The trial string has 11 fields in this order: server id,
                                        // current time, trial days, current time, true, end date,
                                        // false, true, and NOT_ENTERED three times. The format
                                        // "yyyy-MM-dd HH:mm tt" writes 24-hour time followed by
                                        // the AM/PM designator, for example 14:05 PM.
                                        temp_Encrypt = temp_Encrypt + svc.Id.ToString() + del;
                                        temp_Encrypt = temp_Encrypt + DateTime.Now.ToString("yyyy-MM-dd HH:mm tt") + del;
                                        temp_Encrypt = temp_Encrypt + DAYS_TRIAL + del;
                                        temp_Encrypt = temp_Encrypt + DateTime.Now.ToString("yyyy-MM-dd HH:mm tt") + del;
                                        temp_Encrypt = temp_Encrypt + "true" + del;
                                        temp_Encrypt = temp_Encrypt + DateTime.Now.AddDays(DAYS_TRIAL+1).ToString("yyyy-MM-dd HH:mm tt") + del;
                                        temp_Encrypt = temp_Encrypt + "false" + del;
                                        temp_Encrypt = temp_Encrypt + "true" + del;
                                        temp_Encrypt = temp_Encrypt + nt + del;
                                        temp_Encrypt = temp_Encrypt + nt + del;
                                        temp_Encrypt = temp_Encrypt + nt + del;


                                        // Encrypt returns the Base64 form of the DES ciphertext.
                                        // That Base64 text is what gets stored in ServerValue.
                                        string srrr1 = Encrypt(temp_Encrypt).ToString();
                                        int srlength = srrr1.Length;


                                        newItem["ServerValue"] = srrr1;
                                        newItem["IsTrial"] = true;
                                        newItem.Update();

                                    }


                                    // The summary is built by joining every item's ServerValue in
                                    // collection order, encoding the result as UTF-16 and hashing
                                    // it with SHA-512. The 64-byte hash becomes 88 Base64
                                    // characters. Any added or changed value changes the hash, so
                                    // it must be recomputed after every change.
                                    string all_info = "";

                                    foreach (SPListItem item in XSLicenseList.Items)
                                    {
                                        all_info += (item["ServerValue"]).ToString();
                                    }

                                    byte[] buff = System.Text.Encoding.Unicode.GetBytes(all_info);
                                    HashAlgorithm sha = new SHA512Managed();
                                    sha.ComputeHash(buff);
                                    string hash = Convert.ToBase64String(sha.Hash);

                                    foreach (SPListItem item in XSLicenseList.Items)
                                    {
                                        // Every item gets the same summary value.
                                        item["HASH_KEY_SUMMARY"] = hash;
                                        item.Update();
                                    }

                                    XSLicenseList.Update();

                                }
                                else
                                {

                                    SPList XSLicenseList = web1.Lists["XSLicenseList"];

                                    SPGlobalAdmin spLocal = new SPGlobalAdmin();
                                    SPWebServerCollection services = spLocal.Config.WebServers;

                                    //if there are more servers in farm
                                    int needed_intc = ((services.Count) - (XSLicenseList.Items.Count));
                                    string temp_Encrypt;
                                    string del = "|-*-|";
                                    string nt = "NOT_ENTERED";
                                    string license_Copy = "";


                                    string[] copyArr = new string[needed_intc + 1];
                                    int copyArr_int = 0;
                                    // This keeps the remaining trial days of the last listed
                                    // server examined. It is overwritten for each such server.
                                    int offsetDays = 0;

                                    SPListItemCollection collListItems = XSLicenseList.Items;

                                    // In the first pass, each farm server is matched to an item by
                                    // ServerID, ignoring case. The first non-empty License_Copy
                                    // found is decrypted and kept. Servers with no item are queued
                                    // in copyArr.
                                    foreach (SPWebServer svc in services)
                                    {
                                        bool f = false;
                                        foreach (SPListItem svc1 in collListItems)
                                        {
                                            if (System.Convert.ToString(svc1["ServerID"]).Equals(svc.Id.ToString(), StringComparison.CurrentCultureIgnoreCase))
                                            {
                                                f = true;
                                                if ((String.IsNullOrEmpty(license_Copy)) && (!String.IsNullOrEmpty(System.Convert.ToString(svc1["License_Copy"]))))
                                                    license_Copy = Decrypt(System.Convert.ToString(svc1["License_Copy"]));
                                            }
                                        }
                                        //there is a server w/o ATL license
                                        if (!f)
                                        {
                                            copyArr[copyArr_int] = svc.Id.ToString();
                                            copyArr_int++;
                                        }
                                        else
                                        {
                                            // The parser reads and rewrites single fields of this
                                            // server's stored value by LicenseFieldName.
                                            LicenseListParser par = new LicenseListParser(CA_URL, svc.Id.ToString());
                                            try
                                            {


                                                // Each of the three dates is parsed with the current
                                                // culture and written back in the fixed "yyyy-MM-dd
                                                // HH:mm tt" format. Each rewritten value is also
                                                // appended to the log file.
                                                DateTime ss = DateTime.Parse(par.ParseAndRetrieve_needed_ListEntries(LicenseFieldName.EndDate, false));
                                                par.Update_needed_ListEntries(LicenseFieldName.EndDate, ss.ToString("yyyy-MM-dd HH:mm tt"));
                                                writemE(ss.ToString("yyyy-MM-dd HH:mm tt") + "endDAte");
                                                DateTime sss = DateTime.Parse(par.ParseAndRetrieve_needed_ListEntries(LicenseFieldName.LastUpdatedDate, false));
                                                par.Update_needed_ListEntries(LicenseFieldName.LastUpdatedDate, sss.ToString("yyyy-MM-dd HH:mm tt"));
                                                writemE(sss.ToString("yyyy-MM-dd HH:mm tt") + "LastUpdatedDate");
                                                DateTime ssss = DateTime.Parse(par.ParseAndRetrieve_needed_ListEntries(LicenseFieldName.InstalledDate, false));
                                                par.Update_needed_ListEntries(LicenseFieldName.InstalledDate, ssss.ToString("yyyy-MM-dd HH:mm tt"));
                                                writemE(ssss.ToString("yyyy-MM-dd HH:mm tt") + "InstalledDate");



                                            }

                                            catch (Exception eSSE)
                                            {

                                                //update encrypted server values
                                                string SRIGvsl1 = System.Convert.ToString(par.ParseAndRetrieve_needed_ListEntries(LicenseFieldName.EndDate, false));
                                                // If a date does not parse directly, DateFromString
                                                // swaps its first two 2-character parts before
                                                // parsing, and the result is written back in the
                                                // fixed format. An exception thrown here reaches the
                                                // outer catch after finally has run, which ends the
                                                // whole method.
                                                par.Update_needed_ListEntries(LicenseFieldName.EndDate, DateFromString(SRIGvsl1).ToString("yyyy-MM-dd HH:mm tt"));
                                                string SRIGvsl2 = System.Convert.ToString(par.ParseAndRetrieve_needed_ListEntries(LicenseFieldName.LastUpdatedDate, false));
                                                par.Update_needed_ListEntries(LicenseFieldName.LastUpdatedDate, DateFromString(SRIGvsl2).ToString("yyyy-MM-dd HH:mm tt"));
                                                string SRIGvsl3 = System.Convert.ToString(par.ParseAndRetrieve_needed_ListEntries(LicenseFieldName.InstalledDate, false));
                                                par.Update_needed_ListEntries(LicenseFieldName.InstalledDate, DateFromString(SRIGvsl3).ToString("yyyy-MM-dd HH:mm tt"));

                                            }


                                            finally
                                            {
                                                // TimeSpan.Days keeps only whole days. An end date 9
                                                // days and 20 hours away gives 9, and a past end
                                                // date gives a negative number.
                                                DateTime eD = DateTime.Parse(par.ParseAndRetrieve_needed_ListEntries(LicenseFieldName.EndDate, false));
                                                offsetDays = (eD - DateTime.Now).Days;
                                            }
                                        }
                                    }

                                    // The second pass adds items for the queued servers. The hash
                                    // is then recomputed on every iteration; the last computation
                                    // covers all items, including the new ones.
                                    foreach (SPWebServer svc in services)
                                    {
                                        // When a license copy was found, the new item's string has
                                        // false in the fifth field and the current time in the
                                        // sixth. It carries the license copy in its tenth field
                                        // and a current timestamp in its last field, and the copy
                                        // is also stored encrypted in License_Copy.
                                        if ((copyArr.Length > 1) && (!String.IsNullOrEmpty(license_Copy)))
                                        {
                                            for (int v_2 = 0; v_2 < copyArr.Length; v_2++)
                                            {
                                                if (svc.Id.ToString().Equals(copyArr[v_2], StringComparison.CurrentCultureIgnoreCase))
                                                {

                                                    SPListItem newItem = XSLicenseList.Items.Add();

                                                    newItem["ServerID"] = svc.Id.ToString();

                                                    temp_Encrypt = "";
                                                    temp_Encrypt = temp_Encrypt + svc.Id.ToString() + del;
                                                    temp_Encrypt = temp_Encrypt + DateTime.Now.ToString("yyyy-MM-dd HH:mm tt") + del;
                                                    // The eleven fields keep the same order and count as
                                                    // the trial string, so field positions match across
                                                    // all items.
                                                    temp_Encrypt = temp_Encrypt + DAYS_TRIAL + del;
                                                    temp_Encrypt = temp_Encrypt + DateTime.Now.ToString("yyyy-MM-dd HH:mm tt") + del;
                                                    temp_Encrypt = temp_Encrypt + "false" + del;
                                                    temp_Encrypt = temp_Encrypt + DateTime.Now.ToString("yyyy-MM-dd HH:mm tt") + del;
                                                    temp_Encrypt = temp_Encrypt + "true" + del;
                                                    temp_Encrypt = temp_Encrypt + "false" + del;
                                                    temp_Encrypt = temp_Encrypt + nt + del;
                                                    temp_Encrypt = temp_Encrypt + license_Copy + del;
                                                    temp_Encrypt = temp_Encrypt + DateTime.Now.ToString("yyyy-MM-dd HH:mm tt") + del;


                                                    string HHH2 = Encrypt(temp_Encrypt).ToString();
                                                    int HHH_DAT = HHH2.Length;


                                                    newItem["ServerValue"] = HHH2;
                                                    newItem["License_Copy"] = Encrypt(license_Copy);
                                                    newItem.Update();

                                                    XSLicenseList.Update();
                                                }
                                            }
                                        }
                                        else if ((copyArr.Length > 1) && (String.IsNullOrEmpty(license_Copy)))
                                        {
                                            for (int vu = 0; vu < copyArr.Length; vu++)
                                            {
                                                if (svc.Id.ToString().Equals(copyArr[vu], StringComparison.CurrentCultureIgnoreCase))
                                                {

                                                    SPListItem newItem = XSLicenseList.Items.Add();

                                                    newItem["ServerID"] = svc.Id.ToString();

                                                    temp_Encrypt = "";
                                                    temp_Encrypt = temp_Encrypt + svc.Id.ToString() + del;
                                                    temp_Encrypt = temp_Encrypt + DateTime.Now.ToString("yyyy-MM-dd HH:mm tt") + del;
                                                    temp_Encrypt = temp_Encrypt + DAYS_TRIAL + del;
                                                    temp_Encrypt = temp_Encrypt + DateTime.Now.ToString("yyyy-MM-dd HH:mm tt") + del;
                                                    temp_Encrypt = temp_Encrypt + "true" + del;
                                                    temp_Encrypt = temp_Encrypt + DateTime.Now.AddDays(offsetDays + 1).ToString("yyyy-MM-dd HH:mm tt") + del;
                                                    temp_Encrypt = temp_Encrypt + "true" + del;
                                                    temp_Encrypt = temp_Encrypt + "true" + del;
                                                    temp_Encrypt = temp_Encrypt + nt + del;
                                                    temp_Encrypt = temp_Encrypt + license_Copy + del;
                                                    temp_Encrypt = temp_Encrypt + nt + del;


                                                    string SRIGvsS = Encrypt(temp_Encrypt).ToString();
                                                    int SRIGvsIN = SRIGvsS.Length;


                                                    newItem["ServerValue"] = SRIGvsS;
                                                    newItem["License_Copy"] = Encrypt(license_Copy);
                                                    newItem.Update();

                                                    XSLicenseList.Update();
                                                }
                                            }

                                        }

                                        // The summary is rebuilt from all items' current values,
                                        // in the same way as on the new-list path.
                                        string all_info = "";

                                        foreach (SPListItem item in XSLicenseList.Items)
                                        {
                                            all_info += (item["ServerValue"]).ToString();
                                        }

                                        byte[] buff = System.Text.Encoding.Unicode.GetBytes(all_info);
                                        HashAlgorithm sha = new SHA512Managed();
                                        sha.ComputeHash(buff);
                                        string hash = Convert.ToBase64String(sha.Hash);

                                        foreach (SPListItem item in XSLicenseList.Items)
                                        {
                                            item["HASH_KEY_SUMMARY"] = hash;
                                            item.Update();
                                        }

                                        XSLicenseList.Update();
                                    }

                                }

                            }
                            catch (Exception ewe)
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

        /// <summary>
        /// Appends one line to a fixed log file path. Any I/O failure is ignored, so logging never
        /// interrupts the caller.
        /// </summary>
        public void writemE(String strname)
        {
            //to write ex info
            try
            {
                StreamWriter writer = new StreamWriter(@"C:\log.txt", true);
                writer.WriteLine(strname);
                writer.Close();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Swaps the characters at positions 0–1 with those at 3–4, puts "/" between the parts,
        /// keeps everything from position 6 on, and parses the result with the current culture. For
        /// example, "dd.MM.yyyy HH:mm" text becomes "MM/dd/yyyy HH:mm". Input shorter than 6
        /// characters throws from Substring.
        /// </summary>
        public DateTime DateFromString(string date)
        {
            string result=date.Substring(0, 2);
            string result1=date.Substring(3, 2);
            string fi=result1+"/"+result+"/"+date.Substring(6);
            return DateTime.Parse(fi);
        }

        /// <summary>
        /// DES needs an 8-byte key and an 8-byte IV, so these ASCII literals must stay exactly 8
        /// characters long. Encrypt and Decrypt must use the same pair.
        /// </summary>
        private static byte[] ATLKEY = System.Text.Encoding.ASCII.GetBytes("KEY_HERE");
        private static byte[] ATLIV = System.Text.Encoding.ASCII.GetBytes("IV__HERE");

        /// <summary>
        /// Encrypts with DES using the provider defaults, CBC mode and PKCS7 padding, writing UTF-8
        /// text through a CryptoStream into memory. Padding always adds 1 to 8 bytes, so 20 bytes
        /// of text become 24 bytes of ciphertext and 32 Base64 characters. Null or empty input
        /// throws ArgumentNullException.
        /// </summary>
        public static string Encrypt(string originalString)
        {
            if (string.IsNullOrEmpty(originalString))
                throw new ArgumentNullException("The string which needs to be encrypted can not be null.");

            DESCryptoServiceProvider cryptoProvider = new DESCryptoServiceProvider();
            cryptoProvider.Key = ATLKEY;
            cryptoProvider.IV = ATLIV;

            MemoryStream memoryStream = new MemoryStream();
            CryptoStream cryptoStream = new CryptoStream(memoryStream, 
                cryptoProvider.CreateEncryptor(cryptoProvider.Key, cryptoProvider.IV), CryptoStreamMode.Write);
            StreamWriter writer = new StreamWriter(cryptoStream);
            writer.Write(originalString);
            // The first Flush pushes the buffered characters into the CryptoStream. Without it,
            // FlushFinalBlock would pad and close the data before the text arrived.
            writer.Flush();
            cryptoStream.FlushFinalBlock();
            writer.Flush();
            // GetBuffer can be longer than the data written, so only the first Length bytes are
            // encoded.
            return Convert.ToBase64String(memoryStream.GetBuffer(), 0, (int)memoryStream.Length);

        }

        /// <summary>
        /// Reverses Encrypt: it decodes the Base64 text, decrypts it with the same key and IV, and
        /// reads the result as text. Input that is not valid Base64 throws FormatException, and
        /// wrong or damaged ciphertext normally fails the padding check with
        /// CryptographicException.
        /// </summary>
        public static string Decrypt(string cryptedString)
        {
            if (string.IsNullOrEmpty(cryptedString))
                throw new ArgumentNullException("The string which needs to be decrypted can not be null.");

            DESCryptoServiceProvider cryptoProvider = new DESCryptoServiceProvider();
            cryptoProvider.Key = ATLKEY;
            cryptoProvider.IV = ATLIV;
            MemoryStream memoryStream = new MemoryStream(Convert.FromBase64String(cryptedString));
            CryptoStream cryptoStream = new CryptoStream(memoryStream, cryptoProvider.CreateDecryptor(
                cryptoProvider.Key, cryptoProvider.IV), CryptoStreamMode.Read);
            StreamReader reader = new StreamReader(cryptoStream);
            return reader.ReadToEnd();
        }
    }
}
