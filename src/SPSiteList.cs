/*
 * Builds an empty dataset with one SiteList table of site URL, group name and admin flag,
 * reachable through SiteList.
 */
namespace SitePermissions {
	using System.Data;

	public class SPSiteList : DataSet {

		public SPSiteList() {
			DataSetName = "SPSiteList";
			DataTable _table = Tables.Add("SiteList");
			_table.Columns.Add("SiteURL",typeof(string));
			_table.Columns.Add("SiteGroup",typeof(string));
			_table.Columns.Add("SiteAdmin",typeof(bool));
		}

		public DataTable SiteList { get { return Tables["SiteList"]; } }
	}
}
