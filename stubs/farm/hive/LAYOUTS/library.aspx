<%@ Page Language="C#" %>
<%@ Import Namespace="System.Linq" %>
<%@ Import Namespace="Microsoft.SharePoint" %>
<%-- Stand-in for SharePoint Server's document library page: lists the documents, uploads a file,
     edits a document's Title. --%>
<script runat="server">
protected void Page_Load(object sender, EventArgs e)
{
    SPList list = SPContext.Current.Web.Lists[Request.QueryString["List"]];
    if (Request.HttpMethod == "POST")
    {
        if (Request.Files.Count > 0 && Request.Files[0].ContentLength >= 0 && Request.Files[0].FileName != "")
        {
            SPListItem added = list.Items.Add();
            added["Name"] = System.IO.Path.GetFileName(Request.Files[0].FileName);
            added.Update();
        }
        else
        {
            SPListItem edited = list.Items.Cast<SPListItem>().First(i => i.ID == int.Parse(Request.Form["id"]));
            edited["Title"] = Request.Form["title"];
            edited.Update();
        }
        Response.Redirect(Request.RawUrl);
    }
    var fields = list.Fields.Cast<SPField>().Where(f => !f.Hidden).ToList();
    var html = new System.Text.StringBuilder("<h1>" + HttpUtility.HtmlEncode(list.Title) + "</h1><table><tr>");
    foreach (SPField f in fields) html.Append("<th>" + HttpUtility.HtmlEncode(f.Title) + "</th>");
    html.Append("<th>Edit Title</th></tr>");
    foreach (SPListItem item in list.Items)
    {
        html.Append("<tr>");
        foreach (SPField f in fields) html.Append("<td class=\"" + f.InternalName + "\">" + HttpUtility.HtmlEncode(Convert.ToString(item[f.InternalName])) + "</td>");
        html.Append("<td><form method=\"post\"><input type=\"hidden\" name=\"id\" value=\"" + item.ID + "\" /><input type=\"text\" name=\"title\" value=\"" +
            HttpUtility.HtmlAttributeEncode(Convert.ToString(item["Title"])) + "\" /><input type=\"submit\" value=\"Save\" /></form></td></tr>");
    }
    Items.Text = html.Append("</table>").ToString();
}
</script>
<!DOCTYPE html>
<html><head><title>Library</title></head><body>
<asp:Literal ID="Items" runat="server" />
<form method="post" enctype="multipart/form-data"><input type="file" name="file" /><input type="submit" value="Upload" /></form>
<p><a href="/_layouts/settings.aspx">Site Settings</a></p>
</body></html>
