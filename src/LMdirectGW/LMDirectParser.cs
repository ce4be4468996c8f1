/*
 * Decodes one LMDirect datagram in its constructor and puts the resulting fix on
 * SN_Queues.DBQueueLocation, which is what feeds the GPS DB loop. It reads the option flags, a
 * nibble-packed mobile ID and the ID type, then skips optional header blocks by fixed sizes. Next
 * come the service type, message type, sequence and update time, followed by either the full
 * layout or the short layout used for message type 10. Multi-byte fields are read big-endian.
 * Copies of the raw bytes the acknowledgement needs are kept in the public ForACK fields.
 */
using System;
using SafeNetLib;
using System.Collections;

namespace LMdirect_SOC
{
	/// <summary>
	/// Description of LMDirectParser.
	/// </summary>
	class LMDirectParser
	{
		
		private string time;
		private string lat;
		private string lng;
		private string speed;
		private int DImask=0;
		private string IMEI;
		public byte[] ForACKMobidID;
		public byte[] ForACKMobidType;
		public byte[] ForACKSequnceNumber;
		
		private int IDLength = 0;
		public long ID = 0;
		private int IDTypeLength = 0;
		private int IDType = 0;
		private int ServiceType = 0;
		private int UpdateTime = 0;
		public int MessageType = 0;
		public int SequenceNr = 0;
		public int TimeofFix =0;
		public double Lat = 0.0;
		public double Long = 0.0;
		public int Speed = 0;
		public byte ForACKMobidIDLength = 0;
		public byte ForACKMobidIDTypeLength = 0;
		public byte ForACKServiceType = 0;
		public byte ForACKMessageType = 0;
		//=====================
		private double Alitude = 0.0;
		private int Heading = 0;
		private int Satellites = 0;
		private int FixStatus = 0;
		private int Carrier = 0;
		private int RSSI = 0;
		private int CommState = 0;
		private int HDOP = 0;
		private int Inputs = 0;
		private int UnitStatus = 0;
		private int EventIndex = 0;
		private int EventCode = 0;
		private int Accums = 0;
		private int Spare = 0;
		private int UserMessageRoute = 0;
		private int UserMessageID = 0;
		private int UserMessageLength = 0;
		private string UserMessage = "";
		private ArrayList AccumList = new ArrayList();	
		
		//==========
		private bool parseSucceded = false;
		
		public bool MsgWith_MobileID = false;
		public bool MsgWith_MobileIDType = false;
		public bool MsgWith_AuthWord = false;
		public bool MsgWith_Routing = false;
		public bool MsgWith_Forward = false;
		public bool MsgWith_ResponseRedir = false;
		
