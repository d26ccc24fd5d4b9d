using System;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;
using DotNetNuke.Common;
using Zalnonor.Licensing.v1_0.Product.DnnCachingProvider;

/// <summary>
/// Keeps page state as one text file per request under the host map path, grouped by portal and by
/// the UTC year, month, day, hour and minute of the save.
/// </summary>
internal sealed class FileStatePersister : CachingStatePersister
{
    static string basePath = Path.Combine(Globals.HostMapPath, "_ViewStateCache");
    JavaScriptSerializer serializer = new JavaScriptSerializer();

    internal FileStatePersister(System.Web.UI.Page pg) : base(pg) { }

    internal override string GetProviderName()
    {
        return DnnCachingProviderParts.ViewState.FileViewStatePersister;
    }
    internal override string LoadState(int portalId, string cacheKey, DateTime cachedTime)
    {
        // A key that is empty or holds characters a file name cannot hold gets no state at all, so
        // a posted key cannot name another file.
        if (string.IsNullOrEmpty(cacheKey) || cacheKey.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
        {
            return null;
        }
        string fileName = GetStateFilePath(portalId, cacheKey, cachedTime);
        if (!File.Exists(fileName))
        {
            return null;
        }
        // Returns the formatter string exactly as it was saved.
        return File.ReadAllText(fileName);
    }
    internal override void SaveState(SessionCacheEntry dto, int sessionHistoryCount)
    {
        string fileName = GetStateFilePath(dto.portalId, dto.cacheKey, dto.cachedTime);
        // Only the content is written; the time and key are carried by the folder and file name.
        File.WriteAllText(fileName, dto.content);
    }
    internal override void PurgeExpired(int portalId, DateTime toDate)
    {
        // Delete all caches to a certain date
        int deletedCounter = 0;
        var errors = new StringBuilder();
        // Only the given portal's folder is searched, so other portals' state is never touched.
        CleanDirectories(Path.Combine(basePath, portalId.ToString()), errors, toDate, ref deletedCounter);
        if (errors.Length > 0)
        {
            // Deletion failures are collected and reported together after the walk, so one locked
            // folder does not stop the rest.
            throw new IOException("Deleted " + deletedCounter + ", but could not delete " + errors.ToString());
        }
    }

    internal static string EnsureRootDirectory()
    {
        if (!Directory.Exists(basePath))
        {
            Directory.CreateDirectory(basePath);
        }
        return basePath;
    }
    internal static string GetCacheDirectory(int portalId, string cacheKey, DateTime cachedTime)
    {
        return GetOrCreateDirectory(portalId, cacheKey, cachedTime, true);
    }
    internal static string GetOrCreateDirectory(int portalId, string cacheKey, DateTime cachedTime, bool create)
    {
        // Layout is root, portal id, then one "h-" folder each for the save's year, month, day, hour
        // and minute, e.g. 3 and 2024-05-07 10:30 give "3/h-2024/h-05/h-07/h-10/h-30".
        string directory = Path.Combine(EnsureRootDirectory(), Path.Combine(portalId.ToString(), cachedTime.ToString("'h-'yyyy'/h-'MM'/h-'dd'/h-'HH'/h-'mm")));
        if (create)
        {
            if (!Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }
        }
        return directory;
    }

    internal static string GetFilePath(int portalId, string cacheKey, DateTime cachedTime)
    {
        // Same folder as the state file but with a different suffix, so both files share one key.
        return CombineWithinDirectory(GetCacheDirectory(portalId, cacheKey, cachedTime), cacheKey + ResourceStrings.ResolveString(1050650));
    }

    internal static string GetStateFilePath(int portalId, string cacheKey, DateTime cachedTime)
    {
        return CombineWithinDirectory(GetCacheDirectory(portalId, cacheKey, cachedTime), cacheKey + ".ht");
    }

    private static string CombineWithinDirectory(string directory, string fileName)
    {
        // The trailing separator stops a sibling such as "h-30x" from passing the prefix test.
        string fullDirectory = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        string fullPath = Path.GetFullPath(Path.Combine(directory, fileName));
        // Rejects any key that after path resolution lands outside the minute folder, e.g. one
        // holding "..".
        if (!fullPath.StartsWith(fullDirectory, StringComparison.OrdinalIgnoreCase))
        {
            throw new ArgumentException("The cache key does not name a file in the cache directory.", "fileName");
        }
        return fullPath;
    }

    internal SessionCacheEntry ReadState(string fileName)
    {
        // The serializer does not keep the UTC kind, so it is set again before times are compared.
        SessionCacheEntry dto = serializer.Deserialize<SessionCacheEntry>(File.ReadAllText(fileName));
        dto.cachedTime = DateTime.SpecifyKind(dto.cachedTime, DateTimeKind.Utc);
        return dto;
    }
    internal bool IsStale(string fileName, DateTime cachedTime)
    {
        SessionCacheEntry dto;
        return TryReadExpired(fileName, cachedTime, out dto);
    }

    internal bool TryReadExpired(string fileName, DateTime cachedTime, out SessionCacheEntry dto)
    {
        // Test for delete
        dto = ReadState(fileName);
        // True when the entry was saved before the given time, which makes it due for deletion.
        if (DateTime.Compare(dto.cachedTime, cachedTime) < 0)
        {
            // Delete if file is older
            return true;
        }
        return false;
    }
    internal bool IsDirectoryExpired(string path, DateTime expirationTime)
    {
        // Reads the last five path segments, less their "h-", as year, month, day, hour and minute;
        // any segment that is not a number makes the folder count as not expired.
        string[] pathParts = path.Replace("h-", string.Empty).Split(Path.DirectorySeparatorChar);

        int minute, hour, day, month, year;

        if (!int.TryParse(pathParts[pathParts.Length - 1], out minute)) { return false; }
        if (!int.TryParse(pathParts[pathParts.Length - 2], out hour)) { return false; }
        if (!int.TryParse(pathParts[pathParts.Length - 3], out day)) { return false; }
        if (!int.TryParse(pathParts[pathParts.Length - 4], out month)) { return false; }
        if (!int.TryParse(pathParts[pathParts.Length - 5], out year)) { return false; }

        // Throws for an impossible date such as month 13; the caller's catch records that folder
        // as an error.
        DateTime fileDate = new DateTime(year, month, day, hour, minute, 0, DateTimeKind.Utc);
        if (DateTime.Compare(fileDate, expirationTime) < 0)
        {
            // Delete if file is older
            return true;
        }
        return false;
    }
    internal void CleanDirectories(string path, StringBuilder err, DateTime cachedTime, ref int deletedCounter)
    {
        if (!Directory.Exists(path))
        {
            return;
        }
        // A lambda cannot capture a ref parameter, so the count is kept in a local and copied back
        // at the end.
        int deleted = deletedCounter;
        Action<string, int> searchAndDestroy = null;
        searchAndDestroy = new Action<string, int>((p, level) =>
        {
            // Only folders matching "h-*" are followed, four levels deep, and only the fifth level
            // is deleted.
            if (level < 4)
            {
                // Recurse until all years months days hours(4) are found
                foreach (string directory in Directory.GetDirectories(p, @"h-*", SearchOption.TopDirectoryOnly))
                    searchAndDestroy(directory, level + 1);
            }
            else
            {
                // For each cache file report
                foreach (string directory in Directory.GetDirectories(p, @"h-*", SearchOption.TopDirectoryOnly))
                {
                    try
                    {
                        if (IsDirectoryExpired(directory, cachedTime))
                        {
                            // Deletes the folder and everything in it.
                            Directory.Delete(directory, true);
                            deleted++;
                        }
                    }
                    catch (Exception)
                    {
                        err.Append(directory + @""" ");
                    }
                }
            }
        });
        searchAndDestroy(path, 0);
        deletedCounter = deleted;
    }
}
