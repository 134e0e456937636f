/*
 * Wraps an Active Directory search for users and groups behind lazily initialised properties. The
 * first read of LDAPResults, LDAPTree, NetBiosDomain, DNSDomain, LDAPUsername or LDAPPassword runs
 * InitAD once. InitAD reads RootDSE, takes the NetBIOS name from the configuration Partitions
 * container, binds to the domain root and builds a sorted subtree DirectorySearcher from the
 * current filter, sort and property list. Filter, sort, properties, root and DNS host must
 * therefore be set before that first read, because later changes never reach the searcher. Dispose
 * releases the entries and the searcher that InitAD created.
 */
using System;
using System.Security.Principal;
using System.Collections.Specialized;
using System.DirectoryServices;
using System.Web;

namespace SitePermissions.DirectoryListings
{
  	public class ADUsersGroups : IDisposable
  	{
	    private bool disposed = false;
      /// <summary>
      /// Filter clause ANDed in front of the search filter by InitAD while m_userAccountControl is
      /// true.
      /// </summary>
      private const string _userAccountControl = "(!(userAccountControl:1.2.840.113556.1.4.803:=2))";
      private bool m_userAccountControl = true;
      /// <summary>
      /// Set when InitAD returns true, and every lazy getter checks it, so the directory is queried
      /// only on first use; if InitAD throws, the flag stays false and the next read tries again.
      /// </summary>
      private bool bIsInit = false;
    
	    private WindowsIdentity _ident;
      /// <summary>
      /// Authentication flags applied to each DirectoryEntry that InitAD creates.
      /// </summary>
      private AuthenticationTypes _auth = AuthenticationTypes.Secure | AuthenticationTypes.ServerBind;

      protected DirectoryEntry m_RootEntry = null;
      protected	DirectoryEntry m_RootDC = null;
      protected	DirectorySearcher m_DSearch = null;
      
      /// <summary>
      /// Empty means not configured, in which case InitAD fills it from the RootDSE
      /// rootDomainNamingContext attribute.
      /// </summary>
      private string m_ldaproot = string.Empty;
	    private string m_ldapsearch = null;
	    private SortDirection m_ldapsort = SortDirection.Ascending;
	    private StringCollection m_ldapproperties = null;
	    /// <summary>
	    /// NetBiosDomain returns this unchanged when no Partitions child carries a nETBIOSName
	    /// value.
	    /// </summary>
	    private string m_netbiosdomain = "DOMAIN";
	    private string m_dnsdomain = string.Empty;
	    private string m_username = string.Empty;
	    private string m_password = string.Empty;
	    
	    public string LDAPRoot
	    {
	      get { return m_ldaproot; }
	      // Setters here and below ignore null, so a string property can be changed but never
	      // cleared back to null.
	      set {	if (value != null) m_ldaproot = value; }
	    }
	    
	    public string LDAPSearch
	    {
	      get { return m_ldapsearch; }
	      set {	if (value != null) m_ldapsearch = value; }
	    }
	    
	    public SortDirection LDAPSort
	    {
        get { return m_ldapsort; }
        set { m_ldapsort = value; }
      }
     
      public StringCollection LDAPPropertyCollection
      {
        get { return m_ldapproperties; }
		    set {	if (value != null) m_ldapproperties = value; }
      }
      
      public SearchResultCollection LDAPResults
	    {
	      get {	
	        if (!bIsInit) bIsInit = InitAD();
	        // Each read calls FindAll again, so repeated reads issue repeated directory queries
	        // and return separate collections; the result is null while initialisation has not
	        // succeeded.
	        return ((m_DSearch == null) || (!bIsInit)) ? null : m_DSearch.FindAll();
	      }
	    }
	    
	    public DirectoryEntry LDAPTree
	    {
	      get { 
	        if (!bIsInit) bIsInit = InitAD();
	        return ((m_RootDC == null) || (!bIsInit)) ? null : m_RootDC;
	      }
	    }

	    public string NetBiosDomain
	    { 
	      get {
	        if (!bIsInit) bIsInit = InitAD();
	        return m_netbiosdomain;
	      }
	    }
	    
      public string DNSDomain
      {
        get {
          if (!bIsInit) bIsInit = InitAD();
          return m_dnsdomain;
        }
        // Only takes effect if set before the first read, because InitAD reads m_dnsdomain once
        // when it builds the m_RootDC path.
        set {	if (value != null) m_dnsdomain = value; }
      }
             
      public string LDAPUsername
      {
        get {
          if (!bIsInit) bIsInit = InitAD();
          return m_username;
        }
		    set {	if (value != null) m_username = value; }
      }
      
      public string LDAPPassword
      {
        get {
          if (!bIsInit) bIsInit = InitAD();
          return m_password;
        }
		    set {	if (value != null) m_password = value; }
      }  
      
