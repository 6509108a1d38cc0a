using System;
using System.Windows.Forms;
using System.IO.Ports;
using System.Threading;
using System.Collections.Generic;
using System.Xml;

namespace BiDiBLib
{
//Libraryklasse für BiDiB-Projekt

public class MsgListEventArgs : EventArgs
	{
		public List<MessageParam> MessageList;
		public int ThreadID;
	}
//Die Events sind bewusst nicht in BiDiB eingebaut, sondern als Referenz des Aufrufers in BiDiB verfügbar zu machen.
public class MsgEventArgs : EventArgs
	{
		public string _newmessagestring;
		public byte[] _newmessageparam;
		public byte[] _adr;
		public byte _MsgNum;
		public byte MsgSeqNum;
		public int ThreadID;
	}
public class CommandEventArgs : EventArgs
	{
		public byte[] _adr;
		/// <summary>
		/// The values 0 to 6 match CommandForTread in MessageQueueItem.
		/// </summary>
		public byte Command; // 0: Keine Aktion lt. Funktion       1: Antworttimeout!      2: Acknowledge erhalten      3: Negative Acknowledge erhalten      4: Reset aller MessageQueues (aktueller Busteilnehmer) und ggf. U-Boot im Busmaster      5: Beenden des Empfängerthread (f. Ende ohne Blockierung, s. Thread.Sleep(0))      6: CreateDevice; Übernahme zugeordnete USB-Devices aus neuem BDList      7: Fehler Firmwareupdate-Anfang 8,9 BootMagic1,2 prüfen       8: Fehler Firmwareupdate-Adresse 8,7 - Firmware im UBoot nicht gefunden       
		public byte param;
		public int ThreadID;
	}
public class TxtEventArgs : EventArgs
	{
		public string _newmessage;
		public byte[] _adr;
		public bool _TimeStamp;
		public bool _LogToFileAndTextbox;
		public int ThreadID;
	}
public class BiDiBSerialPort
	{
		public string ComPort;
		public int BaudRateIndex;
		/// <summary>
		/// Each instance creates its own SerialPort, which is not opened here.
		/// </summary>
		public System.IO.Ports.SerialPort BiDiBPort = new System.IO.Ports.SerialPort();
	}

public class NodeFeature
	{
		public byte FetID;
		public byte value;
	}

public class MessageParam //Class for returning more than 4 params 
	{
		/// <summary>
		/// Four bytes hold the node address, so messages from different nodes can be told apart in
		/// one list.
		/// </summary>
		public byte[] adr = new byte[4]; //Die Messages können von verschiedenen Knoten stammen, Ab_Knoten speichern (4 Byte-Adresse)
		public string MessageString;
		public byte MsgNum;
		public byte MsgENUM;
		public byte ParamCount;
		/// <summary>
		/// ParamCount gives the number of parameter bytes; Param is not allocated here and must be
		/// set by whoever fills the object.
		/// </summary>
		public byte[] Param;
	}

public class BiDiBProductsXMLFile
        {
		public string _XmlFile;
		public byte _VendorID;
		public XmlDocument _XmlDoc;
	}

public class BiDiBSimpleNode
{
	public byte status;
	public byte adr1;
	public byte adr2;
	public byte adr3;
	public byte adr4;
	public byte ClassID1;
	public byte ClassID2;
	public byte VendorID;
	public byte ProducerID1;
	public byte ProducerID2;
	public byte ProducerID3;
	public byte ProducerID4;
	public UInt32 PID;
	public string VPID;
	public string FreeName;
	public string HexUID;
	public byte NumOfVendorPIDBit;
	public byte sw1;
	public byte sw2;
	public byte sw3;
	public byte pw1;
	public byte pw2;
	/// <summary>
	/// The feature list starts empty and is filled per node.
	/// </summary>
	public List<NodeFeature> FeatureList = new List<NodeFeature>();
}

/// <summary>
/// Serial BiDiB handler: sends messages as packets and receives packets in a thread of its own.
/// The caller hands in MainForm and ProceedMSG, which drains InputFiFo and MsgFiFo.
/// </summary>
public class BiDiBMsgHandler
{
	public delegate void ProceedMSGDe();
	public ProceedMSGDe ProceedMSG;
	public Form MainForm;
	public BiDiBSerialPort BiDiBSerPort = new BiDiBSerialPort();
	public bool BiDiBIsActive = false;
	public bool ProceedMSGRunning = false;
	// Rings of 512 entries: InputFiFo holds each read as it came, MsgFiFo each packet with its
	// length in entry[0], escapes undone, CRC last.
	public byte[][] InputFiFo = new byte[512][];
	public int InputHead = 0;
	public int InputTail = 0;
	public byte[][] MsgFiFo = new byte[512][];
	public int MsgHead = 0;
	public int MsgTail = 0;
	public XmlDocument MessagesXML = new XmlDocument();
	private Thread ReceiverThread;

	public void Init()
	{
		string messagesxmlpath = System.AppDomain.CurrentDomain.BaseDirectory + "data\\Messages.bidib";
		MessagesXML.XmlResolver = null;
		if (System.IO.File.Exists(messagesxmlpath))
			MessagesXML.Load(messagesxmlpath);
		ReceiverThread = new Thread(Receiver);
		ReceiverThread.IsBackground = true;
		ReceiverThread.Start();
	}

