/*
 * Runs a UDP client that exchanges BiDiB datagrams with a server at Interface_IPAdress and
 * _udp_port, and reports results through the NewMessage and TxtMessage events. Start launches a
 * thread that loads the message-name table, empties the ten-slot reorder buffer, connects the
 * socket and posts the first asynchronous receive. From then on OnReceiveClient re-arms itself and
 * files each datagram into MsgBuffer by its distance from LastGoodSequence. SendMsgBuffer then
 * raises NewMessage for the contiguous run starting at slot 0. Outgoing messages go through
 * PostMessage into the queue; once SetEnqueuedEventRoutine has wired the handler, its Enqueued
 * event prefixes the session key and sequence and sends them.
 */
using System;
using System.Windows.Forms;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Xml;

namespace BiDiBLib
{

    public class BiDiBNetUDPClientHandler
    {

        /// <summary>
        /// Runs BiDiBNetClientHandler once; that method returns after posting the first receive, so
        /// the thread ends while the socket callbacks keep running on other threads.
        /// </summary>
        private Thread BiDiBNetUDPClient_Thread;
        /// <summary>
        /// Outgoing items; each Submit raises Enqueued on the posting thread, and that event is
        /// what sends them once SetEnqueuedEventRoutine has wired the handler.
        /// </summary>
        private NetOutClientMessageQueue<NetOutMessageQueueItem> MessageQueueClientNetOut = new NetOutClientMessageQueue<NetOutMessageQueueItem>();

        /// <summary>
        /// Port and Interface_IPAdress are read only when the thread body runs, so they must be set
        /// before Start to take effect.
        /// </summary>
        public int _udp_port = 62875;
        /// <summary>
        /// Passed unchanged with every NewMessage and TxtMessage event; nothing in this class
        /// writes into it.
        /// </summary>
        public byte[] adr = new byte[4];
        public string Interface_IPAdress = "127.0.0.1";
        // MsgBuffer zur Sequenzüberwachung:
        // im MsgBuffer müssen wir die empfangenen Meldungen zwischenspeichern und erst bei
        // genügender sequence number weiter verarbeiten.
        // eine Meldung besteht aus 1. Byte mit Länge, Byte 2 + 3 sequence number (4 & 5 = 254!),
        // und dann ab byte 6 die Meldung in codierter Form.
        // 10 Messages! je Message max. 512 Byte lang
        // bei BiDiB können auch mehrere Messages in einen UDP-Datagram passen!
        public byte[][] MsgBuffer = new byte[10][];
        /// <summary>
        /// Sequence number of the datagram held in the MsgBuffer slot with the same index; it is
        /// copied, not swapped, when slots move.
        /// </summary>
        public int[] SequenceBuffer = new int[10];

        /// <summary>
        /// Written into the first two bytes of every outgoing datagram; while it is 0 the outgoing
        /// sequence stays 0 (see also SendMsgBuffer).
        /// </summary>
        public int session_key_main;
        public int session_key_actual;
        public int sequence_in;
        public int sequence_out;
        /// <summary>
        /// Sequence of the last message passed on by SendMsgBuffer; slot k of MsgBuffer holds the
        /// datagram numbered LastGoodSequence + k + 1.
        /// </summary>
        public int LastGoodSequence;
        /// <summary>
        /// Only the value 55 turns on the hex and decoded traces of sent and received datagrams.
        /// </summary>
        public uint debuglevel;
        public IPEndPoint BiDiBClient;
        private string myTxtMessage;
        public XmlDocument MessagesXML = new XmlDocument();

        /// <summary>
        /// Cleared by Abort, so a receive that completes on a closed socket ends the callback chain
        /// instead of re-arming it.
        /// </summary>
        public bool StillReading;
        public bool BiDiBClientHandler;
        public bool ClientConected;
        /// <summary>
        /// While false, every received datagram overwrites session_key_actual with its first two
        /// bytes; this class only ever sets it false.
        /// </summary>
        public bool SessionNumberOK;
        public UdpClient newsock;
        /// <summary>
        /// Receive buffer; OnReceiveClient swaps in a fresh 512-byte array before each new receive.
        /// </summary>
        public byte[] clientdata = new byte[512];
        public Socket ServerSocket;
        public Socket ClientSocket;
        public IPEndPoint ServerIPEP;
        public IPEndPoint ClientIPEP;
        public EndPoint ClientEP;
        public EndPoint ServerEP;
        public IPEndPoint newsockEP;

