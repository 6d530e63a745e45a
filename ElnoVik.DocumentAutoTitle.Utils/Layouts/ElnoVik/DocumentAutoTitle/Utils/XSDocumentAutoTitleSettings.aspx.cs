/*
 * Serves a SharePoint layouts page where farm or site collection administrators, or users with
 * ManageWeb, choose which document libraries of the current web get automatic titles and which
 * prefix and postfix parts they use. Settings sit in a hidden generic list, one item per library
 * keyed by list ID. The first load serializes them into a hidden field, the store, and postbacks
 * edit only that string. Page_Load dispatches on the postback target, and UpdateTemporaryList
 * folds the shown form into the current record before documentLiblists_SelectedIndexChanged loads
 * another. Save runs UpdateCustomList, which writes the store back, adds or removes event
 * receivers and rebuilds the store.
 */
using System;
using System.Linq;
using System.Text;
using System.Data;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using System.Web.UI.WebControls;
using System.Security.Cryptography;
using Microsoft.SharePoint.Administration;

namespace ElnoVik.DocumentAutoTitle.Utils.Layouts.ElnoVik.DocumentAutoTitle.Utils
{
    public class XSDocumentAutoTitleSettings : LayoutsPageBase
    {
        protected Microsoft.SharePoint.WebControls.FormDigest FormDigest1;
        protected System.Web.UI.UpdatePanel uxFullSettingsUpdatePanel;
        /// <summary>
        /// Holds one of three things: the title of the library whose record the form shows, the
        /// word SelectAll while the form applies to every library, or an empty string before any
        /// library is chosen. Every update method reads it to know where the form values belong.
        /// </summary>
        protected System.Web.UI.WebControls.HiddenField uxHiddenFieldCurrentDocumentLibrary;
        /// <summary>
        /// The store: every library's record as one string, kept in the page between requests.
        /// Postbacks change only this string; the settings list is touched again only by
        /// UpdateCustomList on Save.
        /// </summary>
        protected System.Web.UI.WebControls.HiddenField uxHiddenFieldStore;
        protected System.Web.UI.WebControls.Label uxHeaderText;
        protected System.Web.UI.WebControls.Label uxHeaderTextDescription;
        protected System.Web.UI.WebControls.Button uxSelectAllListItem;
        protected System.Web.UI.WebControls.Button uxDeselectAllListItem;
        protected System.Web.UI.WebControls.Panel panel;
        protected System.Web.UI.WebControls.GridView uxGridDocumentLibLists;
        protected System.Web.UI.WebControls.Panel uxDocLibSettingPanel;
        protected System.Web.UI.WebControls.Label uxHeaderWithinPanel;
        protected System.Web.UI.WebControls.Label uxHeaderDescription;
        protected System.Web.UI.UpdateProgress UpdateProgress1;
        protected System.Web.UI.WebControls.Label uxCurrentDocLibName;
        protected System.Web.UI.WebControls.CheckBox uxFileExtension;
        protected System.Web.UI.WebControls.CheckBox uxTitle;
        protected System.Web.UI.WebControls.CheckBox uxPrefixText;
        protected System.Web.UI.WebControls.Label uxPrefixTitle;
        protected System.Web.UI.WebControls.TextBox uxPrefix;
        protected System.Web.UI.WebControls.DropDownList uxPrefixDropdown;
        protected System.Web.UI.WebControls.TextBox uxPrefixLast;
        protected System.Web.UI.WebControls.CheckBox uxPostfixText;
        protected System.Web.UI.WebControls.Label uxPostfixTitle;
        protected System.Web.UI.WebControls.TextBox uxPostfix;
        protected System.Web.UI.WebControls.DropDownList uxPostfixDropdown;
        protected System.Web.UI.WebControls.TextBox uxPostfixLast;
        protected System.Web.UI.WebControls.Button uxSave;
        protected System.Web.UI.WebControls.Button uxCancel;

        private static byte[] ATLKEY = System.Text.Encoding.ASCII.GetBytes("KEY_HERE");
        private static byte[] ATLIV = System.Text.Encoding.ASCII.GetBytes("IV__HERE");
        protected string _currentDocumentTitle = "";
        protected SPListCollection _listCollection;
        protected int _nCurrentDocumentLibraryIndex;
        /// <summary>
        /// Separates the nine fields of one record, in this order: list ID, exclude-extension flag,
        /// always-set-title flag, prefix text, prefix column, prefix post text, postfix text,
        /// postfix column and postfix post text. Every writer and parser in this class depends on
        /// that order.
        /// </summary>
        private static string ONE_DOCUMENTLIB_CONTENT_SEPARATOR = "!@#$%*&^!";
        /// <summary>
        /// Ends each record, the last one included, so the store is a plain run of terminated
        /// records and a record's body is everything from its ID up to the next terminator.
        /// </summary>
        private static string TWO_DOCUMENTLIB_CONTENT_SEPARATOR = "(^&*@#$%)";
        /// <summary>
        /// Written into any of the six text parts that the user left empty or whose section
        /// checkbox is off. documentLiblists_SelectedIndexChanged turns it back into a blank box,
        /// and three markers in one section leave that section's checkbox unticked. Save stores it
        /// in the list unchanged.
        /// </summary>
        private static string NO_USR_ENTRY = "*)@&^$#!*";
        /// <summary>
        /// Parsers add this to a separator's index to reach the next field. It equals the length of
        /// each of the three marker strings above, nine characters, so changing any marker's length
        /// requires changing this too.
        /// </summary>
        private static int LENGTH_OF_SEPARATOR = 9;
        /// <summary>
        /// Only lives for one request. It is filled on the first load and emptied again in
        /// Update_Hidden_Settings_Store.
        /// </summary>
        private string _contentOnCustomList;

