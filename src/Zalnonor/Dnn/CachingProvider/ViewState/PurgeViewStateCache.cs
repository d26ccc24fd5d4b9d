/*
 * Runs as a scheduled task that purges expired cached page state for each portal, using a
 * database-backed persister and then a file-backed one. For each persister and portal, it derives
 * a cutoff time from a per-portal minutes setting, asks the persister to purge entries older than
 * that, and logs a note. A NotSupportedException skips that persister's remaining portals, and any
 * other exception marks the run as failed.
 */
using System;
using System.Collections.Generic;
using System.Web.UI;
using DotNetNuke.Entities.Portals;
using DotNetNuke.Services.Exceptions;
using DotNetNuke.Services.Scheduling;

namespace Zalnonor.Dnn.CachingProvider.ViewState
{
public class PurgeViewStateCache : SchedulerClient
    {
        public override void DoWork()
        {
            try
            {
                var pc = new PortalController();
                var portals = pc.GetPortals();
                var pageLessCachingMechanisms = new List<CachingStatePersister>();
                // Each persister gets a new Page that is not tied to any request.
                pageLessCachingMechanisms.Add(new DbStatePersister(new Page()));
                pageLessCachingMechanisms.Add(new FileStatePersister(new Page()));
                foreach (var mechanism in pageLessCachingMechanisms)
                {
                    try
                    {
                        foreach (PortalInfo portal in portals)
                        {
                            var minutes = PortalController.GetPortalSettingAsInteger(ResourceStrings.ResolveString(1052572), portal.PortalID, 120);
                            // With the default of 120 minutes, the cutoff is two hours before the
                            // current UTC time.
                            var timeStamp = DateTime.UtcNow.AddMinutes(-1*minutes);
                            mechanism.PurgeExpired(portal.PortalID, timeStamp);
                            ScheduleHistoryItem.AddLogNote(string.Format(ResourceStrings.ResolveString(1053154), mechanism.GetType().Name));
                        }
                    }
                    catch (NotSupportedException ex)
                    {
                        Exceptions.LogException(ex);
                    }
                }

                // This is still set when a persister was skipped through NotSupportedException.
                ScheduleHistoryItem.Succeeded = true;
            }
            catch (Exception exc)
            {
                ScheduleHistoryItem.Succeeded = false;
                ScheduleHistoryItem.AddLogNote(string.Format(ResourceStrings.ResolveString(1052682), exc.ToString()));
                Errored(ref exc);
                Exceptions.LogException(exc);
            }
        }
    }
}
