// Stand-in for the DNN platform (assembly DotNetNuke), which no registry serves: the output cache
// provider base, its response filter, and the provider list read from web.config
// (configuration/dotnetnuke/outputCaching/providers).
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using System.Web.Configuration;

namespace DotNetNuke.Services.OutputCache
{
    public class OutputCachingSection : ConfigurationSection
    {
        [ConfigurationProperty("providers")]
        public ProviderSettingsCollection Providers
        {
            get { return (ProviderSettingsCollection)base["providers"]; }
        }
    }

    public abstract class OutputCachingProvider
    {
        static readonly Lazy<Dictionary<string, OutputCachingProvider>> _providers = new Lazy<Dictionary<string, OutputCachingProvider>>(LoadProviders);

        static Dictionary<string, OutputCachingProvider> LoadProviders()
        {
            var providers = new Dictionary<string, OutputCachingProvider>();
            var section = WebConfigurationManager.GetSection("dotnetnuke/outputCaching") as OutputCachingSection;
            if (section != null)
            {
                foreach (ProviderSettings provider in section.Providers)
                {
                    providers[provider.Name] = (OutputCachingProvider)Activator.CreateInstance(Type.GetType(provider.Type, true));
                }
            }
            return providers;
        }

        public static Dictionary<string, OutputCachingProvider> GetProviderList()
        {
            return _providers.Value;
        }

        /// <summary>
        /// The provider registered under that name, or null.
        /// </summary>
        public static OutputCachingProvider Instance(string friendlyName)
        {
            OutputCachingProvider provider;
            return GetProviderList().TryGetValue(friendlyName ?? string.Empty, out provider) ? provider : null;
        }

        /// <summary>
        /// A hash of the tab id and the included query values, less the excluded ones, in key order.
        /// </summary>
        public virtual string GenerateCacheKey(int tabId, StringCollection includeVaryByKeys, StringCollection excludeVaryByKeys, SortedDictionary<string, string> varyBy)
        {
            var key = new StringBuilder(tabId.ToString());
            foreach (KeyValuePair<string, string> pair in varyBy)
            {
                bool included = includeVaryByKeys.Cast<string>().Contains(pair.Key, StringComparer.OrdinalIgnoreCase);
                bool excluded = excludeVaryByKeys.Cast<string>().Contains(pair.Key, StringComparer.OrdinalIgnoreCase);
                if (included && !excluded)
                {
                    key.Append('&').Append(pair.Key).Append('=').Append(pair.Value);
                }
            }
            using (var md5 = MD5.Create())
            {
                return BitConverter.ToString(md5.ComputeHash(Encoding.UTF8.GetBytes(key.ToString().ToLowerInvariant()))).Replace("-", string.Empty);
            }
        }

        public abstract int GetItemCount(int tabId);
        public abstract byte[] GetOutput(int tabId, string cacheKey);
        public abstract OutputCacheResponseFilter GetResponseFilter(int tabId, int maxVaryByCount, Stream responseFilter, string cacheKey, TimeSpan cacheDuration);
        public abstract void Remove(int tabId);
        public abstract void SetOutput(int tabId, string cacheKey, TimeSpan duration, byte[] output);
        public abstract bool StreamOutput(int tabId, string cacheKey, HttpContext context);

        [Obsolete("This method was deprecated in 5.2.1")]
        public virtual void PurgeCache()
        {
        }

        public virtual void PurgeCache(int portalId)
        {
        }

        [Obsolete("This method was deprecated in 5.2.1")]
        public virtual void PurgeExpiredItems()
        {
        }

        public virtual void PurgeExpiredItems(int portalId)
        {
        }
    }

    /// <summary>
    /// Passes the response on to the filter it wraps and keeps a copy; StopFiltering hands the copy
    /// to AddItemToCache, or calls RemoveItemFromCache.
    /// </summary>
    public class OutputCacheResponseFilter : Stream
    {
        readonly MemoryStream _captureStream = new MemoryStream();
        bool _filtering = true;

        protected OutputCacheResponseFilter(Stream filterChain, string cacheKey, TimeSpan cacheDuration, int maxVaryByCount)
        {
            ChainedStream = filterChain;
            CacheKey = cacheKey;
            CacheDuration = cacheDuration;
            MaxVaryByCount = maxVaryByCount;
        }

        public Stream ChainedStream { get; set; }
        public string CacheKey { get; set; }
        public TimeSpan CacheDuration { get; set; }
        public int MaxVaryByCount { get; set; }

        public override bool CanRead { get { return false; } }
        public override bool CanSeek { get { return false; } }
        public override bool CanWrite { get { return true; } }
        public override long Length { get { throw new NotSupportedException(); } }
        public override long Position { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }

        public override void Flush()
        {
            ChainedStream.Flush();
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            throw new NotSupportedException();
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotSupportedException();
        }

        public override void SetLength(long value)
        {
            throw new NotSupportedException();
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            ChainedStream.Write(buffer, offset, count);
            // MaxVaryByCount is never checked, so every write is captured until StopFiltering;
            // DNN's filter stops capturing once the tab already holds that many cached items.
            if (_filtering)
            {
                _captureStream.Write(buffer, offset, count);
            }
        }

        public virtual void StopFiltering(int itemId, bool deleteData)
        {
            if (!_filtering)
            {
                return;
            }
            _filtering = false;
            if (deleteData)
            {
                RemoveItemFromCache(itemId);
            }
            else
            {
                AddItemToCache(itemId, Encoding.Default.GetString(_captureStream.ToArray()));
            }
        }

        protected virtual void AddItemToCache(int itemId, string output)
        {
        }

        protected virtual void RemoveItemFromCache(int itemId)
        {
        }
    }
}