        /// <summary>
        /// Runs on every request. It checks access, handles the postback source, rebuilds the
        /// grid's columns and rows, ticks rows that have a saved item, attaches the button
        /// handlers, and finally loads or spreads the form values. The Click handlers are attached
        /// here, which is still before ASP.NET raises postback events, so they fire on this same
        /// request and see the store as Page_Load left it.
        /// </summary>
        protected void Page_Load(object sender, EventArgs e)
        {
            Microsoft.SharePoint.SPWeb myWeb = SPContext.Current.Web;
            // Farm administrators, site collection administrators and anyone with ManageWeb on
            // this web are let in. Everyone else is sent to the access-denied page and nothing
            // below runs.
            bool isAccessible = SPFarm.Local.CurrentUserIsAdministrator() || SPContext.Current.Site.RootWeb.CurrentUser.IsSiteAdmin ||
                                myWeb.DoesUserHavePermissions(SPBasePermissions.ManageWeb);
            if(!isAccessible)
            {
                SPUtility.HandleAccessDenied(null);
                return;
            }

            // Writes made during a GET request, such as creating the settings list on first load,
            // need unsafe updates enabled on the web. The flag is turned back off once the grid is built.
            myWeb.AllowUnsafeUpdates = true;
            // True only when a library link is clicked while Select All was active. It tells the
            // end of Page_Load to spread the form to all records first and then load the clicked
            // library.
            bool fIsLeavingSelectAll = false;
            if (IsPostBack)
            {
                uxGridDocumentLibLists.Columns.Clear();
                // __EVENTTARGET and __EVENTARGUMENT are the standard ASP.NET postback fields.
                // Besides the Save button, two custom targets are handled: CurrentDocumentLibrary,
                // whose argument is the clicked library's title, and Store.
                string strPostBackControlClientID = HttpContext.Current.Request.Params.Get("__EVENTTARGET");
                string strArguments = HttpContext.Current.Request.Params.Get("__EVENTARGUMENT");
                string strPostsettingsButtonControlClientID = uxSave.ClientID;

                // Matches Save only while the button renders with this exact client ID, which
                // depends on its naming containers. saveChangedSettings later runs
                // UpdateTemporaryList again on the same request; rewriting a record with the same
                // form values leaves it as it was.
                if (strPostBackControlClientID.Equals("ctl00_PlaceHolderMain_uxSave"))
                {
                    // Empty means no library was chosen yet, and SelectAll has no single record of
                    // its own, so in both cases there is nothing to fold in here.
                    if (!uxHiddenFieldCurrentDocumentLibrary.Value.Equals("") && !uxHiddenFieldCurrentDocumentLibrary.Value.Equals("SelectAll"))
                    {
                        UpdateTemporaryList();
                    }
                }
                else if (strPostBackControlClientID.Equals("CurrentDocumentLibrary"))
                {
                    // The form still shows the library that was selected before this postback. Its
                    // edits must be stored before the line below overwrites the current library with the
                    // new argument, or they are lost.
                    if (!uxHiddenFieldCurrentDocumentLibrary.Value.Equals("") && !uxHiddenFieldCurrentDocumentLibrary.Value.Equals("SelectAll"))
                    {
                        UpdateTemporaryList();
                    }
                    // Select All's form values reach every record further down, once the grid is
                    // bound, and the clicked library is loaded after them.
                    fIsLeavingSelectAll = uxHiddenFieldCurrentDocumentLibrary.Value.Equals("SelectAll");
                    uxHiddenFieldCurrentDocumentLibrary.Value = strArguments;
                    if (!fIsLeavingSelectAll)
                    {
                        // Fills the form from the clicked library's record straight away. When
                        // leaving Select All this waits until the grid is bound near the end of
                        // Page_Load.
                        documentLiblists_SelectedIndexChanged();
                    }
                }
                else if (strPostBackControlClientID.Equals("Store"))
                {
                    // A Store postback only needs the current form folded into the store; nothing
                    // else on the page changes.
                    if (!uxHiddenFieldCurrentDocumentLibrary.Value.Equals("") && !uxHiddenFieldCurrentDocumentLibrary.Value.Equals("SelectAll"))
                    {
                        UpdateTemporaryList();
                    }
                }
            }
            else
            {
                // First GET only: make sure the hidden settings list exists, matched by the
                // generic-list template and the exact title.
                bool fSettingsListExists = false;
                foreach (SPList list in myWeb.Lists)
                {
                    if ((list.BaseTemplate == SPListTemplateType.GenericList) && list.Title.Equals("XStream Document Auto Title Settings"))
                    {
                        fSettingsListExists = true;
                    }
                }
                if (!fSettingsListExists)
                {
                    myWeb.AllowUnsafeUpdates = true;
                    // Lists.Add returns the new list's ID, which is used to fetch it and hide it
                    // so it does not appear among the web's visible lists.
                    Guid newlistID = myWeb.Lists.Add("XStream Document Auto Title Settings", "This is a list of settings for the ElnoVik Document Auto Title product.", SPListTemplateType.GenericList);
                    SPList createdlist = myWeb.Lists[newlistID];
                    createdlist.Hidden = true;
                    createdlist.Update();
                    myWeb.Update();

                    SPList newSettingsList = myWeb.Lists["XStream Document Auto Title Settings"];
                    // The third argument marks a field as required: the ID and the two flags are
                    // required, the six text parts are optional. These internal names must match
                    // every reader and writer in this class.
                    newSettingsList.Fields.Add("Document_Library_List_ID", SPFieldType.Text, true);
                    newSettingsList.Fields.Add("Exclude_File_Extension", SPFieldType.Boolean, true);
                    newSettingsList.Fields.Add("Always_Set_Title", SPFieldType.Boolean, true);
                    newSettingsList.Fields.Add("Prefix_Text", SPFieldType.Text, false);
                    newSettingsList.Fields.Add("Prefix_List_Column", SPFieldType.Text, false);
                    newSettingsList.Fields.Add("Prefix_Post_Text", SPFieldType.Text, false);
                    newSettingsList.Fields.Add("Postfix_Text", SPFieldType.Text, false);
                    newSettingsList.Fields.Add("Postfix_List_Column", SPFieldType.Text, false);
                    newSettingsList.Fields.Add("Postfix_Post_Text", SPFieldType.Text, false);
                    newSettingsList.Update();
                    // Unsafe updates go off here, but the flag is turned on again later in this
                    // request by documentLiblists_SelectedIndexChanged.
                    myWeb.AllowUnsafeUpdates = false;
                }

                // Indexing Lists by title throws when no list has that title. The branch above
                // makes sure one exists before this runs.
                SPList savedSettingsList = myWeb.Lists["XStream Document Auto Title Settings"];
                _contentOnCustomList = "";
                foreach (SPListItem settingsItem in savedSettingsList.Items)
                {
                    // Builds the client-side store from the saved items in the record layout
                    // described at ONE_DOCUMENTLIB_CONTENT_SEPARATOR. The Boolean fields go through ToString, so they come
                    // out as "True" or "False". Readers compare them against "true" without regard
                    // to case.
                    _contentOnCustomList += settingsItem["Document_Library_List_ID"].ToString() + ONE_DOCUMENTLIB_CONTENT_SEPARATOR +
                        settingsItem["Exclude_File_Extension"].ToString() + ONE_DOCUMENTLIB_CONTENT_SEPARATOR +
                        settingsItem["Always_Set_Title"].ToString() + ONE_DOCUMENTLIB_CONTENT_SEPARATOR +
                        settingsItem["Prefix_Text"].ToString() + ONE_DOCUMENTLIB_CONTENT_SEPARATOR +
                        settingsItem["Prefix_List_Column"].ToString() + ONE_DOCUMENTLIB_CONTENT_SEPARATOR +
                        settingsItem["Prefix_Post_Text"].ToString() + ONE_DOCUMENTLIB_CONTENT_SEPARATOR +
                        settingsItem["Postfix_Text"].ToString() + ONE_DOCUMENTLIB_CONTENT_SEPARATOR +
                        settingsItem["Postfix_List_Column"].ToString() + ONE_DOCUMENTLIB_CONTENT_SEPARATOR +
                        settingsItem["Postfix_Post_Text"].ToString() + TWO_DOCUMENTLIB_CONTENT_SEPARATOR;
                }

                // From here until Save, the page reads and edits this hidden value, not the list.
                // A user who leaves without saving discards every change made in the store.
                uxHiddenFieldStore.Value = _contentOnCustomList;
            }

            // The grid's template columns are added in code on every request, since they are not
            // rebuilt from view state. The Clear at the start of a postback stops postbacks from adding them
            // twice.
            TemplateField gridviewTemplateCheckBoxControl = new TemplateField();
            // Rows are later searched with FindControl for checkboxcontrol and labelcontrol and
            // cast to CheckBox and Label, so these templates must create controls with exactly
            // those IDs and types.
            gridviewTemplateCheckBoxControl.ItemTemplate = new CheckBoxTemplate();
            gridviewTemplateCheckBoxControl.ControlStyle.CssClass = "controlstylecheckbox";
            gridviewTemplateCheckBoxControl.HeaderStyle.CssClass = "controlstylecheckbox";
            gridviewTemplateCheckBoxControl.FooterStyle.CssClass = "controlstylecheckbox";
            gridviewTemplateCheckBoxControl.ItemStyle.CssClass = "controlstylecheckbox";
            uxGridDocumentLibLists.Columns.Add(gridviewTemplateCheckBoxControl);

            TemplateField gridviewTemplateLabelControl = new TemplateField();
            gridviewTemplateLabelControl.ItemTemplate = new LabelTemplate();
            uxGridDocumentLibLists.Columns.Add(gridviewTemplateLabelControl);

            // Both columns get the library title. The table has one row per document library, in
            // the order Lists returns them.
            DataTable dataTableCheckBoxButton = new DataTable();
            dataTableCheckBoxButton.Columns.Add("Checkboxbutton", typeof(string));
            dataTableCheckBoxButton.Columns.Add("Checkboxlabel", typeof(string));

            string strFirstListTitle = string.Empty;

            // Used as a found flag. It stops at 1 and captures the first library's title, which
            // the first GET selects.
            int nFirst = 0;
            foreach (SPList list in myWeb.Lists)
            {
                if (list.BaseTemplate == SPListTemplateType.DocumentLibrary)
                {
                    if (nFirst == 0)
                    {
                        nFirst++;
                        strFirstListTitle = list.Title;
                    }
                  
                    //add checkbox and label in grid view row
                    DataRow toAdd = dataTableCheckBoxButton.NewRow();
                    toAdd["Checkboxbutton"] = list.Title;
                    toAdd["Checkboxlabel"] = list.Title;
                    dataTableCheckBoxButton.Rows.Add(toAdd);
                }
            }
            // Binding is done only when at least one library was found. With no rows, HeaderRow below
            // would have nothing to hide.
            if (nFirst != 0)
            {
                uxGridDocumentLibLists.DataSource = dataTableCheckBoxButton;
                uxGridDocumentLibLists.DataBind();
                uxGridDocumentLibLists.HeaderRow.Visible = false;
                uxGridDocumentLibLists.BorderWidth = Unit.Pixel(0);
                uxGridDocumentLibLists.GridLines = GridLines.None;
            }


            // For every saved item and every row, the web's libraries are scanned for the item's
            // ID, and a row whose label equals that library's title is ticked. With 5 items, 10
            // rows and 30 lists that is 5 × 10 × 30 = 1500 list visits. This loop only ever ticks
            // rows; it never clears a tick.
            SPList settingsList = myWeb.Lists["XStream Document Auto Title Settings"];
            foreach (SPListItem settingsItem in settingsList.Items)
            {
                foreach (GridViewRow row in uxGridDocumentLibLists.Rows)
                {
                    Label label = (Label)row.FindControl("labelcontrol");
                    System.Web.UI.WebControls.CheckBox checkBox = (System.Web.UI.WebControls.CheckBox)row.FindControl("checkboxcontrol");
                    //get list by id
                    string strListTitle = string.Empty;
                    foreach (SPList list in myWeb.Lists)
                    {
                        if ((list.BaseTemplate == SPListTemplateType.DocumentLibrary))
                        {
                            // The stored ID is text, so it is compared as a string without regard
                            // to case rather than parsed as a Guid.
                            if (list.ID.ToString().Equals(settingsItem["Document_Library_List_ID"].ToString(), StringComparison.CurrentCultureIgnoreCase))
                            {
                                strListTitle = list.Title;
                            }
                        }
                    }
                    // An item whose library is gone leaves strListTitle empty, so it matches no
                    // row with a non-empty label.
                    if (label.Text.Equals(strListTitle))
                    {
                        checkBox.Checked = true;
                    }
                }
            }

            // Attached on every request, because event subscriptions are not kept between
            // requests.
            uxSelectAllListItem.Click += new EventHandler(SelectAllListItems);
            uxDeselectAllListItem.Click += new EventHandler(DeselectAllListItems);
            uxCancel.Click += new EventHandler(CancelSettings);
            uxSave.Click += new EventHandler(saveChangedSettings);
            // Clicking either option checkbox runs the page's client function CallListItemClick
            // with the checkbox element.
            uxFileExtension.Attributes.Add("onClick", "CallListItemClick(this)");
            uxTitle.Attributes.Add("onClick", "CallListItemClick(this)");

            // The list setup and the grid build are done here.
            // documentLiblists_SelectedIndexChanged sets and clears the flag again on its own.
            myWeb.AllowUnsafeUpdates = false;

            if (!Page.IsPostBack)
            {
                // On first load the first library found is selected and its record shown. With no
                // libraries the page hides its buttons and panel and shows a red message instead.
                if (!strFirstListTitle.Equals(string.Empty))
                {
                    uxHiddenFieldCurrentDocumentLibrary.Value = strFirstListTitle;
                    documentLiblists_SelectedIndexChanged();
                }
                else
                {
                    uxHeaderTextDescription.Text = "No document libraries are there in the current web, Please create a document library to set Autotitle settings";
                    uxHeaderTextDescription.ForeColor = System.Drawing.Color.Red;
                    uxSelectAllListItem.Visible = false;
                    uxDeselectAllListItem.Visible = false;
                    uxDocLibSettingPanel.Visible = false;
                    uxSave.Visible = false;
                    uxCancel.Visible = false;
                }
            }
            else
            {
                // When Select All is in effect, or a library was clicked to leave it, the shared
                // form values are applied to every library's record on each postback.
                if (uxHiddenFieldCurrentDocumentLibrary.Value.Equals("SelectAll"))
                {
                    UpdateTemporaryListOnSelectAll();
                }
                else if (fIsLeavingSelectAll)
                {
                    UpdateTemporaryListOnSelectAll();
                    documentLiblists_SelectedIndexChanged();
                }
            }
        }
        
