/*
 * Serves a SharePoint application page that shows farm facts and a per-product license table, and
 * on postbacks checks and schedules two farm timer jobs. Page_Load first requires farm
 * administrator, site collection administrator or ManageWeb rights. On the first request it fills
 * the labels with the web server count, a hash-based server code, the site collection count and
 * the farm ID. On every allowed request it rebuilds the grid's six columns and binds them to a
 * DataTable read, under elevated privileges, from lists on the Central Administration root web.
 * ProductLogo and ProductLink are the item templates for the first two columns and depend on that
 * column order and on the DataTable's column names.
 */
using System;
using System.Text;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Xml.Serialization;
using System.Data;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.WebControls;
using System.Security.Cryptography;
using Microsoft.SharePoint.Utilities;
using ElnoVik.DocumentAutoTitle.License;

namespace ElnoVik.DocumentAutoTitle.License.Layouts.ElnoVik.DocumentAutoTitle.License
{
    /// <summary>
    /// Code-behind for the layouts page; its protected control fields are matched by ID to the
    /// controls declared in the page markup.
    /// </summary>
    public class XSLicenseManagementMainForm : LayoutsPageBase
    {
        protected FormDigest FormDigest1;
        protected Label uxGeneralInformationLabel;
        protected Label uxServerCountTitle;
        protected Label uxServerCount;
        protected Label uxServerCodeTitle;
        protected Label uxServerCode;
        protected Label uxNumberOfSiteCollecTitle;
        protected Label uxNumberOfSiteCollection;
        protected Label uxFarmIDTitle;
        protected Label uxFarmID;
        protected Label uxProductTitle;
        protected Label uxProductsDescriptionLabel;
        /// <summary>
        /// Grid of products whose columns are all added in code on each request, so the two item
        /// templates can be handed this page instance.
        /// </summary>
        protected GridView uxProductLists;

        public XSLicenseManagementMainForm()
        {
        }

