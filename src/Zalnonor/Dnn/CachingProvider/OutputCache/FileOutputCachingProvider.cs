/*
 * Stores page output for each tab as two files in a per-tab folder under the host's "File"
 * directory: "<key>.Data" holds the raw bytes, and "<key>.Settings" holds the expiry, headers and
 * cookies as JSON. SaveCachedOutput writes the data file and then the metadata. GetCachedOutput
 * reads the metadata first, treats a missing or expired entry as a miss, and only then loads the
 * bytes. The purge methods delete only .Data files, so an entry whose data file is gone is a miss
 * even though its .Settings file remains. Remove and the purge methods try every file, then throw
 * one IOException naming the files that failed.
 */
using System;
using System.Linq;
using System.Text;
using DotNetNuke.Common;
using DotNetNuke.Common.Utilities;
using System.IO;
using DotNetNuke.Entities.Tabs;
using System.Web.Script.Serialization;
using Zalnonor.Licensing.v1_0.Product.DnnCachingProvider;

namespace Zalnonor.Dnn.CachingProvider.OutputCache
{
    public class FileOutputCachingProvider : OutputCachingProviderBase
    {
        #region Constructors

        /// <summary>
        /// Runs once per AppDomain before first use, so the root path is fixed for the life of the
        /// process; the folder itself is created later, on demand, by GetCacheRoot.
        /// </summary>
        static FileOutputCachingProvider()
        {
            _rootPath = Path.Combine(Globals.HostMapPath, "File");
        }

        #endregion

        #region Private Properties

        private static string _rootPath;

        #endregion

        #region Private Helper Methods

        internal static string GetCacheRoot()
        {
            string cacheRootPath = _rootPath;
            // Checked on every call, so a folder deleted while running is recreated before callers
            // build paths under it.
            if (Directory.Exists(cacheRootPath) == false)
            {
                Directory.CreateDirectory(cacheRootPath);
            }
            return cacheRootPath;
        }

        /// <summary>
        /// Used by code that writes or lists files: unlike GetTabDirectory(tabId, false), it makes
        /// sure the folder exists, so file and directory calls beneath it do not fail on a missing
        /// folder.
        /// </summary>
        internal static string GetTabCachePath(int tabId)
        {
            return GetTabDirectory(tabId, true);
        }

        /// <summary>
        /// Joins the root folder with the tab ID, so tab 42 gives a subfolder named "42". Purge
        /// paths pass false so that walking many tabs does not create an empty folder for each tab
        /// that never cached anything.
        /// </summary>
        internal static string GetTabDirectory(int tabId, bool createIfNotExists)
        {
            string tabCacheRootPath = Path.Combine(GetCacheRoot(), tabId.ToString());
            if (createIfNotExists)
            {
                if (Directory.Exists(tabCacheRootPath) == false)
                {
                    Directory.CreateDirectory(tabCacheRootPath);
                }
            }
            return tabCacheRootPath;
        }

        /// <summary>
        /// Key "home" on tab 42 maps to "home.Settings" in the "42" folder; the key is used
        /// verbatim as a file name, so it must be valid as one.
        /// </summary>
        internal static string GetMetadataFilePath(int tabId, string cacheKey)
        {
            return Path.Combine(GetTabCachePath(tabId), cacheKey + ".Settings");
        }

        /// <summary>
        /// Same folder and key as the metadata file, differing only in extension, which
        /// PurgeExpiredFiles relies on when it derives one name from the other.
        /// </summary>
        internal static string GetOutputFilePath(int tabId, string cacheKey)
        {
            return Path.Combine(GetTabCachePath(tabId), cacheKey + ".Data");
        }