        /// <summary>
        /// Writes the current form into the store record of every library in the grid, ticked or
        /// not. Each row's title is mapped to a list ID by scanning the document libraries without
        /// regard to case. Libraries with no record are skipped here; UpdateOn_SelectAll is what
        /// adds their records.
        /// </summary>
        public void UpdateTemporaryListOnSelectAll()
        {
            string strActive = uxHiddenFieldStore.Value;
            foreach (GridViewRow row in uxGridDocumentLibLists.Rows)
            {
                Label label = (Label)row.FindControl("labelcontrol");
                System.Web.UI.WebControls.CheckBox checkBox = (System.Web.UI.WebControls.CheckBox)row.FindControl("checkboxcontrol");

                string strLabelText = label.Text;

                SPWeb myweb = SPContext.Current.Web;
                string strListId = string.Empty;
                foreach (SPList list in myweb.Lists)
                {
                    if ((list.BaseTemplate == SPListTemplateType.DocumentLibrary))
                    {
                        if (list.Title.Equals(strLabelText, StringComparison.CurrentCultureIgnoreCase))
                        {
                            strListId = list.ID.ToString();
                        }
                    }
                }

                // Every record begins with its list ID, so a hit gives the record start. If the ID
                // starts at 50 and the next terminator is at 250, strToReplace is the 200
                // characters from 50 to 249, and the terminator stays in place.
                int n = strActive.IndexOf(strListId, StringComparison.CurrentCulture);
                if (n != -1)
                {
                    int nEnd = strActive.IndexOf(TWO_DOCUMENTLIB_CONTENT_SEPARATOR, n);
                    string strToReplace = strActive.Substring(n, nEnd - n);

                    int nStart = strActive.IndexOf(ONE_DOCUMENTLIB_CONTENT_SEPARATOR, n);
                    string strTemp = strActive.Substring(n, nStart - n);

                    // Each text part defaults to the empty marker. It takes the form value only
                    // when its section checkbox is ticked and the box is not empty, so unticking a
                    // section turns all three of its parts back into markers.
                    string strPrefixText = NO_USR_ENTRY;
                    string strPrefixColumn = NO_USR_ENTRY;
                    string strPrefixPostText = NO_USR_ENTRY;
                    string strPostfixText = NO_USR_ENTRY;
                    string strPostfixColumn = NO_USR_ENTRY;
                    string strPostfixPostText = NO_USR_ENTRY;

                    if (uxPrefixText.Checked && !uxPrefix.Text.Equals(""))
                    {
                        strPrefixText = uxPrefix.Text;
                    }
                    // A DropDownList's Text is the selected item's value, so an empty value here
                    // means the placeholder is selected and no column was chosen.
                    if (uxPrefixText.Checked && !uxPrefixDropdown.Text.Equals(""))
                    {
                        strPrefixColumn = uxPrefixDropdown.SelectedValue;
                    }
                    if (uxPrefixText.Checked && !uxPrefixLast.Text.Equals(""))
                    {
                        strPrefixPostText = uxPrefixLast.Text;
                    }
                    if (uxPostfixText.Checked && !uxPostfix.Text.Equals(""))
                    {
                        strPostfixText = uxPostfix.Text;
                    }
                    if (uxPostfixText.Checked && !uxPostfixDropdown.Text.Equals(""))
                    {
                        strPostfixColumn = uxPostfixDropdown.SelectedValue;
                    }
                    if (uxPostfixText.Checked && !uxPostfixLast.Text.Equals(""))
                    {
                        strPostfixPostText = uxPostfixLast.Text;
                    }
                    // Rebuilt without a terminator, because the old terminator sits just after
                    // strToReplace and is kept. bool.ToString turns the flags into True or False.
                    string ReplWith = strListId + ONE_DOCUMENTLIB_CONTENT_SEPARATOR + uxFileExtension.Checked.ToString() + ONE_DOCUMENTLIB_CONTENT_SEPARATOR +
                    uxTitle.Checked.ToString() + ONE_DOCUMENTLIB_CONTENT_SEPARATOR + strPrefixText +
                    ONE_DOCUMENTLIB_CONTENT_SEPARATOR + strPrefixColumn + ONE_DOCUMENTLIB_CONTENT_SEPARATOR + strPrefixPostText +
                    ONE_DOCUMENTLIB_CONTENT_SEPARATOR + strPostfixText + ONE_DOCUMENTLIB_CONTENT_SEPARATOR + strPostfixColumn +
                    ONE_DOCUMENTLIB_CONTENT_SEPARATOR + strPostfixPostText;

                    // Replace acts on every occurrence of strToReplace in the store, not only the
                    // one found at n.
                    strActive = strActive.Replace(strToReplace, ReplWith);
                }
            }

            // Written back once, after every row is done, so the replacements of this pass land
            // together.
            uxHiddenFieldStore.Value = strActive;
        }

