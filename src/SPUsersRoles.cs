/*
 * Builds a typed dataset of users and their roles in three tables chained by UserID. User holds
 * account fields and the DomainGroup and SiteAdmin flags, Roles holds only the key, and Role holds
 * role names and descriptions. Each table overrides row creation so NewRow yields its typed row
 * class, whose properties read and write cells by column name. A user's roles are reached by
 * following the relations with GetChildRows from User through Roles to Role.
 */
namespace SitePermissions {
	using System;
	using System.Data;

	public class SPUsersRoles : DataSet {

		public SPUsersRoles() {
			DataSetName = "SPUsersRoles";
			Tables.Add(new UserDataTable());
			Tables.Add(new RolesDataTable());
			Tables.Add(new RoleDataTable());
			// Both relations also create constraints. UserID must be unique in User and in Roles.
			// A Roles or Role row with a non-null UserID is rejected unless that UserID already
			// exists one table up, so rows must be added from User downward. Because Roles.UserID
			// is unique, each user has at most one Roles row, and all of that user's Role rows
			// hang under it.
			Relations.Add("User_Roles",User.Columns["UserID"],Roles.Columns["UserID"]);
			Relations.Add("Roles_Role",Roles.Columns["UserID"],Role.Columns["UserID"]);
		}

		public UserDataTable User { get { return (UserDataTable)Tables["User"]; } }
		public RolesDataTable Roles { get { return (RolesDataTable)Tables["Roles"]; } }
		public RoleDataTable Role { get { return (RoleDataTable)Tables["Role"]; } }

		public class UserDataTable : DataTable {
			public UserDataTable() : base("User") {
				foreach(string _column in new string[] {"UserID","Name","Email","LoginName","UserRoles"})
					Columns.Add(_column,typeof(string));
				Columns.Add("DomainGroup",typeof(bool));
				Columns.Add("SiteAdmin",typeof(bool));
			}
			public UserRow NewUserRow() { return (UserRow)NewRow(); }
			public void AddUserRow(UserRow row) { Rows.Add(row); }
			/// <summary>
			/// Together these overrides make NewRow build a UserRow, so the cast in NewUserRow
			/// succeeds; without them that cast would throw InvalidCastException.
			/// </summary>
			protected override Type GetRowType() { return typeof(UserRow); }
			protected override DataRow NewRowFromBuilder(DataRowBuilder builder) { return new UserRow(builder); }
		}

		public class RolesDataTable : DataTable {
			public RolesDataTable() : base("Roles") {
				Columns.Add("UserID",typeof(string));
			}
			public RolesRow NewRolesRow() { return (RolesRow)NewRow(); }
			public void AddRolesRow(RolesRow row) { Rows.Add(row); }
			protected override Type GetRowType() { return typeof(RolesRow); }
			protected override DataRow NewRowFromBuilder(DataRowBuilder builder) { return new RolesRow(builder); }
		}

		public class RoleDataTable : DataTable {
			public RoleDataTable() : base("Role") {
				foreach(string _column in new string[] {"UserID","Name","Description"})
					Columns.Add(_column,typeof(string));
			}
			public RoleRow NewRoleRow() { return (RoleRow)NewRow(); }
			public void AddRoleRow(RoleRow row) { Rows.Add(row); }
			protected override Type GetRowType() { return typeof(RoleRow); }
			protected override DataRow NewRowFromBuilder(DataRowBuilder builder) { return new RoleRow(builder); }
		}

		public class UserRow : DataRow {
			internal UserRow(DataRowBuilder builder) : base(builder) {}
			/// <summary>
			/// Each getter casts the raw cell. Reading a column that was never set throws
			/// InvalidCastException, because the cell holds DBNull.
			/// </summary>
			public string UserID { get { return (string)this["UserID"]; } set { this["UserID"] = value; } }
			public string Name { get { return (string)this["Name"]; } set { this["Name"] = value; } }
			public string Email { get { return (string)this["Email"]; } set { this["Email"] = value; } }
			public string LoginName { get { return (string)this["LoginName"]; } set { this["LoginName"] = value; } }
			public string UserRoles { get { return (string)this["UserRoles"]; } set { this["UserRoles"] = value; } }
			public bool DomainGroup { get { return (bool)this["DomainGroup"]; } set { this["DomainGroup"] = value; } }
			public bool SiteAdmin { get { return (bool)this["SiteAdmin"]; } set { this["SiteAdmin"] = value; } }
		}

		public class RolesRow : DataRow {
			internal RolesRow(DataRowBuilder builder) : base(builder) {}
		}

		public class RoleRow : DataRow {
			internal RoleRow(DataRowBuilder builder) : base(builder) {}
			public string Name { get { return (string)this["Name"]; } set { this["Name"] = value; } }
			public string Description { get { return (string)this["Description"]; } set { this["Description"] = value; } }
		}
	}
}
