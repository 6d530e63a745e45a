/*
 * Runs as a SharePoint timer job that keeps a per-server trial licence record up to date. Each
 * server's record is one item of the XSLicenseList list on the Central Administration site, found
 * by its ServerID column. Its ServerValue column holds a DES-encrypted, Base64 string of fields,
 * each followed by DELIMITER. Execute reads the trial flag and dates, compares the last recorded
 * run with the current clock, and rewrites the end date, remaining days and last-updated date. It
 * then stamps a SHA-512 digest of all rows' ciphertexts on every row. Each field read or write
 * reopens the site, queries again and decrypts the row afresh, so a value written by one call is
 * what the next call sees.
 */
using System;
using System.IO;
using System.Text;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Permissions;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.WebControls;
using System.Web.UI;
using System.Web;
using System.Web.Script.Serialization;
namespace ElnoVik.DocumentAutoTitle
{
    /// <summary>
    /// A farm timer job whose SPJobDefinition base persists it and invokes Execute on each
    /// scheduled run.
    /// </summary>
    public class ServiceATLUpdater : SPJobDefinition
    {
        /// <summary>
        /// Five-character separator placed after every field in the decrypted ServerValue string,
        /// the last field included, because each field is taken to end at the next separator.
        /// </summary>
        private const string DELIMITER = "|-*-|";
        /// <summary>
        /// Shared DES key and IV for Encrypt and Decrypt; DES needs exactly 8 bytes for each, and
        /// the provider's setters throw otherwise.
        /// </summary>
        private static byte[] ATLKEY = System.Text.Encoding.ASCII.GetBytes("KEY_HERE");
        private static byte[] ATLIV = System.Text.Encoding.ASCII.GetBytes("IV__HERE");
        /// <summary>
        /// Parameterless constructor that SharePoint uses when it rehydrates the persisted job
        /// definition.
        /// </summary>
        public ServiceATLUpdater() { }

        public ServiceATLUpdater(string jobName, SPService service,
        SPServer server, SPJobLockType targetType) :
        base(jobName, service, server, targetType)
        {
        }
        /// <summary>
        /// Registers the job with the farm's timer service without binding it to one server;
        /// SPJobLockType.None lets it run on every server, and each run then touches only the row
        /// keyed by its own server Id.
        /// </summary>
        public ServiceATLUpdater(string jobName)
            : base(jobName, SPFarm.Local.TimerService, null,
            SPJobLockType.None)
        {
            this.Title = jobName;
        }