        /// <summary>
        /// Saves the form into the store record of the library named in the current-library field.
        /// It replaces that record if the store has one and appends a new one with its terminator
        /// if not. Callers must run it before they change that hidden field, or the edits land in
        /// the next library's record.
        /// </summary>
        public void UpdateTemporaryList()
        {
            string strActive = uxHiddenFieldStore.Value;
            string strLastActiveSelected = uxHiddenFieldCurrentDocumentLibrary.Value;

            SPWeb myweb = SPContext.Current.Web;
            string strLastActiveListId = string.Empty;
            foreach (SPList list in myweb.Lists)
            {
                if ((list.BaseTemplate == SPListTemplateType.DocumentLibrary) && list.Title.Equals(strLastActiveSelected, StringComparison.CurrentCultureIgnoreCase))
                {
                    strLastActiveListId = list.ID.ToString();
                }
            }

            // A title that no library has, such as one renamed meanwhile, has no record to update.
            if (strLastActiveListId.Equals(string.Empty))
            {
                return;
            }

            // Every record begins with its list ID, so a hit is the start of this library's
            // record.
            int n = strActive.IndexOf(strLastActiveListId, StringComparison.CurrentCulture);
            if (n != -1)
            {
                int nEnd = strActive.IndexOf(TWO_DOCUMENTLIB_CONTENT_SEPARATOR, n);
                string strToReplace = strActive.Substring(n, nEnd - n);

                int nStart = strActive.IndexOf(ONE_DOCUMENTLIB_CONTENT_SEPARATOR, n);
                string strTemp = strActive.Substring(n, nStart - n);

                string strPrefixText = NO_USR_ENTRY;
                string strPrefixColumn = NO_USR_ENTRY;
                string strPrefixPostText = NO_USR_ENTRY;
                string strPostfixText = NO_USR_ENTRY;
                string strPostfixColumn = NO_USR_ENTRY;
                string strPostfixPostText = NO_USR_ENTRY;

                if (uxPrefixText.Checked && !uxPrefix.Text.Equals(""))
                {
                    strPrefixText = uxPrefix.Text;
                }
                if (uxPrefixText.Checked && !uxPrefixDropdown.Text.Equals(""))
                {
                    strPrefixColumn = uxPrefixDropdown.SelectedValue;
                }
                if (uxPrefixText.Checked && !uxPrefixLast.Text.Equals(""))
                {
                    strPrefixPostText = uxPrefixLast.Text;
                }
                if (uxPostfixText.Checked && !uxPostfix.Text.Equals(""))
                {
                    strPostfixText = uxPostfix.Text;
                }
                if (uxPostfixText.Checked && !uxPostfixDropdown.Text.Equals(""))
                {
                    strPostfixColumn = uxPostfixDropdown.SelectedValue;
                }
                if (uxPostfixText.Checked && !uxPostfixLast.Text.Equals(""))
                {
                    strPostfixPostText = uxPostfixLast.Text;
                }

                // Same nine-field layout as the store. It has no trailing terminator, because the
                // old terminator stays just after the replaced text.
                string ReplWith = strLastActiveListId + ONE_DOCUMENTLIB_CONTENT_SEPARATOR + uxFileExtension.Checked.ToString() + ONE_DOCUMENTLIB_CONTENT_SEPARATOR +
                    uxTitle.Checked.ToString() + ONE_DOCUMENTLIB_CONTENT_SEPARATOR + strPrefixText +
                    ONE_DOCUMENTLIB_CONTENT_SEPARATOR + strPrefixColumn + ONE_DOCUMENTLIB_CONTENT_SEPARATOR + strPrefixPostText +
                    ONE_DOCUMENTLIB_CONTENT_SEPARATOR + strPostfixText + ONE_DOCUMENTLIB_CONTENT_SEPARATOR + strPostfixColumn +
                    ONE_DOCUMENTLIB_CONTENT_SEPARATOR + strPostfixPostText;

                strActive = strActive.Replace(strToReplace, ReplWith);
                uxHiddenFieldStore.Value = strActive;
            }
            else
            {
                // No record yet: the same values are appended, this time with a terminator, so the
                // store stays a run of terminated records.
                string strPrefixText = NO_USR_ENTRY;
                string strPrefixColumn = NO_USR_ENTRY;
                string strPrefixPostText = NO_USR_ENTRY;
                string strPostfixText = NO_USR_ENTRY;
                string strPostfixColumn = NO_USR_ENTRY;
                string strPostfixPostText = NO_USR_ENTRY;
                

                if (uxPrefixText.Checked && !uxPrefix.Text.Equals(""))
                {
                    strPrefixText = uxPrefix.Text;
                }
                // The placeholder item's value is empty, as in the replace branch above.
                if (uxPrefixText.Checked && !uxPrefixDropdown.Text.Equals(""))
                {
                    strPrefixColumn = uxPrefixDropdown.SelectedValue;
                }
                if (uxPrefixText.Checked && !uxPrefixLast.Text.Equals(""))
                {
                    strPrefixPostText = uxPrefixLast.Text;
                }
                if (uxPostfixText.Checked && !uxPostfix.Text.Equals(""))
                {
                    strPostfixText = uxPostfix.Text;
                }
                if (uxPostfixText.Checked && !uxPostfixDropdown.Text.Equals(""))
                {
                    strPostfixColumn = uxPostfixDropdown.SelectedValue;
                }
                if (uxPostfixText.Checked && !uxPostfixLast.Text.Equals(""))
                {
                    strPostfixPostText = uxPostfixLast.Text;
                }

                string ReplWith = strLastActiveListId + ONE_DOCUMENTLIB_CONTENT_SEPARATOR + uxFileExtension.Checked.ToString() + ONE_DOCUMENTLIB_CONTENT_SEPARATOR +
                uxTitle.Checked.ToString() + ONE_DOCUMENTLIB_CONTENT_SEPARATOR + strPrefixText +
                ONE_DOCUMENTLIB_CONTENT_SEPARATOR + strPrefixColumn + ONE_DOCUMENTLIB_CONTENT_SEPARATOR + strPrefixPostText +
                ONE_DOCUMENTLIB_CONTENT_SEPARATOR + strPostfixText + ONE_DOCUMENTLIB_CONTENT_SEPARATOR + strPostfixColumn +
                ONE_DOCUMENTLIB_CONTENT_SEPARATOR + strPostfixPostText +
                TWO_DOCUMENTLIB_CONTENT_SEPARATOR;

                strActive += ReplWith;
                uxHiddenFieldStore.Value = strActive;
            }
        }

