// Stand-in for SharePoint WSS 2.0 (Microsoft.SharePoint), written for running SPSPM without SharePoint.
// Its state is the XML file named by the appSetting SharePointData, loaded once and changed in memory only.
using System;
using System.Collections;
using System.Configuration;
using System.IO;
using System.Web;
using System.Web.Configuration;
using System.Xml;

namespace Microsoft.SharePoint
{
	internal static class SPData
	{
		static readonly Lazy<XmlDocument> m_doc = new Lazy<XmlDocument>(() =>
		{
			XmlDocument _doc = new XmlDocument();
			_doc.Load(Path.Combine(HttpRuntime.AppDomainAppPath ?? Environment.CurrentDirectory, ConfigurationManager.AppSettings["SharePointData"]));
			return _doc;
		});

		internal static XmlElement Root => m_doc.Value.DocumentElement;
		internal static bool Eq(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
		internal static int Int(XmlElement e, string attr) { int _v; int.TryParse(e.GetAttribute(attr), out _v); return _v; }
		internal static bool Has(XmlElement g, int id) => (" " + g.GetAttribute("m") + " ").Contains(" " + id + " ");

		internal static XmlElement Find(XmlNode n, string path, string attr, string value)
		{
			foreach (XmlElement _e in n.SelectNodes(path))
				if (Eq(_e.GetAttribute(attr), value))
					return _e;
			return null;
		}
	}

	public class SPSite : IDisposable
	{
		internal XmlElement m_e;

		internal SPSite(XmlElement e, string key)
		{
			if (e == null)
				throw new FileNotFoundException("The site " + key + " could not be found.");
			m_e = e;
		}

		public SPSite(Guid id) : this(SPData.Find(SPData.Root, "site", "id", id.ToString()), id.ToString()) { }
		public SPSite(string url) : this(ByUrl(url.TrimEnd('/')), url) { }

		static XmlElement ByUrl(string url)
		{
			string _vs = SPData.Root.GetAttribute("url");
			return url.StartsWith(_vs, StringComparison.OrdinalIgnoreCase) ? SPData.Find(SPData.Root, "site", "name", url.Substring(_vs.Length).TrimStart('/')) : null;
		}

		public Guid ID => new Guid(m_e.GetAttribute("id"));
		public string Url => RootWeb.Url;
		public SPWeb RootWeb => new SPWeb(this, (XmlElement)m_e.SelectSingleNode("web"));
		public SPUser Owner => RootWeb.User(m_e.GetAttribute("owner"));
		public SPRights GlobalPermMask => (SPRights)SPData.Int(m_e, "mask");
		public DateTime LastContentModifiedDate => XmlConvert.ToDateTime(m_e.GetAttribute("modified"), XmlDateTimeSerializationMode.Unspecified);
		public bool CatchAccessDeniedException { get; set; } = true;
		public SPWeb OpenWeb() => RootWeb;
		public SPWeb OpenWeb(Guid id) => new SPWeb(this, SPData.Find(m_e, ".//web", "id", id.ToString()) ?? throw new FileNotFoundException("The web " + id + " could not be found."));
		/// <summary>
		/// Close and Dispose do nothing here, whereas SharePoint's SPSite releases its unmanaged
		/// resources in them.
		/// </summary>
		public void Close() { }
		public void Dispose() { }
	}

	public class SPWeb : IDisposable
	{
		internal SPSite m_site;
		internal XmlElement m_e;

		internal SPWeb(SPSite site, XmlElement e)
		{
			m_site = site;
			m_e = e;
		}

		internal XmlElement Perm
		{
			get
			{
				XmlElement _w = m_e;
				while (_w.GetAttribute("inherit") == "1")
					_w = (XmlElement)_w.ParentNode;
				return _w;
			}
		}

		internal SPUser User(string login)
		{
			XmlElement _u = SPData.Find(m_site.m_e, "u", "login", login);
			return _u == null ? null : new SPUser(_u, this);
		}

		string Path
		{
			get
			{
				string _p = m_site.m_e.GetAttribute("name");
				foreach (XmlElement _w in m_e.SelectNodes("ancestor-or-self::web[@name!='']"))
					_p += "/" + _w.GetAttribute("name");
				return _p.Trim('/');
			}
		}