        public override void Execute(Guid contentDbId)
        {
            SPSecurity.CodeToRunElevated elevatedFarpoint = null;
            try
            {
                if (elevatedFarpoint == null)
                {
                    // Everything that reads or writes the list sits in this delegate, which is run
                    // elevated by RunWithElevatedPrivileges at the end of the try block.
                    elevatedFarpoint = new SPSecurity.CodeToRunElevated(delegate()
                    {
                        SPServer localServer = SPServer.Local;
                        SPWebService administrationService = SPWebService.AdministrationService;
                        SPAdministrationWebApplication administrationWebApp = administrationService.WebApplications.GetValue<SPAdministrationWebApplication>();
                        // The first site collection of the Central Administration web application
                        // holds XSLicenseList; the field helpers below locate it the same way.
                        string adminUrl = administrationWebApp.Sites[0].Url;

                        using (SPSite administrationSite = new SPSite(adminUrl))
                        {
                            administrationSite.AllowUnsafeUpdates = true;
                            using (SPWeb administrationWeb = administrationSite.OpenWeb())
                            {
                                administrationWeb.AllowUnsafeUpdates = true;
                                try
                                {
                                    SPList doc_licenseList = administrationWeb.Lists["XSLicenseList"];

                                    SPListItem item1;
                                    // The local server's Guid string is the row key; only a single
                                    // exact match is processed, so zero or duplicate rows leave
                                    // every field unchanged.
                                    string serverID = localServer.Id.ToString();
                                    SPQuery query = new SPQuery();
                                    query.Query = "<Where><Eq><FieldRef Name='ServerID' /><Value Type='Text'>" + serverID + "</Value></Eq></Where>";

                                    try
                                    {

                                        SPListItemCollection items = doc_licenseList.GetItems(query);
                                        if (items.Count == 1)
                                        {
                                            item1 = items[0];
                                            string originalString = Decrypt(item1["ServerValue"].ToString()).ToString();

                                            // Boolean.Parse accepts only True or False in any
                                            // case; an empty string from a missing field throws
                                            // FormatException, which jumps to the outer catch and
                                            // also skips the list Update below.
                                            bool is_Trial = Boolean.Parse(ParseAndRetrieve_needed_ListEntries(LicenseFieldName.IsTrial, false, serverID));

                                            if (is_Trial)
                                            {
                                                #region Validate Timer
                                                // Both dates were written in the yyyy-MM-dd HH:mm tt
                                                // format used below, so they parse back at minute
                                                // precision.
                                                DateTime lastUpdatedDate = DateTime.Parse(ParseAndRetrieve_needed_ListEntries(LicenseFieldName.LastUpdatedDate, false, serverID));
                                                DateTime endDate = DateTime.Parse(ParseAndRetrieve_needed_ListEntries(LicenseFieldName.EndDate, false, serverID));
                                                DateTime currentDatetime = DateTime.Now;
                                                string txtTimerDebug = string.Empty;
                                                #region time shifted back
                                                // A LastUpdatedDate at least one whole day in the
                                                // future means the clock now reads earlier than it
                                                // did at the previous run.
                                                if ((lastUpdatedDate - currentDatetime).Days > 0)
                                                {
                                                    // extraDays is negative here, so the end date moves
                                                    // earlier; e.g. a last update 3 days 5 hours ahead
                                                    // gives (current - last).Days = -3, extraDays = -4
                                                    // and an end date 4 days sooner.
                                                    int extraDays = (currentDatetime - lastUpdatedDate).Days - 1;
                                                    DateTime deductedDate = endDate.AddDays(extraDays);
                                                    string sNewEndDate = deductedDate.ToString("yyyy-MM-dd HH:mm tt");
                                                    Update_needed_ListEntries(LicenseFieldName.EndDate, sNewEndDate, serverID);
                                                    // Reads back the end date just written, so NumOfDays
                                                    // reflects the deduction; TimeSpan.Days truncates
                                                    // toward zero, so 2 days 23 hours left counts as 2
                                                    // and an expired trial gives zero or a negative
                                                    // count.
                                                    int noOfDays = (DateTime.Parse(ParseAndRetrieve_needed_ListEntries(LicenseFieldName.EndDate, false, serverID)) - DateTime.Now).Days;
                                                    Update_needed_ListEntries(LicenseFieldName.NumOfDays, noOfDays.ToString(), serverID);
                                                    // Stamping now as the last update gives the next run
                                                    // its reference point; without it, every later run
                                                    // would measure the same gap again.
                                                    Update_needed_ListEntries(LicenseFieldName.LastUpdatedDate, DateTime.Now.ToString("yyyy-MM-dd HH:mm tt"), serverID);
                                                    txtTimerDebug = "time shifted back";
                                                }
                                                #endregion
                                                #region time shifted front
                                                else if ((currentDatetime - lastUpdatedDate).Days > 0)
                                                {
                                                    if ((currentDatetime - lastUpdatedDate).Days > 0)
                                                    {
                                                        // The clock moved forward by at least a whole day
                                                        // since the last run; the end date stays fixed, so
                                                        // only the remaining day count and the last-updated
                                                        // stamp are refreshed.
                                                        int noOfDays = (DateTime.Parse(ParseAndRetrieve_needed_ListEntries(LicenseFieldName.EndDate, false, serverID)) - DateTime.Now).Days;
                                                        Update_needed_ListEntries(LicenseFieldName.NumOfDays, noOfDays.ToString(), serverID);
                                                        Update_needed_ListEntries(LicenseFieldName.LastUpdatedDate, DateTime.Now.ToString("yyyy-MM-dd HH:mm tt"), serverID);
                                                        txtTimerDebug = "time shifted front";
                                                    }
                                                }
                                                #endregion
                                                #region no change in time and timer in track
                                                else if ((currentDatetime - lastUpdatedDate).Seconds <= 120 || (currentDatetime - lastUpdatedDate).Seconds >= 60)
                                                {
                                                    int noOfDays = (DateTime.Parse(ParseAndRetrieve_needed_ListEntries(LicenseFieldName.EndDate, false, serverID)) - DateTime.Now).Days;
                                                    Update_needed_ListEntries(LicenseFieldName.NumOfDays, noOfDays.ToString(), serverID);
                                                    Update_needed_ListEntries(LicenseFieldName.LastUpdatedDate, DateTime.Now.ToString("yyyy-MM-dd HH:mm tt"), serverID);
                                                    txtTimerDebug = "no change in time and timer in track";
                                                }
                                                #endregion
                                                #region timer not in track
                                                else
                                                {
                                                    int noOfDays = (DateTime.Parse(ParseAndRetrieve_needed_ListEntries(LicenseFieldName.EndDate, false, serverID)) - DateTime.Now).Days;
                                                    Update_needed_ListEntries(LicenseFieldName.NumOfDays, noOfDays.ToString(), serverID);
                                                    Update_needed_ListEntries(LicenseFieldName.LastUpdatedDate, DateTime.Now.ToString("yyyy-MM-dd HH:mm tt"), serverID);
                                                    txtTimerDebug = "timer not in track";
                                                }
                                                #endregion
                                                #endregion
                                                // Must follow all field writes because the digest
                                                // covers the stored ciphertexts; a ServerValue
                                                // changed later without calling this again leaves
                                                // HASH_KEY_SUMMARY out of step.
                                                Update_HashSummary(doc_licenseList);

                                                // Appends one line naming the branch taken and the
                                                // current time to a local text file on each trial
                                                // run.
                                                StreamWriter sw1 = new StreamWriter(@"c:\newTimer1111.txt", true);
                                                sw1.WriteLine(txtTimerDebug + "---newTimer1111111 ::-----" + DateTime.Now.ToString("yyyy-MM-dd HH:mm tt"));
                                                sw1.Close();
                                            }
                                        }
                                    }
                                    catch (SPException spE) { }
                                    // Runs even when an SPException from the query or the field
                                    // updates was swallowed above, but not after any other
                                    // exception type.
                                    doc_licenseList.Update();
                                }
                                catch (Exception e)
                                {
                                }
                                administrationWeb.AllowUnsafeUpdates = false;
                                administrationWeb.Dispose();
                            }
                            administrationSite.AllowUnsafeUpdates = false;
                            administrationSite.Dispose();
                        }
                    });
                }
                SPSecurity.RunWithElevatedPrivileges(elevatedFarpoint);
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Returns the text of one field from this server's decrypted ServerValue, or an empty
        /// string when the row is not found exactly once or an exception is swallowed, so callers
        /// that parse the result fail on that empty value.
        /// </summary>
        public string ParseAndRetrieve_needed_ListEntries(LicenseFieldName fieldType, bool bCheckForUserSelected, string currentServer)
        {
            string parsedItemToReturn = "";
            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                SPWebService cacheService = SPWebService.AdministrationService;
                SPAdministrationWebApplication cacheAdminWebApp = cacheService.WebApplications.GetValue<SPAdministrationWebApplication>();
                string cacheAdminUrl = cacheAdminWebApp.Sites[0].Url;
                using (SPSite cacheAdministrationSite = new SPSite(cacheAdminUrl))
                {
                    cacheAdministrationSite.AllowUnsafeUpdates = true;
                    using (SPWeb cacheAdministrationWeb = cacheAdministrationSite.OpenWeb())
                    {
                        cacheAdministrationWeb.AllowUnsafeUpdates = true;
                        try
                        {
                            SPList doc_licenseList = cacheAdministrationWeb.Lists["XSLicenseList"];
                            string serverID = "";
                            serverID = currentServer;

                            SPQuery query = new SPQuery();
                            // SecurityElement.Escape turns XML-special characters into entities so
                            // the id cannot alter the CAML markup around it.
                            query.Query = "<Where><Eq><FieldRef Name='ServerID' /><Value Type='Text'>" + System.Security.SecurityElement.Escape(serverID) + "</Value></Eq></Where>";

                            try
                            {

                                SPListItemCollection items = doc_licenseList.GetItems(query);
                                if (items.Count == 1)
                                {
                                    SPListItem item1 = items[0];
                                    string entryValue = item1["ServerValue"].ToString();
                                    string decryptedvalue = Decrypt(entryValue).ToString();

                                    int iDateStart = 0;
                                    int iDateEnd = 0;

                                    // Field n sits between the nth and (n+1)th separators; e.g.
                                    // with a decrypted value of a|-*-|b|-*-| and field 1, the
                                    // start is 6 and the end is 7.
                                    iDateStart = StartIndexOfEntry(decryptedvalue, fieldType);
                                    iDateEnd = EndIndexOfEntry(decryptedvalue, fieldType);



                                    // Takes end minus start characters from just after the opening
                                    // separator, which in the example above yields b.
                                    string sDate = decryptedvalue.Substring(iDateStart, iDateEnd - iDateStart);
                                    parsedItemToReturn = sDate;
                                }


                            }
                            catch (SPException speL)
                            {
                            }





                        }
                        catch (Exception e)
                        {
                        }
                        cacheAdministrationWeb.AllowUnsafeUpdates = false;
                        cacheAdministrationWeb.Dispose();
                    }
                    cacheAdministrationSite.AllowUnsafeUpdates = false;
                    cacheAdministrationSite.Dispose();
                }
            });
            return parsedItemToReturn;
        }