        internal CachedOutput ReadMetadata(string fileName)
        {
            // The JSON written from CacheMetadata is read straight into CachedOutput, so
            // properties are matched by name; output, tabId and cacheKey are not in the file and
            // are set by GetCachedOutput.
            CachedOutput cacheItem = _serializer.Deserialize<CachedOutput>(File.ReadAllText(fileName));
            // SpecifyKind only relabels the value as UTC without shifting it, so the comparison
            // with DateTime.UtcNow in TryReadExpired treats the stored expiry as UTC.
            cacheItem.expiryTime = DateTime.SpecifyKind(cacheItem.expiryTime, DateTimeKind.Utc);
            return cacheItem;
        }

        /// <summary>
        /// Reads and parses the whole metadata file just to test expiry; the parsed item is
        /// discarded.
        /// </summary>
        internal bool IsExpiredFile(string fileName)
        {
            CachedOutput cacheItem;
            return TryReadExpired(fileName, out cacheItem);
        }

        /// <summary>
        /// True only when the expiry is strictly before now: an item expiring at 10:00:00 is still
        /// served at exactly 10:00:00. The parsed item is handed back either way, so
        /// GetCachedOutput reuses it without a second read.
        /// </summary>
        internal bool TryReadExpired(string fileName, out CachedOutput cacheItem)
        {
            cacheItem = ReadMetadata(fileName);
            return DateTime.Compare(cacheItem.expiryTime, DateTime.UtcNow) < 0;
        }

        internal void DeleteAllCacheFiles(string directoryPath, StringBuilder errorList, ref int purgeCount)
        {
            if (Directory.Exists(directoryPath))
            {
                // The search is recursive, so passing the cache root clears every tab's folder,
                // while passing one tab folder clears only that tab. .Settings files stay;
                // GetCachedOutput then returns null for those keys because the data file is gone.
                foreach (string f in Directory.GetFiles(directoryPath, "*.Data", SearchOption.AllDirectories))
                {
                    if (FileSystemUtils.DeleteFileWithWait(f, 100, 200) == false)
                    {
                        // Failures are collected rather than thrown so the remaining files are
                        // still attempted; callers decide whether to throw.
                        errorList.Append(f + "<br />");
                    }
                    else
                    {
                        purgeCount++;
                    }
                }
            }
        }

