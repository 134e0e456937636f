/*
 * Opens a SharePoint site and web by GUID and answers permission and membership questions about
 * the current user against them. InitSPSiteUser, called by the two-argument constructor or by the
 * caller after setting SPSiteID and SPWebID, must run before IsAllowed, IsSiteAdmin() and the
 * lookups, which use the opened m_usersite and m_userweb. Most lookups first call IsAllowed with
 * the SPRights property and return null when that check fails. GetUserSites and GetUserAdminSites
 * build a connection string for the web's first content database, run SQL held in resources under
 * the process identity, and fill a table of the caller's DataSet.
 */
using System;
using System.Resources;
using System.Reflection;
using System.Security.Principal;
using System.Data;
using System.Runtime.InteropServices;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;
using System.Data.SqlClient;

namespace SitePermissions.SiteUsers
{
  	public class SPSiteUser : ISPSiteUser, IDisposable
  	{
     	private bool disposed = false;
     	private bool m_bCacheRoles = true;
	    private bool m_IsInit = false;
	    private bool m_bSiteUsers = false;
  	      
	    private SPSite m_usersite = null;
	    private SPWeb m_userweb = null;
	    /// <summary>
	    /// Every lookup guarded by IsAllowed asks about these rights, which stay EmptyMask until
	    /// SPRights is set.
	    /// </summary>
	    private SPRights m_sprights = SPRights.EmptyMask;
	    /// <summary>
	    /// InitSPSiteUser parses this with new Guid, so it must hold a GUID string by the time that
	    /// method runs.
	    /// </summary>
	    private string m_spsiteid = "localhost";
	    private string m_spwebid = null;
	    /// <summary>
	    /// A nonzero value makes GetSPUsersFromSite return the users of this role instead of the
	    /// web's user list.
	    /// </summary>
	    private int		m_sproleid = 0;
	    private string m_sprolename = string.Empty;

      public bool IncludeSiteUsers
      {
        get { return m_bSiteUsers; }
        set { m_bSiteUsers = value; }
      }
      
      public SPSite SPUserSite
      {
        get { return m_usersite; }
		    set { m_usersite = value; }
      }
      
      public SPWeb SPUserWeb
      {
        get { return m_userweb; }
		    set { m_userweb = value; }
      }
      
      public SPRights SPRights
      {
        get { return m_sprights; }
		    set { m_sprights = value; }
      }
      
      public string SPSiteID
      {
        get { return m_spsiteid; }
		    // Clearing m_IsInit lets the next InitSPSiteUser call open the new site and web; this
		    // setter and SPWebID's both do this.
		    set { m_spsiteid = value;
              m_IsInit = false; }
      }
      
      public string SPWebID
      {
        get { return m_spwebid; }
		    set { m_spwebid = value;
              m_IsInit = false; }
      }

      public int SPRoleID
      {
        get { return m_sproleid; }
		    set { m_sproleid = value; }
      }

      public string SPRoleName
      {
        get { return m_sprolename; }
		    set { m_sprolename = value; }
      }
      
      public string WebSiteName
      {
        get
        {
          if (m_userweb == null) return null;
          return m_userweb.Name;
        }
      }
      
      public string WebSiteUrl
      {
        get
        {
          string uri = string.Empty;

          if (m_userweb != null)
          {
            Uri webSitePath = new Uri(m_userweb.Url);
            if ((webSitePath.AbsolutePath != null) && (webSitePath.AbsolutePath != "/"))
              uri = webSitePath.AbsolutePath;
          }
          
          return uri;
        }
      }
      
      public string WebSiteFullUrl
      {
        get
        {
          if (m_userweb == null) return string.Empty;
          return m_userweb.Url;
        }
      }
      
      public SPSiteUser()
      {       
      }

      public SPSiteUser(string _spsiteid, string _webid)
      {
        m_spsiteid = _spsiteid;
        
        // Equal ids leave m_spwebid null, so InitSPSiteUser opens the site's default web with
        // OpenWeb().
        if (_spsiteid.CompareTo(_webid) != 0)
          m_spwebid = _webid;
            
        InitSPSiteUser();
      }
           
