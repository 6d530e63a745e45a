/*
 * Reads and edits license fields that are kept as one encrypted string per server in the Central
 * Administration list XSLicenseList. Each item's ServerValue is Base64 DES ciphertext that
 * decrypts to fields separated by |-*-|, and LicenseFieldName gives each field's position. The
 * read and update methods both find the single item whose ServerID equals the constructor's id and
 * decrypt it. They locate the field with StartIndexOfEntry and EndIndexOfEntry, then either return
 * the field or splice in new text and encrypt the result again. Update_HashSummary stores a
 * SHA-512 digest of all ServerValue strings on every item.
 */
using System;
using System.Linq;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration; // SPWebService
using System.Text;
using Microsoft.SharePoint.Utilities;
using System.IO;
using Microsoft.SharePoint.WebControls;
using System.Security.Cryptography;

namespace ElnoVik.DocumentAutoTitle
{
	public enum LicenseFieldName : int
	{
		ServerID,
		LastUpdatedDate,
		NumOfDays,
		InstalledDate,
		IsTrial,
		EndDate,
		Unregistered,
		InvalidLicense,
		LicenseKey,
		LicenseFileData,
		LicensedDate
	}

	public enum LicenseFileData : int
	{
		LicensingURL,
		Guid,
		LicenseCount,
		AllKeys,
		CompanyDetails
	}
	

	public class LicenseListParser
	{
		/// <summary>
		/// ParseAndRetrieve_needed_ListEntries overwrites this constructor value with the
		/// administration site URL.
		/// </summary>
		string _CentralAdminURL = "";
		string _ServerID = "";

		public LicenseListParser(string CA_URL, string ServerID)
		{
			_CentralAdminURL = CA_URL;
			_ServerID = ServerID;
		}

		public void Update_HashSummary(SPList licenseList)
		{
			try
			{
				string ItemAppended = "";
				foreach (SPListItem currentItem in licenseList.Items)
				{
					// The ciphertexts are joined in the order the list returns its items; a null
					// ServerValue throws before anything is written, so the catch leaves every
					// item unchanged.
					ItemAppended += currentItem["ServerValue"].ToString();
				}
				// The hash is taken over the UTF-16 bytes of the joined string and stored as
				// Base64, with the same value on every item.
				byte[] hashBytes = System.Text.Encoding.Unicode.GetBytes(ItemAppended);
				HashAlgorithm hashAlgo = new System.Security.Cryptography.SHA512Managed();
				hashAlgo.ComputeHash(hashBytes);
				string hystr = Convert.ToBase64String(hashAlgo.Hash);
				foreach (SPListItem currentItem in licenseList.Items)
				{
					currentItem["HASH_KEY_SUMMARY"] = hystr;
					currentItem.Update();
				}
				licenseList.Update();

			}
			catch (Exception eCommon)
			{
				// do nothing since we are not updating the license list
			}
		}

		public string ParseAndRetrieve_needed_ListEntries(LicenseFieldName fieldType, bool bCheckForUserSelected)
		{
			string parsedItemToReturn = "";
			SPSecurity.RunWithElevatedPrivileges(delegate()
			{
				//Get Central Admin URL
				SPWebService service = SPWebService.AdministrationService;

				SPAdministrationWebApplication app = service.WebApplications.GetValue<SPAdministrationWebApplication>();
				_CentralAdminURL = app.Sites[0].Url;

				using (SPSite objSpSite = new SPSite(_CentralAdminURL))
				{
					objSpSite.AllowUnsafeUpdates = true;
					using (SPWeb objSpWeb = objSpSite.OpenWeb())
					{
						objSpWeb.AllowUnsafeUpdates = true;
						try
						{
							SPList licenseList = objSpWeb.Lists["XSLicenseList"];
							SPQuery stQuery = new SPQuery();
                            stQuery.Query = "<Where><Eq><FieldRef Name='ServerID' /><Value Type='Text'>" + System.Security.SecurityElement.Escape(_ServerID) + "</Value></Eq></Where>";

							try
							{
								SPListItemCollection collItems = licenseList.GetItems(stQuery);
								// Exactly one matching item is required; zero or several leave the
								// empty result.
								if (collItems.Count == 1)
								{									
									SPListItem singluarEntry_temp = collItems[0];
									string strEncipheredString = singluarEntry_temp["ServerValue"].ToString();
									string strDecipheredString = Decrypt(strEncipheredString).ToString();
									int startIndex = 0;
									int endIndex = 0;

									// Example: for id|-*-|date|-*-|30|-*-|… and NumOfDays (2), the
									// start is 16 and the end is 18, so the substring is 30.
									startIndex = StartIndexOfEntry(strDecipheredString, fieldType);
									endIndex = EndIndexOfEntry(strDecipheredString, fieldType);

									// If the field is last and has no delimiter after it, the end
									// index is -1 and Substring throws; the outer catch then
									// leaves the empty result.
									parsedItemToReturn = strDecipheredString.Substring(startIndex, (endIndex - startIndex));
								}
							}
							catch (SPException spEx)
							{
							}
						}
						catch (Exception ex)
						{
							// This will eat up all the exception since we
							// should not break the server from loading the admin page
							// if written to Event viewer, it will bloats
						}
						objSpWeb.AllowUnsafeUpdates = false;
						objSpWeb.Dispose();
					}
					objSpSite.AllowUnsafeUpdates = false;
					objSpSite.Dispose();
				}
			});
			// The result was assigned inside the elevated delegate, which finishes before this
			// return.
			return parsedItemToReturn;
		}

