/*
 * Chooses the state persister for each page request from a portal setting. "Default" and "ofs"
 * give ASP.NET's hidden-field and session persisters; "NoViewState" gives FileStatePersister and
 * "Session" gives DbStatePersister, but only when the setting for the current kind of user allows
 * view state. Every other value, a missing one included, falls back to the base adapter.
 */
using System.Web.UI.Adapters;
using DotNetNuke.Entities.Portals;
using DotNetNuke.Framework;
using DotNetNuke.Entities.Users;
using DotNetNuke.Common;

internal sealed class PersisterSelectingAdapter : PageAdapter
{
    public override System.Web.UI.PageStatePersister GetStatePersister()
    {
        PortalSettings portalSettings = Globals.GetPortalSettings();
        UserInfo currUser = ServiceLocator<IUserController, UserController>.Instance.GetCurrentUserInfo();

        // The default is null, and a null value matches no case below.
        string friendlyName = PortalController.GetPortalSetting(ResourceStrings.ResolveString(1051774), portalSettings.PortalId, null);
        switch (friendlyName)
        {
            case "Default":{ return new System.Web.UI.HiddenFieldPageStatePersister(this.Page); }
            case "ofs":{ return new System.Web.UI.SessionPageStatePersister(this.Page); }
            case "NoViewState":
            case "Session": 
                {
                    // The checks run in order and the first match wins, so a superuser in the
                    // administrator role uses the superuser setting; anonymous and ordinary users
                    // default to enabled, superusers and administrators to disabled.
                    bool enableViewState = false;
                    // No user, or DNN's anonymous user with id -1, is an anonymous visitor.
                    if (currUser == null || currUser.UserID == -1)
                    {
                        enableViewState = PortalController.GetPortalSettingAsBoolean(ResourceStrings.ResolveString(1051784), portalSettings.PortalId, true);
                    }
                    else if (currUser.IsSuperUser)
                    {
                        enableViewState = PortalController.GetPortalSettingAsBoolean(ResourceStrings.ResolveString(1052473), portalSettings.PortalId, false);
                    }
                    else if (currUser.IsInRole(portalSettings.AdministratorRoleName))
                    {
                        enableViewState = PortalController.GetPortalSettingAsBoolean(ResourceStrings.ResolveString(1051883), portalSettings.PortalId, false);
                    }
                    else
                    {
                        enableViewState = PortalController.GetPortalSettingAsBoolean(ResourceStrings.ResolveString(1051864), portalSettings.PortalId, true);
                    }

                    // When disabled, control reaches the break and returns the base adapter's
                    // persister.
                    if (enableViewState)
                    {
                        switch (friendlyName)
                        {
                            case "NoViewState":
                                {
                                    return new FileStatePersister(this.Page);
                                }
                            case "Session":
                                {
                                    return new DbStatePersister(this.Page);
                                }
                        }
                    }
                }
                break;
        }
        return base.GetStatePersister();
    }
}