      ~SPSiteUser()
      {
  	    Dispose(false);
      }

  	  public void Dispose()
  	  {
        Dispose(true);

        GC.SuppressFinalize(this);
      }

	    protected virtual void Dispose(bool disposing)
	    {
        if(!disposed)
        {
          // Site and web are closed in every case and are disposed only when called through
          // Dispose().
          if(m_usersite != null)
            m_usersite.Close();
          if(m_userweb != null)
            m_userweb.Close();
            
	        if(disposing)
	        {
	          if(m_usersite != null)
              m_usersite.Dispose();
	          if(m_userweb != null)
              m_userweb.Dispose();
          }
        }
        
          disposed = true;
      }
      
      public void InitSPSiteUser()
      {
        try
        {
          // Nothing is reopened while the current ids are already open.
          if ((!m_IsInit) && (m_spsiteid != null))
          {
            m_usersite = new SPSite(new Guid(m_spsiteid));
            if(m_spwebid != null)
              m_userweb = m_usersite.OpenWeb(new Guid(m_spwebid));
            else
              m_userweb = m_usersite.OpenWeb();
            
            m_userweb.Users.RetrieveAllRoles = m_bCacheRoles;
            m_IsInit = true;
          }
        }
        catch(SPException e)
        {
          throw e;
        }
      }

      public bool IsAllowed(SPRights _rights)
      {
        bool isAllowed = false;
        // The site's CatchAccessDeniedException setting is saved and turned off, so a denied check
        // raises UnauthorizedAccessException; that exception is caught and reported as false, and
        // finally restores the setting.
        bool catchSPDeniedException = m_usersite.CatchAccessDeniedException;

        try
        {
          m_usersite.CatchAccessDeniedException = false;
          isAllowed = m_userweb.Permissions.DoesUserHavePermissions(_rights);
        } 
        catch(UnauthorizedAccessException e)
        {
          // eat the exception
        } //end try
        finally
        {
          m_usersite.CatchAccessDeniedException = catchSPDeniedException;
        }

        return isAllowed;
      }
      
      public bool IsSiteAdmin()
      {
        bool isAllowed = false;
        // Same save, turn-off and restore pattern as IsAllowed, applied to the opened web.
        bool catchSPDeniedException = m_usersite.CatchAccessDeniedException;

        try
        {
          // check for sys admins
          m_usersite.CatchAccessDeniedException = false;
          isAllowed = m_userweb.UserIsSiteAdmin;
        } 
        catch(UnauthorizedAccessException e)
        {
          // eat the exception
        } //end try
        finally
        {
          m_usersite.CatchAccessDeniedException = catchSPDeniedException;
        }
             
        return isAllowed;
      }

      public bool IsSiteAdmin(string _spsiteid, string _webid)
      {
        bool isAllowed = false;
        SPWeb _userweb = null;
        
        try
        {
          // m_usersite is reused when the site id matches; otherwise it and m_spsiteid are
          // replaced, so later calls that use m_usersite act on the new site while m_userweb still
          // belongs to the earlier one.
          if ((m_spsiteid != _spsiteid) || (m_usersite == null))
          {
            m_spsiteid = _spsiteid;
            m_usersite = new SPSite(new Guid(m_spsiteid));
          }
          _userweb = m_usersite.OpenWeb(new Guid(_webid));
        }
        catch(SPException e)
        {
          throw e;
        }

        bool catchSPDeniedException = m_usersite.CatchAccessDeniedException;
        try
        {
          m_usersite.CatchAccessDeniedException = false;
          // True if the user is either a web admin or a site admin of the given web.
          isAllowed = (_userweb.UserIsWebAdmin || _userweb.UserIsSiteAdmin);
        } 
        catch(UnauthorizedAccessException e)
        {
          // eat the exception
        } //end try
        finally
        {
          m_usersite.CatchAccessDeniedException = catchSPDeniedException;
        }
              
        return isAllowed;
      }

      public bool IsInherited()
      {
        return  m_userweb != null ? m_userweb.Permissions.Inherited : false;
      }

