<%@ Page Language="C#" %>
<%@ Import Namespace="Microsoft.SharePoint" %>
<%@ Import Namespace="Microsoft.SharePoint.Administration" %>
<%-- Stand-in for SharePoint Server's feature management page: activates and deactivates each
     feature of the hive, on the farm or on the content site collection by its Scope. --%>
<script runat="server">
protected void Page_Load(object sender, EventArgs e)
{
    SPSite content = SPWebService.ContentService.WebApplications.GetValue<SPWebApplication>().Sites[0];
    if (Request.HttpMethod == "POST")
    {
        var id = new Guid(Request.Form["feature"]);
        SPFeatureCollection features = null;
        foreach (SPFeatureDefinition d in SPFarm.Local.FeatureDefinitions)
            if (d.Id == id) features = d.Scope == SPFeatureScope.Farm ? SPFarm.Local.Features : content.Features;
        if (Request.Form["action"] == "Activate") features.Add(id); else features.Remove(id);
        Response.Redirect(Request.Path);
    }
    var html = new System.Text.StringBuilder("<h1>Manage features</h1><table><tr><th>Feature</th><th>Scope</th><th>Status</th><th></th></tr>");
    foreach (SPFeatureDefinition d in SPFarm.Local.FeatureDefinitions)
    {
        bool active = (d.Scope == SPFeatureScope.Farm ? SPFarm.Local.Features[d.Id] : content.Features[d.Id]) != null;
        html.Append("<tr><td>" + HttpUtility.HtmlEncode(d.DisplayName) + "</td><td>" + d.Scope + "</td><td>" + (active ? "Active" : "Inactive") +
            "</td><td><form method=\"post\"><input type=\"hidden\" name=\"feature\" value=\"" + d.Id + "\" /><input type=\"submit\" name=\"action\" value=\"" +
            (active ? "Deactivate" : "Activate") + "\" /></form></td></tr>");
    }
    Features.Text = html.Append("</table><p><a href=\"/_layouts/settings.aspx\">Central Administration</a></p>").ToString();
}
</script>
<!DOCTYPE html>
<html><head><title>Manage features</title></head><body><asp:Literal ID="Features" runat="server" /></body></html>
