/*
 * Connects a WinForms window to BiDiBLib's message handler and logs the traffic in RTBLog. The
 * constructor initialises the handler, registers ProcessMSG as its processing callback, reads
 * port, baud rate and log switch from an XML config file and sets up the serial port. ProcessMSG
 * drains the raw input ring and the decoded message ring, splits each decoded entry into
 * sub-messages, parses their address stacks into GlobalMsg and hands each to ExecMessages, which
 * acts only on MSG_SYS_MAGIC. That magic triggers a reset and startup request sequence once per
 * connection, guarded by GlobalStatus.ResetSend, which Disconnect clears again.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using BiDiBLib;
using System.Threading;


namespace BiDiBLibBeispiel
{
    public partial class FormMain : Form
    {
        /// <summary>
        /// Owns the serial port and the input and message rings that ProcessMSG reads; the
        /// constructor initialises it before assigning MainForm and the ProceedMSG callback.
        /// </summary>
        BiDiBMsgHandler BiDiBMsg = new BiDiBMsgHandler();
        // Object instance 
        ConfigFileHandler.t_ConifgFileHandler ConfigHandler = new ConfigFileHandler.t_ConifgFileHandler();

        /// <summary>
        /// Resets ResetSend to 0 so that the first system magic after start-up runs the startup
        /// sequence.
        /// </summary>
        public FormMain()
        {
            // We work with the main form ...
            InitializeComponent();

            // Init messages 
            // Init the connection to the developing system 
            BiDiBMsg.Init();
            // Our MainForm will be used from the message routine ...
            BiDiBMsg.MainForm = this;
            // We need a method to proceed the messages finaly ...
            BiDiBMsg.ProceedMSG = new BiDiBMsgHandler.ProceedMSGDe(this.ProcessMSG);

            // Init of TabReSend-Control
            GlobalStatus.ResetSend = 0;


            // Show the messages in the Log-Window ...
            GlobalConfig.LogWindow = 0;

            // Init of XML-Config-Handling
            string configdir;
            string configfile;
            configdir = AppDomain.CurrentDomain.BaseDirectory + @"UserData\config\";
            configfile = "GlobalConfig.bidibc";
            // Written before the config is read, so the path line appears even when logging is
            // later switched off.
            RTBLog.Text = RTBLog.Text + configdir + @" - " + configfile + "\n";
            ConfigHandler.OpenXML(configdir, configfile);
            // "COM5" and 115200 are passed as the default arguments for the two keys; the port
            // name is stored on BiDiBSerPort and read back from there for InitSerPort.
            BiDiBMsg.BiDiBSerPort.ComPort = ConfigHandler.GetConfigStringValue("Comport","COM5");
            int brate = ConfigHandler.GetConfigIntValue("Baudrate",115200);

            // Replaces the 0 set above; ProcessMSG and the next lines log only when this equals
            // exactly 1, so any other stored value turns logging off.
            GlobalConfig.LogWindow = ConfigHandler.GetConfigIntValue("LogWindow", 1);

            String lmsg = BiDiBMsg.InitSerPort(BiDiBMsg.BiDiBSerPort.ComPort, brate);
            if (GlobalConfig.LogWindow == 1)
            {
                RTBLog.Text = RTBLog.Text + lmsg + "\n";
            }
        }

        /// <summary>
        /// Give a string from the receiver handling of BiDiB 
        /// to the log-window RTBLog
        /// </summary>
        public void ProcessMSG()
        {
            // j keeps the index of the current sub-message's length byte, because msgi moves
            // forward during parsing and the next start is computed from j.
            int j;
            int msgi, rt;
            // Collects the four address levels passed to ExecMessages; it is overwritten for each
            // sub-message.
            byte[] prm = new byte[4];
            string ss;

            prm[0] = 0;
            prm[1] = 0;
            prm[2] = 0;
            prm[3] = 0;


            // When we need a log of all messages ?
            if (GlobalConfig.LogWindow == 1)
            {
                // The raw input ring is consumed only while logging is on; with LogWindow other
                // than 1 its tail is not advanced here.
                while (BiDiBMsg.InputHead != BiDiBMsg.InputTail)
                {
                    // Arguments are evaluated left to right, so the entry and its Length both
                    // refer to the current tail slot, and the post-increment advances the tail
                    // only after Length has been read.
                    RTBLog.Text = RTBLog.Text +
                        "Input  : |" + BiDiBMsg.HexByteToBoxSub(BiDiBMsg.InputFiFo[BiDiBMsg.InputTail],0,BiDiBMsg.InputFiFo[BiDiBMsg.InputTail++].Length-1) + " |\n";
                    // The tail wraps from 511 back to 0, the same rule used for MsgTail below.
                    if (BiDiBMsg.InputTail > 511)
                        BiDiBMsg.InputTail = 0;
                }

            }



            while (BiDiBMsg.MsgHead != BiDiBMsg.MsgTail)
            {

                msgi = 1;
                // Byte 0 of each entry minus 2 bounds the scan and sub-messages start at index 1;
                // for example a first byte of 12 gives rt = 10, so parsing continues while msgi is
                // below 10.
                rt = BiDiBMsg.MsgFiFo[BiDiBMsg.MsgTail][0] - 2;
                while (msgi < rt)
                {
                    j = msgi;
                    GlobalMsg.MsgStart = msgi;
                    // The first byte of each sub-message is its length.
                    GlobalMsg.MsgLen = BiDiBMsg.MsgFiFo[BiDiBMsg.MsgTail][msgi++];
                    prm[0] = GlobalMsg.MsgAdr1 = BiDiBMsg.MsgFiFo[BiDiBMsg.MsgTail][msgi++];
                    prm[1] = GlobalMsg.MsgAdr2 = 0;
                    prm[2] = GlobalMsg.MsgAdr3 = 0;
                    prm[3] = GlobalMsg.MsgAdr4 = 0;
                    if (GlobalMsg.MsgAdr1 > 0)
                    {
                        if (BiDiBMsg.MsgFiFo[BiDiBMsg.MsgTail][msgi] > 0)
                        {
                            GlobalMsg.MsgAdr2 = BiDiBMsg.MsgFiFo[BiDiBMsg.MsgTail][msgi++];
                            prm[1] = GlobalMsg.MsgAdr2;
                            if (BiDiBMsg.MsgFiFo[BiDiBMsg.MsgTail][msgi] > 0)
                            {
                                GlobalMsg.MsgAdr3 = BiDiBMsg.MsgFiFo[BiDiBMsg.MsgTail][msgi++];
                                prm[2] = GlobalMsg.MsgAdr3;
                                if (BiDiBMsg.MsgFiFo[BiDiBMsg.MsgTail][msgi] > 0)
                                {
                                    GlobalMsg.MsgAdr4 = BiDiBMsg.MsgFiFo[BiDiBMsg.MsgTail][msgi++];
                                    prm[3] = GlobalMsg.MsgAdr4;
                                }
                            }
                        }
                        msgi++;
                    }
                    prm[0] = GlobalMsg.MsgAdr1;
                    prm[1] = GlobalMsg.MsgAdr2;
                    prm[2] = GlobalMsg.MsgAdr3;
                    prm[3] = GlobalMsg.MsgAdr4;
                    // Skips the byte that follows the address stack, so msgi lands on the message
                    // type byte used for logging and dispatch.
                    msgi++;

                    if (GlobalConfig.LogWindow == 1)
                    {
                        ss =  BiDiBMsg.GetMsgString(BiDiBMsg.MsgFiFo[BiDiBMsg.MsgTail][msgi]);
                        RTBLog.Text = RTBLog.Text +
                            "IN --- : " + ss + " " + 
                             BiDiBMsg.HexByteToBoxSub(BiDiBMsg.MsgFiFo[BiDiBMsg.MsgTail],GlobalMsg.MsgStart,GlobalMsg.MsgLen) + "\n";
                    }

                    // The type is read at msgi and msgi is incremented before the fourth argument
                    // is evaluated, so pos points at the first byte after the type.
                    ExecMessages(prm, BiDiBMsg.MsgFiFo[BiDiBMsg.MsgTail][msgi++],
                                BiDiBMsg.MsgFiFo[BiDiBMsg.MsgTail], msgi);

                    
                    

                    // The length byte does not count itself, so the next sub-message begins at j +
                    // MsgLen + 1; for j = 1 and MsgLen = 6 the next one starts at index 8.
                    msgi = j + GlobalMsg.MsgLen + 1;
                }
                // An entry is released only after all of its sub-messages have been processed.
                BiDiBMsg.MsgTail++;
                if (BiDiBMsg.MsgTail > 511)
                {
                    BiDiBMsg.MsgTail = 0;
                }
            }
            // Cleared once both rings are drained, marking this processing pass as finished for
            // the handler.
            BiDiBMsg.ProceedMSGRunning = false;
            // Moves the caret to the end so the newest log lines are visible.
            RTBLog.SelectionStart = RTBLog.TextLength;
            RTBLog.ScrollToCaret();
        }




        /// <summary>
        /// All messages from the central are looked for here
        /// </summary>
        /// <param name="adr">
        /// BiDiB-Address as Array of Byte, the Branch-Address is in adr[0]
        /// </param>
        /// <param name="msg">
        /// BiDiB-Message 
        /// </param>
        /// <param name="param">
        /// BiDiB-Message as Parameter 
        /// </param>
        /// <param name="pos">
        /// BiDiB-Message as integer 
        /// </param>
        private void ExecMessages(byte[] adr, byte msg, byte[] param, int pos)
        {

            // Say Hello when System magick is received
            if (msg == BiDiBMsg.GetMessageNum("MSG_SYS_MAGIC"))
            {
                // Only MSG_SYS_MAGIC is acted upon; other message types are only logged by
                // ProcessMSG.
                CallMSG_SYS_MAGIC(adr,param,pos);
            }

        }

        /// <summary>
        /// If a System Magic Message has arrived, the Central is called!
        /// </summary>
        /// <param name="adr">
        /// BiDiB-Address
        /// </param>
        /// <param name="param">
        /// BiDiB-Messag
        /// </param>
        /// <param name="pos">
        /// Message-Length.
        /// </param>
        void CallMSG_SYS_MAGIC(byte[] adr, byte[] param, int pos)
        {
            // Requires the first two bytes after the type to be 0xFE followed by 0xAF; any other
            // magic message is ignored.
            if (param[pos] == 0xfe && param[pos + 1] == 0xaf) 
            {
                // Only the first matching magic after start-up or after Disconnect runs the
                // sequence; later ones do nothing until ResetSend is 0 again.
                if (GlobalStatus.ResetSend == 0)
                {
                    RTBLog.Text += BiDiBMsg.SendMsgNoParam(adr, "MSG_SYS_RESET", true, 0, false);
                    // Blocks the calling thread for one second between the reset and the following
                    // requests.
                    Thread.Sleep(1000);
                    RTBLog.Text += BiDiBMsg.SendMsgNoParam(adr, "MSG_SYS_GET_MAGIC", true, 1, false);
                    RTBLog.Text += BiDiBMsg.SendMsgOneParam(adr, "MSG_SYS_PING", 0xee, true, 2, false);
                    RTBLog.Text += BiDiBMsg.SendMsgNoParam(adr, "MSG_SYS_GET_UNIQUE_ID", true, 3, false);
                    RTBLog.Text += BiDiBMsg.SendMsgNoParam(adr, "MSG_SYS_ENABLE", true, 4, false); 
                    GlobalStatus.ResetSend = 1;
                }
            }
        }


        private void buttonConnect_Click(object sender, EventArgs e)
        {
            // new byte[4] is zero-filled, so every request sent from these buttons uses the
            // all-zero address.
            byte[] adr;
            adr = new byte[4];
            // open port
            if (!BiDiBMsg.BiDiBSerPort.BiDiBPort.IsOpen)
            {
                try
                {
                    // A port that is missing, in use or wrongly named shows the dialog below.
                    // BiDiBIsActive is set to true below only if the port actually opened.
                    BiDiBMsg.BiDiBSerPort.BiDiBPort.Open();
                }
                catch (Exception ex) when (ex is System.IO.IOException || ex is UnauthorizedAccessException || ex is ArgumentException)
                {
                    // German text is built first and replaced by English when delang is false,
                    // which is its default in GlobalConfig, so English is shown unless delang has
                    // been set true.
                    BiDiBMsg.BiDiBIsActive = false;
                    string msg = "Es gibt ein Problem mit der seriellen Schnittstelle an Port '" + BiDiBMsg.BiDiBSerPort.BiDiBPort.PortName;
                    msg += "'\nPrüfen Sie bitte die Einstellungen der Schnittstelle bzw. die Verbindung.\n";
                    msg += "- Stimmt der COM-Port?\n";
                    msg += "- Ist das USB-Kabel angeschlossen?";
                    if (GlobalConfig.delang == false)
                    {
                        msg = "There is a problem at seriel Port '" + BiDiBMsg.BiDiBSerPort.BiDiBPort.PortName;
                        msg += "'\nPlease, check the setting of the seriel Port and/or the connection.\n";
                        msg += "- Is it the right COM-Port?\n";
                        msg += "- Is the USB-Cabel connected?";
                    }
                    System.Windows.Forms.MessageBox.Show(msg); 
                }
                if (BiDiBMsg.BiDiBSerPort.BiDiBPort.IsOpen == true) BiDiBMsg.BiDiBIsActive = true;
            }
            // Sent whether or not the port opened above, and sent twice in a row.
            RTBLog.Text += BiDiBMsg.SendMsgNoParam(adr, "MSG_SYS_GET_MAGIC", true, 0, false);
            RTBLog.Text += BiDiBMsg.SendMsgNoParam(adr, "MSG_SYS_GET_MAGIC", true, 0, false);
        }

        private void buttonExit_Click(object sender, EventArgs e)
        {
            byte[] adr;
            adr = new byte[4];
            // Disable and reset are sent while the port is still open; the port is closed and
            // disposed after them and the form closes last.
            RTBLog.Text += BiDiBMsg.SendMsgNoParam(adr, "MSG_SYS_DISABLE", true, 0, false);
            RTBLog.Text += BiDiBMsg.SendMsgNoParam(adr, "MSG_SYS_RESET", true, 0, false);
            BiDiBMsg.BiDiBSerPort.BiDiBPort.Close();
            BiDiBMsg.BiDiBSerPort.BiDiBPort.Dispose();
            Close();
        }

        private void button_DisConnect_Click(object sender, EventArgs e)
        {
            byte[] adr;
            adr = new byte[4];
            RTBLog.Text += BiDiBMsg.SendMsgNoParam(adr, "MSG_SYS_DISABLE", true, 0, false);
            RTBLog.Text += BiDiBMsg.SendMsgNoParam(adr, "MSG_SYS_RESET", true, 0, false);
            // Unlike Exit, the form stays open after the port is closed.
            BiDiBMsg.BiDiBSerPort.BiDiBPort.Close();
            BiDiBMsg.BiDiBSerPort.BiDiBPort.Dispose();
            
            // Clearing ResetSend lets the next system magic run the startup sequence again.
            GlobalStatus.ResetSend = 0;
        }
    }
}
