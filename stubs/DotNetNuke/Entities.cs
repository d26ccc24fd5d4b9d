// Stand-in for the DNN platform (assembly DotNetNuke), which no registry serves: portals, tabs,
// users and modules. Portal settings and tabs are kept in memory, per portal.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Web;
using System.Web.Hosting;
using System.Web.UI;
using DotNetNuke.Entities.Portals;
using DotNetNuke.Entities.Modules;

namespace DotNetNuke.Common
{
    public static class Globals
    {
        /// <summary>
        /// The settings of the request's portal, put in HttpContext.Items["PortalSettings"] by the host.
        /// </summary>
        public static PortalSettings GetPortalSettings()
        {
            return HttpContext.Current == null ? null : (PortalSettings)HttpContext.Current.Items["PortalSettings"];
        }

        /// <summary>
        /// The host folder, Portals/_default under the site root (the application base outside a site).
        /// </summary>
        public static string HostMapPath
        {
            get
            {
                string root = HostingEnvironment.IsHosted ? HostingEnvironment.ApplicationPhysicalPath : AppDomain.CurrentDomain.BaseDirectory;
                return Path.Combine(root, "Portals", "_default") + Path.DirectorySeparatorChar;
            }
        }
    }
}

namespace DotNetNuke.Common.Utilities
{
    public static class CBO
    {
        /// <summary>
        /// Here T must be IHydratable; DNN's CBO also fills other types by mapping columns to
        /// properties.
        /// </summary>
        public static T FillObject<T>(IDataReader dr) where T : IHydratable, new()
        {
            using (dr)
            {
                if (!dr.Read())
                {
                    return default(T);
                }
                var item = new T();
                item.Fill(dr);
                return item;
            }
        }
    }

    public static class FileSystemUtils
    {
        /// <summary>
        /// Tries to delete the file up to maxAttempts times, waiting between tries; true once it is gone.
        /// </summary>
        public static bool DeleteFileWithWait(string fileName, short waitInMilliseconds, short maxAttempts)
        {
            for (int attempt = 0; attempt < maxAttempts; attempt++)
            {
                try
                {
                    File.Delete(fileName);
                    return true;
                }
                catch (IOException)
                {
                    System.Threading.Thread.Sleep(waitInMilliseconds);
                }
                catch (UnauthorizedAccessException)
                {
                    System.Threading.Thread.Sleep(waitInMilliseconds);
                }
            }
            return !File.Exists(fileName);
        }
    }
}

namespace DotNetNuke.Framework
{
    public static class ServiceLocator<TContract, TSelf> where TSelf : TContract, new()
    {
        static readonly TContract _instance = new TSelf();

        public static TContract Instance
        {
            get { return _instance; }
        }
    }
}

namespace DotNetNuke.Entities.Portals
{
    public class PortalSettings
    {
        public int PortalId { get; set; }
        public string AdministratorRoleName { get; set; }
    }

    public class PortalInfo
    {
        public int PortalID { get; set; }
    }

    public interface IPortalController
    {
        PortalSettings GetCurrentPortalSettings();
    }

    public class PortalController : IPortalController
    {
        /// <summary>
        /// Settings live only in this process's memory and start empty for each portal; DNN keeps
        /// portal settings in its database.
        /// </summary>
        static readonly ConcurrentDictionary<int, ConcurrentDictionary<string, string>> _settings = new ConcurrentDictionary<int, ConcurrentDictionary<string, string>>();

        public PortalSettings GetCurrentPortalSettings()
        {
            return Common.Globals.GetPortalSettings();
        }

        /// <summary>
        /// The portals that have pages.
        /// </summary>
        public ArrayList GetPortals()
        {
            // Portals come from the tabs added through TabController, so a portal without tabs is
            // missing; DNN reads its portals from the database.
            var portalIds = Tabs.TabController.AllTabs.Select(t => t.PortalID).Distinct().OrderBy(id => id);
            return new ArrayList(portalIds.Select(id => new PortalInfo { PortalID = id }).ToList());
        }

        static ConcurrentDictionary<string, string> Settings(int portalId)
        {
            return _settings.GetOrAdd(portalId, id => new ConcurrentDictionary<string, string>());
        }

        public static Dictionary<string, string> GetPortalSettingsDictionary(int portalId)
        {
            return new Dictionary<string, string>(Settings(portalId));
        }

        public static string GetPortalSetting(string settingName, int portalId, string defaultValue)
        {
            string value;
            return Settings(portalId).TryGetValue(settingName, out value) ? value : defaultValue;
        }

        public static bool GetPortalSettingAsBoolean(string key, int portalId, bool defaultValue)
        {
            bool value;
            // Only "true" or "false" in any case parse here, so "Y" gives defaultValue; DNN also
            // reads a value starting with "Y" as true.
            return bool.TryParse(GetPortalSetting(key, portalId, null), out value) ? value : defaultValue;
        }

