/*
 * Code-behind for a template control placed inside a HierarGrid row: when the row binds, the
 * control takes the row's DataSet and binds its own nested HierarGrid HG1 to that DataSet's Role
 * table. OnInit wires the Load and DataBinding handlers through InitializeComponent before base
 * initialisation runs.
 */
namespace SitePermissions.Templates
{
	using System;
	using System.Data;
	using System.Data.SqlClient;
	using System.Web.UI;
	using System.Web.UI.WebControls;
	using System.DirectoryServices;
	using Microsoft.SharePoint;
	using Microsoft.SharePoint.Administration;
  using Microsoft.SharePoint.Utilities;
	using System.Resources;
	using System.Security.Principal;
	using ComponentArt.Web.UI;
	using SitePermissions.WebControls;
  using SitePermissions.Logger;
  using SitePermissions.DirectoryListings;
  using SitePermissions.SiteUsers;

	public abstract class RolesList : System.Web.UI.UserControl
	{
	  protected SitePermissions.WebControls.HierarGrid HG1;
    
    private void Page_Load(object sender, System.EventArgs e)
    {
    }

    #region Web Form Designer generated code
    protected override void OnInit(EventArgs e)
    {
      //
      // CODEGEN: This call is required by the ASP.NET Web Form Designer.
      //
      InitializeComponent();
      base.OnInit(e);
    }
    
    /// <summary>
    ///		Required method for Designer support - do not modify
    ///		the contents of this method with the code editor.
    /// </summary>
    private void InitializeComponent()
    {    
      this.Load += new System.EventHandler(this.Page_Load);
      base.DataBinding += new System.EventHandler(this.RolesList_DataBinding);
    }
    #endregion

    private void RolesList_DataBinding(object sender, EventArgs e)
    {
      // The cast requires the control to be created inside a DataGridItem; anywhere else it throws
      // InvalidCastException.
      DataGridItem item = (DataGridItem)BindingContainer;
      
      // According to the exception message, the row's DataItem is a DataSet only when the parent
      // HierarGrid declares TemplateDataMode as Table.
      if (!(item.DataItem is DataSet))
        throw new System.ArgumentException("Please change the TemplateDataMode attribute to 'Table' in the HierarGrid declaration");
      DataSet ds = (DataSet)item.DataItem;

      HG1.DataSource = ds;
      // The DataSet must contain a table named Role for the nested grid to bind.
      HG1.DataMember = "Role";
      HG1.DataBind();
    }
  }
}
