/*
 * Extends DataGrid so that a bound row with child rows is followed by a full-width row holding a
 * user control. While binding, TemplateSelection picks the control file from the first child row.
 * Those rows and all their descendants are merged into a DataSet bound to the control, and the row
 * position and file go into view state. A postback rebuilt from view state replays those entries,
 * reloading each control at its position without data.
 */
namespace SitePermissions.WebControls {
	using System;
	using System.Collections;
	using System.Data;
	using System.Web.UI;
	using System.Web.UI.WebControls;

	public delegate void HierarGridTemplateSelectionEventHandler(object sender,HierarGridTemplateSelectionEventArgs e);

	public class HierarGridTemplateSelectionEventArgs : EventArgs {
		public DataRow Row;
		public string TemplateFilename;

		public HierarGridTemplateSelectionEventArgs(DataRow _row) {
			Row = _row;
		}
	}

	public class HierarGrid : DataGrid {

		public event HierarGridTemplateSelectionEventHandler TemplateSelection;

		public string TemplateDataMode {
			get { return (string)ViewState["TemplateDataMode"]; }
			set { ViewState["TemplateDataMode"] = value; }
		}

		protected override void OnDataBinding(EventArgs e) {
			// Reset on each bind so entries from an earlier binding are not replayed.
			ViewState["Templates"] = new ArrayList();
			base.OnDataBinding(e);
		}

		protected override void CreateControlHierarchy(bool useDataSource) {
			base.CreateControlHierarchy(useDataSource);
			// Replay runs in recording order, so each stored index already counts the template
			// rows inserted before it.
			if(!useDataSource && ViewState["Templates"] != null && Controls.Count > 0) {
				foreach(string _template in (ArrayList)ViewState["Templates"]) {
					string[] _part = _template.Split('|');
					AddTemplate(Convert.ToInt32(_part[0]),_part[1],null);
				}
			}
		}

		protected override void OnItemDataBound(DataGridItemEventArgs e) {
			base.OnItemDataBound(e);
			DataRowView _view = e.Item.DataItem as DataRowView;
			if(_view == null || TemplateSelection == null)
				return;

			foreach(DataRelation _relation in _view.Row.Table.ChildRelations) {
				DataRow[] _rows = _view.Row.GetChildRows(_relation);
				if(_rows.Length > 0) {
					HierarGridTemplateSelectionEventArgs _args = new HierarGridTemplateSelectionEventArgs(_rows[0]);
					TemplateSelection(this,_args);

					DataSet _data = new DataSet();
					AddRows(_data,_rows);
					// One past the item's own row: for example, an item at table row 3 gets its
					// template at row 4.
					int _index = ((Table)e.Item.Parent).Rows.GetRowIndex(e.Item) + 1;
					((ArrayList)ViewState["Templates"]).Add(_index + "|" + _args.TemplateFilename);
					AddTemplate(_index,_args.TemplateFilename,_data);
					// Only the first relation that has child rows yields a template.
					break;
				}
			}
		}

		private void AddRows(DataSet _data,DataRow[] _rows) {
			_data.Merge(_rows);
			foreach(DataRow _row in _rows) {
				foreach(DataRelation _relation in _row.Table.ChildRelations)
					AddRows(_data,_row.GetChildRows(_relation));
			}
		}

		private void AddTemplate(int _index,string _file,DataSet _data) {
			Table _table = (Table)Controls[0];
			DataGridItem _item = new DataGridItem(_index,-1,ListItemType.Separator);
			TableCell _cell = new TableCell();
			_cell.ColumnSpan = _table.Rows[_index - 1].Cells.Count;
			_item.Cells.Add(_cell);
			_item.ID = "T" + _index;
			_table.Rows.AddAt(_index,_item);
			_cell.Controls.Add(Page.LoadControl(_file));

			if(_data != null) {
				_item.DataItem = _data;
				_item.DataBind();
			}
		}
	}
}
