/*
 * Lets a user grant and revoke SharePoint role membership by pairing two trees: a portal tree of
 * site collections, subwebs, roles and role members, and a directory tree of LDAP users and groups
 * built from filters in an XML file. Page_Load builds per-user cache keys and loads the filter
 * list on every request; only the first request builds the trees, each either restored from the
 * ASP.NET cache or rebuilt and then cached. Each portal node's Value starts with a kind prefix
 * ("SiteID", "WebID", "PermID", "UserID") followed by '|'-separated ids. GetNodeTreeValues walks
 * from a node up to the root to recover site, web, role and user ids, which the add, delete and
 * select handlers pass to SPSiteUser. After adding or removing members, the portal cache is
 * replaced with the edited tree; selecting a node fills the grid from a DataSet of users or sites.
 */
namespace SitePermissions {
	using System;
	using System.Data;
	using System.Runtime.InteropServices;
	using System.Threading;
	using System.Resources;
	using System.DirectoryServices;
	using System.ComponentModel;
	using System.Collections;
	using System.Collections.Specialized;
	using System.Configuration;
	using System.Security.Principal;
	using System.Security.AccessControl;
	using System.Xml;
	using System.Web;
	using System.Web.UI;
	using System.Web.UI.WebControls;
	using System.Web.UI.HtmlControls;
	using System.Web.Caching;
	using Microsoft.SharePoint;
	using Microsoft.SharePoint.WebControls;
	using Microsoft.SharePoint.Administration;
	using Microsoft.SharePoint.Utilities;
	using Microsoft.Win32;
	using ComponentArt.Web;
	using ComponentArt.Web.UI;
	using SitePermissions.WebControls;
	using SitePermissions.SiteUsers;
	using SitePermissions.DirectoryListings;
	using SitePermissions.Logger;
	using TreeView = ComponentArt.Web.UI.TreeView;

	public class SPSPMControl : System.Web.UI.UserControl {

		protected TreeView TreeView1;
		protected TreeView TreeView2;
		protected HtmlGenericControl DataGridDiv;
		protected SitePermissions.WebControls.HierarGrid UserDataGrid;
		protected HyperLink HyperLink1;
		protected CheckBox chkConfirm;
		protected Label lblGridMessage;
		protected DropDownList lstADFilter;
		protected CheckBox CheckBox1;
		protected LinkButton cmdDelSiteUser;
		protected LinkButton cmdRefreshDTree;
		protected LinkButton cmdAddSiteUser;
		protected Label lblStatus;
		protected LinkButton cmdRefreshPTree;
		protected Label lblError;
		protected Label lblVersion;
		protected CheckBox chkPersonalSites;
		protected CheckBox chkClearCache;
		protected LinkButton cmdLdapSearch;
		protected HtmlInputText txtLdapSearch;
		protected LinkButton cmdMakeOwner;
		protected CheckBox chkRemoveSCU;
		protected HtmlGenericControl LdapEditDiv;
		protected LinkButton cmdEditLdap;

		/// <summary>
		/// Created in OnInit from the TraceLogging app setting and released in Dispose;
		/// BuildDirectoryTree writes each LDAP step to it.
		/// </summary>
		public TraceLogger g_logger = null; // Error logger

		// Reserved Page names
		private const string sWebPermPage		= "/webperm.aspx";
		private const string sWebAdminPage		= "/webadmin.aspx";
		/// <summary>
		/// The entries ending in "=" have a role name or user ID appended directly by
		/// SiteTree_NodeSelected and the DataSet builders, after the web URL and the locale layouts
		/// folder.
		/// </summary>
		private const string sWebGroupPage		= "/grpmbrs.aspx?role=";
		private const string sUserEditPage		= "/useredit.aspx?ID=";
		private const string sUserPermPage		= "/editprms.aspx?sel=";
		private const string sSiteUserPage		= "/user.aspx";
		private const string sSiteRolePage		= "/role.aspx";


		#region Variables

		/// <summary>
		/// Cache keys for the portal and directory trees, built in Page_Load from the current login
		/// name so each user gets a separate cached tree; they stay null until Page_Load runs.
		/// </summary>
		private string pcache = null;
		private string dcache = null;
		/// <summary>
		/// Full path of the LDAP filter list; SaveTreeCache also uses it as the file dependency of
		/// the cached directory tree, so editing the file evicts that tree.
		/// </summary>
		private string dldapfilterfile = string.Empty;
		/// <summary>
		/// Minutes of absolute expiration for every tree cache entry written by SaveTreeCache.
		/// </summary>
		private int nCachetime = 10;

		/// <summary>
		/// Holds the web.config app settings; the keys read are TraceLogging, DirectoryRoot and
		/// DirectoryServer.
		/// </summary>
		private NameValueCollection spspm_settings = null;
		/// <summary>
		/// Set in OnInit; BuildSiteTree checks it against every subweb, and SiteTree_NodeSelected
		/// hands it to SPSiteUser.
		/// </summary>
		private SPRights g_webrights = SPRights.EmptyMask;
 
		/// <summary>
		/// Drag-and-drop switches for the portal (P) and directory (D) trees; they feed the tree's
		/// DragAndDropEnabled, node dragging and dropping flags, and the dd query value of the
		/// load-on-demand URL.
		/// </summary>
		private bool bDragdropP = false;
		private bool bDragdropD = false;
		
		/// <summary>
		/// One LDAP filter per row of the filter file, indexed by row position; BuildDirectoryTree
		/// indexes it with the drop-down's selected value. A row with an empty filter is stored as
		/// null.
		/// </summary>
		private string[] sLdapSearchFilter = null;
		/// <summary>
		/// When true, role nodes get a ContentCallbackUrl and CreateUserNodes adds no user
		/// children, so members would come from that URL instead of being built here.
		/// </summary>
		private bool _bDynamicloaduser = false;
		#endregion
		
		#region Localization
		/// <summary>
		/// Layouts folder for the request's UI culture, e.g. a culture with LCID 1033 gives
		/// "/_layouts/1033"; page URLs are formed as web URL + this + one of the page constants.
		/// </summary>
		private string sLayoutLocale = string.Format("/_layouts/{0}",Thread.CurrentThread.CurrentUICulture.LCID.ToString());
		#endregion

		#region Properties
		/// <summary>
		/// Caps how many site collections BuildPortalTree lists, on both the administrator path and
		/// the site-admin path, and is shown in the version label.
		/// </summary>
		private int nMaxSiteTree = 5;
		/// <summary>
		/// Pixel height applied to both trees by the Init*TreeView methods during OnInit, so it
		/// must be set before OnInit to take effect.
		/// </summary>
		private int _treeheight = 200;

		[Bindable(true), Category("SPSPM"),Description("Directory and portal tree heights."),DefaultValue(200),Browsable(true)]
		public int TreeHeight
		{
			get{return _treeheight;}
			set{_treeheight = value;}
		}

		[Browsable(true),Description("Default Locale for Sharepoint portal."),Bindable(true)]
		public string LayoutLocale
		{
			get{return sLayoutLocale;}
		}

		[Bindable(true), Description("Maximum site to display in the Portal Site Tree"),Browsable(true)]
		public int MaxSites
		{
			get{return nMaxSiteTree;}
		}
		
		#endregion
		

		#region Page Load event
		/// <summary>
		/// Recomputes the cache keys and reloads the filter list on every request, because
		/// sLdapSearchFilter is not kept between requests and BuildDirectoryTree indexes it. If
		/// LdapFilterList.xml (resolved relative to the current request path) is missing, the error
		/// is shown and neither tree is built.
		/// </summary>
		private void Page_Load(object sender, System.EventArgs e) {

			try {
				pcache = @"PTree_" + SPControl.GetContextWeb(this.Context).CurrentUser.LoginName;
				dcache = @"DTree_" + SPControl.GetContextWeb(this.Context).CurrentUser.LoginName;
				dldapfilterfile = HttpContext.Current.Server.MapPath("LdapFilterList.xml");
				BuildLdapFilter(dldapfilterfile);
			} catch(System.IO.FileNotFoundException  err) {
				lblError.Text += string.Format(@"[<strong>{0} {1}</strong>]<br/>",err.Source,err.Message);
				return;
			}

			// Postbacks keep the trees from view state; handlers rebuild them explicitly when
			// needed.
			if(!IsPostBack) {
				this.BuildPortalTree();
				this.BuildDirectoryTree();
			}
		}
		#endregion

		/// <summary>
		/// Releases both trees and the logger before the base control is disposed.
		/// </summary>
		public override void Dispose() { 

			if(TreeView1 != null)
				TreeView1.Dispose();

			if(TreeView2 != null)
				TreeView2.Dispose();

			if(g_logger != null)
				g_logger.Dispose();

			base.Dispose();
		}
		
		#region OnInit

