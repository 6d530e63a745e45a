using System;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using System.Xml;
using Microsoft.SharePoint.WebControls;
using System.Web.UI.WebControls;
using System.Web.UI;
using System.Data;
using System.Web;
using Microsoft.SharePoint.Administration;
namespace ElnoVik.DocumentAutoTitle.CustomAction.Features.XSCustomAction
{
    /// <summary>
    /// This class handles events raised during feature activation and deactivation.
    /// </summary>
    /// <remarks>
    /// The GUID attached to this class may be used during packaging and should not be modified.
    /// </remarks>

    [Guid("ec6835d6-a812-4883-b7af-adb31d756136")]
    public class XSCustomActionEventReceiver : SPFeatureReceiver
    {
        public override void FeatureActivated(SPFeatureReceiverProperties properties)
        {
            string  CA_URL = "";
            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                SPWebService webService = SPWebService.AdministrationService;
                SPAdministrationWebApplication webApplication = webService.WebApplications.GetValue<SPAdministrationWebApplication>();
                // The first site collection of the central administration web application supplies
                // the base address.
                SPSite caSite = webApplication.Sites[0];
                CA_URL = caSite.Url;
                caSite.Dispose();
                string linkURL = string.Empty;

                string elementsPath = "TEMPLATE\\FEATURES\\ElnoVik.DocumentAutoTitle.CustomAction_XSCustomAction\\XMLContainer\\AutoTitle_CA.xml";
                string fullElementsPath = SPUtility.GetGenericSetupPath(elementsPath);
                XmlDocument xml = new XmlDocument();
                // With no resolver, external entities and DTDs in the menu file are not fetched.
                xml.XmlResolver = null;
                xml.Load(fullElementsPath);
                XmlNode docElement = xml.DocumentElement;
                XmlNodeList nodeList = docElement.ChildNodes;
                foreach (XmlNode node in nodeList)
                {
                    // Every top-level child must carry an Id attribute, and every child of the
                    // matching node a Url attribute, or the indexer returns null and InnerText
                    // throws.
                    if (node.Attributes["Id"].InnerText.Equals("AutotitleLicensing", StringComparison.CurrentCultureIgnoreCase))
                    {
                        XmlNodeList nodeListItem = node.ChildNodes;
                        foreach (XmlNode currNode in nodeListItem)
                        {
                            // Only links that start with "/_admin" get the central administration
                            // address put in front. After one activation they begin with that
                            // address instead, so activating again does not prefix them a second
                            // time.
                            if (currNode.Attributes["Url"].InnerText.StartsWith("/_admin"))
                            {
                                linkURL = CA_URL + currNode.Attributes["Url"].InnerText;
                                currNode.Attributes["Url"].InnerText = linkURL;
                            }
                        }
                    }
                }
                // This writes the shared feature file on disk, which runs under the elevated
                // identity.
                xml.Save(fullElementsPath);
            });
        }


        public override void FeatureDeactivating(SPFeatureReceiverProperties properties)
        {
            SPSecurity.CodeToRunElevated code = null;
            try
            {
                // The cast gives null when the feature's parent is not an SPSite; the null
                // reference then lands in the catch and the elevated retry hits the same cast
                // again.
                SPSite site = properties.Feature.Parent as SPSite;
                site.AllowUnsafeUpdates = true;
                // Each SPWeb from AllWebs is opened here and disposed at the end of its pass.
                foreach (SPWeb web in site.AllWebs)
                {
                    web.AllowUnsafeUpdates = true;
                    int numberOfLists = 0;
                    foreach (SPList list in web.Lists)
                    {
                        // The title match is exact and case-sensitive, and only generic lists
                        // count; renamed settings lists are left in place.
                        if (list.BaseTemplate == SPListTemplateType.GenericList && list.Title.Equals("XStream Document Auto Title Settings"))
                        {
                            numberOfLists++;
                        }
                    }

                    // Deleting a list while enumerating web.Lists would invalidate the
                    // enumeration, so the matches are counted first and then removed one per pass,
                    // each pass starting a fresh enumeration and stopping after one delete.
                    for (int i = 0; i < numberOfLists; i++)
                    {
                        foreach (SPList list in web.Lists)
                        {
                            if (list.BaseTemplate == SPListTemplateType.GenericList && list.Title.Equals("XStream Document Auto Title Settings"))
                            {
                                web.Lists.Delete(list.ID);
                                break;
                            }
                        }
                    }
                    web.AllowUnsafeUpdates = false;
                    web.Dispose();
                }
                site.AllowUnsafeUpdates = false;
            }
            catch (Exception)
            {
                // On any failure the whole cleanup runs again with elevated rights; webs already
                // handled are scanned again, but lists deleted earlier no longer match, so they
                // are not deleted twice.
                if(code == null)
                 code = delegate()
                {
                    // A site collection opened inside the delegate runs with the elevated rights.
                    SPSite site = new SPSite((properties.Feature.Parent as SPSite).Url);
                    site.AllowUnsafeUpdates = true;
                    foreach (SPWeb web in site.AllWebs)
                    {
                        web.AllowUnsafeUpdates = true;
                        int numberOfLists = 0;
                        foreach (SPList list in web.Lists)
                        {
                            if (list.BaseTemplate == SPListTemplateType.GenericList && list.Title.Equals("XStream Document Auto Title Settings"))
                            {
                                numberOfLists++;
                            }
                        }

                        for (int i = 0; i < numberOfLists; i++)
                        {
                            foreach (SPList list in web.Lists)
                            {
                                if (list.BaseTemplate == SPListTemplateType.GenericList && list.Title.Equals("XStream Document Auto Title Settings"))
                                {
                                    web.Lists.Delete(list.ID);
                                    break;
                                }
                            }
                        }
                        web.AllowUnsafeUpdates = false;
                        web.Dispose();
                    }
                    site.AllowUnsafeUpdates = false;
                    site.Dispose();

                };
                SPSecurity.RunWithElevatedPrivileges(code);
            }
        }

    }
}
