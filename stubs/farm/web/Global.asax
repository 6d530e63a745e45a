<%@ Application Language="C#" %>
<script runat="server">
// Stand-in for SharePoint Server: the farm, with its timer service, starts with the web application.
void Application_Start(object sender, EventArgs e)
{
    Microsoft.SharePoint.Administration.SPFarm.Open(System.Environment.GetEnvironmentVariable("SPFARM_DATA"));
}
</script>
