/*
 * Carries one cached page-output row: Fill copies each column of a data reader row into the
 * properties, KeyID reads and writes id, and isExpired compares expiryTime with the current UTC
 * time.
 */
using System;
using DotNetNuke.Common.Utilities;
using DotNetNuke.Entities.Modules;

using System.Data;

internal sealed class CachedOutput : IHydratable
{
    public int id { get; set; }

    public int portalId { get; set; }
    public int tabId { get; set; }

    public string cacheKey { get; set; }

    public DateTime expiryTime { get; set; }
    public byte[] output { get; set; }

    public string headers { get; set; }
    public string cookies { get; set; }

    public bool isExpired { get { return expiryTime < DateTime.UtcNow; } }

	#region IHydratable Members

	/// <summary>
	/// Every column is cast directly, so a DBNull value or a missing column throws instead of
	/// leaving a default.
	/// </summary>
	public void Fill(IDataReader dr)
	{
		id = (int)dr["id"];
		portalId = (int)dr["portalId"];
		tabId = (int)dr["tabId"];
		
		cacheKey = (string)dr["cacheKey"];

		expiryTime = (DateTime)dr["expiryTime"];
		output = (byte[])dr["output"];
        
        headers = (string)dr["headers"];
        cookies = (string)dr["cookies"];
	}

	public int KeyID
	{
		get { return id; }
		set { id = value; }
	}
	
	#endregion
}