		/// <summary>
		/// Runs before Page_Load: it configures the trees, reads settings and creates the logger,
		/// then wires events through InitializeComponent, and calls base.OnInit last.
		/// </summary>
		protected override void OnInit(EventArgs e) {
			
			Script _script = new Script();
			_script.InsertScripts(this.Page);

			// Grid panel shown and LDAP edit panel hidden to start; cmd_EditLdapFilter flips both.
			DataGridDiv.Visible = true;
			LdapEditDiv.Visible = false;

			g_webrights = (SPRights)1241579520;

			// If TraceLogging is absent the indexer yields null and Convert.ToBoolean returns
			// false, so logging is off.
			spspm_settings = ConfigurationSettings.AppSettings;
			g_logger = new TraceLogger(Convert.ToBoolean(spspm_settings["TraceLogging"]) );

			lblVersion.Text = string.Format("<strong>DEMO VERSION</strong>&nbsp;[{0} site limit]&nbsp;",nMaxSiteTree);
            lblVersion.Text += System.Reflection.Assembly.GetExecutingAssembly().ToString();
			// Any failure reading the server version is swallowed, leaving the label without the
			// version suffix.
			try {
				SPGlobalAdmin _SPGlobalAdmin = new SPGlobalAdmin();
				lblVersion.Text += string.Format(" [WSS Ver {0}]",_SPGlobalAdmin.Version.ToString());
				_SPGlobalAdmin.Dispose();
			} catch{}

			this.InitSiteTreeView();
			this.InitDirectoryTreeView();
			InitializeComponent();

			base.OnInit(e);
		}
		#endregion
		
		#region Web Form Designer generated code
		
		/// <summary>
		/// The filter drop-down and the LDAP search button share one handler, which tells them
		/// apart by sender type; both refresh buttons share cmdRefresh_Click, which branches on
		/// sender ID. Page_Load only runs because it is attached to Load here.
		/// </summary>
		private void InitializeComponent() {	
			lstADFilter.SelectedIndexChanged		+= new EventHandler(lstADFilter_SelectionChanged);
			cmdEditLdap.Click						+= new EventHandler(cmd_EditLdapFilter);
			cmdLdapSearch.Click						+= new EventHandler(lstADFilter_SelectionChanged);
			TreeView1.PreRender						+= new System.EventHandler(this.SiteTree_PreRender);
			TreeView1.NodeMoved						+= new TreeView.NodeMovedEventHandler(this.SiteTree_NodeMoved);
			TreeView1.NodeSelected					+= new TreeView.NodeSelectedEventHandler(this.SiteTree_NodeSelected);
			TreeView2.PreRender						+= new System.EventHandler(this.SiteTree_PreRender);
			cmdRefreshPTree.Click					+= new System.EventHandler(this.cmdRefresh_Click);
			cmdRefreshDTree.Click					+= new System.EventHandler(this.cmdRefresh_Click);
			cmdAddSiteUser.Click					+= new System.EventHandler(this.cmd_AddUserToSelectedSites);
			cmdDelSiteUser.Click					+= new System.EventHandler(this.cmd_DelUserFromSelectedSites);
			UserDataGrid.ItemCreated				+= new System.Web.UI.WebControls.DataGridItemEventHandler(this.DataGrid_ItemCreated);
			UserDataGrid.TemplateSelection			+= new HierarGridTemplateSelectionEventHandler(this.DataGrid1_TemplateSelection);
			this.Load								+= new System.EventHandler(this.Page_Load);
		}
		#endregion
		
		#region TreeView and Menu Initialization

		/// <summary>
		/// Styles the portal tree only when TreeView1 is a direct child of this control;
		/// AutoPostBackOnSelect is what makes a click reach SiteTree_NodeSelected on the server.
		/// </summary>
		private void InitSiteTreeView() {

			if (this.Controls.Contains(TreeView1))
			{
			    TreeView1.Height						= Unit.Pixel(_treeheight);
			    TreeView1.Width							= Unit.Percentage(100);
			    TreeView1.BorderStyle					= BorderStyle.Solid;  
			    TreeView1.ClientScriptLocation			= "~/componentart_webui_client/";
			    TreeView1.EnableViewState				= true;

			    TreeView1.ExpandCollapseImageWidth		= 15;
			    TreeView1.ExpandCollapseImageHeight		= 15;			
			    TreeView1.NodeLabelPadding				= 3;
			    TreeView1.ShowLines						= false; 
			    TreeView1.ItemSpacing					= 0;
			    TreeView1.DefaultImageHeight			= 16;
			    TreeView1.DefaultImageWidth				= 16;
			    TreeView1.LineImageHeight				= 20;
			    TreeView1.LineImageWidth				= 19;
			    TreeView1.ExtendNodeCells				= false;

			    TreeView1.ImagesBaseUrl					= "~/images/";
			    TreeView1.LineImagesFolderUrl			= "~/images/lines/";
			    TreeView1.LeafNodeImageUrl				= "siteicon.gif";
			    TreeView1.ExpandedParentNodeImageUrl	= "homesm.gif";
			    TreeView1.ParentNodeImageUrl			= "homesm.gif";
			    TreeView1.ExpandImageUrl				= "col.gif";
			    TreeView1.CollapseImageUrl				= "exp.gif";
			    
			    TreeView1.AutoPostBackOnSelect			= true;
			    TreeView1.PersistLoadOnDemandPaths		= true;
			    TreeView1.ClientSideOnNodeMove			= "nodeMove";
			    TreeView1.DragAndDropEnabled			= bDragdropP;
			    TreeView1.DragAndDropAcrossTreesEnabled = false;

			    TreeView1.CssClass						= "TreeView";
			    TreeView1.NodeCssClass					= "TreeNode";
			    TreeView1.NodeEditCssClass				= "NodeEdit";
			    TreeView1.HoverNodeCssClass				= "HoverTreeNode";
			    TreeView1.SelectedHoverNodeCssClass		= "HoverTreeNode";
			    TreeView1.SelectedNodeCssClass			= "SelectedTreeNode";
			    TreeView1.KeyboardEnabled				= false;
			    TreeView1.NodeEditingEnabled			= false;
			}

		}