	public string InitSerPort(string port, int baudrate)
	{
		BiDiBSerPort.BiDiBPort.PortName = port;
		BiDiBSerPort.BiDiBPort.BaudRate = baudrate;
		BiDiBSerPort.BiDiBPort.DataBits = 8;
		BiDiBSerPort.BiDiBPort.Parity = Parity.None;
		BiDiBSerPort.BiDiBPort.StopBits = StopBits.One;
		return "%%INFO: Serial port " + port + ", " + baudrate + " Baud, 8N1";
	}

	public byte GetMessageNum(string name)
	{
		XmlNode node = MessagesXML.SelectSingleNode("/Messages/Msg[@Message='" + name + "']");
		if (node == null || node.Attributes["Messagenum"] == null) return 0;
		return Convert.ToByte(node.Attributes["Messagenum"].Value, 16);
	}

	public string GetMsgString(byte num)
	{
		XmlNode node = MessagesXML.SelectSingleNode("/Messages/Msg[@Messagenum='" + num.ToString("x2") + "']");
		if (node == null || node.Attributes["Message"] == null) return "-Not valid-";
		return node.Attributes["Message"].Value;
	}

	public string HexByteToBoxSub(byte[] bytes, int start, int len)
	{
		string outstr = "";
		for (int i = start; i <= start + len && i < bytes.Length; i++)
			outstr += (i > start ? " " : "") + bytes[i].ToString("X2");
		return outstr;
	}

	public string SendMsgNoParam(byte[] adr, string name, bool log, byte num, bool sim)
	{
		return SendMsg(adr, name, new byte[0], log, num, sim);
	}

	public string SendMsgOneParam(byte[] adr, string name, byte param, bool log, byte num, bool sim)
	{
		return SendMsg(adr, name, new byte[] { param }, log, num, sim);
	}

	private string SendMsg(byte[] adr, string name, byte[] param, bool log, byte num, bool sim)
	{
		byte[] msg = new byte[adr.Length + param.Length + 4];
		int n = 1;
		for (int i = 0; i < adr.Length && adr[i] != 0; i++) msg[n++] = adr[i];
		msg[n++] = 0;
		msg[n++] = num;
		msg[n++] = GetMessageNum(name);
		foreach (byte b in param) msg[n++] = b;
		msg[0] = (byte)(n - 1);

		byte[] packet = new byte[2 * n + 4];
		int p = 0;
		packet[p++] = 0xfe;
		for (int i = 0; i <= n; i++)
		{
			byte b = (i < n) ? msg[i] : Crc8(msg, n);
			if (b == 0xfe || b == 0xfd)
			{
				packet[p++] = 0xfd;
				b = (byte)(b ^ 0x20);
			}
			packet[p++] = b;
		}
		packet[p++] = 0xfe;

		if (!sim)
		{
			try
			{
				if (!BiDiBSerPort.BiDiBPort.IsOpen || !BiDiBIsActive) return "%%ERROR: Port not open, " + name + " not sent\n";
				BiDiBSerPort.BiDiBPort.Write(packet, 0, p);
			}
			catch (Exception e)
			{
				return "%%ERROR: " + name + " not sent: " + e.Message + "\n";
			}
		}
		return log ? "OUT -- : " + name + " " + HexByteToBoxSub(packet, 0, p - 1) + "\n" : "";
	}

	/// <summary>
	/// CRC-8 of BiDiB (Dallas/Maxim, reflected polynomial 0x8C, start 0).
	/// </summary>
	public static byte Crc8(byte[] data, int len)
	{
		byte crc = 0;
		for (int i = 0; i < len; i++)
		{
			crc ^= data[i];
			for (int bit = 0; bit < 8; bit++)
				crc = ((crc & 1) != 0) ? (byte)((crc >> 1) ^ 0x8c) : (byte)(crc >> 1);
		}
		return crc;
	}

	private void Receiver()
	{
		byte[] packet = new byte[255];
		int plen = 0;
		bool escape = false;
		bool pending = false;
		while (true)
		{
			byte[] input = null;
			try
			{
				SerialPort port = BiDiBSerPort.BiDiBPort;
				if (port.IsOpen && port.BytesToRead > 0)
				{
					input = new byte[port.BytesToRead];
					Array.Resize(ref input, port.Read(input, 0, input.Length));
				}
			}
			catch (Exception)
			{
				input = null;
			}
			if (input == null)
				Thread.Sleep(10);
			else
			{
				InputFiFo[InputHead] = input;
				InputHead = (InputHead + 1) % 512;
				foreach (byte rb in input)
				{
					byte b = rb;
					if (b == 0xfe)
					{
						if (plen > 0 && Crc8(packet, plen) == 0)
						{
							byte[] entry = new byte[plen + 1];
							entry[0] = (byte)plen;
							Array.Copy(packet, 0, entry, 1, plen);
							MsgFiFo[MsgHead] = entry;
							MsgHead = (MsgHead + 1) % 512;
						}
						plen = 0;
						escape = false;
					}
					else if (b == 0xfd)
						escape = true;
					else
					{
						if (escape) b = (byte)(b ^ 0x20);
						escape = false;
						if (plen < packet.Length) packet[plen++] = b;
					}
				}
			}
			// What came while ProceedMSG was running waits for the next call.
			pending = pending || input != null;
			if (pending && !ProceedMSGRunning && MainForm != null && ProceedMSG != null)
			{
				ProceedMSGRunning = true;
				pending = false;
				try
				{
					MainForm.BeginInvoke(ProceedMSG);
				}
				catch (Exception)
				{
					ProceedMSGRunning = false;
				}
			}
		}
	}
}
}
