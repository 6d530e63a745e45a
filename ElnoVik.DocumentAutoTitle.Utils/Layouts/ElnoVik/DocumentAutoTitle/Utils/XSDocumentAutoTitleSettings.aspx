<%@ Assembly Name="ElnoVik.DocumentAutoTitle.Utils" %>
<%@ Page Language="C#" Inherits="ElnoVik.DocumentAutoTitle.Utils.Layouts.ElnoVik.DocumentAutoTitle.Utils.XSDocumentAutoTitleSettings" MasterPageFile="~/_layouts/application.master" %>
<asp:Content ID="Main" ContentPlaceHolderID="PlaceHolderMain" runat="server">
<script type="text/javascript">
    function checkboxbuttonHit(title) { }
    function checkboxlabelHit(title) { __doPostBack('CurrentDocumentLibrary', title); }
    function CallListItemClick(box) { __doPostBack('Store', ''); }
    function mouseovercall(element) { element.style.cursor = 'pointer'; element.style.textDecoration = 'underline'; }
    function mouseleavecall(element) { element.style.textDecoration = 'none'; }
</script>
<h2>Document Auto Title Settings</h2>
<asp:HiddenField ID="uxHiddenFieldCurrentDocumentLibrary" runat="server" />
<asp:HiddenField ID="uxHiddenFieldStore" runat="server" />
<p><asp:Label ID="uxHeaderTextDescription" runat="server" Text="Tick the document libraries whose documents get their title set; click a library's name to edit its settings." /></p>
<p>
    <asp:Button ID="uxSelectAllListItem" runat="server" Text="Select all" />
    <asp:Button ID="uxDeselectAllListItem" runat="server" Text="Deselect all" />
</p>
<asp:GridView ID="uxGridDocumentLibLists" runat="server" AutoGenerateColumns="false" />
<asp:Panel ID="uxDocLibSettingPanel" runat="server">
    <h3>Settings of <asp:Label ID="uxCurrentDocLibName" runat="server" /></h3>
    <p><asp:CheckBox ID="uxFileExtension" runat="server" Text="Exclude file extension" /></p>
    <p><asp:CheckBox ID="uxTitle" runat="server" Text="Always set title" /></p>
    <p>
        <asp:CheckBox ID="uxPrefixText" runat="server" Text="Prefix" onclick="CallListItemClick(this)" />
        text <asp:TextBox ID="uxPrefix" runat="server" />
        column <asp:DropDownList ID="uxPrefixDropdown" runat="server" />
        post text <asp:TextBox ID="uxPrefixLast" runat="server" />
    </p>
    <p>
        <asp:CheckBox ID="uxPostfixText" runat="server" Text="Postfix" onclick="CallListItemClick(this)" />
        text <asp:TextBox ID="uxPostfix" runat="server" />
        column <asp:DropDownList ID="uxPostfixDropdown" runat="server" />
        post text <asp:TextBox ID="uxPostfixLast" runat="server" />
    </p>
</asp:Panel>
<p>
    <asp:Button ID="uxSave" runat="server" Text="Save" />
    <asp:Button ID="uxCancel" runat="server" Text="Cancel" />
</p>
</asp:Content>