        protected void Page_Load(object sender, EventArgs e)
        {
            SPWeb localweb;
            SPSite site = (SPSite)base.Site;
            localweb = SPContext.Current.Web;

            // Access is granted when any one of three checks passes: farm administrator, site
            // collection administrator on the root web, or ManageWeb on the current web; otherwise
            // HandleAccessDenied sends the access-denied response instead of the page.
            if (SPFarm.Local.CurrentUserIsAdministrator() || SPContext.Current.Site.RootWeb.CurrentUser.IsSiteAdmin || (localweb.DoesUserHavePermissions(SPBasePermissions.ManageWeb)))
            {
                // Label values are set only on the first request; on postbacks no code here sets
                // them again, so they rely on the labels' view state.
                if (!Page.IsPostBack)
                {
                    SPGlobalAdmin globalAdmin = new SPGlobalAdmin();
                    // Web servers as recorded in the farm configuration; both the count and the
                    // server code come from this one collection.
                    SPWebServerCollection WFEservers = globalAdmin.Config.WebServers;
                    uxServerCount.Text = WFEservers.Count.ToString();
                    string tmpServerValues = string.Empty;
                    foreach (SPWebServer server in WFEservers)
                    {
                        // Server GUID strings are joined with no separator in collection order, so
                        // the code changes when a server is added or removed, or when the order
                        // changes.
                        tmpServerValues += server.Id.ToString();
                    }
                    uxServerCode.Text = GetInt64HashCode(tmpServerValues);

                    SPWebApplicationCollection aSPWebAppCollection = SPWebService.ContentService.WebApplications;
                    int i = 0;
                    // Any SPAdministrationWebApplication is skipped, so only content site
                    // collections are counted; e.g. web applications holding 3 and 4 site
                    // collections give 7.
                    foreach (SPWebApplication aSPWebApp in aSPWebAppCollection)
                    {
                        if (aSPWebApp is SPAdministrationWebApplication)
                        {
                        }
                        else
                        {
                            foreach (SPSite aSPSite in aSPWebApp.Sites)
                            {
                                i++;
                            }
                        }
                    }
                    uxNumberOfSiteCollection.Text = i.ToString();
                    uxFarmID.Text = "{" + SPFarm.Local.Id.ToString() + "}";
                }
                else
                {
                    // update license and check license counter in order to avoid the information of license has been hacked
                    Updating_License_And_CheckingUserInterference();

                    // Clearing first means each postback ends with exactly the six columns added
                    // below, not a second set next to those kept from the previous request.
                    uxProductLists.Columns.Clear();
                }

                // Column order matters elsewhere: ProductLogo sets the width of Columns[0], and
                // ProductLink's click handler reads Cells[1] of its row.
                TemplateField templateField = new TemplateField();
                templateField.ItemTemplate = new ProductLogo(this);
                templateField.HeaderText = "";
                this.uxProductLists.Columns.Add(templateField);

                TemplateField templateField2 = new TemplateField();
                templateField2.ItemTemplate = new ProductLink(this);
                templateField2.HeaderText = "Product";
                this.uxProductLists.Columns.Add(templateField2);

                // Each DataField must match a DataTable column name added below; a name missing
                // from the table makes DataBind throw.
                BoundField boundField = new BoundField();
                boundField.HeaderText = "Version";
                boundField.DataField = @"Product_Version";
                this.uxProductLists.Columns.Add(boundField);

                BoundField boundField2 = new BoundField();
                boundField2.HeaderText = "License Type";
                boundField2.DataField = @"License_Type";
                this.uxProductLists.Columns.Add(boundField2);

                BoundField boundField3 = new BoundField();
                boundField3.HeaderText = "License Status";
                boundField3.DataField = @"License_Status";
                this.uxProductLists.Columns.Add(boundField3);

                BoundField boundField4 = new BoundField();
                boundField4.HeaderText = "Premium Support";
                boundField4.DataField = @"Premium_Support";
                this.uxProductLists.Columns.Add(boundField4);
                                
                // Product_Image and Product_Name feed the two templates rather than bound fields;
                // Product_Name is expected in the form name|url.
                DataTable dt = new DataTable();
                dt.Columns.Add("Product_Image", typeof(string));
                dt.Columns.Add("Product_Name", typeof(string));
                dt.Columns.Add("Product_Version", typeof(string));
                dt.Columns.Add("License_Type", typeof(string));
                dt.Columns.Add("License_Status", typeof(string));
                dt.Columns.Add("Premium_Support", typeof(string));

                // Assigned inside the elevated delegate; the anonymous method captures the
                // variable itself, not a copy.
                string CA_URL = "";

                // The delegate runs as the application pool identity, so the current user needs no
                // rights on Central Administration to see the product and license lists.
                SPSecurity.RunWithElevatedPrivileges(delegate()
                {
                    SPWebService contentService = SPWebService.AdministrationService;
                    SPAdministrationWebApplication webapp = contentService.WebApplications.GetValue<SPAdministrationWebApplication>();
                    // Sites[0] is the first site collection of Central Administration; the site is
                    // built from this URL inside the delegate so it opens with the elevated
                    // identity.
                    CA_URL = webapp.Sites[0].Url;

                    using (SPSite elevatedSite = new SPSite(CA_URL))
                    {
                        elevatedSite.AllowUnsafeUpdates = true;
                        using (SPWeb elevatedWeb = elevatedSite.OpenWeb())
                        {
                            elevatedWeb.AllowUnsafeUpdates = true;
                            // The list is looked up by title on the root web that OpenWeb returns.
                            SPList aList = elevatedWeb.Lists["XSProductList"];

                            foreach (SPListItem aItem in aList.Items)
                            {
                                DataRow dr = dt.NewRow();
                                // ToString is called on each field value directly, so a null in
                                // ProductImage, ProductName, ProductVersion, LicenseType,
                                // LicenseListName or PremiumSupport throws and stops the page.
                                dr["Product_Image"] = aItem["ProductImage"].ToString();
                                dr["Product_Name"] = aItem["ProductName"].ToString();
                                dr["Product_Version"] = aItem["ProductVersion"].ToString();
                                dr["License_Type"] = aItem["LicenseType"].ToString();
                                string tmpLicenseType = string.Empty;
                                // Maps the license type to the unit shown in the status; any other
                                // value leaves the unit empty, giving a status such as "2-".
                                if (aItem["LicenseType"].ToString().Equals("Server Type"))
                                {
                                    tmpLicenseType = "Server(s)";
                                }
                                else if (aItem["LicenseType"].ToString().Equals("Sitecollection Type"))
                                {
                                    tmpLicenseType = "Sitecollection(s)";
                                }
                                else if (aItem["LicenseType"].ToString().Equals("Farm Type"))
                                {
                                    tmpLicenseType = "Farm";
                                }

                                int NumberOfBoughtLicense = 0;
                                string tmpLicenseStatus = string.Empty;

                                // Each product names its own license list; every item in it that
                                // is not marked trial counts as one bought license.
                                SPList aLicenseList = elevatedWeb.Lists[aItem["LicenseListName"].ToString()];
                                foreach (SPListItem licenseitem in aLicenseList.Items)
                                {
                                    // The unboxing cast needs IsTrial to hold a bool; a null value
                                    // throws.
                                    bool tmpTrialVersion = (bool)licenseitem["IsTrial"];
                                    if (!tmpTrialVersion)
                                    {
                                        NumberOfBoughtLicense++;
                                    }
                                }
                                // Example: "Sitecollection Type" with three non-trial items and
                                // one trial item gives "3-Sitecollection(s)"; a list with only
                                // trial items, or none, gives "No Registration".
                                if (NumberOfBoughtLicense == 0)
                                {
                                    tmpLicenseStatus = "No Registration";
                                }
                                else
                                {
                                    tmpLicenseStatus = NumberOfBoughtLicense.ToString() + "-" + tmpLicenseType;
                                }

                                dr["License_Status"] = tmpLicenseStatus;
                                dr["Premium_Support"] = aItem["PremiumSupport"].ToString();
                                dt.Rows.Add(dr);
                            }
                            elevatedWeb.AllowUnsafeUpdates = false;
                            elevatedWeb.Dispose();
                        }
                        elevatedSite.AllowUnsafeUpdates = false;
                        elevatedSite.Dispose();
                    }
                });

                // DataSource is set on every request, so paging postbacks rebind to the table just
                // built here.
                this.uxProductLists.DataSource = dt;
                this.uxProductLists.DataBind();
                this.uxProductLists.BorderWidth = Unit.Pixel(0);
                this.uxProductLists.GridLines = GridLines.None;

            }
            else
                SPUtility.HandleAccessDenied(null);
        }

