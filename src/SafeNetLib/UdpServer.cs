/*
 * Listens for UDP datagrams on one port on a background thread and raises OnNewDataEndPointRecv
 * with each payload and its sender, so handlers can reply through Send on the same socket. Start
 * creates the client, so it must run before Send.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace SafeNetLib
{
	public class UdpServer
	{
		public delegate void dataRecvEndPointDel(byte[] data, int dataLen, IPEndPoint ipEndPoint);

		public event dataRecvEndPointDel OnNewDataEndPointRecv;

		private int port;
		private UdpClient udpClient;

		public UdpServer(int port)
		{
			this.port = port;
		}

		public void Start()
		{
			udpClient = new UdpClient(port);
			Thread recvThread = new Thread(new ThreadStart(Receive));
			recvThread.IsBackground = true;
			recvThread.Start();
		}

		private void Receive()
		{
			while (true)
			{
				try
				{
					IPEndPoint ipEndPoint = new IPEndPoint(IPAddress.Any, 0);
					// Blocks until a datagram arrives and overwrites ipEndPoint with the sender; a
					// zero-length datagram yields an empty array.
					byte[] data = udpClient.Receive(ref ipEndPoint);
					if (OnNewDataEndPointRecv != null)
						OnNewDataEndPointRecv(data, data.Length, ipEndPoint);
				}
				catch (Exception e)
				{
					// The error is printed and the loop keeps receiving, so one bad datagram or
					// handler exception does not end the thread.
					Utils.ConsWrite(DebugMSG_Type.Error, e.ToString());
				}
			}
		}

		public void Send(byte[] data, int len, IPEndPoint ipEndPoint)
		{
			udpClient.Send(data, len, ipEndPoint);
		}
	}
}
