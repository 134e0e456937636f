/*
 * Tests the page's rules rather than its main jobs: the site limit and personal sites, caching of
 * both trees, directory filters and search, the messages for bad selections, the site collection
 * admin check, subweb grids and error display. Tests that change the filter setting or move the
 * filter file put them back, so later tests see the default state.
 */
using System;
using System.IO;
using System.Threading;
using Xunit;

namespace SitePermissions.Tests
{
	public class RuleTests
	{
		[Fact]
		public void SiteTreeKeepsTheDemoLimitAndShowsPersonalSitesOnlyWhenTicked()
		{
			SitePage _page = SitePage.Open();
			// Five roots match the five-site demo limit shown in the version label.
			Assert.Equal(new[] { "Portal Home", "Human Resources", "Finance", "IT", "Sales" }, _page.Roots("TreeView1"));

			// Ticking personal sites puts My Site third and pushes Sales out, so the limit still
			// holds.
			_page = _page.Post("cmdRefreshPTree", "", "chkPersonalSites=on");
			Assert.Equal(new[] { "Portal Home", "Human Resources", "My Site", "Finance", "IT" }, _page.Roots("TreeView1"));

			// A rebuild that clears the cache is expected to leave My Site out again.
			_page = _page.Post("cmdRefreshPTree", "", "chkClearCache=on");
			Assert.DoesNotContain("My Site", _page.Roots("TreeView1"));
		}

		[Fact]
		public void TreesComeBackFromTheCacheUntilClearCacheIsTicked()
		{
			// Clearing the cache forces a rebuild, so this response must not report a cached tree.
			SitePage _built = SitePage.Get().Post("cmdRefreshPTree", "", "chkClearCache=on");
			Assert.DoesNotContain("Currently using cached Portal tree", _built.Text("lblStatus"));

			SitePage _cached = SitePage.Get();
			Assert.Contains("Currently using cached Portal tree", _cached.Text("lblStatus"));
			Assert.Contains("Currently using cached Directory tree", _cached.Text("lblStatus"));
			// Nodes pairs each path with its text, so the cached tree must match in shape as well
			// as in names.
			Assert.Equal(_built.Nodes("TreeView1"), _cached.Nodes("TreeView1"));
			Assert.Contains("Currently using cached Portal tree", _cached.Post("cmdRefreshPTree", "").Text("lblStatus"));

			// Touching the filter file's write time is expected to drop only the cached directory
			// tree on the next request.
			File.SetLastWriteTime(Path.Combine(JobTests.WebRoot, "LdapFilterList.xml"), DateTime.Now);
			Thread.Sleep(2000);
			Assert.DoesNotContain("Currently using cached Directory tree", SitePage.Get().Text("lblStatus"));
		}

		[Fact]
		public void DirectoryFiltersSplitUsersFromGroupsAndLeaveOutDisabledAccounts()
		{
			SitePage _page = SitePage.Open();
			Assert.DoesNotContain("Bob Jones", _page.Texts("TreeView2"));

			// Filter 1 shows users only and filter 2 shows groups only; Bob Jones stays hidden
			// under every filter.
			_page = _page.Post("lstADFilter", "", "lstADFilter=1");
			Assert.True(_page.Has("TreeView2", "Users", "John Doe"));
			Assert.DoesNotContain("Groups", _page.Texts("TreeView2"));
			Assert.DoesNotContain("Bob Jones", _page.Texts("TreeView2"));

			_page = _page.Post("lstADFilter", "", "lstADFilter=2");
			Assert.True(_page.Has("TreeView2", "Groups", "IT Staff"));
			Assert.DoesNotContain("Users", _page.Texts("TreeView2"));

			// Filter 0 is restored so later tests see both branches again.
			_page.Post("lstADFilter", "", "lstADFilter=0");
		}

		[Fact]
		public void DirectorySearchMatchesANamePrefixWithItsSpecialCharactersEscaped()
		{
			// Jo is matched as a name prefix and gives John Doe, while both branch headers stay in
			// the tree.
			SitePage _page = SitePage.Open().Post("cmdLdapSearch", "", "txtLdapSearch=Jo");
			Assert.Equal(new[] { "CORP", "Users", "John Doe", "Groups" }, _page.Texts("TreeView2"));

			// Bo finds nothing, because Bob Jones is left out of every directory listing.
			_page = _page.Post("cmdLdapSearch", "", "txtLdapSearch=Bo");
			Assert.Equal(new[] { "CORP", "Users", "Groups" }, _page.Texts("TreeView2"));

			// The asterisk is searched literally, so it matches no one and raises no error.
			_page = _page.Post("cmdLdapSearch", "", "txtLdapSearch=*");
			Assert.Equal(new[] { "CORP", "Users", "Groups" }, _page.Texts("TreeView2"));
			Assert.Equal("", _page.Text("lblError"));
		}