		/// <summary>
		/// Only the queueing step is inside a try, so a datagram shorter than its fields imply
		/// throws IndexOutOfRangeException out of the constructor to its caller.
		/// </summary>
		public LMDirectParser(byte[] data, int len)
		{
			int position = 0;

			// On null or empty input the ForACK arrays stay null and nothing is queued.
			if(data==null || data.Length==0)
			{
				Console.WriteLine("Message is null");
			}
			else
			{
				if ((data[position] & 0x01) == 0x01)
				{
					MsgWith_MobileID=true;
				}
				if ((data[position] & 0x02) == 0x02)
				{
					MsgWith_MobileIDType=true;
				}
				if ((data[position] & 0x04) == 0x04)
				{
					MsgWith_AuthWord =true;
				}
				if ((data[position] & 0x08) == 0x08)
				{
					MsgWith_Routing =true;
				}
				if ((data[position] & 0x10) == 0x10)
					MsgWith_Forward =true;
				if ((data[position] & 0x20) == 0x20)
					MsgWith_ResponseRedir =true;
				
				position++;
				//for the mobile ID
				IDLength = data[position];
				ForACKMobidIDLength = data[position];
				position++;
				ID = 0;

                
				// Each byte holds two decimal digits, high nibble first. A low nibble of 0xF in
				// the last byte marks an odd digit count, which shifts every exponent down by one.
				int oddoreven = 1;
				if(data[position+IDLength-1]%16 == 0x0F)oddoreven = 0;
				ForACKMobidID = new byte[IDLength];
				for (int i = position; i < position+IDLength ; i++)
				{
					// Trace for 0x35 0x12 0x3F: the filler sets oddoreven to 0. The terms are
					// 30000 + 5000 + 100 + 20 + 3, and the filler's term is multiplied by
					// Math.Pow(10,-1) cast to 0, giving 35123. Without filler, 0x35 0x12 gives
					// 3512.
					ID = ID + data[i] / 16 * (long)Math.Pow(10, 2 * (position + IDLength - i - 1) + oddoreven);	     
						
					ID = ID + data[i] % 16 * (long)Math.Pow(10, 2 * (position + IDLength - i - 1) + oddoreven - 1);
					ForACKMobidID[i - position] = data[i];
				}
				IMEI = ID.ToString();
				position = position + IDLength;
				IDTypeLength =  data[position];
				ForACKMobidIDTypeLength = data[position];
				position ++;
				
				IDType=0;
				ForACKMobidType= new byte[IDTypeLength];
				for (int i = position; i < position+IDTypeLength ; i++)
				{
					// Big-endian value; type bytes 0x01 0x02 give 258.
					IDType=IDType + data[i]*((int)Math.Pow(256,(position+IDTypeLength-i-1)));
					ForACKMobidType[i- position]=data[i];
				}
				position = position + IDTypeLength;
				
				// These optional blocks are skipped by fixed sizes of 5, 9, 9 and 7 bytes, and
				// their contents are not read.
				if(MsgWith_AuthWord)
					position=position+5;
				if(MsgWith_Routing)
					position=position+9;
				if(MsgWith_Forward)
					position=position+9;
				if(MsgWith_ResponseRedir)
					position=position+7;

				ServiceType = data[position];
				ForACKServiceType = data[position];
				position++;
				MessageType = data[position];
				ForACKMessageType = data[position];
				position++;
				ForACKSequnceNumber = new byte[2];
				ForACKSequnceNumber[0]=data [position];
				ForACKSequnceNumber[1]=data [position+1];
				SequenceNr = data[position]*256+data [position+1];
				position = position + 2;
				// Computed in int arithmetic, so a top byte of 0x80 or more wraps to a negative
				// value before it is converted to a time.
				UpdateTime = data[position]*256*256*256+data[position+1]*256*256+data[position+2]*256+data[position+3];
				position=position+4;
				
				// Message type 10 uses the short layout; every other type uses the full layout.
				if (MessageType!=10)
				{
					TimeofFix= data[position]*256*256*256+data[position+1]*256*256+data[position+2]*256+data[position+3];
					position=position+4;
					Lat = data[position]*256*256*256+data[position+1]*256*256+data[position+2]*256+data[position+3];
					byte[] val = { data[position], data[position+1], data[position+2], data[position+3] };
					// ToInt reads the four bytes as a signed integer, so a set top bit yields a
					// negative (south or west) coordinate. For example, a raw 450000000 becomes
					// 45.0.
					Lat = ToDegres(ToInt(val));
					position=position+4;
					Long = data[position]*256*256*256+data[position+1]*256*256+data[position+2]*256+data[position+3];
					byte[] val1 = { data[position], data[position+1], data[position+2], data[position+3] };
					Long = ToDegres(ToInt(val1));
					position=position+4;
					
					Alitude = data[position]*256*256*256+data[position+1]*256*256+data[position+2]*256+data[position+3];
					// The raw value is divided by 100.
					Alitude = Alitude /100;
					position=position+4;
					
					// A raw four-byte value; it is converted at the queueing step below.
					Speed = data[position]*256*256*256+data[position+1]*256*256+data[position+2]*256+data[position+3];
					position=position+4;
					Heading=data[position]*256+data[position+1];
					position=position+2;
					Satellites=data[position];
					position++;
					FixStatus =data[position];
					position++;
					Carrier=data[position]*256+data[position+1];
					position=position+2;
					RSSI=data[position]*256+data[position+1];
					position=position+2;
					CommState =data[position];
					position++;
					HDOP=data[position];
					position++;
					Inputs=data[position];
					DImask = Inputs;
					position++;
					UnitStatus=data[position];
					position++;
					UserMessageRoute=data[position];
					position++;
					UserMessageID=data[position];
					position++;
					UserMessageLength=data[position]*256+data[position+1];
					position=position+2;
					UserMessage="";
					// The user message is rendered as hex text only when its length is below the
					// bytes remaining. Three bytes give "01 02 03 ". Otherwise UserMessage stays
					// empty and position does not move past it.
					if(UserMessageLength<len-position)
					{
						for(int i=0;i< UserMessageLength;i++)
						{
							UserMessage= UserMessage + data[position].ToString("X2")+" ";
							position++;
						}    				    		
					}
					position=position+IDLength;
				}
				else
				{
					// The short layout has no time-of-fix or altitude, and its speed is a single
					// byte.
					Lat = data[position]*256*256*256+data[position+1]*256*256+data[position+2]*256+data[position+3];
					byte[] val = { data[position], data[position+1], data[position+2], data[position+3] };
					Lat = ToDegres(ToInt(val));
					position=position+4;
					Long = data[position]*256*256*256+data[position+1]*256*256+data[position+2]*256+data[position+3];
					byte[] val1 = { data[position], data[position+1], data[position+2], data[position+3] };
					Long = ToDegres(ToInt(val1));
					position=position+4;
					Heading=data[position]*256+data[position+1];
					position=position+2;
					Speed=data[position];
					position=position+1;
					FixStatus=data[position];
					position=position+1;
					CommState=data[position];
					position=position+1;
					Inputs=data[position];
					DImask = Inputs;
					position=position+1;
					EventCode=data[position];
					position=position+1;
					Accums=data[position];
					position=position+1;
					// Accums is a count of four-byte values. The list is read only when that count
					// is below the bytes remaining.
					if(Accums<len-position)
					{
						for(int i=0;i<Accums;i++)
						{
							AccumList.Add(data[position]*256*256*256+data[position+1]*256*256+data[position+2]*256+data[position+3]);
							position += 4;
						}
					}

					
				}
				
				// Failures from here on are logged and swallowed, so the caller still gets the ACK
				// fields.
				try
				{
					htCell_t msg_h = new htCell_t();
					msg_h.suid = IMEI;
					if (MessageType!=10)
						Speed = (int)(Speed * 0.036); //provided in cm/s; the mini report (type 10) gives km/h
					msg_h.spd = Speed.ToString();
					msg_h.lat = Lat.ToString();
					msg_h.lng = Long.ToString();
					msg_h.d_lat = Lat;
					msg_h.d_lng = Long;
					// The fix time comes from UpdateTime, not TimeofFix, and this holds for both
					// layouts.
					msg_h.location_time = Utils.UnixTimeStampToDateTime(UpdateTime);
					
					
					
					Utils.ConsWrite(DebugMSG_Type.GPS, "GPS for SUID: " + IMEI + " with time: " + msg_h.location_time + " lat: " + Lat + " lng: " + Long);
					LOGS.LOG(DateTime.Now.ToString() + " : GPS for SUID: " + IMEI + " with time: "+msg_h.location_time+" lat: " + Lat + " lng: " + Long);					

					SN_Queues.DBQueueLocation.PostItem(msg_h);
					Utils.ConsWrite(DebugMSG_Type.GPS, "Message added to queue!!!");
					LOGS.LOG(DateTime.Now.ToString()+" : Message added to queue!!!");

				}
				catch(Exception e){
					Utils.ConsWrite(DebugMSG_Type.Error, "ConnectionThread.cs =>> Error adding location to queue!!!");
					Utils.ConsWrite(DebugMSG_Type.Error, e.ToString());
				}
			}
		}
		
