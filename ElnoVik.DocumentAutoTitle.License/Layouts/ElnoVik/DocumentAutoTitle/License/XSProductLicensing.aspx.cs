/*
 * Manages per-server product licenses for a SharePoint farm from an administration page. Each
 * licensed farm web server is tracked by an item in the "XSLicenseList" list on the Central
 * Administration root site. That item's ServerValue column holds a DES-encrypted Base64 record of
 * fields divided by "|-*-|". The read and update helpers pick that item by the CurrentServer
 * hidden field or by the _serverToCheck field, which callers set first. Page_Load checks
 * permissions, dispatches postbacks and rebuilds the server grid on each request. A SHA-512
 * summary of all records, stored on every item, is refreshed after writes and checked before
 * activation changes.
 */
using System;
using System.Data;
using System.Linq;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Security.Cryptography;
using System.IO;
using System.Text;
using System.IO.Compression;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.Administration;
using System.Drawing;

namespace ElnoVik.DocumentAutoTitle.License.Layouts.ElnoVik.DocumentAutoTitle.License
{
    /// <summary>
    /// XSProductLicensing page class.
    /// </summary>
    public class XSProductLicensing : LayoutsPageBase
    {
        const long MUST_BE_LESS_THAN = 1000000000000000;
        protected FormDigest FormDigest1;
        protected System.Web.UI.UpdatePanel uxLicenseUpdatePanel;
        protected System.Web.UI.WebControls.Label uxGeneralInformationLabel;
        protected System.Web.UI.WebControls.Label uxProductNameTitleLabel;
        protected System.Web.UI.WebControls.Label uxProductNameLabel;
        protected System.Web.UI.WebControls.Label uxProductVersionTitleLabel;
        protected System.Web.UI.WebControls.Label uxProductVersionLabel;
        protected System.Web.UI.WebControls.Label uxProductDescriptionTitleLabel;
        protected System.Web.UI.WebControls.Label uxProductDescriptionLabel;
        protected System.Web.UI.WebControls.Label uxServerCodeTitleLabel;
        protected System.Web.UI.WebControls.Label uxServerCodeLabel;
        protected System.Web.UI.WebControls.Label uxPurchaseProductTitleLabel;
        protected System.Web.UI.WebControls.HyperLink uxPurchaseProductHyperLink;
        protected System.Web.UI.WebControls.Label uxServerSelectionTitleLabel;
        protected System.Web.UI.WebControls.Label uxServerSelectionDescriptionLabel;
        protected System.Web.UI.WebControls.GridView uxServerLists;
        protected System.Web.UI.WebControls.Label uxLicenseActivationTitleLabel;
        protected System.Web.UI.WebControls.TextBox uxLicenseTextBox;
        protected System.Web.UI.WebControls.Label uxSerialKeyGenerate;
        protected System.Web.UI.WebControls.Label uxGenerateKeyTitle;
        protected System.Web.UI.WebControls.TextBox uxKey;
        protected System.Web.UI.WebControls.Button uxGenerateKey;
        protected System.Web.UI.WebControls.Label uxLicenseGetInfo;
        protected System.Web.UI.WebControls.Label uxLicenseActivationDescriptionLabel;
        protected System.Web.UI.WebControls.Label uxLicenseMessage;
        protected System.Web.UI.WebControls.Label uxFileName;
        /// <summary>
        /// Holds the license file text submitted from the browser, still encrypted and
        /// Base64-encoded. ValidateButton_Click decrypts it, and Page_Load copies it into
        /// uxLicenseTextBox on each request, so the submitted text survives postbacks through this
        /// field.
        /// </summary>
        protected System.Web.UI.WebControls.HiddenField uxHiddenFileContent;
        /// <summary>
        /// When this holds a name, Page_Load shows the "has been attached" message for it on every
        /// request.
        /// </summary>
        protected System.Web.UI.WebControls.HiddenField uxHiddenFileName;
        /// <summary>
        /// Keeps the selected server ID across postbacks through the CurrentServer property. Every
        /// helper call whose selection flag is true targets the list item whose ServerID equals
        /// this value.
        /// </summary>
        protected System.Web.UI.WebControls.HiddenField uxCurrentServer;
        protected System.Web.UI.WebControls.HiddenField uxLicenseServer;
        protected System.Web.UI.WebControls.Button uxBrowse;
        protected System.Web.UI.WebControls.Button uxValidate;
        protected System.Web.UI.WebControls.Label uxUserAlert;

        /// <summary>
        /// Shared DES key and IV for Encrypt and Decrypt, taken as the ASCII bytes of the literals.
        /// DES accepts only an 8-byte key and IV. Any change to these bytes leaves every stored
        /// ServerValue, every License_Copy and every previously issued license file undecryptable,
        /// which Decrypt reports as an empty string.
        /// </summary>
        private static byte[] ATLKEY = System.Text.ASCIIEncoding.ASCII.GetBytes("KEY_HERE");
        private static byte[] ATLIV = System.Text.ASCIIEncoding.ASCII.GetBytes("IV__HERE");

        /// <summary>
        /// Acts as a cursor shared by Server_In_Lists and by the read and update helpers when their
        /// selection flag is false. Loops set it to each server's ID before those calls.
        /// Search_And_Return_UnregisteredKey overwrites it while scanning, so after any such loop
        /// it holds the last ID visited.
        /// </summary>
        private string _serverToCheck = "";
        /// <summary>
        /// Reassigned by each elevated helper to the URL of the first site collection of the
        /// Central Administration web application, where the license list lives.
        /// </summary>
        private string _centralAdminURL;

        #region Page event handlers.


        /// <summary>
        /// CurrentServer Getter setter.
        /// </summary>
        public string CurrentServer
        {
            // The value lives in the uxCurrentServer hidden field, so it round-trips with the
            // page. Page_Load sets it to the first web server only on the first request; later
            // postbacks keep whatever the client posts back.
            get
            {
                return uxCurrentServer.Value;
            }
            set
            {
                uxCurrentServer.Value = value;
            }
        }

	    /// <summary>
        /// LicenseServerURL Getter setter.
	    /// </summary>
        /// 
	    public string LicenseServerURL
	    {
		    // Reads and writes the uxLicenseServer hidden field directly, so the value lasts only
		    // as long as the page keeps posting it back.
		    get { return uxLicenseServer.Value; }
		    set { uxLicenseServer.Value = value; }
	    }