		public bool Update_needed_ListEntries(LicenseFieldName fieldType, string a_textToReplace)
		{
			string parsedItemToReplace = "";
			// a bool to mark if the save was successful, returning the status to calling method
			bool bReturn = false;
			SPSecurity.RunWithElevatedPrivileges(delegate()
			{
				//You need SPAdministrationWebApplication in order to get the administration site
				SPWebService service = SPWebService.AdministrationService;

				SPAdministrationWebApplication app = service.WebApplications.GetValue<SPAdministrationWebApplication>();
				string CA_URL = app.Sites[0].Url;

				using (SPSite objSpSite = new SPSite(CA_URL))
				{
					objSpSite.AllowUnsafeUpdates = true;
					using (SPWeb objSpWeb = objSpSite.OpenWeb())
					{
						objSpWeb.AllowUnsafeUpdates = true;
						try
						{
							SPList licenseList = objSpWeb.Lists["XSLicenseList"];
							SPQuery stQuery = new SPQuery();
                            stQuery.Query = "<Where><Eq><FieldRef Name='ServerID' /><Value Type='Text'>" + System.Security.SecurityElement.Escape(_ServerID) + "</Value></Eq></Where>";

							try
							{
								SPListItemCollection collItems = licenseList.GetItems(stQuery);
								if (collItems.Count == 1)
								{
									SPListItem singluarEntry_temp = collItems[0];
									string strEncipheredString = singluarEntry_temp["ServerValue"].ToString();
									string strDecipheredString = Decrypt(strEncipheredString).ToString();
									int startIndex = 0;
									int endIndex = 0;

									// Find the respective index of startIndex and endIndex
									startIndex = StartIndexOfEntry(strDecipheredString, fieldType);
									endIndex = EndIndexOfEntry(strDecipheredString, fieldType);

									// parse out leftmost and rightmost chunk of string
									parsedItemToReplace = strDecipheredString.Substring(startIndex, (endIndex - startIndex));
									// The text before the field and the text from its closing
									// delimiter onward are kept, so only the field changes; with
									// the example above, replacing 30 with 45 gives
									// id|-*-|date|-*-|45|-*-|….
									string leftString = strDecipheredString.Substring(0, startIndex);
									string rightString = strDecipheredString.Substring(endIndex);
									//entire string with the string to be replaced
									strDecipheredString = leftString + a_textToReplace + rightString;
									// This is set before the item is saved, so an exception from
									// Update still leaves the result true.
									bReturn = true;
								
									// Update entry
									singluarEntry_temp["ServerValue"] = Encrypt(strDecipheredString);
									singluarEntry_temp.Update();
								}
							}
							catch (SPException spEx)
							{
							}
							// The list update runs even when no item matched.
							licenseList.Update();
						}
						catch (Exception ex)
						{
							// This will eat up all the exception since we
							// should not break the server from loading the admin page
							// if written to Event viewer, it will bloats
						}
						objSpWeb.AllowUnsafeUpdates = false;
						objSpWeb.Dispose();
					}
					objSpSite.AllowUnsafeUpdates = false;
					objSpSite.Dispose();
				}
			});
			return bReturn;
		}