        /// <summary>
        /// Saves the store to the settings list and keeps event receivers in step with the ticks.
        /// In order, it collects the IDs of ticked libraries and of items saved before, adds or
        /// updates an item for each record in the store, adds or removes receivers for each item,
        /// deletes the items of unticked libraries and rebuilds the store from the list. Receivers
        /// must be handled before the deletions, while the items still exist to be walked.
        /// </summary>
        public void UpdateCustomList()
        {
            string strActive = uxHiddenFieldStore.Value;

            SPWeb myWeb = SPContext.Current.Web;

            SPList settingsList = myWeb.Lists["XStream Document Auto Title Settings"];

            // Counting first sizes the array, which gets one spare slot. Later loops stop at
            // Length - 1, so the spare is never read: 3 ticked rows give an array of 4 and loops
            // over indexes 0 to 2.
            int checkedCount = 0;
            foreach (GridViewRow row in uxGridDocumentLibLists.Rows)
            {
                System.Web.UI.WebControls.CheckBox checkBox = (System.Web.UI.WebControls.CheckBox)row.FindControl("checkboxcontrol");
                if (checkBox.Checked)
                {
                    checkedCount++;
                }
            }

            string[] strCheckedCustomListId = new string[checkedCount + 1];
            int checkedIndex = 0;
            foreach (GridViewRow row in uxGridDocumentLibLists.Rows)
            {
                Label label = (Label)row.FindControl("labelcontrol");
                System.Web.UI.WebControls.CheckBox checkBox = (System.Web.UI.WebControls.CheckBox)row.FindControl("checkboxcontrol");
                if (checkBox.Checked)
                {
                    string strListId = string.Empty;
                    try
                    {
                        foreach (SPList list in myWeb.Lists)
                        {
                            if ((list.BaseTemplate == SPListTemplateType.DocumentLibrary) && list.Title.Equals(label.Text, StringComparison.CurrentCultureIgnoreCase))
                            {
                                strListId = list.ID.ToString();
                            }
                        }
                    }
                    catch (Exception ex)
                    {

                    }
                    // A ticked row whose title matches no document library adds no ID.
                    if (!strListId.Equals(string.Empty))
                    {
                        strCheckedCustomListId[checkedIndex] = strListId;
                        checkedIndex++;
                    }
                }
            }

            //get count of items
            int count = settingsList.Items.Count;
            // A snapshot of the IDs saved before this Save. A ticked library whose ID is missing
            // here is new and gets its receivers below.
            string[] strStoredListId = new string[count + 1];
            int k = 0;
            foreach (SPListItem settingsItem in settingsList.Items)
            {
                strStoredListId[k] = settingsItem["Document_Library_List_ID"].ToString();
                k++;
            }
            int nRecordStart = 0;
            bool fIsDone = false;

            // Walks the store record by record. nRecordStart is always the start of a record, meaning
            // the first character of its list ID.
            while (strActive.IndexOf(TWO_DOCUMENTLIB_CONTENT_SEPARATOR, nRecordStart) != -1 && !fIsDone)
            {
                // Each field starts LENGTH_OF_SEPARATOR characters after the separator before it.
                // If the 36-character ID is followed by a separator at 36, the flag starts at 45.
                // With the next separator at 49, the flag is the 4 characters from 45 to 48, which
                // read True.
                int nCurrentEnd = strActive.IndexOf(TWO_DOCUMENTLIB_CONTENT_SEPARATOR, nRecordStart);
                string strCurrentText = strActive.Substring(nRecordStart, nCurrentEnd - nRecordStart);

                int nCurrentEndListId = strActive.IndexOf(ONE_DOCUMENTLIB_CONTENT_SEPARATOR, nRecordStart);
                string strCurrentListId = strActive.Substring(nRecordStart, nCurrentEndListId - nRecordStart);

                // Each search starts one past the separator just found, so the same separator is
                // not found again.
                int nCurrentEndFileExtScope = strActive.IndexOf(ONE_DOCUMENTLIB_CONTENT_SEPARATOR, nCurrentEndListId + 1);
                string strCurrentFileExtScope = strActive.Substring(nCurrentEndListId + LENGTH_OF_SEPARATOR, nCurrentEndFileExtScope - nCurrentEndListId - LENGTH_OF_SEPARATOR);

                int nCurrentEndTitleScope = strActive.IndexOf(ONE_DOCUMENTLIB_CONTENT_SEPARATOR, nCurrentEndFileExtScope + 1);
                string strCurrentTitleScope = strActive.Substring(nCurrentEndFileExtScope + LENGTH_OF_SEPARATOR, nCurrentEndTitleScope - nCurrentEndFileExtScope - LENGTH_OF_SEPARATOR);

                int nCurrentEndPrefixText = strActive.IndexOf(ONE_DOCUMENTLIB_CONTENT_SEPARATOR, nCurrentEndTitleScope + 1);
                string strCurrentPrefixText = strActive.Substring(nCurrentEndTitleScope + LENGTH_OF_SEPARATOR, nCurrentEndPrefixText - nCurrentEndTitleScope - LENGTH_OF_SEPARATOR);

                int nCurrentEndPrefixColumn = strActive.IndexOf(ONE_DOCUMENTLIB_CONTENT_SEPARATOR, nCurrentEndPrefixText + 1);
                string strCurrentPrefixColumn = strActive.Substring(nCurrentEndPrefixText + LENGTH_OF_SEPARATOR, nCurrentEndPrefixColumn - nCurrentEndPrefixText - LENGTH_OF_SEPARATOR);

                int nCurrentEndPrefixPostText = strActive.IndexOf(ONE_DOCUMENTLIB_CONTENT_SEPARATOR, nCurrentEndPrefixColumn + 1);
                string strCurrentPrefixPostText = strActive.Substring(nCurrentEndPrefixColumn + LENGTH_OF_SEPARATOR, nCurrentEndPrefixPostText - nCurrentEndPrefixColumn - LENGTH_OF_SEPARATOR);

                int nCurrentEndPostfixText = strActive.IndexOf(ONE_DOCUMENTLIB_CONTENT_SEPARATOR, nCurrentEndPrefixPostText + 1);
                string strCurrentPostfixText = strActive.Substring(nCurrentEndPrefixPostText + LENGTH_OF_SEPARATOR, nCurrentEndPostfixText - nCurrentEndPrefixPostText - LENGTH_OF_SEPARATOR);
                
                int nCurrentEndPostfixColumn = strActive.IndexOf(ONE_DOCUMENTLIB_CONTENT_SEPARATOR, nCurrentEndPostfixText + 1);
                string strCurrentPostfixColumn = strActive.Substring(nCurrentEndPostfixText + LENGTH_OF_SEPARATOR, nCurrentEndPostfixColumn - nCurrentEndPostfixText - LENGTH_OF_SEPARATOR);

                int nCurrentEndPostfixPostText = strActive.IndexOf(ONE_DOCUMENTLIB_CONTENT_SEPARATOR, nCurrentEndPostfixColumn + 1);
                // The last field ends at the record terminator found above, not at a separator.
                string strCurrentPostfixPostText = strActive.Substring(nCurrentEndPostfixColumn + LENGTH_OF_SEPARATOR, nCurrentEnd - nCurrentEndPostfixColumn - LENGTH_OF_SEPARATOR);

                // Looks up the saved item by ID with a CAML query. SecurityElement.Escape encodes
                // XML special characters so the value fits inside the query text.
                SPQuery q = new SPQuery();
                q.Query = "<Where><Eq><FieldRef Name='Document_Library_List_ID' /><Value Type='Text'>" + System.Security.SecurityElement.Escape(strCurrentListId) + "</Value></Eq></Where>";
                SPListItemCollection foundItems = settingsList.GetItems(q);
                // One match is updated and no match gets a new item. When more than one item has
                // this ID, none of them is changed.
                if (foundItems.Count == 1)
                {
                    SPListItem settingsItem = foundItems[0];
                    // The flag text is compared to true without regard to case, so both True from
                    // bool.ToString and the true written by UpdateOn_SelectAll count as set. Any
                    // other text counts as unset.
                    if (strCurrentFileExtScope.Equals("true", StringComparison.CurrentCultureIgnoreCase))
                    {
                        settingsItem["Exclude_File_Extension"] = true;
                    }
                    else
                    {
                        settingsItem["Exclude_File_Extension"] = false;
                    }
                    if (strCurrentTitleScope.Equals("true", StringComparison.CurrentCultureIgnoreCase))
                    {
                        settingsItem["Always_Set_Title"] = true;
                    }
                    else
                    {
                        settingsItem["Always_Set_Title"] = false;
                    }
                    // The six text parts are stored just as they appear in the store, empty
                    // markers included.
                    settingsItem["Prefix_Text"] = strCurrentPrefixText;
                    settingsItem["Prefix_List_Column"] = strCurrentPrefixColumn;
                    settingsItem["Prefix_Post_Text"] = strCurrentPrefixPostText;
                    settingsItem["Postfix_Text"] = strCurrentPostfixText;
                    settingsItem["Postfix_List_Column"] = strCurrentPostfixColumn;
                    settingsItem["Postfix_Post_Text"] = strCurrentPostfixPostText;
                    settingsItem.Update();
                }
                else if (foundItems.Count == 0)
                {
                    // The record's library has no item yet, so a new one is created with the ID
                    // and every field from the record.
                    SPListItem settingsItem = settingsList.Items.Add();
                    settingsItem["Document_Library_List_ID"] = strCurrentListId;
                    if (strCurrentFileExtScope.Equals("true", StringComparison.CurrentCultureIgnoreCase))
                    {
                        settingsItem["Exclude_File_Extension"] = true;
                    }
                    else
                    {
                        settingsItem["Exclude_File_Extension"] = false;
                    }
                    if (strCurrentTitleScope.Equals("true", StringComparison.CurrentCultureIgnoreCase))
                    {
                        settingsItem["Always_Set_Title"] = true;
                    }
                    else
                    {
                        settingsItem["Always_Set_Title"] = false;
                    }
                    settingsItem["Prefix_Text"] = strCurrentPrefixText;
                    settingsItem["Prefix_List_Column"] = strCurrentPrefixColumn;
                    settingsItem["Prefix_Post_Text"] = strCurrentPrefixPostText;
                    settingsItem["Postfix_Text"] = strCurrentPostfixText;
                    settingsItem["Postfix_List_Column"] = strCurrentPostfixColumn;
                    settingsItem["Postfix_Post_Text"] = strCurrentPostfixPostText;
                    settingsItem.Update();
                }
                // Moves past this record's terminator to the start of the next record. If the last
                // record's terminator is at 509, nRecordStart becomes 518, the length of the
                // store. The next IndexOf then returns -1 and the while loop ends.
                nRecordStart = strActive.IndexOf(TWO_DOCUMENTLIB_CONTENT_SEPARATOR, nRecordStart + LENGTH_OF_SEPARATOR) + LENGTH_OF_SEPARATOR;
                if (nRecordStart == -1)
                {
                    fIsDone = true;
                }
            }

            // Each saved item is checked against the ticked IDs and the earlier saved IDs. Lists
            // indexed by Guid throws when no list has that ID, and the catch then moves on to the
            // next item.
            foreach (SPListItem settingsItem in settingsList.Items)
            {
                try 
                { 
                    string strCurrItemID = settingsItem["Document_Library_List_ID"].ToString();
                    SPList library = myWeb.Lists[new Guid(strCurrItemID)];

                    int nCountCheckedId = 0;
                    for (int i = 0; i < strCheckedCustomListId.Length - 1; i++)
                    {
                        if (strCheckedCustomListId[i].Equals(strCurrItemID))
                        {
                            nCountCheckedId++;
                        }
                    }

                    int nCountStoredId = 0;
                    for (int i = 0; i < strStoredListId.Length - 1; i++)
                    {
                        if (strStoredListId[i].Equals(strCurrItemID))
                        {
                            nCountStoredId++;
                        }
                    }

                    // With no ticked rows the array holds only its spare slot, Length 1, and the
                    // store is cleared. Update_Hidden_Settings_Store rebuilds it at the end of
                    // this method.
                    if (strCheckedCustomListId.Length == 1)
                    {
                        uxHiddenFieldStore.Value = "";
                    }

                    // A library that is not ticked loses every receiver from this
                    // assembly. The loop runs backwards because Delete removes entries and shifts
                    // the indexes after them.
                    if (nCountCheckedId == 0)
                    {
                        //Remove the event receivers
                        for (int i = library.EventReceivers.Count - 1; i >= 0; --i)
                        {
                            // Receivers are matched on the full strong name. It must stay
                            // identical to the one written below.
                            if (library.EventReceivers[i].Assembly == "ElnoVik.DocumentAutoTitle, Version=1.00.01.00, Culture=neutral, PublicKeyToken=36de670b0b7790cc")
                            {
                                library.EventReceivers[i].Delete();
                            }
                        }
                    }
                    // A ticked library that had a settings item before this save has its receivers
                    // already.
                    else if (nCountStoredId == 0)
                    {
                        //Add the event receivers..
                        SPEventReceiverDefinition addedDefinition = library.EventReceivers.Add();
                        // Two synchronous receivers are added, one for ItemAdded and one for
                        // ItemUpdated, both using the same class. SequenceNumber 1000 sets their
                        // place in the order of the library's receivers.
                        addedDefinition.Assembly = "ElnoVik.DocumentAutoTitle, Version=1.00.01.00, Culture=neutral, PublicKeyToken=36de670b0b7790cc";
                        addedDefinition.Class = "ElnoVik.DocumentAutoTitle.ItemAddedorUpdated.ItemAddedorUpdated";
                        addedDefinition.Name = "XSDocumentAutoTitleEventReceiverAdded";
                        addedDefinition.Type = SPEventReceiverType.ItemAdded;
                        addedDefinition.SequenceNumber = 1000;
                        addedDefinition.Synchronization = SPEventReceiverSynchronization.Synchronous;
                        addedDefinition.Update();

                        SPEventReceiverDefinition updatedDefinition = library.EventReceivers.Add();
                        updatedDefinition.Assembly = "ElnoVik.DocumentAutoTitle, Version=1.00.01.00, Culture=neutral, PublicKeyToken=36de670b0b7790cc";
                        updatedDefinition.Class = "ElnoVik.DocumentAutoTitle.ItemAddedorUpdated.ItemAddedorUpdated";
                        updatedDefinition.Name = "XSDocumentAutoTitleEventReceiverUpdated";
                        updatedDefinition.Type = SPEventReceiverType.ItemUpdated;
                        updatedDefinition.SequenceNumber = 1000;
                        updatedDefinition.Synchronization = SPEventReceiverSynchronization.Synchronous;
                        updatedDefinition.Update();
                    }
                }
                catch(Exception ex)
                { 

                }
            }
            {
                // Deletes the items of unticked libraries. After Delete(i) the later items move
                // down one index, so i steps back and the count shrinks to visit the moved item.
                // With 3 items and item 0 deleted, the next pass reads index 0 again, which is the
                // old item 1.
                SPListItemCollection itemsToRemove = settingsList.Items;
                int itemCount = itemsToRemove.Count;
                for (int i = 0; i < itemCount; i++)
                {
                    SPListItem itemToRemove = itemsToRemove[i];
                    int nCountCheckedId = 0;
                    for (int j = 0; j < strCheckedCustomListId.Length - 1; j++)
                    {
                        if (strCheckedCustomListId[j].Equals(itemToRemove["Document_Library_List_ID"].ToString()))
                        {
                            nCountCheckedId++;
                        }
                    }
                    if (nCountCheckedId == 0)
                    {
                        itemsToRemove.Delete(i);
                        i--;
                        itemCount--;
                    }
                }

                // The store is rebuilt from the list afterwards, so the page shows exactly what
                // was saved.
                settingsList.Update();

                Update_Hidden_Settings_Store();
            }
        }

