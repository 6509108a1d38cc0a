/*
 * Keeps process-wide state in two static classes whose members are plain get/set properties over
 * private static fields, with no locking, validation or change events. GlobalStatus holds status
 * flags and counters; in the form code its ResetSend value gates the startup sequence sent after a
 * system magic. GlobalMsg holds the fields of the message currently being decoded: ProcessMSG
 * writes MsgStart, MsgLen and MsgAdr1 to MsgAdr4 for each sub-message before dispatching it.
 * Because the storage is static there is one copy per application domain, and each newly decoded
 * message overwrites the values left by the previous one.
 */
using System;

namespace BiDiBLibBeispiel
{
    /// <summary>
    /// Every property here simply stores and returns its field, so a value is only as meaningful as
    /// the last write; numeric and bool fields without an initializer start at 0 or false.
    /// </summary>
    static class GlobalStatus
    {
        private static int _msgtail;
        private static int _msghead;
        private static int _msgfirst;
        private static int _msgmi;
        /// <summary>
        /// TabVersion: -1 =  no Version
        /// 0 = old Version, right Byte-order
        /// 1 = new Version (is actual), right Byte-order
        /// 10 = old Version, wrong Byte-order
        /// 11 = new Version (is actual), wrong Byte-order
        /// </summary>
        private static byte _tabversion;
        private static bool _tabreadongoing;
        private static bool _escape_hot;
        private static bool _simulation;
        private static bool _BiDiBConnected;
        private static byte _WaitForFirstMagicStatus;
        
        private static Boolean _NodeTabReRead;

        private static byte _Booster;
        private static byte _DCC;

        /// <summary>
        /// Both log strings start as empty strings rather than null, so callers can concatenate or
        /// compare them before any assignment.
        /// </summary>
        private static string _logFile = "";
        private static string _logActive = "";

        /// <summary>
        /// FormMain uses 0 to mean the reset and startup requests have not yet been sent for the
        /// current connection; CallMSG_SYS_MAGIC sets it to 1 after sending them and
        /// button_DisConnect_Click puts it back to 0, so the next magic runs the sequence again.
        /// </summary>
        private static byte _resetSend = 0;

        public static byte Booster
        {
            get { return _Booster; }
            set { _Booster = value; }
        }

        public static byte DCC
        {
            get { return _DCC; }
            set { _DCC = value; }
        }

        public static bool NodeTabReRead
        {
            get { return _NodeTabReRead; }
            set { _NodeTabReRead = value; }
        }

        public static bool TabReadOngoing
        {
            get { return _tabreadongoing; }
            set { _tabreadongoing = value; }
        }

        public static byte WaitForFirstMagicStatus
        {
            get { return _WaitForFirstMagicStatus; }
            set { _WaitForFirstMagicStatus = value; }
        }

        public static byte TabVersion
        {
            get { return _tabversion; }
            set { _tabversion = value; }
        }

        public static int MsgMi
        {
            get { return _msgmi; }
            set { _msgmi = value; }
        }

        // Connection to the BiDiB-Software PC_BiDiB16 is established.
        public static Boolean BiDiBConnected
        {
            get { return _BiDiBConnected; }
            set { _BiDiBConnected = value; }
        }


        public static Boolean simulation
        {
            get { return _simulation; }
            set { _simulation = value; }
        }


        public static bool escape_hot
        {
            get { return _escape_hot; }
            set { _escape_hot = value; }
        }

        public static int MsgFirst
        {
            get { return _msgfirst; }
            set { _msgfirst = value; }
        }

        public static int MsgTail
        {
            get { return _msgtail; }
            set { _msgtail = value; }
        }

        public static int MsgHead
        {
            get { return _msghead; }
            set { _msghead = value; }
        }


        public static byte ResetSend
        {
            get { return _resetSend; }
            set { _resetSend = value; }
        }


        // Name des LogFiles in welches rein geschrieben wird ...
        public static String LogActive
        {
            get { return _logActive; }
            set { _logActive = value; }
        }

        public static String LogFile
        {
            get { return _logFile; }
            set { _logFile = value; }
        }



    }
    
    /// <summary>
    /// Scratch area for the message being decoded; ProcessMSG rewrites the start index, length and
    /// address bytes for each sub-message, so values read after its loop reflect only the last
    /// sub-message.
    /// </summary>
    static class GlobalMsg
    {
        /// <summary>
        /// The Msg setter swaps the array reference instead of copying bytes, so an array assigned
        /// by a caller is shared with every later reader; the default buffer has 256 bytes.
        /// </summary>
        private static byte[] _msg = new byte[256];
        // Len is new added.
        private static byte _msglen;

        /// <summary>
        /// ProcessMSG stores here the index of the current sub-message's length byte within its
        /// FIFO entry, and later passes it together with MsgLen to HexByteToBoxSub for logging.
        /// </summary>
        private static int _msgstart;

        // Message with max 20 Byte, only for CAN.
        private static byte _msgclen;

        // BiDiB-Bit-Flags, and number room ...
        private static byte _bflag;
        private static byte _msgtype;
        private static byte _msgnum;

        private static byte _adr1;
        private static byte _adr2;
        private static byte _adr3;
        private static byte _adr4;

        private static byte _crc;

        private static int _GodMsg;

        public static byte[] Msg
        {
            get { return _msg; }
            set { _msg = value; }
        }


        public static int MsgStart
        {
          get { return _msgstart; }
          set { _msgstart = value; }
        }

        /// <summary>
        /// MsgGod: Index of Divison markt 0xFE.
        /// </summary>
        public static int MsgGod
        {
            get { return _GodMsg; }
            set { _GodMsg = value; }
        }

        /// <summary>
        /// Message crc (BiDi)
        /// </summary>
        public static byte MsgCrc
        {
            get { return _crc; }
            set { _crc = value; }
        }


        /// <summary>
        /// BiDi-Flag Byte
        /// </summary>
        public static byte BFlag
        {
            get { return _bflag; }
            set { _bflag = value; }
        }


        /// <summary>
        /// Message-Length for CAN-Messages
        /// </summary>
        public static byte MsgCLen
        {
            get { return _msgclen; }
            set { _msgclen = value; }
        }


        /// <summary>
        /// Message-Length without crc.
        /// </summary>
        public static byte MsgLen
        {
            // In ProcessMSG this is the sub-message's length byte itself, and the next sub-message
            // starts MsgLen + 1 bytes after it; as a byte it holds at most 255.
            get { return _msglen; }
            set { _msglen = value; }
        }


        /// <summary>
        /// Type of the message in BiDiB
        /// </summary>
        public static byte MsgType
        {
            get { return _msgtype; }
            set { _msgtype = value; }
        }


        /// <summary>
        /// Messagenumber (for ACK and others).
        /// </summary>
        public static byte MsgNum
        {
            get { return _msgnum; }
            set { _msgnum = value; }
        }


        /// <summary>
        /// ProcessMSG fills MsgAdr1 to MsgAdr4 from the address stack after resetting MsgAdr2 to
        /// MsgAdr4 to 0, so a 0 means that level was not present in the current message.
        /// </summary>
        public static byte MsgAdr1
        {
            get { return _adr1; }
            set { _adr1 = value; }
        }

        public static byte MsgAdr2
        {
            get { return _adr2; }
            set { _adr2 = value; }
        }

        public static byte MsgAdr3
        {
            get { return _adr3; }
            set { _adr3 = value; }
        }

        public static byte MsgAdr4
        {
            get { return _adr4; }
            set { _adr4 = value; }
        }





    }

}