        /// <summary>
        /// Raised after Page_Load on a paging postback, so DataSource already holds this request's
        /// table and DataBind only redraws the chosen page.
        /// </summary>
        protected void ProductListsGridView_PageIndexChanged(object sender,
               GridViewPageEventArgs e)
        {
            this.uxProductLists.PageIndex = e.NewPageIndex;
            this.uxProductLists.DataBind();
        }

        /// <summary>
        /// Turns a string into a grouped decimal code: its UTF-16 bytes are SHA-256 hashed, the
        /// 8-byte words at offsets 0, 8 and 24 of the digest are XORed into one 64-bit value, and a
        /// null or empty input skips hashing and yields 0.
        /// </summary>
        static string GetInt64HashCode(string strText)
        {
            UInt64 hashCode = 0;
            if (!string.IsNullOrEmpty(strText))
            {
                //Unicode Encode Covering all characterset
                byte[] byteContents = Encoding.Unicode.GetBytes(strText);
                SHA256 hash = new SHA256CryptoServiceProvider();
                byte[] hashText = hash.ComputeHash(byteContents);

                UInt64 hashCodeStart = BitConverter.ToUInt64(hashText, 0);
                UInt64 hashCodeMedium = BitConverter.ToUInt64(hashText, 8);
                UInt64 hashCodeEnd = BitConverter.ToUInt64(hashText, 24);
                hashCode = (hashCodeStart ^ hashCodeMedium ^ hashCodeEnd);
            }

            // The decimal text is padded to at least 17 digits, then dashes go in at indexes 6, 12
            // and 19 of the growing string; e.g. 42 becomes 000000-00000-000042- and
            // 12345678901234567890 becomes 123456-78901-234567-890.
            string tmpText = hashCode.ToString();
            tmpText = tmpText.PadLeft(17, '0');
            tmpText = tmpText.Insert(6, "-");
            tmpText = tmpText.Insert(12, "-");
            tmpText = tmpText.Insert(19, "-");
            return tmpText;
        }

        #region Operation in XSLicenseManager.aspx that must be operate with Elevated Account

