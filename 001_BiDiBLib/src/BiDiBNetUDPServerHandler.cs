using System;
using System.Windows.Forms;
using System.Xml;
using System.Net;
using System.Net.Sockets;
using System.IO;
using System.Threading;

namespace BiDiBLib
{
    /// <summary>
    /// Listens on one UDP port and treats the first sender as the only client. Incoming datagrams
    /// are put back into sequence order through MsgBuffer before being raised as NewMessage. Queued
    /// outgoing messages are framed with the session key and sequence number.
    /// </summary>
    public class BiDiBNetUDPServerHandler
    {
        private Thread BiDiBNetUDPServer_Thread;
        /// saved as in packet (big endian)
        public int session_key_main = 0;
        public int session_key_current = 0;
        // sequence number IN - from last message from cab
        public int sequence_in = 0;
        // sequence number - outgoing
        public int sequence_out = 0;
        public int LastGoodSequence = 0;
        public int debuglevel = 0;
        public IPEndPoint BiDiBClient;
        public bool StillReading = false;
        public bool BiDiBClientHandler = false;
        public bool ClientConected = false;
        public bool SessionNumberOK = false;
        public UdpClient newsock;
        public Socket ServerSocket, ClientSocket;
        public IPEndPoint ServerIPEP;
        public IPEndPoint ClientIPEP;
        public EndPoint ClientEP;
        public EndPoint ServerEP;
        public IPEndPoint newsockEP;
        /// <summary>
        /// Built once per process. Each entry holds the two hex characters of one byte value, for
        /// fast debug dumps.
        /// </summary>
        static readonly uint[] _lookup32 = CreateLookup32();
        // The Queue that handles Messages that should be sent to the BiDiB interface rthough UDP
        private NetOutMessageQueue<NetOutMessageQueueItem> MessageQueueNetOut = new NetOutMessageQueue<NetOutMessageQueueItem>();
        public int _udp_port = 62875;
        public byte[] adr = new byte[4];
        public string Interface_IPAdress = "127.0.0.1";
        public XmlDocument MessagesXML = new XmlDocument();
        /// <summary>
        /// Receive buffer. It is replaced by a zeroed array after every processed datagram, so
        /// stale bytes from a longer datagram never show up in a shorter one.
        /// </summary>
        public byte[] serverdata = new byte[512];
        public BiDiBNetUDPServerHandler()
        {
            BiDiBNetUDPServer_Thread = new Thread(BiDiBNetServerHandler);
        }
        /// <summary>
        /// Startet einen Thread um auf eine Verbindung auf den Port zu warten.
        /// </summary>
        public void Start()
        {
            BiDiBNetUDPServer_Thread.Start();
        }
        /// <summary>
        /// Only valid after the thread has created ServerSocket. Closing the socket first makes the
        /// pending receive end with ObjectDisposedException, which OnReceive returns on without
        /// posting a new receive.
        /// </summary>
        public void Abort()
        {
            StillReading = false;
            ServerSocket.Close();
            MessageQueueNetOut.Close();
            BiDiBNetUDPServer_Thread.Abort();
        }
        public bool IsAlive()
        {
            return BiDiBNetUDPServer_Thread.IsAlive;
        }
        public void PostMessage(NetOutMessageQueueItem message)
        {
            MessageQueueNetOut.Submit(message);
        }
        /// <summary>
        /// Läuft im eigenen Thread, öffnet den UDP-Socket und wartet asynchron auf das erste Paket
        /// </summary>
        public void BiDiBNetServerHandler()
        {
            string str;
            EndPoint tmpRemote = new IPEndPoint(IPAddress.Any, 0);
            IPAddress MyIpAddr = IPAddress.Parse(Interface_IPAdress);
            ReadMsgXML();
            ClientConected = false;
            // create the lookup for debugging
            CreateLookup32();
            // create message buffer
            MakeMsgBuffer();

            StillReading = true;
            LastGoodSequence = sequence_in;

            // Add Eventhandler for outgoing BiDiB Messages
            MessageQueueNetOut.Enqueued += new System.EventHandler(MessageQueue_Enqueued);

            // Create the serversocket
            ServerSocket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);

