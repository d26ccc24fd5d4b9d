using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Reflection;
using System.Web;
using System.Web.UI;
using System.Web.UI.Adapters;
using DotNetNuke.Common;
using DotNetNuke.Entities.Portals;
using DotNetNuke.Entities.Tabs;
using DotNetNuke.Services.Log.EventLog;
using DotNetNuke.Services.OutputCache;
using Zalnonor.Licensing.v1_0;
using Zalnonor.Licensing.v1_0.Product.DnnCachingProvider;

namespace Zalnonor.Dnn.CachingProvider
{
	/// <summary>
	/// Serves cached page output in ResolveRequestCache and captures new output in
	/// UpdateRequestCache. Per-request state lives in instance fields, relying on each module
	/// instance handling one request at a time.
	/// </summary>
	public class CachingProviderModule : IHttpModule
	{
		#region Private vars
		private static object staticLock = new object();
		private static bool _librariesInitialized = false;
		private bool _isCacheable;
		private int? _tabId;
		private TabInfo _tab;
		private string _providerName;
		private OutputCachingProvider _provider;
		private TimeSpan _cacheDuration;
		private bool _vary;
		private string _varyBy;
		private string _excludeVary;
		private int _maxVaryByCount;
		private string _cacheKey;
		private OutputCacheResponseFilter _filter;

		private static Type _pageType = typeof(Page);
		/// <summary>
		/// Private framework fields set through reflection so a custom adapter can be attached to
		/// each page: Control keeps its adapter in "adapter" and replaces it on first use unless
		/// "did_adapter_lookup" is set; ControlAdapter keeps its control in "control".
		/// </summary>
		private static FieldInfo _pageAdapterField = typeof(Control).GetField("adapter",BindingFlags.Instance | BindingFlags.NonPublic);
		private static FieldInfo _adapterLookupField = typeof(Control).GetField("did_adapter_lookup", BindingFlags.Instance | BindingFlags.NonPublic);
		private static Type _controlAdapterType = typeof(ControlAdapter);
		private static FieldInfo _controlAdapterPageField = _controlAdapterType.GetField("control", BindingFlags.Instance | BindingFlags.NonPublic);
		#endregion

		#region IHttpModule Members
		public void Init(HttpApplication context)
		{
			// Double-checked lock so the licence validator is initialised once per process even
			// though Init runs for every application instance.
			if ( !_librariesInitialized )
			{
				bool lockTaken = default( bool );
				try
				{
					System.Threading.Monitor.Enter( ( staticLock ), ref lockTaken );

					if ( !_librariesInitialized )
					{
						var licenseValidator = LicenseValidator.instance();
						licenseValidator.initialize();
						_librariesInitialized = true;
					}
				}
				finally
				{
					if ( lockTaken )
						System.Threading.Monitor.Exit( ( staticLock ) );
				}
			}

			RegisterResolveHandler(context);
			RegisterPostHandler(context);
		}

		public void Dispose()
		{
		}
		#endregion

		#region Private Output Cache Methods

		private void RegisterResolveHandler(HttpApplication application)
		{
				application.ResolveRequestCache += ResolveRequestCache;
				application.UpdateRequestCache += UpdateRequestCache;
		}

		private void ResolveRequestCache(object sender, EventArgs e)
		{
			HttpApplication app = (HttpApplication)sender;
			HttpContext context = app.Context;

			// detect if request is cacheable
			_isCacheable = CanCacheRequest(context);

			// no need to continue
			if (!_isCacheable)
			{
				return;
			}

			// A hit writes the stored output and ends the request; a miss installs a filter to
			// capture the output for UpdateRequestCache.
			if (_provider.StreamOutput(_tabId.Value, _cacheKey, context))
			{
						if (context.IsDebuggingEnabled)
						{
							var log = new LogInfo {LogPortalID = Globals.GetPortalSettings().PortalId, LogUserID = -1, LogTypeKey = EventLogController.EventLogType.ADMIN_ALERT.ToString()};
							log.AddProperty( "Feature Usage", "Cached Response from " + _providerName + " output cache" );
					            CachingProviderController.WriteLog( log );
						}
				app.CompleteRequest();
			}
			else
			{
				_filter = _provider.GetResponseFilter(_tabId.Value, _maxVaryByCount, context.Response.Filter, _cacheKey, _cacheDuration);
				context.Response.Filter = _filter;
			}
		}