      public SPUserCollection GetSPUsersFromSite()
      {
        // The role setting takes precedence, and that branch checks permissions through
        // GetUsersFromRoles; otherwise IncludeSiteUsers chooses between SiteUsers and Users.
        if (m_sproleid != 0) 
          return GetUsersFromRoles(m_sproleid);
        
        if (m_userweb != null)
          return m_bSiteUsers ? m_userweb.SiteUsers : m_userweb.Users;

        return null;
      }
      
      public SPUser GetSPUserFromSite(int _userid)
      {
        // With IncludeSiteUsers false this reads AllUsers, whereas GetSPUsersFromSite reads Users.
        if ((m_userweb != null) && IsAllowed(m_sprights))
	        return m_bSiteUsers ?  m_userweb.SiteUsers.GetByID(_userid) :
		                           m_userweb.AllUsers.GetByID(_userid);
        
        return null;
      }
      
      public SPUser GetSPUserFromSite(string _userid)
      {
        if ((m_userweb != null) && IsAllowed(m_sprights))
	        return m_bSiteUsers ?  m_userweb.SiteUsers[_userid] :
		                           m_userweb.AllUsers[_userid];
        
        return null;
      }
            
      public SPGroupCollection GetSPGroupsFromSite()
      {
        if ((m_userweb == null) || (!IsAllowed(m_sprights))) 
          return null;
        
        return m_userweb.Groups;
      }
      
      public SPGroup GetSPGroupFromSite(int _groupid)
      {
        if ((m_userweb == null) || (!IsAllowed(m_sprights))) 
          return null;

        return m_userweb.Groups.GetByID(_groupid);
      }
      
      public SPRoleCollection GetSPRolesFromSite()
      {
        if ((m_userweb == null) || (!IsAllowed(m_sprights))) 
          return null;
        return m_userweb.Roles;
      }
      
      public SPRole GetSPRoleFromSite(int _roleid)
      {
        if ((m_userweb == null) || (!IsAllowed(m_sprights))) 
          return null;
        return m_userweb.Roles.GetByID(_roleid);
      }
      
      public SPRole GetSPRoleFromSite(string _roleid)
      {
        if ((m_userweb == null) || (!IsAllowed(m_sprights))) 
          return null;
        // The string overload looks the role up by name through the collection indexer.
        return m_userweb.Roles[_roleid];
      }

      public SPUserCollection GetUsersFromRoles(string _role)
      {
        if ((m_userweb == null) || (!IsAllowed(m_sprights))) 
          return null;
        return m_userweb.Roles[_role].Users;
      }

      public SPUserCollection GetUsersFromRoles(int _role)
      {
        if ((m_userweb == null) || (!IsAllowed(m_sprights))) 
          return null;
        return m_userweb.Roles.GetByID(_role).Users;
      }
      
      public void GetUserSites(string username, ref SPUsersSites _ds)
      {
        string dbcon  = string.Empty;
        try
        {
          dbcon = GetConfigDatabase();             
          if (dbcon != string.Empty)
          {
            // Impersonating the zero token reverts the thread to the process account for the SQL
            // call, and Undo in finally restores the caller's identity even when the query throws.
            WindowsImpersonationContext impersonatedUser = WindowsIdentity.Impersonate(IntPtr.Zero);
            try
            {
              SqlConnection sqlCon = new SqlConnection(dbcon);
              
              SqlCommand sqlCom = new SqlCommand();
              SqlDataAdapter sqlDA = new SqlDataAdapter();
              sqlDA.SelectCommand = sqlCom;
              
              // The SQL text comes from the SQL resources, and its @Username parameter is bound
              // below.
              sqlCom.CommandText = GetResourceString(@"UserSiteList");
                  
              sqlCom.Parameters.Add(new SqlParameter(@"@Username", username));

              sqlCom.Connection = sqlCon;
              if (sqlCon.State == ConnectionState.Closed)
                      sqlCon.Open();
                  
              // The connection is opened explicitly above, so Fill leaves it open, and the Dispose
              // below closes it.
              sqlDA.Fill(_ds.UserSites);
              sqlDA.Dispose();
              sqlCon.Dispose();
            }
            finally
            {
              impersonatedUser.Undo();
            }
          }
          else
            throw new Microsoft.SharePoint.SPException("Cannot retrieve virtual server site database connection");
        }
		    catch(System.Data.SqlClient.SqlException sqle)
		    {
		      // A SqlException is rethrown as a plain Exception whose message carries the original
		      // message and the procedure name.
		      throw new System.Exception(string.Format("{0} {1}", sqle.Message, sqle.Procedure));
        }
        catch(System.Exception exp)
        {
          throw exp;
        }
      }
      