        /// <summary>
        /// Replaces one field in place and writes the re-encrypted string back; returns true once a
        /// single matching row was found and spliced, and false when zero or several rows match or
        /// an exception occurs before the splice.
        /// </summary>
        public bool Update_needed_ListEntries(LicenseFieldName fieldType, string a_textToReplace, string currentServer)
        {
            string parsedItemToReplace = "";
            bool bReturn = false;
            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                SPWebService cacheService = SPWebService.AdministrationService;
                SPAdministrationWebApplication cacheAdminWebApp = cacheService.WebApplications.GetValue<SPAdministrationWebApplication>();
                string cacheAdminUrl = cacheAdminWebApp.Sites[0].Url;
                using (SPSite cacheAdministrationSite = new SPSite(cacheAdminUrl))
                {
                    cacheAdministrationSite.AllowUnsafeUpdates = true;
                    using (SPWeb cacheAdministrationWeb = cacheAdministrationSite.OpenWeb())
                    {
                        cacheAdministrationWeb.AllowUnsafeUpdates = true;
                        try
                        {
                            SPList doc_licenseList = cacheAdministrationWeb.Lists["XSLicenseList"];


                            SPQuery query = new SPQuery();
                            query.Query = "<Where><Eq><FieldRef Name='ServerID' /><Value Type='Text'>" + System.Security.SecurityElement.Escape(currentServer) + "</Value></Eq></Where>";

                            try
                            {

                                SPListItemCollection items = doc_licenseList.GetItems(query);
                                if (items.Count == 1)
                                {
                                    SPListItem item1 = items[0];
                                    string entryValue = item1["ServerValue"].ToString();
                                    string decryptedvalue = Decrypt(entryValue).ToString();

                                    int iDateStart = 0;
                                    int iDateEnd = 0;
                                    iDateStart = StartIndexOfEntry(decryptedvalue, fieldType);
                                    iDateEnd = EndIndexOfEntry(decryptedvalue, fieldType);



                                    parsedItemToReplace = decryptedvalue.Substring(iDateStart, iDateEnd - iDateStart);


                                    // Everything before the field and from its closing separator
                                    // onward is kept, so the other fields and all separators
                                    // survive; the new text must not itself contain DELIMITER, or
                                    // every later field position would shift.
                                    string tempfirstHalf = decryptedvalue.Substring(0, iDateStart);
                                    string tempSecondHalf = decryptedvalue.Substring(iDateEnd);


                                    decryptedvalue = tempfirstHalf + a_textToReplace + tempSecondHalf;

                                    bReturn = true;




                                    // The value is stored encrypted again so later reads through
                                    // Decrypt see the new field.
                                    item1["ServerValue"] = Encrypt(decryptedvalue);

                                    item1.Update();
                                }
                            }
                            catch (SPException speL)
                            {
                            }

                            // Runs even if the item save above raised an SPException that was
                            // swallowed.
                            doc_licenseList.Update();

                        }
                        catch (Exception ex)
                        {
                        }
                        cacheAdministrationWeb.AllowUnsafeUpdates = false;
                        cacheAdministrationWeb.Dispose();
                    }
                    cacheAdministrationSite.AllowUnsafeUpdates = false;
                    cacheAdministrationSite.Dispose();
                }
            });
            return bReturn;
        }

        /// <summary>
        /// Walks forward one separator per step, (int)fieldType times, and returns the index just
        /// past the last one found; field 0 therefore starts at 0. The enum's numeric value serves
        /// as the field's zero-based position, so the string must contain at least that many
        /// separators.
        /// </summary>
        public int StartIndexOfEntry(string strTemp, LicenseFieldName fieldType)
        {
            string delimiter = DELIMITER;

            int recordCounter = 0;
            int startIndex = 0;
            int endIndex = 0;


            for (int i = 0; recordCounter < (int)fieldType; i++)
            {
                startIndex = strTemp.IndexOf(delimiter, endIndex) + delimiter.Length;
                endIndex = startIndex;
                recordCounter++;
            }
            return startIndex;
        }

        /// <summary>
        /// Finds the (fieldType + 1)th separator and returns its index, where the field ends; e.g.
        /// field 0 of x|-*-|y|-*-| ends at 1. The string must contain at least fieldType + 1
        /// separators for the callers' Substring to receive a valid range.
        /// </summary>
        public int EndIndexOfEntry(string strTemp, LicenseFieldName fieldType)
        {
            string delimiter = DELIMITER;


            int recordCounter = 0;
            int startIndex = 0;
            int endIndex = 0;


            while (recordCounter <= (int)fieldType)
            {
                endIndex = strTemp.IndexOf(delimiter, startIndex);
                recordCounter++;
                startIndex = endIndex + delimiter.Length;
            }
            return endIndex;
        }

        /// <summary>
        /// Concatenates every item's stored, still-encrypted ServerValue in list order, hashes the
        /// UTF-16 bytes with SHA-512 and writes the 88-character Base64 form of the 64-byte digest
        /// to HASH_KEY_SUMMARY on each item.
        /// </summary>
        public void Update_HashSummary(SPList licenseList)
        {
            try
            {
                string concatedString = "";
                foreach (SPListItem lItem in licenseList.Items)
                {
                    // An item with no ServerValue makes ToString throw NullReferenceException,
                    // which the SPException catch below does not handle.
                    concatedString += lItem["ServerValue"].ToString();

                }

                byte[] xBytes = System.Text.Encoding.Unicode.GetBytes(concatedString);


                HashAlgorithm hashAlgor = new SHA512Managed();
                hashAlgor.ComputeHash(xBytes);

                string resKey = Convert.ToBase64String(hashAlgor.Hash);
                foreach (SPListItem lItem in licenseList.Items)
                {
                    lItem["HASH_KEY_SUMMARY"] = resKey;
                    // Each save changes only HASH_KEY_SUMMARY, so the ServerValue texts the digest
                    // was computed from stay as hashed.
                    lItem.Update();


                }
                licenseList.Update();

            }
            catch (SPException spE) { }
        }
        #region Security Crypt
        /// <summary>
        /// Reverses Encrypt: Base64 decode, DES decrypt with the shared key and IV, then read the
        /// plaintext as text. Null or empty input throws ArgumentNullException, text that is not
        /// valid Base64 throws FormatException, and ciphertext made with another key usually fails
        /// the padding check with CryptographicException.
        /// </summary>
        public static string Decrypt(string cryptedString)
        {

            if (string.IsNullOrEmpty(cryptedString))
            {
                throw new ArgumentNullException("The string which needs to be decrypted can not be null.");
            }

            DESCryptoServiceProvider cryptoProvider = new DESCryptoServiceProvider();
            cryptoProvider.Key = ATLKEY;
            cryptoProvider.IV = ATLIV;

            MemoryStream memoryStream = new MemoryStream(Convert.FromBase64String(cryptedString));
            CryptoStream cryptoStream = new CryptoStream(memoryStream, cryptoProvider.CreateDecryptor(cryptoProvider.Key, cryptoProvider.IV), CryptoStreamMode.Read);
            // StreamReader defaults to UTF-8, matching the encoding the StreamWriter in Encrypt
            // writes with.
            StreamReader reader = new StreamReader(cryptoStream);

            return reader.ReadToEnd();
        }

        /// <summary>
        /// Writes the string as UTF-8 through a DES encryptor in the provider's default CBC mode
        /// with PKCS7 padding and returns the ciphertext as Base64; null or empty input throws
        /// ArgumentNullException.
        /// </summary>
        public static string Encrypt(string originalString)
        {

            if (string.IsNullOrEmpty(originalString))
            {
                throw new ArgumentNullException("The string which needs to be encrypted can not be null.");
            }

            DESCryptoServiceProvider cryptoProvider = new DESCryptoServiceProvider();
            cryptoProvider.Key = ATLKEY;
            cryptoProvider.IV = ATLIV;
            MemoryStream memoryStream = new MemoryStream();
            CryptoStream cryptoStream = new CryptoStream(memoryStream, cryptoProvider.CreateEncryptor(cryptoProvider.Key, cryptoProvider.IV), CryptoStreamMode.Write);
            StreamWriter writer = new StreamWriter(cryptoStream);
            writer.Write(originalString);
            writer.Flush();
            // FlushFinalBlock emits the final padded block; the writer is flushed first so every
            // buffered character reaches the cipher before the block is closed.
            cryptoStream.FlushFinalBlock();
            writer.Flush();
            // GetBuffer can return an array longer than the data written, so only the first Length
            // bytes are encoded.
            return Convert.ToBase64String(memoryStream.GetBuffer(), 0, (int)memoryStream.Length);

        }
        #endregion
    }

}