		/// <summary>
		/// A cached tree is loaded and the method returns; otherwise the tree is built from
		/// SharePoint and saved under pcache. Separate SPSite and SPWeb objects are opened from the
		/// context IDs, and those are what this method disposes at the end.
		/// </summary>
		private void BuildPortalTree() {
			if(IsTreeCacheExpired(pcache)) {
			} else {
				LoadTreeCache(TreeView1,pcache);
				lblStatus.Text += @"Currently using cached Portal tree";
				return;
			}

			SPSite _sitecontext = new SPSite(SPControl.GetContextSite(this.Context).ID);
			SPWeb _webcontext = _sitecontext.OpenWeb(SPControl.GetContextWeb(this.Context).ID);

			TreeViewNode _sitenode = null;

			// Building is skipped only when CheckBox1 is checked and the web belongs to a portal;
			// in that case nothing is added or cached.
			if(!CheckBox1.Checked || !_webcontext.PortalMember) {
				bool _catch = true; // For catching AccessDeniedExceptions within the Site Tree
				SPVirtualServer _spvserver = null;
				ArrayList _alunitsites = new ArrayList(); // If the current user has site administrator rights, this array will be populated
				int _nlimit = nMaxSiteTree;

				// Access-denied handling is switched off on the site and the virtual server so
				// denials surface as exceptions caught below; the virtual server's original
				// setting is restored in the finally block.
				try {
					_sitecontext.CatchAccessDeniedException = false;
					SPGlobalAdmin _spgadmin = new SPGlobalAdmin();

					_spvserver = _spgadmin.OpenVirtualServer(new Uri(_sitecontext.Url));
					if(_spvserver != null) {
						_catch = _spvserver.CatchAccessDeniedException;
						_spvserver.CatchAccessDeniedException = false;
					}
					
					// Machine or global admins get site collection names straight from the virtual
					// server; other users get only the sites where BuildUserAdminSitesDataSet
					// finds them in an admin role. Both paths skip names containing "personal"
					// unless chkPersonalSites is checked and stop at nMaxSiteTree, e.g. with a
					// limit of 5 and 8 names, 2 of them personal, the first 5 non-personal names
					// are kept.
					if(_spgadmin.IsCurrentUserMachineAdmin() || _spgadmin.IsCurrentUserGlobalAdmin()) {
						try {
							string[] _sitenames = _spvserver.Sites.Names;

							foreach(string _sitename in _sitenames) {
								if(_nlimit<=0) break;
								if( (_sitename.IndexOf("personal")<0) || (chkPersonalSites.Checked) ) {
									_alunitsites.Add(_sitename);
									_nlimit--;
								}
							}
						} catch(Exception sl) {
							// Catch all errors outside of AccessDeniedExceptions
							lblError.Text += string.Format(@"SL[<strong>{0} {1} {2}</strong>]<br/>",sl.Source,sl.InnerException,sl.Message);
						}
					} else { // Check for site administator 
						SPSiteUser _spsu = new SPSiteUser();
						_spsu.SPSiteID = _sitecontext.ID.ToString();
						_spsu.SPUserWeb = _webcontext;
						
						// Returns all unique sites in which this user is a role member
						BuildUserAdminSitesDataSet(_spsu,_webcontext.CurrentUser.LoginName,ref _alunitsites);
						_spsu.Dispose();
					}
					_spgadmin.Dispose();

                    // Each collected name is appended to the context site URL to open that
                    // collection; its root web becomes a top node, followed by its role nodes and
                    // then its subweb tree.
                    if (_alunitsites.Count > 0) {
						foreach(string _siteurl in _alunitsites) {
							try {
								SPSite _lsuspsite = new SPSite(_sitecontext.Url + "/" + _siteurl);

								// When personal sites are included, the overload of
								// GetSubwebsForCurrentUser taking an int argument is used instead
								// of the plain one.
								SPWebCollection _webcoll = (chkPersonalSites.Checked)?
									_lsuspsite.RootWeb.GetSubwebsForCurrentUser(21):
									_lsuspsite.RootWeb.GetSubwebsForCurrentUser();

								if(_lsuspsite != null) {
									_sitenode = CreatePortalNode(
										_lsuspsite.RootWeb.Title,"SiteID|" + _lsuspsite.ID.ToString(),
										string.Format("Author: {0}\nPermissions Mask: {1}\nModified: {2}",
											_lsuspsite.Owner,
											_lsuspsite.GlobalPermMask,
											_lsuspsite.LastContentModifiedDate),false);

									_sitenode.ID		= _lsuspsite.ID.ToString();
									_sitenode.Expanded	= false;
									_sitenode.Selectable = true;
									_sitenode.Enabled	= true;                         
									TreeView1.Nodes.Add(_sitenode);
									CreatePermissionNodes(_sitenode,_lsuspsite.RootWeb,_lsuspsite.ID);

									if(_webcoll != null)
										BuildSiteTree(_webcoll,_sitenode,_lsuspsite.ID);
									_lsuspsite.Dispose();
								}
							} catch(UnauthorizedAccessException ) {
							} catch(Exception se){
								lblError.Text += string.Format(@"[<strong>{0} {1} {2} :{3}</strong>]<br/>",se.Source,se,se.Message,_siteurl);
							}
						}
					} else {
                        // With no collected sites the tree holds just the current site collection,
                        // rooted at the context web. The personal-sites box is disabled on a web
                        // whose URL contains "personal", and the remove-site-user box is enabled
                        // only for site admins.
                        try {
							chkPersonalSites.Enabled = (_webcontext.ServerRelativeUrl.IndexOf("personal")<0);
							chkRemoveSCU.Enabled = _webcontext.UserIsSiteAdmin;

							if(_webcontext != null) {
								_sitenode = CreatePortalNode(
									_webcontext.Title,"SiteID|" + _sitecontext.ID.ToString(),
									string.Format("Author: {0}\nPermissions Mask: {1}\nModified: {2}",
									_sitecontext.Owner,_sitecontext.GlobalPermMask,_sitecontext.LastContentModifiedDate),
									false);

								_sitenode.Selectable = true;
								TreeView1.Nodes.Add(_sitenode);
								CreatePermissionNodes(_sitenode,_webcontext,_sitecontext.ID);
                                SPWebCollection _webcoll = _webcontext.GetSubwebsForCurrentUser();

								if(_webcoll != null)
									BuildSiteTree(_webcoll,_sitenode,_sitecontext.ID);
                                _webcontext.Dispose();
							}

						} catch(Exception e) {
							lblError.Text += string.Format(@"[<strong>{0} {1} {2} :{3}</strong>]<br/>",e.Source,e.TargetSite,e.Message,_webcontext.Title);
						}
					}
				} catch (System.UnauthorizedAccessException e) {
					lblError.Text += string.Format(@"<strong>{0} {1} {2}</strong><br/>",e.Source,e.Message,e.HelpLink);
				} catch(Exception e) {
					lblError.Text += string.Format(@"<strong>{0} {1}</strong><br/>",e.Message,e.TargetSite);
				} finally {
					if(_spvserver != null) {
						_spvserver.CatchAccessDeniedException = _catch;
					}
				}
				
				// The tree is cached even when errors were reported above, so a partial tree is
				// reused until the entry expires.
				SaveTreeCache(TreeView1,pcache,nCachetime);
                if (_webcontext != null)
                    _webcontext.Dispose();

                if (_sitecontext != null)
                    _sitecontext.Dispose();
			}

		}

		/// <summary>
		/// Recursively adds each web in the collection under _treenode. Webs the user administers
		/// get a selectable node, which has a checkbox only when permissions are unique; unique
		/// permissions also make that node the parent for its role nodes and its own subwebs. Webs
		/// the user does not administer appear only if they inherit permissions, as unselectable
		/// nodes. Subwebs of an inheriting web are attached to the same parent, so inheriting
		/// levels are flattened: site S with inheriting web A and A's child B puts both A and B
		/// directly under S.
		/// </summary>
		private void BuildSiteTree(SPWebCollection _webcoll,TreeViewNode _treenode,Guid _siteid) {

			TreeViewNode _webnode = null;
			SPWebCollection _subwebcoll = null;
			TreeViewNode _parentnode;

			// The count is read once; each SPWeb taken from the collection is disposed at the end
			// of its iteration.
			int nCollCount = _webcoll.Count;
			for(int j = 0;j < nCollCount; j++) {
				// A null _treenode gives a detached parent, so nodes are built but never shown.
				if(_treenode != null)
					_parentnode = _treenode;
				else
					_parentnode = new TreeViewNode();
				_webnode = null;

				SPWeb _spweb = _webcoll[j];
				// There is no try here, so an exception from this check leaves BuildSiteTree and
				// is handled by the caller's catch.
				_spweb.Permissions.CheckPermissions(g_webrights);

				if(_spweb.IsRootWeb) {
					// Root web level should already be in the tree
				} else {
						if(_spweb.UserIsSiteAdmin || _spweb.UserIsWebAdmin) {
							_webnode = CreatePortalNode(
								_spweb.Title,
								"WebID|" + _spweb.ID.ToString(),
								string.Format(@"Owner: {0}\nAuth Mode: {1}\nAccount Creation: {2}\nDescription: {3}",
								_spweb.Author,_spweb.AuthenticationMode,
								(_spweb.IsADAccountCreationMode)?"Yes":"No",
								_spweb.Description),
								(!_spweb.Permissions.Inherited && !_spweb.IsRootWeb));
						
							_webnode.Selectable				= true;
							_parentnode.Nodes.Add(_webnode);
	
							if(!_spweb.Permissions.Inherited) {
								_parentnode						= _webnode;
								_parentnode.ImageUrl			= "siteicon.gif";
								_parentnode.ExpandedImageUrl	= _webnode.ImageUrl;
								CreatePermissionNodes(_parentnode,_spweb,_siteid);
							}
						} else if(_spweb.Permissions.Inherited) {
							_webnode = CreatePortalNode(
							_spweb.Title,"WebID|" + _spweb.ID.ToString(),
							string.Format(@"Description: {0}",_spweb.Description),
							(!_spweb.Permissions.Inherited && !_spweb.IsRootWeb));

							_webnode.Selectable				= false;
							_parentnode.Nodes.Add(_webnode);
						}

						_subwebcoll = _spweb.GetSubwebsForCurrentUser();

						if(_subwebcoll != null) {

							// Nodes are given the category icon for portal-member webs and the
							// site icon otherwise; webs with no node are not changed.
							if(_webnode == null) {
							} else if(_spweb.PortalMember) {
								_webnode.ImageUrl = "category.gif";
								_webnode.ExpandedImageUrl = _webnode.ImageUrl;	
							} else {
								_webnode.ImageUrl = "siteicon.gif";
								_webnode.ExpandedImageUrl = _webnode.ImageUrl;	
							}

							if(_subwebcoll.Count > 0) {
								BuildSiteTree(_subwebcoll,_parentnode,_siteid);
							}
						}
				}
				if(_spweb != null)
					_spweb.Dispose();
			}
		}

		/// <summary>
		/// Adds one checkbox node per permission entry with Value "PermID|&lt;member id&gt;", then
		/// that role's users beneath it. An SPException on one entry is appended to the error label
		/// and the loop continues with the next.
		/// </summary>
		private void CreatePermissionNodes(TreeViewNode _parentnode,SPWeb _web,Guid _siteid) {

			try {
				TreeViewNode _childnode = null;

				foreach(SPPermission _spp in _web.Permissions) {
					try {
							_childnode = CreatePortalNode(
								string.Format("{0}",_spp.Member),"PermID|" + _spp.Member.ID.ToString(),
								string.Format("Permissions: {0}",_spp.PermissionMask.ToString()),true);

							// The load-on-demand URL carries site id, web id, the member, the
							// edit-group mode value and the drag-drop flag as query values.
							if(_bDynamicloaduser) {
								_childnode.ContentCallbackUrl = string.Format(
									"{0}?siteid={1}&webid={2}&permid={3}&mode={4}&dd={5}",
									"XMLBuilder.aspx",_siteid,_web.ID,_spp.Member,(int)AdminProperties.ModeFlags.EditGroup,bDragdropP);
							}

							_childnode.Selectable		= true;
							_childnode.ImageUrl			= "userole.gif";
							_childnode.ExpandedImageUrl	= "userole_sel.gif";
							_parentnode.Nodes.Add(_childnode);

							_web.Users.RetrieveAllRoles	= true;
							SPUserCollection _spuc		= _web.Roles.GetByID(_spp.Member.ID).Users;
							CreateUserNodes(_childnode,_spuc);
					} catch(Microsoft.SharePoint.SPException spe) {
						lblError.Text += spe.Message.ToString();
					}
				}
			} catch(Microsoft.SharePoint.SPException spe) {
				lblError.Text += spe.Message.ToString();	
			}
		}

