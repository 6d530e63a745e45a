<%@ Page Language="C#" %>
<%@ Import Namespace="System.Linq" %>
<%@ Import Namespace="System.Xml.Linq" %>
<%@ Import Namespace="Microsoft.SharePoint" %>
<%@ Import Namespace="Microsoft.SharePoint.Administration" %>
<%-- Stand-in for SharePoint Server's settings page: the custom actions of the active features. --%>
<script runat="server">
protected void Page_Load(object sender, EventArgs e)
{
    SPSite site = SPContext.Current.Site;
    bool admin = site.Url == SPWebService.AdministrationService.WebApplications.GetValue<SPAdministrationWebApplication>().Sites[0].Url;
    var html = new System.Text.StringBuilder("<h1>" + (admin ? "Central Administration" : "Site Settings") + "</h1><ul>");
    var active = SPFarm.Local.FeatureDefinitions.Where(d => d.Scope == SPFeatureScope.Farm ? SPFarm.Local.Features[d.Id] != null : !admin && site.Features[d.Id] != null);
    foreach (SPFeatureDefinition definition in active)
        foreach (XElement manifest in XElement.Load(System.IO.Path.Combine(definition.RootDirectory, "Feature.xml")).Descendants().Where(x => x.Name.LocalName == "ElementManifest"))
            foreach (XElement action in XElement.Load(System.IO.Path.Combine(definition.RootDirectory, ((string)manifest.Attribute("Location")).Replace('\\', '/'))).Elements())
                if (admin == ((string)action.Attribute("Location") ?? "").StartsWith("Microsoft.SharePoint.Administration"))
                    foreach (XElement url in action.Elements().Where(x => x.Name.LocalName == "UrlAction"))
                        html.Append("<li><a href=\"" + HttpUtility.HtmlAttributeEncode((string)url.Attribute("Url")) + "\">" + HttpUtility.HtmlEncode((string)action.Attribute("Title")) + "</a></li>");
    if (admin)
        html.Append("<li><a href=\"/_admin/features.aspx\">Manage features</a></li>");
    else
        foreach (SPList list in site.RootWeb.Lists)
            if (list.BaseTemplate == SPListTemplateType.DocumentLibrary)
                html.Append("<li><a href=\"/_layouts/library.aspx?List=" + HttpUtility.UrlEncode(list.Title) + "\">" + HttpUtility.HtmlEncode(list.Title) + "</a></li>");
    Links.Text = html.Append("</ul>").ToString();
}
</script>
<!DOCTYPE html>
<html><head><title>Settings</title></head><body><asp:Literal ID="Links" runat="server" /></body></html>