        public BiDiBNetUDPClientHandler()
        {
            BiDiBNetUDPClient_Thread = new Thread(new ThreadStart(this.BiDiBNetClientHandler));
        }

        public void Start()
        {
            BiDiBNetUDPClient_Thread.Start(); 
        }

        /// <summary>
        /// Clears StillReading before closing the socket, so a pending receive that completes now
        /// returns without posting another; closing the queue sets its wait handle so a blocked
        /// GetMessage returns.
        /// </summary>
        public void Abort()
        {
            StillReading = false;
            if (ClientSocket != null)
            {
                ClientSocket.Close();
            }
            MessageQueueClientNetOut.Close();
            BiDiBNetUDPClient_Thread.Abort();
        }

        public bool IsAlive()
        {
            return BiDiBNetUDPClient_Thread.IsAlive;
        }

        /// <summary>
        /// When the Enqueued handler is wired, the datagram is built and handed to BeginSendTo on
        /// the caller's thread before Submit returns.
        /// </summary>
        public void PostMessage(NetOutMessageQueueItem message)
        {
            MessageQueueClientNetOut.Submit(message);
        }

        public void BiDiBNetClientHandler()
        {
            // InterNetwork: ist vermutlich IPv4
            // Create the listen socket...
            System.Net.IPAddress ipa = System.Net.IPAddress.Parse(Interface_IPAdress);
            ReadMsgXML();
            CreateLookup32();
            // OnReceiveClient relies on all ten slots existing and being marked empty, so this
            // must come before the first receive.
            MakeMsgBuffer();
            StillReading = true;
            // Received datagrams are ordered against this value, so a first datagram numbered
            // sequence_in + 1 or lower is delivered at once.
            LastGoodSequence = sequence_in;
            SessionNumberOK = false;

            myTxtMessage = "%%INFO: BiDiBNetClient started.\n";
            this.OnTxtMessage(myTxtMessage, adr, true, true);

            ClientSocket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            ServerIPEP = new IPEndPoint(ipa, _udp_port);
            ServerEP = ServerIPEP;
            // Connect fixes the remote endpoint of the UDP socket, so the receive below takes
            // datagrams from that server only.
            ClientSocket.Connect(ServerEP);

            ClientSocket.BeginReceiveFrom(clientdata, 0, clientdata.Length, SocketFlags.None, ref ServerEP, new AsyncCallback(this.OnReceiveClient), null);
        }

        /// <summary>
        /// Must be called before PostMessage is used; otherwise items stay in the queue unsent.
        /// </summary>
        public void SetEnqueuedEventRoutine()
        {
            MessageQueueClientNetOut.Enqueued += new EventHandler(MessageQueue_Enqueued_client);
        }

        /// <summary>
        /// len is cast to byte, so 300 becomes 44; msgb is stored by reference, not copied.
        /// </summary>
        public void MsgToQueue(byte[] msgb, int len)
        {
            NetOutMessageQueueItem msgqi = new NetOutMessageQueueItem();
            msgqi.len = (byte)len;
            msgqi.msg = msgb;

            this.PostMessage(msgqi);
        }

