/*
 * Reads and rewrites fields stored in one encrypted entry of the Central Administration list
 * "XSLicenseList", and maintains a combined hash over every entry in that list. The entry is the
 * item whose ServerID column matches the server ID given to the constructor. Its ServerValue
 * column holds Base64 DES ciphertext. Decrypted, that is a run of fields, each ended by the
 * splitter "|-*-|". A LicenseFieldName value picks a field by its zero-based position.
 * StartIndexOfEntry and EndIndexOfEntry find the field's bounds in the plain text, and Decrypt and
 * Encrypt convert between stored and plain text.
 */
using System;

using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;

using System.Security.Cryptography;
using System.IO;
using System.Text;
using System.Data;


namespace ElnoVik.DocumentAutoTitle
{
    public class LicenseListParser
    {

        // Key/IV used for simple DES encryption.
        static byte[] ATLKEY = Encoding.ASCII.GetBytes("KEY_HERE");
        static byte[] ATLIV = Encoding.ASCII.GetBytes("IV__HERE");

        /// <summary>
        /// The constructor sets this, but ParseAndRetrieve_needed_ListEntries overwrites it on
        /// every call with the URL of the first Central Administration site.
        /// </summary>
        private string _CentralAdminURL = "";
        /// <summary>
        /// The only selector both list methods use: the item whose ServerID column equals this text
        /// is the one that is read or rewritten.
        /// </summary>
        private string _ServerID = "";

        // ====================================================
        // CONSTRUCTOR
        // ====================================================
        public LicenseListParser(string CA_URL, string ServerID)
        {
            _CentralAdminURL = CA_URL;
            _ServerID = ServerID;
        }

        // ---------------------------------------------------
        // This function updates the H.key summary value by 
        // hashing the server values of all entries. 
        // ---------------------------------------------------
        public void Update_HashSummary(SPList licenseList)
        {
            // Any exception, including a null ServerValue on some item, is caught and swallowed.
            // Every value is read and hashed before the first write, so a failure while reading
            // leaves every item unchanged.
            try
            {
                string strServerVal = "";

                // Concatenates the stored (still encrypted) values in the order the list returns
                // its items, so the hash changes if any entry changes or the order changes.
                foreach (SPListItem item in licenseList.Items)
                {
                    strServerVal += item["ServerValue"].ToString();
                }


                // Encoding.Unicode is UTF-16 little-endian, so each character contributes two
                // bytes to the hash input.
                byte[] data = System.Text.Encoding.Unicode.GetBytes(strServerVal);

                HashAlgorithm sha = new SHA512Managed();
                sha.ComputeHash(data);

                // A SHA-512 digest is 64 bytes, which encodes to an 88-character Base64 string.
                string hashKey_Summary = Convert.ToBase64String(sha.Hash);


                // Every item gets the same summary value, whichever server it belongs to.
                foreach (SPListItem item in licenseList.Items)
                {
                    item["HASH_KEY_SUMMARY"] = hashKey_Summary;
                    item.Update();
                }

                licenseList.Update();
            }
            catch (Exception)
            {
            }


        }


