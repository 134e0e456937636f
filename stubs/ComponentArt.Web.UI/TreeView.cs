// Working replacement for ComponentArt Web.UI's TreeView, written for SPSPM.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Runtime.CompilerServices;
using System.Text;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Xml;

namespace ComponentArt.Web
{
	internal class Namespace
	{
	}
}

namespace ComponentArt.Web.UI
{
	public class TreeViewNodeEventArgs : EventArgs
	{
		public TreeViewNode Node { get; set; }
	}

	public class TreeViewNodeMovedEventArgs : TreeViewNodeEventArgs
	{
	}

	public class TreeViewNodeCollection : Collection<TreeViewNode>
	{
		internal TreeViewNode m_owner;

		protected override void InsertItem(int _index, TreeViewNode _node)
		{
			_node.ParentNode = m_owner;
			base.InsertItem(_index, _node);
		}

		protected override void RemoveItem(int _index)
		{
			this[_index].ParentNode = null;
			base.RemoveItem(_index);
		}

		protected override void ClearItems()
		{
			foreach (TreeViewNode _node in this)
				_node.ParentNode = null;
			base.ClearItems();
		}
	}

	public class TreeViewNode
	{
		internal Dictionary<string, string> m_props = new Dictionary<string, string>();

		public TreeViewNode()
		{
			Nodes = new TreeViewNodeCollection { m_owner = this };
		}

		private string Get([CallerMemberName] string _name = null) => m_props.TryGetValue(_name, out string _value) ? _value : "";

		private void Set(object _value, [CallerMemberName] string _name = null) => m_props[_name] = "" + _value;

		public string Text { get => Get(); set => Set(value); }
		public string Value { get => Get(); set => Set(value); }
		public string ToolTip { get => Get(); set => Set(value); }
		public string ID { get => Get(); set => Set(value); }
		public string ImageUrl { get => Get(); set => Set(value); }
		public string ExpandedImageUrl { get => Get(); set => Set(value); }
		public string SelectedImageUrl { get => Get(); set => Set(value); }
		public string HoverCssClass { get => Get(); set => Set(value); }
		public string ContentCallbackUrl { get => Get(); set => Set(value); }
		public bool ShowCheckBox { get => Get() == "True"; set => Set(value); }
		public bool Checked { get => Get() == "True"; set => Set(value); }
		public bool Expanded { get => Get() == "True"; set => Set(value); }
		public bool Selectable { get => Get() != "False"; set => Set(value); }
		public bool Enabled { get => Get() != "False"; set => Set(value); }
		public bool DraggingEnabled { get => Get() == "True"; set => Set(value); }
		public bool DroppingEnabled { get => Get() == "True"; set => Set(value); }
		public bool AutoPostBackOnMove { get => Get() == "True"; set => Set(value); }
		public TreeViewNodeCollection Nodes { get; }
		public TreeViewNode ParentNode { get; internal set; }
		public int Depth => ParentNode == null ? 0 : ParentNode.Depth + 1;
	}

	public class TreeView : WebControl, IPostBackDataHandler, IPostBackEventHandler
	{
		public delegate void NodeMovedEventHandler(object sender, TreeViewNodeMovedEventArgs e);
		public delegate void NodeSelectedEventHandler(object sender, TreeViewNodeEventArgs e);

		public TreeView() : base(HtmlTextWriterTag.Div)
		{
			Style["overflow"] = "auto";
		}

		/// <summary>
		/// Handlers attached here are dropped, so NodeMoved never fires, unlike ComponentArt's
		/// TreeView, which raises it on the server when a node is dragged to a new place.
		/// </summary>
		public event NodeMovedEventHandler NodeMoved { add { } remove { } }
		public event NodeSelectedEventHandler NodeSelected;