		[Fact]
		public void AddAndRemoveSayWhatMustBeTicked()
		{
			SitePage _page = SitePage.Open();
			string _user = "TreeView2=" + _page.Find("TreeView2", "Users", "John Doe");

			// Checks run in order: a directory selection first, then a role selection, then each
			// ticked node must really be a role.
			Assert.Contains("Please select users/groups from the directory tree first", _page.Post("cmdAddSiteUser", "").Text("lblStatus"));
			Assert.Contains("Please select a role(s) from the portal site tree", _page.Post("cmdAddSiteUser", "", _user).Text("lblStatus"));
			// A user node under a role is rejected, and the error names its text in brackets.
			Assert.Contains("A selected node was not a role [Administrator]", _page.Post("cmdAddSiteUser", "", _user,
				"TreeView1=" + _page.Find("TreeView1", "IT", "Administrator", "Administrator")).Text("lblError"));

			Assert.Contains("Please select users from the portal site tree first", _page.Post("cmdDelSiteUser", "").Text("lblStatus"));
			Assert.Contains("A selected node was not a user [Reader]", _page.Post("cmdDelSiteUser", "",
				"TreeView1=" + _page.Find("TreeView1", "IT", "Reader")).Text("lblError"));
		}

		[Fact]
		public void RemovingFromTheSiteCollectionNeedsASiteCollectionAdmin()
		{
			SitePage _page = SitePage.Open();
			// Selecting a collection where the user is not admin disables the
			// remove-from-collection box.
			Assert.Contains("disabled", _page.Post("TreeView1", _page.Find("TreeView1", "Finance")).Tag("chkRemoveSCU"));

			// The box is still posted ticked: the server refuses the collection removal, but the
			// role removal still happens.
			SitePage _removed = _page.Post("cmdDelSiteUser", "", "chkRemoveSCU=on", "TreeView1=" + _page.Find("TreeView1", "Finance", "Reader", "Bob Jones"));
			Assert.Contains("You are not a site collection administrator", _removed.Text("lblStatus"));
			Assert.False(_removed.Has("TreeView1", "Finance", "Reader", "Bob Jones"));

			// Sales Team also sits in Contributor; removing it from the whole collection must take
			// it out of that role too.
			Assert.True(_page.Has("TreeView1", "Sales", "Contributor", "Sales Team"));
			_removed = _page.Post("cmdDelSiteUser", "", "chkRemoveSCU=on", "TreeView1=" + _page.Find("TreeView1", "Sales", "Reader", "Sales Team"));
			Assert.DoesNotContain("You are not a site collection administrator", _removed.Text("lblStatus"));
			Assert.False(SitePage.Open().Has("TreeView1", "Sales", "Contributor", "Sales Team"));
		}

		[Fact]
		public void ASiteGroupOfASubwebListsThatWebsUsers()
		{
			SitePage _page = SitePage.Open();
			// A subweb's role lists that web's members only, and its link carries the subweb path.
			_page = _page.Post("TreeView1", _page.Find("TreeView1", "Portal Home", "Projects", "Contributor"));

			Assert.Contains("John Doe", _page.Text("DataGridDiv"));
			Assert.DoesNotContain("Sales Team", _page.Text("DataGridDiv"));
			Assert.Contains("/projects/_layouts/1033/grpmbrs.aspx?role=Contributor", _page.Tag("HyperLink1"));
		}

		[Fact]
		public void AUserNodeReachesTheContentDatabaseAndShowsItsError()
		{
			SitePage _page = SitePage.Open();
			// A user node queries the content database; with none reachable, the connection error
			// is shown in lblError.
			_page = _page.Post("TreeView1", _page.Find("TreeView1", "Portal Home", "Contributor", "John Doe"));

			Assert.Equal("Sites the selected user is a role member of: ", _page.Text("lblGridMessage"));
			Assert.Contains("Snix_Connect", _page.Text("lblError"));
			Assert.DoesNotContain("Spspm2006", _page.Text("lblError"));
		}

		[Fact]
		public void AMissingFilterFileShowsItsErrorAndThePageStillOpens()
		{
			string _file = Path.Combine(JobTests.WebRoot, "LdapFilterList.xml");
			// The file is put back in finally, so a failed assert cannot leave it missing for
			// later tests.
			File.Move(_file, _file + ".moved");
			try
			{
				SitePage _page = SitePage.Get();
				Assert.Contains("LdapFilterList.xml", _page.Text("lblError"));
				Assert.Contains("DEMO VERSION", _page.Text("lblVersion"));
			}
			finally
			{
				File.Move(_file + ".moved", _file);
			}
		}
	}
}