            // Binds on all interfaces; Interface_IPAdress is not used for the bind.
            ServerIPEP = new IPEndPoint(IPAddress.Any, _udp_port);

            // Bind the ServerSocket to an Address and Port
            ServerSocket.Bind(ServerIPEP);

            str = "%%INFO: BiDiBNetServer started.\n";

            OnTxtMessage(str, adr, true, true);

            str = "%%INFO: Waiting for a client...\n";

            OnTxtMessage(str, adr, true, true);

            // The thread ends right after this call. Receiving continues in socket callbacks, so
            // IsAlive turns false soon after Start.
            ServerSocket.BeginReceiveFrom(serverdata, 0, serverdata.Length, SocketFlags.None, ref tmpRemote, new AsyncCallback(OnReceive), tmpRemote);
        }

        /// <summary>
        /// Handles incoming packages from the BiDiB cab
        /// </summary>
        /// <param name="ar">Asynchronous Result from socket sender</param>
        private void OnReceive(IAsyncResult ar)
        {
            bool doasync = true;
            string msgstr;
            EndPoint tmpRemote = new IPEndPoint(IPAddress.Any, 0);
            try
            {
                ServerSocket.EndReceiveFrom(ar, ref tmpRemote);
            }
            catch (ObjectDisposedException)
            {
                // Abort closed the socket
                return;
            }
            catch (SocketException)
            {
                // e.g. the client went away: wait for the next datagram
                ServerSocket.BeginReceiveFrom(serverdata, 0, serverdata.Length, SocketFlags.None, ref tmpRemote, new AsyncCallback(OnReceive), tmpRemote);
                return;
            }
            if (!ClientConected)
            {
                // The first sender becomes the client. Datagrams from any other endpoint are
                // ignored, but receiving goes on.
                ClientEP = tmpRemote;
                ClientConected = true;
                // the client's first datagram tells where its sequence numbers start
                LastGoodSequence = serverdata[2] * 256 + serverdata[3] - 1;
                msgstr = "%%INFO: Client connected " + ClientEP.ToString() + "\n";
                OnTxtMessage(msgstr, adr, true, true);
            }
            if (ClientConected)
            {
                if (ClientEP.ToString() == tmpRemote.ToString())
                {
                    // A datagram whose bytes 4 to 6 are all 0xfe stops receiving for good, because
                    // no new BeginReceiveFrom is posted.
                    if(serverdata[4] == 0xfe && serverdata[5] == 0xfe && serverdata[6] == 0xfe)
                        doasync = false;
                    else
                    {
                        // Bytes 0-1 hold the session key and bytes 2-3 the sequence number, both
                        // big-endian.
                        session_key_current = serverdata[0] * 256 + serverdata[1];
                        sequence_in = serverdata[2] * 256 + serverdata[3];

                        msgstr = MakeMsgOutStr(serverdata, "IN(N)  : ");
                        OnTxtMessage(msgstr, adr, true, true);

                        // slot 0 of MsgBuffer waits for LastGoodSequence + 1, slot 1 for the one after, ...
                        int sequence_diff = sequence_in - LastGoodSequence;
                        // In order, repeated or older. With LastGoodSequence 9, sequence 10 gives
                        // 1, and so do 7 or 9. A wrap from 65535 to 0 gives a negative difference
                        // and is handled here too.
                        if (sequence_diff <= 1)
                        {
                            LastGoodSequence = sequence_in - 1;
                            PutToMsgBuffer(0, serverdata);
                            SendMsgBuffer(adr);
                        }
                        else if (sequence_diff <= MsgBuffer.Length)
                            PutToMsgBuffer(sequence_diff - 1, serverdata);
                        else
                        {
                            // the missing ones are lost: the waiting ones go out first, then this one
                            int waiting = 0;
                            // Moves the occupied slots to the front, keeping their order, so they
                            // go out ahead of this datagram.
                            for (int i = 0; i < MsgBuffer.Length; i++)
                                if (MsgBuffer[i][0] != 0xfe) { byte[] b = MsgBuffer[waiting]; MsgBuffer[waiting++] = MsgBuffer[i]; MsgBuffer[i] = b; }
                            PutToMsgBuffer(waiting, serverdata);
                            SendMsgBuffer(adr);
                            // Jumps past the lost numbers. The increments made by SendMsgBuffer
                            // are overwritten.
                            LastGoodSequence = sequence_in;
                        }
                    }
                }
            }
            if (doasync)
            {
                // clear serverdata
                serverdata = new byte[512];
                // prepare Server Socket to get new data
                ServerSocket.BeginReceiveFrom(serverdata, 0, serverdata.Length, SocketFlags.None, ref tmpRemote, new AsyncCallback(OnReceive), tmpRemote);
            }
        }
        /// <summary>
        /// Debug text for one datagram. Scanning starts after the 4-byte header and skips to the
        /// first 0xfe. Each message is its length byte plus that many bytes: a length of 3 prints 4
        /// bytes. Scanning stops before the next 0xfe.
        /// </summary>
        public string MakeMsgOutStr(byte[] msg, string startstr)
        {
            string outstr = startstr;
            bool ende = false;
            bool linestart = false;
            bool mstart = false;
            byte len;
            byte[] msgin = new byte[64];
            int stelle = 4;
            int msgzeit = 0;
            int msgcount = 1;

            while (ende == false && stelle + 1 < msg.Length)
            {
                if (linestart)
                {
                    if (msg[stelle] != 0xfe)
                    {
                        if (mstart == false)
                        {
                            msgzeit = 0;
                            len = (byte)(msg[stelle] + 2);
                            msgin = new byte[len];
                            mstart = true;
                            msgin[msgzeit] = msg[stelle];
                        }
                        // msgin[0] is the message's length byte, so the last byte is at index
                        // msgin[0].
                        if (msgzeit >= msgin[0])
                        {
                            mstart = false;
                            msgin[msgzeit++] = msg[stelle];
                            outstr += Convert.ToString(msgcount++) + " " + String.Format("{0,-25}", GetMSGStringFromMSG(msgin)) + " " + ByteArrayToHexViaLookup32(msgin, msgzeit) + "\n";
                        }
                        else
                            msgin[msgzeit++] = msg[stelle];
                    }
                }
                // Checked before stelle moves on, so the closing 0xfe itself is never read as a
                // length.
                if (msg[stelle + 1] == 0xfe && linestart == true)
                    ende = true;
                if (msg[stelle] == 0xfe && linestart == false)
                    linestart = true;
                stelle++;
            }
            return (outstr);
        }

