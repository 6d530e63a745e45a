/*
 * Builds the cell contents for GridView template columns: one template adds a checkbox and the
 * other a bold, full-width label, and both get client-side mouse-over and mouse-out handlers. When
 * the cell binds, each template reads one column from the row's DataRowView and adds a click
 * handler that passes that value, JavaScript-encoded, to a page script function. Each template
 * instance keeps its most recently created control in a field, and its DataBinding handler works
 * on that control.
 */
using System;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.Administration;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;



using System.Security.Cryptography;
using System.Security.Permissions;

using System.Web.UI.WebControls.WebParts;

using JavaScriptSerializer = System.Web.Script.Serialization.JavaScriptSerializer;
using System.Data;


using System.Xml.XPath;
using System.Xml.Xsl;

using System.Security.Principal;

using System.Web.UI.HtmlControls;

using System.Runtime.CompilerServices;









using System.Net.Mail;







namespace ElnoVik.DocumentAutoTitle.Utils.Layouts.ElnoVik.DocumentAutoTitle.Utils
{
    /// <summary>
    /// This class defines the template for Checkbox which has to appear in Page.
    /// </summary>
    public class CheckBoxTemplate : ITemplate
    {
        /// <summary>
        /// Holds the checkbox created by the latest InstantiateIn call so the binding handler can
        /// finish setting it up.
        /// </summary>
        System.Web.UI.WebControls.CheckBox cb;

        /// <summary>
        /// This method defines the form of the Checkbox.
        /// </summary>
        /// <param name="container">Gridview type container</param>
        public void InstantiateIn(System.Web.UI.Control container)
        {
            cb = new System.Web.UI.WebControls.CheckBox();
            cb.Attributes.Add("onmouseout", "mouseleavecall(this)");
            cb.Attributes.Add("onmouseover", "mouseovercall(this)");
            container.Controls.Add(cb);
            // The click handler is added at binding time because the row's data item only exists
            // then.
            container.DataBinding += (cbDataBinding);
        }

        private void cbDataBinding(object sender, EventArgs e)
        {
            // The sender is the cell the template was instantiated in, and its parent row carries
            // the DataItem. The cast expects a DataView or DataTable source with a Checkboxbutton
            // column.
            GridViewRow row = (sender as TableCell).Parent as GridViewRow;

            String CheckboxbuttonString = (row.DataItem as DataRowView)["Checkboxbutton"].ToString();
            // Encoding keeps the value inside the single-quoted script argument; for example,
            // O'Neil becomes O\'Neil.
            cb.Attributes.Add("onclick", "checkboxbuttonHit('" + HttpUtility.JavaScriptStringEncode(CheckboxbuttonString) + "')");
            // Every row uses this same ID, and each GridViewRow is a naming container, so the
            // rendered IDs still differ.
            cb.ID = "checkboxcontrol";
        }
    }


    /// <summary>
    /// This class defines the template for Label which has to appear in Page.
    /// </summary>
    public class LabelTemplate : ITemplate
    {
        /// <summary>
        /// Holds the label from the latest InstantiateIn call for use in lblDataBinding.
        /// </summary>
        System.Web.UI.WebControls.Label lbl;

        /// <summary>
        /// This method defines the form of the Label.
        /// </summary>
        /// <param name="container">Gridview type container</param>
        public void InstantiateIn(System.Web.UI.Control container)
        {
            lbl = new System.Web.UI.WebControls.Label();
            lbl.Width = Unit.Percentage(100);
            lbl.CssClass = "ms-stylelabel";
            lbl.Font.Bold = true;
            lbl.Attributes.Add("onmouseout", "mouseleavecall(this)");
            lbl.Attributes.Add("onmouseover", "mouseovercall(this)");
            container.Controls.Add(lbl);
            
            container.DataBinding += (lblDataBinding);
        }

        private void lblDataBinding(object sender, EventArgs e)
        {
            GridViewRow row = (sender as TableCell).Parent as GridViewRow;

            // The Checkboxlabel value serves as both the visible text and the argument to the
            // click handler.
            String CheckboxlabelString = (row.DataItem as DataRowView)["Checkboxlabel"].ToString();

            lbl.Text = CheckboxlabelString;
            lbl.ID = "labelcontrol";
            lbl.Attributes.Add("onclick", "checkboxlabelHit('" + HttpUtility.JavaScriptStringEncode(CheckboxlabelString) + "')");
        }
    }
}
