/*
 * Output caching for pages: captured page bytes are stored with the response's headers and
 * cookies, and replayed later for the same tab and cache key. GetResponseFilter wraps the response
 * stream in an OutputCacheFilter, and SetOutput builds a CachedOutput that subclasses persist
 * through SaveCachedOutput. SetOutput serializes headers and cookies as JSON lists of
 * NameValuePair and filters each list by per-portal include or exclude settings. StreamOutput
 * reads the record back through GetCachedOutput, reapplies the headers and cookies, and writes the
 * stored bytes.
 */
#region Imports

using DotNetNuke.Common;
using DotNetNuke.Entities.Portals;
using DotNetNuke.Framework;
using DotNetNuke.Services.OutputCache;
using System;
using System.IO;
using System.Web;
using System.Web.Script.Serialization;
using System.Collections.Generic;

using System.Linq;

#endregion

namespace Zalnonor.Dnn.CachingProvider.OutputCache
{
    /// <summary>
    /// base output provider class.
    /// </summary>
    public abstract class OutputCachingProviderBase : OutputCachingProvider
    {
        #region Methods

        /// <summary>
        /// Subclasses supply the storage lookup; StreamOutput treats a null return as a cache miss.
        /// </summary>
        abstract internal CachedOutput GetCachedOutput(int tabId, string cacheKey);
        /// <summary>
        /// Called once at the end of SetOutput, after headers and cookies have been filtered and
        /// serialized into the record.
        /// </summary>
        abstract internal void SaveCachedOutput(CachedOutput cachedOutput);

        #region Public Methods

        /// <summary>
        /// get response filter.
        /// </summary>
        /// <param name="tabId">
        /// tabId of response filter.
        /// </param>
        /// <param name="maxVaryByCount">
        /// maxVaryByCount of response filter.
        /// </param>
        /// <param name="responseFilter">
        /// response filter.
        /// </param>
        /// <param name="cacheKey">
        /// cache key of response filter.
        /// </param>
        /// <param name="cacheDuration">
        /// cache duration of response filter.
        /// </param>
        /// <returns>
        /// returns response filter object.
        /// </returns>
        public override OutputCacheResponseFilter GetResponseFilter(int tabId, int maxVaryByCount, Stream responseFilter, string cacheKey, TimeSpan cacheDuration)
        {
            // tabId is not handed to the filter; it gets the wrapped stream, key, duration, vary
            // count and this provider instance.
            return new OutputCacheFilter(responseFilter, cacheKey, cacheDuration, maxVaryByCount, this);
        }

        /// <summary>
        /// return output stream to the response stream.
        /// </summary>
        /// <param name="tabId">
        /// page tabId.
        /// </param>
        /// <param name="cacheKey">
        /// cache key.
        /// </param>
        /// <param name="context">
        /// http context.
        /// </param>
        /// <returns>
        /// true if cached output was written to the response.
        /// </returns>
        public override bool StreamOutput(int tabId, string cacheKey, HttpContext context)
        {
            var cachedOutput = GetCachedOutput(tabId, cacheKey);

            // A miss returns false, as does a record with no body below, so the caller renders the
            // page normally.
            if (cachedOutput == null)
            {
                return false;
            }

            if ((cachedOutput.output != null))
            {
                // The encoding is set before any bytes are written, because the stored body is
                // written raw by BinaryWrite.
                context.Response.ContentEncoding = System.Text.Encoding.UTF8;

                JavaScriptSerializer serializer = new JavaScriptSerializer();
                if (!string.IsNullOrEmpty(cachedOutput.headers))
                {
                    // The header list is JSON written by SetOutput. AddHeader appends, so a name
                    // that occurs twice in the list is sent twice.
                    List<NameValuePair> headers = serializer.Deserialize<List<NameValuePair>>(cachedOutput.headers);

                    foreach (var item in headers)
                    {
                        context.Response.AddHeader(item.Key, item.Value);
                    }
                }

                // This fixed header pair is added on every hit, after the stored headers and
                // regardless of what they contain.
                context.Response.Headers.Add(ResourceStrings.ResolveString(1050739), ResourceStrings.ResolveString(1050734));

                if (!string.IsNullOrEmpty(cachedOutput.cookies))
                {
                    List<NameValuePair> cookies = serializer.Deserialize<List<NameValuePair>>(cachedOutput.cookies);

                    foreach (var cookie in cookies)
                    {
                        // Each cookie entry's Value is itself JSON of a whole HttpCookie. It is
                        // read into SerializedCookie, so only the seven properties that class
                        // declares come back.
                        SerializedCookie itemCookie = serializer.Deserialize<SerializedCookie>(cookie.Value);
                        HttpCookie httpCookie = new HttpCookie(itemCookie.Name, itemCookie.Value)
                        {
                            Domain = itemCookie.Domain,
                            Expires = itemCookie.Expires,
                            HttpOnly = itemCookie.HttpOnly,
                            Name = itemCookie.Name,
                            Path = itemCookie.Path,
                            Secure = itemCookie.Secure,
                            Value = itemCookie.Value
                        };

                        // SetCookie replaces any response cookie that already has this name,
                        // rather than adding a second one.
                        context.Response.SetCookie(httpCookie);
                    }
                }

                context.Response.BinaryWrite(cachedOutput.output);
                return true;
            }

            return false;
        }