		/// <summary>
		/// Adds nothing when users are loaded on demand. Each node's Value is
		/// "UserID|login|email|id": GetNodeTreeValues and the delete handler read index 1 as the
		/// login, and SiteTree_NodeSelected reads index 3 for the user edit page.
		/// </summary>
		private void CreateUserNodes(TreeViewNode _parentnode,SPUserCollection _users) {

			if(_parentnode != null && _users != null && !_bDynamicloaduser) {
				TreeViewNode _childnode = null;
				
				foreach(SPUser _spu in _users) { 
					try {						
						// Uses the display name, falling back to the login name when the name is
						// empty or null.
						_childnode = CreatePortalNode(
							string.Format("{0}",(_spu.Name != string.Empty && _spu.Name != null)?_spu.Name:_spu.LoginName),
							string.Format(@"UserID|{0}|{1}|{2}",
								_spu.LoginName,_spu.Email,_spu.ID),
							string.Format("Site Admin: {0}",_spu.IsSiteAdmin),
							true);

						_childnode.DraggingEnabled = bDragdropP;
						_childnode.AutoPostBackOnMove = bDragdropP;

						// Site collection admins get the selected-user icon so they stand out in
						// the role.
						if(_spu.IsSiteAdmin) {
							_childnode.ImageUrl				= "user_sel.gif";
						} else {
							_childnode.ImageUrl				= "user.gif";
						}
						_parentnode.Nodes.Add(_childnode);
					} catch(Microsoft.SharePoint.SPException spe) {
						lblError.Text += spe.Message.ToString();	
					}
				}
			}
		}
		#endregion
		
		#region Directory tree and LDAP filter initialization
		/// <summary>
		/// Same styling as the portal tree, with directory folder icons; only applied when
		/// TreeView2 is a direct child of this control.
		/// </summary>
		private void InitDirectoryTreeView() {
			if (this.Controls.Contains(TreeView2)) {
				TreeView2.Height						= Unit.Pixel(_treeheight);
				TreeView2.Width							= Unit.Percentage(100);
				TreeView2.BorderStyle					= BorderStyle.Solid;  
				TreeView2.ClientScriptLocation			= "~/componentart_webui_client/";
				TreeView2.EnableViewState				= true;

				TreeView2.ExpandCollapseImageWidth		= 15;
				TreeView2.ExpandCollapseImageHeight		= 15;			
				TreeView2.NodeLabelPadding				= 3;
				TreeView2.ItemSpacing					= 0;
				TreeView2.DefaultImageHeight			= 16;
				TreeView2.DefaultImageWidth				= 16;
				TreeView2.LineImageHeight				= 20;
				TreeView2.LineImageWidth				= 19;
				TreeView2.ExtendNodeCells				= false;

				TreeView2.ImagesBaseUrl					= "~/images/";
				TreeView2.LineImagesFolderUrl			= "~/images/lines/";
				TreeView2.ShowLines						= false; 
				TreeView2.LeafNodeImageUrl				= "aduserfolder.gif";
				TreeView2.ExpandedParentNodeImageUrl	= "adrootfolder.gif";
				TreeView2.ParentNodeImageUrl			= "adrootfolder.gif";
				TreeView2.ExpandImageUrl				= "col.gif";
				TreeView2.CollapseImageUrl				= "exp.gif";
				
				TreeView2.AutoPostBackOnSelect			= true;
    
				TreeView2.CssClass						= "TreeView";
				TreeView2.NodeCssClass					= "TreeNode";
				TreeView2.NodeEditCssClass				= "NodeEdit";
				TreeView2.HoverNodeCssClass				= "HoverTreeNode";
				TreeView2.SelectedHoverNodeCssClass		= "HoverTreeNode";
				TreeView2.SelectedNodeCssClass			= "SelectedTreeNode";
				TreeView2.KeyboardEnabled				= false;
				TreeView2.NodeEditingEnabled			= false;
			}
		}

		/// <summary>
		/// A cached tree is loaded and the method returns; otherwise LDAP is searched under each
		/// configured root and the tree is cached with a dependency on the filter file. The
		/// impersonation context is undone in the finally block, so the request identity comes back
		/// even after a COM error.
		/// </summary>
		private void BuildDirectoryTree() {
			if(IsTreeCacheExpired(dcache)) {
			} else {
				LoadTreeCache(TreeView2,dcache);
				lblStatus.Text += @"Currently using cached Directory tree";
				return;
			}

			TreeViewNode _rootnode;
			TreeViewNode _usersnode;
			TreeViewNode _groupsnode;

			ADUsersGroups _aduserdirectory = null;

			string ldapRoots = spspm_settings["DirectoryRoot"];
			string domainName = spspm_settings["DirectoryServer"];

			// This reverts the thread to the process identity
		   
			g_logger.LogAction("Build Directory Tree","Before Impersonation");
			WindowsImpersonationContext impersonationContext=WindowsIdentity.Impersonate(IntPtr.Zero); 
			try {
				g_logger.LogAction("Build Directory Tree","After Impersonation");

				string strFilter = null;
				// The drop-down value comes from the file's "index" column while sLdapSearchFilter
				// is ordered by row position, so the two must agree: a value of "2" picks the
				// filter from the third row.
				int filter_index = Convert.ToInt16(lstADFilter.SelectedValue);
				strFilter =sLdapSearchFilter[filter_index];


				// DirectoryRoot may list several roots separated by '|'; each root gets its own
				// top node, and all are searched with the same filter and the DirectoryServer
				// setting.
				foreach(string ldapRoot in ldapRoots.Split('|')) {
					_aduserdirectory = new ADUsersGroups();	

					if(_aduserdirectory != null) {
						if(ldapRoot != null || ldapRoot != string.Empty) {
							_aduserdirectory.LDAPRoot = ldapRoot;
						}

						if(domainName != null || domainName != string.Empty) {
							_aduserdirectory.DNSDomain = domainName;
						}
								 
						// A search term wraps the selected filter in a name match, e.g. "smi" with
						// "(objectClass=user)" gives "(&(|(cn=smi*)(sn=smi*))(objectClass=user))".
						// The box is then cleared, so later roots reuse the wrapped filter instead
						// of wrapping it again.
						if(txtLdapSearch.Value != string.Empty) {
							strFilter = string.Format("(&(|(cn={0}*)(sn={0}*)){1})",EscapeLdapFilterValue(txtLdapSearch.Value),strFilter);
							txtLdapSearch.Value = null;
						}

						_aduserdirectory.LDAPSearch = strFilter;

						// Root, server and search are all assigned before the results and the root
						// entry are read.
						SearchResultCollection _adresultscol	= _aduserdirectory.LDAPResults;
						DirectoryEntry _rootde					= _aduserdirectory.LDAPTree;
						
						g_logger.LogAction("LDAP Root",ldapRoot);
						g_logger.LogAction("LDAP Server",domainName);
						g_logger.LogAction("LDAP Search",_aduserdirectory.LDAPSearch);
						
						if(_rootde != null) {
							_rootnode = CreateDirectoryNode(
								_rootde,null,_rootde.SchemaClassName,false);
							
							// The tooltip shows the entry's description, or its distinguished name
							// when there is none, plus the server name when DNSDomain is set.
							if((_aduserdirectory.DNSDomain != string.Empty)) {
								_rootnode.ToolTip = string.Format(@"{0}\nCurrent Server: [{1}]",
								(string)((_rootde.Properties["description"].Value != null)?_rootde.Properties["description"].Value : _rootde.Properties["distinguishedName"].Value),
								_aduserdirectory.DNSDomain);
							} else {
								_rootnode.ToolTip = string.Format(@"{0}",
								(string)((_rootde.Properties["description"].Value != null)?_rootde.Properties["description"].Value : _rootde.Properties["distinguishedName"].Value));
							}

							_rootnode.Expanded = true;
							TreeView2.Nodes.Add(_rootnode);
                            g_logger.LogAction("LDAP Tree Node Added", _rootnode.Value);

							// The Users and Groups nodes are folder pseudo-classes handled by
							// CreateDirectoryNode without a directory entry.
							_usersnode = CreateDirectoryNode(null,null,"userfolder",false);
							_usersnode.DroppingEnabled = bDragdropD;

							_groupsnode = CreateDirectoryNode(null,null,"groupfolder",false);
							_groupsnode.DroppingEnabled = bDragdropD;

							if(_adresultscol != null) {
								// Filter index 1 shows only the Users folder and 2 only the Groups
								// folder; any other index shows both. Results of a class whose
								// folder was not attached are still added to that folder but do
								// not appear, and classes other than user or group are dropped.
								switch (filter_index) {
									case(1):
										_rootnode.Nodes.Add(_usersnode);
										break;
									case(2):
										_rootnode.Nodes.Add(_groupsnode);
										break;
									default:
										_rootnode.Nodes.Add(_usersnode);
										_rootnode.Nodes.Add(_groupsnode);
										break;
								}
								
								try {
									foreach(SearchResult _adresults in _adresultscol) {
										DirectoryEntry _de = _adresults.GetDirectoryEntry();

										switch(_de.SchemaClassName.ToLower()) {
											case("user"):
												_usersnode.Nodes.Add(CreateDirectoryNode(
													_de,_aduserdirectory.NetBiosDomain,_de.SchemaClassName,true));
												break;
											case("group"):
												_groupsnode.Nodes.Add(CreateDirectoryNode(
													_de,_aduserdirectory.NetBiosDomain,_de.SchemaClassName,true));
												break;
											default:
												break;
										}
										g_logger.LogAction("LDAP Result Node Added",string.Format("{0}",(string)((_de.Properties["name"].Value != null)?_de.Properties["name"].Value : _de.Properties["distinguishedName"].Value)));
									}
								} catch(System.ArgumentException adse) {
									lblError.Text += adse.Message.ToString();
									g_logger.LogAction("LDAP Search Error",lblError.Text);
								}
						
							}
                        }
						if(_aduserdirectory != null) _aduserdirectory.Dispose();
					}
				}

				SaveTreeCache(TreeView2,dcache,nCachetime);

			} catch (COMException err) {
				lblError.Text += string.Format(@"{0} {1} 0x{2:X}",err.GetType(),err.Message,err.ErrorCode);
				g_logger.LogAction("COM Exception",lblError.Text);
			} finally {
				if(impersonationContext!=null)
					impersonationContext.Undo(); 
			}
		}

