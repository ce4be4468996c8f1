/*
 * Entry point. It prints a banner, logs the start, and records startTime for uptime reports. It
 * writes the process id to pid.pid in the working directory and loads the config. It then starts
 * three background DB threads on one shared DBconnThread and constructs Gateway, which blocks
 * while serving UDP. Because the worker threads are background threads, the process ends whenever
 * Main returns.
 */
using System;
using System.IO;
using System.Threading;
using System.Diagnostics;
using System.Reflection;
using SafeNetLib;

namespace LMdirect_SOC
{
	/// <summary>
	/// Summary description for Program.
	/// </summary>
	class Program
	{

		/// <summary>
		/// Must be set before StartDBService, because the DBconnThread constructor reads
		/// cfg.locPort.
		/// </summary>
		public static Config cfg;

        public static DateTime startTime;

		private DBconnThread DBConnection = null;
		
		private Thread LocationThreadobj = null;
		private Thread DBThreadobjGPS = null;
		private Thread DBThreadobjAddr = null;
		private Thread DBThreadobjAux = null;

		/// <summary>
		/// Set by the aux DB loop from LoadUnitInfo.
		/// </summary>
		public static bool unitsLoaded = false;
		
		/// <summary>
		/// Gates the address DB loop, which waits while this is false.
		/// </summary>
		public static bool addressLoaded=false;
		[MTAThread]
		static void Main(string[] args)
		{	
			var version = Assembly.GetExecutingAssembly().GetName().Version;
			Console.WriteLine("Draralia LMDirect Gateway v1.0, Copyright " + DateTime.Today.Year);
			Console.WriteLine("       (www.Draralia.example)        ");
			Console.WriteLine("-----------------------------------\n");
			Console.WriteLine("Version: " + version.ToString());

			LOGS.LOG(DateTime.Now.ToString() + " : Application started!!!!");
			startTime = DateTime.Now;
			//write pid
    		Process proc = Process.GetCurrentProcess();
			int pid = proc.Id;
    		// Leaves the file holding only the current process id.
    		if(File.Exists("pid.pid"))
    		{
    			File.Delete("pid.pid");
    		}
    		File.WriteAllText("pid.pid", pid.ToString());

			Program prog = new Program();

			// LoadConfig returns true whenever the Config constructor returns, and Config logs its
			// own load errors instead of throwing.
			if (!prog.LoadConfig())
			{
				Utils.ConsWrite(DebugMSG_Type.Error, "EERROR loading configs!!!!\nPlease fix configs in DB/cfg file and restart the GW!!!");
				LOGS.LOG(DateTime.Now.ToString() + " : EERROR loading configs!!!!\nPlease fix configs in DB/cfg file and restart the GW!!!");
				return;
			}

			prog.StartDBService();

			//Startup a listener server port for gateway

			Gateway gw = new Gateway();
		}

		private bool LoadConfig()
		{
			bool isOk = false;

			cfg = new Config();
			isOk = true;

			return isOk;
		}

		private void StartDBService()
		{
			//start db service
			try
			{
				
				// Values from the config are joined as they are, with connection pooling turned
				// off.
				String conStr = "SERVER=" + Program.cfg.SERVER + ";" + "DATABASE=" +
					Program.cfg.DATABASE + ";" + "UID=" + Program.cfg.UID + ";" + "PASSWORD=" + Program.cfg.PASSWORD + ";"+ "Pooling=false;";

				DBConnection = new DBconnThread(conStr,Program.cfg.gatewayID);
				// All three threads run methods of the same DBconnThread, so they share its
				// DBhandle and count. Start order does not matter, since the aux and address loops
				// wait until the GPS loop has connected.
				DBThreadobjGPS = new Thread(new ThreadStart(this.DBConnection.HandleConnectionGPS));
				DBThreadobjGPS.IsBackground = true;
				DBThreadobjGPS.Start();

				DBThreadobjAux = new Thread(new ThreadStart(this.DBConnection.HandleConnectionAux));
				DBThreadobjAux.IsBackground = true;
				DBThreadobjAux.Start();

				DBThreadobjAddr = new Thread(new ThreadStart(this.DBConnection.HandleConnectionAddr));
				DBThreadobjAddr.IsBackground = true;
				DBThreadobjAddr.Start();
			}
			catch (Exception e)
			{
				Utils.ConsWrite(DebugMSG_Type.Error, "Could not intialize the connection with location server!\r\n" + e.Message
				+ "\r\nPlease check your internet connection !!");
				LOGS.LOG(DateTime.Now.ToString()+" : Could not intialize the connection with location server!\r\n" + e.Message
				+ "\r\nPlease check your internet connection !!");				
			}
		}

	}
}
