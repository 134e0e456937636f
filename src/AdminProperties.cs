/*
 * Declares AdminProperties, whose nested ModeFlags enum names one mode, EditGroup.
 */
namespace SitePermissions {

	public class AdminProperties {

		public enum ModeFlags {
			EditGroup
		}
	}
}
