<%@ Assembly Name="ElnoVik.DocumentAutoTitle.License" %>
<%@ Page Language="C#" Inherits="ElnoVik.DocumentAutoTitle.License.Layouts.ElnoVik.DocumentAutoTitle.License.XSProductLicensing" MasterPageFile="~/_layouts/application.master" %>
<asp:Content ID="Main" ContentPlaceHolderID="PlaceHolderMain" runat="server">
<script type="text/javascript">
    function openLicenseUpload() {
        window.open('/_layouts/ElnoVik/DocumentAutoTitle/License/XSLicenseSupport.aspx', 'XSLicenseSupport', 'width=520,height=240');
        return false;
    }
</script>
<h2>Document Auto Title Licensing</h2>
<p>Product version: <asp:Label ID="uxProductVersionLabel" runat="server" /></p>
<p>Server code: <asp:Label ID="uxServerCodeLabel" runat="server" /></p>
<asp:GridView ID="uxServerLists" runat="server" AutoGenerateColumns="false" />
<asp:HiddenField ID="uxCurrentServer" runat="server" />
<asp:HiddenField ID="uxLicenseServer" runat="server" />
<h3>License key</h3>
<p>
    <asp:Button ID="uxGenerateKey" runat="server" Text="Generate key" UseSubmitBehavior="false" />
    <asp:TextBox ID="uxKey" runat="server" ReadOnly="true" Columns="40" />
</p>
<p><asp:Label ID="uxLicenseGetInfo" runat="server" /></p>
<h3>License file</h3>
<asp:HiddenField ID="uxHiddenFileContent" runat="server" />
<asp:HiddenField ID="uxHiddenFileName" runat="server" />
<p><asp:TextBox ID="uxLicenseTextBox" runat="server" TextMode="MultiLine" Rows="4" Columns="60" ReadOnly="true" /></p>
<p><asp:Label ID="uxFileName" runat="server" /></p>
<p>
    <asp:Button ID="uxBrowse" runat="server" Text="Upload license file" OnClientClick="return openLicenseUpload();" />
    <asp:Button ID="uxValidate" runat="server" Text="Validate" UseSubmitBehavior="false" />
</p>
<p><asp:Label ID="uxUserAlert" runat="server" /></p>
</asp:Content>
