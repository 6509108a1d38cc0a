using System;
using System.Collections.Generic;
using System.Linq;
using BiDiBLib;
using Xunit;

public class NetUDPTests
{
    [Fact]
    public void ServerAndClient_ExchangeFramedMessages()
    {
        TestFiles.EndBaseDirectoryWithSeparator();
        var server = new BiDiBNetUDPServerHandler { _udp_port = 62911, debuglevel = 55 };
        var client = new BiDiBNetUDPClientHandler { _udp_port = 62911 };
        var atServer = new List<byte[]>();
        var atClient = new List<byte[]>();
        var serverText = new List<string>();
        server.NewMessage += (s, e) => { lock (atServer) atServer.Add(e._newmessageparam.Take(e._newmessageparam[0] + 1).ToArray()); };
        server.TxtMessage += (s, e) => { lock (serverText) serverText.Add(e._newmessage); };
        client.NewMessage += (s, e) => { lock (atClient) atClient.Add(e._newmessageparam); };
        try
        {
            server.Start();
            TestFiles.WaitFor(() => serverText.Any(t => t.Contains("Waiting for a client")));
            client.Start();
            client.SetEnqueuedEventRoutine();
            TestFiles.WaitFor(() => client.ClientSocket != null && client.ClientSocket.Connected);

            client.MsgToQueue(new byte[] { 0xfe, 0x03, 0x00, 0x00, 0x01, 0xfe }, 6);
            TestFiles.WaitFor(() => atServer.Count > 0);
            Assert.Equal(new byte[] { 6, 0xfe, 0x03, 0x00, 0x00, 0x01, 0xfe }, atServer[0]);
            Assert.Contains(serverText, t => t.Contains("IN(N)") && t.Contains("MSG_SYS_GET_MAGIC"));

            var item = new NetOutMessageQueueItem { len = 5 };
            new byte[] { 0x04, 0x00, 0x00, 0x07, 0xfe }.CopyTo(item.msg, 0);
            server.PostMessage(item);
            TestFiles.WaitFor(() => atClient.Count > 0);
            Assert.Equal(new byte[] { 0xfe, 0x04, 0x00, 0x00, 0x07, 0xfd, 0xde, 0xfe }, atClient[0]);
            Assert.Contains(serverText, t => t.StartsWith("OUT(N)") && t.Contains("MSG_SYS_PING"));
        }
        finally
        {
            client.Abort();
            server.Abort();
        }
    }
}