		public Guid ID => new Guid(m_e.GetAttribute("id"));
		public string Name => m_e.GetAttribute("name");
		public string Title => m_e.GetAttribute("title");
		public string Description => m_e.GetAttribute("desc");
		public string Url => SPData.Root.GetAttribute("url") + (Path == "" ? "" : "/" + Path);
		public string ServerRelativeUrl => "/" + Path;
		public bool IsRootWeb => m_e.ParentNode.Name == "site";
		public bool PortalMember => m_e.GetAttribute("portal") == "1";
		public SPUser Author => User(m_e.GetAttribute("author")) ?? m_site.Owner;
		public AuthenticationMode AuthenticationMode => AuthenticationMode.Windows;
		public bool IsADAccountCreationMode => false;
		public bool AllowUnsafeUpdates { get; set; }
		public SPUser CurrentUser => User(SPData.Root.GetAttribute("login")) ?? new SPUser(SPData.Root, this);
		public bool UserIsSiteAdmin => CurrentUser.IsSiteAdmin;
		public bool UserIsWebAdmin => Permissions.DoesUserHavePermissions((SPRights)0x40000000);
		public SPPermissionCollection Permissions => new SPPermissionCollection(this);
		public SPUserCollection Users => new SPUserCollection(this, Perm);
		public SPUserCollection SiteUsers => new SPUserCollection(this, m_site.m_e);
		public SPUserCollection AllUsers => SiteUsers;
		public SPRoleCollection Roles => new SPRoleCollection(this, null);
		public SPGroupCollection Groups => new SPGroupCollection(m_site.m_e);
		/// <summary>
		/// Returns every direct child web and ignores template, while SharePoint returns only the
		/// subsites the current user can open, narrowed to the given template.
		/// </summary>
		public SPWebCollection GetSubwebsForCurrentUser() => new SPWebCollection(this);
		public SPWebCollection GetSubwebsForCurrentUser(int template) => new SPWebCollection(this);
		public void Close() { }
		public void Dispose() { }
	}

	public abstract class SPMember
	{
		internal XmlElement m_e;
		public int ID => SPData.Int(m_e, "id");
		public string Name => m_e.GetAttribute("name");
		public override string ToString() => Name;
	}

	public class SPUser : SPMember
	{
		SPWeb m_web;

		internal SPUser(XmlElement e, SPWeb web)
		{
			m_e = e;
			m_web = web;
		}

		public string LoginName => m_e.GetAttribute("login");
		public string Email => m_e.GetAttribute("email");
		public bool IsSiteAdmin => m_e.GetAttribute("admin") == "1";
		public bool IsDomainGroup => m_e.GetAttribute("group") == "1";
		public SPRoleCollection Roles => new SPRoleCollection(m_web, this);
	}

	public class SPRole : SPMember
	{
		SPWeb m_web;

		internal SPRole(XmlElement e, SPWeb web)
		{
			m_e = e;
			m_web = web;
		}

		internal SPRights Mask => (SPRights)SPData.Int(m_e, "mask");
		public string Description => m_e.GetAttribute("desc");
		public SPUserCollection Users => new SPUserCollection(m_web, m_e);
	}

	public class SPGroup : SPMember
	{
		internal SPGroup(XmlElement e)
		{
			m_e = e;
		}
	}

	public class SPPermission
	{
		SPRole m_role;

		internal SPPermission(SPRole role)
		{
			m_role = role;
		}

		public SPMember Member => m_role;
		public SPRights PermissionMask => m_role.Mask;
	}

	public abstract class SPBaseCollection : IEnumerable
	{
		internal ArrayList m_list = new ArrayList();
		public int Count => m_list.Count;
		public IEnumerator GetEnumerator() => m_list.GetEnumerator();

		internal object Find(Predicate<object> match, string what)
		{
			foreach (object _o in m_list)
				if (match(_o))
					return _o;
			throw new SPException(what + " cannot be found.");
		}
	}

	public class SPWebCollection : SPBaseCollection
	{
		internal SPWebCollection(SPWeb web)
		{
			foreach (XmlElement _w in web.m_e.SelectNodes("web"))
				m_list.Add(new SPWeb(web.m_site, _w));
		}

		public SPWeb this[int index] => (SPWeb)m_list[index];
	}

	public class SPRoleCollection : SPBaseCollection
	{
		internal SPRoleCollection(SPWeb web, SPUser user)
		{
			foreach (XmlElement _g in web.Perm.SelectNodes("g"))
				if (user == null || SPData.Has(_g, user.ID))
					m_list.Add(new SPRole(_g, web));
		}

		public SPRole this[string name] => (SPRole)Find(o => SPData.Eq(((SPRole)o).Name, name), "Site group " + name);
		public SPRole GetByID(int id) => (SPRole)Find(o => ((SPRole)o).ID == id, "Site group " + id);
	}

	public class SPGroupCollection : SPBaseCollection
	{
		internal SPGroupCollection(XmlElement site)
		{
			foreach (XmlElement _g in site.SelectNodes("cg"))
				m_list.Add(new SPGroup(_g));
		}

		public SPGroup GetByID(int id) => (SPGroup)Find(o => ((SPGroup)o).ID == id, "Group " + id);
	}

