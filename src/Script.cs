/*
 * Adds a page script that opens a window at the text before its argument's first comma.
 */
namespace SitePermissions {
	using System.Web.UI;

	public class Script {

		public void InsertScripts(Page _page) {
			_page.ClientScript.RegisterClientScriptBlock(typeof(Script),"SPSPM_WindowOpener",
				"function SPSPM_WindowOpener(arg) { window.open(arg.split(',')[0]); }",true);
		}
	}
}