        /// <summary>
        /// Page Load method
        /// we checks whether current user is a SharePoint administrator or not.
        /// if user is an administrator we loads their data to given web part and does the valid operations
        /// else we throws an access denied exception to them.
        /// </summary>
        /// <param name="sender">Sender Object.</param>
        /// <param name="e">EventArgs Object.</param>
        /// 
        protected void Page_Load(object sender, EventArgs e)
        {
            // On every authorised request, any postback action runs first and then the grid
            // columns and rows are rebuilt from the license list, so the grid shows the state that
            // action left behind. The first request instead makes sure the timer jobs exist.
            SPWeb currentSite = SPContext.Current.Web;

            // Access needs any one of three things: farm administrator rights, site collection
            // administrator on the root web of the current site collection, or ManageWeb
            // permission on the current web.
            if (SPFarm.Local.CurrentUserIsAdministrator() || (SPContext.Current.Site.RootWeb.CurrentUser.IsSiteAdmin) || (currentSite.DoesUserHavePermissions(SPBasePermissions.ManageWeb)))
            {
                if (Page.IsPostBack)
                {
                    // Columns are added in code below on every request, and GridView keeps its
                    // column collection in view state, so clearing them first avoids a second copy
                    // on postbacks.
                    uxServerLists.Columns.Clear();

                    // __EVENTTARGET carries the UniqueID of the control that raised the postback.
                    // It is compared with hard-coded IDs under the PlaceHolderMain container, so
                    // renaming either button or moving it to another container requires updating
                    // these strings.
                    string controlname = HttpContext.Current.Request.Params.Get("__EVENTTARGET");
                    if (controlname.Equals("ctl00$PlaceHolderMain$uxValidate"))
                    {
                        ValidateButton_Click();
                    }
                    else if (controlname.Equals("ctl00$PlaceHolderMain$uxGenerateKey"))
                    {
                        GenerateKeyForLicense();
                    }
                }
                else
                {
                    // Runs only on the first request, to make sure the two timer jobs exist, are
                    // enabled and are scheduled every minute.
                    Updating_License_And_CheckingUserInterference();
                }

                // Each BoundField's DataField must match a column name in the DataTable built
                // below, or DataBind throws when it cannot find the field.
                BoundField firstField = new BoundField();
                firstField.HeaderText = "Server Name";
                firstField.DataField = "Server Name";
                uxServerLists.Columns.Add(firstField);

                System.Web.UI.WebControls.BoundField secondField = new BoundField();
                secondField.HeaderText = "Server ID";
                secondField.DataField = "Server ID";
                uxServerLists.Columns.Add(secondField);

                System.Web.UI.WebControls.BoundField firstFieldLicenseStatus = new BoundField();
                firstFieldLicenseStatus.HeaderText = "License Status";
                firstFieldLicenseStatus.DataField = "License Status";
                uxServerLists.Columns.Add(firstFieldLicenseStatus);

                TemplateField firstFieldAct = new TemplateField();
                // The fourth column is rendered by coloumnTemplate with a reference to this page.
                // Its data is the "action|flag" string built per row below. RenderdbChanges styles
                // this column by index 3, so the order in which columns are added matters.
                firstFieldAct.ItemTemplate = new coloumnTemplate(this, "Activate/Deactivate");
                firstFieldAct.HeaderText = "Activate/Deactivate";
                uxServerLists.Columns.Add(firstFieldAct);

                System.Web.UI.WebControls.BoundField firstFieldNOD = new BoundField();
                firstFieldNOD.HeaderText = "Days Remaining";
                firstFieldNOD.DataField = "Num_Of_Days";
                uxServerLists.Columns.Add(firstFieldNOD);

                // the grid view.
                DataTable table = new DataTable();
                table.Columns.Add("Server Name", typeof(string));
                table.Columns.Add("Server ID", typeof(string));
                table.Columns.Add("License Status", typeof(string));
                table.Columns.Add("Activate/Deactivate", typeof(string));
                table.Columns.Add("Num_Of_Days", typeof(string));
                // The farm's web servers, enumerated from the configuration database, give one
                // grid row each, whether or not the license list has an item for them.
                SPGlobalAdmin globalAdmin = new SPGlobalAdmin();

                SPWebServerCollection webServerColl = globalAdmin.Config.WebServers;
                // Only the first server in enumeration order becomes the default selection and
                // triggers the version lookup.
                bool thisIsFirst = true;
                string NOT_ENTERED = "NOT_ENTERED";

                // farmId joins every web server ID in enumeration order with no separator, and its
                // hash becomes the server code shown to the user. Adding or removing a web server,
                // or a different enumeration order, therefore changes that code.
                string farmId = "";
                foreach (SPWebServer server in webServerColl)
                {
                    farmId += server.Id.ToString();
                    if (thisIsFirst)
                    {
                        thisIsFirst = false;
	                    if (!Page.IsPostBack)
	                    {
		                    // Only on the first request, so a server chosen by the user and posted
		                    // back in the hidden field is not reset.
		                    CurrentServer = server.Id.ToString();
                            try
                            {
                                SPFarm farm = SPFarm.Local;
                                // The version is read from the farm property bag under this
                                // solution key. If the entry is absent or is not a System.Version,
                                // the as-cast yields null and ToString throws
                                // NullReferenceException; the catch then leaves the label
                                // unchanged.
                                string strProductVC = "Solution_777ef513-f5f3-459f-a15a-67884894eb13_Version";
                                uxProductVersionLabel.Text = (farm.Properties[strProductVC] as System.Version).ToString();
                            }
                            catch (NullReferenceException)
                            {
                            }
                        }
	                    
                    }
                    DataRow row = table.NewRow();
                    row["Server Name"] = server.Name;
                    row["Server ID"] = server.Id;

                    string firstStatusValue = "Not Registered";
                    string secondStatusValue = "Registered";
                    // The cursor must be set before Server_In_Lists and the reads below, since all
                    // of them pass flag false and so target _serverToCheck.
                    _serverToCheck = server.Id.ToString();
                    // True only when exactly one list item has this ServerID; zero or duplicate
                    // items both lead to the "server invalid" row.
                    if (Server_In_Lists())
                    {
                        // Each read opens the Central Administration site and decrypts the record
                        // again. bool.Parse accepts only True or False in any letter case, so an
                        // empty result from a failed read throws FormatException, which Page_Load
                        // does not catch.
                        bool bIsTrial = bool.Parse(ParseAndRetrieve_needed_ListEntries(LicenseFieldName.IsTrial, false));
                        bool bInvalid = bool.Parse(ParseAndRetrieve_needed_ListEntries(LicenseFieldName.InvalidLicense, false));
                        bool bUnregistered = bool.Parse(ParseAndRetrieve_needed_ListEntries(LicenseFieldName.Unregistered, false));
                        string licenseKey = ParseAndRetrieve_needed_ListEntries(LicenseFieldName.LicenseKey, false).ToString();
                        // The status text follows IsTrial alone: a trial record shows "Not
                        // Registered" and any other record shows "Registered".
                        if (bIsTrial)
                        {
                            row["License Status"] = firstStatusValue;
                        }
                        else
                        {
                            row["License Status"] = secondStatusValue;
                        }
                        // The action is "activate" when the record is unregistered, or its key is
                        // empty or the NOT_ENTERED placeholder; otherwise it is "deactivate". The
                        // negated InvalidLicense flag follows after the bar. For example,
                        // Unregistered False, a key present and InvalidLicense False give
                        // "deactivate|True".
                        if (bUnregistered || String.IsNullOrEmpty(licenseKey) || NOT_ENTERED.Equals(licenseKey))
                        {
                            row["Activate/Deactivate"] = "activate|" + (!bInvalid).ToString();
                        }
                        else
                        {
                            row["Activate/Deactivate"] = "deactivate|" + (!bInvalid).ToString();
                        }
                        // Trial records show the stored day count when it is positive and
                        // "expired" for zero or less, so NumOfDays "5" shows 5 and "0" shows
                        // expired; int.Parse throws on non-numeric text. Non-trial records show
                        // "Licensed copy".
                        if (bIsTrial)
                        {
                            int nNumrDys = int.Parse(ParseAndRetrieve_needed_ListEntries(LicenseFieldName.NumOfDays, false));
	                        if ( nNumrDys > 0 )
	                        {
		                        row["Num_Of_Days"] = nNumrDys.ToString();
	                        }
	                        else
	                        {
                        	    row["Num_Of_Days"] = "expired";
	                        }
                        }
                        else
                        {
		                    row["Num_Of_Days"] = "Licensed copy";
                        }
                    }
                    else
                    {
                        // Without a single list item the row carries "server invalid|false", so
                        // the template receives a false flag and the day column shows zero.
                        row["License Status"] = firstStatusValue;
                        row["Activate/Deactivate"] = "server invalid|false";
                        row["Num_Of_Days"] = "0";
                    }
                    table.Rows.Add(row);
                }
                // For example, a hash value of 12345678901234567890 is displayed as
                // 123456-78901-234567-890.
                uxServerCodeLabel.Text = GetInt64HashCode(farmId).ToString();

                // Binding happens on every request, including postbacks, so the grid reflects
                // whatever a postback handler above has just written to the list.
                uxServerLists.DataSource = table;
                uxServerLists.DataBind();
                uxServerLists.BorderWidth = Unit.Pixel(0);
                uxServerLists.GridLines = GridLines.None;
                // Copying the hidden field into the text box on each request keeps the submitted
                // license text visible across postbacks.
                uxLicenseTextBox.Text = uxHiddenFileContent.Value;
                if (uxHiddenFileName.Value != "")
                    uxFileName.Text = "License file " + uxHiddenFileName.Value + " has been attached.";
                // Selecting the text on focus lets the generated key be copied in one step.
                uxKey.Attributes.Add("onfocus", "javascript:this.select();");
            }
            else
            {
                // Users who fail the permission check are sent to SharePoint's access denied
                // handling instead of seeing any license data.
                SPUtility.HandleAccessDenied(null);
            }
        }

        /// <summary>
        /// Page Index Changed Method in Not Using Now.
        /// </summary>
        /// <param name="sender">Sender Object.</param>
        /// <param name="e">EventArgs Object.</param>
        /// 
        protected void GridView_PageIndexChanged(Object sender, GridViewPageEventArgs e)
        {
            // Only sets the page and rebinds. It relies on Page_Load having assigned DataSource
            // earlier in the same request, because a GridView data source is not kept between
            // requests.
            this.uxServerLists.PageIndex = e.NewPageIndex;
            this.uxServerLists.DataBind();
        }