        /// <summary>
        /// Makes sure the timer jobs named XStreamATLTimerControl and XSLicenseGenerator exist, are
        /// enabled and run every minute; the page calls it on every postback, and the Central
        /// Administration URL found before elevation is only used to open an elevated site and web
        /// around the work.
        /// </summary>
        public void Updating_License_And_CheckingUserInterference()
        {
            // Updating both standard and Hacking checked numbers by calling XSLicenseGenerator which is a timer job
            SPWebService contentService = SPWebService.AdministrationService;
            SPAdministrationWebApplication webapp = contentService.WebApplications.GetValue<SPAdministrationWebApplication>();
            string CA_URL = "";
            CA_URL = webapp.Sites[0].Url;

            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                using (SPSite elevatedSite = new SPSite(CA_URL))
                {
                    elevatedSite.AllowUnsafeUpdates = true;
                    using (SPWeb elevatedWeb = elevatedSite.OpenWeb())
                    {
                        elevatedWeb.AllowUnsafeUpdates = true;

                        // Saved so the finally block can put the farm setting back;
                        // RemoteAdministratorAccessDenied is switched off while job definitions
                        // are changed.
                        bool oldAllowRemoteAdmin = SPWebService.ContentService.RemoteAdministratorAccessDenied;
                        // Each flag becomes true only when its job is found enabled and Online; a
                        // false flag leads to a new job being added after the loop.
                        bool oldAutoTitleTimerIsActive = false;
                        bool oldLicenseFileGeneratorTimerIsActive = false;

                        try
                        {
                            SPWebService.ContentService.RemoteAdministratorAccessDenied = false;

                            foreach (SPJobDefinition jobDefinition in SPFarm.Local.TimerService.JobDefinitions)
                            {
                                if (jobDefinition.Name == "XStreamATLTimerControl")
                                {
                                    // A disabled job is switched to enabled here and its flag
                                    // stays false.
                                    if (jobDefinition.IsDisabled)
                                    {
                                        jobDefinition.IsDisabled = false;
                                    }
                                    else
                                    {
                                        // begin installed
                                        if (jobDefinition.Status.Equals(SPObjectStatus.Online))
                                        {
                                            oldAutoTitleTimerIsActive = true;
                                            // Target schedule: every minute, starting at a second
                                            // from 0 to 59; the definition is saved only when its
                                            // current schedule does not compare equal to this one.
                                            SPMinuteSchedule tmpSchedule = new SPMinuteSchedule();
                                            tmpSchedule.BeginSecond = 0;
                                            tmpSchedule.EndSecond = 59;
                                            tmpSchedule.Interval = 1;
                                            if (!jobDefinition.Schedule.Equals(tmpSchedule))
                                            {
                                                jobDefinition.Schedule = tmpSchedule;
                                                jobDefinition.Update();
                                            }
                                        }
                                        else
                                        {
                                            // An enabled job whose status is not Online is
                                            // deleted, and since its flag stays false it is
                                            // recreated after the loop.
                                            jobDefinition.Delete();
                                        }
                                    }
                                }
                                else if (jobDefinition.Name == "XSLicenseGenerator")
                                {
                                    // Same handling as the XStreamATLTimerControl branch, tracked
                                    // by its own flag.
                                    if (jobDefinition.IsDisabled)
                                    {
                                        jobDefinition.IsDisabled = false;
                                    }
                                    else
                                    {
                                        // begin installed
                                        if (jobDefinition.Status.Equals(SPObjectStatus.Online))
                                        {
                                            oldLicenseFileGeneratorTimerIsActive = true;
                                            SPMinuteSchedule tmpSchedule = new SPMinuteSchedule();
                                            tmpSchedule.BeginSecond = 0;
                                            tmpSchedule.EndSecond = 59;
                                            tmpSchedule.Interval = 1;
                                            if (!jobDefinition.Schedule.Equals(tmpSchedule))
                                            {
                                                jobDefinition.Schedule = tmpSchedule;
                                                jobDefinition.Update();
                                            }
                                        }
                                        else
                                        {
                                            jobDefinition.Delete();
                                        }
                                    }
                                }
                            }

                            // Building a Timer job
                            if (!oldAutoTitleTimerIsActive)
                            {
                                // Built with the same one-minute schedule; Update persists the
                                // definition before it is added to the farm's timer service.
                                ServiceATLUpdater serviceUpdater = new ServiceATLUpdater("XStreamATLTimerControl");
                                SPMinuteSchedule schedule = new SPMinuteSchedule();
                                schedule.BeginSecond = 0;
                                schedule.EndSecond = 59;
                                schedule.Interval = 1;

                                serviceUpdater.Schedule = schedule;
                                serviceUpdater.Update();

                                // add the job to the timer service
                                SPFarm.Local.TimerService.JobDefinitions.Add(serviceUpdater);
                            }

                            if (!oldLicenseFileGeneratorTimerIsActive)
                            {
                                // The single-name constructor attaches this job to the farm timer
                                // service with no server and no lock, and sets its title to the
                                // name.
                                LicenseFileGenerator serviceUpdater = new LicenseFileGenerator("XSLicenseGenerator");
                                SPMinuteSchedule schedule = new SPMinuteSchedule();
                                schedule.BeginSecond = 0;
                                schedule.EndSecond = 59;
                                schedule.Interval = 1;

                                serviceUpdater.Schedule = schedule;
                                serviceUpdater.Update();

                                // add the job to the timer service
                                SPFarm.Local.TimerService.JobDefinitions.Add(serviceUpdater);
                            }
                        }
                        catch (Exception ex)
                        {
                        }
                        finally
                        {
                            // Runs whether or not the job changes succeed; an exception from the
                            // try block is caught and dropped, so the page still renders.
                            SPWebService.ContentService.RemoteAdministratorAccessDenied = oldAllowRemoteAdmin;
                        }

                        elevatedWeb.AllowUnsafeUpdates = false;
                        elevatedWeb.Dispose();
                    }
                    elevatedSite.AllowUnsafeUpdates = false;
                    elevatedSite.Dispose();
                }

            });
        }
        #endregion
    }

    # region TemplateFieldMethod

    /// <summary>
    /// Item template for the first grid column: puts one Image in each cell and sets its URL from
    /// the row's Product_Image value when the cell is data-bound.
    /// </summary>
    public class ProductLogo : ITemplate
    {
        /// <summary>
        /// Holds the Image from the latest InstantiateIn call; the DataBinding handler writes to
        /// this field, so each cell must be bound before the next cell is instantiated.
        /// </summary>
        private Image LogoImage;
        private XSLicenseManagementMainForm m_instParent;

        public ProductLogo(XSLicenseManagementMainForm a_Parent)
        {
            m_instParent = a_Parent;
        }

        public void InstantiateIn(Control container)
        {
            LogoImage = new Image();
            container.Controls.Add(LogoImage);
            container.DataBinding += new EventHandler(this.container_DataBinding);
        }

        private void container_DataBinding(object sender, EventArgs e)
        {
            // The sender is the cell given to InstantiateIn; its row's DataItem is a DataRowView
            // because the grid is bound to a DataTable, and every bound row also sets the first
            // column to 35 pixels wide.
            string strlogoURL = ((DataRowView)(((GridViewRow)((TableCell)sender).Parent).DataItem))["Product_Image"].ToString();
            LogoImage.ImageUrl = strlogoURL;

            ((GridView)((GridViewRow)((TableCell)sender).Parent).NamingContainer).Columns[0].ItemStyle.Width = Unit.Pixel(35);
        }
    }

    /// <summary>
    /// Item template for the Product column: a LinkButton whose text is the part of Product_Name
    /// before the first '|' and whose click opens the part after it in a new browser window.
    /// </summary>
    public class ProductLink : ITemplate
    {
        private LinkButton lb;
        private XSLicenseManagementMainForm m_instParent;

        /// <summary>
        /// Written by container_DataBinding and read by LinkButton_Click.
        /// </summary>
        string _navigateURL = string.Empty;

        public ProductLink(XSLicenseManagementMainForm a_Parent)
        {
            m_instParent = a_Parent;
        }

        public void InstantiateIn(Control container)
        {
            lb = new LinkButton();
            // Clicks reach this handler because Page_Load rebuilds and rebinds the grid on every
            // postback before ASP.NET raises postback events.
            lb.Click += new EventHandler(LinkButton_Click);
            container.Controls.Add(lb);
            container.DataBinding += new EventHandler(this.container_DataBinding);
        }

        public void LinkButton_Click(object sender, EventArgs e)
        {
            try
            {
                // Retrieve the LinkButton control and
                // its underlying row
                LinkButton source = (LinkButton)sender;
                // The GridViewRow is the button's NamingContainer, since the cell holding the
                // button is not a naming container.
                GridViewRow row = (GridViewRow)source.NamingContainer;

                string productName = row.Cells[1].Text;
                string NavigateURL = _navigateURL;

                Type cstype = m_instParent.GetType();
                // JavaScriptStringEncode escapes quotes and backslashes in the URL placed inside
                // the single-quoted window.open argument; the script runs when the returned page
                // loads.
                string cstext1 = "<SCRIPT LANGUAGE='javascript'>window.open('" + System.Web.HttpUtility.JavaScriptStringEncode(NavigateURL) + "');</script>";
                // Registered with the page type and the key "Message"; a second registration with
                // the same type and key in one request is ignored.
                m_instParent.ClientScript.RegisterStartupScript(cstype, "Message", cstext1);
            }
            catch (Exception ex)
            {
            }
        }

        private void container_DataBinding(object sender, EventArgs e)
        {
            string tmpText = ((DataRowView)(((GridViewRow)((TableCell)sender).Parent).DataItem))["Product_Name"].ToString();
            // Splits at the first '|': "Name|/path/page.aspx" gives link text "Name" and URL
            // "/path/page.aspx"; a value with no '|' makes the next Substring throw
            // ArgumentOutOfRangeException.
            string tmpNavigateURL = tmpText.Substring(tmpText.IndexOf("|") + 1);
            tmpText = tmpText.Substring(0,tmpText.IndexOf("|"));
            lb.Text = tmpText;
            _navigateURL = tmpNavigateURL;
        }
    }


    #endregion
}