        // ---------------------------------------------------
        //  Returns an string which matches its fieldType
        // ---------------------------------------------------
        public string ParseAndRetrieve_needed_ListEntries(LicenseFieldName fieldType, bool bCheckForUserSelected)
        {
            // Stays empty unless exactly one item matches the server ID, so callers get "" when
            // there is no entry or more than one.
            string parsedItemToReturn = "";

            // SPSite and SPWeb objects created inside this delegate run under the application pool
            // identity instead of the calling user.
            SPSecurity.RunWithElevatedPrivileges(delegate ()
            {
                //GET CENTRAL ADMIN SITE URL FROM FARM OBJECT
                SPWebService admin;
                admin = SPWebService.AdministrationService;
                SPAdministrationWebApplication caPortal;
                caPortal = admin.WebApplications.GetValue<SPAdministrationWebApplication>();
                _CentralAdminURL = caPortal.Sites[0].Url;


                using (SPSite site = new SPSite(_CentralAdminURL))
                {
                    site.AllowUnsafeUpdates = true;

                    using (SPWeb web = site.OpenWeb())
                    {
                        web.AllowUnsafeUpdates = true;

                        try
                        {

                            SPList SPOListXSLicense = web.Lists["XSLicenseList"];
                            SPQuery camlQuery = new SPQuery();

                            // SecurityElement.Escape replaces XML special characters, so the
                            // server ID cannot break the CAML markup.
                            camlQuery.Query = "<Where><Eq><FieldRef Name='ServerID' /><Value Type='Text'>" + System.Security.SecurityElement.Escape(_ServerID) + "</Value></Eq></Where>";

                            try
                            {
                                SPListItemCollection temp = SPOListXSLicense.GetItems(camlQuery);
                                // Zero or several matches leave the result empty, with no
                                // exception thrown.
                                if (temp.Count == 1)
                                {
                                    // -- ONLY ONE RECORD SHOULD BE RETURNED!!!
                                    SPListItem item = temp[0];
                                    // A null ServerValue throws here, and Decrypt throws on an
                                    // empty one; the outer catch absorbs both and the method
                                    // returns "".
                                    string strTemp_Encrypted = item["ServerValue"].ToString();

                                    // NOTE::::  Descrypt the strTemp first!!!
                                    string strTemp = Decrypt(strTemp_Encrypted).ToString();

                                    int iStartIndex = 0, iEndIndex = 0;

                                    // For a field at position 1 in "A|-*-|B|-*-|": the start is 6
                                    // and the end is 7, so the substring is "B".
                                    iStartIndex = StartIndexOfEntry(strTemp, fieldType);
                                    iEndIndex = EndIndexOfEntry(strTemp, fieldType);

                                    parsedItemToReturn = strTemp.Substring(iStartIndex, iEndIndex - iStartIndex);
                                }
                            }
                            catch (SPException SpException)
                            {
                            }
                        }
                        catch (Exception Exp)
                        {
                        }


                        web.AllowUnsafeUpdates = false;
                        web.Dispose();
                    }

                    site.AllowUnsafeUpdates = false;
                    site.Dispose();
                }

            });

            return parsedItemToReturn;
        }

        // ---------------------------------------------------
        //  Update / Replace the license entries
        // ---------------------------------------------------
        public bool Update_needed_ListEntries(LicenseFieldName fieldType, string a_textToReplace)
        {
            // The text currently in the field; it is computed but not returned.
            string parsedItemToReplace = "";
            bool bReturn = false;

            // Uses the same lookup as ParseAndRetrieve_needed_ListEntries but builds a local URL,
            // so _CentralAdminURL is left untouched.
            SPSecurity.RunWithElevatedPrivileges(delegate ()
            {
                //GET CENTRAL ADMIN SITE URL FROM FARM OBJECT
                SPWebService admin;
                admin = SPWebService.AdministrationService;
                SPAdministrationWebApplication caPortal;
                caPortal = admin.WebApplications.GetValue<SPAdministrationWebApplication>();
                string strCentralAdminURL = caPortal.Sites[0].Url;

                using (SPSite site = new SPSite(strCentralAdminURL))
                {
                    site.AllowUnsafeUpdates = true;

                    using (SPWeb web = site.OpenWeb())
                    {
                        web.AllowUnsafeUpdates = true;

                        try
                        {

                            SPList SPOListXSLicense = web.Lists["XSLicenseList"];
                            SPQuery camlQuery = new SPQuery();

                            camlQuery.Query = "<Where><Eq><FieldRef Name='ServerID' /><Value Type='Text'>" + System.Security.SecurityElement.Escape(_ServerID) + "</Value></Eq></Where>";

                            try
                            {
                                SPListItemCollection temp = SPOListXSLicense.GetItems(camlQuery);
                                if (temp.Count == 1)
                                {
                                    // -- ONLY ONE RECORD SHOULD BE RETURNED!!!
                                    SPListItem item = temp[0];
                                    string strTemp_Encrypted = item["ServerValue"].ToString();

                                    // NOTE::::  Descrypt the strTemp first!!!
                                    string strTemp = Decrypt(strTemp_Encrypted).ToString();

                                    int iStartIndex = 0, iEndIndex = 0;

                                    iStartIndex = StartIndexOfEntry(strTemp, fieldType);
                                    iEndIndex = EndIndexOfEntry(strTemp, fieldType);

                                    // Only the chosen field is swapped. The splitters on both
                                    // sides are kept, so the other fields stay at their positions
                                    // unless the new text itself contains "|-*-|".
                                    parsedItemToReplace = strTemp.Substring(iStartIndex, iEndIndex - iStartIndex);

                                    // For "A|-*-|B|-*-|" and position 1: the prefix is "A|-*-|"
                                    // and the suffix is "|-*-|". Replacing the field with "X"
                                    // gives "A|-*-|X|-*-|".
                                    string strRemain01 = strTemp.Substring(0, iStartIndex);
                                    string strRemain02 = strTemp.Substring(iEndIndex, strTemp.Length - iEndIndex);

                                    strTemp = strRemain01 + a_textToReplace + strRemain02;
                                    // Set before encryption and saving, so true means the field
                                    // was found and the new text was built.
                                    bReturn = true;

                                    // ENCRYPT String BEFORE PUSH IT BACK!!!
                                    item["ServerValue"] = Encrypt(strTemp);
                                    // Writes only this item. The summary hash is not refreshed
                                    // here; Update_HashSummary has to be called separately.
                                    item.Update();
                                }
                            }
                            catch (SPException SpException)
                            {
                            }

                            SPOListXSLicense.Update();
                        }
                        catch (Exception Exp)
                        {
                        }


                        web.AllowUnsafeUpdates = false;
                        web.Dispose();
                    }

                    site.AllowUnsafeUpdates = false;
                    site.Dispose();
                }

            });

            return bReturn;
        }