		private void UpdateRequestCache(object sender, EventArgs e)
		{
			HttpApplication app = (HttpApplication)sender;
			HttpContext context = app.Context;

			if (_isCacheable == false)
			{
				return;
			}

			// stop filtering and cache the output
			_filter.StopFiltering(_tabId.Value, false);

			// dispose variables
			_tab = null;
			_providerName = null;
			_provider = null;
			_filter = null;
		}

		/// <summary>
		/// Also loads the tab, provider, expiry and cache key as side effects; later handlers
		/// depend on them being set.
		/// </summary>
		private bool CanCacheRequest(HttpContext context)
		{
			HttpRequest request = context.Request;
			HttpResponse response = context.Response;

			// only for unregistered users
			if (request.IsAuthenticated)
			{
				return false;
			}

			// only for get requests
			if (!request.HttpMethod.Equals("GET", StringComparison.CurrentCultureIgnoreCase))
			{
				return false;
			}

			// only if url contains Cache.aspx
			string url = VirtualPathUtility.ToAbsolute("~/") + "cache.aspx";

			// Substring match on the URL's path, ignoring case; the query string does not count.
			if (request.Url.AbsolutePath.IndexOf(url, StringComparison.InvariantCultureIgnoreCase) == -1)
			{
				return false;
			}

			// get tab from querystring
			string tabValue = request.QueryString["currenttab"];
			if (string.IsNullOrEmpty(tabValue))
			{
				return false;
			}

			// get tab info
			PortalSettings settings = Globals.GetPortalSettings();
			int portalId = settings.PortalId;
			// A non-numeric currenttab value, or one that names no tab of the portal, is not cached.
			int tabId;
			if (!int.TryParse(tabValue, out tabId))
			{
				return false;
			}
			_tabId = tabId;
			var tc = new TabController();
			_tab = tc.GetTab(_tabId.Value, portalId, false);
			if (_tab == null)
			{
				return false;
			}

			// load cache provider info from the tab and from portal
			DetectOutputCacheProvider(context);

			// cache provider is mandatory
			if (string.IsNullOrEmpty(_providerName))
			{
				return false;
			}

			// get cache provider
			_provider = OutputCachingProvider.Instance(_providerName);

			// don't cache but specify a false cache provider
			if (_provider == null)
			{
				return false;
			}

			// avoid cache provider with 0 seconds for cache expirations
			if (_cacheDuration == TimeSpan.Zero)
			{
				return false;
			}

			// gets vary by params
			GetVaryByParams(context);


			return true;
		}