        /// <summary>
        /// Rebuilds the store from the settings list in the same record layout as the first load.
        /// Unless Select All is active, it then reloads the current library's record into the form.
        /// </summary>
        public void Update_Hidden_Settings_Store()
        {
            SPWeb myWeb = SPContext.Current.Web;

            SPList settingsList = myWeb.Lists["XStream Document Auto Title Settings"];

            _contentOnCustomList = "";
            string s = "";

            foreach (SPListItem settingsItem in settingsList.Items)
            {
                s += settingsItem["Document_Library_List_ID"].ToString() + ONE_DOCUMENTLIB_CONTENT_SEPARATOR +
                    settingsItem["Exclude_File_Extension"].ToString() + ONE_DOCUMENTLIB_CONTENT_SEPARATOR +
                    settingsItem["Always_Set_Title"].ToString() + ONE_DOCUMENTLIB_CONTENT_SEPARATOR +
                    settingsItem["Prefix_Text"].ToString() + ONE_DOCUMENTLIB_CONTENT_SEPARATOR +
                    settingsItem["Prefix_List_Column"].ToString() + ONE_DOCUMENTLIB_CONTENT_SEPARATOR +
                    settingsItem["Prefix_Post_Text"].ToString() + ONE_DOCUMENTLIB_CONTENT_SEPARATOR +
                    settingsItem["Postfix_Text"].ToString() + ONE_DOCUMENTLIB_CONTENT_SEPARATOR +
                    settingsItem["Postfix_List_Column"].ToString() + ONE_DOCUMENTLIB_CONTENT_SEPARATOR +
                    settingsItem["Postfix_Post_Text"].ToString() + TWO_DOCUMENTLIB_CONTENT_SEPARATOR;
            }

            uxHiddenFieldStore.Value = s;

            if (!uxHiddenFieldCurrentDocumentLibrary.Value.Equals("SelectAll"))
            {
                documentLiblists_SelectedIndexChanged();
            }
        }