        /// <summary>
        /// The byte two places after the first zero that follows the length byte is looked up as
        /// the message number.
        /// </summary>
        private string GetMSGStringFromMSG(byte[] msgp)
        {
            string tmpstr = "";
            int i = 1;
            for (i = 1; i < msgp[0]; i++)
            {
                if (msgp[i] == 0x00)
                {
                    tmpstr = GetMsgString(msgp[i + 2]);
                    i = msgp[0];
                }
            }
            return (tmpstr);
        }

        private void SendMsgBuffer(byte[] _adr)
        {
            int counter;
            string tmpstr;
            tmpstr = "OUT(S) : ";
            counter = 0;
            // Sends consecutive filled slots from slot 0 and stops at the first empty one. Each
            // one sent advances LastGoodSequence by one.
            while (counter < 10 && MsgBuffer[counter][0] != 0xfe)
            {
                OnNewMessage(adr, tmpstr, MsgBuffer[counter]);
                // With no main session key and no client handler, each message is raised a second
                // time.
                if (session_key_main == 0 && !BiDiBClientHandler) OnNewMessage(adr, tmpstr, MsgBuffer[counter]);
                // The handlers have already returned when the slot is marked empty for reuse.
                MsgBuffer[counter][0] = 0xfe;
                counter++;
                LastGoodSequence++;
            }
            // the ones still waiting move up to the slots of their new distance
            for (int i = counter; i < 10; i++) { byte[] b = MsgBuffer[i - counter]; MsgBuffer[i - counter] = MsgBuffer[i]; MsgBuffer[i] = b; }
        }