		/// <summary>
		/// Escapes the LDAP filter special characters so typed text is matched literally, e.g.
		/// "a*(b)" becomes "a\2a\28b\29"; null is returned unchanged.
		/// </summary>
		private static string EscapeLdapFilterValue(string value) {
			if(value == null)
				return value;

			System.Text.StringBuilder _sb = new System.Text.StringBuilder();
			foreach(char _c in value) {
				switch(_c) {
					case '\\':
						_sb.Append(@"\5c");
						break;
					case '*':
						_sb.Append(@"\2a");
						break;
					case '(':
						_sb.Append(@"\28");
						break;
					case ')':
						_sb.Append(@"\29");
						break;
					case '\0':
						_sb.Append(@"\00");
						break;
					default:
						_sb.Append(_c);
						break;
				}
			}
			return _sb.ToString();
		}

		/// <summary>
		/// Fills sLdapSearchFilter on every call, but adds drop-down items only on the first
		/// request or when the directory cache is gone, since at other times the items come back
		/// from view state. ReadXml throws FileNotFoundException for a missing file, which
		/// Page_Load reports. With no rows, the array stays null and a status message is shown.
		/// </summary>
		private void BuildLdapFilter(string filename) {
			LdapFilterList _filterlist = new LdapFilterList();
			_filterlist.ReadXml(filename);

			_filterlist.BeginInit();
			_filterlist.EnforceConstraints = false;
			_filterlist.Locale = Thread.CurrentThread.CurrentUICulture;
			_filterlist.EndInit();

			int nRowCount = _filterlist.Tables[0].Rows.Count;

			if(nRowCount>0) {
				sLdapSearchFilter = new string[nRowCount];

				// Clearing first keeps a rebuild from doubling the items restored from view state.
				if(IsTreeCacheExpired(dcache)) lstADFilter.Items.Clear();

				for(int i=0;i<nRowCount;i++) {
					DataRow _datarow = _filterlist.Tables[0].Rows[i];
					
					if(!IsPostBack || IsTreeCacheExpired(dcache)) {
						ListItem _lst = new ListItem(_datarow["name"].ToString(),_datarow["index"].ToString());
						lstADFilter.Items.Add(_lst);
					}

					sLdapSearchFilter[i] = _datarow["filter"].ToString();
					if(sLdapSearchFilter[i].Length == 0)
						sLdapSearchFilter[i] = null;
				}				
			} else {
				lblStatus.Text += @"No LDAP filters were found";
			}
		}

		#endregion
   		
		#region Event Handlers

		/// <summary>
		/// Toggles between the grid and the LDAP edit panel and empties the directory tree. While
		/// editing, both trees and the filter list are disabled, and the portal tree stops posting
		/// back on select; closing the editor rebuilds the directory tree, from cache if an entry
		/// is still present.
		/// </summary>
		private void cmd_EditLdapFilter(object sender, System.EventArgs e) {
			DataGridDiv.Visible = !DataGridDiv.Visible;
			LdapEditDiv.Visible = !LdapEditDiv.Visible;
			TreeView2.Nodes.Clear();

			if(LdapEditDiv.Visible) {
				cmdEditLdap.Text = "Close LDAP Edit";
				TreeView1.Enabled							= false;
				TreeView1.AutoPostBackOnSelect				= false;
				TreeView2.Enabled							= false;
				lstADFilter.Enabled							= false;
			} else {
				cmdEditLdap.Text							= "Edit LDAP";
				lstADFilter.Enabled							= true;
				TreeView1.Enabled							= true;
				TreeView1.AutoPostBackOnSelect				= true;
				TreeView2.Enabled							= true;
				BuildDirectoryTree();
			}
		}
		/// <summary>
		/// Nodes are cleared before rebuilding so the new nodes are not appended to the old ones.
		/// The portal cache is dropped when clear-cache or personal sites is checked, since either
		/// changes what should be listed; personal sites is unchecked afterwards, so the next
		/// refresh lists non-personal sites again. The directory cache is dropped only on
		/// clear-cache.
		/// </summary>
		private void cmdRefresh_Click(object sender, System.EventArgs e) {	

			LinkButton _locator = (LinkButton) sender;				

			if(_locator.ID == cmdRefreshPTree.ID) {
				TreeView1.Nodes.Clear();
				if(chkClearCache.Checked || chkPersonalSites.Checked) {
					chkClearCache.Checked = false;
					RemoveTreeCache(pcache);
				}
				BuildPortalTree();
				chkPersonalSites.Checked = false;
			} else if(_locator.ID == cmdRefreshDTree.ID) {
				TreeView2.Nodes.Clear();
				if(chkClearCache.Checked) {
					chkClearCache.Checked = false;
					RemoveTreeCache(dcache);
				}
				BuildDirectoryTree();
			}
		}

		/// <summary>
		/// Turns the checked directory nodes into SPUserInfo entries and adds them to every checked
		/// role node in the portal tree. A directory Value "DOM\abc|" splits into login "DOM\abc"
		/// and an empty email; the node text becomes the name. Folder nodes have no checkbox, so
		/// only user and group nodes are collected.
		/// </summary>
		private void cmd_AddUserToSelectedSites(object sender, System.EventArgs e) {

			string _siteid = null;
			string _userid = null;
			string _webid = null;
			int _permid = 0;
			SPSiteUser _spuser = null;

			int _checkpositive = TreeView2.CheckedNodes.Length;
			SPUserInfo[] uiMember_Array = new SPUserInfo[_checkpositive];
			if(_checkpositive > 0) {
				for(int i = 0; i< _checkpositive; i++) {
					TreeViewNode _sourcenodeG	= TreeView2.CheckedNodes[i];
					
					if(_sourcenodeG.Checked) {
						string[] _sourcestringG		= _sourcenodeG.Value.Split('|');

						uiMember_Array[i].Name		= _sourcenodeG.Text;
						uiMember_Array[i].LoginName = _sourcestringG[0];
						uiMember_Array[i].Email		= _sourcestringG[1];
					}
				}
			} else {
				lblStatus.Text += string.Format(@"<strong>Please select users/groups from the directory tree first</strong>");
				return;
			}

			if(TreeView1.CheckedNodes.Length>0) {
				foreach(TreeViewNode _destnodeG in TreeView1.CheckedNodes) {
					if(_destnodeG.Checked) {

						string[] _deststringG = _destnodeG.Value.Split('|');
						// Only role nodes accept members; any other checked node is reported and
						// unchecked.
						if(_deststringG[0] == "PermID") {
							_spuser = null;
							try {
								// Site and web ids come from the role node's ancestors; _webid
								// stays null when the role hangs directly under a site node. The
								// role id is taken from the node's own Value.
								GetNodeTreeValues(_destnodeG,ref _siteid,ref _webid,ref _userid,ref _permid);
								_spuser = new SPSiteUser(_siteid,_webid);
								_spuser.SPUserWeb.AllowUnsafeUpdates = true;
								
								SPUserCollection _spusercoll = _spuser.GetUsersFromRoles(Convert.ToInt32(_deststringG[1]));
								_spusercoll.AddCollection(uiMember_Array);
								_destnodeG.Checked = false;
							} catch(Microsoft.SharePoint.SPException spe) {
								lblError.Text += spe.Message.ToString();
							} finally {
								// The role's children are reloaded from SharePoint even after an
								// error, so the tree shows the real membership.
								if(_spuser != null) {
									_destnodeG.Nodes.Clear();
									_destnodeG.Expanded = true;
									SPUserCollection _spusercoll = _spuser.GetUsersFromRoles(Convert.ToInt32(_deststringG[1]));
									CreateUserNodes(_destnodeG,_spusercoll);
									_spuser.Dispose();
								}
							}
						} else {
							lblError.Text += string.Format(@"<strong>A selected node was not a role [{0}]</strong><br/>",_destnodeG.Text);
							_destnodeG.Checked = false;
						}
					}
				}
				// The old entry is removed first because SaveTreeCache only inserts when the key
				// is absent; BuildPortalTree then takes the cache branch, so the edited in-memory
				// tree is kept instead of a fresh server read.
				RemoveTreeCache(pcache);
				SaveTreeCache(TreeView1,pcache,nCachetime);
				BuildPortalTree();
			} else {
				lblStatus.Text += string.Format(@"<strong>Please select a role(s) from the portal site tree to add the users/groups</strong>");
			}
		}
		
