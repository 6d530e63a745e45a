/*
 * Registers this product in Central Administration when the feature is activated, and removes that
 * registration when it is deactivated. Activation first gets the URL of the Central Administration
 * root site. Under elevated privileges it creates a generic list named XSProductList with six text
 * columns if no such list exists. It then adds one item for this product unless an item with the
 * same ProductName value is already there. Finally it rewrites the feature's LicenseManagement.xml
 * on disk, putting that URL in front of relative admin links. Deactivation deletes the first
 * XSProductList item whose ProductName begins with the product name, and list errors are swallowed
 * on both paths.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using System.Collections.Generic;
using Microsoft.SharePoint.Utilities;
using System.Xml;

namespace ElnoVik.DocumentAutoTitle.License.Features.XSLicense
{
	/// <summary>
	/// This class handles events raised during feature activation and deactivation.
	/// </summary>
	/// <remarks>
	/// The GUID attached to this class may be used during packaging and should not be modified.
	/// </remarks>
	[Guid("6568635f-6c39-4c80-bdc4-a62804e220bf")]
	public class XSLicenseEventReceiver : SPFeatureReceiver
	{
		/// <summary>
		/// The start of every ProductName value written here; deactivation finds items by this
		/// prefix.
		/// </summary>
		private static string PRODUCT_NAME = "Fabrikam Labs Document Auto Title";
		private static string PRODUCT_ID = "777ef513-f5f3-459f-a15a-67884894eb13";
		private static string PRODUCT_LOGO = "/_layouts/images/ATLLogo.png";
		/// <summary>
		/// This path is relative to the Central Administration root and is appended to CA_URL to
		/// form the second half of ProductName.
		/// </summary>
		private static string PRODUCT_LICENSEURL = "/_admin/ElnoVik/XSATLLicensing.aspx";

		public override void FeatureActivated(SPFeatureReceiverProperties properties)
		{
			SPWebService service = SPWebService.AdministrationService;
			
			// The first site collection of the administration web application is the root site,
			// and its URL is used for every later step, including the XML rewrite.
			SPAdministrationWebApplication app = service.WebApplications.GetValue<SPAdministrationWebApplication>();
			string CA_URL = "";
			CA_URL = app.Sites[0].Url;

			// The list work runs under the application pool identity, and CA_URL is captured by
			// the delegate.
			SPSecurity.RunWithElevatedPrivileges(delegate()
			{
				using (SPSite objSpSite = new SPSite(CA_URL))
				{
					objSpSite.AllowUnsafeUpdates = true;
					using (SPWeb objSpWeb = objSpSite.OpenWeb())
					{
						objSpWeb.AllowUnsafeUpdates = true;
						try
						{
							// Check whether List exists
							bool bListFound = false;
							// Every list is scanned instead of indexing by title, since indexing a
							// missing title throws; only a generic list with this exact,
							// case-sensitive title counts.
							foreach (SPList sl in objSpWeb.Lists)
							{
								if (sl.BaseTemplate == SPListTemplateType.GenericList && sl.Title.Equals("XSProductList"))
								{
									bListFound = true;
								}
							}

							if (!bListFound)
							{
								// Lists.Add returns the new list's id, which is used to fetch the
								// list back.
								Guid oGuid = objSpWeb.Lists.Add("XSProductList", "This is a list of Fabrikam's SharePoint products", SPListTemplateType.GenericList);
								SPList slist = objSpWeb.Lists[oGuid];
								slist.Update();
								objSpWeb.Update();
								//Create Fields on the list "XSProductList"
								SPList newList = objSpWeb.Lists["XSProductList"];
								// Create the field as required
								newList.Fields.Add("ProductImage", SPFieldType.Text, true);
								// Like ProductImage above, the name and version columns are
								// required; the three license columns after them are optional.
								newList.Fields.Add("ProductName", SPFieldType.Text, true);
								newList.Fields.Add("ProductVersion", SPFieldType.Text, true);
								newList.Fields.Add("LicenseType", SPFieldType.Text , false);
								newList.Fields.Add("LicenseListName", SPFieldType.Text, false);
								newList.Fields.Add("PremiumSupport", SPFieldType.Text, false);
								newList.Update();

							}
							// Add Entries to the list if Feature is activated from Manage Server Farm Features Screen
							SPList productList = objSpWeb.Lists["XSProductList"];
							// build a query to check whether entry exists:
							SPQuery objQuery = new SPQuery();
							// The query matches the whole composite value kept in ProductName: the
							// product name, a pipe, then CA_URL followed by the license page path.
							// An item written under a different Central Administration URL
							// therefore does not match, and a new item is added.
							objQuery.Query = "<Where><Eq><FieldRef Name='ProductName' /><Value Type='Text'>" + PRODUCT_NAME + "|" + CA_URL + PRODUCT_LICENSEURL + "</Value></Eq></Where>";
							SPListItemCollection collItems;
							SPListItem oNewItem;
							try
							{
								collItems = productList.GetItems(objQuery);
								// Adding only when nothing matches stops repeated activations from
								// creating duplicate items.
								if (collItems.Count == 0)
								{
									// the entry doesn't exist We need to add an entry
									oNewItem = productList.Items.Add();
									oNewItem["ProductImage"] = PRODUCT_LOGO;
									oNewItem["ProductName"] = PRODUCT_NAME + "|" + CA_URL + PRODUCT_LICENSEURL;
									// Version
									object objVersion = null;
									SPFarm farm = SPFarm.Local;
									string strSolutionKey = "Solution_" + PRODUCT_ID + "_Version";
									// The farm property bag is read under a key built from the
									// product id; the as-cast gives null when the key is missing
									// or holds anything but a Version.
									objVersion = farm.Properties[strSolutionKey] as Version;
									// Convert.ToString(null) returns an empty string, so a missing
									// version falls through to the default below.
									if (!Convert.ToString(objVersion).Equals(string.Empty))
									{
										oNewItem["ProductVersion"] = Convert.ToString(objVersion);
									}
									else
									{
										oNewItem["ProductVersion"] = "1.00.01.00";
									}
									
									oNewItem["LicenseType"] = "Server Type";
									// This names the list that LicenseListParser reads license
									// data from.
									oNewItem["LicenseListName"] = "XSLicenseList";
									oNewItem["PremiumSupport"] = "N/A";
									oNewItem.Update();
								}
							}
							catch (SPException spEx)
							{
							}
						}
						catch (Exception ex)
						{
						}
						objSpWeb.AllowUnsafeUpdates = false;
						objSpWeb.Dispose();
					}
					objSpSite.AllowUnsafeUpdates = false;
					objSpSite.Dispose();
				}
			});

			//Update the Central Admin URL in Feature.Xml file
			string fullPath = @"TEMPLATE\FEATURES\" + @"ElnoVik.DocumentAutoTitle.License_" + @"XSLicense\XMLContainer\LicenseManagement.xml";
			// The relative path is resolved against the SharePoint installation root, so the
			// deployed feature file on this server is the one changed.
			string path = Microsoft.SharePoint.Utilities.SPUtility.GetGenericSetupPath(fullPath);

			XmlDocument xmlDoc = new XmlDocument();
			xmlDoc.Load(path);

			//get the root node
			XmlNode rootNode = xmlDoc.DocumentElement;

			//get immediate child node of ROOT
			XmlNodeList nodeList = rootNode.ChildNodes;
			//look for the Node with XpathExpression
			for (int i = 0; i < nodeList.Count; i++)
			{
				XmlNode currentNode = nodeList[i];
				// Only top-level children whose Id matches one of two values, ignoring case, are
				// changed; every top-level child needs an Id attribute, since a missing one throws
				// here.
				if (currentNode.Attributes["Id"].InnerText.Equals("XstreamLicenseManagement", System.StringComparison.CurrentCultureIgnoreCase) || currentNode.Attributes["Id"].InnerText.Equals("XstreamAutotitleLicense", System.StringComparison.CurrentCultureIgnoreCase))
				{
					foreach (XmlNode childNode in currentNode.ChildNodes)
					{
						// Only links starting with /_admin get the prefix; once prefixed they
						// start with the site URL, so a later activation leaves them unchanged.
						if (childNode.Attributes["Url"].InnerText.StartsWith("/_admin"))
						{
							childNode.Attributes["Url"].InnerText = CA_URL + childNode.Attributes["Url"].InnerText;
						}
					}
				}
			}
			//save the output to a file
			xmlDoc.Save(path);

		}

		public override void FeatureDeactivating(SPFeatureReceiverProperties properties)
		{
			string CA_URL = "";
			SPSecurity.RunWithElevatedPrivileges(delegate()
			{
				SPWebService service = SPWebService.AdministrationService;

				SPAdministrationWebApplication app = service.WebApplications.GetValue<SPAdministrationWebApplication>();
				// CA_URL is assigned inside the delegate, so the administration lookup also runs
				// elevated.
				CA_URL = app.Sites[0].Url;

				using (SPSite objSpSite = new SPSite(CA_URL))
				{
					objSpSite.AllowUnsafeUpdates = true;
					using (SPWeb objSpWeb = objSpSite.OpenWeb())
					{
						objSpWeb.AllowUnsafeUpdates = true;
						try
						{

							SPList productList = objSpWeb.Lists["XSProductList"];
							SPListItemCollection listcollItems = productList.Items;
							int itemCount = listcollItems.Count;
							// itemCount is read once, and the loop stops after the first deletion,
							// so at most one item is removed even if several match.
							for (int j = 0; j < itemCount; j++)
							{
								SPListItem slitem = listcollItems[j];
								// Matching by prefix ignores the URL part of ProductName, so an
								// entry written under any Central Administration URL qualifies; a
								// null ProductName throws and ends the loop through the catch
								// below.
								if (((string)slitem["ProductName"]).StartsWith(PRODUCT_NAME))
								{
									listcollItems.Delete(j);
									break;
								}
							}
						}
						catch (Exception ex2)
						{
							// Don't do anything
						}
						objSpWeb.AllowUnsafeUpdates = false;
						objSpWeb.Dispose();
					}
					objSpSite.AllowUnsafeUpdates = false;
					objSpSite.Dispose();
				}
			});
		}
	}
}
