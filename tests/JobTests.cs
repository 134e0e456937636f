/*
 * End-to-end tests that drive the running page over HTTP through SitePage and check what it
 * renders. Each test starts from a fresh GET or from SitePage.Open, posts control events, and
 * asserts on text, tags, tree paths or decoded view state. Some tests change server data, such as
 * adding a user to a role or removing one, and then re-open the page to show the change outlasts
 * the response. Other tests read the trace log and the LDAP filter file under WebRoot.
 */
using System;
using System.Globalization;
using System.IO;
using Xunit;

namespace SitePermissions.Tests
{
	public class JobTests
	{
		/// <summary>
		/// Climbs four folders from the test binary folder, e.g.
		/// tests/bin/Debug/&lt;framework&gt;/, up to the folder holding both tests and src.
		/// </summary>
		public static readonly string WebRoot = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../src"));

		[Fact]
		public void OpeningThePageShowsTheVersionTheFiltersAndBothTrees()
		{
			SitePage _page = SitePage.Get();

			// The regex requires the demo banner, the site limit, the assembly version string and
			// a WSS version digit, in that order.
			Assert.Matches(@"DEMO VERSION.*\[5 site limit\].*SitePermissions, Version=.*\[WSS Ver \d", _page.Text("lblVersion"));
			Assert.Contains(">Groups only</option>", _page.Html);
			Assert.Contains("Portal Home", _page.Texts("TreeView1"));
			Assert.Contains("John Doe", _page.Texts("TreeView2"));
		}

		[Fact]
		public void SiteTreeShowsSiteCollectionsWithTheirGroupsUsersAndSubwebs()
		{
			SitePage _page = SitePage.Open();

			Assert.True(_page.Has("TreeView1", "Portal Home", "Contributor", "Sales Team"));
			Assert.True(_page.Has("TreeView1", "Portal Home", "News"));
			Assert.True(_page.Has("TreeView1", "Portal Home", "Projects", "Contributor", "John Doe"));
			Assert.True(_page.Has("TreeView1", "Human Resources", "Administrator", "Administrator"));
			Assert.True(_page.Has("TreeView1", "Human Resources", "Payroll", "Approver", "Alice Smith"));
			Assert.True(_page.Has("TreeView1", "Human Resources", "Benefits"));
			Assert.False(_page.Has("TreeView1", "Human Resources", "Payroll", "Benefits"));
		}

		[Fact]
		public void DirectoryTreeShowsUsersAndGroupsFromLdap()
		{
			SitePage _page = SitePage.Open();

			Assert.Equal("CORP", _page.Texts("TreeView2")[0]);
			Assert.True(_page.Has("TreeView2", "Users", "Alice Smith"));
			Assert.True(_page.Has("TreeView2", "Groups", "Sales Team"));
			// View state is base64-decoded first; each directory user is expected there as account
			// and mail joined by a bar.
			Assert.Contains(@"CORP\jdoe|jdoe@corp.local", _page.ViewState());
		}

		[Fact]
		public void SelectingASiteGroupListsItsUsersWithTheirSiteGroups()
		{
			SitePage _page = SitePage.Open();
			// Find returns the node's dotted index path, which the page takes as the event
			// argument of a tree node click.
			_page = _page.Post("TreeView1", _page.Find("TreeView1", "Portal Home", "Contributor"));

			Assert.Equal("Users in selected role: ", _page.Text("lblGridMessage"));
			Assert.Matches("John Doe.*jdoe@corp.local.*Contributor Can add content.*Sales Team", _page.Text("DataGridDiv"));
			// The link's URL argument is HTML-encoded, so the apostrophes around it appear as
			// &#39;.
			Assert.Contains("SPSPM_WindowOpener(&#39;/_layouts/1033/grpmbrs.aspx?role=Contributor&#39;)", _page.Tag("HyperLink1"));

			_page = _page.Post("TreeView1", _page.Find("TreeView1", "Human Resources", "Payroll", "Approver"));
			Assert.Matches("Alice Smith.*asmith@corp.local.*Approver Approves payroll", _page.Text("DataGridDiv"));
			Assert.DoesNotContain("John Doe", _page.Text("DataGridDiv"));

			_page = _page.Post("TreeView1", _page.Find("TreeView1", "IT", "O'Neil Lab", "Owner's Circle"));
			Assert.Contains(@"/sites/it/o\u0027neil/_layouts/1033/grpmbrs.aspx?role=Owner\u0027s Circle&#39;)", _page.Tag("HyperLink1"));
			Assert.DoesNotContain("o&#39;neil", _page.Html);

			// Without chkClearCache ticked, a refresh reuses the cached site tree.
			_page = _page.Post("cmdRefreshPTree", "");
			Assert.Contains("Currently using cached Portal tree", _page.Text("lblStatus"));
		}

