/*
 * Builds an empty dataset whose single Filter table holds an integer index plus string name and
 * filter columns.
 */
namespace SitePermissions {
	using System.Data;

	public class LdapFilterList : DataSet {

		public LdapFilterList() {
			DataSetName = "LdapFilterList";
			DataTable _table = Tables.Add("Filter");
			_table.Columns.Add("index",typeof(int));
			_table.Columns.Add("name",typeof(string));
			_table.Columns.Add("filter",typeof(string));
		}
	}
}