        /// <summary>
        /// Gives every grid library that has no record in the store a default record and leaves
        /// existing records alone. A default record has both flags set to false and all six text
        /// parts set to the empty marker, followed by its terminator. It then clears the form, so
        /// the Select All view starts blank.
        /// </summary>
        public void UpdateOn_SelectAll()
        {
            string strActive = uxHiddenFieldStore.Value;

            foreach (GridViewRow row in uxGridDocumentLibLists.Rows)
            {
                Label label = (Label)row.FindControl("labelcontrol");
                System.Web.UI.WebControls.CheckBox checkBox = (System.Web.UI.WebControls.CheckBox)row.FindControl("checkboxcontrol");

                string strLabelText = label.Text;
                
                SPWeb myweb = SPContext.Current.Web;
                string strListId = string.Empty;
                foreach (SPList list in myweb.Lists)
                {
                    if ((list.BaseTemplate == SPListTemplateType.DocumentLibrary) && list.Title.Equals(strLabelText, StringComparison.CurrentCultureIgnoreCase))
                    {
                        strListId = list.ID.ToString();
                    }
                }

                // A row whose title maps to no library keeps strListId empty. IndexOf of an empty
                // string returns 0, so no record is added for that row.
                int n = strActive.IndexOf(strListId, StringComparison.CurrentCulture);
                if (n == -1)
                {
                    string strPrefixText = NO_USR_ENTRY;
                    string strPrefixColumn = NO_USR_ENTRY;
                    string strPrefixPostText = NO_USR_ENTRY;
                    string strPostfixText = NO_USR_ENTRY;
                    string strPostfixColumn = NO_USR_ENTRY;
                    string strPostfixPostText = NO_USR_ENTRY;

                    // Lower-case false here and False from bool.ToString elsewhere both mean
                    // unset, because every reader compares without regard to case.
                    string ReplWith = strListId + ONE_DOCUMENTLIB_CONTENT_SEPARATOR + "false" + ONE_DOCUMENTLIB_CONTENT_SEPARATOR +
                    "false" + ONE_DOCUMENTLIB_CONTENT_SEPARATOR + strPrefixText +
                    ONE_DOCUMENTLIB_CONTENT_SEPARATOR + strPrefixColumn + ONE_DOCUMENTLIB_CONTENT_SEPARATOR + strPrefixPostText +
                    ONE_DOCUMENTLIB_CONTENT_SEPARATOR + strPostfixText + ONE_DOCUMENTLIB_CONTENT_SEPARATOR + strPostfixColumn +
                    ONE_DOCUMENTLIB_CONTENT_SEPARATOR + strPostfixPostText +
                    TWO_DOCUMENTLIB_CONTENT_SEPARATOR;

                    strActive += ReplWith;

                }
            }

            uxHiddenFieldStore.Value = strActive;
            // The form is blank when Select All starts. Page_Load spreads whatever the user then
            // enters to every record on each later postback.
            uxFileExtension.Checked = false;
            uxTitle.Checked = false;

            uxPrefixText.Checked = false;
            uxPostfixText.Checked = false;

            uxPrefix.Text = "";
            uxPrefixDropdown.SelectedValue = "";
            uxPrefixLast.Text = "";
            uxPostfix.Text = "";
            uxPostfixDropdown.SelectedValue = "";
            uxPostfixLast.Text = "";
        }
        /// <summary>
        /// Loads the store record of the library named in the current-library field into the form,
        /// and fills the two column dropdowns when they are empty. It is called directly by
        /// Page_Load, Update_Hidden_Settings_Store and the Select All handling, not through an
        /// event.
        /// </summary>
        private void documentLiblists_SelectedIndexChanged()
        {
            uxCurrentDocLibName.Text = uxHiddenFieldCurrentDocumentLibrary.Value;
            uxCurrentDocLibName.ForeColor = System.Drawing.Color.Black;

            string strActive = uxHiddenFieldStore.Value;
            string strLastActiveSelected = uxHiddenFieldCurrentDocumentLibrary.Value;

            SPWeb myweb = SPContext.Current.Web;
            string strLastActiveListId = string.Empty;
            foreach (SPList list in myweb.Lists)
            {
                if ((list.BaseTemplate == SPListTemplateType.DocumentLibrary) && list.Title.Equals(strLastActiveSelected, StringComparison.CurrentCultureIgnoreCase))
                {
                    strLastActiveListId = list.ID.ToString();
                }
            }

            myweb.AllowUnsafeUpdates = true;
            bool fIsFirst = true;

            // Filled only while a dropdown is empty. A later call that finds items already present
            // does not rebuild them for the newly chosen library.
            if (uxPostfixDropdown.Items.Count == 0 || uxPrefixDropdown.Items.Count == 0)
            {
                foreach (SPList list in myweb.Lists)
                {
                    if ((list.BaseTemplate == SPListTemplateType.DocumentLibrary) && list.Title.Equals(strLastActiveSelected, StringComparison.CurrentCultureIgnoreCase))
                    {
                        // The placeholder goes in once, ahead of the columns.
                        if (fIsFirst)
                        {
                            fIsFirst = false;
                            // The placeholder's value is empty. Setting SelectedValue to "", as
                            // UpdateOn_SelectAll and this method do, selects it.
                            ListItem listItemPrefixNA = new ListItem("Select a list column", "");
                            uxPrefixDropdown.Items.Add(listItemPrefixNA);

                            ListItem listItemPostfixNA = new ListItem("Select a list column", "");
                            uxPostfixDropdown.Items.Add(listItemPostfixNA);
                        }

                        foreach (SPField field in list.Fields)
                        {
                            // Only built-in fields that are visible, are not Title, and have one
                            // of the listed types are offered. The option text is the field's
                            // title plus its authoring info. The value is the internal name, and
                            // that is what a record stores as the prefix or postfix column.
                            if (SPBuiltInFieldId.Contains(field.Id))
                            {
                                if (!field.Hidden)
                                {
                                    if (!field.InternalName.Equals("Title", StringComparison.CurrentCultureIgnoreCase))
                                    {
                                        if (field.Type == SPFieldType.Text || field.Type == SPFieldType.Choice || field.Type == SPFieldType.Number || field.Type == SPFieldType.Currency || field.Type == SPFieldType.DateTime || field.Type == SPFieldType.Boolean || field.Type == SPFieldType.Calculated || field.Type == SPFieldType.Note)
                                        {
                                            ListItem listItemPrefix = new ListItem(field.Title + field.AuthoringInfo, field.InternalName);
                                            listItemPrefix.Attributes.Add("title", listItemPrefix.Text); 
                                            uxPrefixDropdown.Items.Add(listItemPrefix);

                                            ListItem listItemPostfix = new ListItem(field.Title + field.AuthoringInfo, field.InternalName);
                                            listItemPostfix.Attributes.Add("title", listItemPostfix.Text); 
                                            uxPostfixDropdown.Items.Add(listItemPostfix);
                                        }
                                    }
                                }
                            }

                        }
                    }
                }
            }

            // An empty ID is checked first, because IndexOf with an empty string returns 0 and
            // would read the first record in the store.
            int n = strLastActiveListId.Equals(string.Empty) ? -1 : strActive.IndexOf(strLastActiveListId, StringComparison.CurrentCulture);
            // A library with no record in the store, or a title that no library has, shows all
            // options off and all fields blank.
            if (n == -1)
            {

                uxFileExtension.Checked = false;
                uxTitle.Checked = false;

                uxPrefixText.Checked = false;
                uxPostfixText.Checked = false;

                uxPrefix.Text = "";
                uxPrefixDropdown.SelectedValue = "";
                uxPrefixLast.Text = "";
                uxPostfix.Text = "";
                uxPostfixDropdown.SelectedValue = "";
                uxPostfixLast.Text = "";
            }
            else
            {
                // Parses the nine fields the same way UpdateCustomList does. The last field ends
                // at the record terminator.
                int nEnd = strActive.IndexOf(TWO_DOCUMENTLIB_CONTENT_SEPARATOR, n);
                string strToReplace = strActive.Substring(n, nEnd - n);

                int nStart = strActive.IndexOf(ONE_DOCUMENTLIB_CONTENT_SEPARATOR, n);
                string strTemp = strActive.Substring(n, nStart - n);

                int nStartFileExtn = strActive.IndexOf(ONE_DOCUMENTLIB_CONTENT_SEPARATOR, nStart + 1);
                string strFileExtnScoping = strActive.Substring(nStart + LENGTH_OF_SEPARATOR, nStartFileExtn - nStart - LENGTH_OF_SEPARATOR);

                int nStartSetTitle = strActive.IndexOf(ONE_DOCUMENTLIB_CONTENT_SEPARATOR, nStartFileExtn + 1);
                string strSetTitleScoping = strActive.Substring(nStartFileExtn + LENGTH_OF_SEPARATOR, nStartSetTitle - nStartFileExtn - LENGTH_OF_SEPARATOR);

                int nStartPrefixText = strActive.IndexOf(ONE_DOCUMENTLIB_CONTENT_SEPARATOR, nStartSetTitle + 1);
                string strPrefixText = strActive.Substring(nStartSetTitle + LENGTH_OF_SEPARATOR, nStartPrefixText - nStartSetTitle - LENGTH_OF_SEPARATOR);

                int nStartPrefixcolumn = strActive.IndexOf(ONE_DOCUMENTLIB_CONTENT_SEPARATOR, nStartPrefixText + 1);
                string strPrefixcolumn = strActive.Substring(nStartPrefixText + LENGTH_OF_SEPARATOR, nStartPrefixcolumn - nStartPrefixText - LENGTH_OF_SEPARATOR);
                
                int nStartPrefixPostText = strActive.IndexOf(ONE_DOCUMENTLIB_CONTENT_SEPARATOR, nStartPrefixcolumn + 1);
                string strPrefixPostText= strActive.Substring(nStartPrefixcolumn + LENGTH_OF_SEPARATOR, nStartPrefixPostText - nStartPrefixcolumn - LENGTH_OF_SEPARATOR);
                int nStartPostfixText = strActive.IndexOf(ONE_DOCUMENTLIB_CONTENT_SEPARATOR, nStartPrefixPostText + 1);
                string strPostfixText = strActive.Substring(nStartPrefixPostText + LENGTH_OF_SEPARATOR, nStartPostfixText - nStartPrefixPostText - LENGTH_OF_SEPARATOR);

                int nStartPostfixColumn = strActive.IndexOf(ONE_DOCUMENTLIB_CONTENT_SEPARATOR, nStartPostfixText + 1);
                string strPostfixColumn = strActive.Substring(nStartPostfixText + LENGTH_OF_SEPARATOR, nStartPostfixColumn - nStartPostfixText - LENGTH_OF_SEPARATOR);


                int nStartPostfixPostText = strActive.IndexOf(ONE_DOCUMENTLIB_CONTENT_SEPARATOR, nStartPostfixColumn + 1);
                string strPostfixPostText = strActive.Substring(nStartPostfixColumn + LENGTH_OF_SEPARATOR, nEnd - nStartPostfixColumn - LENGTH_OF_SEPARATOR);

                // True in any letter case ticks the box; any other text leaves it unticked.
                if (strFileExtnScoping.Equals("true", StringComparison.CurrentCultureIgnoreCase))
                {
                    uxFileExtension.Checked = true;
                }
                else
                {
                    uxFileExtension.Checked = false;
                }

                if (strSetTitleScoping.Equals("true", StringComparison.CurrentCultureIgnoreCase))
                {
                    uxTitle.Checked = true;
                }
                else
                {
                    uxTitle.Checked = false;
                }

                // A section counts as enabled when any of its three parts holds a real value, that
                // is, anything other than the empty marker.
                if ((strPrefixText.Equals(NO_USR_ENTRY)) && (strPrefixcolumn.Equals(NO_USR_ENTRY)) && (strPrefixPostText.Equals(NO_USR_ENTRY)))
                {
                    uxPrefixText.Checked = false;
                }
                else
                {
                    uxPrefixText.Checked = true;
                }
                // Each marker becomes an empty box, and each real value is shown as it is.
                if (strPrefixText.Equals(NO_USR_ENTRY))
                {
                    uxPrefix.Text = "";
                }
                else
                {
                    uxPrefix.Text = strPrefixText;
                }
                // A dropdown with no stored column falls back to the empty-valued placeholder.
                if (!strPrefixcolumn.Equals(NO_USR_ENTRY))
                {
                    uxPrefixDropdown.SelectedValue = strPrefixcolumn;
                }
                else
                {
                    uxPrefixDropdown.SelectedValue = "";
                }
                if (!strPrefixPostText.Equals(NO_USR_ENTRY))
                {
                    uxPrefixLast.Text = strPrefixPostText;
                }
                else
                {
                    uxPrefixLast.Text = "";
                }

                // The postfix section follows the same rules as the prefix section above.
                if ((strPostfixText.Equals(NO_USR_ENTRY)) && (strPostfixColumn.Equals(NO_USR_ENTRY)) && (strPostfixPostText.Equals(NO_USR_ENTRY)))
                {
                    uxPostfixText.Checked = false;
                }
                else
                {
                    uxPostfixText.Checked = true;
                }
                if (strPostfixText.Equals(NO_USR_ENTRY))
                {
                    uxPostfix.Text = "";
                }
                else
                {
                    uxPostfix.Text = strPostfixText;
                }
                if (!strPostfixColumn.Equals(NO_USR_ENTRY))
                {
                    uxPostfixDropdown.SelectedValue = strPostfixColumn;
                }
                else
                {
                    uxPostfixDropdown.SelectedValue = "";
                }
                if (!strPostfixPostText.Equals(NO_USR_ENTRY))
                {
                    uxPostfixLast.Text = strPostfixPostText;
                }
                else
                {
                    uxPostfixLast.Text = "";
                }
            }
            // Turned off here after the dropdowns and the form are filled.
            myweb.AllowUnsafeUpdates = false;
        }