        /// <summary>
        /// set the output.
        /// </summary>
        /// <param name="tabId">
        /// output tabId.
        /// </param>
        /// <param name="cacheKey">
        /// cache key of the output.
        /// </param>
        /// <param name="duration">
        /// cache expiration duration.
        /// </param>
        /// <param name="output">
        /// output to cache.
        /// </param>
        public override void SetOutput(int tabId, string cacheKey, TimeSpan duration, byte[] output)
        {
            // expiryTime is absolute UTC. For example, a 10-minute duration at 12:00 UTC gives
            // 12:10 UTC.
            CachedOutput cachedOutput = new CachedOutput()
            {
                tabId = tabId,
                cacheKey = cacheKey,
                expiryTime = DateTime.UtcNow.Add(duration),
                output = output
            };

            // With no current HTTP context, headers and cookies stay unset and only the body and
            // key data are saved.
            var context = HttpContext.Current;

            if (context != null)
            {
                JavaScriptSerializer serializer = new JavaScriptSerializer();
                PortalSettings portalSettings = ServiceLocator<IPortalController, PortalController>.Instance.GetCurrentPortalSettings();

                List<NameValuePair> headers = new List<NameValuePair>();
                // One header name, resolved through ResourceStrings, is never captured; the
                // comparison ignores case.
                foreach (string header in context.Response.Headers.AllKeys)
                {
                    if (!header.Equals(ResourceStrings.ResolveString(1050773), StringComparison.InvariantCultureIgnoreCase))
                    {
                        headers.Add(new NameValuePair() { Key = header, Value = context.Response.Headers[header] });
                    }
                }

                // These three settings are read for the current portal and are null when absent.
                var headerMode = PortalController.GetPortalSetting(ResourceStrings.ResolveString(1050762), portalSettings.PortalId, null);
                var headerInclude = PortalController.GetPortalSetting(ResourceStrings.ResolveString(1050847), portalSettings.PortalId, null);
                var headerExclude = PortalController.GetPortalSetting(ResourceStrings.ResolveString(1050860), portalSettings.PortalId, null);

                // When the mode equals the resolved value, the include list acts as the only
                // allowed names and the exclude list is ignored. Otherwise the exclude list
                // removes names. An empty list in either branch keeps every header.
                if (headerMode == ResourceStrings.ResolveString(1051453))
                {
                    if (!string.IsNullOrEmpty(headerInclude))
                    {
                        // The split uses four resolved separators. RemoveEmptyEntries drops blanks
                        // from adjacent separators. For example, with include names X and Y,
                        // captured headers X and Z leave only X.
                        var names = headerInclude.Split(new[] { ResourceStrings.ResolveString(1051429), ResourceStrings.ResolveString(1051437), ResourceStrings.ResolveString(1051482), ResourceStrings.ResolveString(1050395) }, StringSplitOptions.RemoveEmptyEntries);
                        headers.RemoveAll(a => !names.Contains(a.Key, StringComparer.InvariantCultureIgnoreCase));
                    }
                }
                else if (!string.IsNullOrEmpty(headerExclude))
                {
                    var names = headerExclude.Split(new[] { ResourceStrings.ResolveString(1051429), ResourceStrings.ResolveString(1051437), ResourceStrings.ResolveString(1051482), ResourceStrings.ResolveString(1050395) }, StringSplitOptions.RemoveEmptyEntries);
                    headers.RemoveAll(a => names.Contains(a.Key, StringComparer.InvariantCultureIgnoreCase));
                }

                List<NameValuePair> cookies = new List<NameValuePair>();
                foreach (string cookie in context.Response.Cookies.AllKeys)
                {
                    cookies.Add(new NameValuePair() { Key = cookie, Value = serializer.Serialize(context.Response.Cookies[cookie]) });
                }

                var cookieMode = PortalController.GetPortalSetting(ResourceStrings.ResolveString(1051458), portalSettings.PortalId, null);
                var cookieInclude = PortalController.GetPortalSetting(ResourceStrings.ResolveString(1051543), portalSettings.PortalId, null);
                var cookieExclude = PortalController.GetPortalSetting(ResourceStrings.ResolveString(1051556), portalSettings.PortalId, null);

                // The test is the reverse of the header branch. The include list applies when the
                // cookie mode differs from the resolved value, and the exclude list applies only
                // when it matches.
                if (cookieMode != ResourceStrings.ResolveString(1050610))
                {
                    if (!string.IsNullOrEmpty(cookieInclude))
                    {
                        var names = cookieInclude.Split(new[] { ResourceStrings.ResolveString(1051429), ResourceStrings.ResolveString(1051437), ResourceStrings.ResolveString(1051482), ResourceStrings.ResolveString(1050395) }, StringSplitOptions.RemoveEmptyEntries);
                        cookies.RemoveAll(a => !names.Contains(a.Key, StringComparer.InvariantCultureIgnoreCase));
                    }
                }
                else if (!string.IsNullOrEmpty(cookieExclude))
                {
                    var names = cookieExclude.Split(new[] { ResourceStrings.ResolveString(1051429), ResourceStrings.ResolveString(1051437), ResourceStrings.ResolveString(1051482), ResourceStrings.ResolveString(1050395) }, StringSplitOptions.RemoveEmptyEntries);
                    cookies.RemoveAll(a => names.Contains(a.Key, StringComparer.InvariantCultureIgnoreCase));
                }

                // Serialization happens after filtering, so removed names never reach storage.
                cachedOutput.headers = serializer.Serialize(headers);
                cachedOutput.cookies = serializer.Serialize(cookies);
            }

            SaveCachedOutput(cachedOutput);
        }

