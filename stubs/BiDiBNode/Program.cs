// Stand-in for a BiDiB interface node (a device), for running the example program without one.
// It plays the node on its end of a serial link, here one end of a pseudo-terminal pair:
// answers MSG_SYS_GET_MAGIC, MSG_SYS_PING and MSG_SYS_GET_UNIQUE_ID, drops packets whose CRC
// fails and takes all else silently.
using System;
using System.Collections.Generic;
using System.IO;
using BiDiBLib;

namespace BiDiBNode
{
    static class Program
    {
        static readonly byte[] UniqueId = { 0x40, 0x00, 0x0d, 0x7e, 0x00, 0x00, 0x01 };
        static FileStream Port;
        static byte MsgNum = 0;

        static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: BiDiBNode.exe <serial device>");
                return 2;
            }
            Port = new FileStream(args[0], FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 1);
            Console.WriteLine("BiDiBNode on " + args[0]);
            List<byte> packet = new List<byte>();
            bool escape = false;
            byte[] buffer = new byte[256];
            int count;
            while ((count = Port.Read(buffer, 0, buffer.Length)) > 0)
            {
                for (int i = 0; i < count; i++)
                {
                    byte b = buffer[i];
                    if (b == 0xfe)
                    {
                        if (packet.Count > 0 && BiDiBMsgHandler.Crc8(packet.ToArray(), packet.Count) == 0)
                            Answer(packet);
                        packet.Clear();
                        escape = false;
                    }
                    else if (b == 0xfd)
                        escape = true;
                    else
                    {
                        packet.Add(escape ? (byte)(b ^ 0x20) : b);
                        escape = false;
                    }
                }
            }
            return 0;
        }

        // Walks the messages of one packet (CRC last): length, address up to 0, MSG_NUM, type, parameters.
        static void Answer(List<byte> packet)
        {
            int start = 0;
            while (start < packet.Count - 1)
            {
                int end = start + packet[start];
                int pos = start + 1;
                while (pos < end && packet[pos] != 0) pos++;
                pos += 2;
                if (end >= packet.Count - 1 || pos > end) return;
                byte type = packet[pos];
                Console.WriteLine("IN  type 0x" + type.ToString("x2"));
                if (type == 0x01) Send(0x81, new byte[] { 0xfe, 0xaf });
                else if (type == 0x07 && pos < end) Send(0x82, new byte[] { packet[pos + 1] });
                else if (type == 0x05) Send(0x84, UniqueId);
                start = end + 1;
            }
        }

        static void Send(byte type, byte[] param)
        {
            List<byte> msg = new List<byte>();
            // MSG_SYS_MAGIC starts the sequence again with 0; later messages count 1 to 255.
            MsgNum = (type == 0x81) ? (byte)0 : (byte)(MsgNum % 255 + 1);
            msg.Add((byte)(param.Length + 3));
            msg.Add(0);
            msg.Add(MsgNum);
            msg.Add(type);
            msg.AddRange(param);
            msg.Add(BiDiBMsgHandler.Crc8(msg.ToArray(), msg.Count));
            List<byte> output = new List<byte> { 0xfe };
            foreach (byte b in msg)
            {
                if (b == 0xfe || b == 0xfd) output.AddRange(new byte[] { 0xfd, (byte)(b ^ 0x20) });
                else output.Add(b);
            }
            output.Add(0xfe);
            Port.Write(output.ToArray(), 0, output.Count);
            Port.Flush();
            Console.WriteLine("OUT type 0x" + type.ToString("x2"));
        }
    }
}