      public ADUsersGroups()
      {
        _ident = WindowsIdentity.GetCurrent();
         
	      // The default filter matches groups, or person-category User objects, and InitAD later
	      // wraps it with the _userAccountControl clause.
	      m_ldapsearch = @"(|(objectClass=group)(&(objectCategory=person)(objectClass=User)))";
	      
	      // InitAD copies these names into PropertiesToLoad, so each SearchResult carries only
	      // these attributes.
	      m_ldapproperties = new StringCollection();
	      m_ldapproperties.Add("canonicalName");
	      m_ldapproperties.Add("name");
	      m_ldapproperties.Add("objectClass");
	      m_ldapproperties.Add("sAMAccountName");
	      m_ldapproperties.Add("mail");
	      m_ldapproperties.Add("objectGUID");
	      m_ldapproperties.Add("displayName");
	      m_ldapproperties.Add("distinguishedName");
	      m_ldapproperties.Add("userPrincipalName");
	    }
	    
      ~ADUsersGroups()
      {
	      Dispose(true);
      }
      
      private bool InitAD()
      {
        bool bInited = false;
        string ADRoot = string.Empty;
        
		    m_RootEntry = new DirectoryEntry();
		    if (m_RootEntry != null)
		    {
		      // RootDSE exposes the naming contexts and host name without the domain being known
		      // in advance.
		      m_RootEntry.Path = @"LDAP://RootDSE";
		      m_RootEntry.AuthenticationType = _auth;
		      // Formatting through "{0}" turns a missing (null) attribute value into an empty
		      // string rather than throwing.
		      ADRoot = String.Format("{0}",m_RootEntry.Properties["configurationNamingContext"].Value);
		      
        	if (m_ldaproot == string.Empty) m_ldaproot = String.Format("{0}",m_RootEntry.Properties["rootDomainNamingContext"].Value);
        	if (m_dnsdomain == string.Empty) m_dnsdomain = String.Format("{0}",m_RootEntry.Properties["dnsHostName"].Value);
        	
        	// The RootDSE binding is released, and the field is reused for the Partitions
        	// container.
        	m_RootEntry.Close();
        	m_RootEntry.Dispose();
        	m_RootEntry = new DirectoryEntry();
        
		      if ((m_RootEntry != null) && ((m_ldaproot != null) || (m_ldaproot != string.Empty)))
		      {
		        m_RootEntry.AuthenticationType = _auth;
		        m_RootEntry.Path = string.Format("LDAP://CN=Partitions,{0}",ADRoot);
		        	        	        	
		        // The first child that has a nETBIOSName wins, and the break stops the enumeration
		        // there.
		        foreach(DirectoryEntry entry in m_RootEntry.Children)
            {
              if (entry.Properties["nETBIOSName"].Value != null)
              {
                m_netbiosdomain = entry.Properties["nETBIOSName"].Value.ToString();
                
                break;
              }
            } 
		      }
		      else
		        throw new System.SystemException("Cannot retrieve configuration from LDAP:" + m_ldaproot);
        
		      m_RootDC = new DirectoryEntry();
        
		      if (m_RootDC != null)
		      {
		        if ((m_dnsdomain != string.Empty) || (m_dnsdomain != null))
		          m_RootDC.Path = String.Format("LDAP://{0}/{1}",m_dnsdomain,m_ldaproot);
		        else
		          m_RootDC.Path = String.Format("LDAP://{0}",m_ldaproot);
		        
		        m_RootDC.AuthenticationType = _auth;
		        // RefreshCache forces the bind now, so a bad path or failed authentication
		        // surfaces inside InitAD rather than at the first search.
		        m_RootDC.RefreshCache();
		        string[] PropertiesArray = new string[m_ldapproperties.Count];
            m_ldapproperties.CopyTo(PropertiesArray,0);
		        
		        m_DSearch = new DirectorySearcher(m_RootDC);
            m_DSearch.SearchScope = SearchScope.Subtree;
            m_DSearch.PropertyNamesOnly = false;
            try
            {
              // Server-side sort on name; the catch lets initialisation continue when setting Sort
              // throws NotImplementedException.
              m_DSearch.Sort.Direction = m_ldapsort;
              m_DSearch.Sort.PropertyName = "name";
            }
            catch (NotImplementedException) {}
            // Rewrites m_ldapsearch itself, e.g. "(&" + clause + default filter + ")"; this
            // happens once only because a successful InitAD is not repeated.
            if (m_userAccountControl)  
              m_ldapsearch = String.Format("(&{0}{1})",_userAccountControl,m_ldapsearch);
            m_DSearch.Filter = m_ldapsearch;
            m_DSearch.PropertiesToLoad.Clear();
            m_DSearch.PropertiesToLoad.AddRange(PropertiesArray);
            
            bInited = true;
          }
          else
		        throw new System.SystemException("Cannot retrieve configuration from LDAP:" + m_ldaproot);  
        }
        return bInited;
      }
      
  	  public void Dispose()
  	  {
        Dispose(true);
        GC.SuppressFinalize(this);
      }

	    /// <summary>
	    /// Entries are closed before they are disposed, and the disposed flag makes further calls
	    /// do nothing.
	    /// </summary>
	    protected virtual void Dispose(bool disposing)
	    {
        if(!disposed)
        {
	        if(m_RootDC != null) m_RootDC.Close();
	        if(m_RootEntry != null) m_RootEntry.Close();

	        if(disposing)
	        {
	          if(m_RootDC != null) m_RootDC.Dispose();
	          if(m_RootEntry != null) m_RootEntry.Dispose();
	          if(m_DSearch != null) m_DSearch.Dispose();
	        }
        }
        disposed = true;
      }
    }
}