        /// <summary>
        /// Rendering the Server status Method.
        /// </summary>
        /// 
        public void RenderdbChanges()
        {
            // the grid view.
            DataTable table = new DataTable();
            // Rebuilds the same rows as Page_Load but does not define columns, so it relies on the
            // columns Page_Load added during this request. Unlike Page_Load, it writes "Not
            // registered" in lower case and a bare "server invalid" action with no flag after a
            // bar.
            table.Columns.Add("Server Name", typeof(string));
            table.Columns.Add("Server ID", typeof(string));
            table.Columns.Add("License Status", typeof(string));
            table.Columns.Add("Activate/Deactivate", typeof(string));
            table.Columns.Add("Num_Of_Days", typeof(string));
            SPGlobalAdmin globalAdmin = new SPGlobalAdmin();

            SPWebServerCollection webServerColl = globalAdmin.Config.WebServers;
            foreach (SPWebServer server in webServerColl)
            {
                DataRow row = table.NewRow();
                row["Server Name"] = server.Name;
                row["Server ID"] = server.Id;

                string firstStatusValue = "Not registered";
                string secondStatusValue = "Registered";

                // The shared cursor selects the list item for Server_In_Lists and for every read
                // in this iteration.
                _serverToCheck = server.Id.ToString();
                string NOT_ENTERED = "NOT_ENTERED";
                if (Server_In_Lists())
                {
                    bool bIsTrial = bool.Parse(ParseAndRetrieve_needed_ListEntries(LicenseFieldName.IsTrial, false));
                    bool bInvalid = bool.Parse(ParseAndRetrieve_needed_ListEntries(LicenseFieldName.InvalidLicense, false));
                    bool bUnregistered = bool.Parse(ParseAndRetrieve_needed_ListEntries(LicenseFieldName.Unregistered, false));
                    string licenseKey = ParseAndRetrieve_needed_ListEntries(LicenseFieldName.LicenseKey, false).ToString();
                    // Status is first set from Unregistered and then overwritten by the IsTrial
                    // check below, so the value that reaches the grid follows IsTrial, as in
                    // Page_Load.
                    if (bUnregistered)
                    {
                        row["License Status"] = firstStatusValue;
                    }
                    else
                    {
                        row["License Status"] = secondStatusValue;
                    }
                    // Same action rule as Page_Load: activate when the record is unregistered or
                    // has no real key, otherwise deactivate, followed by the negated
                    // InvalidLicense flag.
                    if (bUnregistered || String.IsNullOrEmpty(licenseKey) || NOT_ENTERED.Equals(licenseKey))
                    {
                        row["Activate/Deactivate"] = "activate|" + (!bInvalid).ToString();
                    }
                    else
                    {
                        row["Activate/Deactivate"] = "deactivate|" + (!bInvalid).ToString();
                    }
                    if (bIsTrial)
                    {
                        row["License Status"] = firstStatusValue;
                    }
                    else
                    {
                        row["License Status"] = secondStatusValue;
                    }
                    if (bIsTrial)
                    {
                        // Positive counts are shown as numbers, and zero or negative counts as
                        // "expired"; int.Parse throws on non-numeric text.
                        int numDays = int.Parse(ParseAndRetrieve_needed_ListEntries(LicenseFieldName.NumOfDays, false));
	                    if ( numDays > 0 )
	                    {
                            row["Num_Of_Days"] = numDays.ToString();
	                    }
	                    else
	                    {
                        	row["Num_Of_Days"] = "expired";
	                    }
                    }
                    else
                    {
		                row["Num_Of_Days"] = "Licensed copy";
                    }
                }
                else
                {
                    row["License Status"] = firstStatusValue;
                    row["Activate/Deactivate"] = "server invalid";
                    row["Num_Of_Days"] = "0";
                }
                table.Rows.Add(row);
            }
            // Index 3 is the Activate/Deactivate template column, given the order in which
            // Page_Load adds the columns.
            uxServerLists.Columns[3].ControlStyle.CssClass = "ControlstyleLicenseStatus";
            uxServerLists.RowStyle.CssClass = "rowstyleTable";
            uxServerLists.DataSource = table;
            uxServerLists.DataBind();

        }

        /// <summary>
        /// Method to finds the Hash code for a product number.
        /// </summary>
        /// <param name="strText">strText to HashKey.</param>
        /// <returns>Returns string value.</returns>
        /// 
        private static string GetInt64HashCode(string strText)
        {
            // The text is hashed with SHA-256 over its UTF-16 little-endian bytes, and the 64-bit
            // words at byte offsets 0, 8 and 24 are XORed into one value. Bytes 16 to 23 of the
            // digest do not take part. Empty or null text skips hashing and keeps 0.
            UInt64 hashCode = 0;
            if (!string.IsNullOrEmpty(strText))
            {
                byte[] byteContents = Encoding.Unicode.GetBytes(strText);
                System.Security.Cryptography.SHA256 hash = new System.Security.Cryptography.SHA256CryptoServiceProvider();
                byte[] hashText = hash.ComputeHash(byteContents);
                UInt64 hashCodeStart = BitConverter.ToUInt64(hashText, 0);
                UInt64 hashCodeMedium = BitConverter.ToUInt64(hashText, 8);
                UInt64 hashCodeEnd = BitConverter.ToUInt64(hashText, 24);
                hashCode = hashCodeStart ^ hashCodeMedium ^ hashCodeEnd;
            }

            /* Get the Hash */
            string strSKey = hashCode.ToString();

            // Each Insert counts positions in the string as already changed, giving groups of 6, 5
            // and 6 digits plus the rest: 12345678901234567890 becomes 123456-78901-234567-890.
            // The last Insert needs a decimal string of at least 17 digits, or it throws
            // ArgumentOutOfRangeException.
            strSKey = strSKey.Insert(6, "-");
            strSKey = strSKey.Insert(12, "-");
            strSKey = strSKey.Insert(19, "-");
            return strSKey;
        }

        private static string GetHashOfLicenseKey(string strText)
        {
            // Uses the same digest and XOR as GetInt64HashCode; only the dash positions differ, so
            // the two results are not interchangeable. KeyFromFarmID uses this method, and its
            // output is compared with the Guid field of license files, so this format must stay
            // stable.
            UInt64 hashCode = 0;
            if (!string.IsNullOrEmpty(strText))
            {
                byte[] byteContents = Encoding.Unicode.GetBytes(strText);
                System.Security.Cryptography.SHA256 hash = new System.Security.Cryptography.SHA256CryptoServiceProvider();
                byte[] hashText = hash.ComputeHash(byteContents);
                UInt64 hashCodeStart = BitConverter.ToUInt64(hashText, 0);
                UInt64 hashCodeMedium = BitConverter.ToUInt64(hashText, 8);
                UInt64 hashCodeEnd = BitConverter.ToUInt64(hashText, 24);
                hashCode = hashCodeStart ^ hashCodeMedium ^ hashCodeEnd;
            }

            /* Get the Hash */
            string strSKey = hashCode.ToString();

            // Gives groups of 5, 5 and 5 digits plus the rest: 12345678901234567890 becomes
            // 12345-67890-12345-67890. At least 15 digits are needed for the last Insert.
            strSKey = strSKey.Insert(5, "-");
            strSKey = strSKey.Insert(11, "-");
            strSKey = strSKey.Insert(17, "-");
            return strSKey;
        }