		/// <summary>
		/// Removes each checked user node from its parent role, identifying the user by the login
		/// at index 1 of its Value, and also from the site collection users when chkRemoveSCU is
		/// checked and the current user is a site admin. The site, web and role come from the
		/// user's parent role node.
		/// </summary>
		private void cmd_DelUserFromSelectedSites(object sender, System.EventArgs e) {
			string _siteid = null;
			string _userid = null;
			string _webid = null;
			int _permid = 0;
			SPSiteUser _spuser = null;

			int _checkpositive = TreeView1.CheckedNodes.Length;
			if(_checkpositive > 0) {
				foreach(TreeViewNode _sourcenode in TreeView1.CheckedNodes) {
					
					if(_sourcenode.Checked) {

						string[] _sourcestring = _sourcenode.Value.Split('|');

						if(_sourcestring[0] == "UserID") {
							try {
								GetNodeTreeValues(_sourcenode.ParentNode,ref _siteid,ref _webid,ref _userid,ref _permid);
								_spuser = new SPSiteUser(_siteid,_webid);
								_spuser.SPUserWeb.AllowUnsafeUpdates = true;

								_spuser.GetUsersFromRoles(_permid).Remove(_sourcestring[1]);
								_sourcenode.ParentNode.Nodes.Remove(_sourcenode);

								if(chkRemoveSCU.Checked) {
									if(_spuser.IsSiteAdmin()) {
										_spuser.IncludeSiteUsers = true;
										_spuser.GetSPUsersFromSite().Remove(_sourcestring[1]);										
										chkRemoveSCU.Checked = false;
									} else {
										lblStatus.Text = "You are not a site collection administrator";
									}
								}
							} catch(Microsoft.SharePoint.SPException spe) {
								lblError.Text += spe.Message.ToString();
							} finally {
									if(_spuser != null)
										_spuser.Dispose();
							}
						} else {
							lblError.Text += string.Format(@"<strong>A selected node was not a user [{0}]</strong><br/>",_sourcenode.Text);
							_sourcenode.Checked = false;
						}
					}
				}
				// Same cache replacement as in the add handler, so the tree without the removed
				// nodes becomes the cached one.
				RemoveTreeCache(pcache);
				SaveTreeCache(TreeView1,pcache,nCachetime);
				BuildPortalTree();
			} else {
				lblStatus.Text += string.Format(@"<strong>Please select users from the portal site tree first</strong>");
			}
		}

		/// <summary>
		/// Does nothing while the LDAP edit panel is open. The directory cache is dropped so the
		/// new filter or search text takes effect; the search button is recognised by sender type,
		/// and only a search expands every node.
		/// </summary>
		private void lstADFilter_SelectionChanged(object sender, System.EventArgs e) {
			if(DataGridDiv.Visible) {
				TreeView2.Nodes.Clear();
				RemoveTreeCache(dcache);
				BuildDirectoryTree();

				if(sender.GetType() == cmdLdapSearch.GetType()) {
					TreeView2.ExpandAll();
				}
			}

		}

		private void SiteTree_NodeMoved(object sender,TreeViewNodeMovedEventArgs e) {

			string _siteid = null;
			string _userid = null;
			string _webid = null;
			int _permid = 0;
			
			// A moved root node has no parent and is ignored.
			if(e.Node.ParentNode != null) {
				GetNodeTreeValues(e.Node,
					ref _siteid,
					ref _webid,
					ref _userid,
					ref _permid);

				Response.Write(e.Node.ParentNode.Text);
			}
		}

		/// <summary>
		/// Fills the grid for the selected node and points HyperLink1 at the matching admin page.
		/// The prefix of the node's Value picks the content: a role lists its users, a user lists
		/// the sites they belong to, and a web or site lists its users. Webs that inherit
		/// permissions open the permissions page; otherwise a role opens its group page, e.g. web
		/// URL + "/_layouts/1033/grpmbrs.aspx?role=Reader".
		/// </summary>
		private void SiteTree_NodeSelected(object sender, TreeViewNodeEventArgs e) {

			string _adminpage			= string.Empty;
			string _siteid				= null;
			string _userid				= null;
			string _webid				= null;	
			int _permid					= 0;

			SPUtility.EnsureSessionCredentials((SPSessionCredentialsFlags)1);

			SPSiteUser _spuser = null;

			try {
				GetNodeTreeValues(e.Node,
					ref _siteid,
					ref _webid,
					ref _userid,
					ref _permid);
				_spuser = new SPSiteUser(_siteid,_webid);
				_spuser.SPRights = g_webrights;

				string[] _nodestring = e.Node.Value.Split('|');

				switch(_nodestring[0]) {
					case("PermID"):
						_spuser.SPRoleID = _permid;
						lblGridMessage.Text = "Users in selected role: ";
						UserDataGrid.DataSource			= BuildUserRolesDataSet(_spuser).Tables["User"];
						DataGridUserColumns(UserDataGrid);
						_adminpage = (_spuser.IsInherited())?sWebPermPage:sWebGroupPage + e.Node.Text;
						break;
					case("UserID"):
						lblGridMessage.Text = "Sites the selected user is a role member of: ";
						UserDataGrid.DataSource			= BuildUserSitesDataSet(_spuser,_userid).Tables[0];
						DataGridSiteColumns(UserDataGrid);
						// Index 3 of a user node's Value is the user ID appended to the user edit
						// page.
						_adminpage = (_spuser.IsInherited())?sWebPermPage:sUserEditPage + e.Node.Value.Split('|')[3];
						break;
					case("WebID"):
						lblGridMessage.Text = "Users for selected web: ";
						UserDataGrid.DataSource			= BuildUserRolesDataSet(_spuser).Tables["User"];
						DataGridUserColumns(UserDataGrid);
						_adminpage = (_spuser.IsInherited())?sWebPermPage:sWebAdminPage;
						break;
					default:
						lblGridMessage.Text = "Users for selected site: ";
						UserDataGrid.DataSource			= BuildUserRolesDataSet(_spuser).Tables["User"];
						DataGridUserColumns(UserDataGrid);
						_adminpage = (_spuser.IsInherited())?sWebPermPage:sWebAdminPage;
						break;
				}

				chkRemoveSCU.Enabled								= _spuser.IsSiteAdmin();
				_spuser.Dispose();

				UserDataGrid.DataBind();
				HyperLink1.Text										= e.Node.Text;
				HyperLink1.NavigateUrl								= string.Format(
					"javascript:SPSPM_WindowOpener('{0}');",HttpUtility.JavaScriptStringEncode(_spuser.WebSiteUrl+ sLayoutLocale + _adminpage));

			} catch(Exception x) {
				// Any failure replaces the error label text rather than appending to it.
				lblError.Text = x.Message;
			}
		}

		private void SiteTree_PreRender(object sender, System.EventArgs e) {
			if(!this.IsPostBack) {
				string _control = ((TreeView)sender).ID;

				if(_control == TreeView2.ID) {
				}
			}
		}


		/// <summary>
		/// Maps a child table of the grid's DataSet to its template file; any other child table
		/// name throws, so a new child table needs a case here.
		/// </summary>
		private void DataGrid1_TemplateSelection(object sender, HierarGridTemplateSelectionEventArgs e) {

			switch(e.Row.Table.TableName) {
				case("Roles"):
					e.TemplateFilename				= @"Templates\RolesList.ascx";
					break;
				case("Sites"):
					e.TemplateFilename				= @"Templates\SitesList.ascx";
					break;
				default:
					throw new NotImplementedException(
					string.Format("Unexpected child row in TemplateSelection event [{0}]",e.Row.Table.TableName)); 
			}
		}
		
		private void DataGrid1_SelectedIndexChanged(object sender, System.EventArgs e) {
			System.Web.UI.WebControls.DataGrid _dgselection = (System.Web.UI.WebControls.DataGrid) sender;
		}

		private void DataGrid_ItemCreated(object sender, System.Web.UI.WebControls.DataGridItemEventArgs e) {
		}
		#endregion

		#region Node and drag and drop event handlers

		/// <summary>
		/// Builds a collapsed, enabled portal node; callers set Selectable and the images.
		/// </summary>
		private TreeViewNode CreatePortalNode(string TVtext,string TVvalue,string TVtooltip,bool TVshowcheckbox) {
			TreeViewNode _node		= new TreeViewNode();
			_node.Text				= TVtext;
			_node.Value				= TVvalue;
			_node.ToolTip			= TVtooltip;
			_node.ShowCheckBox		= TVshowcheckbox;
			_node.Expanded			= false;
			_node.Enabled			= true;
			return _node;
		}