		[Fact]
		public void AddingPutsTickedDirectoryUsersIntoTickedSiteGroups()
		{
			SitePage _page = SitePage.Open();
			Assert.False(_page.Has("TreeView1", "Portal Home", "Reader", "Alice Smith"));

			// Ticked nodes are posted as tree field values holding their Find paths: one directory
			// user and one site role.
			_page = _page.Post("cmdAddSiteUser", "", "TreeView2=" + _page.Find("TreeView2", "Users", "Alice Smith"),
				"TreeView1=" + _page.Find("TreeView1", "Portal Home", "Reader"));
			Assert.True(_page.Has("TreeView1", "Portal Home", "Reader", "Alice Smith"));

			// A fresh page shows the added member came from the server and not only from this
			// response's tree.
			_page = SitePage.Open();
			_page = _page.Post("TreeView1", _page.Find("TreeView1", "Portal Home", "Reader"));
			Assert.Contains("asmith@corp.local", _page.Text("DataGridDiv"));
		}

		[Fact]
		public void RemovingTakesTickedUsersOutOfTheirSiteGroup()
		{
			SitePage _page = SitePage.Open();
			_page = _page.Post("cmdDelSiteUser", "", "TreeView1=" + _page.Find("TreeView1", "Human Resources", "Contributor", "Alice Smith"));

			Assert.False(_page.Has("TreeView1", "Human Resources", "Contributor", "Alice Smith"));
			// Re-opening proves the removal was stored, not just dropped from the posted tree.
			Assert.False(SitePage.Open().Has("TreeView1", "Human Resources", "Contributor", "Alice Smith"));
		}

		[Fact]
		public void EditLdapSwapsTheLdapPanelForTheGridAndBack()
		{
			SitePage _page = SitePage.Open().Post("cmdEditLdap", "");

			Assert.Equal("Close LDAP Edit", _page.Text("cmdEditLdap"));
			Assert.NotNull(_page.Text("LdapEditDiv"));
			Assert.Null(_page.Text("DataGridDiv"));
			Assert.Contains("disabled", _page.Tag("lstADFilter"));
			// While editing, site tree nodes render without postback links, so they cannot be
			// clicked.
			Assert.DoesNotContain("__doPostBack(&#39;SPSPM1$TreeView1", _page.Html);

			_page = _page.Post("cmdEditLdap", "");
			Assert.Equal("Edit LDAP", _page.Text("cmdEditLdap"));
			Assert.Null(_page.Text("LdapEditDiv"));
			Assert.True(_page.Has("TreeView2", "Users", "John Doe"));
		}

		[Fact]
		public void TraceLogRecordsTheDirectoryTreeSteps()
		{
			SitePage.Open();
			// The log is named after today's date in US short form with slashes turned into
			// dashes, e.g. month/day/year becomes month-day-year.log.
			string _log = Path.Combine(WebRoot, DateTime.Now.ToString("d", new CultureInfo("en-US")).Replace("/", "-") + ".log");

			Assert.Contains("Build Directory Tree, After Impersonation", File.ReadAllText(_log));
			Assert.Contains("LDAP Result Node Added, John Doe", File.ReadAllText(_log));
		}
	}
}