		/// <summary>
		/// Portal settings are read first; a non-empty tab provider name then overrides all of
		/// them. Tab vary settings missing from the tab reset to empty or zero instead of keeping
		/// the portal values.
		/// </summary>
		private void DetectOutputCacheProvider(HttpContext context)
		{
			// Portal info takes precedence
			_providerName = null;
			var ps = PortalController.GetPortalSettingsDictionary(_tab.PortalID);

			if (ps.ContainsKey(ResourceStrings.ResolveString(1050528)))
			{
				_providerName = ps[ResourceStrings.ResolveString(1050528)];
				if (!string.IsNullOrEmpty(_providerName))
				{
					_vary = ps.ContainsKey(ResourceStrings.ResolveString(1050580)) && ps[ResourceStrings.ResolveString(1050580)] == ResourceStrings.ResolveString(1050610);
					_excludeVary = ps.ContainsKey(ResourceStrings.ResolveString(1050606)) ? ps[ResourceStrings.ResolveString(1050606)] : string.Empty;
					_varyBy = ps.ContainsKey(ResourceStrings.ResolveString(1050618)) ? ps[ResourceStrings.ResolveString(1050618)] : string.Empty;
					_maxVaryByCount = ps.ContainsKey(ResourceStrings.ResolveString(1050114)) && !string.IsNullOrEmpty(ps[ResourceStrings.ResolveString(1050114)]) ? int.Parse(ps[ResourceStrings.ResolveString(1050114)]) : 0;
					_cacheDuration = ps.ContainsKey(ResourceStrings.ResolveString(1050167)) && !string.IsNullOrEmpty(ps[ResourceStrings.ResolveString(1050167)]) ? TimeSpan.FromSeconds(int.Parse(ps[ResourceStrings.ResolveString(1050167)])) : TimeSpan.Zero;
				}
			}

			// check tab info for specific settings
			if (!_tab.TabSettings.ContainsKey(ResourceStrings.ResolveString(1050528)))
			{
				return;
			}

				string tabProviderName = (string)_tab.TabSettings[ResourceStrings.ResolveString(1050528)];
				if (string.IsNullOrEmpty(tabProviderName))
				{
					return;
				}
				_providerName = tabProviderName;

			_vary = _tab.TabSettings.ContainsKey(ResourceStrings.ResolveString(1050580)) && (string)_tab.TabSettings[ResourceStrings.ResolveString(1050580)] == ResourceStrings.ResolveString(1050610);
			_excludeVary = _tab.TabSettings.ContainsKey(ResourceStrings.ResolveString(1050606)) ? (string)_tab.TabSettings[ResourceStrings.ResolveString(1050606)] : string.Empty;
			_varyBy = _tab.TabSettings.ContainsKey(ResourceStrings.ResolveString(1050618)) ? (string)_tab.TabSettings[ResourceStrings.ResolveString(1050618)] : string.Empty;
			_maxVaryByCount = _tab.TabSettings.ContainsKey(ResourceStrings.ResolveString(1050114)) && !string.IsNullOrEmpty((string)_tab.TabSettings[ResourceStrings.ResolveString(1050114)]) ? int.Parse((string)_tab.TabSettings[ResourceStrings.ResolveString(1050114)]) : 0;
			_cacheDuration = _tab.TabSettings.ContainsKey(ResourceStrings.ResolveString(1050167)) && !string.IsNullOrEmpty((string)_tab.TabSettings[ResourceStrings.ResolveString(1050167)]) ? TimeSpan.FromSeconds(int.Parse((string)_tab.TabSettings[ResourceStrings.ResolveString(1050167)])) : TimeSpan.Zero;
		}

		private void GetVaryByParams(HttpContext context)
		{
			var cacheVaryInclude = new StringCollection();
			var cacheVaryExclude = new StringCollection();
			var keyComponents = new SortedDictionary<string, string>();

			// add all querystring values
			foreach (string varyParam in context.Request.QueryString)
			{
				// SortedDictionary keeps the key components in key order, so parameter order in
				// the URL does not change the key. A bare query value has no name and is kept
				// under the empty name.
				string paramName = varyParam ?? string.Empty;
				keyComponents.Add(paramName, context.Request.QueryString[varyParam]);

				// keep list for inclusions
				if (_vary)
				{
					cacheVaryInclude.Add(paramName);
				}
			}

			// special cases
			string[] listedParams;
			// When not varying by all parameters, only the listed parameters are included;
			// otherwise all are included and the listed ones are excluded.
			if (!_vary)
			{
				listedParams = _varyBy.Split(new[] {','}, StringSplitOptions.RemoveEmptyEntries);
				cacheVaryInclude.AddRange(listedParams);
			}
			else
			{
				listedParams = _excludeVary.Split(new char[] {','}, StringSplitOptions.RemoveEmptyEntries);
				cacheVaryExclude.AddRange(listedParams);
			}

			// get unique cache key
			_cacheKey = _provider.GenerateCacheKey(_tabId.Value, cacheVaryInclude, cacheVaryExclude, keyComponents);
		}

		private void RegisterPostHandler(HttpApplication application)
		{
			application.PostMapRequestHandler += PostMapRequestHandler;
		}

		private void PostMapRequestHandler(object sender, EventArgs e)
		{
			HttpApplication app = (HttpApplication)sender;
			HttpContext context = app.Context;
			var page = context.Handler as Page;
			if (page != null)
			{
				var adapter = new PersisterSelectingAdapter();
				// The adapter needs its page field set by hand because it is attached outside the
				// normal adapter creation.
				_pageAdapterField.SetValue(page, adapter);
				_adapterLookupField.SetValue(page, true);
				_controlAdapterPageField.SetValue(adapter, page);
			}
		}
		#endregion
	}
}
