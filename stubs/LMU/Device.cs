// Stand-in for an LMU tracking unit (the device is not here): sends one LMDirect event report
// to the gateway on this machine and prints the ACK it gets back.
// Usage: dotnet run --project stubs/LMU -- <gateway port> <IMEI> <lat> <lng> <speed km/h>
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Net.Sockets;

namespace LMU
{
	public static class Device
	{
		public static void Main(string[] args)
		{
			CultureInfo inv = CultureInfo.InvariantCulture;
			byte[] report = BuildReport(args[1], double.Parse(args[2], inv), double.Parse(args[3], inv), double.Parse(args[4], inv), 1);
			using (UdpClient udp = new UdpClient())
			{
				udp.Client.ReceiveTimeout = 5000;
				IPEndPoint gateway = new IPEndPoint(IPAddress.Loopback, int.Parse(args[0]));
				udp.Send(report, report.Length, gateway);
				Console.WriteLine("Report sent: " + BitConverter.ToString(report).Replace("-", " "));
				byte[] ack = udp.Receive(ref gateway);
				Console.WriteLine("ACK received: " + BitConverter.ToString(ack).Replace("-", " "));
			}
		}

		//event report (message type 2) in the layout LMDirectParser reads
		public static byte[] BuildReport(string imei, double lat, double lng, double kmh, int seq)
		{
			List<byte> p = new List<byte>();
			p.Add(0x83);                          //options: mobile ID and ID type follow
			string digits = imei.Length % 2 == 1 ? imei + "F" : imei;
			p.Add((byte)(digits.Length / 2));     //mobile ID in BCD, F filler for an odd count
			for (int i = 0; i < digits.Length; i += 2)
				p.Add(Convert.ToByte(digits.Substring(i, 2), 16));
			p.Add(1); p.Add(2);                   //ID type length, ID type IMEI
			p.Add(1); p.Add(2);                   //service type acknowledged, message type event report
			Put(p, seq, 2);
			long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
			Put(p, now, 4);                       //update time
			Put(p, now, 4);                       //time of fix
			Put(p, (long)Math.Round(lat * 1e7), 4);
			Put(p, (long)Math.Round(lng * 1e7), 4);
			Put(p, 0, 4);                         //altitude
			Put(p, (long)Math.Ceiling(kmh / 0.036), 4); //speed in cm/s
			Put(p, 0, 2);                         //heading
			p.Add(8); p.Add(2);                   //satellites, fix status
			Put(p, 0, 4);                         //carrier, RSSI
			p.Add(0); p.Add(1); p.Add(0); p.Add(0); //comm state, HDOP, inputs, unit status
			p.Add(0); p.Add(0); Put(p, 0, 2);     //event index, event code, accums, spare
			return p.ToArray();
		}

		private static void Put(List<byte> p, long value, int size)
		{
			for (int i = size - 1; i >= 0; i--)
				p.Add((byte)(value >> (8 * i)));
		}
	}
}
