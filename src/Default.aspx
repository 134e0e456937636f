<%@ Page Language="c#" AutoEventWireup="false" %>
<%@ Register TagPrefix="SPSPM" TagName="SitePermissions" Src="SPSPMControl.ascx" %>
<html>
<head><title>SPSPM</title></head>
<body>
	<form id="Form1" runat="server">
		<SPSPM:SitePermissions id="SPSPM1" runat="server" />
	</form>
</body>
</html>
