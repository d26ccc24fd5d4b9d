// Stand-in for the DNN platform (assembly DotNetNuke), which no registry serves: exceptions, event
// log, scheduler, localization and upgrade services.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Web.Hosting;
using System.Web.UI;
using System.Xml.Linq;
using DotNetNuke.UI.Skins;
using DotNetNuke.UI.Skins.Controls;

namespace DotNetNuke.Services.Exceptions
{
    public static class Exceptions
    {
        /// <summary>
        /// Logs to the host's error output.
        /// </summary>
        public static void LogException(Exception exc)
        {
            Console.Error.WriteLine(exc);
        }

        /// <summary>
        /// Logs the error and shows it in the module. A redirect's thread abort is not an error.
        /// </summary>
        public static void ProcessModuleLoadException(Control ctrl, Exception exc)
        {
            if (exc is ThreadAbortException)
            {
                return;
            }
            LogException(exc);
            Skin.AddModuleMessage(ctrl, exc.Message, ModuleMessage.ModuleMessageType.RedError);
        }
    }
}

namespace DotNetNuke.Services.Log.EventLog
{
    public class LogInfo
    {
        public int LogPortalID { get; set; }
        public int LogUserID { get; set; }
        public string LogTypeKey { get; set; }
        internal readonly List<KeyValuePair<string, string>> LogProperties = new List<KeyValuePair<string, string>>();

        public void AddProperty(string propertyName, string propertyValue)
        {
            LogProperties.Add(new KeyValuePair<string, string>(propertyName, propertyValue));
        }
    }

    public interface IEventLogController
    {
        void AddLog(LogInfo logInfo);
    }

    public class EventLogController : IEventLogController
    {
        public enum EventLogType
        {
            ADMIN_ALERT
        }

        /// <summary>
        /// Writes the entry to the host's error output.
        /// </summary>
        public void AddLog(LogInfo logInfo)
        {
            Console.Error.WriteLine("{0} portal {1}: {2}", logInfo.LogTypeKey, logInfo.LogPortalID, string.Join("; ", logInfo.LogProperties.Select(p => p.Key + ": " + p.Value)));
        }
    }
}

namespace DotNetNuke.Services.Scheduling
{
    public class ScheduleItem
    {
        public string TypeFullName { get; set; }
    }

    public class ScheduleHistoryItem : ScheduleItem
    {
        public bool Succeeded { get; set; }

        /// <summary>
        /// This stub drops the notes; DNN appends them to the history item's log.
        /// </summary>
        public void AddLogNote(string notes)
        {
        }
    }

    public static class SchedulingController
    {
        public static ScheduleItem GetSchedule(string typeFullName, string server)
        {
            // This stub never finds a schedule, so callers always take the not-found path; DNN
            // returns the stored schedule item.
            return null;
        }

        public static int AddSchedule(string typeFullName, int timeLapse, string timeLapseMeasurement, int retryTimeLapse, string retryTimeLapseMeasurement, int retainHistoryNum, string attachToEvent, bool catchUpEnabled, bool enabled, string objectDependencies, string servers, string friendlyName, DateTime scheduleStartDate)
        {
            // Stores nothing and returns -1, unlike DNN, which saves the schedule and returns its
            // new id.
            return -1;
        }
    }

    public abstract class SchedulerClient
    {
        protected SchedulerClient()
        {
            ScheduleHistoryItem = new ScheduleHistoryItem();
        }

        public ScheduleHistoryItem ScheduleHistoryItem { get; set; }

        public abstract void DoWork();

        public void Errored(ref Exception objException)
        {
        }
    }
}

namespace DotNetNuke.Services.Localization
{
    public static class Localization
    {
        static readonly ConcurrentDictionary<string, Dictionary<string, string>> _files = new ConcurrentDictionary<string, Dictionary<string, string>>();

        /// <summary>
        /// A key from the site's shared resource file.
        /// </summary>
        public static string GetString(string key)
        {
            return GetString(key, "~/Resources/SharedResources");
        }

        /// <summary>
        /// A key from resourceFile + ".resx"; a key without a dot is looked up as key.Text. Null when
        /// the file or the key is missing.
        /// </summary>
        public static string GetString(string key, string resourceFile)
        {
            string path = HostingEnvironment.MapPath(resourceFile + ".resx");
            Dictionary<string, string> strings = _files.GetOrAdd(path, p => System.IO.File.Exists(p)
                ? XDocument.Load(p).Root.Elements("data").ToDictionary(d => (string)d.Attribute("name"), d => (string)d.Element("value"))
                : new Dictionary<string, string>());
            string value;
            return strings.TryGetValue(key.Contains(".") ? key : key + ".Text", out value) ? value : null;
        }
    }
}

namespace DotNetNuke.Services.Upgrade
{
    public static class Upgrade
    {
        /// <summary>
        /// This stub creates no page; DNN adds the admin page with the module to the portals.
        /// </summary>
        public static void AddAdminPages(string tabName, string description, string tabIconFile, string tabIconFileLarge, bool isVisible, int moduleDefId, string moduleTitle, string moduleIconFile, bool inheritPermissions)
        {
        }
    }
}