        /// <summary>
        /// Stores the span from the first to the last 0xfe after the header in a slot. Byte 0 holds
        /// the span length; the span starts at byte 1.
        /// </summary>
        private void PutToMsgBuffer(int bufferindex, byte[] msg)
        {
            bool start = false;
            StillReading = false;
            int msgstart, msgstop, msglen;
            int i = 0;
            msgstart = 0;
            msgstop = 0;
            for (i = 4; i < msg.Length; i++)
            {
                if (msg[i] == 0xfe && start == false)
                {
                    msgstart = i;
                    start = true;
                }
                if (msg[i] == 0xfe && start == true)
                {
                    msgstop = i;
                }
            }
            // Both delimiters are counted. For 0xfe at index 4 and 9, msglen is 6.
            msglen = msgstop - msgstart + 1;
            MsgBuffer[bufferindex][0] = (byte)msglen;
            // Copies one byte beyond the span, capped by the source length and the 511 free bytes
            // of the slot. In the example, 7 bytes go to slot bytes 1-7.
            int copylen = Math.Min(msglen + 1, Math.Min(msg.Length - msgstart, MsgBuffer[bufferindex].Length - 1));
            System.Buffer.BlockCopy(msg, msgstart, MsgBuffer[bufferindex], 1, copylen);
            return;
        }

        /// <summary>
        /// Slot byte 0 set to 0xfe marks a slot as empty. MsgBuffer is static, so all instances
        /// share these 10 slots.
        /// </summary>
        private void MakeMsgBuffer()
        {
            for (int i = 0; i < 10; i++)
            {
                MsgBuffer[i] = new byte[512];
                MsgBuffer[i][0] = 0xfe;
            }
        }


        // The Message class variables
        public static byte[][] MsgBuffer = new byte[10][];
        /// <summary>
        /// New message Eventclass for event functionality handling within the messageclass instances
        /// </summary>
        public event EventHandler<MsgEventArgs> NewMsgEvent;
        /// <summary>
        /// An event handler to post messages up to higher level classes
        /// </summary>
        public event EventHandler<MsgEventArgs> NewMessage
        {
            add { NewMsgEvent += value; }
            remove { NewMsgEvent -= value; }
        }
        /// <summary>
        /// Passes that just extracted message on to the event handler in order to use it in another class
        /// </summary>
        /// <param name="adr">Node address</param>
        /// <param name="mname">String describing the message</param>
        /// <param name="nm">Pointer to m.Message - array byte [].</param>
        protected virtual void OnNewMessage(byte[] adr, string mname, byte[] nm)
        {
            // Pseudo code for handling events taken from https://msdn.microsoft.com/de-de/library/w369ty8x%28v=vs.110%29.aspx
            MsgEventArgs eMsgArgs = new MsgEventArgs();
            eMsgArgs._newmessagestring = mname;
            eMsgArgs._newmessageparam = nm;
            eMsgArgs._adr = adr;
            // The local copy keeps an unsubscribe between the null check and the call from leaving
            // a null delegate.
            EventHandler<MsgEventArgs> handler = NewMsgEvent;
            if (handler != null)
            {
                handler(this, eMsgArgs);
            }
        }
        /// <summary>
        /// Raises the new Message event
        /// </summary>
        /// <param name="adr">Node address</param>
        /// <param name="mname">String describing the message</param>
        /// <param name="nm">Pointer to m.Message - array byte [].</param>
        public void OnRemoteNewMessage(byte[] adr, string mname, byte[] nm)
        {
            OnNewMessage(adr, mname, nm);
        }

        /// <summary>
        /// Deal with the text Messages outside the scope of the bidib message struct
        /// </summary>

