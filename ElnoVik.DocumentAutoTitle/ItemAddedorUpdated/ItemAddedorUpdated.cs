/*
 * Sets two license flags and then writes a composed Title into document library items when they
 * are added or updated. LicenseChecking reads an encrypted record for the local server from a
 * license list on the Central Administration site, and reads a file in the layouts folder instead
 * if that path throws a non-SharePoint exception. Updating_title_on_Added_or_Updated reads the
 * flags _isLicensed and _isUnregistered, so the license check must run first. A decrypted license
 * record is a string of fields separated by "|-*-|", located by the ordinal of a LicenseFieldName
 * value.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Microsoft.SharePoint;
using System.Security.Cryptography;
using Microsoft.SharePoint.Administration;
using System.IO;
using ElnoVik.DocumentAutoTitle;
using Microsoft.SharePoint.Utilities;

namespace ElnoVik.DocumentAutoTitle.ItemAddedorUpdated
{
    /// <summary>
    /// Both boolean fields start false and nothing here resets them to false, so a failed or
    /// skipped license check leaves titling switched off for this instance.
    /// </summary>
    public class ItemAddedorUpdated : SPItemEventReceiver
    {
        /// <summary>
        /// Sentinel stored in a settings column to mean the user entered nothing; any column
        /// holding exactly this text contributes an empty string to the title.
        /// </summary>
        private static string NO_USR_ENTRY = "*)@&^$#!*";
        /// <summary>
        /// Becomes true when the license is not a trial, or when the trial end date is at least one
        /// whole day away; the title step requires it.
        /// </summary>
        private bool _isLicensed = false;
        /// <summary>
        /// Becomes true when the record's Unregistered field parses to true; while set, the title
        /// step writes nothing, not even the expiry message.
        /// </summary>
        private bool _isUnregistered = false;
        /// <summary>
        /// Key and IV shared by Decrypt and Encrypt; DES accepts only 8-byte keys and IVs, so a
        /// string of another length makes the property setters throw.
        /// </summary>
        private static byte[] ATLKEY = System.Text.Encoding.ASCII.GetBytes("KEY_HERE");
        private static byte[] ATLIV = System.Text.Encoding.ASCII.GetBytes("IV__HERE");
        /// <summary>
        /// An item was added.
        /// </summary>
        public override void ItemAdded(SPItemEventProperties properties)
        {
            // The base call runs first; the library test below keeps every other list type out of
            // both license checking and titling.
            base.ItemAdded(properties);
            SPList list = properties.ListItem.ParentList;
            if (list.BaseTemplate ==
                SPListTemplateType.DocumentLibrary)
            {
                // Must run before titling because it sets the flags the title step reads.
                LicenseChecking();
                Updating_title_on_Added_or_Updated(properties);
            }
        }

        /// <summary>
        /// An item was updated.
        /// </summary>
        public override void ItemUpdated(SPItemEventProperties properties)
        {
            base.ItemUpdated(properties);
            SPList list = properties.ListItem.ParentList;
            if (list.BaseTemplate ==
                SPListTemplateType.DocumentLibrary)
            {
                LicenseChecking();
                Updating_title_on_Added_or_Updated(properties);
            }
        }

        //check whether the stored hash key matches the license entries
        public Boolean Check_HashKeys(SPWeb web)
        {
            // Starts true, so a license list with no rows passes the check.
            Boolean isCurrentValue = true;
            string LastHashValue = "";
            SPList hashKeyList = web.Lists["XSLicenseList"];
            // Concatenates ServerValue from every row in list order, so adding, removing or
            // reordering rows changes the digest; a null value throws on ToString.
            foreach(SPListItem item in hashKeyList.Items)
            {
                LastHashValue += item["ServerValue"].ToString();
            }

            // The concatenation is encoded as UTF-16 bytes, hashed with SHA-512 and
            // Base64-encoded, giving an 88-character string for the 64-byte digest.
            byte[] messageBytes = System.Text.Encoding.Unicode.GetBytes(LastHashValue);
            HashAlgorithm shaM = new SHA512Managed();
            shaM.ComputeHash (messageBytes);
            string hashString = Convert.ToBase64String(shaM.Hash);

            foreach (SPListItem item in hashKeyList.Items)
            {
                // Every row must hold the same summary; a single mismatch, compared
                // case-insensitively, makes the whole check false.
                if (!item["HASH_KEY_SUMMARY"].ToString().Equals(hashString, StringComparison.CurrentCultureIgnoreCase))
                {
                    isCurrentValue = false;
                }
            }
           
            return isCurrentValue;
        }

        /// <summary>
        /// Reads the local server's ID and the Central Administration URL, then opens that site
        /// with elevated privileges and looks up the license row for this server. Only the flags it
        /// sets to true carry the result, and both stay false when no single matching row exists or
        /// the hash check fails.
        /// </summary>
        public void LicenseChecking()
        {
          
            SPServer spLocalServer = SPServer.Local;
            string ServerID = spLocalServer.Id.ToString();
            SPWebService admservice = SPWebService.AdministrationService;
            SPAdministrationWebApplication cantadminApp = admservice.WebApplications.GetValue<SPAdministrationWebApplication>();
            // Uses the first site collection of the Central Administration web application as the
            // location of the license list.
            string CA_URL = cantadminApp.Sites[0].Url;
            Microsoft.SharePoint.SPSecurity.RunWithElevatedPrivileges(delegate()
                {
               
 
                // This parser supplies the field values on the list path; the file fallback uses
                // this class's own parsing methods instead.
                LicenseListParser licenseParser = new LicenseListParser(CA_URL, ServerID);

                using (SPSite site = new SPSite(CA_URL))
                {
                    site.AllowUnsafeUpdates = true;
                    using (SPWeb web = site.OpenWeb())
                    {                 
                        web.AllowUnsafeUpdates = true;

                        try
                        {
                         
                            SPList licenseList = web.Lists["XSLicenseList"];
                            SPQuery query = new SPQuery();
                            // CAML filter matching the ServerID text column against the local
                            // server's GUID string.
                            query.Query = "<Where><Eq><FieldRef Name='ServerID' /><Value Type='Text'>" + ServerID + "</Value></Eq></Where>";

                            try
                            {
                         

                                SPListItemCollection queryResults = licenseList.GetItems(query);
                                // Exactly one matching row is required; zero rows or duplicates
                                // leave both flags false, and no fallback to the file happens.
                                if (queryResults.Count == 1)
                                {
                                    SPListItem item = queryResults[0];
                                    string ServerValue = item["ServerValue"].ToString();
                                    // An empty or malformed ServerValue makes Decrypt throw a
                                    // non-SharePoint exception, which passes the inner catch and
                                    // sends control to the file fallback.
                                    string decryptedvalue = LicenseListParser.Decrypt(ServerValue).ToString();

                                    //check hash key is valid
                                    Boolean isCurrent = Check_HashKeys(web);

                                    //if hash keys are valid
                                    if (isCurrent)
                                    {

                                        //get license status

                                        Boolean isUnregistered = Boolean.Parse(licenseParser.ParseAndRetrieve_needed_ListEntries(LicenseFieldName.Unregistered, false));

                                        // Boolean.Parse accepts only "True" or "False", ignoring
                                        // case and surrounding whitespace; any other field text
                                        // throws, and the outer catch then reads the license from
                                        // the file.
                                        Boolean _isInvalidLicense = Boolean.Parse(licenseParser.ParseAndRetrieve_needed_ListEntries(LicenseFieldName.InvalidLicense, false));

                                        Boolean _isTrial = Boolean.Parse(licenseParser.ParseAndRetrieve_needed_ListEntries(LicenseFieldName.IsTrial, false));

                                        DateTime _endDate = DateTime.Parse(licenseParser.ParseAndRetrieve_needed_ListEntries(LicenseFieldName.EndDate, false));

                                        // Both dates go through the same minute-level format
                                        // before subtraction, so seconds do not enter the
                                        // difference.
                                        DateTime endDate = DateTime.Parse((_endDate).ToString("yyyy-MM-dd HH:mm tt"));
                                        DateTime currentDate = DateTime.Now;
                                        TimeSpan treamainingDays = endDate - DateTime.Parse(currentDate.ToString("yyyy-MM-dd HH:mm tt"));


                                        // TimeSpan.Days truncates toward zero: an end date 1 day
                                        // 23 hours away gives 1, which licenses a trial; 23 hours
                                        // away gives 0, which does not. A non-trial license passes
                                        // whatever its date.
                                        if (treamainingDays.Days > 0 || !_isTrial)
                                        {
                                            _isLicensed = true;
                                        }

                                        if (isUnregistered)
                                        {
                                            _isUnregistered = true;
                                        }



                                    }
                                }
                            }
                            catch (Microsoft.SharePoint.SPException)
                            {
                            }



                        }

                        catch (Exception)
                        {
                            // Fallback for any non-SharePoint exception on the list path: it
                            // builds the TEMPLATE\LAYOUTS path and rewrites "_layouts" to
                            // "Layouts" wherever that text appears before appending the file's
                            // folder.
                            string path = SPUtility.GetGenericSetupPath(@"TEMPLATE\LAYOUTS");
                            path = path.Replace("_layouts", "Layouts");
                            StreamReader reader = new StreamReader(path + @"\XSAutoTitleSettingsPage\XSLicense.lf");
                            // The whole file content is treated as one Base64 encrypted record and
                            // decrypted again on each field read below; exceptions here are not
                            // caught inside this method.
                            string newServerValue = reader.ReadToEnd();
                            Boolean isUnregistered = Boolean.Parse(ParseAndRetrieve_needed_ListEntries(LicenseFieldName.Unregistered, newServerValue));

                            Boolean _isInvalidLicense = Boolean.Parse(ParseAndRetrieve_needed_ListEntries(LicenseFieldName.InvalidLicense, newServerValue));

                            Boolean _isTrial = Boolean.Parse(ParseAndRetrieve_needed_ListEntries(LicenseFieldName.IsTrial, newServerValue));

                            DateTime _endDate = DateTime.Parse(ParseAndRetrieve_needed_ListEntries(LicenseFieldName.EndDate, newServerValue));

                            // Same licensing rule as the list path, but the end date is compared
                            // with the current time without reducing either to minutes.
                            if (((_endDate - DateTime.Now).Days > 0) || !_isTrial)
                            {
                                _isLicensed = true;
                            }

                            if (isUnregistered)
                            {
                                _isUnregistered = true;
                            }
                        }



                        web.AllowUnsafeUpdates = false;
                        web.Dispose();
                    }

                    site.AllowUnsafeUpdates = false;
                    site.Dispose();
                }

            });


        }



        /// <summary>
        /// Finds the display name of the field whose internal name is Title, loads this library's
        /// settings row, and composes prefix text, prefix column value, prefix post-text, file
        /// name, postfix text, postfix column value and postfix post-text. It saves with
        /// SystemUpdate(false) while event firing is off. Exceptions are written to the trace log
        /// instead of being rethrown.
        /// </summary>
        public void Updating_title_on_Added_or_Updated(SPItemEventProperties properties)
        {

            SPWeb web = properties.Web;
            SPListItem item = properties.ListItem;
            SPList list = properties.List;

            //Retrieve the title name of the field
            string titleName = "";

            string XSConfigList = "XStream Document Auto Title Settings";

            // If several fields share the internal name Title, the last one's display name is
            // used; if none match, titleName stays empty.
            foreach (SPField field in list.Fields)
            {
                if (field.InternalName == "Title")
                {
                    titleName = field.Title;
                }
            }

            var titleExists = false;


            // With an empty titleName, titleExists stays false and no title is written.
            if (!titleName.Equals(String.Empty))
            {
                titleExists = list.Fields.ContainsField(titleName);
            }
            var doctitleField = list.Fields[titleName];
            if (doctitleField != null && doctitleField.Hidden == false)
            {
                if (titleExists)
                {
                    try
                    {
                        // Event firing is turned off before any write so SystemUpdate does not
                        // raise ItemUpdated again; the finally block turns it back on even after a
                        // failure.
                        this.EventFiringEnabled = false;
                        web.AllowUnsafeUpdates = true;
                        // The settings list is found by its title; if lookup fails, the catch
                        // below logs the failure and the item keeps its title.
                        SPList xsConfigList = web.Lists[XSConfigList];

                        bool alwaysSetTitle = false;
                        bool excludeFileExt = false;
                        string title_prefix_text = "";
                        string title_prefix_columnname = "";
                        string title_prefix_posttext = "";
                        string title_postfix_text = "";
                        string title_postfix_columnname = "";
                        string title_postfix_posttext = "";

                        // Every settings row whose Document_Library_List_ID matches this list's
                        // GUID is applied in turn, so with duplicate rows the last one wins for
                        // each non-sentinel value; a null flag column makes the bool cast throw.
                        foreach (SPListItem it in xsConfigList.Items)
                        {
                            if (it["Document_Library_List_ID"].ToString().Equals(list.ID.ToString(), StringComparison.CurrentCultureIgnoreCase))
                            {
                                alwaysSetTitle = (bool)it["Always_Set_Title"];
                                excludeFileExt = (bool)it["Exclude_File_Extension"];
                                if (!(it["Prefix_Text"].ToString().Equals(NO_USR_ENTRY)))
                                {
                                    title_prefix_text = it["Prefix_Text"].ToString();
                                }
                                if (!(it["Prefix_List_Column"].ToString().Equals(NO_USR_ENTRY)))
                                {
                                    title_prefix_columnname = it["Prefix_List_Column"].ToString();
                                }
                                if (!(it["Prefix_Post_Text"].ToString().Equals(NO_USR_ENTRY)))
                                {
                                    title_prefix_posttext = it["Prefix_Post_Text"].ToString();
                                }
                                if (!(it["Postfix_Text"].ToString().Equals(NO_USR_ENTRY)))
                                {
                                    title_postfix_text = it["Postfix_Text"].ToString();
                                }
                                if (!(it["Postfix_List_Column"].ToString().Equals(NO_USR_ENTRY)))
                                {
                                    title_postfix_columnname = it["Postfix_List_Column"].ToString();
                                }
                                if (!(it["Postfix_Post_Text"].ToString().Equals(NO_USR_ENTRY)))
                                {
                                    title_postfix_posttext = it["Postfix_Post_Text"].ToString();
                                }

                            }

                        }
                        string title_prefix_col_value = "";
                        string title_postfix_col_value = "";
                        if (!title_prefix_columnname.Equals(""))
                        {
                            // Convert.ToString turns a null column value into an empty string, so
                            // an unset prefix column adds nothing to the title.
                            title_prefix_col_value = Convert.ToString(item[title_prefix_columnname]);
                        }
                        if (!title_postfix_columnname.Equals(""))
                        {
                            title_postfix_col_value = Convert.ToString(item[title_postfix_columnname]);
                        }

             

                       
                       
                        // Unregistered suppresses every write; otherwise a licensed install gets
                        // the composed title and an unlicensed one gets the expiry message.
                        if (alwaysSetTitle && !_isUnregistered)
                        {
                            if (_isLicensed)
                            {

                                if (item != null)
                                {

                                    if (!excludeFileExt)
                                    {
                                        string final_title = title_prefix_text + title_prefix_col_value + title_prefix_posttext + item.Name + title_postfix_text + title_postfix_col_value + title_postfix_posttext;
                                        // Titles are capped at 255 characters: the postfix parts
                                        // are dropped first, then the prefix parts. Example: 100
                                        // prefix characters, a 100-character name and 60 postfix
                                        // characters total 260, so the postfix is dropped and the
                                        // title becomes 200 characters.
                                        if (final_title.Length > 255)
                                        {
                                            final_title = title_prefix_text + title_prefix_col_value + title_prefix_posttext + item.Name;
                                        }
                                        if (final_title.Length > 255)
                                        {
                                            final_title = item.Name;
                                        }
                                        // An added item always gets the title; an updated item
                                        // gets it only when its title is empty or differs from the
                                        // vti_title property. A missing vti_title also counts as
                                        // different, because string.Equals(object) is false for
                                        // null.
                                        if(properties.EventType == SPEventReceiverType.ItemAdded)
                                        {

                                            item[titleName] = final_title;
                                            properties.ListItem.SystemUpdate(false);
                                        }
                                        else if (properties.EventType == SPEventReceiverType.ItemUpdated)
                                        {
                                            if (String.IsNullOrEmpty(Convert.ToString(item[titleName])))
                                            {
                                                item[titleName] = final_title;
                                                properties.ListItem.SystemUpdate(false);
                                            }
                                            else
                                            {
                                                if (!Convert.ToString(item[titleName]).Equals(item.Properties["vti_title"]))
                                                {
                                                    item[titleName] = final_title;
                                                    properties.ListItem.SystemUpdate(false);
                                                }
                                            }
                                            
                                        }


                                    }
                                    else
                                    {
                                        string name_without_ext = item.Name;
                                        // Strips only the last extension: "report.v2.docx" gives
                                        // "report.v2", and a name with no dot stays unchanged.
                                        // Unlike the branch above, this branch writes the title on
                                        // every add and update.
                                        int extIndex = name_without_ext.LastIndexOf(".");
                                        if (extIndex >= 0)
                                        {
                                            name_without_ext = name_without_ext.Substring(0, extIndex);
                                        }
                              
                                        string final_title = title_prefix_text + title_prefix_col_value + title_prefix_posttext + name_without_ext + title_postfix_text + title_postfix_col_value + title_postfix_posttext;
                                        if (final_title.Length > 255)
                                        {
                                            final_title = title_prefix_text + title_prefix_col_value + title_prefix_posttext + name_without_ext;
                                        }
                                        if (final_title.Length > 255)
                                        {
                                            final_title = name_without_ext;
                                        }

                                        item[titleName] = final_title;

                                        properties.ListItem.SystemUpdate(false);
                                    }




                                }
                            }
                            else if (!_isLicensed && item != null)
                            {
                                // Fixed message written in place of the composed title when
                                // licensing fails.
                                item[titleName] = "Document Auto Title product license has expired";
                                properties.ListItem.SystemUpdate(false);

                            }
                        }



                        web.AllowUnsafeUpdates = false;
                    }
                    catch (System.Exception ex)
                    {
                        // Writes the exception message and stack trace to the SharePoint trace log
                        // under this category with event ID 0.
                        SPDiagnosticsCategory category = new SPDiagnosticsCategory("XSDocItemAddedorUpdatedEvent", TraceSeverity.Unexpected, EventSeverity.Error);
                        string LogMessage = ex.Message;
                        SPDiagnosticsService.Local.WriteTrace(0, category, TraceSeverity.Unexpected, LogMessage, ex.StackTrace);
                    }
                    finally
                    {

                        this.EventFiringEnabled = true;
                        web.AllowUnsafeUpdates = false;

                    }


                }
            }

        }


        /// <summary>
        /// Decrypts the whole record on each call and returns the text between two separators.
        /// Example: for "a|-*-|b|-*-|c|-*-|" and ordinal 1, the start is 6 and the end is 7, giving
        /// "b". Each requested field must therefore be followed by a separator.
        /// </summary>
        public string ParseAndRetrieve_needed_ListEntries(LicenseFieldName fieldType, string serverValue)
        {
            string neededEntries = "";
            string strTemp = serverValue;
            string decryptedvalue = Decrypt(strTemp).ToString();
            int sIndex = 0;
            int eIndex = 0;
            sIndex = StartIndexOfEntry(decryptedvalue, fieldType);
            eIndex = EndIndexOfEntry(decryptedvalue, fieldType);
            neededEntries = decryptedvalue.Substring(sIndex, (eIndex - sIndex));
            return neededEntries;
        }

        /// <summary>
        /// Skips as many "|-*-|" separators as the field's ordinal and returns the index just past
        /// the last one skipped; ordinal 0 gives 0, so the first field starts at the beginning.
        /// </summary>
        public int StartIndexOfEntry(string strTemp, LicenseFieldName fieldType)
        {
            string substr = "|-*-|";
            int index = 0;
            int sIndex = 0;
            int lastIndex = 0;
            
                while (index < (int)fieldType)
                {
                    sIndex = strTemp.IndexOf(substr, lastIndex) + substr.Length;
                    lastIndex = sIndex;
                    index++;
                }
                    
                    
            return sIndex;
        }

        /// <summary>
        /// Returns the index of the separator numbered ordinal plus one, which ends the requested
        /// field; ordinal 0 finds the first separator.
        /// </summary>
        public int EndIndexOfEntry(string strTemp, LicenseFieldName fieldType)
        {
            string substr = "|-*-|";
            int index = 0;
            int eIndex = 0;
            int lastIndex = 0;
         
                while (index <= (int) fieldType)
                {
                    eIndex = strTemp.IndexOf(substr, lastIndex);
                    index++;
                    lastIndex = eIndex + substr.Length;
                }     
            return eIndex;
        }

        /// <summary>
        /// Base64-decodes the input and runs DES with the class key and IV, using the provider's
        /// default mode and padding. Throws ArgumentNullException on null or empty input,
        /// FormatException on invalid Base64, and a cryptographic exception when the padding does
        /// not check out.
        /// </summary>
        public static string Decrypt(string cryptedString)
        {
            if(String.IsNullOrEmpty(cryptedString))
                 {
                      throw new ArgumentNullException("The string which needs to be decrypted can not be null.");
                 }

            DESCryptoServiceProvider cryptography = new DESCryptoServiceProvider();
            cryptography.Key = ATLKEY;
            cryptography.IV = ATLIV;
            MemoryStream memoryStream = new MemoryStream(Convert.FromBase64String(cryptedString));
            CryptoStream cryptoStream = new CryptoStream(memoryStream, cryptography.CreateDecryptor(cryptography.Key, cryptography.IV),CryptoStreamMode.Read);
            StreamReader reader = new StreamReader(cryptoStream);
            return reader.ReadToEnd();
        }

        /// <summary>
        /// Inverse of Decrypt: the text is written through the DES encryptor, FlushFinalBlock adds
        /// the final padded block, and only Length bytes of the stream's buffer are Base64-encoded,
        /// which leaves out unused buffer capacity.
        /// </summary>
        public static string Encrypt(string originalString)
        {
              if(String.IsNullOrEmpty(originalString))
                 {
                      throw new ArgumentNullException("The string which needs to be encrypted can not be null.");
                 }
            DESCryptoServiceProvider cryptography = new DESCryptoServiceProvider();
            cryptography.Key = ATLKEY;
            cryptography.IV = ATLIV;
            MemoryStream memoryStream = new MemoryStream();
            CryptoStream cryptoStream = new CryptoStream(memoryStream, cryptography.CreateEncryptor(cryptography.Key, cryptography.IV), CryptoStreamMode.Write);
            StreamWriter writer = new StreamWriter(cryptoStream);
            writer.Write(originalString);
            writer.Flush();
            cryptoStream.FlushFinalBlock();
            writer.Flush();
            return Convert.ToBase64String(memoryStream.GetBuffer(), 0, (int)memoryStream.Length);
        }

    }
}
