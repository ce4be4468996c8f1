/*
 * Runs the built gateway as a child process and checks it end to end. Reports built by
 * Device.BuildReport go to its UDP port, and the tests then inspect the ACK, the console output,
 * the MySQL tables and the log file. One GatewayProcess is shared by every test in the class, so
 * each test uses a fresh IMEI or cell to keep its rows apart. Config is read from the same shipped
 * config.ini the gateway gets, so port and database match.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using LMdirect_SOC;
using LMU;
using MySqlConnector;
using SafeNetLib;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LMdirectGW.Tests
{
	//the built gateway, started in a folder of its own with a copy of the shipped config.ini
	public class GatewayProcess : IDisposable
	{
		public static readonly string ShippedConfig = Path.Combine(AppContext.BaseDirectory, "config.ini");
		/// <summary>
		/// A new temporary folder per process, so the gateway's relative log file lands where
		/// StoredLocationIsLoggedInTheWorkingDirectory looks.
		/// </summary>
		public readonly string Dir = Directory.CreateTempSubdirectory().FullName;
		public readonly StringBuilder Output = new StringBuilder();
		private Process proc;

		public GatewayProcess()
		{
			File.Copy(ShippedConfig, Path.Combine(Dir, "config.ini"));
			ProcessStartInfo psi = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "LMdirectGW.dll"));
			psi.WorkingDirectory = Dir;
			psi.RedirectStandardOutput = true;
			proc = Process.Start(psi);
			// Output lines arrive on another thread, so both the appends and the tests' reads lock
			// the builder.
			proc.OutputDataReceived += (s, e) => { lock (Output) Output.AppendLine(e.Data); };
			proc.BeginOutputReadLine();
		}

		public void Dispose()
		{
			// Ends the gateway once the class's tests are done; the temporary folder is left in
			// place.
			proc.Kill();
		}
	}

	public class GatewayTests : IClassFixture<GatewayProcess>
	{
		private GatewayProcess gw;
		private static Config cfg = new Config(GatewayProcess.ShippedConfig);

		public GatewayTests(GatewayProcess gw)
		{
			this.gw = gw;
		}

		public static string ConStr()
		{
			return "SERVER=" + cfg.SERVER + ";DATABASE=" + cfg.DATABASE + ";UID=" + cfg.UID + ";PASSWORD=" + cfg.PASSWORD + ";";
		}

		/// <summary>
		/// Opens a connection per call and returns the first column of the first row, or null when
		/// no row matches; COUNT(*) comes back as a long.
		/// </summary>
		public static object Query(string sql, string arg)
		{
			using (MySqlConnection conn = new MySqlConnection(ConStr()))
			{
				conn.Open();
				MySqlCommand cmd = new MySqlCommand(sql, conn);
				cmd.Parameters.AddWithValue("@a", arg);
				return cmd.ExecuteScalar();
			}
		}

		public static bool WaitFor(Func<bool> done)
		{
			// Polls up to 100 times at 100 ms, about ten seconds, then checks once more for the
			// result.
			for (int i = 0; i < 100 && !done(); i++)
				Thread.Sleep(100);
			return done();
		}

		//sends until the gateway answers (it may still be starting); returns the ACK
		private static byte[] Send(byte[] report)
		{
			using (UdpClient udp = new UdpClient())
			{
				udp.Client.ReceiveTimeout = 1000;
				IPEndPoint ep = new IPEndPoint(IPAddress.Loopback, cfg.locPort);
				// Up to 30 tries with a 1 s receive timeout each gives a starting gateway about 30
				// seconds; each timeout throws SocketException and the report is sent again.
				for (int i = 0; i < 30; i++)
				{
					udp.Send(report, report.Length, ep);
					try { return udp.Receive(ref ep); }
					catch (SocketException) { }
				}
			}
			return null;
		}

		private static string NewImei()
		{
			// "35" plus the tick count modulo 10^13 padded to 13 digits gives a 15-digit IMEI,
			// e.g. ticks ending 0001234567890 give 350001234567890.
			return "35" + (DateTime.UtcNow.Ticks % 10000000000000).ToString("D13");
		}

		[Fact]
		public void ReportIsAckedWithTheAckGatewayBuilds()
		{
			byte[] ack = Send(Device.BuildReport("352848026515123", 44.4268, 26.1025, 50, 0x1234));

			// Expected leading ACK bytes; every byte after them must be zero.
			byte[] head = { 0x83, 8, 0x35, 0x28, 0x48, 0x02, 0x65, 0x15, 0x12, 0x3F, 1, 2, 0x02, 0x01, 0x12, 0x34, 2 };
			Assert.Equal(head, ack.Take(head.Length));
			Assert.All(ack.Skip(head.Length), b => Assert.Equal(0, b));
		}

		[Fact]
		public void EmptyDatagramIsReportedAndTheNextReportStillAcked()
		{
			// An acked first report shows the gateway is up before the empty datagram is sent.
			Assert.NotNull(Send(Device.BuildReport(NewImei(), 1, 1, 0, 1)));
			using (UdpClient udp = new UdpClient())
				udp.Send(new byte[0], 0, new IPEndPoint(IPAddress.Loopback, cfg.locPort));

			Assert.True(WaitFor(() => { lock (gw.Output) return gw.Output.ToString().Contains("Message is null"); }));
			// A second ACK shows the receive loop survived the empty datagram.
			Assert.NotNull(Send(Device.BuildReport(NewImei(), 1, 1, 0, 2)));
		}

		[Fact]
		public void ReportIsStoredInMessages()
		{
			string imei = NewImei();
			Send(Device.BuildReport(imei, -33.8688, 151.2093, 50, 1));

			// Waits for the row because it may be written after the ACK comes back.
			Assert.True(WaitFor(() => (long)Query("SELECT COUNT(*) FROM messages WHERE suid=@a", imei) > 0));
			Assert.Equal(-33.8688, (double)Query("SELECT lat FROM messages WHERE suid=@a", imei), 4);
			Assert.Equal(151.2093, (double)Query("SELECT lng FROM messages WHERE suid=@a", imei), 4);
			// 50 km/h travels as ceil(50 / 0.036) = 1389 cm/s and is expected back as 50.
			Assert.Equal(50, (int)Query("SELECT speed FROM messages WHERE suid=@a", imei));
		}

		[Fact]
		public void NewCellGetsOneAddressRowAndARepeatNone()
		{
			string imei = NewImei();
			// Latitude runs from 10.0000 to 59.9999 in steps of 0.0001 and follows the clock, e.g.
			// 123456 gives 22.3456, so the cell is unlikely to exist from an earlier run.
			double lat = 10 + (DateTime.UtcNow.Ticks / 1000 % 500000) / 10000.0;
			string cell = Utils.Compute4digitALG(lat, 20.5);
			string farCell = Utils.Compute4digitALG(lat + 0.01, 20.5);

			Send(Device.BuildReport(imei, lat, 20.5, 10, 1));
			// A 0.00001 shift rounds back to the same four-digit cell, so this report must add no
			// row.
			Send(Device.BuildReport(imei, lat + 0.00001, 20.50001, 10, 2));
			// A 0.01 shift gives a different cell, which must get its own row.
			Send(Device.BuildReport(imei, lat + 0.01, 20.5, 10, 3));

			// Once the far cell's row exists, the first cell must still have exactly one row.
			Assert.True(WaitFor(() => Query("SELECT COUNT(*) FROM address_list WHERE addr_hash=@a", farCell).Equals(1L)));
			Assert.Equal(1L, Query("SELECT COUNT(*) FROM address_list WHERE addr_hash=@a", cell));
		}

		[Fact]
		public void StoredLocationIsLoggedInTheWorkingDirectory()
		{
			string imei = NewImei();
			Send(Device.BuildReport(imei, 1, 1, 0, 1));

			string log = Path.Combine(gw.Dir, "LMdirectGW.log");
			Assert.True(WaitFor(() => File.Exists(log) && File.ReadAllText(log).Contains("GPS SUID: " + imei)));
		}
	}
}
