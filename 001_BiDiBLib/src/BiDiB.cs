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
}
