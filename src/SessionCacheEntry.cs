/*
 * Carries one session cache row, copied column by column from a data reader by Fill.
 */
using System;
using DotNetNuke.Entities.Modules;

using System.Data;

internal sealed class SessionCacheEntry : IHydratable
{
    public long id { get; set; }

    public int portalId { get; set; }

    public string cacheKey { get; set; }
    public string sessionId { get; set; }

    public DateTime cachedTime { get; set; }
    public string content { get; set; }

	#region IHydratable Members

	public void Fill(IDataReader dr)
	{
		id = (long)dr["id"];
		portalId = (int)dr["portalId"];

		cacheKey = (string)dr["cacheKey"];
		sessionId = (string)dr["sessionId"];

		cachedTime = (DateTime)dr["cachedTime"];
		content = (string)dr["content"];
	}

	public int KeyID
	{
		// In an unchecked context, ids above int.MaxValue wrap to another number, so KeyID matches
		// id only while ids fit in an int.
		get { return (int)id; }
		set { id = value; }
	}

	#endregion
}
