/*
 * Builds, in each GridView row, a cell holding a link button whose text comes from the bound row's
 * column. For the Activate/Deactivate column the bound value has the form text|flag; for example,
 * Activate|false gives a disabled Activate button. Clicking that button reads the server id from
 * the row's second cell and hands it to the parent page. It then calls the page's Activate_Click
 * with true or false, followed by RenderdbChanges. In other columns the button shows the raw
 * value, and a click only sets the current server.
 */
using System;
using System.Web;
using System.Data;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;

namespace ElnoVik.DocumentAutoTitle.License.Layouts.ElnoVik.DocumentAutoTitle.License
{
	public class coloumnTemplate : ITemplate
	{		
		/// <summary>
		/// This field holds only the button made by the latest InstantiateIn call, and the
		/// DataBinding handler sets the text on this field rather than on the cell's own control.
		/// </summary>
		private LinkButton lb; 
		XSProductLicensing m_instParent;
		string m_ColumnID = "";
		bool isActivate = true;
		bool isEnabled = true;

		public coloumnTemplate(XSProductLicensing a_Parent, string strColumnName)
		{
			m_instParent = a_Parent;
			m_ColumnID = strColumnName;
		}

		public void InstantiateIn(System.Web.UI.Control container)
		{
			lb = new LinkButton();
			lb.Click += new EventHandler(LinkButton_Click);
			container.Controls.Add(lb);
			container.DataBinding += new EventHandler(container_DataBinding);
		}

		public void LinkButton_Click(object sender, EventArgs e) 
		{ 
			LinkButton linkBtn = (LinkButton)sender;
			GridViewRow tr = (GridViewRow) linkBtn.NamingContainer;
			// The second cell of the row is read as the server id.
			string ServerId = tr.Cells[1].Text; 
			m_instParent.CurrentServer = ServerId.ToString().Trim();
			
			string btnText = linkBtn.Text;

			if(m_ColumnID.Equals("Activate/Deactivate", System.StringComparison.CurrentCultureIgnoreCase))
			{
				if(btnText.Equals("activate", System.StringComparison.CurrentCultureIgnoreCase))
				{					
					m_instParent.Activate_Click(true);
					isActivate = false;
				}
				else if(btnText.Equals("deactivate", System.StringComparison.CurrentCultureIgnoreCase))
				{					
					m_instParent.Activate_Click(false);
				}
				m_instParent.RenderdbChanges();
			}
		}

		void container_DataBinding(object sender, EventArgs e)
		{
			TableCell cell = (TableCell)sender;
			GridViewRow gridRow = (GridViewRow)cell.Parent;
			DataRowView rowView = (DataRowView)gridRow.DataItem;
			string strColumnName = rowView[m_ColumnID].ToString();

			if(m_ColumnID.Equals("Activate/Deactivate", System.StringComparison.CurrentCultureIgnoreCase))
			{
				// Text before the first pipe becomes the label; without a pipe, IndexOf returns -1
				// and Substring throws.
				string btnText = strColumnName.Substring(0, strColumnName.IndexOf("|"));
				lb.Text = btnText;
				// Boolean.Parse accepts only true or false, ignoring case and surrounding spaces;
				// any other text throws.
				isEnabled = System.Boolean.Parse(strColumnName.Substring(strColumnName.IndexOf("|") + 1));
				 if(!isEnabled)
				 {
					 lb.Enabled = false;
				 }
				 else
				 {
					 lb.Enabled = true;
				 }
			}		
			else
			{
				lb.Text = strColumnName;
			}			
		}
	}
}
