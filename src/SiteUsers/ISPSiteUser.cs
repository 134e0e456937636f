/*
 * Declares the site-user operations: admin and inheritance checks, user lookups by site or role,
 * and site lists passed by ref for a username.
 */
using System;
using Microsoft.SharePoint;

namespace SitePermissions.SiteUsers
{
	public interface ISPSiteUser
	{
		bool IsSiteAdmin();
		bool IsInherited();
		SPUserCollection GetSPUsersFromSite();
		SPUserCollection GetUsersFromRoles(int _role);
		void GetUserSites(string username, ref SPUsersSites _ds);
		void GetUserAdminSites(string username, ref SPSiteList _ds);
	}
}