        /// <summary>
        /// Validate Button Event handler.
        /// All user blocks are checked here.
        /// 
        /// </summary>
        /// 
        public void ValidateButton_Click()
        {
            // Called from Page_Load when the validate button raised the postback. The
            // key-generation hint is hidden first, so only the validation result is shown in
            // uxUserAlert.
            uxLicenseGetInfo.Visible = false;
            /* Check the Upload activity is success or not*/
            if ((uxHiddenFileContent.Value != ""))
            {
                string strTemp = uxHiddenFileContent.Value;

                /*Uploaded files are encrypted strings, Decryption return original string*/
                /*Check the file validity*/
                String FileData = Decrypt(strTemp);
                // Decrypt returns an empty string for any input it cannot decrypt, so a damaged or
                // foreign file fails this case-insensitive prefix check and gets the
                // corrupted-file message.
                bool bIsValidKey = FileData.StartsWith("AutoTitle", StringComparison.CurrentCultureIgnoreCase);

                if (bIsValidKey)
                {
                    /* Valid Key, check the validity*/
                    string strBreak = "|-#-|";
                    // Replace removes every occurrence of the prefix plus separator. The remaining
                    // fields can then be numbered from zero by parse_LicenseFileData, using the
                    // numeric value of each LicenseFileData member.
                    FileData = FileData.Replace("AutoTitle" + strBreak, String.Empty);  //removing the prefix mandatory for further processing

                    /* Retrive the fields */
                    bool bKeyIsChanged = false;
                    string strURLTemp = parse_LicenseFileData(FileData, LicenseFileData.LicensingURL);
                    string strUID = parse_LicenseFileData(FileData, LicenseFileData.Guid);
                    string strAllKeys = parse_LicenseFileData(FileData, LicenseFileData.AllKeys);
                    string strLCount = parse_LicenseFileData(FileData, LicenseFileData.LicenseCount);
                    // int.Parse throws on a count that is not a whole number, and this method has
                    // no handler for that exception.
                    int licensecount = int.Parse(strLCount);

                    string NOT_ENTERED = "NOT_ENTERED";
                    // Reads the file data stored for the selected server (CurrentServer). The
                    // NOT_ENTERED placeholder is treated below as "no file stored yet".
                    string uID_old = ParseAndRetrieve_needed_ListEntries(LicenseFieldName.LicenseFileData, true);

                    bool bNewDataIsFound = false;
                    string strUIDFromExisting = string.Empty;
                    string strExistingKeyFile = string.Empty;
                    int licCount = 0;

                    // Any stored value other than the placeholder counts as an existing file and
                    // is parsed for its Guid, key list and count; int.Parse throws if the stored
                    // count is not a number.
                    if (!NOT_ENTERED.Equals(uID_old, StringComparison.CurrentCultureIgnoreCase))
                    {
                        strUIDFromExisting = parse_LicenseFileData(uID_old, LicenseFileData.Guid);
                        strExistingKeyFile = parse_LicenseFileData(uID_old, LicenseFileData.AllKeys);
                        licCount = int.Parse(parse_LicenseFileData(uID_old, LicenseFileData.LicenseCount));
                        bNewDataIsFound = true;
                    }

                    if (bNewDataIsFound)
                    {
                        // An upload over an existing file is accepted only as an extension of it:
                        // the same Guid ignoring case, a key list that starts with the stored one
                        // but is not equal to it, and a larger count. For example, stored keys
                        // K1|K2 with count 2 and uploaded K1|K2|K3 with count 3 pass, and the
                        // message reports 1 additional license and 3 in total.
                        if (strUIDFromExisting.Equals(strUID, StringComparison.CurrentCultureIgnoreCase) && strAllKeys.StartsWith(strExistingKeyFile) && !(strExistingKeyFile.Equals(strAllKeys)) && licCount < licensecount)
                        {
                            // New file contains old license data. only added license will be sent.
                            // So just add the new licensenumber to existing data.
                            SPGlobalAdmin globalAdmin = new SPGlobalAdmin();
                            // The accepted file is written to every web server's record, not only
                            // the selected one, with InvalidLicense set to False because
                            // bNewDataIsFound is true here.
                            SPWebServerCollection webServerColl = globalAdmin.Config.WebServers;
                            foreach (SPWebServer server in webServerColl)
                            {
                                _serverToCheck = server.Id.ToString();
                                Update_needed_ListEntries(LicenseFieldName.LastUpdatedDate, DateTime.Now.ToString("yyyy-MM-dd HH:mm tt"), false);
                                Update_needed_ListEntries(LicenseFieldName.InvalidLicense, (!bNewDataIsFound).ToString(), false);
                                Update_needed_ListEntries(LicenseFieldName.LicensedDate, DateTime.Now.ToString("yyyy-MM-dd HH:mm tt"), false);
                                Update_needed_ListEntries(LicenseFieldName.LicenseFileData, FileData, false);
                            }
                            uxUserAlert.ForeColor = Color.Green;
                            uxUserAlert.Text = (licensecount - licCount).ToString() + " additional licenses are added to your product. Your Autotitle product now has " + licensecount.ToString() + " server licenses.";

                        }
                        else
                        {
                            // Already added license file is uploaded. It should be rejected.
                            uxUserAlert.ForeColor = Color.Red;
                            // Reached for a re-upload of the stored file, a different Guid, a key
                            // list that does not extend the stored one, or a count that is not
                            // larger.
                            uxUserAlert.Text = "Your license file is already validated and in use. Please contact info@product-vendor.example to purchase additional licenses.";
                        }
                    }
                    else
                    {
                        // No existing / New file contains old data. fresh license file to be created for Product.
                        if (KeyFromFarmID().Equals(strUID, StringComparison.CurrentCultureIgnoreCase))
                            bKeyIsChanged = true;

                        // A fresh file is accepted only when its Guid equals KeyFromFarmID, the
                        // hash of this farm's Central Administration site and web IDs. This ties
                        // each file to the farm its key was generated on.
                        if (bKeyIsChanged == true)
                        {
                            // just record it in ConfigDB. written check empty also.
                            SPGlobalAdmin globalAdmin = new SPGlobalAdmin();
                            // Every server's record receives the file and InvalidLicense False, so
                            // each server can be activated afterwards.
                            SPWebServerCollection webServerColl = globalAdmin.Config.WebServers;
                            foreach (SPWebServer server in webServerColl)
                            {
                                _serverToCheck = server.Id.ToString();
                                Update_needed_ListEntries(LicenseFieldName.LastUpdatedDate, DateTime.Now.ToString("yyyy-MM-dd HH:mm tt"), false);
                                Update_needed_ListEntries(LicenseFieldName.InvalidLicense, (!bKeyIsChanged).ToString(), false);
                                Update_needed_ListEntries(LicenseFieldName.LicensedDate, DateTime.Now.ToString("yyyy-MM-dd HH:mm tt"), false);
                                Update_needed_ListEntries(LicenseFieldName.LicenseFileData, FileData, false);
                            }
                            uxUserAlert.ForeColor = Color.Green;
                            uxUserAlert.Text = "License file successfully validated. Please click \"activate\" under the column Activate/Deactivate found in the table above.";
                        }
                        else
                        {
                            // just record it in ConfigDB. written check empty also.
                            SPGlobalAdmin globalAdmin = new SPGlobalAdmin();
                            // On a mismatch, only the timestamp and InvalidLicense True are
                            // written, for every server, and the stored file data stays as it was;
                            // Activate_Click then refuses these records.
                            SPWebServerCollection webServerColl = globalAdmin.Config.WebServers;
                            foreach (SPWebServer server in webServerColl)
                            {
                                _serverToCheck = server.Id.ToString();
                                Update_needed_ListEntries(LicenseFieldName.LastUpdatedDate, DateTime.Now.ToString("yyyy-MM-dd HH:mm tt"), false);
                                Update_needed_ListEntries(LicenseFieldName.InvalidLicense, (!bKeyIsChanged).ToString(), false);
                            }

                            uxUserAlert.ForeColor = Color.Red;
                            uxUserAlert.Text = "Invalid license file.";
                        }
                    }

                    // The elevated block below reopens the list and refreshes HASH_KEY_SUMMARY
                    // after all the writes above. Without it, the stored summary would no longer
                    // match the changed ServerValue strings, and Activate_Click would report the
                    // file as corrupted.
                    SPSecurity.CodeToRunElevated code = null;
                    {
                        if (code == null)
                        {
                            code = delegate 
                            {
                                SPWebService admSvc = SPWebService.AdministrationService;
                                SPAdministrationWebApplication webApp = admSvc.WebApplications.GetValue<SPAdministrationWebApplication>();
                                _centralAdminURL = webApp.Sites[0].Url;

                                using (SPSite oSite = new SPSite(_centralAdminURL))
                                {
                                    oSite.AllowUnsafeUpdates = true;
                                    using (SPWeb oWebsite = oSite.OpenWeb())
                                    {
                                        oWebsite.AllowUnsafeUpdates = true;
                                        try
                                        {
                                            SPList licenseList = oWebsite.Lists["XSLicenseList"];
                                            // Update_HashSummary itself catches only SPException;
                                            // anything else it throws ends up in the catch here.
                                            Update_HashSummary(licenseList);
                                            
                                            foreach (SPListItem role in licenseList.Items)
                                            {
                                                string currentServerValue = ("" + role["ServerValue"]).ToString();
                                                string LicenseData = Decrypt(currentServerValue);
                                            }
                                        }
                                        catch(Exception ex)
                                        {
                                        }
                                        oWebsite.AllowUnsafeUpdates = false;
                                        oWebsite.Dispose();
                                    }
                                    oSite.AllowUnsafeUpdates = false;
                                    oSite.Dispose();
                                }
                            };
                        }
                        SPSecurity.RunWithElevatedPrivileges(code);
                    }
                }
                else
                {
                    // Invalid file.
                    uxUserAlert.ForeColor = Color.Red;
                    // Files that do not decrypt to text with the expected prefix end here without
                    // touching the list.
                    uxUserAlert.Text = "License file is corrupted, please contact Elnovik.";
                }
            }
            else
            {
                uxUserAlert.ForeColor = Color.Red;
                // An empty hidden field means nothing was submitted, and the list is left
                // untouched.
                uxUserAlert.Text = "License key is not found, please upload your license.";
            }

            // Runs in every branch, so the license generator job is triggered even when validation
            // failed.
            UpdateLicenseFile();
        }

        /// <summary>
        /// To parse the values from the License File Uploaded.
        /// </summary>
        /// <param name="strFileData">string value.</param>
        /// <param name="fileDataType">LicenseFileData LicenseFileData.</param>
        /// <returns>returns a string after parsing.</returns>
        /// 
        public string parse_LicenseFileData(string strFileData, LicenseFileData fileDataType)
        {
            // Field n, where n is the numeric value of fileDataType, is the text between the n-th
            // and (n+1)-th "|-#-|" separators; field 0 starts at the beginning. For
            // "A|-#-|B|-#-|C|-#-|" and value 1, the start is 6, the end is 7 and the result is
            // "B". Every field, the last one included, must be followed by a separator, since a
            // missing end makes the length negative and Substring throws.
            int index1 = StartIndexOfLicenseFileEntry(strFileData, fileDataType);
            int index2 = EndIndexOfLicenseFileEntry(strFileData, fileDataType);
            string strTemp = strFileData.Substring(index1, index2 - index1);
            return strTemp;
        }

        /// <summary>
        /// Retreiving the start Index of a string after character "|-#-|".
        /// </summary>
        /// <param name="strFileData">Contains strFileData in string.</param>
        /// <param name="fileDataType">Contains the File type.</param>
        /// <returns>Returns the index value in int.</returns>
        /// 
        public int StartIndexOfLicenseFileEntry(string strFileData, LicenseFileData fileDataType)
        {
            // Advances past one separator per step for n steps, so n = 0 returns 0 and n = 1
            // returns the index just after the first separator. If a separator is missing, IndexOf
            // gives -1 and the result becomes that -1 plus the separator length rather than a
            // field start.
            string strBreak = "|-#-|"; int i = 0; int pos = 0; int start = 0;
            while (i < (int)fileDataType)
            {
                pos = strFileData.IndexOf(strBreak, start) + strBreak.Length;
                i++;
                start = pos;
            }
            return pos;
        }

