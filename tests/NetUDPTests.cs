/*
 * Tests the UDP server and client handlers on loopback, each test on its own port. It covers
 * framed messages both ways, a four-byte header (session key, big-endian sequence number) before
 * the frame, reordering of late datagrams, and going on after a lost or broken datagram or a
 * refused port. Handlers raise NewMessage and TxtMessage on their own threads, so the lists are
 * locked and TestFiles.WaitFor polls for results. Abort is checked in a child mono process that
 * runs this assembly's Main.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using BiDiBLib;
using Xunit;

public class NetUDPTests
{
    [Fact]
    public void ServerAndClient_ExchangeFramedMessages()
    {
        TestFiles.EndBaseDirectoryWithSeparator();
        // With debuglevel 55 the server reports messages as text lines, which the assertions below
        // look for.
        var server = new BiDiBNetUDPServerHandler { _udp_port = 62911, debuglevel = 55 };
        var client = new BiDiBNetUDPClientHandler { _udp_port = 62911 };
        var atServer = new List<byte[]>();
        var atClient = new List<byte[]>();
        var serverText = new List<string>();
        // The server's message array can be longer than the message; byte 0 holds the length, so
        // length + 1 bytes are kept.
        server.NewMessage += (s, e) => { lock (atServer) atServer.Add(e._newmessageparam.Take(e._newmessageparam[0] + 1).ToArray()); };
        server.TxtMessage += (s, e) => { lock (serverText) serverText.Add(e._newmessage); };
        client.NewMessage += (s, e) => { lock (atClient) atClient.Add(e._newmessageparam); };
        try
        {
            server.Start();
            TestFiles.WaitFor(() => serverText.Any(t => t.Contains("Waiting for a client")));
            client.Start();
            // Called after Start and before any MsgToQueue, as in every test here.
            client.SetEnqueuedEventRoutine();
            TestFiles.WaitFor(() => client.ClientSocket != null && client.ClientSocket.Connected);

            client.MsgToQueue(new byte[] { 0xfe, 0x03, 0x00, 0x00, 0x01, 0xfe }, 6);
            TestFiles.WaitFor(() => atServer.Count > 0);
            // The frame arrives with its markers, led by its length 6.
            Assert.Equal(new byte[] { 6, 0xfe, 0x03, 0x00, 0x00, 0x01, 0xfe }, atServer[0]);
            Assert.Contains(serverText, t => t.Contains("IN(N)") && t.Contains("MSG_SYS_GET_MAGIC"));

            // PostMessage takes the message unframed and with its length given.
            var item = new NetOutMessageQueueItem { len = 5 };
            new byte[] { 0x04, 0x00, 0x00, 0x07, 0xfe }.CopyTo(item.msg, 0);
            server.PostMessage(item);
            TestFiles.WaitFor(() => atClient.Count > 0);
            // The client receives the message framed by FE, with the FE in the data escaped to FD
            // DE.
            Assert.Equal(new byte[] { 0xfe, 0x04, 0x00, 0x00, 0x07, 0xfd, 0xde, 0xfe }, atClient[0]);
            Assert.Contains(serverText, t => t.StartsWith("OUT(N)") && t.Contains("MSG_SYS_PING"));
        }
        finally
        {
            client.Abort();
            server.Abort();
        }
    }

    [Fact]
    public void Server_ReadsFrameAfterHeader_AndNumbersOnlySentDatagrams()
    {
        TestFiles.EndBaseDirectoryWithSeparator();
        var server = new BiDiBNetUDPServerHandler { _udp_port = 62912, debuglevel = 55 };
        // The session key puts an FE into the header, so the server must find the frame after the
        // header, not at the first FE.
        var client = new BiDiBNetUDPClientHandler { _udp_port = 62912, session_key_main = 0x00fe, debuglevel = 55 };
        var atServer = new List<byte[]>();
        var atClient = new List<byte[]>();
        var serverText = new List<string>();
        var clientText = new List<string>();
        client.TxtMessage += (s, e) => { lock (clientText) clientText.Add(e._newmessage); };
        server.NewMessage += (s, e) => { lock (atServer) atServer.Add(e._newmessageparam.Take(e._newmessageparam[0] + 1).ToArray()); };
        server.TxtMessage += (s, e) => { lock (serverText) serverText.Add(e._newmessage); };
        client.NewMessage += (s, e) => { lock (atClient) atClient.Add(e._newmessageparam); };
        var ping = new NetOutMessageQueueItem { len = 4 };
        new byte[] { 0x03, 0x00, 0x00, 0x07 }.CopyTo(ping.msg, 0);
        try
        {
            server.Start();
            TestFiles.WaitFor(() => serverText.Any(t => t.Contains("Waiting for a client")));
            server.PostMessage(ping);
            server.PostMessage(ping);
            // Before any client is known, each post is refused with a text line.
            Assert.Equal(2, serverText.Count(t => t.Contains("Socket not connected or open")));
            client.Start();
            client.SetEnqueuedEventRoutine();
            TestFiles.WaitFor(() => client.ClientSocket != null && client.ClientSocket.Connected);

            client.MsgToQueue(new byte[] { 0xfe, 0x03, 0x00, 0x03, 0x05, 0xe2, 0xfe }, 7);
            TestFiles.WaitFor(() => atServer.Count > 0);
            Assert.Equal(new byte[] { 7, 0xfe, 0x03, 0x00, 0x03, 0x05, 0xe2, 0xfe }, atServer[0]);
            Assert.Contains(serverText, t => t.Contains("IN(N)") && t.Contains("MSG_SYS_GET_UNIQUE_ID"));
            // The client logs OUT(N) here because its debuglevel is 55 too.
            Assert.Contains(clientText, t => t.StartsWith("OUT(N)") && t.Contains("MSG_SYS_GET_UNIQUE_ID"));

            server.PostMessage(ping);
            TestFiles.WaitFor(() => atClient.Count > 0);
            // The ping reaches the client framed, its bytes as posted.
            Assert.Equal(new byte[] { 0xfe, 0x03, 0x00, 0x00, 0x07, 0xfe }, atClient[0]);
        }
        finally
        {
            client.Abort();
            server.Abort();
        }
    }

    // A datagram: session key 0, sequence number, then MSG_SYS_PING carrying the sequence number.
    static byte[] Datagram(int sequence)
    {
        // The sequence number fills bytes 2-3 high byte first, and its low byte is also the ping
        // parameter at index 9. For example, 261 gives 01 05 in the header and 05 as the
        // parameter.
        return new byte[] { 0, 0, (byte)(sequence >> 8), (byte)sequence, 0xfe, 0x04, 0x00, 0x00, 0x07, (byte)sequence, 0xfe };
    }

    static void Send(UdpClient peer, IPEndPoint to, params int[] sequences)
    {
        // Each datagram is sent whole, all 11 bytes.
        foreach (int sequence in sequences) peer.Send(Datagram(sequence), 11, to);
    }

    [Fact]
    public void Server_PassesMessagesOnInSequence_AndGoesOnAfterLossAndABrokenDatagram()
    {
        TestFiles.EndBaseDirectoryWithSeparator();
        var server = new BiDiBNetUDPServerHandler { _udp_port = 62915, BiDiBClientHandler = true };
        var passed = new List<int>();
        var serverText = new List<string>();
        // Length 7 marks the ping frames; index 6 of the length-prefixed array is the ping
        // parameter, that is, the low byte of the sequence number.
        server.NewMessage += (s, e) => { lock (passed) if (e._newmessageparam[0] == 7) passed.Add(e._newmessageparam[6]); };
        server.TxtMessage += (s, e) => { lock (serverText) serverText.Add(e._newmessage); };
        var to = new IPEndPoint(IPAddress.Loopback, 62915);
        using (var peer = new UdpClient())
        {
            try
            {
                server.Start();
                TestFiles.WaitFor(() => serverText.Any(t => t.Contains("Waiting for a client")));
                // the client's numbers start at 5; then 6 and 8 come late, and 10 is lost
                Send(peer, to, 5);
                TestFiles.WaitFor(() => passed.Contains(5));
                // 7 and 9 come ahead of 6 and 8, and 10 never comes. The expected list shows late
                // ones put back in order and 11 onward still passed on.
                Send(peer, to, 7, 9, 6, 8, 11, 12, 13, 14, 15, 16, 17, 18, 19, 20);
                // Datagram 21 with its closing FE cut off; it is not passed on, yet 22 still is.
                byte[] noClosingFrameMarker = Datagram(21).Take(10).ToArray();
                peer.Send(noClosingFrameMarker, 10, to);
                Send(peer, to, 22);
                TestFiles.WaitFor(() => passed.Contains(22));
                Assert.Equal(new[] { 5, 6, 7, 8, 9, 11, 12, 13, 14, 15, 16, 17, 18, 19, 20, 22 }, passed);
            }
            finally
            {
                server.Abort();
            }
        }
    }

    [Fact]
    public void Client_GoesOnAfterARefusedPort_AndPassesMessagesOnInSequence()
    {
        TestFiles.EndBaseDirectoryWithSeparator();
        var client = new BiDiBNetUDPClientHandler { _udp_port = 62916, BiDiBClientHandler = true };
        var passed = new List<int>();
        // The client's array starts at the opening FE, so index 5 is the ping parameter.
        client.NewMessage += (s, e) => { lock (passed) passed.Add(e._newmessageparam[5]); };
        byte[] getMagic = { 0xfe, 0x03, 0x00, 0x00, 0x01, 0xfe };
        try
        {
            client.Start();
            client.SetEnqueuedEventRoutine();
            TestFiles.WaitFor(() => client.ClientSocket != null && client.ClientSocket.Connected);
            // nothing listens on the port yet: the receive ends with "connection refused"
            client.MsgToQueue(getMagic, 6);
            // The refused receive leaves ClientSocket disconnected, yet the next MsgToQueue below
            // still reaches a listener.
            TestFiles.WaitFor(() => !client.ClientSocket.Connected);
            using (var server = new UdpClient(new IPEndPoint(IPAddress.Loopback, 62916)))
            {
                server.Client.ReceiveTimeout = 5000;
                client.MsgToQueue(getMagic, 6);
                IPEndPoint to = null;
                // The client's first datagram reveals its endpoint, which the replies are sent to.
                server.Receive(ref to);
                // 1 and 3 come late, 5 is lost
                Send(server, to, 0, 2, 4, 1, 3, 6, 7, 8, 9, 10, 11, 12, 13, 14, 15);
                TestFiles.WaitFor(() => passed.Contains(15));
                // Numbering starts at 0 here, and 5 is missing from what is passed on.
                Assert.Equal(new[] { 0, 1, 2, 3, 4, 6, 7, 8, 9, 10, 11, 12, 13, 14, 15 }, passed);
            }
        }
        finally
        {
            client.Abort();
        }
    }

    // The test host lets an exception on a pool thread pass unseen, so the handlers run
    // in a process of their own (Main below), where Mono ends on one with exit code 255.
    [Fact]
    public void Abort_StopsHandlersQuietly_WithAndWithoutTraffic()
    {
        // Runs this test assembly under mono, so Main below is the entry point. Any output, or a
        // nonzero exit code, fails the test.
        var start = new ProcessStartInfo("mono", "\"" + new Uri(typeof(NetUDPTests).Assembly.CodeBase).LocalPath + "\"") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        using (var run = Process.Start(start))
        {
            string output = run.StandardOutput.ReadToEnd() + run.StandardError.ReadToEnd();
            run.WaitForExit();
            Assert.True(run.ExitCode == 0, output);
            Assert.Equal("", output);
        }
    }

    // Aborts a server and a client after traffic and a server before any, sends to both
    // server ports, and prints what the handlers raise afterwards.
    static void Main()
    {
        // Ports apart from the in-process tests; the idle server never gets a client before Abort.
        var server = new BiDiBNetUDPServerHandler { _udp_port = 62913 };
        var client = new BiDiBNetUDPClientHandler { _udp_port = 62913 };
        var idleServer = new BiDiBNetUDPServerHandler { _udp_port = 62914 };
        var messages = new List<string>();
        var serverText = new List<string>();
        var idleText = new List<string>();
        server.NewMessage += (s, e) => { lock (messages) messages.Add("server"); };
        client.NewMessage += (s, e) => { lock (messages) messages.Add("client"); };
        idleServer.NewMessage += (s, e) => { lock (messages) messages.Add("idle server"); };
        server.TxtMessage += (s, e) => { lock (serverText) serverText.Add(e._newmessage); };
        idleServer.TxtMessage += (s, e) => { lock (idleText) idleText.Add(e._newmessage); };
        server.Start();
        idleServer.Start();
        TestFiles.WaitFor(() => serverText.Any(t => t.Contains("Waiting for a client")) && idleText.Any(t => t.Contains("Waiting for a client")));
        client.Start();
        client.SetEnqueuedEventRoutine();
        TestFiles.WaitFor(() => client.ClientSocket != null && client.ClientSocket.Connected);
        client.MsgToQueue(new byte[] { 0xfe, 0x03, 0x00, 0x00, 0x01, 0xfe }, 6);
        var ping = new NetOutMessageQueueItem { len = 4 };
        new byte[] { 0x03, 0x00, 0x00, 0x07 }.CopyTo(ping.msg, 0);
        TestFiles.WaitFor(() => messages.Contains("server"));
        server.PostMessage(ping);
        TestFiles.WaitFor(() => messages.Contains("client"));

        // After the aborts, datagrams to both server ports must raise no NewMessage, and the idle
        // server must report no client.
        client.Abort();
        server.Abort();
        idleServer.Abort();
        lock (messages) messages.Clear();
        using (var sender = new UdpClient())
        {
            byte[] datagram = { 0x00, 0x00, 0x00, 0x00, 0xfe, 0x03, 0x00, 0x00, 0x01, 0xfe };
            sender.Send(datagram, datagram.Length, "127.0.0.1", 62913);
            sender.Send(datagram, datagram.Length, "127.0.0.1", 62914);
        }
        // Gives any handler still receiving time to raise events before the lists are printed.
        Thread.Sleep(500);
        lock (messages) foreach (string m in messages) Console.WriteLine("NewMessage after Abort: " + m);
        lock (idleText) foreach (string t in idleText.Where(t => t.Contains("Client connected"))) Console.Write("Aborted idle server: " + t);
    }
}