		/// <summary>
		/// TVClass picks the label and icon: "userfolder" and "groupfolder" need no directory
		/// entry, and user and group nodes get Value "NETBIOS\sAMAccountName|mail", which the add
		/// handler splits on '|'. Any other class leaves the text empty but still gets the shared
		/// settings below. ExpandedImageUrl copies the chosen icon so it does not change on expand.
		/// </summary>
		private TreeViewNode CreateDirectoryNode(DirectoryEntry _de,string netBiosDomain,string TVClass,bool TVshowcheckbox) {
			TreeViewNode _node		= new TreeViewNode();

			switch(TVClass.ToLower()) {
				case("organizationalunit"):
					_node.Text				= string.Format("{0}",(string)((_de.Properties["name"].Value != null)?_de.Properties["name"].Value : _de.Properties["distinguishedName"].Value));
					_node.ImageUrl			= "folder_open.gif";	
					_node.Selectable		= false;
					break;
				case("domaindns"):
					_node.Text				= string.Format("{0}",(string)((_de.Properties["name"].Value != null)?_de.Properties["name"].Value : _de.Properties["distinguishedName"].Value)).ToUpper();
					_node.ImageUrl			= "adrootfolder.gif";
					_node.Selectable		= false;
					break;
				case("userfolder"):
					_node.Text				= "Users";
					_node.ImageUrl			= "aduserfolder.gif";
					_node.Selectable		= false;
					break;
				case("groupfolder"):
					_node.Text				= "Groups";
					_node.ImageUrl			= "adgroupfolder.gif";
					_node.Selectable		= false;
					break;
				case("user"):
					_node.Value				= string.Format("{0}\\{1}|{2}",netBiosDomain,_de.Properties["sAMAccountName"].Value,_de.Properties["mail"].Value);
					_node.Text				= string.Format("{0}",_de.Properties["name"].Value);
					_node.ToolTip			= string.Format("Ldap: {0}\nCreated: {1}\n{2}",_de.Properties["distinguishedName"].Value,_de.Properties["whenCreated"].Value,_de.Properties["description"].Value);
					_node.ImageUrl			= "user.gif";
					_node.SelectedImageUrl	= "user_sel.gif";
					_node.DraggingEnabled	= bDragdropD;
					_node.Selectable		= false;
					break;
				case("group"):
					_node.Value				= string.Format("{0}\\{1}|{2}",netBiosDomain,_de.Properties["sAMAccountName"].Value, _de.Properties["mail"].Value);
					_node.Text				= string.Format("{0}",_de.Properties["name"].Value);
					_node.ToolTip			= string.Format("Ldap: {0}\nCreated: {1}\n{2}",_de.Properties["distinguishedName"].Value,_de.Properties["whenCreated"].Value,_de.Properties["description"].Value);
					_node.ImageUrl			= "userole.gif";
					_node.SelectedImageUrl	= "userole_sel.gif";
					_node.DraggingEnabled	= bDragdropD;
					_node.Selectable		= false;
					break;
			}    

			_node.Enabled			= true;
			_node.ShowCheckBox		= TVshowcheckbox;
			_node.Expanded			= false;
			_node.HoverCssClass		= "DisabledTreenode";
			_node.ExpandedImageUrl	= _node.ImageUrl;
			return _node;
		}

		/// <summary>
		/// Walks from the node up to the root, Depth+1 levels, and sets the out value for each
		/// prefix seen; prefixes it does not see keep the caller's values. A run of consecutive
		/// nodes with the same prefix is read once, at the nearest node, so for nested
		/// unique-permission webs the closest web wins. Example: user under role under web under
		/// site gives depth 3, so four steps set the user, role, web and site. A root node skips
		/// the loop and its site id is read from its own Value.
		/// </summary>
		private void GetNodeTreeValues(TreeViewNode _node,ref string _siteid,ref string _webid, ref string _userid, ref int _permid) {

			int _len = _node.Depth+1;
			string[] _hsource = null;
			string _hlast = null;
			
			TreeViewNode _hcurrent = _node;
			if(_hcurrent.ParentNode != null)
			for(int i=0;i<_len;i++) {
				_hsource = _hcurrent.Value.Split('|');

				if(_hsource[0] != _hlast) {
					_hlast = _hsource[0];

					switch(_hlast) {
						case("UserID"):
							_userid = _hsource[1];
							break;
						case("PermID"):
							_permid = Convert.ToInt32(_hsource[1]);
							break;
						case("WebID"):
							_webid = _hsource[1];
							break;
						case("SiteID"):
							_siteid = _hsource[1];
							break;
						default:
							break;
					}
				}

				if(_hcurrent.ParentNode != null)
					_hcurrent = _hcurrent.ParentNode;								
			}
			
			if(_node.ParentNode == null)	{
				_hsource = _node.Value.Split('|');
				_siteid = _hsource[1];
			}
		}
		#endregion

		#region Tree Caching
		/// <summary>
		/// An entry counts as expired once the cache no longer holds it, whether by timeout, file
		/// dependency or RemoveTreeCache.
		/// </summary>
		private bool IsTreeCacheExpired(string cachename) {
			if(Cache[cachename] == null)	{
				return true;
			}
			else {
				return false;
			}
		}

		private void LoadTreeCache(TreeView tree,string cachename) {

			if(Cache[cachename] != null) {
				try {
					tree.LoadXml((XmlDocument) Cache[cachename]);
				}
				catch(Exception e) {
					throw e;
				}
			}
		}

		/// <summary>
		/// Stores the tree as an XmlDocument only when the key is absent, so callers must remove
		/// the entry first to replace it. Expiry is absolute, now plus minutes, with no sliding
		/// window (10 minutes by default). Keys containing the directory key also depend on the
		/// filter file.
		/// </summary>
		private void SaveTreeCache(TreeView tree,string cachename,int minutes) {
			
			if(Cache[cachename] == null) {
				
				try	{
					XmlDocument _xmlcache = new XmlDocument();
					

					_xmlcache.LoadXml(tree.GetXml());
					if(cachename.IndexOf(dcache)<0) {
						Cache.Insert(cachename,_xmlcache,null,DateTime.Now.AddMinutes(minutes),TimeSpan.Zero,
							CacheItemPriority.Normal,null);
					} else {
						Cache.Insert(cachename,_xmlcache,new CacheDependency(dldapfilterfile),DateTime.Now.AddMinutes(minutes),TimeSpan.Zero,
							CacheItemPriority.Normal,null);
					}
				}
				catch(Exception e) {
					throw e;
				}
			}
		}
 
		private void RemoveTreeCache(string cachename) {
			if(Cache[cachename] != null) {
				Cache.Remove(cachename);
			}
		}
		#endregion	
		
		#region DataSet Utilities
		/// <summary>
		/// Builds one User row per site user returned by GetSPUsersFromSite, each with a Roles
		/// child row that holds one Role row per role; UserRoles joins the role names, e.g.
		/// "Reader" and "Contributor" give "Reader,Contributor" once the trailing comma is trimmed.
		/// UserID and LoginName hold page URLs for the grid links rather than raw ids. A null user
		/// collection returns an empty DataSet.
		/// </summary>
		private DataSet BuildUserRolesDataSet(SPSiteUser _spsiteuser) {

			SPUsersRoles.UserRow _userrow			= null;
			SPUsersRoles.RolesRow _roles			= null;
			SPUsersRoles.RoleRow _role				= null;
				
			SPUsersRoles _spusersroles = new SPUsersRoles();

			
			_spusersroles.BeginInit();
			_spusersroles.DataSetName				= "SPUsersRoles";
			_spusersroles.EnforceConstraints		= false;
			_spusersroles.Locale					= Thread.CurrentThread.CurrentUICulture;
			_spusersroles.EndInit();

			SPUserCollection _spusercoll = _spsiteuser.GetSPUsersFromSite();
	
			if (_spusercoll!=null) {
				try {
					_spusersroles.User.BeginLoadData();

					foreach(SPUser _spuser in _spusercoll) {

						_userrow							= _spusersroles.User.NewUserRow();
						_userrow.UserID						= string.Format(@"{0}{1}{2}{3}",
																HttpUtility.JavaScriptStringEncode(_spsiteuser.WebSiteUrl),
																sLayoutLocale,
																sUserEditPage,
																_spuser.ID);
						// An empty display name falls back to the login name.
						_userrow.Name						= ((_spuser.Name != string.Empty)?_spuser.Name:_spuser.LoginName);
						_userrow.Email						= _spuser.Email;						
						_userrow.DomainGroup				= _spuser.IsDomainGroup;
						_userrow.SiteAdmin					= _spuser.IsSiteAdmin;
						// The login name goes on the end of the permissions page URL, and
						// DataGridUserColumns appends ",user" when it builds the link.
						_userrow.LoginName					= HttpUtility.JavaScriptStringEncode(_spsiteuser.WebSiteUrl + sLayoutLocale + sUserPermPage + _spuser.LoginName);

						SPRoleCollection _userroles = _spuser.Roles;
						
						if(_userroles != null) {
							
							_spusersroles.Roles.BeginLoadData();
							_roles						= _spusersroles.Roles.NewRolesRow();
							_roles.SetParentRow(_userrow);

							string _roleString = string.Empty;

							foreach(SPRole _sprole in _userroles) {
								_role					= _spusersroles.Role.NewRoleRow();
								_role.SetParentRow(_roles);
								_role.Name				= _sprole.Name;
								_roleString				+= string.Format(@"{0},",_sprole.Name);
								_role.Description		= _sprole.Description;
								_spusersroles.Role.AddRoleRow(_role);
							}
							
							_userrow.UserRoles = _roleString.TrimEnd(',');
							_spusersroles.Roles.AddRolesRow(_roles);
							_spusersroles.Roles.EndLoadData();
						}
						_spusersroles.User.AddUserRow(_userrow);
					}
					_spusersroles.User.EndLoadData();

				} catch(Microsoft.SharePoint.SPException sps) {
					throw sps;
				}
			}

			return _spusersroles;
		}
		
		
		/// <summary>
		/// GetUserSites fills the DataSet, then each row's link columns are rewritten into page
		/// paths for DataGridSiteColumns, e.g. SiteURL "sub" becomes
		/// "/sub/_layouts/1033/webadmin.aspx". Values are JavaScript-encoded because the grid
		/// places them inside a javascript: call.
		/// </summary>
		private DataSet BuildUserSitesDataSet(SPSiteUser _spsiteuser,string _userid) {

			SPUsersSites _spsitelist = new SPUsersSites();

			_spsitelist.BeginInit();
			_spsitelist.EnforceConstraints			= false;
			_spsitelist.Locale						= Thread.CurrentThread.CurrentUICulture;
			_spsitelist.EndInit();
			
			_spsiteuser.GetUserSites(_userid,ref _spsitelist);

			if(_spsitelist.Tables[0].Rows.Count>0) {
				foreach(DataRow _row in _spsitelist.Tables[0].Rows) {

					if(_row["IsWeb"] != null) {
						string _loginname			= HttpUtility.JavaScriptStringEncode(_row["LoginName"].ToString());
						string _url					= HttpUtility.JavaScriptStringEncode(_row["SiteURL"].ToString());
						
						if(_url != string.Empty)
							_url = "/" + _url;

						// ",user" is appended here because the site grid's format string does not
						// add it, unlike the user grid.
						_row["LoginName"]			= string.Format(@"{0}{1},user",
														_url,
														sLayoutLocale + sUserPermPage + _loginname);
						
						_row["UserID"]				= string.Format("{0}{1}{2}",
														_url,
														sLayoutLocale + sUserEditPage,
														_row["UserID"]);

						_row["RoleID"]				= string.Format("{0}{1}{2}",
														_url,
														sLayoutLocale + sWebGroupPage,
														HttpUtility.JavaScriptStringEncode(_row["Role"].ToString()));

						_row["SiteURL"]				= string.Format("{0}{1}",
														_url,
														sLayoutLocale + sWebAdminPage);
					} else
						_row.Delete();
				}
			}
			return _spsitelist;
		}

