/*
 * Acts as a small browser for the page: it fetches HTML with a shared HttpClient and rebuilds
 * WebForms postbacks from the rendered inputs and selects. Controls are found with regexes by
 * their SPSPM1_ id prefix. Tree nodes are named by dotted index paths worked out from nested
 * lists, and Find, Has and Roots all build on Nodes. The assembly attribute stops parallel test
 * runs, since tests share server data, caches and files.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SitePermissions.Tests
{
	public class SitePage
	{
		private static readonly HttpClient m_client = new HttpClient();
		public readonly string Html;

		public SitePage(string _html)
		{
			Html = _html;
		}

		public static SitePage Get()
		{
			return new SitePage(m_client.GetStringAsync("http://127.0.0.1:8080/Default.aspx").Result);
		}

		public static SitePage Open()
		{
			// Clears both caches so each test starts from freshly built site and directory trees.
			return Get().Post("cmdRefreshPTree", "", "chkClearCache=on").Post("cmdRefreshDTree", "", "chkClearCache=on");
		}

		public SitePage Post(string _target, string _argument, params string[] _fields)
		{
			List<KeyValuePair<string, string>> _form = new List<KeyValuePair<string, string>>();
			// Like a browser, a checkbox is sent only when checked, with on when it has no value;
			// every other named input sends its value or an empty string.
			foreach (Match _input in Regex.Matches(Html, "<input ([^>]*)>"))
			{
				Dictionary<string, string> _a = Regex.Matches(_input.Groups[1].Value, "(\\w+)=\"([^\"]*)\"").Cast<Match>()
					.ToDictionary(_m => _m.Groups[1].Value, _m => HttpUtility.HtmlDecode(_m.Groups[2].Value));
				if (_a.ContainsKey("name") && (_a["type"] != "checkbox" || _a.ContainsKey("checked")))
					_form.Add(new KeyValuePair<string, string>(_a["name"], _a.ContainsKey("value") ? _a["value"] : _a["type"] == "checkbox" ? "on" : ""));
			}
			// Sends each select's rendered selected option, e.g. the current filter.
			foreach (Match _select in Regex.Matches(Html, "<select name=\"([^\"]*)\"[^>]*>.*?<option selected=\"selected\" value=\"([^\"]*)\"", RegexOptions.Singleline))
				_form.Add(new KeyValuePair<string, string>(_select.Groups[1].Value, _select.Groups[2].Value));

			// Each field splits on its first = only, so "TreeView1=0.2" becomes SPSPM1$TreeView1
			// with value 0.2.
			List<KeyValuePair<string, string>> _set = _fields.Select(_f => _f.Split(new[] { '=' }, 2))
				.Select(_f => new KeyValuePair<string, string>("SPSPM1$" + _f[0], _f[1])).ToList();
			_set.Add(new KeyValuePair<string, string>("__EVENTTARGET", "SPSPM1$" + _target));
			_set.Add(new KeyValuePair<string, string>("__EVENTARGUMENT", _argument));
			// Scraped fields with the same name are dropped, so the posted values and the event
			// target win.
			_form.RemoveAll(_f => _set.Any(_s => _s.Key == _f.Key));
			_form.AddRange(_set);

			HttpResponseMessage _response = m_client.PostAsync("http://127.0.0.1:8080/Default.aspx", new FormUrlEncodedContent(_form)).Result;
			string _html = _response.Content.ReadAsStringAsync().Result;
			// A failed request fails the test, with the response body as the message.
			Assert.True(_response.IsSuccessStatusCode, _html);
			return new SitePage(_html);
		}

		public string Text(string _id)
		{
			// The backreference ends the match at the closing tag of the same element type. Inner
			// tags become spaces and whitespace runs collapse, and null means the element was not
			// rendered.
			Match _m = Regex.Match(Html, "<(\\w+) [^>]*id=\"SPSPM1_" + _id + "\"[^>]*>(.*?)</\\1>", RegexOptions.Singleline);
			return _m.Success ? HttpUtility.HtmlDecode(Regex.Replace(Regex.Replace(_m.Groups[2].Value, "<[^>]*>", " "), "\\s+", " ")) : null;
		}

		public string Tag(string _id)
		{
			return Regex.Match(Html, "<[^>]*id=\"SPSPM1_" + _id + "\"[^>]*>").Value;
		}

		public List<KeyValuePair<string, string>> Nodes(string _tree)
		{
			List<KeyValuePair<string, string>> _nodes = new List<KeyValuePair<string, string>>();
			List<int> _path = new List<int>();
			// Reads only up to the first </div> after the tree's id. It tokenizes list opens and
			// closes and the titled link or span text of each item.
			foreach (Match _m in Regex.Matches(Regex.Match(Html, "id=\"SPSPM1_" + _tree + "\".*?</div>", RegexOptions.Singleline).Value,
				"<ul|</ul>|<li>.*?<(?:a|span) title=\"[^\"]*\"[^>]*>([^<]*)<", RegexOptions.Singleline))
			{
				// Each list pushes -1 and each item bumps the last index, so the first root is "0"
				// and the second child of that root is "0.1".
				if (_m.Value == "<ul")
					_path.Add(-1);
				else if (_m.Value == "</ul>")
					_path.RemoveAt(_path.Count - 1);
				else
				{
					_path[_path.Count - 1]++;
					_nodes.Add(new KeyValuePair<string, string>(string.Join(".", _path), HttpUtility.HtmlDecode(_m.Groups[1].Value)));
				}
			}
			return _nodes;
		}

		public string[] Texts(string _tree)
		{
			return Nodes(_tree).Select(_n => _n.Value).ToArray();
		}

		public string[] Roots(string _tree)
		{
			return Nodes(_tree).Where(_n => _n.Key.IndexOf('.') < 0).Select(_n => _n.Value).ToArray();
		}

		public string Find(string _tree, params string[] _texts)
		{
			string _path = "";
			foreach (string _text in _texts)
				_path = Nodes(_tree).First(_n => _n.Key.StartsWith(_path) && _n.Value == _text).Key + ".";
			return _path.TrimEnd('.');
		}

		public bool Has(string _tree, params string[] _texts)
		{
			try
			{
				// The exception from a missing node becomes false.
				Find(_tree, _texts);
				return true;
			}
			catch (InvalidOperationException)
			{
				return false;
			}
		}

		public string ViewState()
		{
			// The base64 view state is decoded as UTF-8 so tests can search it for plain strings.
			string _state = Regex.Match(Html, "name=\"__VIEWSTATE\" id=\"__VIEWSTATE\" value=\"([^\"]*)\"").Groups[1].Value;
			return Encoding.UTF8.GetString(Convert.FromBase64String(_state));
		}
	}
}