      public void GetUserAdminSites(string username, ref SPSiteList _ds)
      {
        string dbcon  = string.Empty;
        try
        {
          dbcon = GetConfigDatabase();             
          if (dbcon != string.Empty)
          {
            WindowsImpersonationContext impersonatedUser = WindowsIdentity.Impersonate(IntPtr.Zero);
            try
            {
              SqlConnection sqlCon = new SqlConnection(dbcon);
              
              SqlCommand sqlCom = new SqlCommand();
              SqlDataAdapter sqlDA = new SqlDataAdapter();
              sqlDA.SelectCommand = sqlCom;
              
              // Same flow as GetUserSites, but with the UserSiteAdminList query, and it fills the
              // SiteList table.
              sqlCom.CommandText = GetResourceString(@"UserSiteAdminList");
                  
              sqlCom.Parameters.Add(new SqlParameter(@"@Username", username));

              sqlCom.Connection = sqlCon;
              if (sqlCon.State == ConnectionState.Closed)
                      sqlCon.Open();
                  
              sqlDA.Fill(_ds.SiteList);
              sqlDA.Dispose();
              sqlCon.Dispose();
            }
            finally
            {
              impersonatedUser.Undo();
            }
          }
          else
            throw new Microsoft.SharePoint.SPException("Cannot retrieve virtual server site database connection");
        }
		    catch(System.Data.SqlClient.SqlException sqle)
		    {
		      throw new System.Exception(string.Format("{0} {1}", sqle.Message, sqle.Procedure));
        }
        catch(System.Exception exp)
        {
          throw exp;
        }
      }

      private string GetConfigDatabase()
      {
        string db = string.Empty;
        SPGlobalAdmin gAdmin = new SPGlobalAdmin();
        // Depends on m_userweb having been opened, because the virtual server is found from the
        // web's URL.
        SPVirtualServer vServer = gAdmin.OpenVirtualServer(new Uri(m_userweb.Url));
        
        SPContentDatabase contentDB = vServer.ContentDatabases[0];
        if ((vServer != null) && (contentDB != null))
        {

          // Only when both username and password are set is SiteDSNSQL used, with server,
          // database, username, password and assembly name; otherwise SiteDSN gets server,
          // database and assembly name.
          if (((contentDB.Password == null) || (contentDB.Password == string.Empty)) &&
              ((contentDB.Username == null) || (contentDB.Username == string.Empty)))
                db = String.Format(GetResourceString(@"SiteDSN"), contentDB.Server, contentDB.Name, Assembly.GetCallingAssembly().ToString());
          else if (((contentDB.Password == null) || (contentDB.Password == string.Empty)) ||
                   ((contentDB.Username == null) || (contentDB.Username == string.Empty)))
                db = String.Format(GetResourceString(@"SiteDSN"), contentDB.Server, contentDB.Name, Assembly.GetCallingAssembly().ToString());
          else
          db = String.Format(GetResourceString(@"SiteDSNSQL"), contentDB.Server, contentDB.Name, 
            contentDB.Username, contentDB.Password, Assembly.GetCallingAssembly().ToString());
        }
        else
          throw new Microsoft.SharePoint.SPException("Cannot retrieve virtual server site database connection,");
          
        return db;
      }

      private string GetResourceString(string resname)
      {      
        // The base name comes from the runtime type's namespace, e.g.
        // "SitePermissions.SiteUsers.SQL", and a new ResourceManager is built on each call.
        ResourceManager SPResources = new ResourceManager(this.GetType ().Namespace + ".SQL", this.GetType ().Assembly);
        return SPResources.GetString(resname); 
      }
    }
}