		/// <summary>
		/// Reverses the order of the low eight bits: 0x01 becomes 0x80, and 0x03 becomes 0xC0.
		/// </summary>
		private static byte Mirror(int input)
		{
			int fin=0;
			int lowbit;
			for(int i=0;i<7;i++)
			{
				lowbit = input & 1;
				fin = fin | lowbit;
				input >>= 1;
				fin <<= 1;
			}
			lowbit = input & 1;
			fin = fin | lowbit;
			return (byte)fin;
		}
		
		/// <summary>
		/// Reverses the caller's array in place on little-endian hosts. This works here because
		/// each caller passes a newly built array. The other converters below do the same.
		/// </summary>
		private int ToInt(byte[] bytes)
		{
		  if (BitConverter.IsLittleEndian)
			Array.Reverse(bytes);
			
			int value = BitConverter.ToInt32(bytes, 0);
	       return value;
		}
		private uint ToUInt(byte[] bytes)
		{
		  if (BitConverter.IsLittleEndian)
			Array.Reverse(bytes);
			uint value = BitConverter.ToUInt32(bytes, 0);
	       return value;
		}
		private short ToShort(byte[] bytes)
		{
		  if (BitConverter.IsLittleEndian)
			Array.Reverse(bytes);
			short value = BitConverter.ToInt16(bytes, 0);
	        return value;
		}
		private ushort ToUShort(byte[] bytes)
		{
		  if (BitConverter.IsLittleEndian)
			Array.Reverse(bytes);
			ushort value = BitConverter.ToUInt16(bytes, 0);
	       return value;
		}
		
		private float ToDegres(int degree)
		{
			// A float keeps about seven significant digits, so the full 1e-7 resolution of the raw
			// value may not survive.
			return degree/10000000.0f;
			
		}
	}
}