        internal void PurgeExpiredFiles(string directoryPath, StringBuilder errorList, ref int purgeCount)
        {
            if (Directory.Exists(directoryPath))
            {
                // Expiry is read from each .Settings file, since only the metadata carries it.
                foreach (string f in Directory.GetFiles(directoryPath, "*.Settings", SearchOption.AllDirectories))
                {
                    if (IsExpiredFile(f))
                    {
                        // "home.Settings" becomes "home.Data"; only the data file is deleted, so
                        // each purgeCount step is one data file removed.
                        string dataFileName = f.Replace(".Settings", ".Data");
                        if (FileSystemUtils.DeleteFileWithWait(dataFileName, 100, 200) == false)
                        {
                            errorList.Append(dataFileName + "<br />");
                        }
                        else
                        {
                            purgeCount++;
                        }
                    }
                }
            }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Expired entries are purged first, then the ".Data" files, the entries that can still be
        /// served, are counted.
        /// </summary>
        public override int GetItemCount(int tabId)
        {
            // False here so the purge does not create a folder. The count below uses
            // GetTabCachePath, which creates the folder so GetFiles does not throw, giving 0 for a
            // tab with no cache yet.
            string tabCacheRootPath = GetTabDirectory(tabId, false);
            StringBuilder errorList = new StringBuilder();
            int purgeCount = 0;
            // Purge errors are collected but not reported here, so a data file that could not be
            // deleted is still counted below.
            PurgeExpiredFiles(tabCacheRootPath, errorList, ref purgeCount);
            return Directory.GetFiles(GetTabCachePath(tabId), "*.Data").Length;
        }

        /// <summary>
        /// One serializer per provider instance, used both to read and to write metadata.
        /// </summary>
        private JavaScriptSerializer _serializer = new JavaScriptSerializer();

        /// <summary>
        /// Only the bytes are returned; the headers and cookies read from the metadata are dropped.
        /// Null means missing, expired or purged.
        /// </summary>
        public override byte[] GetOutput(int tabId, string cacheKey)
        {
            CachedOutput cacheItem = GetCachedOutput(tabId, cacheKey);
            if (cacheItem != null)
            {
                return cacheItem.output;
            }
            else
            {
                return null;
            }
        }

        public override void Remove(int tabId)
        {
            string tabCacheRootPath = GetTabCachePath(tabId);
            StringBuilder errorList = new StringBuilder();
            int purgeCount = 0;
            // Top-level files only, both .Data and .Settings, so the tab is left with an empty
            // folder; GetTabCachePath above ensured the folder exists, so GetFiles does not throw.
            foreach (string f in Directory.GetFiles(tabCacheRootPath))
            {
                if (FileSystemUtils.DeleteFileWithWait(f, 100, 200) == false)
                {
                    errorList.Append(f + "<br />");
                }
                else
                {
                    purgeCount++;
                }
            }
            if (errorList.Length > 0)
            {
                // For example, three files with one locked gives "Purged 2 items with errors for:
                // <path><br />".
                throw new IOException("Purged " + purgeCount.ToString() + " items with errors for: " + errorList.ToString());
            }
        }

        [Obsolete("This method was deprecated in 5.2.1")]
        public override void PurgeCache()
        {
            StringBuilder errorList = new StringBuilder();
            int purgeCount = 0;
            // Removes .Data files under every tab folder; the base method runs only if no file
            // failed, because the throw comes first.
            DeleteAllCacheFiles(GetCacheRoot(), errorList, ref purgeCount);
            if (errorList.Length > 0)
            {
                throw new IOException("Purged " + purgeCount.ToString() + " items with errors for: " + errorList.ToString());
            }
            base.PurgeCache();
        }

        public override void PurgeCache(int portalId)
        {
            // Only tabs the tab controller lists for this portal are cleared; cache folders of
            // other portals are untouched.
            TabCollection tc = new DotNetNuke.Entities.Tabs.TabController().GetTabsByPortal(portalId);
            StringBuilder errorList = new StringBuilder();
            string tabCacheRootPath;
            int purgeCount = 0;
            foreach (var t in tc)
            {
                // Tabs with no folder are skipped by DeleteAllCacheFiles, and passing false avoids
                // creating one.
                tabCacheRootPath = GetTabDirectory(t.Value.TabID, false);
                DeleteAllCacheFiles(tabCacheRootPath, errorList, ref purgeCount);
            }
            if (errorList.Length > 0)
            {
                throw new IOException("Purged " + purgeCount.ToString() + " items with errors for: " + errorList.ToString());
            }
            base.PurgeCache(portalId);
        }

        #region Deprecated

        [Obsolete("This method was deprecated in 5.2.1")]
        public override void PurgeExpiredItems()
        {
            StringBuilder errorList = new StringBuilder();
            int purgeCount = 0;
            // Walks every tab under the root; as in PurgeCache, the base call is skipped when any
            // deletion failed.
            PurgeExpiredFiles(GetCacheRoot(), errorList, ref purgeCount);
            if (errorList.Length > 0)
            {
                throw new IOException("Purged " + purgeCount.ToString() + " items with errors for: " + errorList.ToString());
            }
            base.PurgeExpiredItems();
        }

        #endregion
        public override void PurgeExpiredItems(int portalId)
        {
            TabCollection tc = new DotNetNuke.Entities.Tabs.TabController().GetTabsByPortal(portalId);
            StringBuilder errorList = new StringBuilder();
            string tabCacheRootPath;
            int purgeCount = 0;
            foreach (var t in tc)
            {
                tabCacheRootPath = GetTabDirectory(t.Value.TabID, false);
                // Errors from all tabs build up in one list, so a single exception reports every
                // failure in the portal.
                PurgeExpiredFiles(tabCacheRootPath, errorList, ref purgeCount);
            }
            if (errorList.Length > 0)
            {
                throw new IOException("Purged " + purgeCount.ToString() + " items with errors for: " + errorList.ToString());
            }
            base.PurgeExpiredItems(portalId);
        }

        #endregion
        /// <summary>
        /// The exact shape written to .Settings: only these three values persist, and their names
        /// must match CachedOutput's members for ReadMetadata to fill them.
        /// </summary>
        private sealed class CacheMetadata
        {
            public DateTime expiryTime { get; set; }

            public string headers { get; set; }

            public string cookies { get; set; }
        }

        internal override CachedOutput GetCachedOutput(int tabId, string cacheKey)
        {
            string headerFileName = GetMetadataFilePath(tabId, cacheKey);
            CachedOutput cacheItem;

            // Metadata is checked first: a missing or expired .Settings file is a miss even if the
            // .Data file exists. When the entry is live, the parsed item becomes the result.
            if (File.Exists(headerFileName) == false || TryReadExpired(headerFileName, out cacheItem))
            {
                return null;
            }
            string dataFileName = GetOutputFilePath(tabId, cacheKey);
            // A live .Settings file without its data file is what a purge leaves behind, since
            // purges delete only .Data files; that is also a miss.
            if (File.Exists(dataFileName) == false)
            {
                return null;
            }
            BinaryReader binaryReader = null; FileStream stream = null;
            byte[] data;
            try
            {
                FileInfo fi = new FileInfo(dataFileName);
                long numBytes = fi.Length;
                stream = new FileStream(dataFileName, FileMode.Open, FileAccess.Read);
                binaryReader = new BinaryReader(stream);
                // The length comes from FileInfo just before the file is opened, and all bytes are
                // read in one call.
                data = binaryReader.ReadBytes((int)numBytes);
            }
            finally
            {
                // Both are closed in finally so the file handle is released even if reading
                // throws, which keeps later deletes from failing on a locked file.
                if (binaryReader != null)
                    binaryReader.Close();
                if (stream != null)
                    stream.Close();
            }
            // The metadata file does not store these, so they are filled in from the arguments.
            cacheItem.tabId = tabId;
            cacheItem.cacheKey = cacheKey;
            cacheItem.output = data;
            return cacheItem;
        }

        internal override void SaveCachedOutput(CachedOutput cacheItem)
        {
            // Nothing is written when IsCacheKeyEnabled returns false for this provider, so later
            // lookups for this key miss.
            if (this.IsCacheKeyEnabled(DnnCachingProviderParts.OutputCache.FileOutputCachingProvider) == false)
            {
                return;
            }

            string headerFileName = GetMetadataFilePath(cacheItem.tabId, cacheItem.cacheKey),
                dataFileName = GetOutputFilePath(cacheItem.tabId, cacheItem.cacheKey);

            // The old data file is removed first because FileMode.CreateNew below throws
            // IOException when the file still exists, as it will if the delete fails.
            if (File.Exists(dataFileName))
            {
                FileSystemUtils.DeleteFileWithWait(dataFileName, 100, 200);
            }

            // Data is written before metadata; until the metadata write finishes, lookups use
            // whatever .Settings file was there before, or miss if there was none.
            FileStream stream = new FileStream(dataFileName, FileMode.CreateNew, FileAccess.Write);
            stream.Write(cacheItem.output, 0, cacheItem.output.Length);
            stream.Close();

            // CreateText overwrites any existing metadata file, so no delete is needed here.
            StreamWriter writer = File.CreateText(headerFileName);
            writer.Write(_serializer.Serialize(new CacheMetadata { expiryTime = cacheItem.expiryTime, headers = cacheItem.headers, cookies = cacheItem.cookies }));
            writer.Close();
        }

    }
}