        public static int GetPortalSettingAsInteger(string key, int portalId, int defaultValue)
        {
            int value;
            return int.TryParse(GetPortalSetting(key, portalId, null), out value) ? value : defaultValue;
        }

        public static void UpdatePortalSetting(int portalId, string settingName, string settingValue)
        {
            Settings(portalId)[settingName] = settingValue;
        }
    }
}

namespace DotNetNuke.Entities.Tabs
{
    public class TabInfo
    {
        public TabInfo()
        {
            TabSettings = new Hashtable();
        }

        public int TabID { get; set; }
        public int PortalID { get; set; }
        public string TabName { get; set; }
        public Hashtable TabSettings { get; private set; }
    }

    public class TabCollection : Dictionary<int, TabInfo>
    {
    }

    public class TabController
    {
        static readonly ConcurrentDictionary<int, TabInfo> _tabs = new ConcurrentDictionary<int, TabInfo>();

        internal static IEnumerable<TabInfo> AllTabs
        {
            get { return _tabs.Values; }
        }

        public int AddTab(TabInfo tab)
        {
            // The caller's TabID is the key, so adding a tab with an existing id replaces it; DNN
            // assigns the new tab's id itself.
            _tabs[tab.TabID] = tab;
            return tab.TabID;
        }

        public TabInfo GetTab(int tabId, int portalId, bool ignoreCache)
        {
            TabInfo tab;
            return _tabs.TryGetValue(tabId, out tab) && tab.PortalID == portalId ? tab : null;
        }

        public TabCollection GetTabsByPortal(int portalId)
        {
            var tabs = new TabCollection();
            foreach (TabInfo tab in _tabs.Values.Where(t => t.PortalID == portalId).OrderBy(t => t.TabID))
            {
                tabs.Add(tab.TabID, tab);
            }
            return tabs;
        }
    }
}

namespace DotNetNuke.Entities.Users
{
    public class UserInfo
    {
        public int UserID { get; set; }
        public bool IsSuperUser { get; set; }

        public bool IsInRole(string role)
        {
            // This asks the request's principal, not this user, and gives superusers no pass;
            // DNN's UserInfo checks its own roles and passes superusers.
            return HttpContext.Current != null && HttpContext.Current.User != null && HttpContext.Current.User.IsInRole(role);
        }
    }

    public interface IUserController
    {
        UserInfo GetCurrentUserInfo();
    }

    public class UserController : IUserController
    {
        /// <summary>
        /// The signed-in user that the host put in HttpContext.Items["UserInfo"]; null for a visitor.
        /// </summary>
        public UserInfo GetCurrentUserInfo()
        {
            return HttpContext.Current == null ? null : HttpContext.Current.Items["UserInfo"] as UserInfo;
        }
    }
}

namespace DotNetNuke.Entities.Host
{
    public static class Host
    {
        public static Dictionary<string, string> GetHostSettingsDictionary()
        {
            // This is always empty here; DNN returns the host settings stored in its database.
            return new Dictionary<string, string>();
        }
    }
}

namespace DotNetNuke.Entities.Modules
{
    public interface IUpgradeable
    {
        string UpgradeModule(string Version);
    }

    public interface IHydratable
    {
        void Fill(IDataReader dr);
        int KeyID { get; set; }
    }

    public interface IActionable
    {
        Actions.ModuleActionCollection ModuleActions { get; }
    }

    /// <summary>
    /// Base of a module control: the portal of the request and the control's resource file.
    /// </summary>
    public class PortalModuleBase : UserControl
    {
        public PortalSettings PortalSettings
        {
            get { return Common.Globals.GetPortalSettings(); }
        }

        public int PortalId
        {
            get { return PortalSettings.PortalId; }
        }

        /// <summary>
        /// App_LocalResources/ControlFile.ascx beside the control, without the .resx ending.
        /// </summary>
        public string LocalResourceFile
        {
            get { return TemplateSourceDirectory + "/App_LocalResources/" + Path.GetFileName(AppRelativeVirtualPath); }
        }
    }
}

namespace DotNetNuke.Entities.Modules.Actions
{
    public class ModuleActionCollection : CollectionBase
    {
    }
}

namespace DotNetNuke.Entities.Modules.Definitions
{
    public class ModuleDefinitionInfo
    {
        public int ModuleDefID { get; set; }
    }

    public static class ModuleDefinitionController
    {
        public static ModuleDefinitionInfo GetModuleDefinitionByFriendlyName(string friendlyName)
        {
            // This is always null here, whatever the name; DNN looks the definition up by its
            // friendly name.
            return null;
        }
    }
}

namespace DotNetNuke.Application
{
    /// <summary>
    /// Stands for DNN's application namespace, which the module imports.
    /// </summary>
    public class DotNetNukeContext
    {
    }
}

namespace DotNetNuke.Security
{
    /// <summary>
    /// Stands for DNN's security namespace, which the module imports.
    /// </summary>
    public class PortalSecurity
    {
    }
}
