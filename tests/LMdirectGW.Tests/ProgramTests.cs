/*
 * Runs gateway code inside the test process. The tests cover reading config.ini into the static
 * Program.cfg and the gateway port, carrying a status from gwstatusQueue to the gw_status table
 * through the auxiliary thread, and parsing reports with LMDirectParser. Reports come from
 * Device.BuildReport, so the parser is checked against the same layout Device sends.
 */
using System;
using System.IO;
using System.Threading;
using LMdirect_SOC;
using LMU;
using SafeNetLib;
using Xunit;

namespace LMdirectGW.Tests
{
	public class ProgramTests
	{
		[Fact]
		public void ConfigReachesProgramAndNoPortGivesPortZero()
		{
			Program.cfg = new Config(GatewayProcess.ShippedConfig);
			// The test expects constructing DBconnThread to set the static gateway port from
			// Program.cfg.
			new DBconnThread(GatewayTests.ConStr(), Program.cfg.gatewayID);
			Assert.Equal("1001", Program.cfg.gatewayID);
			Assert.Equal("lmdirect", Program.cfg.DATABASE);
			Assert.Equal(20500, DBhandle.GetGatewayPort());

			string noPort = Path.GetTempFileName();
			// Renaming every "port=" key removes the port setting, and the expected port is then
			// 0.
			File.WriteAllText(noPort, File.ReadAllText(GatewayProcess.ShippedConfig).Replace("port=", "unused="));
			Program.cfg = new Config(noPort);
			new DBconnThread(GatewayTests.ConStr(), Program.cfg.gatewayID);
			Assert.Equal(0, DBhandle.GetGatewayPort());
		}

		[Fact]
		public void StatusReachesGwStatusThroughTheAuxThread()
		{
			Program.cfg = new Config(GatewayProcess.ShippedConfig);
			DBconnThread db = new DBconnThread(GatewayTests.ConStr(), "1001");
			new Thread(db.HandleConnectionGPS) { IsBackground = true }.Start();
			new Thread(db.HandleConnectionAux) { IsBackground = true }.Start();

			GWstatus gws = new GWstatus();
			// A gateway ID unique to this run, so the REPLACE adds a fresh row that the query
			// finds.
			gws.gw_id = "T" + DateTime.UtcNow.Ticks % 1000000000;
			gws.status = 1;
			gws.message = "LMU GW: Uptime:1;Version:1.0.0.0;";
			SN_Queues.gwstatusQueue.PostItem(gws);

			// Query returns null until the row exists, so Equals stays false and WaitFor keeps
			// polling.
			Assert.True(GatewayTests.WaitFor(() => gws.message.Equals(GatewayTests.Query("SELECT message FROM gw_status WHERE gateway_id=@a", gws.gw_id))));
		}

		private static LMDirectParser Parse(byte[] data)
		{
			return new LMDirectParser(data, data.Length);
		}

		[Theory]
		[InlineData("352848026515123")]
		[InlineData("35284802651512")]
		public void MobileIdIsDecodedFromBcdWithOrWithoutTheFiller(string imei)
		{
			// Fifteen digits get an F filler in BCD and fourteen do not; both must decode to the
			// same number.
			Assert.Equal(long.Parse(imei), Parse(Device.BuildReport(imei, 1, 1, 0, 1)).ID);
		}

		[Theory]
		[InlineData(0x04, 5)]
		[InlineData(0x08, 9)]
		[InlineData(0x10, 9)]
		[InlineData(0x20, 7)]
		public void OptionBitsSkipTheirFields(byte bit, int length)
		{
			byte[] report = Device.BuildReport("352848026515123", 12.5, -7.25, 0, 1);
			byte[] data = new byte[report.Length + length];
			// For a 15-digit IMEI the first 12 bytes are the options byte, ID length, 8 BCD bytes
			// and the two ID type bytes; length zero bytes are inserted after them.
			Array.Copy(report, data, 12);
			Array.Copy(report, 12, data, 12 + length, report.Length - 12);
			// Setting the bit declares the inserted bytes as an optional field, which the parser
			// must skip to still read the position.
			data[0] |= bit;

			LMDirectParser parser = Parse(data);
			Assert.Equal(12.5, parser.Lat, 5);
			Assert.Equal(-7.25, parser.Long, 5);
		}

		[Fact]
		public void MessageTypeTenIsReadAsMiniReportAndOthersAsEventReport()
		{
			LMDirectParser report = Parse(Device.BuildReport("352848026515123", 12.5, -7.25, 50, 1));
			Assert.Equal(12.5, report.Lat, 5);
			Assert.Equal(-7.25, report.Long, 5);
			Assert.Equal(50, report.Speed);

			// A hand-built message of type 10, which must be read with the mini report layout.
			byte[] mini = { 0x83, 1, 0x42, 1, 2, 1, 10, 0, 1, 0, 0, 0, 0,
				0x07, 0x73, 0x59, 0x40, 0xFB, 0xAD, 0xBC, 0xE0, 0, 0, 100, 2, 0, 0, 0, 0 };
			LMDirectParser miniReport = Parse(mini);
			Assert.Equal(10, miniReport.MessageType);
			Assert.Equal(12.5, miniReport.Lat, 5);
			Assert.Equal(-7.25, miniReport.Long, 5);
			Assert.Equal(100, miniReport.Speed);
		}
	}
}