		public int StartIndexOfEntry(string strTemp, LicenseFieldName fieldType)
		{
			string strSearchFor = "|-*-|";
			int index = 0;
			int startIndex = 0;
			int searchWhere = 0;
			// FilterCondition == 0 is the ID 
			for (index = 0; index < (int)(fieldType); index++)
			{
				// Each pass moves past the next delimiter, so after n passes the index is the
				// first character of field n; for field 0 the loop does not run and the result is
				// 0. A missing delimiter gives -1 plus 5, which is 4.
				startIndex = strTemp.IndexOf(strSearchFor, searchWhere) + strSearchFor.Length;
				searchWhere = startIndex;
			}
			return startIndex;
		}

		public int EndIndexOfEntry(string strTemp, LicenseFieldName fieldType)
		{
			string strSearchFor = "|-*-|";
			int index = 0;
			int MatchIndex = 0;
			int searchWhere = 0;
			while (index <= (int)(fieldType))
			{
				// The loop finds the (n+1)th delimiter, which closes field n; if there are fewer
				// delimiters, the result is -1.
				MatchIndex = strTemp.IndexOf(strSearchFor, searchWhere);
				index++;
				searchWhere = MatchIndex + strSearchFor.Length;
			}
			return MatchIndex;
		}

		#region Sharepoint default section

		/// <summary>
		/// Encrypt and Decrypt share this key and IV, and they must match for ciphertext to be read
		/// back.
		/// </summary>
		private static byte[] ATLKEY = System.Text.ASCIIEncoding.ASCII.GetBytes("KEY_HERE");
		private static byte[] ATLIV = System.Text.ASCIIEncoding.ASCII.GetBytes("IV__HERE");

		/// <summary>
		/// This method decrypts the encrypted string using DES
		/// </summary>
		/// <param name="cryptedString"></param>
		/// <returns></returns>
		public static string Decrypt(string cryptedString)
		{
			if (String.IsNullOrEmpty(cryptedString))
			{
				throw new ArgumentNullException
				   ("The string which needs to be decrypted can not be null.");
			}
			DESCryptoServiceProvider cryptoProvider = new DESCryptoServiceProvider();
			cryptoProvider.Key = ATLKEY;
			cryptoProvider.IV = ATLIV;
			MemoryStream memoryStream = new MemoryStream
					(Convert.FromBase64String(cryptedString));
			CryptoStream cryptoStream = new CryptoStream(memoryStream,
				cryptoProvider.CreateDecryptor(cryptoProvider.Key, cryptoProvider.IV),
				CryptoStreamMode.Read);
			StreamReader reader = new StreamReader(cryptoStream);
			// Reading to the end runs the decryptor through padding removal, so a wrong key or
			// corrupt data throws here.
			return reader.ReadToEnd();
		}

		/// <summary>
		/// To encrypt a string using DES algorithm
		/// </summary>
		/// <param name="originalString"></param>
		/// <returns></returns>
		public static string Encrypt(string originalString)
		{
			if (String.IsNullOrEmpty(originalString))
			{
				throw new ArgumentNullException
					   ("The string which needs to be encrypted can not be null.");
			}
			DESCryptoServiceProvider cryptoProvider = new DESCryptoServiceProvider();
			cryptoProvider.Key = ATLKEY;
			cryptoProvider.IV = ATLIV;
			MemoryStream memoryStream = new MemoryStream();
			CryptoStream cryptoStream = new CryptoStream(memoryStream,
				cryptoProvider.CreateEncryptor(cryptoProvider.Key, cryptoProvider.IV),
				CryptoStreamMode.Write);
			// By default, StreamWriter on a stream writes UTF-8 without a byte order mark.
			StreamWriter writer = new StreamWriter(cryptoStream);
			writer.Write(originalString);
			writer.Flush();
			// FlushFinalBlock pads and writes the last DES block; the writer is flushed first so
			// its buffered characters are included.
			cryptoStream.FlushFinalBlock();
			writer.Flush();
			// GetBuffer can be longer than the data written, so only Length bytes are encoded.
			return Convert.ToBase64String(memoryStream.GetBuffer(), 0,
								  (int)memoryStream.Length);
		}

		#endregion
	}
}