        // ---------------------------------------------------
        //  Start Index of the 'sub-string'
        // ---------------------------------------------------
        public int StartIndexOfEntry(string strTemp, LicenseFieldName fieldType)
        {
            // Returns the offset just past the n-th splitter, where n is the enum's integer value.
            // For n = 0 the loop does not run and the result is 0, the start of the text.
            string splitter = "|-*-|";

            int iCounter = 0;
            int iResult = 0, iPrevResult = 0;
            int iStartIndex = 0;


            // fieldType is a ENUM type....
            for (; iCounter < (int)fieldType; iCounter++)
            {
                // Each search starts right after the previous splitter. For "A|-*-|B|-*-|C|-*-|"
                // and n = 2: the matches are at 1 and 7, so the result is 7 + 5 = 12.
                iResult = strTemp.IndexOf(splitter, iStartIndex);

                // The iStartIndex should be the end point of the previously found index, plus the SPLITTER length
                iStartIndex = iResult + splitter.Length;

                // Update the new iPrevResult value
                iPrevResult = iStartIndex;
            }

            return iPrevResult;
        }


        // ---------------------------------------------------
        //  End Index of the 'sub-string'
        // ---------------------------------------------------
        public int EndIndexOfEntry(string strTemp, LicenseFieldName fieldType)
        {
            // Returns the offset of the (n+1)-th splitter, which is the one that closes field n.
            // Every field, including the last, must therefore be followed by a splitter.
            string splitter = "|-*-|";

            int iCounter = 0;
            int iResult = 0;
            int iStartIndex = 0;

            // fieldType is a ENUM type....
            while (iCounter <= (int)fieldType)
            {
                // For n = 2 on "A|-*-|B|-*-|C|-*-|", the loop runs three times and finds 1, 7 and
                // then 13, which is returned as the end of "C".
                iResult = strTemp.IndexOf(splitter, iStartIndex);

                iCounter = iCounter + 1;
                iStartIndex = iResult + splitter.Length;
            }

            return iResult;
        }


        #region ENCRYPTION &  DECRYPTION

        /// <summary>
        /// This function does DECRYPTION operations
        /// </summary>
        public static string Decrypt(string cryptedString)
        {

            // Null or empty input throws ArgumentNullException before any decoding.
            if (string.IsNullOrEmpty(cryptedString))
            {
                throw new ArgumentNullException("The string which needs to be decrypted can not be null.");
            }


            DESCryptoServiceProvider cryptoProvider = new DESCryptoServiceProvider();
            cryptoProvider.Key = ATLKEY;
            cryptoProvider.IV = ATLIV;
            // Invalid Base64 throws FormatException here. A wrong key or corrupt ciphertext
            // surfaces as a CryptographicException when the stream is read.
            MemoryStream memoryStream = new MemoryStream(Convert.FromBase64String(cryptedString));
            CryptoStream cryptoStream = new CryptoStream(memoryStream, cryptoProvider.CreateDecryptor(cryptoProvider.Key, cryptoProvider.IV), CryptoStreamMode.Read);
            // StreamReader decodes as UTF-8 by default, which matches the UTF-8 that StreamWriter
            // writes in Encrypt.
            StreamReader reader = new StreamReader(cryptoStream);
            return reader.ReadToEnd();
        }




        /// <summary>
        /// This function does ENCRYPTION operations
        /// </summary>
        public static string Encrypt(string originalString)
        {
            // Empty text is rejected with ArgumentNullException, so a field can never be saved as
            // an entirely empty plain text.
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
            // FlushFinalBlock writes the last padded DES block. Without it the ciphertext would be
            // truncated and Decrypt would fail.
            cryptoStream.FlushFinalBlock();
            writer.Flush();
            // GetBuffer can be larger than the data written, so only the first Length bytes are
            // encoded.
            return Convert.ToBase64String(memoryStream.GetBuffer(), 0, (int)memoryStream.Length);
        }


        #endregion

    }


}