		/// <summary>
		/// Adds to _al the URLs of sites where the user is in the "Administrator" group or flagged
		/// as site admin, using the same nMaxSiteTree cap and "personal" exclusion as the
		/// administrator path in BuildPortalTree.
		/// </summary>
		private void BuildUserAdminSitesDataSet(SPSiteUser _spsiteuser,string _userid,ref ArrayList _al) {

			int _limit = nMaxSiteTree;

			// Check for Site Admin privileges
			SPSiteList _sitelist = new SPSiteList();

			_sitelist.BeginInit();
			_sitelist.EnforceConstraints			= false;
			_sitelist.Locale						= Thread.CurrentThread.CurrentUICulture;
			_sitelist.EndInit();

			_spsiteuser.GetUserAdminSites(_userid,ref _sitelist);

			if(_sitelist.Tables[0].Rows.Count>0) {
				foreach(DataRow _row in _sitelist.Tables[0].Rows) {

					if(_limit<=0) break;

					if(_row["SiteGroup"].ToString() == "Administrator" || Convert.ToBoolean(_row["SiteAdmin"])) {
						
						string _siteurl = _row["SiteURL"].ToString();

						if( (_siteurl.IndexOf("personal")<0) || (chkPersonalSites.Checked) ) {
							_al.Add(_siteurl);
							_limit--;
						}

					}
				}
			}
		}


		/// <summary>
		/// Columns are cleared and auto-generation is turned off so switching between the user and
		/// site views does not stack columns; the field names must match the User table built by
		/// BuildUserRolesDataSet.
		/// </summary>
		private void DataGridUserColumns(HierarGrid _datagrid) {

			_datagrid.Columns.Clear();
			_datagrid.AutoGenerateColumns				= false;
			
			HyperLinkColumn _hlcLoginName				= new HyperLinkColumn();
			_hlcLoginName.DataNavigateUrlField			= "LoginName";
			_hlcLoginName.DataTextField					= "Name";
			_hlcLoginName.HeaderText					= "Site User";
			_hlcLoginName.DataNavigateUrlFormatString	= "javascript:SPSPM_WindowOpener('{0},user');";
			_hlcLoginName.DataTextFormatString			= "{0}";
			_datagrid.Columns.Add(_hlcLoginName);

			BoundColumn _bcUserRolesName				= new BoundColumn();
			_bcUserRolesName.DataField					= "UserRoles";
			_bcUserRolesName.HeaderText					= "Site Group Membership";
			_bcUserRolesName.DataFormatString = @"{0}";
			_datagrid.Columns.Add(_bcUserRolesName);

			_hlcLoginName								= new HyperLinkColumn();
			_hlcLoginName.DataNavigateUrlField			= "UserID";
			_hlcLoginName.DataNavigateUrlFormatString	= "javascript:SPSPM_WindowOpener('{0}');";
			_hlcLoginName.DataTextField					= "SiteAdmin";
			_hlcLoginName.HeaderText					= "Site Admin";
			_hlcLoginName.DataTextFormatString			= "{0} [Edit]";
			_datagrid.Columns.Add(_hlcLoginName);

			_hlcLoginName								= new HyperLinkColumn();
			_hlcLoginName.DataTextField					= "Email";
			_hlcLoginName.DataNavigateUrlField			= "Email";
			_hlcLoginName.HeaderText					= "User Email";
			_hlcLoginName.DataNavigateUrlFormatString	= "mailto:{0}";
			_hlcLoginName.DataTextFormatString			= "{0}";
			_datagrid.Columns.Add(_hlcLoginName);


			_bcUserRolesName							= new BoundColumn();
			_bcUserRolesName.DataField					= "DomainGroup";
			_bcUserRolesName.HeaderText					= "Group";
			_bcUserRolesName.DataFormatString = @"{0}";
			_datagrid.Columns.Add(_bcUserRolesName);
		}

		/// <summary>
		/// Field names must match the rows rewritten by BuildUserSitesDataSet; the first link uses
		/// LoginName as is, because the ",user" suffix is already in the data.
		/// </summary>
		private void DataGridSiteColumns(HierarGrid _datagrid) {

			_datagrid.Columns.Clear();
			_datagrid.AutoGenerateColumns				= false;
			
			HyperLinkColumn _hlcLoginName				= new HyperLinkColumn();
			_hlcLoginName.DataNavigateUrlFormatString	= "javascript:SPSPM_WindowOpener('{0}');";
			_hlcLoginName.DataNavigateUrlField			= "LoginName";
			_hlcLoginName.DataTextField					= "SiteTitle";
			_hlcLoginName.HeaderText					= "Site Name";
			_hlcLoginName.DataTextFormatString			= "{0}";
			_datagrid.Columns.Add(_hlcLoginName);

			_hlcLoginName								= new HyperLinkColumn();
			_hlcLoginName.DataNavigateUrlFormatString	= "javascript:SPSPM_WindowOpener('{0}');";
			_hlcLoginName.DataNavigateUrlField			= "RoleID";
			_hlcLoginName.DataTextField					= "Role";
			_hlcLoginName.HeaderText					= "Site Group Membership";
			_hlcLoginName.DataTextFormatString			= "{0}";
			_datagrid.Columns.Add(_hlcLoginName);

			_hlcLoginName								= new HyperLinkColumn();
			_hlcLoginName.DataNavigateUrlField			= "UserID";
			_hlcLoginName.DataNavigateUrlFormatString	= "javascript:SPSPM_WindowOpener('{0}');";
			_hlcLoginName.DataTextField					= "SiteAdmin";
			_hlcLoginName.HeaderText					= "Site Admin";
			_hlcLoginName.DataTextFormatString			= "{0} [Edit]";
			_datagrid.Columns.Add(_hlcLoginName);

			_hlcLoginName								= new HyperLinkColumn();
			_hlcLoginName.DataNavigateUrlFormatString	= "javascript:SPSPM_WindowOpener('{0}');";
			_hlcLoginName.DataNavigateUrlField			= "SiteURL";
			_hlcLoginName.DataTextField					= "SiteTitle";
			_hlcLoginName.HeaderText					= "Manage Site";
			_hlcLoginName.DataTextFormatString			= "{0} [Manage]";
			_datagrid.Columns.Add(_hlcLoginName);

			BoundColumn _bcUserRolesName				= new BoundColumn();
			_bcUserRolesName.DataField					= "DomainGroup";
			_bcUserRolesName.HeaderText					= "Domain Group";
			_bcUserRolesName.DataFormatString = @"{0}";
			_datagrid.Columns.Add(_bcUserRolesName);
		}

		#endregion
	}
}