        /// <summary>
        /// Retreiving the End Index of a string upto character "|-#-|".
        /// </summary>
        /// <param name="strFileData">Contains strFileData in string.</param>
        /// <param name="fileDataType">Contain the File type.</param>
        /// <returns>returns the index in int.</returns>
        /// 
        public int EndIndexOfLicenseFileEntry(string strFileData, LicenseFileData fileDataType)
        {
            // Runs n + 1 steps and so returns the index of the (n+1)-th separator, the first
            // character after field n. With fewer separators than that, the result no longer marks
            // the end of field n.
            string strBreak = "|-#-|"; int i = 0; int pos = 0; int start = 0;
            while (i <= (int)fileDataType)
            {
                pos = strFileData.IndexOf(strBreak, start);
                i++;
                start = pos + strBreak.Length;
            }
            return pos;
        }



        /// <summary>
        /// Activation method.
        /// </summary>
        /// <param name="bActivate">contains activation status.</param>
        /// 
        public void Activate_Click(bool bActivate)
        {
            // Every read and write here uses the selected-server flag, so the record changed is
            // the one named by CurrentServer. The whole body runs elevated, and its catch swallows
            // any failure, leaving uxUserAlert as it stood when the failure happened.
            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                SPWebService admSvc = SPWebService.AdministrationService;
                SPAdministrationWebApplication webApp = admSvc.WebApplications.GetValue<SPAdministrationWebApplication>();
                _centralAdminURL = webApp.Sites[0].Url;

                using (SPSite oSite = new SPSite(_centralAdminURL))
                {
                    oSite.AllowUnsafeUpdates = true;
                    using (SPWeb oWebsite = oSite.OpenWeb())
                    {
                        oWebsite.AllowUnsafeUpdates = true;
                        try
                        {
                            string strEntry = "";
                            SPList licenseList = oWebsite.Lists["XSLicenseList"];
                            // Changes happen only when the selected record's InvalidLicense is
                            // False, which ValidateButton_Click writes after accepting a file;
                            // True leads to the invalid-file message.
                            bool bExp = bool.Parse(ParseAndRetrieve_needed_ListEntries(LicenseFieldName.InvalidLicense, true));
                            if (!bExp)
                            {
                                // The summary is recomputed the same way Update_HashSummary builds
                                // it: the ServerValue of every item in list order, concatenated,
                                // as UTF-16 bytes, hashed with SHA-512 and encoded as Base64.
                                // Changing either computation, or writing a ServerValue without
                                // refreshing the summary, makes the comparison below fail.
                                foreach (SPListItem role in licenseList.Items)
                                {
                                    strEntry += ("" + role["ServerValue"]).ToString();
                                }
                                byte[] text1 = System.Text.Encoding.Unicode.GetBytes(strEntry);
                                HashAlgorithm sha1 = new SHA512Managed();
                                sha1.ComputeHash(text1);
                                string sHashKey = Convert.ToBase64String(sha1.Hash);

                                bool bLicUpdateSuccessful = true;
                                foreach (SPListItem role in licenseList.Items)
                                {
                                    string strtempHashKey = ("" + role["HASH_KEY_SUMMARY"]).ToString();
                                    // Every item must carry the same summary, compared ignoring
                                    // case; a single mismatch blocks all changes and shows the
                                    // corrupted-file message.
                                    if (!strtempHashKey.Equals(sHashKey, StringComparison.CurrentCultureIgnoreCase))
                                    {
                                        bLicUpdateSuccessful = false;
                                    }
                                }

                                if (bLicUpdateSuccessful)
                                {
                                    if (bActivate)
                                    {
                                        // A trial record needs a key from the stored file that no
                                        // server record holds yet, while a non-trial record is
                                        // only marked registered again.
                                        bool bTrial = bool.Parse(ParseAndRetrieve_needed_ListEntries(LicenseFieldName.IsTrial, true));
                                        if (bTrial)
                                        {
                                            string strKey = "";
                                            //Find an unregistered Key Now
                                            string strlicFileData = ParseAndRetrieve_needed_ListEntries(LicenseFieldName.LicenseFileData, true);
                                            string strLicHashKey = parse_LicenseFileData(strlicFileData, LicenseFileData.AllKeys);
                                            int nLicCount = int.Parse(parse_LicenseFileData(strlicFileData, LicenseFileData.LicenseCount));
                                            // Search_And_Return_UnregisteredKey moves
                                            // _serverToCheck while scanning. This does not affect
                                            // the writes below, because they target CurrentServer.
                                            strKey = Search_And_Return_UnregisteredKey(strLicHashKey, nLicCount);

                                            // An empty result means every key in the file is
                                            // already held by some record, or the key list could
                                            // not be split into the stated count.
                                            if (!strKey.Equals(""))
                                            {
                                                string strUID = parse_LicenseFileData(strlicFileData, LicenseFileData.Guid);
                                                string strUrl = parse_LicenseFileData(strlicFileData, LicenseFileData.LicensingURL);
                                                string serverToAvtivate = CurrentServer;
                                                int nNumDys = 0;
                                                // Fields are written one at a time, each write
                                                // re-encrypting the whole record. Update_HashSummary
                                                // runs after the last of them, so the summary covers
                                                // the final ServerValue strings.
                                                Update_needed_ListEntries(LicenseFieldName.LicenseKey, strKey, true);
                                                Update_needed_ListEntries(LicenseFieldName.InstalledDate, DateTime.Now.ToString("yyyy-MM-dd HH:mm tt"), true);
                                                if (nNumDys > 0)
                                                {
                                                    Update_needed_ListEntries(LicenseFieldName.NumOfDays, nNumDys.ToString(), true);
                                                }
                                                Update_needed_ListEntries(LicenseFieldName.LastUpdatedDate, DateTime.Now.ToString("yyyy-MM-dd HH:mm tt"), true);
                                                // With bActivate true this writes "False", and
                                                // Update_needed_ListEntries also sets the item's
                                                // separate IsTrial column to false.
                                                Update_needed_ListEntries(LicenseFieldName.IsTrial, (!bActivate).ToString(), true);

                                                // DateTime.Parse throws on text that is not a date.
                                                // The catch below swallows that exception, but the
                                                // key, dates and IsTrial written just before are
                                                // already saved, while Unregistered and the summary
                                                // have not been updated yet.
                                                DateTime dtEndDate = DateTime.Parse(ParseAndRetrieve_needed_ListEntries(LicenseFieldName.EndDate, true));
                                                int diff = (dtEndDate - DateTime.Now).Days;

                                                Update_needed_ListEntries(LicenseFieldName.Unregistered, (!bActivate).ToString(), true);
                                                Update_HashSummary(licenseList);

                                                uxUserAlert.ForeColor = Color.Green;
                                                uxUserAlert.Text = "Product activation successful.";
                                            }
                                            else
                                            {
                                                uxUserAlert.ForeColor = Color.Red;
                                                uxUserAlert.Text = "Maximum license limit reached!";
                                            }
                                        }
                                        else
                                        {
                                            // For a record that is not a trial, activation only
                                            // clears Unregistered, and the key already stored
                                            // stays in place.
                                            Update_needed_ListEntries(LicenseFieldName.LastUpdatedDate, DateTime.Now.ToString("yyyy-MM-dd HH:mm tt"), true);
                                            Update_needed_ListEntries(LicenseFieldName.Unregistered, (!bActivate).ToString(), true);
                                            Update_HashSummary(licenseList);

                                            uxUserAlert.ForeColor = Color.Green;
                                            uxUserAlert.Text = "Product activated successfully.";
                                        }
                                        licenseList.Update();
                                    }
                                    else
                                    {
                                        // Deactivation sets Unregistered to True but keeps the
                                        // stored key, which makes the grid offer "activate" for
                                        // this server again.
                                        Update_needed_ListEntries(LicenseFieldName.LastUpdatedDate, DateTime.Now.ToString("yyyy-MM-dd HH:mm tt"), true);
                                        Update_needed_ListEntries(LicenseFieldName.Unregistered, (!bActivate).ToString(), true);
                                        Update_HashSummary(licenseList);

                                        uxUserAlert.ForeColor = Color.Green;
                                        uxUserAlert.Text = "Product deactivated successfully.";
                                        licenseList.Update();
                                    }
                                }
                                else
                                {
                                    uxUserAlert.ForeColor = Color.Red;
                                    uxUserAlert.Text = "License file is corrupted, Please contact Elnovik.";
                                }
                            }
                            else
                            {
                                // Invalid key
                                uxUserAlert.ForeColor = Color.Red;
                                uxUserAlert.Text = "Not a valid license file!!";
                            }
                        }
                        catch (Exception ex)
                        {
                        }

                        SPList roleList = oWebsite.Lists["XSLicenseList"];

                        foreach (SPListItem role in roleList.Items)
                        {
                            string currentServerValue = ("" + role["ServerValue"]).ToString();
                            string LicenseData = Decrypt(currentServerValue);
                        }

                        oWebsite.AllowUnsafeUpdates = false;
                        oWebsite.Dispose();
                    }
                    oSite.AllowUnsafeUpdates = false;
                    oSite.Dispose();
                }
            });

