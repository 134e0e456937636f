/*
 * Builds an empty dataset with one UserSites table: six string columns naming site, user and role,
 * then three boolean flags, reachable through UserSites.
 */
namespace SitePermissions {
	using System.Data;

	public class SPUsersSites : DataSet {

		public SPUsersSites() {
			DataSetName = "SPUsersSites";
			DataTable _table = Tables.Add("UserSites");
			foreach(string _column in new string[] {"SiteTitle","SiteURL","LoginName","UserID","RoleID","Role"})
				_table.Columns.Add(_column,typeof(string));
			foreach(string _column in new string[] {"SiteAdmin","DomainGroup","IsWeb"})
				_table.Columns.Add(_column,typeof(bool));
		}

		public DataTable UserSites { get { return Tables["UserSites"]; } }
	}
}