        public event EventHandler<TxtEventArgs> TxtMsgEvent;
        /// <summary>
        /// An event handler to post messages up to higher level classes
        /// </summary>
        public event EventHandler<TxtEventArgs> TxtMessage
        {
            add { TxtMsgEvent += value; }
            remove { TxtMsgEvent -= value; }
        }
        /// <summary>
        /// Passes that just extracted message on to the event handler in order to use on screen at another thread
        /// </summary>
        /// <param name="nm">Pointer to new text message</param>
        protected virtual void OnTxtMessage(string nm, byte[] adr, bool timestamp, bool bothlogs)
        {
            // Pseudo code for handling events taken from https://msdn.microsoft.com/de-de/library/w369ty8x%28v=vs.110%29.aspx
            TxtEventArgs eTxtArgs = new TxtEventArgs();
            eTxtArgs._newmessage = nm;
            eTxtArgs._adr = adr;
            eTxtArgs._TimeStamp = timestamp;
            eTxtArgs._LogToFileAndTextbox = bothlogs;
            EventHandler<TxtEventArgs> handler = TxtMsgEvent;
            if (handler != null)
            {
                // Handlers run on the calling thread, which for received datagrams is a socket
                // callback thread.
                handler(this, eTxtArgs);
            }
        }
        /// <summary>
        /// Raises the new Message event
        /// </summary>
        /// <param name="nm">Pointer to new text message.</param>
        public void OnRemoteTxtMessage(string nm, byte[] adr, bool timestamp, bool bothlogs)
        {
            OnTxtMessage(nm, adr, timestamp, bothlogs);
        }

        // utilities for debbuging

        private static uint[] CreateLookup32()
        {
            var result = new uint[256];
            for (int i = 0; i < 256; i++)
            {
                string s = i.ToString("X2");
                // The first hex char goes in the low 16 bits and the second in the high 16 bits:
                // 0xAB holds 'A' | 'B' << 16.
                result[i] = ((uint)s[0]) + ((uint)s[1] << 16);
            }
            return result;
        }