            // Runs after the elevated block whatever its outcome, triggering the license generator
            // timer job.
            UpdateLicenseFile();
        }

        /// <summary>
        /// Parsing the strings from the License file.
        /// </summary>
        /// <param name="fieldType">LicenseFieldName fieldType.</param>
        /// <param name="bCheckForUserSelected">bool bCheckForUserSelected.</param>
        /// <returns>returns the parsed string.</returns>
        /// 
        public string ParseAndRetrieve_needed_ListEntries(LicenseFieldName fieldType, bool bCheckForUserSelected)
        {
            // Returns field fieldType of the record in the list item whose ServerID equals
            // CurrentServer when bCheckForUserSelected is true, or _serverToCheck otherwise.
            // RunWithElevatedPrivileges finishes the delegate before returning, so the captured
            // result is set by the time it is returned.
            string parsedItemToReturn = "";
            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                SPWebService admSvc = SPWebService.AdministrationService;
                SPAdministrationWebApplication webApp = admSvc.WebApplications.GetValue<SPAdministrationWebApplication>();
                _centralAdminURL = webApp.Sites[0].Url;

                using (SPSite oSite = new SPSite(_centralAdminURL))
                {
                    oSite.AllowUnsafeUpdates = true;
                    using (SPWeb oWebsite = oSite.OpenWeb())
                    {
                        oWebsite.AllowUnsafeUpdates = true;
                        try
                        {
                            SPList licenseList = oWebsite.Lists["XSLicenseList"];
                            String serverSelected = "";

                            if (bCheckForUserSelected)
                                serverSelected = CurrentServer;
                            else
                                serverSelected = _serverToCheck;

                            SPQuery query = new SPQuery();
                            // SecurityElement.Escape turns XML-special characters into entities,
                            // so the ID stays plain text inside the CAML Eq match on the ServerID
                            // column.
                            query.Query = "<Where><Eq><FieldRef Name='ServerID' /><Value Type='Text'>" + System.Security.SecurityElement.Escape(serverSelected) + "</Value></Eq></Where>";
                            try
                            {
                                SPListItemCollection collListItems = licenseList.GetItems(query);
                                // Only a single matching item is read. No match, duplicates, a
                                // decryption failure or any exception all leave the empty string,
                                // so callers cannot tell a missing record from an empty field.
                                if (collListItems.Count == 1)
                                {
                                    SPListItem item = collListItems[0];
                                    string Retrieved_Data = ("" + item["ServerValue"]).ToString();
                                    string strTemp = Decrypt(Retrieved_Data).ToString();
                                    int index1 = 0;
                                    int index2 = 0;
                                    index1 = StartIndexOfEntry(strTemp, fieldType);
                                    index2 = EndIndexOfEntry(strTemp, fieldType);
                                    // Fields inside a record are divided by "|-*-|" and numbered
                                    // by the numeric value of the LicenseFieldName; for
                                    // "True|-*-|5|-*-|", field 1 is "5".
                                    parsedItemToReturn = strTemp.Substring(index1, index2 - index1);
                                }
                            }
                            catch (SPException)
                            {
                            }
                        }
                        catch (Exception ex)
                        {
                        }
                        oWebsite.AllowUnsafeUpdates = false;
                        oWebsite.Dispose();
                    }
                    oSite.AllowUnsafeUpdates = false;
                    oSite.Dispose();
                }
            });
            return parsedItemToReturn;
        }

        /// <summary>
        /// Updating the Lists for needed entries.
        /// </summary>
        /// <param name="fieldType">Contains the fieldType of enum LicenseFieldName.</param>
        /// <param name="a_textToReplace">Contains the replacement text.</param>
        /// <param name="bSelectedItem">contains selected Item.</param>
        /// <returns>Validates success.</returns>
        /// 
        public bool Update_needed_ListEntries(LicenseFieldName fieldType, string a_textToReplace, bool bSelectedItem)
        {
            // Rewrites one field of one record and returns true once the record has been rebuilt,
            // choosing the item by CurrentServer when bSelectedItem is true, else by
            // _serverToCheck. It does not refresh HASH_KEY_SUMMARY, so callers must call
            // Update_HashSummary after their last write, or Activate_Click will see a mismatch.
            string parsedItemToReplace = "";
            bool bReturn = false;
            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                SPWebService admSvc = SPWebService.AdministrationService;
                SPAdministrationWebApplication webApp = admSvc.WebApplications.GetValue<SPAdministrationWebApplication>();
                _centralAdminURL = webApp.Sites[0].Url;

                using (SPSite oSite = new SPSite(_centralAdminURL))
                {
                    oSite.AllowUnsafeUpdates = true;
                    using (SPWeb oWebsite = oSite.OpenWeb())
                    {
                        oWebsite.AllowUnsafeUpdates = true;
                        try
                        {
                            SPList licenseList = oWebsite.Lists["XSLicenseList"];

                            string serverSelected = "";

                            if (bSelectedItem)
                                serverSelected = CurrentServer;
                            else
                                serverSelected = _serverToCheck;

                            SPQuery query = new SPQuery();
                            query.Query = "<Where><Eq><FieldRef Name='ServerID' /><Value Type='Text'>" + System.Security.SecurityElement.Escape(serverSelected) + "</Value></Eq></Where>";
                            try
                            {
                                SPListItemCollection collListItems = licenseList.GetItems(query);
                                if (collListItems.Count == 1)
                                {
                                    SPListItem item = collListItems[0];
                                    string Retrieved_Data = ("" + item["ServerValue"]).ToString();
                                    string strTemp = Decrypt(Retrieved_Data).ToString();
                                    int index1 = 0;
                                    int index2 = 0;
                                    index1 = StartIndexOfEntry(strTemp, fieldType);
                                    index2 = EndIndexOfEntry(strTemp, fieldType);
                                    parsedItemToReplace = strTemp.Substring(index1, index2 - index1);

                                    // The text before the field and the text from its closing
                                    // separator onward are kept, so only the field content
                                    // changes: replacing field 1 of "True|-*-|False|-*-|" with
                                    // "True" gives "True|-*-|True|-*-|".
                                    string FirstStringToUpdate = strTemp.Substring(0, index1);
                                    string secondStringToUpdate = strTemp.Substring(index2);

                                    strTemp = FirstStringToUpdate + a_textToReplace + secondStringToUpdate;
                                    bReturn = true;
                                    item["ServerValue"] = Encrypt(strTemp);
                                    // File data is also stored, encrypted on its own, in the
                                    // License_Copy column. An IsTrial write sets the separate
                                    // IsTrial column to false whatever text is passed, which
                                    // matches the only value written for this field by the methods
                                    // above.
                                    if (LicenseFieldName.LicenseFileData.Equals(fieldType))
                                    {
                                        item["License_Copy"] = Encrypt(a_textToReplace);
                                    }
                                    else if (LicenseFieldName.IsTrial.Equals(fieldType))
                                    {
                                        item["IsTrial"] = false;
                                    }

                                    item.Update();
                                }
                            }
                            catch (SPException)
                            {
                            }
                            licenseList.Update();
                        }
                        catch (Exception ex)
                        {
                        }
                        oWebsite.AllowUnsafeUpdates = false;
                        oWebsite.Dispose();
                    }
                    oSite.AllowUnsafeUpdates = false;
                    oSite.Dispose();
                }
            });
            return bReturn;
        }


        //To Retreive Data in content

        /// <summary>
        /// Retrieves the start index of a string.
        /// </summary>
        /// <param name="strTemp">The string to find character.</param>
        /// <param name="fieldType">The fieldType to find character.</param>
        /// <returns>Returns Index of the string in int.</returns>
        /// 
        public int StartIndexOfEntry(string strTemp, LicenseFieldName fieldType)
        {
            // Uses the same stepping as StartIndexOfLicenseFileEntry but with the "|-*-|"
            // separator found inside list records, so n = 0 gives 0 and n = 2 gives the index
            // after the second separator.
            string strBreak = "|-*-|";
            int i = 0;
            int pos = 0;
            int start = 0;
            while (i < (int)fieldType)
            {
                pos = strTemp.IndexOf(strBreak, start) + strBreak.Length;
                i++;
                start = pos;
            }
            return pos;
        }

        /// <summary>
        /// Retrieves the end index of a string.
        /// </summary>
        /// <param name="strTemp">The string to find character.</param>
        /// <param name="fieldType">The fieldType to find character.</param>
        /// <returns>Returns Index of the character in string.</returns>
        /// 
        public int EndIndexOfEntry(string strTemp, LicenseFieldName fieldType)
        {
            // Returns the index of separator n + 1, the end of field n. Every field of a record,
            // the last one included, needs a closing separator for this index to be found.
            string strBreak = "|-*-|";
            int i = 0;
            int pos = 0;
            int start = 0;
            while (i <= (int)fieldType)
            {
                pos = strTemp.IndexOf(strBreak, start);
                i++;
                start = pos + strBreak.Length;
            }
            return pos;
        }

        /// <summary>
        /// Method to Encrypt.
        /// </summary>
        /// <param name="originalString">original string.</param>
        /// <returns>Returns Encrypted string value.</returns>
        /// 
        public static string Encrypt(string originalString)
        {
            // Null or empty input throws ArgumentNullException, so an empty value must not be
            // encrypted on its own.
            if (String.IsNullOrEmpty(originalString))
            {
                throw new ArgumentNullException("The string which needs to be encrypted can not be null.");
            }

            // DESCryptoServiceProvider defaults to CBC mode with PKCS7 padding, so Decrypt must
            // keep the same key, IV and settings.
            DESCryptoServiceProvider cryptoProvider = new DESCryptoServiceProvider();
            {
                cryptoProvider.Key = ATLKEY;
                cryptoProvider.IV = ATLIV;

                MemoryStream memoryStream = new MemoryStream();

                CryptoStream cryptoStream = new CryptoStream(memoryStream, cryptoProvider.CreateEncryptor(cryptoProvider.Key, cryptoProvider.IV), CryptoStreamMode.Write);
                // StreamWriter encodes the text as UTF-8 without a byte order mark, which the
                // StreamReader in Decrypt reads by default.
                StreamWriter writer = new StreamWriter(cryptoStream);
                writer.Write(originalString);
                writer.Flush();
                // The writer is flushed before FlushFinalBlock, so its buffered characters reach
                // the cipher before the last padded block is written.
                cryptoStream.FlushFinalBlock();
                writer.Flush();
                // GetBuffer returns the whole backing array, which can be longer than the data, so
                // only the first Length bytes are encoded.
                return Convert.ToBase64String(memoryStream.GetBuffer(), 0, (int)memoryStream.Length);
            }
        }

        /// <summary>
        /// Method to Decrypt.
        /// </summary>
        /// <param name="cryptedString">crypted  string.</param>
        /// <returns>Returns Decrypted string value.</returns>
        /// 
        public static string Decrypt(string cryptedString)
        {
            // Every failure, including null or empty input, invalid Base64 or wrong padding, is
            // caught and yields an empty string; callers then treat the record as missing or
            // invalid.
            string decryptedString = "";
            try
            {
                if (String.IsNullOrEmpty(cryptedString))
                {
                    throw new ArgumentNullException("The string which needs to be decrypted can not be null.");
                }

                DESCryptoServiceProvider cryptoProvider = new DESCryptoServiceProvider();
                {
                    cryptoProvider.Key = ATLKEY;
                    cryptoProvider.IV = ATLIV;

                    MemoryStream memoryStream = new MemoryStream(Convert.FromBase64String(cryptedString));
                    CryptoStream cryptoStream = new CryptoStream(memoryStream, cryptoProvider.CreateDecryptor(cryptoProvider.Key, cryptoProvider.IV), CryptoStreamMode.Read);
                    StreamReader reader = new StreamReader(cryptoStream);
                    decryptedString = reader.ReadToEnd();
                }
            }
            catch(Exception ex)
            {
            }
            return decryptedString;
        }

        /// <summary>
        /// Check if a server has a license entry in the licensing list.
        /// </summary>
        /// <returns>returns boolean value.</returns>
        /// 
        public bool Server_In_Lists()
        {
            // True only when exactly one item in the license list has a ServerID equal to
            // _serverToCheck; no match, duplicates or any exception give false. Callers must set
            // _serverToCheck first.
            bool bReturn = false;
            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                SPWebService admSvc = SPWebService.AdministrationService;
                SPAdministrationWebApplication webApp = admSvc.WebApplications.GetValue<SPAdministrationWebApplication>();
                _centralAdminURL = webApp.Sites[0].Url;

                using (SPSite oSite = new SPSite(_centralAdminURL))
                {
                    oSite.AllowUnsafeUpdates = true;
                    using (SPWeb oWebsite = oSite.OpenWeb())
                    {
                        oWebsite.AllowUnsafeUpdates = true;
                        try
                        {
                            SPList licensesList = oWebsite.Lists["XSLicenseList"];
                            SPQuery query = new SPQuery();
                            query.Query = "<Where><Eq><FieldRef Name='ServerID' /><Value Type='Text'>" + System.Security.SecurityElement.Escape(_serverToCheck) + "</Value></Eq></Where>";
                            try
                            {
                                SPListItemCollection collListItems = licensesList.GetItems(query);
                                if (collListItems.Count == 1)
                                {
                                    bReturn = true;
                                }
                            }
                            catch (SPException)
                            {
                            }

                        }
                        catch (Exception ex)
                        {
                        }
                        oWebsite.AllowUnsafeUpdates = false;
                        oWebsite.Dispose();
                    }
                    oSite.AllowUnsafeUpdates = false;
                    oSite.Dispose();
                }
            });
            return bReturn;
        }

        /// <summary>
        /// Method to Update the Hash Key summary in each item in the license list.
        /// </summary>
        /// <param name="licenseList">SPList licenseList.</param>
        /// 
        public void Update_HashSummary(SPList licenseList)
        {
            // Both callers pass the list from an open, elevated Central Administration web. One
            // SHA-512 is computed over every item's ServerValue, concatenated in list order with
            // nulls as empty strings, and the same Base64 value is written to all items. Writing
            // HASH_KEY_SUMMARY does not change ServerValue, so the summary still matches
            // afterwards.
            try
            {
                string strEntry = "";
                foreach (SPListItem role in licenseList.Items)
                {
                    strEntry += ("" + role["ServerValue"]).ToString();
                }
                byte[] bytef = System.Text.Encoding.Unicode.GetBytes(strEntry);
                HashAlgorithm sha1 = new SHA512Managed();
                sha1.ComputeHash(bytef);
                string strHashKey = Convert.ToBase64String(sha1.Hash);

                /* Update the Table Field HASH_KEY_SUMMARY */
                foreach (SPListItem role in licenseList.Items)
                {
                    // Each item is saved separately. A failure partway through leaves earlier
                    // items with the new summary and later ones with the old, and Activate_Click
                    // then reports the file as corrupted.
                    role["HASH_KEY_SUMMARY"] = strHashKey;
                    role.Update();
                }
                licenseList.Update();
            }
            catch (SPException)
            {
            }
        }

        /// <summary>
        /// Search the strAllKeys string and return first unregistered key.
        /// </summary>
        /// <param name="AllKeys">contains AllKeys.</param>
        /// <param name="nLicenseCount">contains nLicenseCount.</param>
        /// <returns>Returns the string as unregistered key.</returns>
        /// 
        public string Search_And_Return_UnregisteredKey(string AllKeys, int nLicenseCount)
        {
            // AllKeys is split on "|" into nLicenseCount candidates, and the first candidate that
            // no list item holds as its LicenseKey is returned, or the empty string if none is
            // free. The final candidate ends one character before the end of AllKeys, so with
            // "AAA|BBB|CCC|" and count 3 the candidates are AAA, BBB and CCC.
            string KeyToReturn = "";
            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                SPWebService admSvc = SPWebService.AdministrationService;
                SPAdministrationWebApplication webApp = admSvc.WebApplications.GetValue<SPAdministrationWebApplication>();
                _centralAdminURL = webApp.Sites[0].Url;

                using (SPSite oSite = new SPSite(_centralAdminURL))
                {
                    oSite.AllowUnsafeUpdates = true;
                    using (SPWeb oWebsite = oSite.OpenWeb())
                    {
                        oWebsite.AllowUnsafeUpdates = true;
                        try
                        {
                            SPList licenseList = oWebsite.Lists["XSLicenseList"];

                            //Retrieve keys from Table and compare with all available keys
                            int nStartIndex = 0;
                            int nEndIndex = 0;
                            // A count larger than the number of bar-separated keys makes IndexOf
                            // return -1 and Substring throw. The catch below then leaves the empty
                            // string, which Activate_Click reports as the license limit.
                            for (int i = 1; i <= nLicenseCount; i++)
                            {
                                // bIsRegistered starts true and is set false when some item holds
                                // the candidate key, so true here means the key is free.
                                bool bIsRegistered = true;
                                if (i == nLicenseCount)
                                    nEndIndex = AllKeys.Length - 1;
                                else
                                    nEndIndex = AllKeys.IndexOf("|", nStartIndex);

                                string strTempKey = AllKeys.Substring(nStartIndex, nEndIndex - nStartIndex);

                                foreach (SPListItem role in licenseList.Items)
                                {
                                    // Every item's ServerID is put into the shared cursor, so the
                                    // read below targets that item, and _serverToCheck is left at
                                    // the last item's ID. Each read opens the site again, so the
                                    // cost grows with the number of candidates times the number of
                                    // items.
                                    _serverToCheck = ("" + role["ServerID"]).ToString();
                                    string strLicenseKeyTemp = ParseAndRetrieve_needed_ListEntries(LicenseFieldName.LicenseKey, false);
                                    if (strLicenseKeyTemp.Equals(strTempKey))
                                    {
                                        bIsRegistered = false;
                                    }
                                }

                                if (bIsRegistered)
                                {
                                    //Unregistered key found
                                    KeyToReturn = strTempKey;
                                    break;
                                }
                                // The next candidate starts just after the bar that ended this
                                // one.
                                nStartIndex = nEndIndex + 1;
                            }
                        }
                        catch (Exception ex)
                        {
                        }
                        oWebsite.AllowUnsafeUpdates = false;
                        oWebsite.Dispose();
                    }
                    oSite.AllowUnsafeUpdates = false;
                    oSite.Dispose();
                }
            });
            return KeyToReturn;
        }

        /// <summary>
        /// Generate the License Key of the server.
        /// </summary>
        /// 
        public void GenerateKeyForLicense()
        {
            // Shows the farm key for the user to copy and send to the vendor. This is the same
            // value that ValidateButton_Click expects in the Guid field of a fresh license file.
            string strUID = KeyFromFarmID();
            uxKey.Text = strUID;
            uxKey.Focus();
            uxLicenseGetInfo.Text = "Please copy the given license key and sent it to info@product-vendor.example to obtain your license file." + "</br>" + "NOTE: The license file generated with this key is applicable only within this farm.";

            uxLicenseGetInfo.Visible = true;
            // Clearing the alert removes any earlier validation or activation message.
            uxUserAlert.Text = "";
        }

        /// <summary>
        /// Generate KeyFrom Farm ID.
        /// </summary>
        /// <returns>Returns the String value.</returns>
        /// 
        public string KeyFromFarmID()
        {
            // Joins the ID of the first Central Administration site collection and the ID of the
            // web that OpenWeb returns there with "|", then passes the result through
            // GetHashOfLicenseKey. The key therefore depends only on those two IDs, and is the
            // same on every request and every server of the farm.
            String serialkey = String.Empty;
            SPFarm localfarm = SPFarm.Local;
            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                SPWebService admSvc = SPWebService.AdministrationService;
                SPAdministrationWebApplication webApp = admSvc.WebApplications.GetValue<SPAdministrationWebApplication>();
                string siteURL = webApp.Sites[0].Url;

                using (SPSite ocSite = new SPSite(siteURL))
                {
                    ocSite.AllowUnsafeUpdates = true;
                    using (SPWeb ocWebsite = ocSite.OpenWeb())
                    {
                        ocWebsite.AllowUnsafeUpdates = true;
                        string UID;
                        UID = ocSite.ID.ToString() + "|" + ocWebsite.ID.ToString();

                        serialkey = GetHashOfLicenseKey(UID);

                        ocWebsite.AllowUnsafeUpdates = false;
                        ocWebsite.Dispose();
                    }
                    ocSite.AllowUnsafeUpdates = false;
                    ocSite.Dispose();
                }
            });
            return serialkey;
        }

        /// <summary>
        /// Updating the License and Cehcking the user interferences.
        /// </summary>
        /// 
        public void Updating_License_And_CheckingUserInterference()
        {
            // Makes sure the timer jobs named "XStreamATLTimerControl" and "XSLicenseGenerator"
            // exist and run every minute. An enabled, online job gets the one-minute schedule if
            // its schedule differs; a disabled one is re-enabled; one in any other state is
            // deleted. Any name not counted as existing by this scan gets a new job.
            SPWebService admSvc = SPWebService.AdministrationService;
            SPAdministrationWebApplication webApp = admSvc.WebApplications.GetValue<SPAdministrationWebApplication>();
            string CA_URL = "";
            CA_URL = webApp.Sites[0].Url;
            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                //begin elevated privileged code
                using (SPSite oSite = new SPSite(CA_URL))
                {
                    oSite.AllowUnsafeUpdates = true;
                    using (SPWeb oWebsite = oSite.OpenWeb())
                    {
                        oWebsite.AllowUnsafeUpdates = true;
                        // The current setting is saved so that the finally block can restore it,
                        // and it is turned off while job definitions are changed from this page.
                        bool isDenied = SPWebService.ContentService.RemoteAdministratorAccessDenied;

                        // Check timer and license checker jobs exists or not
                        bool bTimerJobExists = false;
                        bool bLicenseJobExists = false;

                        try
                        {
                            SPWebService.ContentService.RemoteAdministratorAccessDenied = false;

                            foreach (SPJobDefinition jobDefinition in SPFarm.Local.TimerService.JobDefinitions)
                            {
                                if (jobDefinition.Name == "XStreamATLTimerControl")
                                {
                                    // A re-enabled job leaves its existence flag false, so the
                                    // creation step below still runs for that name.
                                    if (jobDefinition != null && jobDefinition.IsDisabled)
                                    {
                                        jobDefinition.IsDisabled = false;
                                    }
                                    else if (jobDefinition.Status.Equals(SPObjectStatus.Online))
                                    {
                                        bTimerJobExists = true;

                                        // SPMinuteSchedule with interval 1 and a 0 to 59 second
                                        // window runs the job once a minute, at some second inside
                                        // that window.
                                        SPMinuteSchedule scheduler = new SPMinuteSchedule();
                                        scheduler.BeginSecond = 0;
                                        scheduler.EndSecond = 59;
                                        scheduler.Interval = 1;

                                        if (!jobDefinition.Schedule.Equals(scheduler))
                                        {
                                            jobDefinition.Schedule = scheduler;
                                            jobDefinition.Update();
                                        }
                                    }
                                    else
                                    {
                                        jobDefinition.Delete();
                                    }

                                }
                                else if (jobDefinition.Name == "XSLicenseGenerator")
                                {
                                    if (jobDefinition != null && jobDefinition.IsDisabled)
                                    {
                                        jobDefinition.IsDisabled = false;
                                    }
                                    else if (jobDefinition.Status.Equals(SPObjectStatus.Online))
                                    {
                                        bLicenseJobExists = true;

                                        SPMinuteSchedule scheduler = new SPMinuteSchedule();
                                        scheduler.BeginSecond = 0;
                                        scheduler.EndSecond = 59;
                                        scheduler.Interval = 1;

                                        if (!jobDefinition.Schedule.Equals(scheduler))
                                        {
                                            jobDefinition.Schedule = scheduler;
                                            jobDefinition.Update();
                                        }
                                    }
                                    else
                                    {
                                        jobDefinition.Delete();
                                    }
                                }
                            }

                            if (!bTimerJobExists)
                            {
                                // The new job is created with the same name the scan looks for, so
                                // later first requests find it instead of adding another.
                                ServiceATLUpdater atlJob = new ServiceATLUpdater("XStreamATLTimerControl");
                                SPMinuteSchedule schedule = new SPMinuteSchedule();
                                schedule.BeginSecond = 0;
                                schedule.EndSecond = 59;
                                schedule.Interval = 1;
                                atlJob.Schedule = schedule;
                                atlJob.Update();
                                SPFarm.Local.TimerService.JobDefinitions.Add(atlJob);
                            }

                            if (!bLicenseJobExists)
                            {
                                LicenseFileGenerator licGenJob = new LicenseFileGenerator("XSLicenseGenerator");
                                SPMinuteSchedule licGenSchedule = new SPMinuteSchedule();
                                licGenSchedule.BeginSecond = 0;
                                licGenSchedule.EndSecond = 59;
                                licGenSchedule.Interval = 1;
                                licGenJob.Schedule = licGenSchedule;
                                licGenJob.Update();
                                SPFarm.Local.TimerService.JobDefinitions.Add(licGenJob);
                            }
                        }
                        catch (Exception ex)
                        {
                        }
                        finally
                        {
                            // Restored even when the scan or job creation throws.
                            SPWebService.ContentService.RemoteAdministratorAccessDenied = isDenied;
                        }

                        oWebsite.AllowUnsafeUpdates = false;
                        oWebsite.Dispose();
                    }
                    oSite.AllowUnsafeUpdates = false;
                    oSite.Dispose();
                }
                //end elevated privileged code
            });
        }

        /// <summary>
        /// Updating license file.
        /// </summary>
        /// 
        public void UpdateLicenseFile()
        {
            // Starts every job named "XSLicenseGenerator" at once with RunNow, running elevated
            // with remote administrator access allowed for the duration; any error is swallowed.
            SPSecurity.CodeToRunElevated code = null;
            {
                // isDenied starts true, so if the delegate throws before reading the current
                // setting, the finally block leaves remote administrator access denied; otherwise
                // the saved setting is restored. This works because RunWithElevatedPrivileges
                // finishes the delegate before returning.
                bool isDenied = true;
                try
                {
                    if (code == null)
                    {
                        code = delegate  
                        {
                            SPServer oLocal = SPServer.Local;
                            SPWebService admSvc = SPWebService.AdministrationService;
                            SPAdministrationWebApplication webApp = admSvc.WebApplications.GetValue<SPAdministrationWebApplication>();
                            isDenied = SPWebService.ContentService.RemoteAdministratorAccessDenied;
                            string siteURL = webApp.Sites[0].Url;
                            SPWebService.ContentService.RemoteAdministratorAccessDenied = false;

                            foreach (SPJobDefinition jobDefinition in SPFarm.Local.TimerService.JobDefinitions)
                            {
                                if (jobDefinition.Name == "XSLicenseGenerator")
                                {
                                    jobDefinition.RunNow();
                                }
                            }
                        };
                    }
                    SPSecurity.RunWithElevatedPrivileges(code);
                }
                catch (Exception ex)
                {
                }
                finally
                {
                    SPWebService.ContentService.RemoteAdministratorAccessDenied = isDenied;
                }
            }
        }

        #endregion
    }
}