        /// <summary>
        /// Splits the framed part of a datagram into BiDiB messages for the debug trace. It skips
        /// to the first 254 after the four header bytes, then reads a length byte L plus L bytes
        /// per message and adds one numbered line with name and hex. For example, 254 03 00 01 82
        /// 254 gives one line for 03 00 01 82.
        /// </summary>
        public string MakeMsgOutInStr(byte[] msg, string startstr)
        {
            string mystr = startstr;
            bool done = false;
            bool firstdone = false;
            bool lengthvalid = false;
            byte msglength;
            byte[] tmp_msg = new byte[64];
            int i = 4; int j = 0; int msgnr = 1;

            while ((!done) && (i < msg.Length))
            {
                if (((firstdone) && (msg[i] != 254)))
                {
                    if (!lengthvalid)
                    {
                        j = 0;
                        // L + 2 leaves one spare byte; the message itself fills L + 1 bytes, with
                        // L at index 0.
                        msglength = (byte)(msg[i] + 2); // Länge des byte arrays
                        tmp_msg = new byte[msglength];
                        lengthvalid = true;
                        tmp_msg[j] = msg[i];
                    }

                    // Reached with the last byte: for L = 3 the bytes sit at indexes 0 to 3 and j
                    // becomes 4, the count handed to the hex converter.
                    if (j >= tmp_msg[0])
                    {
                        lengthvalid = false;
                        tmp_msg[j++] = msg[i];
                        mystr = mystr + Convert.ToString(msgnr++) + " " + string.Format("{0,-25}", GetMSGStringFromMSG(tmp_msg)) + " " + this.ByteArrayToHexViaLookup32(tmp_msg, j) + "\n";
                    }
                    else
                    {
                        tmp_msg[j++] = msg[i];
                    }
                }
                // Looks one byte ahead, so the loop ends on the last byte before the closing 254.
                if (((msg[i + 1] == 254)) && (firstdone)) done = true;
                if ((msg[i] == 254) && (!(firstdone))) firstdone = true;
                i++;
            }
            return mystr;
        }

        /// <summary>
        /// Takes the first 0 byte after the length as the end of the address, skips the byte after
        /// it and looks up the one following; 03 00 01 82 yields the name for 0x82. Returns an
        /// empty string when no 0 byte comes before index msgp[0].
        /// </summary>
        private string GetMSGStringFromMSG(byte[] msgp)
        {
            string BiDiBClientMSGString = "";
            int i = 1;
            for (i = 1; i < msgp[0]; i++)
            {
                if (msgp[i] == 0)
                {
                    BiDiBClientMSGString = this.GetMsgString(msgp[i + 2]);
                    i = msgp[0];
                }
            }
            return BiDiBClientMSGString;
        }

        /// <summary>
        /// Drains every queued item in one call, so a single Enqueued event may send several
        /// datagrams; items with len 0 are only logged.
        /// </summary>
        private void MessageQueue_Enqueued_client(object sender, EventArgs e)
        {
            string infostr;
            NetOutMessageQueueItem NetOutQI_client = new NetOutMessageQueueItem();
            while (MessageQueueClientNetOut.Count() > 0)
            {
                NetOutQI_client = MessageQueueClientNetOut.GetMessage();
                if (NetOutQI_client.len == 0)
                {
                    infostr = "%%INFO: NetOutQI.len = 0.\n";
                    this.OnTxtMessage(infostr, adr, true, true);
                }
                else
                {
                    // Datagram layout: two bytes of session key and two bytes of sequence, both
                    // high byte first, then len message bytes.
                    int i = NetOutQI_client.len + 4;
                    byte[] data = new byte[i];
                    // Example: session key 0x1234 gives 0x12 and 0x34.
                    data[0] = (byte)(session_key_main / 256);
                    data[1] = (byte)(session_key_main - (256 * data[0]));
                    data[2] = 0; data[3] = 0;               // sequence ggf. von FCD setzen lassen

                    // The outgoing counter advances only with a nonzero session key and goes from
                    // 65535 back to 0; with key 0 it is reset and the sequence bytes stay 0.
                    if (session_key_main != 0)
                    {
                        sequence_out++;
                        if (sequence_out > 65535) sequence_out = 0;
                        data[2] = (byte)(sequence_out / 256);
                        data[3] = (byte)(sequence_out - (256 * data[2]));
                    }
                    else sequence_out = 0;

                    Buffer.BlockCopy(NetOutQI_client.msg, 0, data, 4, NetOutQI_client.len);

                    if (ClientSocket != null)
                    {
                        // Sends asynchronously to ServerEP; errors surface in ClientOnSend.
                        ClientSocket.BeginSendTo(data, 0, i, SocketFlags.None, ServerEP, new AsyncCallback(this.ClientOnSend), null);
                        if (debuglevel == 55)
                        {
                            infostr = "OUT(N) : " + this.ByteArrayToHexViaLookup32(data, i) + "\n" + MakeMsgOutInStr(data, "");
                            this.OnTxtMessage(infostr, adr, true, true);
                        }
                    }
                    else
                    {
                        infostr = "%%ERROR: Socket not connected or open\n";
                        this.OnTxtMessage(infostr, adr, true, true);
                    }
                }
            }
        }

