/*
 * Shared helpers: console output and byte dumps, conversion between DateTime and Unix seconds, the
 * string key for address cells, and a log file that threads append to one at a time.
 */
using System;
using System.Globalization;
using System.IO;

namespace SafeNetLib
{
	public enum DebugMSG_Type
	{
		Error,
		Info,
		Debug,
		GPS
	}

	public static class Utils
	{
		private static readonly DateTime epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

		public static void ConsWrite(DebugMSG_Type type, string msg)
		{
			Console.WriteLine("[" + type + "] " + msg);
		}

		public static void printBytesArray(byte[] data)
		{
			Console.WriteLine(BitConverter.ToString(data).Replace("-", " "));
		}

		//seconds since 1970-01-01 UTC
		public static long DateTo70Format(DateTime date)
		{
			// A local time is converted to UTC first, and the cast drops fractional seconds.
			return (long)(date.ToUniversalTime() - epoch).TotalSeconds;
		}

		public static DateTime UnixTimeStampToDateTime(long seconds)
		{
			return epoch.AddSeconds(seconds).ToLocalTime();
		}

		//key of an address cell: fixes within about 10 m share it
		public static string Compute4digitALG(double lat, double lng)
		{
			// Math.Round rounds halves to even, and invariant formatting keeps a dot as the
			// decimal sign so the comma splits the pair; e.g. -33.86884, 151.20926 gives
			// "-33.8688,151.2093".
			return Math.Round(lat, 4).ToString("0.0000", CultureInfo.InvariantCulture) + ","
				+ Math.Round(lng, 4).ToString("0.0000", CultureInfo.InvariantCulture);
		}
	}

	public static class LOGS
	{
		private static readonly object logLock = new object();
		private const string LOG_FILE = "LMdirectGW.log";

		public static void LOG(string line)
		{
			lock (logLock)
			{
				// The relative name resolves against the process working directory.
				File.AppendAllText(LOG_FILE, line + Environment.NewLine);
			}
		}
	}
}
