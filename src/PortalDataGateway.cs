/*
 * Gives one shared instance that forwards calls to DotNetNuke stored procedures through
 * DataProvider: reading a cached string by portal and key, purging by portal and cutoff time, and
 * storing a session cache entry. Arguments are passed by position, so their order must match each
 * procedure's parameter list.
 */
using System;
using System.Web;
using DotNetNuke.Common;
using DotNetNuke.Common.Utilities;
using DotNetNuke.Data;
using DotNetNuke.Services.Exceptions;

internal sealed class PortalDataGateway
{
    /// <summary>
    /// Built once when the type is initialised; GetInstance returns this same object every time.
    /// </summary>
    readonly static PortalDataGateway _instance = new PortalDataGateway();

    internal static PortalDataGateway GetInstance()
    {
        return _instance;
    }


    internal string GetViewState(int portalId, string cacheKey)
    {
        return DataProvider.Instance().ExecuteScalar<string>(
            "ZalnonorOutputCache_GetOutput",
            portalId,
            cacheKey);
    }

    /// <summary>
    /// expiredTime is passed on unchanged, so the caller decides which clock and time zone the
    /// cutoff uses.
    /// </summary>
    internal void Purge(int portalId, DateTime expiredTime)
    {
        DataProvider.Instance().ExecuteNonQuery(
            "ZalnonorOutputCache_Purge",
            portalId,
            expiredTime);
    }

    internal void DeleteCacheEntry(int portalId)
    {
        DataProvider.Instance().ExecuteNonQuery(
            "ZalnonorOutputCache_PurgeByCacheKey",
            portalId);
    }


    /// <summary>
    /// sessionHistoryCount goes to the stored procedure with the entry.
    /// </summary>
    internal void InsertSessionCache(SessionCacheEntry cache, int sessionHistoryCount)
    {
        DataProvider.Instance().ExecuteNonQuery(
            "ZalnonorOutputCache_SetOutput",
            cache.id,
            cache.portalId,
            cache.cacheKey,
            cache.sessionId,
            cache.cachedTime,
            cache.content,
            sessionHistoryCount);
    }


}
