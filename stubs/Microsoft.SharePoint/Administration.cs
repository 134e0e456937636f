// Stand-in for SharePoint WSS 2.0 (Microsoft.SharePoint.Administration), written for running SPSPM without SharePoint.
using System;
using System.Xml;

namespace Microsoft.SharePoint.Administration
{
	public class SPGlobalAdmin : IDisposable
	{
		public Version Version => typeof(SPGlobalAdmin).Assembly.GetName().Version;
		/// <summary>
		/// The uri is ignored: every call returns a server backed by the same data file, whereas
		/// SharePoint opens the virtual server at that address.
		/// </summary>
		public SPVirtualServer OpenVirtualServer(Uri uri) => new SPVirtualServer();
		public bool IsCurrentUserMachineAdmin() => SPData.Root.GetAttribute("machine") == "1";
		public bool IsCurrentUserGlobalAdmin() => SPData.Root.GetAttribute("global") == "1";
		public void Dispose() { }
	}

	public class SPVirtualServer
	{
		internal SPVirtualServer() { }
		public bool CatchAccessDeniedException { get; set; } = true;
		public SPSiteCollection Sites => new SPSiteCollection();
		public SPContentDatabaseCollection ContentDatabases => new SPContentDatabaseCollection();
	}

	public class SPSiteCollection
	{
		internal SPSiteCollection() { }

		public string[] Names
		{
			get
			{
				XmlNodeList _sites = SPData.Root.SelectNodes("site");
				string[] _names = new string[_sites.Count];
				for (int i = 0; i < _names.Length; i++)
					_names[i] = ((XmlElement)_sites[i]).GetAttribute("name");
				return _names;
			}
		}
	}

	public class SPContentDatabaseCollection : SPBaseCollection
	{
		internal SPContentDatabaseCollection()
		{
			foreach (XmlElement _db in SPData.Root.SelectNodes("db"))
				m_list.Add(new SPContentDatabase(_db));
		}

		public SPContentDatabase this[int index] => (SPContentDatabase)m_list[index];
	}

	public class SPContentDatabase
	{
		XmlElement m_e;

		internal SPContentDatabase(XmlElement e)
		{
			m_e = e;
		}

		public string Server => m_e.GetAttribute("server");
		public string Name => m_e.GetAttribute("name");
		public string Username => m_e.GetAttribute("user");
		public string Password => m_e.GetAttribute("password");
	}
}
