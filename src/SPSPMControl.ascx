<%@ Control Language="c#" Inherits="SitePermissions.SPSPMControl" AutoEventWireup="false" %>
<%@ Register TagPrefix="ComponentArt" Namespace="ComponentArt.Web.UI" Assembly="ComponentArt.Web.UI" %>
<%@ Register TagPrefix="SPSPM" Namespace="SitePermissions.WebControls" Assembly="SitePermissions" %>
<table width="100%" cellpadding="4">
	<tr>
		<td valign="top" width="50%">
			<strong>Portal sites</strong>
			<asp:LinkButton id="cmdRefreshPTree" runat="server" Text="Refresh" />
			<asp:CheckBox id="chkPersonalSites" runat="server" Text="personal sites" />
			<asp:CheckBox id="CheckBox1" runat="server" Text="skip the site tree of a portal web" />
			<ComponentArt:TreeView id="TreeView1" runat="server" />
			<asp:LinkButton id="cmdDelSiteUser" runat="server" Text="Remove" />
			<asp:CheckBox id="chkRemoveSCU" runat="server" Text="remove from site collection" />
		</td>
		<td valign="top" width="50%">
			<strong>Directory</strong>
			<asp:LinkButton id="cmdRefreshDTree" runat="server" Text="Refresh" />
			<asp:DropDownList id="lstADFilter" runat="server" AutoPostBack="true" />
			<input type="text" id="txtLdapSearch" runat="server" />
			<asp:LinkButton id="cmdLdapSearch" runat="server" Text="Search" />
			<asp:LinkButton id="cmdEditLdap" runat="server" Text="Edit LDAP" />
			<ComponentArt:TreeView id="TreeView2" runat="server" />
			<asp:LinkButton id="cmdAddSiteUser" runat="server" Text="Add" />
		</td>
	</tr>
</table>
<asp:CheckBox id="chkClearCache" runat="server" Text="clear cache" />
<div id="DataGridDiv" runat="server">
	<asp:Label id="lblGridMessage" runat="server" />
	<asp:HyperLink id="HyperLink1" runat="server" />
	<SPSPM:HierarGrid id="UserDataGrid" runat="server" TemplateDataMode="Table" />
</div>
<div id="LdapEditDiv" runat="server">LDAP filters are read from LdapFilterList.xml.</div>
<p><asp:Label id="lblStatus" runat="server" EnableViewState="false" /></p>
<p><asp:Label id="lblError" runat="server" EnableViewState="false" ForeColor="Red" /></p>
<p><asp:Label id="lblVersion" runat="server" /></p>