        /// <summary>
        /// Uses the portal from Globals and asks CachingProviderController whether the feature key
        /// is on for that portal.
        /// </summary>
        internal bool IsCacheKeyEnabled(string key)
        {
            var ps = Globals.GetPortalSettings();
            return CachingProviderController.HasFeature(ps.PortalId, key);
        }

        #endregion

        #region Nested Types

        /// <summary>
        /// The shape of each JSON entry for both headers and cookies; it is private, so only this
        /// class writes and reads these lists.
        /// </summary>
        private sealed class NameValuePair
        {
            #region Fields

            private string key;

            private string value;

            #endregion

            #region Properties

            public string Key { get { return key; } set { key = value; } }
            public string Value { get { return this.value; } set { this.value = value; } }

            #endregion
        }

        /// <summary>
        /// Receives the HttpCookie properties the serializer wrote, matched by property name, so
        /// these names must stay aligned with HttpCookie.
        /// </summary>
        private sealed class SerializedCookie
        {
            #region Fields

            private string domain;

            private DateTime expires;

            private bool httpOnly;

            private string name;

            private string path;

            private bool secure;

            private string value;

            #endregion

            #region Properties

            public string Domain { get { return domain; } set { domain = value; } }
            public DateTime Expires { get { return expires; } set { expires = value; } }
            public bool HttpOnly { get { return httpOnly; } set { httpOnly = value; } }
            public string Name { get { return name; } set { name = value; } }
            public string Path { get { return path; } set { path = value; } }
            public bool Secure { get { return secure; } set { secure = value; } }
            public string Value { get { return this.value; } set { this.value = value; } }

            #endregion
        }

        #endregion

        #endregion
    }
}