		public TreeViewNodeCollection Nodes { get; } = new TreeViewNodeCollection();
		/// <summary>
		/// Apart from ImagesBaseUrl, ParentNodeImageUrl and LeafNodeImageUrl, the settings below
		/// are only stored and never read. Lines, drag and drop, keyboard use, node editing, CSS
		/// classes and expand images therefore have no effect here, unlike ComponentArt's TreeView,
		/// which renders by them.
		/// </summary>
		public string ClientScriptLocation { get; set; }
		public int ExpandCollapseImageWidth { get; set; }
		public int ExpandCollapseImageHeight { get; set; }
		public int NodeLabelPadding { get; set; }
		public bool ShowLines { get; set; }
		public int ItemSpacing { get; set; }
		public int DefaultImageHeight { get; set; }
		public int DefaultImageWidth { get; set; }
		public int LineImageHeight { get; set; }
		public int LineImageWidth { get; set; }
		public bool ExtendNodeCells { get; set; }
		public string ImagesBaseUrl { get; set; }
		public string LineImagesFolderUrl { get; set; }
		public string LeafNodeImageUrl { get; set; }
		public string ExpandedParentNodeImageUrl { get; set; }
		public string ParentNodeImageUrl { get; set; }
		public string ExpandImageUrl { get; set; }
		public string CollapseImageUrl { get; set; }
		public bool PersistLoadOnDemandPaths { get; set; }
		public string ClientSideOnNodeMove { get; set; }
		public bool DragAndDropEnabled { get; set; }
		public bool DragAndDropAcrossTreesEnabled { get; set; }
		public string NodeCssClass { get; set; }
		public string NodeEditCssClass { get; set; }
		public string HoverNodeCssClass { get; set; }
		public string SelectedHoverNodeCssClass { get; set; }
		public string SelectedNodeCssClass { get; set; }
		public bool KeyboardEnabled { get; set; }
		public bool NodeEditingEnabled { get; set; }

		public bool AutoPostBackOnSelect { get => (bool?)ViewState["AutoPostBackOnSelect"] ?? false; set => ViewState["AutoPostBackOnSelect"] = value; }

		public TreeViewNode[] CheckedNodes
		{
			get
			{
				List<TreeViewNode> _checked = new List<TreeViewNode>();
				Walk(Nodes, "", (_node, _path) => { if (_node.Checked) _checked.Add(_node); });
				return _checked.ToArray();
			}
		}

		private static void Walk(TreeViewNodeCollection _nodes, string _path, Action<TreeViewNode, string> _visit)
		{
			for (int i = 0; i < _nodes.Count; i++)
			{
				_visit(_nodes[i], _path + i);
				Walk(_nodes[i].Nodes, _path + i + ".", _visit);
			}
		}

		public void ExpandAll() => Walk(Nodes, "", (_node, _path) => _node.Expanded = true);

		public string GetXml()
		{
			StringBuilder _xml = new StringBuilder();
			using (XmlWriter _writer = XmlWriter.Create(_xml, new XmlWriterSettings { OmitXmlDeclaration = true }))
			{
				_writer.WriteStartElement("TreeView");
				WriteNodes(_writer, Nodes);
				_writer.WriteEndElement();
			}
			return _xml.ToString();
		}

		private static void WriteNodes(XmlWriter _writer, TreeViewNodeCollection _nodes)
		{
			foreach (TreeViewNode _node in _nodes)
			{
				_writer.WriteStartElement("Node");
				foreach (KeyValuePair<string, string> _prop in _node.m_props)
					_writer.WriteAttributeString(_prop.Key, _prop.Value);
				WriteNodes(_writer, _node.Nodes);
				_writer.WriteEndElement();
			}
		}

		public void LoadXml(XmlDocument _doc)
		{
			Nodes.Clear();
			ReadNodes(_doc.DocumentElement, Nodes);
		}

