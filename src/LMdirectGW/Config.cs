/*
 * Reads an INI file through Nini into public fields: the gateway id and port, the MySQL settings
 * and active flag, and a debug port derived from the id. Loading runs once, from the constructor.
 * Any exception is logged and swallowed, so fields read before the failure keep their values and
 * the rest keep their defaults. The success message is printed even after a failure.
 */
using System;
using System.Collections;
using Nini.Config;

namespace LMdirect_SOC
{
	public class Config
	{
		private IConfigSource source=null;
		private string CFG_FILE = "config.ini";

		public string gatewayID;

		public int locPort;
		
		public String SERVER;
		public String DATABASE;
		public String UID;
		public String PASSWORD;
		public bool db_active;
		public int debug_port;
		public string alert_smtpServer="";
		public string alert_pop3Server="";
		public string alert_pop3Port="";
		public string alert_smtpPort="";
		public bool alert_sslState=false;
		public string alert_user;
		public string alert_psw;
		public ArrayList ar_radioIPs = new ArrayList();

		public Config(string CFG_FILE = "config.ini")
		{
			this.CFG_FILE = CFG_FILE;
			LoadConfig();
		}

		private void LoadConfig()
		{
			try
			{
				source=new IniConfigSource(CFG_FILE);
				gatewayID= source.Configs["GATEWAY"].Get("id");
				locPort=Convert.ToInt32(source.Configs["GATEWAY"].Get("port"));


				SERVER = source.Configs["MySQL"].Get("SERVER");			
				DATABASE=source.Configs["MySQL"].Get("DATABASE");
				UID=source.Configs["MySQL"].Get("UID");
				PASSWORD=source.Configs["MySQL"].Get("PASSWORD");		
				db_active = Convert.ToBoolean(source.Configs["MySQL"].Get("active"));
				
				// Replaces the first character of gatewayID with "3": id "101" gives "301", which
				// becomes port 301. A null or empty id throws here and is caught below.
				String dgPort="3"+ gatewayID.Substring(1);
				debug_port = int.Parse(dgPort);
			}
			catch(Exception e){
				SafeNetLib.Utils.ConsWrite(SafeNetLib.DebugMSG_Type.Error, "LoadSetup() Exception: "+ e.ToString());			
			}	
			SafeNetLib.Utils.ConsWrite(SafeNetLib.DebugMSG_Type.Info, "LoadSetup file OK !");

		}
	}
}
