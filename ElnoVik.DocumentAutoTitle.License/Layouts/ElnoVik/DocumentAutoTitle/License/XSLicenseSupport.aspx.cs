/*
 * Backs the license upload page. On every load it sets the error text and the file-extension
 * pattern that the page shows. On a postback that carries a file and whose hidden check field says
 * Success, it reads the file as UTF-8 text into a hidden field, together with the file name. The
 * text is only stored in the page; nothing here parses or validates it.
 */
using System;
using System.Text;
using System.IO;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.Utilities;
using System.Web;
using System.Data;
using System.Web.UI;
using System.Web.UI.HtmlControls;

using ElnoVik.DocumentAutoTitle;

namespace ElnoVik.DocumentAutoTitle.License.Layouts.ElnoVik.DocumentAutoTitle.License
{
	public class XSLicenseSupport : LayoutsPageBase
	{
		protected System.Web.UI.WebControls.Literal fileExtensionPattern;
		protected System.Web.UI.WebControls.Literal invalidLicenseFormat;
		protected HtmlForm form1;
		protected FormDigest Formdigest1;
		protected System.Web.UI.WebControls.HiddenField hfFileName;
		protected System.Web.UI.WebControls.TextBox LicenseCodeTextBox;
		protected System.Web.UI.WebControls.HiddenField HiddenString;
		protected System.Web.UI.WebControls.HiddenField HiddenRegExpCheck;
		protected System.Web.UI.WebControls.Button btPostBack;
		protected System.Web.UI.WebControls.FileUpload LicenseFileUpload;

		protected void Page_Load(object sender, EventArgs e)
		{
			invalidLicenseFormat.Text = "Invalid License file format only *.lf files are allowed.";
			fileExtensionPattern.Text = @"(.lf)$";

			// All three conditions must hold, and HiddenRegExpCheck must read exactly Success,
			// with matching case.
			if(Page.IsPostBack && LicenseFileUpload.FileName != null && LicenseFileUpload.FileName != "" && HiddenRegExpCheck.Value.Equals("Success"))
			{
				Stream fs = LicenseFileUpload.FileContent;
				string strFilename = LicenseFileUpload.FileName;
				string encryptedText = ReadAuthor(fs, fs.Length);
				HiddenString.Value = encryptedText;
				hfFileName.Value = strFilename;
			}
		}

		private string ReadAuthor(Stream binary_file, long nLength)
		{
			Encoding enc = Encoding.UTF8;
			// The buffer is sized from the stream length, and the whole buffer is decoded as
			// UTF-8.
			byte[] temp = new byte[nLength];
			binary_file.Read(temp, 0, (int)nLength);			
			return enc.GetString(temp);
		} 
	}
}