		private static void ReadNodes(XmlNode _element, TreeViewNodeCollection _nodes)
		{
			foreach (XmlNode _child in _element.SelectNodes("Node"))
			{
				TreeViewNode _node = new TreeViewNode();
				foreach (XmlAttribute _attr in _child.Attributes)
					_node.m_props[_attr.Name] = _attr.Value;
				_nodes.Add(_node);
				ReadNodes(_child, _node.Nodes);
			}
		}

		protected override object SaveViewState() => new Pair(base.SaveViewState(), GetXml());

		protected override void LoadViewState(object _state)
		{
			Pair _pair = (Pair)_state;
			base.LoadViewState(_pair.First);
			XmlDocument _doc = new XmlDocument();
			_doc.LoadXml((string)_pair.Second);
			LoadXml(_doc);
		}

		protected override void OnInit(EventArgs e)
		{
			base.OnInit(e);
			Page.RegisterRequiresPostBack(this);
		}

		public bool LoadPostData(string _key, NameValueCollection _values)
		{
			string[] _ticked = _values.GetValues(UniqueID) ?? new string[0];
			if (IsEnabled)
				Walk(Nodes, "", (_node, _path) => { if (_node.ShowCheckBox && _node.Enabled) _node.Checked = Array.IndexOf(_ticked, _path) >= 0; });
			return false;
		}

		public void RaisePostDataChangedEvent()
		{
		}

		public void RaisePostBackEvent(string _argument)
		{
			TreeViewNode _selected = null;
			Walk(Nodes, "", (_node, _path) => { if (_path == _argument) _selected = _node; });
			if (_selected != null && NodeSelected != null)
				NodeSelected(this, new TreeViewNodeEventArgs { Node = _selected });
		}

		protected override void RenderContents(HtmlTextWriter _writer) => RenderNodes(_writer, Nodes, "", true);

		private void RenderNodes(HtmlTextWriter _writer, TreeViewNodeCollection _nodes, string _path, bool _visible)
		{
			_writer.Write("<ul style=\"list-style:none{0}\">", _visible ? "" : ";display:none");
			for (int i = 0; i < _nodes.Count; i++)
			{
				TreeViewNode _node = _nodes[i];
				string _nodePath = _path + i;
				bool _enabled = IsEnabled && _node.Enabled;
				bool _link = _enabled && _node.Selectable && AutoPostBackOnSelect;
				string _image = _node.ImageUrl.Length > 0 ? _node.ImageUrl : _node.Nodes.Count > 0 ? ParentNodeImageUrl : LeafNodeImageUrl;
				_writer.Write("<li>");
				if (_node.Nodes.Count > 0)
					_writer.Write("<span style=\"cursor:pointer\" onclick=\"var u=this.parentNode.lastChild.style,h=u.display;u.display=h?'':'none';this.innerHTML=h?'-':'+'\">{0}</span>", _node.Expanded ? "-" : "+");
				if (_node.ShowCheckBox)
					_writer.Write("<input type=\"checkbox\" name=\"{0}\" value=\"{1}\"{2}{3} />", UniqueID, _nodePath, _node.Checked ? " checked=\"checked\"" : "", _enabled ? "" : " disabled=\"disabled\"");
				if (!string.IsNullOrEmpty(_image))
					_writer.Write("<img src=\"{0}\" alt=\"\" />", HttpUtility.HtmlAttributeEncode(ResolveUrl(ImagesBaseUrl + _image)));
				_writer.Write("<{0} title=\"{1}\"{2}>{3}</{0}>", _link ? "a" : "span", HttpUtility.HtmlAttributeEncode(_node.ToolTip),
					_link ? " href=\"" + HttpUtility.HtmlAttributeEncode(Page.ClientScript.GetPostBackClientHyperlink(this, _nodePath)) + "\"" : "", HttpUtility.HtmlEncode(_node.Text));
				if (_node.Nodes.Count > 0)
					RenderNodes(_writer, _node.Nodes, _nodePath + ".", _node.Expanded);
				_writer.Write("</li>");
			}
			_writer.Write("</ul>");
		}
	}
}