        /// <summary>
        /// The current library's pending edits are saved first. Afterwards every library gets a
        /// record and every row is ticked. The page then switches into the Select All mode that
        /// Page_Load checks.
        /// </summary>
        public void SelectAllListItems(object sender, EventArgs eArgs)
        {
            if (!uxHiddenFieldCurrentDocumentLibrary.Value.Equals("") && !uxHiddenFieldCurrentDocumentLibrary.Value.Equals("SelectAll"))
            {
                UpdateTemporaryList();
            }
            
            UpdateOn_SelectAll();

            foreach (GridViewRow row in uxGridDocumentLibLists.Rows)
            {
                System.Web.UI.WebControls.CheckBox checkBox = (System.Web.UI.WebControls.CheckBox)row.FindControl("checkboxcontrol");
                // Ticks are set on the server controls, and UpdateCustomList reads them on Save.
                // No list item is written until then.
                checkBox.Checked = true;
            }

            uxHiddenFieldCurrentDocumentLibrary.Value = "SelectAll";
            uxCurrentDocLibName.Text = "(All document libraries)";
            uxCurrentDocLibName.ForeColor = System.Drawing.Color.Red;
        }

        /// <summary>
        /// Saves the form first: to every record under Select All, or to the current library's
        /// record otherwise. Then it unticks every row. Records stay in the store, and the
        /// current-library field is not changed; the unticked libraries lose their items and
        /// receivers only on the next Save.
        /// </summary>
        public void DeselectAllListItems(object sender, EventArgs eArgs)
        {
            if (uxHiddenFieldCurrentDocumentLibrary.Value.Equals("SelectAll"))
            {
                UpdateTemporaryListOnSelectAll();
            }
            else if (!uxHiddenFieldCurrentDocumentLibrary.Value.Equals(""))
            {
                UpdateTemporaryList();
            }

            foreach (GridViewRow row in uxGridDocumentLibLists.Rows)
            {
                System.Web.UI.WebControls.CheckBox checkBox = (System.Web.UI.WebControls.CheckBox)row.FindControl("checkboxcontrol");
                checkBox.Checked = false;
            }
        }

        /// <summary>
        /// Sends the browser to the site collection's settings page under _layouts, built from the
        /// site URL. Nothing in the store is saved, so unsaved edits are dropped.
        /// </summary>
        public void CancelSettings(object sender, EventArgs eArgs)
        {
            Microsoft.SharePoint.SPSite mySite = SPContext.Current.Site;
            string siteUrl = mySite.Url;
            this.Response.Redirect(siteUrl + "/_layouts/settings.aspx");
        }

        /// <summary>
        /// Folds the shown form into the current record, writes everything to the list, then
        /// registers a startup script that shows an alert when the page comes back. In Select All
        /// mode Page_Load has already spread the form to every record on this request, so only the
        /// single-library case needs folding here.
        /// </summary>
        public void saveChangedSettings(object sender, EventArgs eArgs)
        {
            if (!uxHiddenFieldCurrentDocumentLibrary.Value.Equals("") && !uxHiddenFieldCurrentDocumentLibrary.Value.Equals("SelectAll"))
            {
                UpdateTemporaryList();
            }

            UpdateCustomList();

            string alertScript = "alert('Changes saved.');";
            // The script is registered under the key ButtonAlert with the Page type, and
            // ClientScript emits a given type and key pair only once per page.
            Page.ClientScript.RegisterStartupScript(typeof(Page), "ButtonAlert", alertScript, true);
        }
    }
}
