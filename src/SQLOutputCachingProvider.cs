/*
 * Connects DotNetNuke output caching to a database-backed store. The response filter gets the
 * cache key and duration through its base class. It hands each module's rendered output to the
 * provider unless the vary-by limit has been reached, and it removes entries from the provider on
 * request, then defers to the base behaviour. The controller forwards reads, counts, inserts and
 * purges to the shared PageCacheData instance. On upgrade to one version it registers a cleanup
 * schedule once.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.Hosting;
using DotNetNuke.Common;
using DotNetNuke.Common.Utilities;
using DotNetNuke.Services.OutputCache;
using System.Data;
using System.IO;

using System.IO.Compression;
using System.Text;
using DotNetNuke.Services.Scheduling;
using DotNetNuke.Services.Exceptions;
using DotNetNuke.Services.Localization;

internal sealed class OutputCacheFilter : OutputCacheResponseFilter
{

	OutputCachingProvider outputCachingProvider;

	internal OutputCacheFilter(Stream filterChain, string cacheKey, TimeSpan cacheDuration, int maxVaryByCount, OutputCachingProvider provider)
		: base(filterChain, cacheKey, cacheDuration, maxVaryByCount)
	{
		SetProvider(provider);
	}

	internal OutputCachingProvider GetProvider()
	{
		return outputCachingProvider;
	}

	private void SetProvider(OutputCachingProvider value)
	{
		outputCachingProvider = value;
	}

	protected override void AddItemToCache(int moduleId, string cacheOutputString)
	{
		// A MaxVaryByCount of 0 means no limit; otherwise storing stops once the count reaches it,
		// so a limit of 5 with 5 items already stored skips the write.
		if ((MaxVaryByCount == 0) || (GetProvider().GetItemCount(moduleId) < MaxVaryByCount))
		{

			// Encoding.Default is the machine's ANSI code page on .NET Framework, so characters
			// outside it are lost, and whoever reads the bytes back must decode them with the same
			// encoding.
			var outputBytes = System.Text.Encoding.Default.GetBytes(cacheOutputString);


			GetProvider().SetOutput(moduleId, CacheKey, CacheDuration, outputBytes);


		}

		// The base is called whether or not the provider stored anything.
		base.AddItemToCache(moduleId, cacheOutputString);
	}

	protected override void RemoveItemFromCache(int moduleId)
	{

		// The provider's copy is removed before the base class does its own removal.
		GetProvider().Remove(moduleId);

		base.RemoveItemFromCache(moduleId);
	}

}


internal sealed class OutputCacheController
    : DotNetNuke.Entities.Modules.IUpgradeable
{

    internal CachedOutput GetOutputByKey(int tabId, string cacheKey)
    {
        return CBO.FillObject<CachedOutput>(PageCacheData.GetInstance().ExecuteCacheReader(tabId, cacheKey));
    }

    internal int GetItemCount(int tabId)
    {
        return PageCacheData.GetInstance().GetItemCount(tabId);
    }

    internal void ClearCache()
    {
        PageCacheData.GetInstance().ClearCache();
    }

    internal void PurgePortalCache(int portalId)
    {
        PageCacheData.GetInstance().DeletePortalCache(portalId);
    }

    internal void PurgeExpired()
    {
        PageCacheData.GetInstance().PurgeCache();
    }

    internal void RemoveTabCache(int tabId)
    {
        PageCacheData.GetInstance().DeleteTabCache(tabId);
    }

    internal void DeleteModuleItems(int moduleId)
    {
        PageCacheData.GetInstance().DeleteModuleCache(moduleId);
    }

    internal void AddCacheItem(CachedOutput item)
    {
        PageCacheData.GetInstance().InsertCacheItem(item);
    }

    /// <summary>
    /// Only the version string 05.00.00 triggers any work; any other version returns the success
    /// message straight away.
    /// </summary>
    public string UpgradeModule(string Version)
    {

        try
        {
            switch (Version)
            {
                case "05.00.00":
                    string _jobName = "KiiCommunication Mail Job";
                    // Looking the job up by name first keeps repeated upgrades from adding a
                    // second schedule.
                    ScheduleItem _scheduleItem = SchedulingController.GetSchedule(_jobName, String.Empty);
                    if (_scheduleItem == null)
                    {
                        try
                        {
                            SchedulingController.AddSchedule(_jobName,
                                                             1,
                                                             "Zalnonor.Dnn.CachingProvider.dll",
                                                             1,
                                                             "Cleanup cached contents.",
                                                             1 * 60, //60
                                                             String.Empty,
                                                             false,
                                                             false,
                                                             String.Empty,
                                                             null,
                                                             "Zalnonor CachingProvider",
                                                             DateTime.Now);
                        }
                        catch (InvalidCastException ex)
                        {
                            // A cast failure while adding the schedule is logged, and the upgrade
                            // still reports success.
                            Exceptions.LogException(ex);
                        }
                    }
                    break;
            }

            return "Two thumbs up for Sam, the best upgrade ever :)";
        }
        catch (Exception ex)
        {
            // Any other failure is logged and reported through the second return message instead
            // of propagating.
            Exceptions.LogException(ex);
            return "Two thumbs down for Sam, the next lay-offs :(";
        }
    }

}
