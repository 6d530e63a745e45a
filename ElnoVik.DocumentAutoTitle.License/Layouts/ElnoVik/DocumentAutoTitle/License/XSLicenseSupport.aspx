<%@ Assembly Name="ElnoVik.DocumentAutoTitle.License" %>
<%@ Page Language="C#" Inherits="ElnoVik.DocumentAutoTitle.License.Layouts.ElnoVik.DocumentAutoTitle.License.XSLicenseSupport" %>
<!DOCTYPE html>
<html>
<head><title>Upload license file</title></head>
<body>
<form id="form1" runat="server" enctype="multipart/form-data">
<script type="text/javascript">
    function checkLicenseFile() {
        var pattern = new RegExp('<asp:Literal ID="fileExtensionPattern" runat="server" />', 'i');
        if (!pattern.test(document.getElementById('LicenseFileUpload').value)) {
            document.getElementById('HiddenRegExpCheck').value = '';
            alert('<asp:Literal ID="invalidLicenseFormat" runat="server" />');
            return false;
        }
        document.getElementById('HiddenRegExpCheck').value = 'Success';
        return true;
    }
    window.onload = function () {
        var text = document.getElementById('HiddenString').value;
        if (text != '' && window.opener) {
            window.opener.document.getElementById('ctl00_PlaceHolderMain_uxHiddenFileContent').value = text;
            window.opener.document.getElementById('ctl00_PlaceHolderMain_uxHiddenFileName').value = document.getElementById('hfFileName').value;
            window.opener.__doPostBack('', '');
            window.close();
        }
    };
</script>
<asp:HiddenField ID="HiddenRegExpCheck" runat="server" />
<asp:HiddenField ID="HiddenString" runat="server" />
<asp:HiddenField ID="hfFileName" runat="server" />
<p>License file: <asp:FileUpload ID="LicenseFileUpload" runat="server" /></p>
<p><asp:Button ID="btPostBack" runat="server" Text="Upload" OnClientClick="return checkLicenseFile();" /></p>
</form>
</body>
</html>
