/*
 * Runs three endless worker loops that share one DBhandle and the static queues in SN_Queues. The
 * GPS loop takes fixes from DBQueueLocation, inserts them, and passes each inserted fix to
 * initAddressQueue. The address loop stores new addresses keyed by a hash of the coordinates. The
 * aux loop posts a gateway status every 60 passes, reloads unit info about every 300 passes, and
 * writes queued statuses to the DB. Only the GPS loop reconnects; the other two wait on
 * DBconnected. The count field is incremented by both the GPS and aux loops.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using SafeNetLib;
using System.Reflection;
using System.Threading;

namespace LMdirect_SOC
{
	/// <summary>
	/// Database worker threads for locations, addresses and gateway status.
	/// </summary>
	class DBconnThread
	{

		/// <summary>
		/// Static, so every instance sees the string passed to the most recent constructor call.
		/// </summary>
		private static string MyConString;

		private string gatewayID;

		private DBhandle DB;

		private int count=0;

		private int countUnit;

		public DBconnThread(string p_dbConStr,  string p_gatewayID)
		{
			MyConString = p_dbConStr;
			gatewayID = p_gatewayID;
			// Starts above the 300 threshold, so the first aux pass loads unit info at once
			// instead of after about 300 seconds.
			countUnit = 1830;
			DB = new DBhandle(MyConString, gatewayID, Program.cfg.locPort);

		}
		
		private void StartDB()
		{		
			try
			{
                DB.StartDB();				    
			}
			catch(Exception e){
				Utils.ConsWrite(DebugMSG_Type.Error, e.ToString());
			}
		}
		private void StopDB()
		{
			DB.StopDB();
		}
		
		public void HandleConnectionGPS()
		{	
			Utils.ConsWrite(DebugMSG_Type.Debug, "GPS DB thread...");
			while (true)
			{
				try
				{

					// This is the only loop that calls StartDB; the aux and address loops just
					// wait for the flag it sets.
					while (!DB.DBconnected)
					{
						Utils.ConsWrite(DebugMSG_Type.Debug, "Reconneting to DB!!!");
						StartDB();
						Thread.Sleep(1000);
					}
					//get GPS
					htCell_t gps = SN_Queues.DBQueueLocation.GetItem(100);
					// A null result means nothing arrived, and the outer loop goes round again.
					if (gps != null)
					{

						DateTime sT = DateTime.Now;
						bool result = DB.Insert_messages(gps);
						if (result)
						{
							// Only fixes whose insert succeeded reach the address loop.
							SN_Queues.initAddressQueue.PostItem(gps);
							DateTime eT = DateTime.Now;
							TimeSpan ts = eT.Subtract(sT);

							count++;
							Utils.ConsWrite(DebugMSG_Type.Debug, "GPS SUID: " + gps.suid + " LAT<" + gps.lat + " > LNG<" + gps.lng + ">");
							LOGS.LOG(DateTime.Now.ToString() + " : GPS SUID: " + gps.suid + " LAT<" + gps.lat + " > LNG<" + gps.lng + ">");
							// A tick is 100 ns, so 12345 ticks prints as "1.2345" ms.
							Utils.ConsWrite(DebugMSG_Type.Debug, "Added count:" + count + " in queue:" + SN_Queues.DBQueueLocation.Count +
								" Time for insert(msecs):" + ts.Ticks / 10000 + "." + ts.Ticks % 10000);
							LOGS.LOG(DateTime.Now.ToString() + " : Added count:" + count + " in queue:" + SN_Queues.DBQueueLocation.Count +
								" Time for insert(msecs):" + ts.Ticks / 10000 + "." + ts.Ticks % 10000);
						}
						Console.WriteLine("-----------------------------------");
					}
					
				}
				catch (Exception e)
				{
					Utils.ConsWrite(DebugMSG_Type.Error, e.ToString());
					// Any exception marks the connection down, so the next pass reconnects before
					// reading the queue.
					DB.DBconnected = false;

				}
			}
		}

		public void HandleConnectionAux()
		{
			Utils.ConsWrite(DebugMSG_Type.Debug, "Aux DB thread ...");

			while(true)
			{
				count++;
				//update gw_status 60 sec
				if (count%60==0)
				{
					// Uptime is the difference between DateTo70Format of now and of
					// Program.startTime.
					long upTime = (Utils.DateTo70Format(DateTime.Now) - Utils.DateTo70Format(Program.startTime));
					var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;

					GWstatus gws1 = new GWstatus();
					gws1.gw_id = Program.cfg.gatewayID;
					gws1.status = 1;
					gws1.message = String.Format("LMU GW: Uptime:{0};Version:{1};", upTime, version.ToString());
					// Posted to the queue this loop drains below, so it reaches the DB on this
					// pass if connected.
					SN_Queues.gwstatusQueue.PostItem(gws1);
				}
				



				// Waits without reconnecting; this relies on the GPS loop.
				while (!DB.DBconnected)
				{
					Thread.Sleep(1000);

				}

				//reload units periodically
				if (countUnit > 300)
				{
					// Resetting countUnit delays the next reload by about 300 passes.
					Program.unitsLoaded = DB.LoadUnitInfo(gatewayID);
					countUnit = 0;
				}

				// Drains every queued status before sleeping.
				GWstatus gws = SN_Queues.gwstatusQueue.GetItem(10);
				while(gws != null)
				{
					DB.Insert_GW_status(gws.gw_id, gws.status, gws.message);
					gws = SN_Queues.gwstatusQueue.GetItem(10);
				}

				countUnit++;
				Thread.Sleep(1000);
			}
		}

		public void HandleConnectionAddr()
		{
			Utils.ConsWrite(DebugMSG_Type.Debug, "Address DB thread ...");
			// Waits once, at startup, for the GPS loop to open the connection.
			while(!DB.DBconnected)
			{
				Utils.ConsWrite(DebugMSG_Type.Debug, "Address DB thread waiting for DB connection!!");
				LOGS.LOG(DateTime.Now.ToString() + " : Address DB thread waiting for DB connection!!");
				Thread.Sleep(1000);
			}

			//first we load Address List
			Program.addressLoaded= DB.LoadAddressList(gatewayID);	
			while(!Program.addressLoaded)
			{
				Thread.Sleep(1000);
			}
			Utils.ConsWrite(DebugMSG_Type.Debug, " SN_Queues.ht_addressList.Count" + SN_Queues.ht_addressList.Count);
			LOGS.LOG(DateTime.Now.ToString() + " : SN_Queues.ht_addressList.Count" + SN_Queues.ht_addressList.Count);
			while(true)
			{
				while(!Program.addressLoaded)
					Thread.Sleep(100);

				//get GPS
				htCell_t gps = SN_Queues.initAddressQueue.GetItem(100);
				if (gps  != null)
				{
				// The presence test uses this hash, but the entry is added under adr.addr_hash;
				// both values are logged.
				string addr_hash = Utils.Compute4digitALG(gps.d_lat, gps.d_lng);
				Address adr = new Address(gps);

				// Locking SyncRoot makes the check and the add one step for any code that locks
				// the same root.
				lock(SN_Queues.ht_addressList.SyncRoot)
				{
					if(!SN_Queues.ht_addressList.ContainsKey(addr_hash))
					{
						//add Address to DB
						bool result= DB.Insert_AddressList(gps);
							Utils.ConsWrite(DebugMSG_Type.Debug, "addr_hash:" + addr_hash + "  addr.addr_hash:"+adr.addr_hash+" SN_Queues.ht_addressList.Count" + SN_Queues.ht_addressList.Count);
							LOGS.LOG(DateTime.Now.ToString() + " : addr_hash:" + addr_hash + "  addr.addr_hash:"+adr.addr_hash+" SN_Queues.ht_addressList.Count" + SN_Queues.ht_addressList.Count);
							// Once added, later fixes with the same key skip the DB insert.
							SN_Queues.ht_addressList.Add(adr.addr_hash,adr);
						
					}
				}
				}
			}
		}
	}
}
