/*
 * Keeps one MySQL connection and runs every query through Run. Run takes the lock, builds a
 * parameterised command, and turns any exception into a printed error, a false result and
 * DBconnected set to false. StartDB closes any earlier connection before opening a new one, so
 * calling it again reconnects. LoadAddressList fills the shared SN_Queues.ht_addressList, keyed by
 * the same Compute4digitALG string that Insert_AddressList stores as addr_hash.
 */
using System;
using MySqlConnector;
using SafeNetLib;

namespace LMdirect_SOC
{
	/// <summary>
	/// Database access for locations, units, address cells and gateway status.
	/// One connection, shared by the DB threads: each call holds the lock.
	/// </summary>
	class DBhandle
	{
		/// <summary>
		/// Static, so the most recently constructed DBhandle sets the port that every
		/// GetGatewayPort caller sees.
		/// </summary>
		private static int locPort;

		private string conStr;
		private string gatewayID;
		private MySqlConnection conn;
		private readonly object dbLock = new object();

		/// <summary>
		/// Volatile so threads reading it outside the lock see the latest value; StopDB and any
		/// failed call in Run clear it.
		/// </summary>
		public volatile bool DBconnected = false;

		public DBhandle(string conStr, string gatewayID, int locPort)
		{
			this.conStr = conStr;
			this.gatewayID = gatewayID;
			DBhandle.locPort = locPort;
		}

		public static int GetGatewayPort()
		{
			return locPort;
		}

		public void StartDB()
		{
			lock (dbLock)
			{
				// Closes a previous connection first; StopDB takes the same lock again, which
				// Monitor allows on the thread that already holds it.
				StopDB();
				conn = new MySqlConnection(conStr);
				conn.Open();
				DBconnected = true;
			}
		}

		public void StopDB()
		{
			lock (dbLock)
			{
				DBconnected = false;
				if (conn != null)
					conn.Close();
			}
		}

		//runs one call on the connection; a database error is printed and leads to a reconnect
		private bool Run(string sql, Func<MySqlCommand, bool> work)
		{
			lock (dbLock)
			{
				try
				{
					// The command is disposed after work returns, so any reader opened inside work
					// must be closed there, as the using blocks below do.
					using (MySqlCommand cmd = new MySqlCommand(sql, conn))
						return work(cmd);
				}
				catch (Exception e)
				{
					Utils.ConsWrite(DebugMSG_Type.Error, e.ToString());
					DBconnected = false;
					return false;
				}
			}
		}

		public bool Insert_messages(htCell_t gps)
		{
			return Run("INSERT INTO messages (gateway_id, suid, location_time, lat, lng, speed) VALUES (@gw, @suid, @time, @lat, @lng, @spd)", cmd =>
			{
				cmd.Parameters.AddWithValue("@gw", gatewayID);
				cmd.Parameters.AddWithValue("@suid", gps.suid);
				cmd.Parameters.AddWithValue("@time", gps.location_time);
				cmd.Parameters.AddWithValue("@lat", gps.d_lat);
				cmd.Parameters.AddWithValue("@lng", gps.d_lng);
				// int.Parse throws on speed text that is not an integer; Run catches it and the
				// insert returns false.
				cmd.Parameters.AddWithValue("@spd", int.Parse(gps.spd));
				// True only when exactly one row was inserted.
				return cmd.ExecuteNonQuery() == 1;
			});
		}

		public bool LoadUnitInfo(string gatewayID)
		{
			return Run("SELECT suid FROM units WHERE gateway_id = @gw", cmd =>
			{
				cmd.Parameters.AddWithValue("@gw", gatewayID);
				int units = 0;
				using (MySqlDataReader rdr = cmd.ExecuteReader())
					while (rdr.Read())
						units++;
				Utils.ConsWrite(DebugMSG_Type.Debug, "Units loaded for gateway " + gatewayID + ": " + units);
				return true;
			});
		}

		public bool Insert_GW_status(string gw_id, int status, string message)
		{
			return Run("REPLACE INTO gw_status (gateway_id, status, message, updated) VALUES (@gw, @status, @msg, NOW())", cmd =>
			{
				cmd.Parameters.AddWithValue("@gw", gw_id);
				cmd.Parameters.AddWithValue("@status", status);
				cmd.Parameters.AddWithValue("@msg", message);
				// REPLACE deletes a row with the same key before inserting, so MySQL can report 2
				// affected rows; any count above zero counts as success.
				return cmd.ExecuteNonQuery() > 0;
			});
		}

		public bool LoadAddressList(string gatewayID)
		{
			return Run("SELECT addr_hash, lat, lng FROM address_list", cmd =>
			{
				using (MySqlDataReader rdr = cmd.ExecuteReader())
					while (rdr.Read())
					{
						htCell_t gps = new htCell_t();
						gps.d_lat = rdr.GetDouble(1);
						gps.d_lng = rdr.GetDouble(2);
						// Indexer assignment overwrites a duplicate hash where Add would throw.
						SN_Queues.ht_addressList[rdr.GetString(0)] = new Address(gps);
					}
				return true;
			});
		}

		public bool Insert_AddressList(htCell_t gps)
		{
			return Run("INSERT INTO address_list (addr_hash, lat, lng) VALUES (@hash, @lat, @lng)", cmd =>
			{
				// The hash is recomputed from d_lat and d_lng, e.g. 44.42684, 26.10251 gives
				// "44.4268,26.1025".
				cmd.Parameters.AddWithValue("@hash", new Address(gps).addr_hash);
				cmd.Parameters.AddWithValue("@lat", gps.d_lat);
				cmd.Parameters.AddWithValue("@lng", gps.d_lng);
				return cmd.ExecuteNonQuery() == 1;
			});
		}
	}
}
