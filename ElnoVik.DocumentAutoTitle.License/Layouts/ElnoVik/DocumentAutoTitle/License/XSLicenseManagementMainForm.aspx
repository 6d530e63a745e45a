<%@ Assembly Name="ElnoVik.DocumentAutoTitle.License" %>
<%@ Page Language="C#" Inherits="ElnoVik.DocumentAutoTitle.License.Layouts.ElnoVik.DocumentAutoTitle.License.XSLicenseManagementMainForm" MasterPageFile="~/_layouts/application.master" %>
<asp:Content ID="Main" ContentPlaceHolderID="PlaceHolderMain" runat="server">
<h2>License Management</h2>
<table>
    <tr><td>Number of servers</td><td><asp:Label ID="uxServerCount" runat="server" /></td></tr>
    <tr><td>Server code</td><td><asp:Label ID="uxServerCode" runat="server" /></td></tr>
    <tr><td>Number of content site collections</td><td><asp:Label ID="uxNumberOfSiteCollection" runat="server" /></td></tr>
    <tr><td>Farm ID</td><td><asp:Label ID="uxFarmID" runat="server" /></td></tr>
</table>
<h3>Products</h3>
<asp:GridView ID="uxProductLists" runat="server" AutoGenerateColumns="false" />
</asp:Content>