        /// <summary>
        /// Completion of BeginSendTo; any exception from ending the send is shown in a message box.
        /// </summary>
        private void ClientOnSend(IAsyncResult ar)
        {
            try
            {
                ClientSocket.EndSend(ar);
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message, "BiDiB-UDPClient (send)", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Completion of each receive: ends it, drops keep-alives, files the datagram into
        /// MsgBuffer by its sequence distance and re-arms the receive with a fresh buffer.
        /// </summary>
        private void OnReceiveClient(IAsyncResult ar)
        {
            bool goon = true;

            if (ClientSocket != null)
            {
                // Abort ends the reading; after a socket error Connected is false, but reading goes on
                if (StillReading)
                {
                    try
                    {
                        // Ending the receive is also where a closed socket or a socket error shows
                        // up.
                        ClientSocket.EndReceive(ar);  // ist noch nötig, auch wenn receivedbytes nicht ausgewertet wird.
                    }
                    catch (ObjectDisposedException)
                    {
                        return;     // Abort closed the socket
                    }
                    catch (SocketException)
                    {
                        // e.g. the server's port is not open (yet): wait for the next datagram
                        ClientSocket.BeginReceiveFrom(clientdata, 0, clientdata.Length, SocketFlags.None, ref ServerEP, new AsyncCallback(this.OnReceiveClient), null);
                        return;
                    }
                }
                else return;    // Abort closed the socket
            }
            // keep alive, test for valid message from BiDiBNet Server
            if ((clientdata[4] == 254) && (clientdata[5] == 254) && (clientdata[6] == 254))
            {
                // A datagram whose bytes 4 to 6 are all 254 is taken as keep-alive and is not
                // buffered; with goon false the final block posts no new receive.
                goon = false;   // that's all ...
            }
            else
            {
                string infostr;
                if (debuglevel == 55)
                {
                    infostr = "%%INFO: S-Key: " + session_key_main + ", sequence_in = " + sequence_in + ", lg_sequence = " + LastGoodSequence;
                    this.OnTxtMessage(infostr + "\n", adr, true, true);
                }

                // The session key is read from bytes 0 and 1, high byte first.
                if (!SessionNumberOK) session_key_actual = (clientdata[0] * 256) + clientdata[1];

                // Example: bytes 0x01 and 0x02 give sequence 258.
                sequence_in = (clientdata[2] * 256) + clientdata[3];

                // slot 0 of MsgBuffer waits for LastGoodSequence + 1, slot 1 for the one after, ...
                // SendMsgBuffer sets LastGoodSequence to the last message it passes on.
                if ((sequence_in - LastGoodSequence) <= 1)
                {
                    // A distance of 1 is the next expected message. A distance of 0 or less (a
                    // repeat or an older one) also goes to slot 0 and is delivered, which moves
                    // LastGoodSequence back to it.
                    PutToMsgBuffer(0, clientdata);
                    SendMsgBuffer(adr);
                }
                else
                {
                    // Example: LastGoodSequence 5 and sequence 8 give distance 3, so the datagram
                    // waits in slot 2 while slots 0 and 1 wait for 6 and 7.
                    int i = sequence_in - LastGoodSequence;
                    if ((i >= 0) && (i <= MsgBuffer.Length))
                    {
                        PutToMsgBuffer(i - 1, clientdata);
                    }
                    else
                    {
                        // the missing ones are lost: the waiting ones go out first, then this one
                        int waiting = 0;
                        // For a distance above 10, filled slots move to the front in order,
                        // swapping arrays so each slot keeps its own buffer. The new datagram goes
                        // after them, so SendMsgBuffer delivers them all in this call.
                        for (i = 0; i < MsgBuffer.Length; i++)
                            if (MsgBuffer[i][0] != 254) { byte[] b = MsgBuffer[waiting]; MsgBuffer[waiting] = MsgBuffer[i]; MsgBuffer[i] = b; SequenceBuffer[waiting++] = SequenceBuffer[i]; }
                        PutToMsgBuffer(waiting, clientdata);
                        SendMsgBuffer(adr);
                    }
                }
            }

            if (goon)
            {
                // A fresh zeroed array means bytes beyond the end of a shorter next datagram are
                // not left over from this one.
                clientdata = new byte[512];
                ClientSocket.BeginReceiveFrom(clientdata, 0, clientdata.Length, SocketFlags.None, ref ServerEP, new AsyncCallback(this.OnReceiveClient), null);
            }
        }
        
        // New Message Received Event handling

        public event EventHandler<MsgEventArgs> NewMessage
        {
            // NewMessage only forwards to the public NewMsgEvent, so subscribing to either has the
            // same effect.
            add { NewMsgEvent += value; }
            remove { NewMsgEvent -= value; }
        }

        public event EventHandler<MsgEventArgs> NewMsgEvent;

        /// <summary>
        /// Raises NewMsgEvent synchronously on the calling thread, which for received data is the
        /// socket callback's thread.
        /// </summary>
        protected virtual void OnNewMessage(byte[] adr, string mname, byte[] nm)
        {
            MsgEventArgs args = new MsgEventArgs();
            args._newmessagestring = mname;
            args._newmessageparam = nm;
            args._adr = adr;
            if (NewMsgEvent != null)
            {
                NewMsgEvent(this, args);
            }
        }

        public void OnRemoteNewMessage(byte[] adr, string mname, byte[] nm)
        {
            this.OnNewMessage(adr, mname, nm);
        }

        
        // New TxtMessage Received Event handling

        public event EventHandler<TxtEventArgs> TxtMessage
        {
            add { TxtMsgEvent += value; }
            remove { TxtMsgEvent -= value; }
        }

        public event EventHandler<TxtEventArgs> TxtMsgEvent;

        /// <summary>
        /// Passes text, address and the timestamp and log-target flags unchanged to TxtMsgEvent
        /// subscribers; with none subscribed the text is dropped.
        /// </summary>
        protected virtual void OnTxtMessage(string nm, byte[] adr, bool timestamp, bool bothlogs)
        {
            TxtEventArgs args = new TxtEventArgs();
            args._newmessage = nm;
            args._adr = adr;
            args._TimeStamp = timestamp;
            args._LogToFileAndTextbox = bothlogs;
            if (TxtMsgEvent != null)
            {
                TxtMsgEvent(this, args);
            }
        }

        public void OnRemoteTxtMessage(string nm, byte[] adr, bool timestamp, bool bothlogs)
        {
            this.OnTxtMessage(nm, adr, timestamp, bothlogs);
        }


        // App Code to create the Lookup
        private static readonly uint[] _lookup32 = CreateLookup32();

        /// <summary>
        /// Each entry packs the two uppercase hex characters of its index, the first in the low 16
        /// bits and the second in the high 16; entry 0xA5 holds 'A' and '5'.
        /// </summary>
        private static uint[] CreateLookup32()
        {
            var result = new uint[256];

            for (int i = 0; i < 256; i++)
            {
                string s = i.ToString("X2");
                result[i] = ((uint)s[0]) + ((uint)s[1] << 16);
            }
            return result;
        }

        /// <summary>
        /// Writes three characters per byte, two hex digits and a space, for the first len bytes
        /// only; [0x12, 0xAB] with len 2 gives "12 AB " including the trailing space.
        /// </summary>
        public string ByteArrayToHexViaLookup32(byte[] bytes, int len)
        {
            var lookup32 = _lookup32;
            var result = new char[len*3];

            for (int i = 0; i < len; i++)
            {
                var val = lookup32[bytes[i]];
                result[3*i] = (char)val;
                result[3*i + 1] = (char)(val >> 16);
                result[3*i + 2] = ' ';
            }
            return new string(result);
        }

        /// <summary>
        /// Delivers the filled slots from slot 0 up to the first empty one, each as the stored
        /// bytes from the opening through the closing 254, and sets LastGoodSequence to the last
        /// one delivered. The rest shift down by the number delivered. With LastGoodSequence 5 and
        /// slots 0 and 2 holding 6 and 8, message 6 goes out and 8 moves to slot 1.
        /// </summary>
        private void SendMsgBuffer(byte[] _adr)
        {
            string mname = "IN --- : Net > Client";
            int j = 0;
            while ((j < 10) && (MsgBuffer[j][0] != 254))
            {
                byte[] _buffer = new byte[MsgBuffer[j][0]];
                LastGoodSequence = SequenceBuffer[j];
                Buffer.BlockCopy(MsgBuffer[j], 1, _buffer, 0, MsgBuffer[j][0]);
                this.OnNewMessage(adr, mname, _buffer);
                // With session key 0 and BiDiBClientHandler false, the same message is raised a
                // second time.
                if ((session_key_main == 0) && (BiDiBClientHandler == false))
                {
                    this.OnNewMessage(adr, mname, _buffer);
                }
                // 254 in the length byte marks the slot empty again.
                MsgBuffer[j][0] = 254; j++;
            }
            // the ones still waiting move up to the slots of their new distance
            for (int i = j; i < 10; i++) { byte[] b = MsgBuffer[i - j]; MsgBuffer[i - j] = MsgBuffer[i]; MsgBuffer[i] = b; SequenceBuffer[i - j] = SequenceBuffer[i]; }
        }

        /// <summary>
        /// Copies from the first 254 after the four header bytes through the next 254 into byte 1
        /// onwards and stores the count in byte 0. For example, 254 03 00 01 82 254 stores 6 bytes
        /// with byte 0 = 6. Without a closing 254 it copies to the end of the received array.
        /// </summary>
        private void PutToMsgBuffer(int bufferindex, byte[] msg)
        {
            bool firstdone = false;
            int j = 1;
            // Sequence from bytes 2 and 3, high byte first, kept for SendMsgBuffer.
            SequenceBuffer[bufferindex] = msg[2] * 256 + msg[3];
            for (int i = 4; i < msg.Length; i++)
            {
                if ((msg[i] == 254) && (firstdone)) { MsgBuffer[bufferindex][j++] = msg[i]; break; }
                if ((msg[i] == 254) && (!(firstdone))) firstdone = true;
                if (firstdone) MsgBuffer[bufferindex][j++] = msg[i];
            }
            MsgBuffer[bufferindex][0] = (byte)(j - 1);
        }

        /// <summary>
        /// Allocates all ten 512-byte slots and marks each empty with 254 in byte 0.
        /// </summary>
        private void MakeMsgBuffer()
        {
            for (int i = 0; i < 10; i++)
            {
                MsgBuffer[i] = new byte[512];
                MsgBuffer[i][0] = 254;
            }
        }

        /// <summary>
        /// Looks the type up in the loaded document by its two-digit lowercase hex number, so 0x82
        /// searches Messagenum='82'. Returns "-Not valid-" when the node or its Message attribute
        /// is missing, but logs only a missing node.
        /// </summary>
        private string GetMsgString(byte BN)
        {
            //** BiDiB Message (erstmal aus Crosstable) holen
            string BiDiBClientMSGString = "-Not valid-";
            string errorstr;
            string SearchString = "/Messages/Msg[@Messagenum='" + string.Format("{0:x2}", BN) + "']";
            XmlNode MSGNode = MessagesXML.SelectSingleNode(SearchString);
            if (MSGNode != null)
            {
                if (MSGNode.Attributes["Message"] != null)
                {
                    BiDiBClientMSGString = MSGNode.Attributes["Message"].Value;
                }
            }
            else
            {
                errorstr = "%%ERR: " + SearchString + "\n";
                this.OnTxtMessage(errorstr, adr, true, true);
            }
            //** end

            return BiDiBClientMSGString;
        }

        private void ReadMsgXML()
        {

            // If the file does not exist, MessagesXML stays empty, and every later lookup logs an
            // error and returns "-Not valid-".
            string messagesxmlpath = AppDomain.CurrentDomain.BaseDirectory + "data\\Messages.bidib";
            if (System.IO.File.Exists(messagesxmlpath))
            {
                MessagesXML.Load(messagesxmlpath);
            }
        }

    }

}
