/*
 * Keeps a page's view state and control state out of the page, under a key made of a new GUID, a
 * dash and the UTC ticks of the save. Save serializes both states as one Pair with the page's
 * StateFormatter, hands the entry to the subclass's SaveState, then sets the page's
 * ViewStateUserKey to the key. Load reads a key through Page's non-public
 * SavedStateIdentifierRequestKey, turns the digits after its last dash into the save time and asks
 * the subclass's LoadState for the text. Without the subclass's feature on the portal, both write
 * an admin alert and touch no storage.
 */
using System;
using System.Collections.Specialized;
using System.Reflection;
using System.Web.UI;
using DotNetNuke.Common;
using DotNetNuke.Entities.Portals;
using DotNetNuke.Services.Log.EventLog;
using Zalnonor.Dnn.CachingProvider;

internal abstract class CachingStatePersister : PageStatePersister
{
    /// <summary>
    /// Resolved once in the static constructor and shared by every instance and subclass.
    /// </summary>
    private static readonly Type PageType;
    private static readonly PropertyInfo _requestValueCollectionProperty;
    private static readonly PropertyInfo _savedStateIdentifierRequestKeyProperty;
    private static readonly PropertyInfo _viewStateUserKeyProperty;

    static CachingStatePersister()
    {
        PageType = typeof(System.Web.UI.Page);
        // These members of Page are read by reflection (ViewStateUserKey is public, the others
        // non-public); if a name is missing the property is null and the first Load or Save throws.
        _requestValueCollectionProperty = PageType.GetProperty("RequestValueCollection", BindingFlags.NonPublic | BindingFlags.Instance);
        _savedStateIdentifierRequestKeyProperty = PageType.GetProperty("SavedStateIdentifierRequestKey", BindingFlags.NonPublic | BindingFlags.Instance);
        _viewStateUserKeyProperty = PageType.GetProperty("ViewStateUserKey", BindingFlags.Public | BindingFlags.Instance);
    }

    protected CachingStatePersister(System.Web.UI.Page pg) : base(pg) { }

    /// <summary>
    /// Names the feature that CachingProviderController.HasFeature must report for the portal
    /// before Load or Save use storage.
    /// </summary>
    internal abstract string GetProviderName();
    /// <summary>
    /// Returns the serialized Pair text stored under the key, or null when there is none;
    /// cachedTime is the UTC time parsed from the key.
    /// </summary>
    internal abstract string LoadState(int portalId, string cacheKey, DateTime cachedTime);
    internal abstract void SaveState(SessionCacheEntry dto, int sessionHistoryCount);
    internal abstract void PurgeExpired(int portalId, DateTime toDate);
    /// <summary>
    /// Reads the view-state and control-state information from the persisted cache entry.
    /// </summary>
    /// <remarks>This overrides the virtual Load method defined in PageStatePersister.</remarks>
    public override void Load()
    {
        var requestValueCollection = (NameValueCollection)_requestValueCollectionProperty.GetValue(Page, null);
        // Without a request value collection there is no posted data to restore from, so the state
        // stays unset.
        if (requestValueCollection == null) return;
        try
        {
            string cacheKey = (string)_savedStateIdentifierRequestKeyProperty.GetValue(Page, null);
            // The lookup is skipped outright only when the request key and ViewStateUserKey are
            // both empty.
            if (string.IsNullOrEmpty(cacheKey) && string.IsNullOrEmpty(Page.ViewStateUserKey))
            {
                return;
            }
            else
            {
                // A postback without a key has no number after a dash and loads nothing.
                string cacheKeyCopy = cacheKey ?? string.Empty;
                // The GUID has dashes of its own, so only the last dash splits off the ticks: for
                // a key ending in "-123" the text is "123"; with no dash lastDash is -1 and the
                // whole key is parsed.
                int lastDash = cacheKeyCopy.LastIndexOf("-", StringComparison.Ordinal);
                string ticksText = cacheKeyCopy.Substring(lastDash + 1);
                long ticks;
                if (!long.TryParse(ticksText, out ticks)) return;
                // Ticks outside DateTime's range make this constructor throw, and the exception
                // leaves Load.
                DateTime cachedTime = new DateTime(ticks, DateTimeKind.Utc);
                var _portalSettings = Globals.GetPortalSettings();
                // Checked on each load; without the feature nothing is read and the page keeps no
                // restored state.
                if (!CachingProviderController.HasFeature(_portalSettings.PortalId, GetProviderName()))
                {
                    LogInfo info = new LogInfo();
                    info.LogPortalID = Globals.GetPortalSettings().PortalId;
                    info.LogUserID = -1;
                    info.LogTypeKey = EventLogController.EventLogType.ADMIN_ALERT.ToString();
                    info.AddProperty("Zalnonor View State adapter", string.Format("This portal does not have {0} feature.", GetProviderName()));
                    CachingProviderController.WriteLog(info);
                    return;
                }
                // A null result leaves ViewState and ControlState unset.
                string serializedContent = LoadState(_portalSettings.PortalId, cacheKey, cachedTime);
                if (serializedContent != null)
                {
                    // The text must be a Pair as written by Save, view state first and control
                    // state second; anything else fails the cast.
                    var pair = (Pair)(StateFormatter.Deserialize(serializedContent));
                    ViewState = pair.First;
                    ControlState = pair.Second;
                }
            }
        }
        catch (Exception)
        {
            throw;
        }
    }

    /// <summary>
    /// Saves the view-state and control-state information for the page to the cache storage.
    /// </summary>
    /// <remarks>This overrides the virtual Save method defined in PageStatePersister.</remarks>
    public override void Save()
    {
        // With both states null nothing is stored and ViewStateUserKey keeps its value.
        if (ViewState != null || ControlState != null)
        {
            SessionCacheEntry dto;
            var pair = new Pair(ViewState, ControlState);
            var cachedTime = DateTime.UtcNow;
            // The same shape Load parses back, so the ticks recover cachedTime exactly.
            string cacheKey = Guid.NewGuid().ToString() + "-" + cachedTime.Ticks;
            string serializedContent = StateFormatter.Serialize(pair);
            var _portalSettings = Globals.GetPortalSettings();
            // Read from a portal setting with 0 as default and passed to SaveState as is.
            int sessionHistoryCount = PortalController.GetPortalSettingAsInteger(ResourceStrings.ResolveString(1052488), _portalSettings.PortalId, 0);
            if (!CachingProviderController.HasFeature(_portalSettings.PortalId, GetProviderName()))
            {
                LogInfo info = new LogInfo();
                info.LogPortalID = Globals.GetPortalSettings().PortalId;
                info.LogUserID = -1;
                info.LogTypeKey = EventLogController.EventLogType.ADMIN_ALERT.ToString();
                info.AddProperty("Zalnonor View State adapter", string.Format("This portal does not have {0} feature.", GetProviderName()));
                CachingProviderController.WriteLog(info);
                return;
            }
            var session = this.Page.Session;
            dto = new SessionCacheEntry
            {
                portalId = _portalSettings.PortalId,
                cacheKey = cacheKey,
                sessionId = (session == null ? string.Empty : session.SessionID) ?? string.Empty,
                cachedTime = cachedTime,
                content = serializedContent
            };
            SaveState(dto, sessionHistoryCount);
            // Set only after SaveState returns, so a key is handed out only for an entry whose
            // store did not throw.
            _viewStateUserKeyProperty.SetValue(Page, cacheKey, null);
        }
    }
}