	public class SPPermissionCollection : SPBaseCollection
	{
		SPWeb m_web;

		internal SPPermissionCollection(SPWeb web)
		{
			m_web = web;
			foreach (SPRole _r in web.Roles)
				m_list.Add(new SPPermission(_r));
		}

		public bool Inherited => m_web.m_e.GetAttribute("inherit") == "1";

		public bool DoesUserHavePermissions(SPRights rights)
		{
			if (m_web.UserIsSiteAdmin)
				return true;
			int _mask = 0;
			foreach (SPRole _r in m_web.CurrentUser.Roles)
				_mask |= (int)_r.Mask;
			return ((int)rights & ~_mask) == 0;
		}

		public void CheckPermissions(SPRights rights)
		{
			if (!DoesUserHavePermissions(rights))
				throw new UnauthorizedAccessException("Access denied.");
		}
	}

	public class SPUserCollection : SPBaseCollection
	{
		SPWeb m_web;
		XmlElement m_scope;

		internal SPUserCollection(SPWeb web, XmlElement scope)
		{
			m_web = web;
			m_scope = scope;
			Load();
		}

		XmlElement Site => m_web.m_site.m_e;

		void Load()
		{
			m_list.Clear();
			foreach (XmlElement _u in Site.SelectNodes("u"))
			{
				bool _in = m_scope == Site;
				foreach (XmlElement _g in m_scope.SelectNodes("self::g | g"))
					_in |= SPData.Has(_g, SPData.Int(_u, "id"));
				if (_in)
					m_list.Add(new SPUser(_u, m_web));
			}
		}

		public bool RetrieveAllRoles { get; set; }
		public SPUser this[string login] => (SPUser)Find(o => SPData.Eq(((SPUser)o).LoginName, login), "User " + login);
		public SPUser GetByID(int id) => (SPUser)Find(o => ((SPUser)o).ID == id, "User " + id);

		public void AddCollection(SPUserInfo[] users)
		{
			lock (Site.OwnerDocument)
			{
				foreach (SPUserInfo _i in users)
				{
					if (string.IsNullOrEmpty(_i.LoginName))
						continue;
					XmlElement _u = SPData.Find(Site, "u", "login", _i.LoginName);
					if (_u == null)
					{
						int _id = 0;
						foreach (XmlElement _x in Site.SelectNodes("u"))
							_id = Math.Max(_id, SPData.Int(_x, "id"));
						_u = Site.OwnerDocument.CreateElement("u");
						_u.SetAttribute("id", (_id + 1).ToString());
						_u.SetAttribute("login", _i.LoginName);
						_u.SetAttribute("name", _i.Name);
						_u.SetAttribute("email", _i.Email);
						Site.InsertBefore(_u, Site.SelectSingleNode("web"));
					}
					int _uid = SPData.Int(_u, "id");
					foreach (XmlElement _g in m_scope.SelectNodes("self::g"))
						if (!SPData.Has(_g, _uid))
							_g.SetAttribute("m", (_g.GetAttribute("m") + " " + _uid).Trim());
				}
				Load();
			}
		}

		public void Remove(string login)
		{
			lock (Site.OwnerDocument)
			{
				XmlElement _u = SPData.Find(Site, "u", "login", login) ?? throw new SPException("User " + login + " cannot be found.");
				string _id = " " + _u.GetAttribute("id") + " ";
				foreach (XmlElement _g in m_scope.SelectNodes("self::g | g | self::site//g"))
					_g.SetAttribute("m", (" " + _g.GetAttribute("m") + " ").Replace(_id, " ").Trim());
				if (m_scope == Site)
					Site.RemoveChild(_u);
				Load();
			}
		}
	}

	public struct SPUserInfo
	{
		public string Name;
		public string LoginName;
		public string Email;
	}

	[Flags]
	public enum SPRights
	{
		EmptyMask = 0
	}

	public class SPException : Exception
	{
		public SPException(string message) : base(message) { }
	}
}

namespace Microsoft.SharePoint.WebControls
{
	public class SPControl
	{
		/// <summary>
		/// The context is ignored: the site comes from the name in the data file's root, whereas
		/// SharePoint takes it from the current request.
		/// </summary>
		public static SPSite GetContextSite(HttpContext context) => new SPSite(SPData.Find(SPData.Root, "site", "name", SPData.Root.GetAttribute("site")), "of the context");
		public static SPWeb GetContextWeb(HttpContext context) => GetContextSite(context).OpenWeb();
	}
}

namespace Microsoft.SharePoint.Utilities
{
	public enum SPSessionCredentialsFlags
	{
		Default = 1
	}

	public class SPUtility
	{
		public static void EnsureSessionCredentials(SPSessionCredentialsFlags flags) { }
	}
}
