/*
 * Plain data carriers for a location fix, a gateway status and an address cell; Address takes its
 * key only from d_lat and d_lng, never from the text fields.
 */
using System;

namespace SafeNetLib
{
	public class htCell_t
	{
		public string suid;
		public string spd;
		public string lat;
		public string lng;
		public double d_lat;
		public double d_lng;
		public DateTime location_time;
	}

	public class GWstatus
	{
		public string gw_id;
		public int status;
		public string message;
	}

	public class Address
	{
		public string addr_hash;

		public Address(htCell_t gps)
		{
			addr_hash = Utils.Compute4digitALG(gps.d_lat, gps.d_lng);
		}
	}
}
