<%@ Control Language="c#" Inherits="SitePermissions.Templates.RolesList" AutoEventWireup="false" %>
<%@ Register TagPrefix="SPSPM" Namespace="SitePermissions.WebControls" Assembly="SitePermissions" %>
<SPSPM:HierarGrid id="HG1" runat="server" TemplateDataMode="Table" AutoGenerateColumns="false" ShowHeader="false">
	<Columns>
		<asp:BoundColumn DataField="Name" />
		<asp:BoundColumn DataField="Description" />
	</Columns>
</SPSPM:HierarGrid>
