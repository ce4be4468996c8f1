/*
 * Runs the UDP side of the gateway. The constructor takes the listen port from DBhandle, starts a
 * UdpServer, and then blocks its thread forever. Each received datagram is decoded by
 * LMDirectParser, which also queues the location. An acknowledgement built from the parser's
 * echoed ID, ID type, sequence and message type bytes is then sent back to the sender's endpoint.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using SafeNetLib;

namespace LMdirect_SOC
{
    /// <summary>
    /// Summary description 
    /// gets messages from server and handles it 
    /// </summary>
    /// 

    class Gateway
    {
        /// <summary>
        /// Static and volatile; set to 1 when the constructor starts.
        /// </summary>
        public static volatile int serverState = 0;
		private UdpServer udpServer;

        public string CFG_FILE = "config.ini";

        public Gateway()
        {
			serverState = 1;
            int listenPort = 10000; //DEFAULT PORT

            // The default 10000 is always overwritten by this value.
            listenPort = DBhandle.GetGatewayPort();

            // With no port, the constructor waits for a key and returns without listening. Main
            // then returns and the background DB threads end with the process.
            if (listenPort == 0)
            {
                Console.WriteLine("Listen port not assigned for gateway " + Program.cfg.gatewayID);
                Console.ReadKey();
                return;
            }

			udpServer = new UdpServer(listenPort);   
			udpServer.OnNewDataEndPointRecv += new UdpServer.dataRecvEndPointDel(udpServer_OnNewDataEndPointRecv);
			udpServer.Start();

            //------------
            while (true)
            {
                // Keeps Main's thread alive; the DB threads are background threads and would stop
                // if Main returned.
                Thread.Sleep(1000000000);
            }
        }
		
		/// <summary>
		/// Called once per datagram. dataLen is passed on so the parser can bound the message and
		/// accumulator reads.
		/// </summary>
		void udpServer_OnNewDataEndPointRecv (byte[] data, int dataLen, IPEndPoint ipEndPoint)
		{
			Console.WriteLine("Got data from :"+ipEndPoint.ToString());
			Utils.printBytesArray(data);
			LMDirectParser parser = new LMDirectParser (data,dataLen);
			
			int ack_plength =0;
			// For an 8-byte mobile ID, a 1-byte ID type and a 2-byte sequence: 3 + 9 + 2 + 1 + 1 +
			// 2 + 1 + 1 + 3 = 23 bytes. Any byte not written below stays zero.
			ack_plength=3                              //MASK(1) + length(1) + authword(1)
					+ parser.ForACKMobidID.Length+1    // SUID + its length
					+parser.ForACKMobidIDTypeLength+1  //Mobile ID + length
					+1                                 // Update Protocol type
					+ 1                                // Fragmentation (0x01)
					+ parser.ForACKSequnceNumber.Length//Sequence nr
					+1                                 //Fcaket type
					+1                                 //reserved
					+ 3;                               //return
			
			byte[] ack_packet = new byte[ack_plength];
			int ioff=0;
			// The first byte is the fixed value 0x83. After it, the ID and ID type are copied from
			// the request, each preceded by its length byte.
			ack_packet[ioff]=0x83;
			ioff+=1;
			ack_packet[ioff]= parser.ForACKMobidIDLength;
			ioff+=1;
			for (int i = 0; i < parser.ForACKMobidIDLength; i++)
				ack_packet[ioff+i] = parser.ForACKMobidID[i];
			ioff=ioff+parser.ForACKMobidIDLength;
			ack_packet[ioff] = parser.ForACKMobidIDTypeLength;
			ioff+=1;
			for (int i = 0; i < parser.ForACKMobidIDTypeLength; i++)
				ack_packet[ioff+i] = parser.ForACKMobidType[i];
			ioff=ioff+parser.ForACKMobidIDTypeLength;
			ack_packet[ioff] = 0x02; //Update Protocol type
			ioff+=1;
			ack_packet[ioff] = 0x01; //Fragmentation
			ioff+=1;
			for (int i = 0; i < parser.ForACKSequnceNumber.Length; i++)
				ack_packet[ioff+i] = parser.ForACKSequnceNumber[i];
			ioff = ioff + parser.ForACKSequnceNumber.Length;
			// Echoes the request's message type.
			ack_packet[ioff] = parser.ForACKMessageType;
			ioff++;
			ack_packet[ioff] = 0x00; //reserved
			ioff++;
			ack_packet[ioff] = 0x00; //reserved
			ioff++;
			ack_packet[ioff] = 0x00; //return
			ioff++;
			ack_packet[ioff] = 0x00; //return
			
    		Utils.printBytesArray(ack_packet);
    		Console.WriteLine("Send ACK to IP:"+ipEndPoint.Address+" PORT:"+ipEndPoint.Port);
			// The reply goes to the endpoint the datagram came from, not to a configured address.
			udpServer.Send(ack_packet, ack_packet.Length, ipEndPoint);
			Console.WriteLine("ACK sent");
		}

    }
}