        /// <summary>
        /// Three chars per byte, with a trailing space: {0x0A, 0xFE} with len 2 gives "0A FE ". len
        /// must not exceed bytes.Length.
        /// </summary>
        public string ByteArrayToHexViaLookup32(byte[] bytes, int len)
        {
            var lookup32 = _lookup32;
            var result = new char[len * 3];
            for (int i = 0; i < len; i++)
            {
                var val = lookup32[bytes[i]];
                result[3 * i] = (char)val;
                result[3 * i + 1] = (char)(val >> 16);
                result[3 * i + 2] = ' ';
            }
            return new string(result);
        }
        /// <summary>
        /// Action which will be done when enqueued Message will fire the event
        /// </summary>
        /// <param name="sender">Pointer to caller instance</param>
        /// <param name="e">EventArgs</param>
        private void MessageQueue_Enqueued(object sender, EventArgs e)
        {
            string tmpstr;
            if (debuglevel == 55)
            {
                tmpstr = "%%INFO: MessageQueue_Enqueued(object sender, EventArgs e). Count: " + MessageQueueNetOut.Count() + "\n";
                OnTxtMessage(tmpstr, adr, true, true);
            }
            // The local NetOut Queue instance
            NetOutMessageQueueItem NetOutQI = new NetOutMessageQueueItem();
            // Drains everything queued, since one event may stand for several submissions.
            while (MessageQueueNetOut.Count() > 0)
            {
                NetOutQI = MessageQueueNetOut.GetMessage();
                if (debuglevel == 55)
                {
                    tmpstr = "%%INFO: Count: " + MessageQueueNetOut.Count() + "\n";
                    OnTxtMessage(tmpstr, adr, true, true);
                }
                // is this a Quit signal?
                if (NetOutQI.len == 0)
                {
                    tmpstr = "%%INFO: NetOutQI.len.\n";
                    OnTxtMessage(tmpstr, adr, true, true);
                    // A quit item only clears StillReading; any items after it are still sent.
                    StillReading = false;
                }
                else
                {
                    SendMessageToNet(NetOutQI.len, NetOutQI.msg, true, false);
                }
            }
        }
        /// <summary>
        /// Frame: 2 bytes session_key_main, 2 bytes sequence_out, both big-endian, then 0xfe, the
        /// escaped payload and a closing 0xfe.
        /// </summary>
        public void SendMessageToNet(byte len, byte[] msgb, bool log, bool sim)
        {
            int stelle = 0;
            int j;
            int n = 0;
            byte BN = 0;
            string tmpstr = "-";
            byte[] netmsg = new byte[128];
            netmsg[n++] = (byte)(session_key_main / 256);
            // The difference from 256 * high is the low byte: 0x1234 gives 0x12, 0x34.
            netmsg[n++] = (byte)(session_key_main - 256 * netmsg[n - 1]);
            netmsg[n++] = (byte)(sequence_out / 256);
            netmsg[n++] = (byte)(sequence_out - 256 * netmsg[n - 1]);
            netmsg[n++] = 0xfe;
            for (j = 0; j < len; j++)
            {
                if (msgb[j] == 0 && BN == 0) BN = msgb[j + 2];
                // 0xfe and 0xfd are escaped as 0xfd followed by the byte XOR 0x20: 0xfe becomes fd
                // de, 0xfd becomes fd dd. If every byte is escaped, 6 + 2 * len must fit 128, so
                // len can be at most 61.
                if (msgb[stelle] == 0xfe || msgb[stelle] == 0xfd)
                {
                    netmsg[n++] = 0xfd;
                    netmsg[n++] = Convert.ToByte(msgb[stelle++] ^ 0x20);
                }
                else
                    netmsg[n++] = msgb[stelle++];
            }
            netmsg[n++] = 0xfe;

            byte[] bout = new byte[n];
            System.Buffer.BlockCopy(netmsg, 0, bout, 0, n);

            if (ClientEP != null || sim == true)
            {
                // Advances only when a frame goes out or is simulated, and wraps from 65535 to 0.
                // A simulated frame uses up a number without sending.
                sequence_out++;
                if (sequence_out > 65535) sequence_out = 0;
                if (sim == false)
                {
                    ServerSocket.BeginSendTo(bout, 0, bout.Length, SocketFlags.None, ClientEP, new AsyncCallback(OnSend), ClientEP);
                }
                if (debuglevel == 55)
                {
                    tmpstr = "OUT(N) : ";
                    if (BN != 0) tmpstr += String.Format("{0,-25}", GetMsgString(BN) + " - " + Convert.ToString(n) + " - ");
                    tmpstr += ByteArrayToHexViaLookup32(bout, n) + "\n";
                }
                else
                    tmpstr = "OK";
            }
            else
                tmpstr = "%%ERROR: Socket not connected or open\n";
            OnTxtMessage(tmpstr, adr, true, true);
        }
        /// <summary>
        /// Send Callback for BeginSendTo
        /// </summary>
        /// <param name="ar">Asynchronous Result from socket sender</param>
        public void OnSend(IAsyncResult ar)
        {
            try
            {
                ServerSocket.EndSend(ar);
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message, "BiDIB-UDPServer (send)",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        private string GetMsgString(byte BN)
        {
            string tmpstr, xpathstr;
            string outstr = "-Not valid-";
            // Messagenum must be two lowercase hex digits: 0x0A is looked up as '0a'.
            xpathstr = "/Messages/Msg[@Messagenum='" + BN.ToString("x2") + "']";
            XmlNode node = MessagesXML.SelectSingleNode(xpathstr);
            if (node != null)
            {
                if (node.Attributes["Message"] != null)
                    outstr = node.Attributes["Message"].Value;
            }
            else
            {
                // Only a missing node is logged. A node without a Message attribute silently gives
                // "-Not valid-".
                tmpstr = "%%ERR: " + xpathstr + "\n";
                OnTxtMessage(tmpstr, adr, true, true);
            }
            return (outstr);
        }

        private void ReadMsgXML()
        {
            // Load XML Description of the BiDiB messages
            string messagesxmlpath = System.AppDomain.CurrentDomain.BaseDirectory + "data\\Messages.bidib";
            // External references in the file are not resolved.
            MessagesXML.XmlResolver = null;
            // Without the file the document stays empty, and every name lookup logs an error and
            // gives "-Not valid-".
            if (File.Exists(messagesxmlpath))
                MessagesXML.Load(messagesxmlpath);
        }
    }
}
